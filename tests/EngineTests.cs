/*
 * Tests GameEngine's rules directly, with no window: each test builds an engine, shapes its Board
 * by hand, moves or drops the current piece, and checks score, lines, level, state and recorded
 * events. The helpers share one pattern. FillUnder fills whole rows except where the piece will
 * land, so a hard drop completes them. Drop empties Events first, so the LineClear it returns
 * belongs to that drop, then advances the clock so the next piece is ready. Board is indexed [x,
 * y], and rows 36 to 39 are the ones pieces land on. Opening searches seeds when a test needs a
 * particular first piece.
 */
using System;
using System.Linq;
using GridFall.Engine;
using Xunit;

namespace GridFall.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// G is the value tests write for solid cells; a cell holding 0 counts as empty, both in
        /// FillUnder and in the Survival hole count.
        /// </summary>
        const int G = GameEngine.GarbageCell;

        // ------------------------------------------------------------ //
        //  Helpers
        // ------------------------------------------------------------ //

        // The first seed whose opening piece is the given type, made as GameForm.StartGame does.
        static GameEngine Opening(GameMode mode, int level, int type)
        {
            // The loop has no upper bound and ends only when a seed gives the wanted type;
            // starting at 0 returns the lowest such seed, so each run of a test replays the same
            // piece sequence.
            for (int seed = 0; ; seed++)
            {
                GameEngine e = new GameEngine(mode, level, seed);
                if (e.CurType == type) return e;
            }
        }

        // Fills the given rows, all but the cells the current piece will land in.
        static void FillUnder(GameEngine e, params int[] rows)
        {
            // Cells gives four blocks as x,y offset pairs, eight ints in all, read two at a time
            // below.
            int[] c = Pieces.Cells(e.CurType, e.CurRot);
            // The landing row is read before the rows are filled; once they are solid the ghost
            // would stop above them and the gaps would be cut in the wrong place.
            int gy = e.GhostY;
            foreach (int y in rows)
                for (int x = 0; x < GameEngine.Width; x++) e.Board[x, y] = G;
            for (int i = 0; i < 8; i += 2) e.Board[e.CurX + c[i], gy + c[i + 1]] = 0;
        }

        // Hard drop, then let the clear run out; gives the line clear's event, if any.
        static GameEvent Drop(GameEngine e)
        {
            // Without this, a LineClear left from an earlier drop could be returned; when nothing
            // clears, FirstOrDefault gives null, which the combo test relies on.
            e.Events.Clear();
            e.HardDrop();
            GameEvent ev = e.Events.FirstOrDefault(x => x.Type == GameEventType.LineClear);
            // 200 ms lets the pending clear finish and the next piece spawn, so callers can chain
            // Drop calls.
            e.Update(200);
            return ev;
        }

        // One line cleared by the current piece; the stray block keeps it from being a perfect clear.
        static GameEvent ClearOne(GameEngine e)
        {
            // Array.Clear over Length empties every cell of the two-dimensional board, not just
            // one row.
            Array.Clear(e.Board, 0, e.Board.Length);
            e.Board[0, 30] = G;
            FillUnder(e, 39);
            return Drop(e);
        }

        // Four lines cleared by the current piece, an I turned upright.
        static GameEvent Quad(GameEngine e)
        {
            Array.Clear(e.Board, 0, e.Board.Length);
            // The rotation must come before FillUnder so the cell offsets it reads are the upright
            // ones spanning four rows.
            e.Rotate(+1);
            e.Board[0, 30] = G;
            FillUnder(e, 36, 37, 38, 39);
            return Drop(e);
        }

        static void Tap(GameEngine e, int dir, int times)
        {
            // Each press is released at once, so the piece moves one column per tap and no
            // held-key repeat starts.
            for (int i = 0; i < times; i++) { e.PressDirection(dir); e.ReleaseDirection(dir); }
        }

        static void SoftDrop(GameEngine e)
        {
            // Steps of 20 ms with soft drop held until the piece rests; the piece is grounded but
            // not locked, so a rotation can still follow, as the T-spin test needs.
            e.SoftDropHeld = true;
            while (!e.IsGrounded) e.Update(20);
            e.SoftDropHeld = false;
        }

        // ------------------------------------------------------------ //
        //  Modes
        // ------------------------------------------------------------ //

        [Fact]
        public void MarathonClearScoresByLineCountTimesLevel()
        {
            // Indexed by lines cleared; at level 3 a triple should pay 500 * 3 = 1500.
            int[] points = { 0, 100, 300, 500, 800 };
            for (int n = 1; n <= 4; n++)
            {
                // A fresh engine for each n, so Lines starts at 0 and no combo or back-to-back
                // from the previous clear changes the points.
                GameEngine e = Opening(GameMode.Marathon, 3, Pieces.I);
                e.Rotate(+1);
                e.Board[0, 30] = G;
                // Range(40 - n, n) fills the bottom n rows, for n = 2 rows 38 and 39; the upright
                // I's other cells land above them.
                FillUnder(e, Enumerable.Range(40 - n, n).ToArray());
                GameEvent ev = Drop(e);
                Assert.Equal(n, e.Lines);
                Assert.Equal(points[n] * 3, ev.Points);
            }
        }

        [Fact]
        public void MarathonLevelRisesEveryTenLinesFromTheStartLevel()
        {
            // Nine single clears keep level 5; the tenth line raises it to 6.
            GameEngine e = new GameEngine(GameMode.Marathon, 5, 1);
            for (int i = 1; i <= 10; i++)
            {
                ClearOne(e);
                Assert.Equal(i < 10 ? 5 : 6, e.Level);
            }
        }

        [Fact]
        public void StackReachingTheTopEndsTheGameNotWon()
        {
            GameEngine e = new GameEngine(GameMode.Marathon, 1, 1);
            // No rows are filled, so drops at the spawn position stack up; the cap of 100 keeps a
            // broken top-out check from looping forever.
            for (int i = 0; i < 100 && e.State != EngineState.Finished; i++) e.HardDrop();
            Assert.Equal(EngineState.Finished, e.State);
            Assert.False(e.Won);
        }

        [Fact]
        public void SprintEndsWonOnTheFortiethLine()
        {
            // Thirty-nine single clears leave the game playing; only the fortieth ends it.
            GameEngine e = new GameEngine(GameMode.Sprint, 1, 1);
            for (int i = 0; i < 39; i++) ClearOne(e);
            Assert.Equal(EngineState.Playing, e.State);
            ClearOne(e);
            Assert.Equal(EngineState.Finished, e.State);
            Assert.True(e.Won);
        }

        [Fact]
        public void UltraKeepsItsStartLevelAndEndsWonAtThreeMinutes()
        {
            // Ultra keeps the chosen level 4, while Sprint with the same argument starts at 1.
            GameEngine e = new GameEngine(GameMode.Ultra, 4, 1);
            Assert.Equal(4, e.Level);
            Assert.Equal(1, new GameEngine(GameMode.Sprint, 4, 1).Level);
            // Two updates reach 184000 ms in all, yet TimeMs reads 180000, so the clock stops at
            // the three-minute limit.
            e.Update(179000);
            Assert.Equal(EngineState.Playing, e.State);
            e.Update(5000);
            Assert.Equal(EngineState.Finished, e.State);
            Assert.True(e.Won);
            Assert.Equal(180000, e.TimeMs);
        }

        [Fact]
        public void SurvivalGarbageBuildsUpIsCancelledByClearsAndRisesOnALock()
        {
            GameEngine e = new GameEngine(GameMode.Survival, 1, 1);
            // This first drop clears row 39, and the minute that follows fills the pending garbage
            // to its cap.
            FillUnder(e, 39);
            e.HardDrop();
            e.Update(60000);
            Assert.Equal(GameEngine.MaxPendingGarbage, e.PendingGarbage);

            // One cleared line takes the pending count down to 7 instead of letting it rise.
            ClearOne(e);
            Assert.Equal(7, e.PendingGarbage);

            Array.Clear(e.Board, 0, e.Board.Length);
            // A lock that clears nothing lets all 7 pending rows in, emptying the count.
            e.HardDrop();
            Assert.Equal(0, e.PendingGarbage);
            for (int y = 0; y < GameEngine.Height; y++)
            {
                int garbage = 0, holes = 0;
                for (int x = 0; x < GameEngine.Width; x++)
                {
                    if (e.Board[x, y] == G) garbage++;
                    else if (e.Board[x, y] == 0) holes++;
                }
                // Seven garbage rows, 33 to 39, each hold nine garbage cells and one hole; rows
                // above hold no garbage.
                Assert.Equal(y >= 33 ? 9 : 0, garbage);
                if (y >= 33) Assert.Equal(1, holes);
            }
        }

        [Fact]
        public void MasterLandsAPieceAtOnceAndEndsWonAtTwoHundredLines()
        {
            GameEngine e = new GameEngine(GameMode.Master, 1, 1);
            // 10 ms is enough for Master to put the piece on its ghost row, well below the visible
            // rows at the top.
            e.Update(10);
            Assert.True(e.HasPiece);
            Assert.Equal(e.GhostY, e.CurY);
            Assert.True(e.CurY > GameEngine.VisibleRows + 10);

            for (int i = 0; i < 199; i++) ClearOne(e);
            Assert.Equal(EngineState.Playing, e.State);
            ClearOne(e);
            Assert.Equal(EngineState.Finished, e.State);
            Assert.True(e.Won);
        }

        // ------------------------------------------------------------ //
        //  Piece control and scoring rules
        // ------------------------------------------------------------ //

        [Fact]
        public void HoldSwapsOncePerPieceAndHardDropScoresTwoARow()
        {
            GameEngine e = new GameEngine(GameMode.Marathon, 1, 1);
            // Next[0] is read first, since the hold pulls that piece in as the current one.
            int first = e.CurType, second = e.Next[0];
            e.Hold();
            Assert.Equal(first, e.HoldType);
            Assert.Equal(second, e.CurType);

            e.Events.Clear();
            // A second hold before the piece locks changes nothing and records a single HoldDenied
            // event.
            e.Hold();
            Assert.Equal(second, e.CurType);
            Assert.Equal(GameEventType.HoldDenied, e.Events.Single().Type);

            // Rows fallen are counted before the drop; the score should be two points for each.
            int rows = e.GhostY - e.CurY;
            e.HardDrop();
            Assert.Equal(2 * rows, e.Score);
            // The lock allows holding again, so this swaps the first piece back.
            e.Hold();
            Assert.Equal(first, e.CurType);
        }

        [Fact]
        public void RotationKicksOffTheWallAndTurnsHalfway()
        {
            GameEngine e = Opening(GameMode.Marathon, 1, Pieces.T);
            // Turned right, the T's left column is empty, so five left taps stop at CurX -1 with
            // its blocks against the wall.
            e.Rotate(+1);
            Tap(e, -1, 5);
            Assert.Equal(-1, e.CurX);

            // Turning again at the wall kicks the piece right to CurX 0; Rotate returns true on
            // success.
            Assert.True(e.Rotate(+1));
            Assert.Equal(2, e.CurRot);
            Assert.Equal(0, e.CurX);

            // A turn of 2 is a half turn, from rotation 2 back to 0.
            Assert.True(e.Rotate(2));
            Assert.Equal(0, e.CurRot);
        }

        [Fact]
        public void HeldDirectionRepeatsAfterDasAtTheArrRate()
        {
            GameEngine e = new GameEngine(GameMode.Marathon, 1, 1);
            e.DasMs = 100;
            e.ArrMs = 50;
            int x0 = e.CurX;
            // The press moves at once; auto-repeat adds a column only at 100 ms held, then one
            // every 50 ms.
            e.PressDirection(+1);
            Assert.Equal(x0 + 1, e.CurX);
            e.Update(99);
            Assert.Equal(x0 + 1, e.CurX);
            e.Update(1);
            Assert.Equal(x0 + 2, e.CurX);
            e.Update(49);
            Assert.Equal(x0 + 2, e.CurX);
            e.Update(1);
            Assert.Equal(x0 + 3, e.CurX);
            // After release, a further 100 ms adds no movement.
            e.ReleaseDirection(+1);
            e.Update(100);
            Assert.Equal(x0 + 3, e.CurX);
        }

        [Fact]
        public void TSpinIsFullWithBothFrontCornersAndMiniWithOne()
        {
            // A T pointing left turns down into a slot under an overhang: a T-spin double.
            GameEngine e = Opening(GameMode.Marathon, 1, Pieces.T);
            // Row 39 is open only at x 1, row 38 at x 0 to 2, and the block at (2, 37) is the
            // overhang the T turns under.
            for (int x = 0; x < GameEngine.Width; x++)
            {
                if (x != 1) e.Board[x, 39] = G;
                if (x > 2) e.Board[x, 38] = G;
            }
            e.Board[2, 37] = G;
            e.Rotate(-1);
            Tap(e, -1, 4);
            SoftDrop(e);
            e.Rotate(-1);
            GameEvent ev = Drop(e);
            Assert.Equal("T-SPIN DOUBLE", ev.Title);
            Assert.Equal(2, ev.Spin);
            // 1200 at level 1 for a T-spin double.
            Assert.Equal(1200, ev.Points);

            // A T pointing right turns flat under a block beside it: a mini with no lines.
            e = Opening(GameMode.Marathon, 1, Pieces.T);
            // The blocks at (3, 37), (3, 39) and (5, 39) give the turn its corners; no row is
            // full, so 100 comes from the spin alone.
            e.Board[3, 37] = G;
            e.Board[3, 39] = G;
            e.Board[5, 39] = G;
            e.Rotate(+1);
            SoftDrop(e);
            e.Rotate(-1);
            ev = Drop(e);
            Assert.Equal("MINI T-SPIN", ev.Title);
            Assert.Equal(1, ev.Spin);
            Assert.Equal(100, ev.Points);
        }

        [Fact]
        public void BackToBackQuadPaysHalfAsMuchAgain()
        {
            GameEngine e = Opening(GameMode.Marathon, 1, Pieces.I);
            // A first quad has nothing before it to chain from.
            Assert.False(Quad(e).BackToBack);
            // Pieces placed without a clear in between keep the back-to-back chain.
            while (e.CurType != Pieces.I)
            {
                Array.Clear(e.Board, 0, e.Board.Length);
                Drop(e);
            }
            GameEvent ev = Quad(e);
            Assert.True(ev.BackToBack);
            // 800 * 1.5 = 1200 at level 1.
            Assert.Equal(1200, ev.Points);
        }

        [Fact]
        public void ComboAddsFiftyPerClearInARowUntilALockClearsNothing()
        {
            GameEngine e = new GameEngine(GameMode.Marathon, 1, 1);
            // Single clears in a row pay 100, 150, 200; the drop on an empty board clears nothing
            // and returns null, and the next single is back to 100.
            Assert.Equal(100, ClearOne(e).Points);
            Assert.Equal(150, ClearOne(e).Points);
            Assert.Equal(200, ClearOne(e).Points);
            Array.Clear(e.Board, 0, e.Board.Length);
            Assert.Null(Drop(e));
            Assert.Equal(100, ClearOne(e).Points);
        }

        [Fact]
        public void PerfectClearAddsItsBonus()
        {
            GameEngine e = Opening(GameMode.Marathon, 2, Pieces.I);
            // The board starts empty and no stray block is added, so clearing row 39 empties it:
            // (100 + 800) * 2 = 1800 at level 2.
            FillUnder(e, 39);
            GameEvent ev = Drop(e);
            Assert.True(ev.PerfectClear);
            Assert.Equal((100 + 800) * 2, ev.Points);
        }
    }
}
