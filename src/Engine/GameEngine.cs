/*
 * Runs one falling-block game as pure state with no I/O. A caller passes elapsed milliseconds to
 * Update and calls input methods such as PressDirection, Rotate, HardDrop and Hold, then reads
 * Board, the current-piece properties and Events. Piece types come from a seeded shuffled bag
 * through the Next queue. Spawn places a piece, gravity and auto-shift in Update move it, and
 * LockPiece writes it into Board and scores full rows. LockPiece then either spawns the next piece
 * or enters Clearing, which Update ends by collapsing rows and spawning. State becomes Finished
 * only through Finish, and this class never clears Events.
 */
using System;
using System.Collections.Generic;

namespace GridFall.Engine
{
    // ---------------------------------------------------------------
    // Pure game state: board, current piece, hold, queue, scoring.
    // No I/O. The UI drives it with Update(ms) and input calls, and
    // reads the recorded events to drive animations and sound.
    // ---------------------------------------------------------------
    public sealed class GameEngine
    {
        public const int Width = 10;
        public const int Height = 40; // 20 visible + 20 buffer
        public const int VisibleRows = 20;
        public const int HiddenRows = 20;
        public const int GarbageCell = 8;
        public const int NextCount = 5;
        public const int SprintGoal = 40;
        public const int MasterGoal = 200;
        public const double UltraDurationMs = 180000;
        public const int MaxLevel = 30;
        /// <summary>
        /// Caps the Survival garbage counter, so long waits between locks never queue more than 8
        /// rows.
        /// </summary>
        public const int MaxPendingGarbage = 8;

        /// <summary>
        /// After more than this many resets, a grounded piece locks on its next Update whatever its
        /// timer says.
        /// </summary>
        const int MaxLockResets = 15;
        const double LineClearDelayMs = 200;

        /// <summary>
        /// All four tables are indexed by cleared-line count 0–4, which LockPiece caps at 4. Index
        /// 0 is a lock that clears nothing, which still pays for a spin (400) or mini spin (100).
        /// </summary>
        static readonly string[] LineNames = { "", "SINGLE", "DOUBLE", "TRIPLE", "QUAD" };
        static readonly int[] PlainPoints = { 0, 100, 300, 500, 800 };
        static readonly int[] MiniPoints = { 100, 200, 400, 400, 400 };
        static readonly int[] SpinPoints = { 400, 800, 1200, 1600, 1600 };
        static readonly int[] PerfectPoints = { 0, 800, 1200, 1800, 2000 };

        public readonly GameMode Mode;
        public readonly int StartLevel;
        /// <summary>
        /// Indexed [x, y] with y growing downward, so rows 0 to HiddenRows-1 are the buffer above
        /// the visible field. A value of 0 is empty, 1–7 is a piece type plus one, and GarbageCell
        /// marks garbage.
        /// </summary>
        public readonly int[,] Board = new int[Width, Height];
        /// <summary>
        /// Holds NextCount+1 upcoming types after each refill. PopNext takes index 0.
        /// </summary>
        public readonly List<int> Next = new List<int>();
        public readonly List<GameEvent> Events = new List<GameEvent>();
        public bool SoftDropHeld;
        /// <summary>
        /// DasMs is the hold time before auto-repeat starts, and ArrMs the gap between repeats. An
        /// ArrMs of zero or less slides the piece until it is blocked.
        /// </summary>
        public int DasMs = 150;
        public int ArrMs = 30;

        readonly Random rng;
        readonly List<int> bag = new List<int>();
        /// <summary>
        /// fallAcc banks time toward the next gravity step, lockTimer counts time spent grounded,
        /// clearTimer counts down the line-clear delay, and garbageTimer banks Survival time toward
        /// the next garbage row.
        /// </summary>
        double fallAcc, lockTimer, clearTimer, garbageTimer;
        /// <summary>
        /// lowestY is the deepest row the current piece has reached. Going lower restores the reset
        /// budget and zeroes the lock timer.
        /// </summary>
        int lockResets, lowestY;
        /// <summary>
        /// These record whether the last successful action was a rotation and which kick pair it
        /// used. DetectSpin reads both.
        /// </summary>
        bool lastActionRotate;
        int lastKickIndex;
        bool leftHeld, rightHeld;
        /// <summary>
        /// dasDir is the direction auto-shift repeats in, with 0 meaning none. dasRepeats counts
        /// the shifts already made since the current press.
        /// </summary>
        int dasDir, dasRepeats;
        double dasTimer;
        /// <summary>
        /// -1 means no garbage row has been inserted yet, so the first hole is always random.
        /// </summary>
        int lastGarbageHole = -1;

