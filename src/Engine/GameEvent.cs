/*
 * Carries one game event as plain public fields tagged by Type; this code sets no values and
 * enforces no relation between the fields.
 */
namespace GridFall.Engine
{
    // ------------------------------------------------------------ //
    //  Data types
    // ------------------------------------------------------------ //

    public sealed class GameEvent
    {
        public GameEventType Type;
        public int PieceType;
        public int Rotation;
        public int X, Y;
        public int Count;
        public int[] Rows;
        public string Title;
        public long Points;
        public int Combo;
        public bool BackToBack;
        public bool PerfectClear;
        public int Spin;
    }
}
