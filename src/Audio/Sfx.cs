namespace GridFall.Audio
{
    // Every sound the game can make.
    public enum Sfx
    {
        MenuMove, MenuSelect,
        Move, Rotate, Spin, Lock, HardDrop, Hold, Denied,
        Clear1, Clear2, Clear3, Clear4, SpinClear, Perfect, LevelUp, Garbage,
        Count3, Go, GameOver, Win,
        /// <summary>
        /// Total is not a sound; it equals the count of real entries and must stay last.
        /// </summary>
        Total
    }
}