        public GameEngine(GameMode mode, int startLevel, int seed)
        {
            Mode = mode;
            // startLevel is clamped to 1..MaxLevel, and only Marathon and Ultra use it; every
            // other mode starts at level 1.
            if (startLevel < 1) startLevel = 1;
            if (startLevel > MaxLevel) startLevel = MaxLevel;
            StartLevel = (mode == GameMode.Marathon || mode == GameMode.Ultra) ? startLevel : 1;
            Level = StartLevel;
            // HoldType -1 means the hold slot is empty. Combo -1 means no chain, so the first
            // clearing lock raises it to 0 and earns no combo bonus.
            HoldType = -1;
            Combo = -1;
            rng = new Random(seed);
            ClearingRows = new int[0];
            RefillQueue();
            // State is set before Spawn so that, if the first piece cannot fit, Finish's Finished
            // state is not overwritten.
            State = EngineState.Playing;
            Spawn(PopNext(), false);
        }

        // --------------------------------------------------- state ----
        public EngineState State { get; private set; }
        public bool Won { get; private set; }
        public bool HasPiece { get; private set; }
        public int CurType { get; private set; }
        public int CurRot { get; private set; }
        public int CurX { get; private set; }
        public int CurY { get; private set; }

        public int HoldType { get; private set; }
        public bool HoldUsed { get; private set; }

        public long Score { get; private set; }
        public int Lines { get; private set; }
        public int Level { get; private set; }
        public int Combo { get; private set; }
        public bool BackToBack { get; private set; }
        public double TimeMs { get; private set; }
        public int PiecesPlaced { get; private set; }
        public int Quads { get; private set; }
        public int TSpins { get; private set; }
        public int MaxCombo { get; private set; }
        public int PerfectClears { get; private set; }
        public int PendingGarbage { get; private set; }

        public int[] ClearingRows { get; private set; }
        /// <summary>
        /// Rises from 0 to 1 as clearTimer counts down from LineClearDelayMs. For example, a
        /// clearTimer of 50 gives 1 - 50/200 = 0.75. It reads 0 outside Clearing.
        /// </summary>
        public double ClearProgress
        {
            get { return State == EngineState.Clearing ? 1.0 - Math.Max(0, clearTimer) / LineClearDelayMs : 0; }
        }

        // -------------------------------------------- pace numbers ----
        public double GravityMs
        {
            get
            {
                // Milliseconds per one-row fall. A value of 0 makes Update drop the piece to the
                // floor at once; this applies to Master and to level 20 and up. Level 1 gives 1000
                // ms. Level 10 gives 1000·0.737^9, about 64 ms.
                if (Mode == GameMode.Master) return 0;
                int lv = Level;
                if (lv >= 20) return 0;
                return 1000.0 * Math.Pow(0.8 - (lv - 1) * 0.007, lv - 1);
            }
        }

        public double LockDelayMs
        {
            get
            {
                // Master starts at 500 ms and loses 18 per level down to 150, so level 10 gets
                // 338. Other modes keep 500 through level 20, then lose 30 per level, so level 25
                // gets 350 and level 30 gets 200.
                if (Mode == GameMode.Master) return Math.Max(150, 500 - (Level - 1) * 18);
                if (Level > 20) return Math.Max(200, 500 - (Level - 20) * 30);
                return 500;
            }
        }

        public double GarbageIntervalMs
        {
            // Starts at 7000 ms at level 1 and shrinks by 400 per level. It reaches the 1500 floor
            // from level 15 (level 14 still gives 1800).
            get { return Math.Max(1500, 7000 - (Level - 1) * 400); }
        }

        int ComputeLevel()
        {
            // Sprint stays at level 1. Master and Survival cap at 20, gaining one level per 10
            // lines or per 30 s. Other modes gain one per 10 lines from StartLevel, so a start of
            // 5 with 23 lines gives 7.
            switch (Mode)
            {
                case GameMode.Sprint: return 1;
                case GameMode.Master: return Math.Min(20, 1 + Lines / 10);
                case GameMode.Survival: return Math.Min(20, 1 + (int)(TimeMs / 30000));
                default: return Math.Min(MaxLevel, StartLevel + Lines / 10);
            }
        }

