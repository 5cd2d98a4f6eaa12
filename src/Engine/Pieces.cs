/*
 * Supplies the cell shapes and rotation kick offsets that GameEngine queries for the seven piece
 * types. Rotation states 1–3 are built once by turning each spawn shape a quarter turn clockwise
 * inside its square box. Kick data written with y pointing up is flipped so every offset matches
 * the board's downward y. Static fields initialise in textual order, so BoxSizes and SpawnCells
 * must precede CellTable, and the kick sources must precede KicksStandard and KicksLong.
 */
namespace GridFall.Engine
{
    // ---------------------------------------------------------------
    // Shape data for SRS (Super Rotation System) tetrominoes.
    // ---------------------------------------------------------------
    public static class Pieces
    {
        public const int Count = 7;
        /// <summary>
        /// These indices also index BoxSizes, SpawnCells and CellTable. GameEngine stores the index
        /// plus one in its board.
        /// </summary>
        public const int I = 0, O = 1, T = 2, S = 3, Z = 4, J = 5, L = 6;

        public static int BoxSize(int type) { return BoxSizes[type]; }

        // Cells of a piece, as (x,y) pairs relative to the piece origin.
        public static int[] Cells(int type, int rotation) { return CellTable[type][rotation & 3]; }

        private static readonly int[] BoxSizes = { 4, 2, 3, 3, 3, 3, 3 };

        // Spawn orientation (rotation 0) cell offsets, x right, y down.
        private static readonly int[][] SpawnCells = {
            new[] {0,1, 1,1, 2,1, 3,1}, // I
            new[] {0,0, 1,0, 0,1, 1,1}, // O
            new[] {1,0, 0,1, 1,1, 2,1}, // T
            new[] {1,0, 2,0, 0,1, 1,1}, // S
            new[] {0,0, 1,0, 1,1, 2,1}, // Z
            new[] {0,0, 0,1, 1,1, 2,1}, // J
            new[] {2,0, 0,1, 1,1, 2,1}, // L
        };

        private static readonly int[][][] CellTable = BuildCells();

        private static int[][][] BuildCells()
        {
            var table = new int[Count][][];
            for (int t = 0; t < Count; t++)
            {
                table[t] = new int[4][];
                int box = BoxSizes[t];
                // The spawn data is cloned so the table never aliases SpawnCells. The fifth shape
                // computed after rotation 3 is discarded.
                int[] cur = (int[])SpawnCells[t].Clone();
                for (int r = 0; r < 4; r++)
                {
                    table[t][r] = cur;
                    int[] next = new int[8];
                    for (int i = 0; i < 4; i++)
                    {
                        int x = cur[i * 2], y = cur[i * 2 + 1];
                        // (x, y) becomes (box-1-y, x), a clockwise quarter turn with y down. For
                        // example, the T cell (1,0) in a box of 3 becomes (2,1).
                        next[i * 2] = box - 1 - y;
                        next[i * 2 + 1] = x;
                    }
                    cur = next;
                }
            }
            return table;
        }

        // SRS kick tables with the y axis pointing down. Source-style data has
        // its rows for -y, negate the y values to match our coordinate system.
        private static readonly int[][] KickSourceStandard = {
            new[] { 0,0, -1,0, -1,1, 0,-2, -1,-2 }, // 0 -> R
            new[] { 0,0,  1,0,  1,1, 0,-2,  1,-2 }, // 0 -> L
            new[] { 0,0,  1,0,  1,-1, 0,2,  1,2  }, // R -> 2
            new[] { 0,0,  1,0,  1,-1, 0,2,  1,2  }, // R -> 0
            new[] { 0,0,  1,0,  1,1, 0,-2,  1,-2 }, // 2 -> L
            new[] { 0,0, -1,0, -1,1, 0,-2, -1,-2 }, // 2 -> R
            new[] { 0,0, -1,0, -1,-1, 0,2, -1,2  }, // L -> 0
            new[] { 0,0, -1,0, -1,-1, 0,2, -1,2  }, // L -> 2
        };

        private static readonly int[][] KickSourceLong = {
            new[] { 0,0, -2,0,  1,0, -2,-1,  1,2  }, // 0 -> R
            new[] { 0,0, -1,0,  2,0, -1,2,   2,-1 }, // 0 -> L
            new[] { 0,0, -1,0,  2,0, -1,2,   2,-1 }, // R -> 2
            new[] { 0,0,  2,0, -1,0,  2,1,  -1,-2 }, // R -> 0
            new[] { 0,0,  2,0, -1,0,  2,1,  -1,-2 }, // 2 -> L
            new[] { 0,0,  1,0, -2,0,  1,-2, -2,1  }, // 2 -> R
            new[] { 0,0,  1,0, -2,0,  1,-2, -2,1  }, // L -> 0
            new[] { 0,0, -2,0,  1,0, -2,-1,  1,2  }, // L -> 2
        };

        /// <summary>
        /// A single (0,0) pair: O only ever tries its current position.
        /// </summary>
        private static readonly int[] NoKick = new int[2];
        /// <summary>
        /// Shared by every type except O and used as written, with no y flip.
        /// </summary>
        private static readonly int[] HalfTurnKicks = { 0,0, 0,-1, 1,0, -1,0, 0,-2 };
        private static readonly int[][] KicksStandard = FlipY(KickSourceStandard);
        private static readonly int[][] KicksLong = FlipY(KickSourceLong);

        static int[][] FlipY(int[][] src)
        {
            var result = new int[src.Length][];
            for (int i = 0; i < src.Length; i++)
            {
                result[i] = (int[])src[i].Clone();
                // Odd indices hold the y offsets. The arrays are cloned so the source tables keep
                // their y-up values.
                for (int j = 1; j < result[i].Length; j += 2) result[i][j] = -result[i][j];
            }
            return result;
        }

        public static int[] Kicks(int type, int fromRotation, bool clockwise)
        {
            if (type == O) return NoKick;
            // Row is from*2, plus 1 for counter-clockwise, matching the table comments. For
            // example, R (1) counter-clockwise gives row 3, "R -> 0".
            int row = (fromRotation & 3) * 2 + (clockwise ? 0 : 1);
            return type == I ? KicksLong[row] : KicksStandard[row];
        }

        public static int[] HalfTurn(int type) { return type == O ? NoKick : HalfTurnKicks; }
    }
}
