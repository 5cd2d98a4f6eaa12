namespace GridFall.Engine
{
    public enum GameMode
    {
        Marathon,
        Sprint,
        Ultra,
        Survival,
        Master
    }

    /// <summary>
    /// Clearing sits between a lock and the next piece.
    /// </summary>
    public enum EngineState { Playing, Clearing, Finished }

    // Events are how the engine talks to its host.
    public enum GameEventType
    {
        /// <summary>
        /// Values carry no payload; the host reads details from the engine.
        /// </summary>
        Move, Rotate, HardDrop, Lock, LineClear, Spin,
        Hold, HoldDenied, LevelUp, Garbage, Finished
    }
}