        void RefreshLevel()
        {
            int now = ComputeLevel();
            // The level only ever rises. A jump of several levels still raises one LevelUp event,
            // with the new level in Count.
            if (now > Level)
            {
                Level = now;
                Events.Add(new GameEvent { Type = GameEventType.LevelUp, Count = now });
            }
        }

        // -------------------------------------------- bag / queue ----
        void RefillQueue()
        {
            // Fills the queue to NextCount+1 entries, drawing from the bag's end. An empty bag is
            // refilled with every type once and Fisher–Yates shuffled by the seeded rng, so a
            // given seed always yields the same piece order.
            while (Next.Count < NextCount + 1)
            {
                if (bag.Count == 0)
                {
                    for (int t = 0; t < Pieces.Count; t++) bag.Add(t);
                    for (int i = bag.Count - 1; i > 0; i--)
                    {
                        int j = rng.Next(i + 1);
                        int tmp = bag[i]; bag[i] = bag[j]; bag[j] = tmp;
                    }
                }
                Next.Add(bag[bag.Count - 1]);
                bag.RemoveAt(bag.Count - 1);
            }
        }

        int PopNext()
        {
            int t = Next[0];
            // The item is removed before the refill so the queue returns to NextCount+1 entries.
            Next.RemoveAt(0);
            RefillQueue();
            return t;
        }

        // ------------------------------------------------ board ops ----
        public bool Fits(int type, int rot, int px, int py)
        {
            // Cells gives four (x, y) offset pairs as eight ints. A placement fails if any cell
            // lies outside the board, including above row 0, or on an occupied cell.
            int[] c = Pieces.Cells(type, rot);
            for (int i = 0; i < 8; i += 2)
            {
                int x = px + c[i], y = py + c[i + 1];
                if (x < 0 || x >= Width || y < 0 || y >= Height) return false;
                if (Board[x, y] != 0) return false;
            }
            return true;
        }

        bool Solid(int x, int y)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height) return true; // walls count for T-spin corners
            return Board[x, y] != 0;
        }

        /// <summary>
        /// True when the piece cannot move down one row, which is what starts and advances the lock
        /// timer.
        /// </summary>
        public bool IsGrounded { get { return HasPiece && !Fits(CurType, CurRot, CurX, CurY + 1); } }

        /// <summary>
        /// The row HardDrop would bring the piece to. Without a piece it falls back to CurY.
        /// </summary>
        public int GhostY
        {
            get
            {
                if (!HasPiece) return CurY;
                int g = CurY;
                while (Fits(CurType, CurRot, CurX, g + 1)) g++;
                return g;
            }
        }

        // ------------------------------------------- piece control ----
        void Spawn(int type, bool fromHold)
        {
            // The spawn box starts at column 3, or column 4 for the two-wide O. Its top is two
            // rows above the first visible row, inside the hidden buffer.
            CurType = type;
            CurRot = 0;
            CurX = (type == Pieces.O) ? 4 : 3;
            CurY = HiddenRows - 2;
            fallAcc = 0;
            lockTimer = 0;
            lockResets = 0;
            lastActionRotate = false;
            lastKickIndex = 0;
            // A spawn that comes from Hold keeps HoldUsed set, so Hold works only once for each
            // piece that locks.
            if (!fromHold) HoldUsed = false;
            // If the spawn position is blocked, the game ends as a loss with no current piece.
            if (!Fits(type, 0, CurX, CurY))
            {
                HasPiece = false;
                Finish(false);
                return;
            }
            HasPiece = true;
            if (Fits(type, 0, CurX, CurY + 1)) CurY++; // spawn already falling
            // The spawn row becomes the baseline that later falls and rotations must beat to
            // restore the lock-reset budget.
            lowestY = CurY;
        }

        /// <summary>
        /// Input has no effect during Clearing, after Finished, or while no piece exists.
        /// </summary>
        bool CanAct { get { return State == EngineState.Playing && HasPiece; } }

        void AfterSuccessfulMove()
        {
            // A reset counts only while the piece rests or a lock timer is running. The first 15
            // resets zero the timer; the 16th leaves it running, and Update then locks the piece
            // on its next grounded tick.
            if (lockTimer > 0 || IsGrounded)
            {
                lockResets++;
                if (lockResets <= MaxLockResets) lockTimer = 0;
            }
        }

        bool Shift(int dx, bool autoRepeat)
        {
            if (!CanAct) return false;
            if (!Fits(CurType, CurRot, CurX + dx, CurY)) return false;
            CurX += dx;
            // A successful shift clears the rotation flag, so a T moved sideways after rotating no
            // longer scores a spin.
            lastActionRotate = false;
            AfterSuccessfulMove();
            // Count 1 marks a repeat from auto-shift, and 0 marks a direct press.
            Events.Add(new GameEvent { Type = GameEventType.Move, Count = autoRepeat ? 1 : 0 });
            return true;
        }

        public void PressDirection(int dir)
        {
            // The most recent press becomes the auto-shift direction even if the other direction
            // is still held. It shifts once at once and restarts the repeat delay.
            if (dir < 0) leftHeld = true; else rightHeld = true;
            dasDir = dir;
            dasTimer = 0;
            dasRepeats = 0;
            Shift(dir, false);
        }

        public void ReleaseDirection(int dir)
        {
            if (dir < 0) leftHeld = false; else rightHeld = false;
            // Releasing the inactive direction only clears its flag. Releasing the active one
            // hands over to the other direction if it is still held. For example, holding left,
            // then pressing and releasing right resumes left with one immediate shift.
            if (dasDir != dir) return;
            bool other = dir < 0 ? rightHeld : leftHeld;
            dasDir = other ? -dir : 0;
            dasTimer = 0;
            dasRepeats = 0;
            if (dasDir != 0) Shift(dasDir, false);
        }

        public void ReleaseAllInput()
        {
            leftHeld = rightHeld = false;
            dasDir = 0;
            dasTimer = 0;
            dasRepeats = 0;
            SoftDropHeld = false;
        }

        // dir: +1 clockwise, -1 counter-clockwise, 2 half-turn.
        public bool Rotate(int dir)
        {
            // O returns false because it has no rotation.
            if (!CanAct) return false;
            if (CurType == Pieces.O) return false;
            int newRot;
            int[] kicks;
            if (dir == 2)
            {
                // & 3 wraps the rotation into 0..3. A counter-clockwise turn adds 3, so state 0
                // becomes 3.
                newRot = (CurRot + 2) & 3;
                kicks = Pieces.HalfTurn(CurType);
            }
            else
            {
                newRot = (CurRot + (dir > 0 ? 1 : 3)) & 3;
                kicks = Pieces.Kicks(CurType, CurRot, dir > 0);
            }
            // Tries each kick offset pair in order and keeps the first placement that fits. The
            // first pair is (0,0), a plain rotation. If none fits, the piece is unchanged and
            // false is returned.
            for (int i = 0; i < kicks.Length; i += 2)
            {
                int nx = CurX + kicks[i], ny = CurY + kicks[i + 1];
                if (!Fits(CurType, newRot, nx, ny)) continue;
                CurX = nx; CurY = ny; CurRot = newRot;
                lastActionRotate = true;
                // The index of the kick pair used. Half-turns always record 0, so they never reach
                // the kick-4 case in DetectSpin.
                lastKickIndex = (dir == 2) ? 0 : i / 2;
                // A kick that moves the piece lower counts like falling: it restores the reset
                // budget before AfterSuccessfulMove counts this rotation.
                if (CurY > lowestY)
                {
                    lowestY = CurY; lockResets = 0; lockTimer = 0;
                }
                AfterSuccessfulMove();
                // Runs after the flags are updated, so the event reports whether this rotation
                // left the T in a spin position.
                int spin = DetectSpin();
                Events.Add(new GameEvent
                {
                    Type = spin > 0 ? GameEventType.Spin : GameEventType.Rotate,
                    Spin = spin
                });
                return true;
            }
            return false;
        }

        public void HardDrop()
        {
            if (!CanAct) return;
            int startY = CurY;
            while (Fits(CurType, CurRot, CurX, CurY + 1)) CurY++;
            int dist = CurY - startY;
            // Pays 2 points per row, not multiplied by level. Moving at all clears the rotation
            // flag, so a spin only scores if the piece was already resting.
            if (dist > 0) { lastActionRotate = false; Score += 2L * dist; }
            Events.Add(new GameEvent
            {
                Type = GameEventType.HardDrop, PieceType = CurType, Rotation = CurRot,
                X = CurX, Y = CurY, Count = dist
            });
            LockPiece();
        }

        public void Hold()
        {
            if (!CanAct) return;
            if (HoldUsed) { Events.Add(new GameEvent { Type = GameEventType.HoldDenied }); return; }
            // The first hold takes the next queued piece. Later holds swap with the stored type,
            // which respawns at rotation 0 in the spawn position.
            int swap = (HoldType >= 0) ? HoldType : PopNext();
            HoldType = CurType;
            HoldUsed = true;
            Events.Add(new GameEvent { Type = GameEventType.Hold });
            Spawn(swap, true);
        }

        // ------------------------------------------------ per tick ----
        public void Update(double dt)
        {
            // The clock runs during Clearing too, and dt below zero counts as no time.
            if (State == EngineState.Finished) return;
            if (dt < 0) dt = 0;
            TimeMs += dt;
            // Ultra ends as a win when time runs out. Pending cleared rows are collapsed first, so
            // the final Board has no full rows left in it.
            if (Mode == GameMode.Ultra && TimeMs >= UltraDurationMs)
            {
                TimeMs = UltraDurationMs;
                if (State == EngineState.Clearing) CollapseRows();
                Finish(true);
                return;
            }
            if (Mode == GameMode.Survival)
            {
                RefreshLevel();
                garbageTimer += dt;
                double iv = GarbageIntervalMs;
                // A while loop lets one large dt add several garbage rows. The interval is read
                // once, after the level is refreshed.
                while (garbageTimer >= iv)
                {
                    garbageTimer -= iv;
                    if (PendingGarbage < MaxPendingGarbage) PendingGarbage++;
                }
            }
            // Runs before the Clearing check, so a held direction keeps charging during the clear
            // delay. UpdateAutoShift skips the repeats that fall due while no piece can act.
            UpdateAutoShift(dt);

            // When the clear delay runs out, the rows collapse and the next piece spawns. That
            // piece gets no gravity until the next Update.
            if (State == EngineState.Clearing)
            {
                clearTimer -= dt;
                if (clearTimer > 0) return;
                CollapseRows();
                State = EngineState.Playing;
                Spawn(PopNext(), false);
                return;
            }
            if (!HasPiece) return;

            double g = GravityMs;
            // Soft drop divides the interval by 20 and caps it at 40 ms, so at level 1 a row falls
            // every 40 ms rather than 50.
            if (SoftDropHeld && g > 0) g = Math.Min(g / 20.0, 40.0);
            if (g <= 0)
            {
                bool dropped = false;
                // Zero gravity drops the piece straight to rest on each Update.
                while (Fits(CurType, CurRot, CurX, CurY + 1)) { CurY++; dropped = true; }
                if (dropped) lastActionRotate = false;
            }
            else
            {
                fallAcc += dt;
                while (fallAcc >= g)
                {
                    // Time is dropped while the piece rests, so it cannot be banked and cause an
                    // instant fall after a sideways move off a ledge.
                    if (!Fits(CurType, CurRot, CurX, CurY + 1)) { fallAcc = 0; break; }
                    CurY++;
                    fallAcc -= g;
                    lastActionRotate = false;
                    // Soft drop pays 1 point per row, not multiplied by level.
                    if (SoftDropHeld) Score++;
                }
            }
            if (CurY > lowestY)
            {
                lowestY = CurY; lockResets = 0; lockTimer = 0;
            }
            if (IsGrounded)
            {
                lockTimer += dt;
                // The piece locks when it has rested for LockDelayMs in total or has used up its
                // resets.
                if (lockTimer >= LockDelayMs || lockResets > MaxLockResets) LockPiece();
            }
        }

        void UpdateAutoShift(double dt)
        {
            // Shifts fall due once per ArrMs after DasMs. For example, with DasMs 150, ArrMs 30
            // and dasTimer 215, target = (65/30 = 2) + 1 = 3. The Math.Min cap keeps the int cast
            // in range.
            if (dasDir == 0) return;
            dasTimer += dt;
            if (dasTimer < DasMs) return;
            // An instant repeat shifts until blocked on every tick and never advances dasRepeats.
            bool instant = ArrMs <= 0;
            int target = instant ? int.MaxValue : (int)Math.Min(1000000, (dasTimer - DasMs) / ArrMs) + 1;
            if (!CanAct)
            {
                // If no piece can act or a shift is blocked, dasRepeats catches up to target. This
                // keeps missed repeats from being replayed later in one burst.
                if (!instant) dasRepeats = target;
                return;
            }
            while (dasRepeats < target)
            {
                if (!Shift(dasDir, true))
                {
                    if (!instant) dasRepeats = target;
                    break;
                }
                if (!instant) dasRepeats++;
            }
        }

        // -------------------------------------------- spin detection ----
        int DetectSpin()
        {
            // Only a T whose last successful action was a rotation counts. The four corners of its
            // 3×3 box, with origin (CurX, CurY), are tested, and off-board counts as filled. Three
            // or more filled corners make a spin. It is a full spin (2) when both corners on the
            // side the T's nub points to are filled, or when kick pair 4 was used; otherwise it is
            // a mini spin (1).
            if (CurType != Pieces.T || !lastActionRotate) return 0;
            bool a = Solid(CurX, CurY), b = Solid(CurX + 2, CurY);
            bool c = Solid(CurX, CurY + 2), d = Solid(CurX + 2, CurY + 2);
            int cornersSolid = (a ? 1 : 0) + (b ? 1 : 0) + (c ? 1 : 0) + (d ? 1 : 0);
            if (cornersSolid < 3) return 0;
            bool frontSolid;
            switch (CurRot)
            {
                case 0: frontSolid = a && b; break;
                case 1: frontSolid = b && d; break;
                case 2: frontSolid = c && d; break;
                default: frontSolid = a && c; break;
            }
            return (frontSolid || lastKickIndex == 4) ? 2 : 1;
        }

        // --------------------------------------------- line clearing ----
        void LockPiece()
        {
            if (!HasPiece) return;
            int spin = DetectSpin();
            int[] c = Pieces.Cells(CurType, CurRot);
            // Stays true only if every cell lies in the hidden rows. Such a lock that clears
            // nothing ends the game.
            bool lockOut = true;
            for (int i = 0; i < 8; i += 2)
            {
                int x = CurX + c[i], y = CurY + c[i + 1];
                // The stored value is the type plus one, so 0 still means empty.
                Board[x, y] = CurType + 1;
                if (y >= HiddenRows) lockOut = false;
            }
            HasPiece = false;
            PiecesPlaced++;
            Events.Add(new GameEvent
            {
                Type = GameEventType.Lock, PieceType = CurType, Rotation = CurRot,
                X = CurX, Y = CurY
            });

            var rows = new List<int>();
            // The scan covers every row, the hidden buffer included.
            for (int y = 0; y < Height; y++)
            {
                bool full = true;
                for (int x = 0; x < Width; x++) if (Board[x, y] == 0) { full = false; break; }
                if (full) rows.Add(y);
            }
            int n = rows.Count;
            // n is capped only for table lookups; Lines later adds the full row count.
            if (n > 4) n = 4;

            long pts = 0;
            string title = "";
            bool b2b = false, perfect = false;
            if (spin == 2) { pts = SpinPoints[n]; title = n > 0 ? "T-SPIN " + LineNames[n] : "T-SPIN"; }
            else if (spin == 1) { pts = MiniPoints[n]; title = n > 0 ? "MINI T-SPIN " + LineNames[n] : "MINI T-SPIN"; }
            else { pts = PlainPoints[n]; title = LineNames[n]; }
            if (spin > 0) TSpins++;

            if (n > 0)
            {
                // Quads and any spin clear are the clears that keep back-to-back. A second one in
                // a row pays 3/2 in integer maths, so a quad goes from 800 to 1200. A plain 1–3
                // line clear breaks the chain, and a lock that clears nothing leaves it unchanged.
                bool hard = n == 4 || spin > 0;
                if (hard)
                {
                    if (BackToBack) { pts = pts * 3 / 2; b2b = true; }
                    BackToBack = true;
                }
                else BackToBack = false;
                Combo++;
                if (Combo > MaxCombo) MaxCombo = Combo;
                // With Combo starting at -1, the first clearing lock gives 0 and no bonus; the
                // next consecutive one adds 50, then 100.
                if (Combo > 0) pts += 50L * Combo;
                if (n == 4) Quads++;
                // A clear is perfect when every row outside the cleared set is empty. For example,
                // clearing the only two filled rows adds 1200.
                perfect = true;
                for (int y = 0; y < Height && perfect; y++)
                {
                    bool skip = false;
                    foreach (int r in rows) if (r == y) { skip = true; break; }
                    if (skip) continue;
                    for (int x = 0; x < Width; x++) if (Board[x, y] != 0) { perfect = false; break; }
                }
                if (perfect) { pts += PerfectPoints[n]; PerfectClears++; }
            }
            else
            {
                Combo = -1;
            }
            // The level multiplies the lock's total before RefreshLevel can raise it, so the clear
            // that levels up is paid at the old level.
            pts *= Level;
            Score += pts;

            // The event is also raised for a spin that clears no lines, with Count 0.
            if (n > 0 || spin > 0)
            {
                Events.Add(new GameEvent
                {
                    Type = GameEventType.LineClear, Rows = rows.ToArray(), Count = n, Title = title,
                    Points = pts, Combo = Combo, BackToBack = b2b, PerfectClear = perfect, Spin = spin
                });
            }

            if (n == 0)
            {
                if (lockOut) { Finish(false); return; }
                // Survival garbage lands only on a lock that clears no lines. It goes in before
                // the next spawn, so no piece is on the board while the rows shift.
                if (Mode == GameMode.Survival && PendingGarbage > 0)
                {
                    InsertGarbage(PendingGarbage);
                    PendingGarbage = 0;
                }
                Spawn(PopNext(), false);
                return;
            }

            Lines += rows.Count;
            // Each cleared row cancels one pending garbage row.
            PendingGarbage = Math.Max(0, PendingGarbage - rows.Count);
            ClearingRows = rows.ToArray();
            bool goalReached = (Mode == GameMode.Sprint && Lines >= SprintGoal)
                || (Mode == GameMode.Master && Lines >= MasterGoal);
            // Reaching the Sprint or Master line goal collapses the rows at once and wins,
            // skipping the clear delay.
            if (goalReached)
            {
                CollapseRows();
                Finish(true);
                return;
            }
            RefreshLevel();
            // Otherwise the rows stay full on the board until Update collapses them after
            // LineClearDelayMs.
            clearTimer = LineClearDelayMs;
            State = EngineState.Clearing;
        }

        void CollapseRows()
        {
            int[] rows = ClearingRows;
            // Rows are processed in ascending order. Removing a row shifts only the rows above it,
            // so the larger, lower indices still to come stay valid. For example, after removing
            // 37 first, row 39 is still the same row.
            Array.Sort(rows);
            for (int r = 0; r < rows.Length; r++)
            {
                int y = rows[r];
                for (int k = y; k > 0; k--)
                    for (int x = 0; x < Width; x++) Board[x, k] = Board[x, k - 1];
                // Row 0 has nothing above it, so it is emptied after each shift.
                for (int x = 0; x < Width; x++) Board[x, 0] = 0;
            }
            ClearingRows = new int[0];
        }

        void InsertGarbage(int count)
        {
            for (int n = 0; n < count; n++)
            {
                // Each garbage row pushes the whole board up one row, discarding row 0. The bottom
                // row is then filled with GarbageCell except for one hole.
                for (int y = 0; y < Height - 1; y++)
                    for (int x = 0; x < Width; x++) Board[x, y] = Board[x, y + 1];
                int hole = lastGarbageHole;
                // The hole stays in the previous column when rng.Next(100) is below 40. Otherwise
                // a new random column is drawn, which may still match the old one.
                if (hole < 0 || rng.Next(100) >= 40) hole = rng.Next(Width);
                lastGarbageHole = hole;
                for (int x = 0; x < Width; x++) Board[x, Height - 1] = (x == hole) ? 0 : GarbageCell;
            }
            Events.Add(new GameEvent { Type = GameEventType.Garbage, Count = count });
        }

        void Finish(bool won)
        {
            // Only the first call counts, so a later call cannot change Won or raise a second
            // Finished event.
            if (State == EngineState.Finished) return;
            State = EngineState.Finished;
            Won = won;
            Events.Add(new GameEvent { Type = GameEventType.Finished, Count = won ? 1 : 0 });
        }
    }
}
