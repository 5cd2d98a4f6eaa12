/*
 * Runs the whole game front end in one Windows Forms window. A 10 ms timer calls Step, which
 * advances the engine through its countdown and running phases or, outside a game, the menu rain.
 * It then ages the visual effects, flushes queued sounds and asks for a repaint. Keyboard and
 * mouse handlers route input by scene and phase, either to menu handlers that edit the shared
 * SaveData or to GameEngine calls; engine events are drained after each update into sounds,
 * banners, shakes and particles. Painting draws onto a 1280 x 720 logical canvas scaled uniformly
 * into the client area, with board blocks and preview pieces drawn in whole device pixels, and
 * each paint rebuilds the clickable rectangles that the mouse handlers hit-test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using GridFall.Audio;
using GridFall.Data;
using GridFall.Engine;

namespace GridFall.UI
{
    /// <summary>
    /// Everything you see and everything you do in the game lives in this one
    /// window.  It keeps a fixed internal resolution (1280 x 720) and scales it
    /// as a whole, so the fonts, the spacing and the menus look exactly the same
    /// on every monitor, whether the window is small, large or full screen.
    ///
    /// Nothing here is drawn from a picture.  The blocks are shaded rectangles,
    /// the sky is a gradient, and the logo is text.
    /// </summary>
    [DesignerCategory("Code")]
    public sealed class GameForm : Form
    {
        public const string GameTitle = "GridFall";
        public const string GameVersion = "1.0";

        //  Every size below is quoted for a 1280 x 720 canvas.  The whole canvas
        //  is scaled as one unit onto the window, so on any other monitor
        //  everything keeps the same shape and the same proportions.

        /// <summary>
        /// How long each count before the start is on screen.
        /// </summary>
        const double CountStepMs = 550;

        /// <summary>
        /// Size of the logical canvas. OnPaint scales it by the smaller of the two client-to-canvas
        /// ratios and centres it, so a window of a different shape gets bars at the sides or at the
        /// top and bottom instead of stretching.
        /// </summary>
        const float LW = 1280f, LH = 720f;

        /// <summary>
        /// BoardX and BoardY are where SpawnClearParticles places particles over the well. DrawGame
        /// places the board from BoardX and the literal 96, centring it in a 300 x 600 logical box.
        /// </summary>
        const float BoardX = 490f;
        const float BoardY = 96f;
        const float CellL = 30f;        //  every block is this wide

        /// <summary>
        /// The left panels (hold and stats) span 250 to 470 and the right panels (next, mode, best)
        /// start at 810. That leaves 20 logical pixels on each side of the 300-wide board box
        /// running from 490 to 790.
        /// </summary>
        const float LeftX = 250f;
        const float RightX = 810f;
        const float SideW = 220f;

        /// <summary>
        /// Must equal the number of rows that OptionLabel describes: indices 0 to 9 are settings
        /// and index 10 falls to the "Back" default. Options navigation wraps over this count, and
        /// DrawOptions sizes its panel from it.
        /// </summary>
        const int OptionCount = 11;

        /// <summary>
        /// Total time a line-clear banner stays up. DrawGame fades it in over the first 90 ms and
        /// out over the last 450 ms of this span.
        /// </summary>
        const double BannerLifeMs = 1800;

        // ------------------------------------------------------------------
        //  State
        // ------------------------------------------------------------------
        enum Scene { Menu, Options, Scores, Help, Game }
        /// <summary>
        /// Only meaningful while scene is Game. It starts as Over, which no code reads until
        /// StartGame sets Countdown.
        /// </summary>
        enum Phase { Countdown, Running, Paused, NameEntry, Over }

        /// <summary>
        /// Settings and score tables. Most option changes, the sound toggle, full-screen switches
        /// and confirmed names write it back at once, and OnFormClosed saves it again.
        /// </summary>
        readonly SaveData save;
        readonly SoundBank sound;

        /// <summary>
        /// Source of the real elapsed time. The timer only triggers Step, and Step measures dt from
        /// this stopwatch, so the game keeps real-time pace even if ticks arrive late or unevenly.
        /// </summary>
        readonly Stopwatch clock = new Stopwatch();
        readonly Timer timer = new Timer();
        /// <summary>
        /// One generator shared by engine seeds, particles, shake offsets and the menu rain. All of
        /// it runs on the UI thread.
        /// </summary>
        readonly Random rng = new Random();

        /// <summary>
        /// Keys that were already down.  Windows keeps sending "key down" for a
        /// held key (that is what makes a text box repeat letters), so this is
        /// how the game tells a new press from a held one.
        /// </summary>
        readonly HashSet<Keys> down = new HashSet<Keys>();

        /// <summary>
        /// Null whenever no game exists, before the first StartGame and after GoToMenu. The key,
        /// paint and event code check for null or only run in the Game scene.
        /// </summary>
        GameEngine engine;
        Scene scene = Scene.Menu;
        Phase phase = Phase.Over;

        /// <summary>
        /// Highlighted row in the main menu, pause menu, results buttons and options list, plus the
        /// mode index shown on the high-score screen. Keyboard and mouse-hover handlers both write
        /// these.
        /// </summary>
        int menuIndex, pauseIndex, overIndex, optionIndex, scoresMode;
        /// <summary>
        /// lastMs is the stopwatch reading from the previous Step. animMs is a running total of
        /// capped frame times and drives the danger pulse and the name cursor blink.
        /// </summary>
        double lastMs, animMs;

        /// <summary>
        /// countdownMs counts down from three steps. goFlashMs times the "GO!" overlay.
        /// lastCountShown keeps the count sound to once per number.
        /// </summary>
        double countdownMs;
        double goFlashMs;
        int lastCountShown;

        /// <summary>
        /// nameUntouched is true while nameBuffer still holds the pre-filled last name. The first
        /// typed character then replaces the whole name instead of appending to it.
        /// </summary>
        string nameBuffer = "";
        bool nameUntouched;
        /// <summary>
        /// Zero-based rank returned by SaveData.Insert for the game just finished, or -1 when
        /// nothing was recorded. DrawResults shows it as "NUMBER n".
        /// </summary>
        int lastRank = -1;
        /// <summary>
        /// Score waiting for a name. It is set only when the result qualifies and ranks, and
        /// cleared when the name is confirmed or a new game starts.
        /// </summary>
        ScoreEntry pendingEntry;
        /// <summary>
        /// First press of "Reset high scores" sets this; a second press while it is set erases the
        /// tables. Moving to another row, changing another option or leaving the screen disarms it.
        /// </summary>
        bool resetArmed;

        /// <summary>
        /// The windowed bounds and state are captured on entering full screen and restored on
        /// leaving it.
        /// </summary>
        bool fullscreen;
        Rectangle windowedBounds;
        FormWindowState windowedState;

        Theme theme;

        /// <summary>
        /// Starts off-screen so the first real mouse move is never mistaken for a repeat of the
        /// last position.
        /// </summary>
        Point lastMouse = new Point(-1, -1);

        // ------------------------------------------------------------------
        //  Scaling
        // ------------------------------------------------------------------
        float viewScale, viewX, viewY;

        /// <summary>
        /// Clickable rows registered by ListItem during the last paint, in logical coordinates.
        /// OnPaint clears the list before drawing, so only rows drawn in the current scene can be
        /// hit.
        /// </summary>
        readonly List<Hit> hits = new List<Hit>();

        /// <summary>
        /// Brushes and fonts, made once and kept.  Building a font on every
        /// frame is what makes a game stutter, so nothing that is drawn 100 times
        /// a second is allowed to be created 100 times a second.
        /// </summary>
        readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();
        /// <summary>
        /// Keyed by size in quarter pixels and by boldness; see Fnt. Fonts are disposed only when
        /// the form closes.
        /// </summary>
        readonly Dictionary<int, Font> fonts = new Dictionary<int, Font>();
        readonly StringFormat sfLeft = MakeFormat(StringAlignment.Near);
        readonly StringFormat sfCenter = MakeFormat(StringAlignment.Center);
        readonly StringFormat sfRight = MakeFormat(StringAlignment.Far);
        /// <summary>
        /// Default format, which wraps inside the layout rectangle. It is used for the multi-line
        /// blurb and help paragraphs.
        /// </summary>
        readonly StringFormat sfWrap = new StringFormat();

        /// <summary>
        /// The tiled gradient behind it all, kept between frames.  It is redone
        /// only when the window changes size or a new theme is picked.
        /// </summary>
        Bitmap backdrop;
        /// <summary>
        /// Compared by reference with the current theme, so picking another theme rebuilds the
        /// backdrop even at the same size.
        /// </summary>
        Theme backdropTheme;

        // ------------------------------------------------------------------
        //  Effects
        // ------------------------------------------------------------------
        struct Particle
        {
            /// <summary>
            /// Position and size are logical canvas pixels, velocity is pixels per second, and Life
            /// and MaxLife are milliseconds.
            /// </summary>
            public float X, Y, VX, VY, Life, MaxLife, Size;
            public Color Color;
        }
        struct Trail
        {
            /// <summary>
            /// Board column and row range, in board rows that include the hidden ones. Life runs
            /// from 1 down to 0.
            /// </summary>
            public int Col, RowTop, RowBottom;
            public float Life;
        }
        readonly List<Particle> particles = new List<Particle>();
        readonly List<Trail> trails = new List<Trail>();
        double flashMs;
        /// <summary>
        /// The four cells of the last locked piece, as absolute board coordinates, so the flash can
        /// be drawn after the piece has become part of the stack.
        /// </summary>
        readonly int[] flashCells = new int[8];     //  x,y pairs
        /// <summary>
        /// bannerBig switches the banner title to the second accent colour for quads, spins and
        /// perfect clears.
        /// </summary>
        bool bannerBig;
        double bannerMs;
        string bannerTitle = "", bannerSub1 = "", bannerSub2 = "", bannerPoints = "";
        /// <summary>
        /// Level-up overlay timer; 1300 ms per level-up.
        /// </summary>
        double levelMs;
        string levelText = "";

        /// <summary>
        /// shakeMs is time left, shakeTotal the starting length and shakeAmp the peak offset in
        /// logical pixels. The offset shrinks in proportion to the time left.
        /// </summary>
        double shakeMs, shakeTotal;
        float shakeAmp;
        float shakeX, shakeY;         //  set for this frame only: where the scene was moved

        /// <summary>
        /// Time left on the "SOUND ON/OFF" note. OnPaint fades it out over its last 400 ms.
        /// </summary>
        double muteNoteMs;

        // ------------------------------------------------------------------
        //  Menu backdrop: a field of small pieces drifting down
        // ------------------------------------------------------------------
        struct RainPiece { public float X, Y, Speed, Cell; public int Type, Rot, Alpha; }
        /// <summary>
        /// Filled by InitMenuRain in the constructor. It starts empty only so the field is never
        /// null.
        /// </summary>
        RainPiece[] rain = new RainPiece[0];

        /// <summary>
        /// The first SaveData.ModeCount entries must follow the GameMode order, because
        /// ActivateMenu casts the row index to GameMode. Rows 5 to 8 are handled by number.
        /// </summary>
        static readonly string[] MenuLabels = {
            "MARATHON", "SPRINT", "ULTRA", "SURVIVAL", "MASTER", "HIGH SCORES",
            "OPTIONS", "HOW TO PLAY", "EXIT" };
        /// <summary>
        /// Indexed by (int)GameMode for the score screen, the in-game panel and the results title.
        /// </summary>
        static readonly string[] ModeNames = { "MARATHON", "SPRINT", "ULTRA", "SURVIVAL", "MASTER" };
        /// <summary>
        /// One blurb per menu row, in the same order as MenuLabels. DrawMenu indexes both arrays
        /// with menuIndex.
        /// </summary>
        static readonly string[] MenuBlurbs = {
            "Endless play. The pieces fall faster every 10 lines. Pick your starting level with the left and right arrow keys.",
            "Clear 40 lines as fast as you can. The clock is the only score that counts.",
            "Three minutes on the clock. Score as many points as you can before time runs out.",
            "Garbage rows push up from below, faster and faster. Every line you clear cancels one. How long can you last?",
            "For experts. Pieces land instantly and the time you get to place them keeps shrinking. Clear 200 lines to finish.",
            "The best eight results for every mode.",
            "Sound, colours, ghost piece, key repeat timing and full screen.",
            "Controls, scoring and what the special clears mean.",
            "Close the game."
        };
        static readonly string[] PauseLabels = { "RESUME", "RESTART", "MAIN MENU" };
        static readonly string[] OverLabels = { "PLAY AGAIN", "MAIN MENU" };

        /// <summary>
        /// Four label/value pairs filled by BuildStats on every game frame and reused, so no arrays
        /// are allocated per frame.
        /// </summary>
        readonly string[] statLabels = new string[4];
        readonly string[] statValues = new string[4];

        // ------------------------------------------------------------------
        //  Setup
        // ------------------------------------------------------------------
        public GameForm()
        {
            // Settings must be loaded before anything else here, since the theme, volume, sound
            // flag and later the window size state come from them.
            save = SaveData.Load();

            // A saved theme index past the end of the list, for example after themes were removed,
            // falls back to the first theme.
            if (save.Theme >= Theme.All.Length) save.Theme = 0;
            theme = Theme.All[save.Theme];

            sound = new SoundBank(save.Volume) { Enabled = save.Sound };

            Text = GameTitle;
            // Scaling is done by hand with the logical canvas, so Windows Forms must not rescale
            // the form as well.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = theme.BgTop;
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            // Lets the form see key events first whatever has focus, so all input goes through
            // OnKeyDown.
            KeyPreview = true;

            // The form paints everything itself into a double buffer, and ResizeRedraw repaints
            // the whole client on every resize, which the centred canvas needs.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { /* the window still opens without one */ }

            //  About 1280 x 720 in real pixels.  On a 4K or small monitor this is
            //  scaled up or down automatically.
            float dpiScale = 1f;
            // Factor from the monitor DPI; 96 DPI gives 1. If the query fails the window is sized
            // at 1280 x 720 pixels.
            try { using (Graphics g = CreateGraphics()) { dpiScale = g.DpiX / 96f; } } catch (Exception) { }

            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int wdw = (int)(LW * dpiScale), wdh = (int)(LH * dpiScale);
            // Shrinks by 10% steps until the window fits 94% of the working width and 90% of its
            // height. For example, DPI 1.5 starts at 1920 x 1080, and a 1920 x 1040 work area
            // gives 1728 x 972, then 1555 x 874, which fits. The 640 limit stops it before it
            // drops under MinimumSize.
            while (wdw > wa.Width * 0.94 || wdh > wa.Height * 0.90) {
                if (wdw <= 640) break;
                wdw = wdw * 9 / 10; wdh = wdh * 9 / 10;
            }
            ClientSize = new Size(wdw, wdh);

            // Filled here so the menu opens with pieces already spread over the screen.
            InitMenuRain();

            // The stopwatch starts before the timer, so the first Step sees a small positive dt.
            clock.Start();
            timer.Interval = 10;            //  roughly 100 ticks a second
            timer.Tick += delegate { Step(); };
            timer.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Applied once the window is showing, since SetFullscreen takes its target bounds from
            // the screen the form is on.
            if (save.Fullscreen) SetFullscreen(true);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped first so no Step or repaint runs against disposed sound or
            // drawing objects.
            timer.Stop();
            save.Save();
            sound.Dispose();
            DisposeGraphicsCaches();
            base.OnFormClosed(e);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Key-up events for keys released while another window had focus never arrive.
            // Forgetting every held key keeps them from staying down in this set or in the engine.
            down.Clear();
            if (engine != null) engine.ReleaseAllInput();

            //  Switching windows pauses the game, as an arcade machine would.
            if (scene == Scene.Game && (phase == Phase.Running || phase == Phase.Countdown))
                PauseGame();
        }

        // ------------------------------------------------------------------
        //  Main loop
        // ------------------------------------------------------------------
        void Step()
        {
            // dt is real elapsed milliseconds since the previous Step.
            double now = clock.Elapsed.TotalMilliseconds;
            double dt = now - lastMs;
            lastMs = now;

            // Two ticks can read the same time; there is nothing to advance then.
            if (dt <= 0) return;
            // For example, a 400 ms stall, such as while the window is dragged, is treated as 100
            // ms, so the countdown, gravity and effects slow down instead of jumping.
            if (dt > 100) dt = 100;     //  never let one long frame become a big jump

            animMs += dt;

            if (scene == Scene.Game && engine != null)
            {
                if (phase == Phase.Countdown)
                {
                    // Example with 550 ms steps: countdownMs starts at 1650. A reading of 1640
                    // shows 3, 1090 shows 2 and 540 shows 1, and each change plays the count sound
                    // once. At 0 or below no number plays and the game begins.
                    countdownMs -= dt;
                    //  Three quick "get ready" counts before the game starts.
                    int show = (int)Math.Ceiling(countdownMs / CountStepMs);
                    if (show != lastCountShown && show > 0) {
                        lastCountShown = show;
                        sound.Play(Sfx.Count3);
                    }
                    if (countdownMs <= 0) BeginRunning();
                }
                else if (phase == Phase.Running)
                {
                    // Engine events raised by this update are drained right away, so sounds and
                    // effects match the frame. A finished game is handed over only after its final
                    // events are processed.
                    engine.Update(dt);
                    ProcessEvents();
                    if (engine.State == EngineState.Finished) OnGameFinished();
                }
            }
            else
            {
                // The rain moves only outside a game; during play it stays where it was.
                UpdateMenuRain(dt);
            }

            UpdateEffects(dt);

            sound.Flush();

            // Repaints every tick, whatever the scene, so timers and animations keep drawing.
            Invalidate();
        }

        // ------------------------------------------------------------------
        //  Starting and stopping games
        // ------------------------------------------------------------------
        void StartGame(GameMode mode)
        {
            // Only Marathon uses the chosen starting level; every other mode starts at level 1.
            int startLevel = (mode == GameMode.Marathon) ? save.StartLevel : 1;
            // Each game gets a fresh seed from the shared generator, so no two games deal the same
            // sequence.
            engine = new GameEngine(mode, startLevel, rng.Next());
            // Repeat timings are copied when the game starts, so changing them in Options affects
            // the next game.
            engine.DasMs = save.Das;
            engine.ArrMs = save.Arr;

            scene = Scene.Game;
            // Leftover particles, banners and shakes from the previous game or the menu must not
            // carry over. Clearing pendingEntry and lastRank keeps the old result off the new
            // results screen.
            ClearEffects();
            pendingEntry = null;
            lastRank = -1;
            overIndex = 0;
            pauseIndex = 0;

            StartCountdown();
        }

        void StartCountdown()
        {
            phase = Phase.Countdown;
            // Three steps of CountStepMs, 1650 ms in all. lastCountShown is reset so the first
            // number plays its sound. Resuming from pause also comes through here.
            countdownMs = 3 * CountStepMs;
            lastCountShown = 0;
        }

        void BeginRunning()
        {
            phase = Phase.Running;
            // "GO!" shows for 500 ms and fades over its last 300 ms in DrawGame.
            goFlashMs = 500;
            sound.Play(Sfx.Go);

            //  If a direction key is still held from before the game started, the
            //  key will not send another "down" event, so it has to be checked for
            //  here or the piece would sit still even though the key is held.
            if (down.Contains(Keys.Left)) engine.PressDirection(-1);
            else if (down.Contains(Keys.Right)) engine.PressDirection(1);
            engine.SoftDropHeld = down.Contains(Keys.Down);

            // Drains any events produced by the direction press just above, so their sounds play
            // in this frame.
            ProcessEvents();
        }

        void PauseGame()
        {
            // Pausing is only valid from an active game, whether counting down or running. Other
            // phases are left untouched, so a second pause request does nothing.
            if (scene != Scene.Game) return;
            if (phase != Phase.Running && phase != Phase.Countdown) return;

            phase = Phase.Paused;
            pauseIndex = 0;
            // Stops any held direction or soft drop inside the engine. On resume, only keys
            // pressed again or still held at BeginRunning take effect.
            engine.ReleaseAllInput();
            sound.Play(Sfx.MenuSelect);
        }

        void GoToMenu()
        {
            scene = Scene.Menu;
            // Dropping the engine ends the game; the menu draw and input paths then run instead of
            // the game paths.
            engine = null;
            ClearEffects();
        }

        void OnGameFinished()
        {
            GameMode mode = engine.Mode;

            ScoreEntry entry = new ScoreEntry
            {
                Name = save.LastName,
                Score = engine.Score,
                Lines = engine.Lines,
                Level = engine.Level,
                TimeMs = (long)Math.Round(engine.TimeMs)
            };

            // A result qualifies only when at least one piece was placed. Sprint and Ultra also
            // need a win. Modes ranked by score (all but Sprint and Survival) also need a score
            // above 0. For example, a Survival game with score 0 but some pieces placed still
            // qualifies, since it is ranked by time.
            bool qualifies = engine.PiecesPlaced > 0;
            if ((mode == GameMode.Sprint || mode == GameMode.Ultra) && !engine.Won)
                qualifies = false;
            if (mode != GameMode.Sprint && mode != GameMode.Survival)
                qualifies = qualifies && engine.Score > 0;

            overIndex = 0;
            lastRank = -1;

            // A qualifying result still needs a place on the table, which RankOf reports as 0 or
            // more. Only then does the player type a name, starting from the last name used.
            if (qualifies && save.RankOf(mode, entry) >= 0)
            {
                pendingEntry = entry;
                nameBuffer = save.LastName;
                nameUntouched = true;
                phase = Phase.NameEntry;
            }
            else
            {
                pendingEntry = null;
                phase = Phase.Over;
            }

            // Plays the win or game-over sound whether or not name entry follows.
            sound.Play(engine.Won ? Sfx.Win : Sfx.GameOver);
        }

        void ConfirmName()
        {
            // Without a pending score there is nothing to insert; the screen just moves to the
            // results view.
            if (pendingEntry == null) { phase = Phase.Over; return; }

            // The cleaned name is both the entry's name and the next default. Insert returns the
            // entry's rank for the results line, and the table is saved at once.
            string name = SaveData.CleanName(nameBuffer);
            pendingEntry.Name = name;
            save.LastName = name;
            lastRank = save.Insert(engine.Mode, pendingEntry);
            save.Save();

            pendingEntry = null;
            phase = Phase.Over;
            sound.Play(Sfx.MenuSelect);
        }

        void ProcessEvents()
        {
            if (engine == null) return;

            // The engine appends events to this list during Update and the game input calls.
            // Clearing it after the loop means each event is handled exactly once.
            List<GameEvent> events = engine.Events;
            for (int i = 0; i < events.Count; i++)
            {
                GameEvent ev = events[i];
                switch (ev.Type)
                {
                    case GameEventType.Move:
                        // A non-zero Count marks a repeated slide step; only the first step of a
                        // move plays the sound.
                        if (ev.Count == 0) sound.Play(Sfx.Move);    //  not for DAS sliding
                        break;

                    case GameEventType.Rotate:
                        sound.Play(Sfx.Rotate);
                        break;

                    case GameEventType.Spin:
                        sound.Play(Sfx.Spin);
                        break;

                    case GameEventType.Hold:
                        sound.Play(Sfx.Hold);
                        break;

                    case GameEventType.HoldDenied:
                        sound.Play(Sfx.Denied);
                        break;

                    case GameEventType.HardDrop:
                        sound.Play(Sfx.HardDrop);
                        // Hard drop gets both a trail and a small shake. Shake keeps any larger
                        // shake that is still running.
                        AddDropTrail(ev);
                        Shake(3f, 110);
                        break;

                    case GameEventType.Lock:
                        sound.Play(Sfx.Lock);
                        SetLockFlash(ev);
                        break;

                    case GameEventType.LineClear:
                        OnLineClear(ev);
                        break;

                    case GameEventType.LevelUp:
                        sound.Play(Sfx.LevelUp);
                        // ev.Count holds the new level number for this event type.
                        levelText = "LEVEL " + ev.Count;
                        levelMs = 1300;
                        break;

                    case GameEventType.Garbage:
                        sound.Play(Sfx.Garbage);
                        Shake(4f, 160);
                        break;
                }
            }
            events.Clear();
        }

        void OnLineClear(GameEvent ev)
        {
            // Only one clear sound plays, chosen by priority: perfect clear, then spin clear, then
            // rows cleared from 4 down to 1, else a spin with no lines.
            if (ev.PerfectClear) sound.Play(Sfx.Perfect);
            else if (ev.Spin > 0 && ev.Count > 0) sound.Play(Sfx.SpinClear);
            else if (ev.Count == 4) sound.Play(Sfx.Clear4);
            else if (ev.Count == 3) sound.Play(Sfx.Clear3);
            else if (ev.Count == 2) sound.Play(Sfx.Clear2);
            else if (ev.Count == 1) sound.Play(Sfx.Clear1);
            else sound.Play(Sfx.Spin);         //  a spin that cleared no lines

            // The banner shows up to three tags. The first goes on sub-line one, and the second
            // and third share sub-line two. For example, a perfect clear that is back-to-back with
            // combo 3 gives "PERFECT CLEAR" and "BACK-TO-BACK · COMBO ×3".
            bannerTitle = ev.Title;
            bannerPoints = ev.Points > 0 ? "+" + ev.Points.ToString("N0") : "";
            List<string> subs = new List<string>();
            if (ev.PerfectClear) subs.Add("PERFECT CLEAR");
            if (ev.BackToBack) subs.Add("BACK-TO-BACK");
            if (ev.Combo > 0) subs.Add("COMBO ×" + ev.Combo);
            bannerSub1 = subs.Count > 0 ? subs[0] : "";
            bannerSub2 = subs.Count > 1 ? subs[1] : "";
            if (subs.Count > 2) bannerSub2 = bannerSub2 + "  ·  " + subs[2];

            // Setting bannerMs restarts the banner even if a previous one is still fading.
            bannerBig = ev.Count == 4 || ev.Spin > 0 || ev.PerfectClear;
            bannerMs = BannerLifeMs;

            // Particles and shake need rows actually cleared. A zero-line spin gets only the sound
            // and banner.
            if (ev.Count > 0)
            {
                SpawnClearParticles(ev.Rows);
                if (ev.Count == 4 || ev.PerfectClear) Shake(7f, 280);
                else if (ev.Spin > 0) Shake(5f, 200);
            }
        }

        // ------------------------------------------------------------------
        //  Keyboard
        // ------------------------------------------------------------------
        string OptionLabel(int i)
        {
            // Row index mapping shared by OptionValue, OptionHint, ChangeOption, IsToggleOption
            // and the mouse handler: 0 sound, 1 volume, 2 theme, 3 ghost, 4 grid, 5 effects, 6
            // DAS, 7 ARR, 8 full screen, 9 reset, 10 back.
            switch (i)
            {
                case 0:  return "Sound";
                case 1:  return "Volume";
                case 2:  return "Colour theme";
                case 3:  return "Ghost piece";
                case 4:  return "Grid lines";
                case 5:  return "Effects and screen shake";
                case 6:  return "Repeat delay (DAS)";
                case 7:  return "Repeat rate (ARR)";
                case 8:  return "Full screen";
                case 9:  return "Reset high scores";
                default: return "Back";
            }
        }

        string OptionValue(int i)
        {
            switch (i)
            {
                case 0:  return save.Sound ? "ON" : "OFF";
                case 1:  return save.Volume.ToString();
                case 2:  return theme.Name.ToUpperInvariant();
                case 3:  return save.Ghost ? "ON" : "OFF";
                case 4:  return save.Grid ? "ON" : "OFF";
                case 5:  return save.Effects ? "ON" : "OFF";
                case 6:  return save.Das + " ms";
                case 7:  return save.Arr == 0 ? "INSTANT" : save.Arr + " ms";
                case 8:  return fullscreen ? "ON" : "OFF";
                // While the reset is armed the row shows the confirm prompt; otherwise it shows no
                // value.
                case 9:  return resetArmed ? "PRESS AGAIN TO CONFIRM" : "";
                default: return "";
            }
        }

        /// <summary>
        /// Rows without a hint return an empty string, which Txt skips drawing.
        /// </summary>
        string OptionHint(int i)
        {
            switch (i)
            {
                case 6:  return "How long a direction key is held before the piece starts sliding. Lower is quicker.";
                case 7:  return "How fast the piece slides once it starts. INSTANT snaps it straight to the wall.";
                case 3:  return "Shows an outline where the piece will land.";
                case 9:  return "Erases every high-score table. Settings are kept.";
                case 1:  return "0 is silent, 10 is loudest.";
                case 8:  return "You can also press F11 at any time.";
                default: return "";
            }
        }

        /// <summary>
        /// Keeps the result in 0 to count-1 for negative input too. For example, Wrap(-1, 9) = (-1
        /// + 9) % 9 = 8, so Up on the first menu row goes to the last.
        /// </summary>
        static int Wrap(int v, int count)
        {
            return (v % count + count) % count;
        }

        static int Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>
        /// dir is -1 or +1 from the arrow keys or right-click, and 0 for Enter, Space or
        /// left-click. Zero means "advance and wrap"; ±1 steps and stops at the ends.
        /// </summary>
        void ChangeOption(int i, int dir)
        {
            int step = (dir == 0) ? 1 : dir;
            bool forwardOnly = (dir == 0);

            // Touching any other row disarms a pending reset.
            if (i != 9) resetArmed = false;

            switch (i)
            {
                case 0:
                    save.Sound = !save.Sound;
                    sound.Enabled = save.Sound;
                    break;

                case 1:
                    // The wrap over 11 values gives 0 to 10, so 10 goes back to 0. The arrow keys
                    // instead stop at 0 and 10.
                    if (forwardOnly) save.Volume = Wrap(save.Volume + 1, 11);
                    else             save.Volume = Clamp(save.Volume + step, 0, 10);
                    sound.SetVolume(save.Volume);
                    break;

                case 2:
                    // The theme wraps in both directions. BackColor and the cached backdrop follow
                    // the new theme right away.
                    save.Theme = Wrap(save.Theme + step, Theme.All.Length);
                    theme = Theme.All[save.Theme];
                    BackColor = theme.BgTop;
                    InvalidateBackdrop();
                    break;

                case 3: save.Ghost = !save.Ghost; break;
                case 4: save.Grid = !save.Grid; break;
                case 5: save.Effects = !save.Effects; break;

                case 6:
                    // DAS runs from 50 to 300 ms in 10 ms steps; Enter at 300 wraps to 50. ARR
                    // below runs from 0 to 100 ms in 5 ms steps, with Enter at 100 wrapping to 0
                    // (shown as INSTANT).
                    if (forwardOnly) save.Das = (save.Das >= 300) ? 50 : save.Das + 10;
                    else save.Das = Clamp(save.Das + step * 10, 50, 300);
                    break;

                case 7:
                    if (forwardOnly) save.Arr = (save.Arr >= 100) ? 0 : save.Arr + 5;
                    else save.Arr = Clamp(save.Arr + step * 5, 0, 100);
                    break;

                case 8:
                    // Toggle options such as this one ignore dir, so a right-click flips them just
                    // like a left-click.
                    SetFullscreen(!fullscreen);
                    break;

                case 9:     //  reset needs a second press, so it is never wiped by accident
                    // An arrow key on this row disarms without erasing; only Enter or a click
                    // counts as a press.
                    if (dir != 0) { resetArmed = false; return; }
                    if (!resetArmed) { resetArmed = true; sound.Play(Sfx.Denied); return; }
                    save.ClearScores();
                    resetArmed = false;
                    break;

                default:    //  Back
                    // The arrows do nothing on Back; only a confirm leaves the screen.
                    if (dir != 0) return;
                    save.Save();
                    scene = Scene.Menu;
                    // The option rows are hit-tested until the menu is painted, and the menu has
                    // fewer rows.
                    hits.Clear();
                    sound.Play(Sfx.MenuSelect);
                    return;
            }

            // Every option change that reaches here is saved at once and plays the select sound.
            save.Save();
            sound.Play(Sfx.MenuSelect);
        }

        void SetFullscreen(bool on)
        {
            // Repeated calls with the current state do nothing, so the saved windowed bounds are
            // never overwritten while already in full screen.
            if (on == fullscreen) return;

            if (on)
            {
                windowedState = WindowState;
                // A maximised window reports its maximised bounds, so RestoreBounds is kept
                // instead to bring back the normal size later.
                windowedBounds = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
                // The window is put back to Normal before the border is removed, so the
                // screen-sized Bounds below take effect.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                // Stored bounds are applied only if some were recorded. A window minimised before
                // full screen comes back as Normal rather than minimised.
                if (windowedBounds.Width > 0) Bounds = windowedBounds;
                WindowState = (windowedState == FormWindowState.Minimized) ? FormWindowState.Normal : windowedState;
            }

            fullscreen = on;
            // Only the flag is stored here; callers decide when to write the save file.
            save.Fullscreen = on;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            //  Stop Windows using Tab, the arrow keys and Enter to move between
            //  controls, so the game gets them instead.
            return false;
        }

        bool TypingName
        {
            // True only on the results screen while a qualifying score waits for a name. Several
            // key paths check it so letters reach the name instead of acting as commands.
            get { return scene == Scene.Game && phase == Phase.NameEntry; }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            Keys key = e.KeyCode;

            // Alt chords return before the down set is updated, so Alt+Enter does not leave Enter
            // marked as held.
            if (e.Alt)
            {
                if (key == Keys.Return) { SetFullscreen(!fullscreen); save.Save(); e.Handled = true; e.SuppressKeyPress = true; }
                return;     //  leave Alt+F4 and the rest to Windows
            }

            // HashSet.Add returns false when the key is already in the set, which is how an
            // auto-repeat is told from a fresh press.
            bool repeat = !down.Add(key);
            e.Handled = true;
            // KeyPress events are suppressed except during name entry, where OnKeyPress turns them
            // into characters.
            e.SuppressKeyPress = !TypingName;

            if (key == Keys.F11) { if (!repeat) { SetFullscreen(!fullscreen); save.Save(); } return; }

            // M is a plain letter while typing a name, so the sound toggle is skipped then.
            if (key == Keys.M && !TypingName)
            {
                if (!repeat) { save.Sound = !save.Sound; sound.Enabled = save.Sound; save.Save(); sound.Play(Sfx.MenuSelect); muteNoteMs = 1400; }
                return;
            }

            bool nav = key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right;
            // Menus accept repeats only for the arrow keys, so holding an arrow scrolls while a
            // held Enter or Escape acts once.
            if (scene != Scene.Game && repeat && !nav) return;       //  one move per press in the menus

            switch (scene)
            {
                case Scene.Menu:    MenuKey(key); break;
                case Scene.Options: OptionsKey(key); break;
                case Scene.Scores:  ScoresKey(key); break;
                // Any fresh key leaves the help screen.
                case Scene.Help:    scene = Scene.Menu; sound.Play(Sfx.MenuSelect); break;
                case Scene.Game:    GameKey(key, repeat); break;
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            Keys key = e.KeyCode;
            // The key is forgotten in every scene; the engine release runs only when a game
            // exists.
            down.Remove(key);

            if (engine != null)
            {
                // The engine is told which direction was released, so releasing one arrow while
                // the other is still held can hand movement back to the held one.
                if (key == Keys.Left) engine.ReleaseDirection(-1);
                else if (key == Keys.Right) engine.ReleaseDirection(1);
                else if (key == Keys.Down) engine.SoftDropHeld = false;
            }
            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            e.Handled = true;
            if (!TypingName) return;

            char c = e.KeyChar;
            // Control characters, '|' and '=' are refused. Backspace and Delete are handled in
            // GameKey instead.
            if (char.IsControl(c) || c == '|' || c == '=') return;

            if (nameUntouched) { nameBuffer = ""; nameUntouched = false; }
            // Characters past SaveData.MaxNameLength are ignored. Letters are stored uppercase.
            if (nameBuffer.Length >= SaveData.MaxNameLength) return;

            nameBuffer += char.ToUpperInvariant(c);
            sound.Play(Sfx.MenuMove);
        }

        void MenuKey(Keys k)
        {
            switch (k)
            {
                case Keys.Up:
                    menuIndex = Wrap(menuIndex - 1, MenuLabels.Length);
                    sound.Play(Sfx.MenuMove);
                    break;

                case Keys.Down:
                    menuIndex = Wrap(menuIndex + 1, MenuLabels.Length);
                    sound.Play(Sfx.MenuMove);
                    break;

                case Keys.Left:
                case Keys.Right:
                    // Left and Right only matter on the Marathon row, where they set a starting
                    // level clamped to 1 to 15. The sound plays only if the level actually
                    // changed.
                    if (menuIndex == 0)     //  starting level, only for MARATHON
                    {
                        int level = Clamp(save.StartLevel + (k == Keys.Left ? -1 : 1), 1, 15);
                        if (level != save.StartLevel) { save.StartLevel = level; sound.Play(Sfx.MenuMove); }
                    }
                    break;

                case Keys.Return:
                case Keys.Space:
                    ActivateMenu(menuIndex);
                    break;

                case Keys.Escape:
                    // Escape only moves the highlight to EXIT; a second confirm is still needed to
                    // close.
                    menuIndex = MenuLabels.Length - 1;
                    break;
            }
        }

        void ActivateMenu(int i)
        {
            sound.Play(Sfx.MenuSelect);

            // Indices below ModeCount are game modes. Settings are saved first so the starting
            // level chosen with the arrows is kept.
            if (i >= 0 && i < SaveData.ModeCount)
            {
                save.Save();
                StartGame((GameMode)i);
            }
            else if (i == 5) scene = Scene.Scores;
            else if (i == 6) { scene = Scene.Options; optionIndex = 0; resetArmed = false; }
            else if (i == 7) scene = Scene.Help;
            else if (i == 8) Close();
        }

        void OptionsKey(Keys k)
        {
            switch (k)
            {
                case Keys.Up:   optionIndex = Wrap(optionIndex - 1, OptionCount); resetArmed = false; sound.Play(Sfx.MenuMove); break;
                case Keys.Down: optionIndex = Wrap(optionIndex + 1, OptionCount); resetArmed = false; sound.Play(Sfx.MenuMove); break;
                case Keys.Left:  ChangeOption(optionIndex, -1); break;
                case Keys.Right: ChangeOption(optionIndex, +1); break;
                case Keys.Return:
                case Keys.Space: ChangeOption(optionIndex, 0); break;
                case Keys.Escape:
                    resetArmed = false;
                    save.Save();
                    scene = Scene.Menu;
                    hits.Clear();
                    sound.Play(Sfx.MenuSelect);
                    break;
            }
        }

        void ScoresKey(Keys k)
        {
            switch (k)
            {
                case Keys.Left:  case Keys.Up:
                    // Left/Up and Right/Down/Tab cycle through the mode tables with wrap-around.
                    scoresMode = Wrap(scoresMode - 1, SaveData.ModeCount);
                    sound.Play(Sfx.MenuMove);
                    break;

                case Keys.Right: case Keys.Down: case Keys.Tab:
                    scoresMode = Wrap(scoresMode + 1, SaveData.ModeCount);
                    sound.Play(Sfx.MenuMove);
                    break;

                case Keys.Back: case Keys.Return: case Keys.Escape: case Keys.Space:
                    scene = Scene.Menu;
                    sound.Play(Sfx.MenuSelect);
                    break;
            }
        }

        /// <summary>
        /// repeat is true for auto-repeated key-down events; see OnKeyDown.
        /// </summary>
        void GameKey(Keys k, bool repeat)
        {
            switch (phase)
            {
                case Phase.Countdown:
                    // During the countdown only the pause keys do anything.
                    if (!repeat && (k == Keys.Escape || k == Keys.P || k == Keys.F1)) PauseGame();
                    break;

                case Phase.Running:
                    // Repeats are ignored during play, since holding a key is handled by the
                    // engine: PressDirection starts the engine's own DAS/ARR sliding and OnKeyUp
                    // stops it.
                    if (repeat) break;
                    switch (k)
                    {
                        case Keys.Left:  engine.PressDirection(-1); break;
                        case Keys.Right: engine.PressDirection(+1); break;
                        case Keys.Down:  engine.SoftDropHeld = true; break;
                        case Keys.Space: engine.HardDrop(); break;
                        case Keys.Up:
                        case Keys.X:     engine.Rotate(+1); break;
                        case Keys.Z:
                        case Keys.ControlKey: engine.Rotate(-1); break;
                        case Keys.A:     engine.Rotate(2); break;
                        case Keys.C:
                        case Keys.ShiftKey: engine.Hold(); break;
                        case Keys.P:
                        case Keys.Escape:
                        case Keys.F1:    PauseGame(); break;
                    }
                    break;

                case Phase.Paused:
                    switch (k)
                    {
                        case Keys.Up:
                            pauseIndex = Wrap(pauseIndex - 1, PauseLabels.Length);
                            sound.Play(Sfx.MenuMove);
                            break;
                        case Keys.Down:
                            pauseIndex = Wrap(pauseIndex + 1, PauseLabels.Length);
                            sound.Play(Sfx.MenuMove);
                            break;
                        case Keys.Return:
                        case Keys.Space:
                            // Up and Down may repeat to scroll the menu, but a choice needs a
                            // fresh press.
                            if (!repeat) ActivatePause(pauseIndex);
                            break;
                        case Keys.Escape:
                        case Keys.P:
                            // Escape and P resume, which restarts the countdown through
                            // ActivatePause.
                            if (!repeat) ActivatePause(0);
                            break;
                    }
                    break;

                case Phase.NameEntry:
                    // Escape confirms too, so leaving the name prompt still records the score
                    // under whatever name is shown.
                    if (k == Keys.Return || k == Keys.Escape) { if (!repeat) ConfirmName(); }
                    else if (k == Keys.Back || k == Keys.Delete)
                    {
                        // Backspace on the untouched default clears it whole; Delete always
                        // clears. Either way the buffer then counts as edited.
                        if (nameUntouched || k == Keys.Delete) nameBuffer = "";
                        else if (nameBuffer.Length > 0) nameBuffer = nameBuffer.Substring(0, nameBuffer.Length - 1);
                        nameUntouched = false;
                    }
                    break;

                case Phase.Over:
                    switch (k)
                    {
                        case Keys.Up:
                        case Keys.Down:
                            // With two buttons, stepping one way is the same as stepping the
                            // other, so Up and Down both advance by one.
                            overIndex = Wrap(overIndex + 1, OverLabels.Length);
                            sound.Play(Sfx.MenuMove);
                            break;
                        case Keys.Return:
                        case Keys.Space:
                            if (!repeat) ActivateOver(overIndex);
                            break;
                        case Keys.R:
                            if (!repeat) ActivateOver(0);
                            break;
                        case Keys.Escape:
                            if (!repeat) ActivateOver(1);
                            break;
                    }
                    break;
            }
        }

        void ActivatePause(int i)
        {
            sound.Play(Sfx.MenuSelect);
            // Resume goes through a fresh countdown rather than straight back to play.
            if (i == 0) StartCountdown();
            else if (i == 1) StartGame(engine.Mode);
            else GoToMenu();
        }

        void ActivateOver(int i)
        {
            sound.Play(Sfx.MenuSelect);
            if (i == 0) StartGame(engine.Mode);
            else GoToMenu();
        }

        int HitIndex(Point p)
        {
            if (viewScale <= 0) return -1;
            // Reverses the UseLogical transform. For example, a 1920 x 1080 client has scale 1.5
            // and offset 0, so a click at (300, 400) tests the logical point (200, 266.7). Hit
            // rectangles are those of the most recent paint.
            float lx = (p.X - viewX) / viewScale;
            float ly = (p.Y - viewY) / viewScale;
            for (int i = 0; i < hits.Count; i++)
                if (hits[i].Rect.Contains(lx, ly)) return hits[i].Index;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Windows can send move messages with an unchanged position. Ignoring them keeps the
            // keyboard selection from being overwritten by a mouse that has not moved.
            if (e.Location == lastMouse) return;
            lastMouse = e.Location;

            int hit = HitIndex(e.Location);
            if (hit < 0) return;

            switch (scene)
            {
                case Scene.Menu: menuIndex = hit; break;
                // Hovering onto another options row disarms a pending reset, matching what Up and
                // Down do.
                case Scene.Options: if (optionIndex != hit) resetArmed = false; optionIndex = hit; break;
                case Scene.Game:
                    if (phase == Phase.Paused) pauseIndex = hit;
                    else if (phase == Phase.Over) overIndex = hit;
                    break;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return;
            bool left = e.Button == MouseButtons.Left;

            // Any left or right click leaves these two screens, whatever it lands on.
            if (scene == Scene.Scores || scene == Scene.Help)
            {
                scene = Scene.Menu;
                sound.Play(Sfx.MenuSelect);
                return;
            }

            int hit = HitIndex(e.Location);
            if (hit < 0) return;

            switch (scene)
            {
                case Scene.Menu:
                    menuIndex = hit;
                    if (left) ActivateMenu(hit);
                    break;

                case Scene.Options:
                    optionIndex = hit;
                    // Reset (9) and Back (10) act only on a left click. On other rows a left click
                    // toggles a switch or steps a value up, and a right click steps it down. For
                    // example, a right-click on Volume at 5 gives 4.
                    if (hit >= 9) { if (left) ChangeOption(hit, 0); }
                    else ChangeOption(hit, left ? (IsToggleOption(hit) ? 0 : +1) : -1);
                    break;

                case Scene.Game:
                    // Right clicks are ignored in game overlays. During name entry DrawResults
                    // registers no rows, so clicks do nothing there.
                    if (!left) return;
                    if (phase == Phase.Paused) { pauseIndex = hit; ActivatePause(hit); }
                    else if (phase == Phase.Over) { overIndex = hit; ActivateOver(hit); }
                    break;
            }
        }

        static bool IsToggleOption(int i)
        {
            // The on/off rows: sound, ghost, grid, effects and full screen.
            return i == 0 || i == 3 || i == 4 || i == 5 || i == 8;
        }

        // ------------------------------------------------------------------
        //  Drawing helpers
        // ------------------------------------------------------------------
        static StringFormat MakeFormat(StringAlignment align)
        {
            // Single-line text that is neither wrapped nor clipped, anchored at the given x and
            // the top of the line.
            return new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.NoClip)
            { Alignment = align, LineAlignment = StringAlignment.Near };
        }

        /// <summary>
        /// A theme counts as dark when its well colour has brightness under 0.5. That choice picks
        /// shadows, trail and flash colours and overlay tints.
        /// </summary>
        bool DarkTheme { get { return theme.Well.GetBrightness() < 0.5f; } }

        /// <summary>
        /// Linear blend with t clamped to 0..1; the result is always opaque. For example, Mix(red,
        /// black, 0.55f) keeps 45% of each channel.
        /// </summary>
        static Color Mix(Color a, Color b, float t)
        {
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            return Color.FromArgb(255,
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha, clamped to 0..255.
        /// </summary>
        static Color Fade(Color c, int alpha)
        {
            if (alpha < 0) alpha = 0;
            if (alpha > 255) alpha = 255;
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        SolidBrush Br(Color c)
        {
            // Brushes are cached by their exact ARGB value.
            int key = c.ToArgb();
            SolidBrush b;
            if (!brushes.TryGetValue(key, out b))
            {
                if (brushes.Count > 6000)     //  fade colours would otherwise grow this forever
                {
                    // Clearing disposes every cached brush. A brush taken from an earlier Br call
                    // must therefore be fetched again after any later Br call before it is used.
                    foreach (SolidBrush old in brushes.Values) old.Dispose();
                    brushes.Clear();
                }
                b = new SolidBrush(c);
                brushes[key] = b;
            }
            return b;
        }

        Font Fnt(float size, bool bold)
        {
            //  Quarter-pixel steps keep the number of font objects small while the
            //  sizes animate, without any visible change.
            int key = (int)(size * 4) * 2 + (bold ? 1 : 0);
            Font f;
            if (!fonts.TryGetValue(key, out f))
            {
                // Pixel units make the size a logical canvas length, so text scales with the world
                // transform and not with the DPI.
                f = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                fonts[key] = f;
            }
            return f;
        }

        void Txt(Graphics g, string s, float size, bool bold, Color c, float x, float y, int align)
        {
            if (string.IsNullOrEmpty(s) || c.A == 0) return;
            // align below 0 anchors the left edge at x, 0 centres on x and above 0 anchors the
            // right edge.
            StringFormat sf = (align < 0) ? sfLeft : (align == 0) ? sfCenter : sfRight;
            g.DrawString(s, Fnt(size, bold), Br(c), x, y, sf);
        }

        void TxtShadow(Graphics g, string s, float size, bool bold, Color c, float x, float y, int align)
        {
            // Shadows are drawn only on dark themes. The offset grows with the font size and the
            // shadow's alpha is 150/255 of the text's, so fading text fades its shadow too.
            if (DarkTheme)
                Txt(g, s, size, bold, Fade(Color.Black, (c.A * 150) / 255), x + size * 0.05f, y + size * 0.06f, align);
            Txt(g, s, size, bold, c, x, y, align);
        }

        static GraphicsPath Rounded(float x, float y, float w, float h, float r)
        {
            GraphicsPath p = new GraphicsPath();
            // The corner diameter is capped by the width and height. Below half a pixel a plain
            // rectangle is used, so tiny or zero radii still give a valid path.
            float d = r * 2f;
            if (d > w) d = w;
            if (d > h) d = h;
            if (d < 0.5f) { p.AddRectangle(new RectangleF(x, y, w, h)); return p; }
            // Corner arcs are added clockwise from the top-left, and CloseFigure joins the last
            // arc back to the first.
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        void FillRounded(Graphics g, Color c, float x, float y, float w, float h, float r)
        {
            using (GraphicsPath p = Rounded(x, y, w, h, r))
                g.FillPath(Br(c), p);
        }

        void PanelBox(Graphics g, float x, float y, float w, float h)
        {
            // Draws the edge colour, then the panel colour inset by 2 pixels. Fade to 255 forces
            // both fully opaque.
            FillRounded(g, Fade(theme.PanelEdge, 255), x, y, w, h, 12f);
            FillRounded(g, Fade(theme.Panel, 255), x + 2, y + 2, w - 4, h - 4, 10f);
        }

        /// <summary>
        /// Switches to the 1280 x 720 canvas.  Everything drawn after this is in
        /// the original coordinates, so positions are written once and stay right
        /// at any size.
        /// </summary>
        void UseLogical(Graphics g)
        {
            // Resets first, so the scale is never applied twice when this is called after a
            // device-space section.
            g.ResetTransform();
            g.TranslateTransform(viewX, viewY);
            g.ScaleTransform(viewScale, viewScale);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }

        /// <summary>
        /// Switches back to real screen pixels, for anything that has to line up
        /// exactly against another exactly scaled item: the blocks in the board
        /// and the little pieces in the menu rain.
        /// </summary>
        static void UseDevice(Graphics g)
        {
            g.ResetTransform();
            // Turning anti-aliasing off keeps the pixel-aligned block rectangles crisp.
            g.SmoothingMode = SmoothingMode.None;
        }

        static string TimeText(double ms)
        {
            // Works in hundredths of a second. For example, 83456.7 ms gives 8345, so minutes
            // 8345/6000 = 1, seconds 83 % 60 = 23 and hundredths 45, shown as "1:23.45". Negative
            // time, such as an overrun of Ultra's limit, shows 0:00.00.
            if (ms < 0) ms = 0;
            long total = (long)(ms / 10.0);
            long m = total / 6000, s = (total / 100) % 60, c = total % 100;
            return m + ":" + s.ToString("00") + "." + c.ToString("00");
        }

        void AddHit(float x, float y, float w, float h, int index)
        {
            // Registered in the same logical coordinates used for drawing; HitIndex converts mouse
            // positions to match.
            hits.Add(new Hit { Rect = new RectangleF(x, y, w, h), Index = index });
        }

        // ------------------------------------------------------------------
        //  Block drawing
        // ------------------------------------------------------------------
        void Block(Graphics g, int x, int y, int s, Color c, int alpha)
        {
            if (alpha <= 0) return;
            //  Round the alpha to 16 steps so the brush cache stays small while
            //  a piece is fading or flashing, without a visible difference.
            if (alpha < 255) alpha = (alpha / 16) * 16 + 8;

            // Blocks smaller than 6 pixels have no room for the bevel strips, so they are filled
            // flat.
            if (s < 6)      //  small blocks (the menu rain) skip the bevel
            {
                g.FillRectangle(Br(Fade(c, alpha)), x, y, s, s);
                return;
            }

            // Layers in order: a dark outline square, the base colour inset by one pixel, a light
            // top strip, a lighter left strip, a dark bottom strip, a darker right strip and a
            // light centre square. For a 30-pixel block the bevel is 3 and the centre square is 12
            // pixels, offset 9.
            int bevel = Math.Max(1, s / 8);
            g.FillRectangle(Br(Fade(Mix(c, Color.Black, 0.55f), alpha)), x, y, s, s);
            g.FillRectangle(Br(Fade(c, alpha)), x + 1, y + 1, s - 2, s - 2);
            g.FillRectangle(Br(Fade(Mix(c, Color.White, 0.42f), alpha)), x + 1, y + 1, s - 2, bevel);
            g.FillRectangle(Br(Fade(Mix(c, Color.White, 0.18f), alpha)), x + 1, y + 1 + bevel, bevel, s - 2 - bevel);
            g.FillRectangle(Br(Fade(Mix(c, Color.Black, 0.36f), alpha)), x + 1, y + s - 1 - bevel, s - 2, bevel);
            g.FillRectangle(Br(Fade(Mix(c, Color.Black, 0.20f), alpha)), x + s - 1 - bevel, y + 1 + bevel, bevel, s - 2 - bevel * 2);

            int core = s * 2 / 5;
            int o = (s - core) / 2;
            g.FillRectangle(Br(Fade(Mix(c, Color.White, 0.14f), alpha)), x + o, y + o, core, core);
        }

        /// <summary>
        /// Draws a small preview piece centred at (lx, ly) in logical pixels.
        /// Used for the "next" and "hold" panels and the menu background.
        /// </summary>
        void MiniPiece(Graphics g, int type, int rot, float lx, float ly, float logicalCell, int alpha)
        {
            //  Measure it in real pixels so the cells line up, otherwise the
            //  "next" and "hold" pieces would show gaps between their squares.
            int cell = Math.Max(3, (int)Math.Floor(logicalCell * viewScale));
            int[] cells = Pieces.Cells(type, rot);

            // Finds the bounding box of the four cells so the piece can be centred on its real
            // extent, whatever its shape or rotation.
            int minX = 9, maxX = -9, minY = 9, maxY = -9;
            for (int i = 0; i < 8; i += 2)
            {
                if (cells[i] < minX) minX = cells[i];
                if (cells[i] > maxX) maxX = cells[i];
                if (cells[i + 1] < minY) minY = cells[i + 1];
                if (cells[i + 1] > maxY) maxY = cells[i + 1];
            }

            int w = (maxX - minX + 1) * cell;
            int h = (maxY - minY + 1) * cell;
            // Converts the logical centre to device pixels and rounds the top-left corner, so each
            // square starts on a whole pixel.
            int x0 = (int)Math.Round(viewX + lx * viewScale - w / 2f);
            int y0 = (int)Math.Round(viewY + ly * viewScale - h / 2f);

            // Pieces are coloured with theme.Blocks indexed by the zero-based type.
            Color c = theme.Blocks[type];
            for (int i = 0; i < 8; i += 2)
                Block(g, x0 + (cells[i] - minX) * cell, y0 + (cells[i + 1] - minY) * cell, cell, c, alpha);
        }

        // ------------------------------------------------------------------
        //  Backdrop
        // ------------------------------------------------------------------
        void InvalidateBackdrop()
        {
            // Disposing and nulling here makes the next EnsureBackdrop rebuild.
            if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
        }

        /// <summary>
        /// Builds the gradient once per window size.  Each frame just copies it
        /// to the screen, which keeps the whole background at a single blit.
        /// </summary>
        void EnsureBackdrop(int w, int h)
        {
            // The cached bitmap is reused only for the same client size and the same theme object.
            if (backdrop != null && backdrop.Width == w && backdrop.Height == h &&
                ReferenceEquals(backdropTheme, theme)) return;

            InvalidateBackdrop();
            // The premultiplied 32-bit format matches the usual GDI+ fast path, so the per-frame
            // copy stays cheap.
            backdrop = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            backdropTheme = theme;

            using (Graphics g = Graphics.FromImage(backdrop))
            {
                using (LinearGradientBrush back = new LinearGradientBrush(
                    new Rectangle(0, 0, w, h + 1), theme.BgTop, theme.BgBottom, 90f))
                    g.FillRectangle(back, 0, 0, w, h);

                // Two soft accent glows, near the top-left and bottom-right corners, are sized
                // from the larger side of the window and are a little stronger on light themes.
                Glow(g, w * 0.16f, h * 0.20f, Math.Max(w, h) * 0.42f, Fade(theme.Accent, DarkTheme ? 34 : 46));
                Glow(g, w * 0.88f, h * 0.84f, Math.Max(w, h) * 0.48f, Fade(theme.Accent2, DarkTheme ? 30 : 40));
            }
        }

        static void Glow(Graphics g, float cx, float cy, float radius, Color centre)
        {
            // Radii under 2 pixels are skipped.
            if (radius < 2) return;
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddEllipse(cx - radius, cy - radius, radius * 2, radius * 2);
                using (PathGradientBrush b = new PathGradientBrush(gp))
                {
                    b.CenterPoint = new PointF(cx, cy);
                    b.CenterColor = centre;
                    // The ellipse edge uses the centre colour at zero alpha, so the glow fades
                    // into whatever lies underneath.
                    b.SurroundColors = new[] { Color.FromArgb(0, centre.R, centre.G, centre.B) };
                    g.FillPath(b, gp);
                }
            }
        }

        void DisposeGraphicsCaches()
        {
            InvalidateBackdrop();
            foreach (SolidBrush b in brushes.Values) b.Dispose();
            brushes.Clear();
            foreach (Font f in fonts.Values) f.Dispose();
            fonts.Clear();
        }

        // ------------------------------------------------------------------
        //  Effects
        // ------------------------------------------------------------------
        void ClearEffects()
        {
            // Resets every effect timer and shake offset. Only muteNoteMs keeps running, since the
            // sound note is independent of the game.
            particles.Clear();
            trails.Clear();
            flashMs = 0;
            bannerMs = 0;
            levelMs = 0;
            shakeMs = 0;
            shakeX = shakeY = 0;
            goFlashMs = 0;
        }

        /// <summary>
        /// A bigger hit replaces a smaller one still running; a smaller one never
        /// cuts a bigger one short.
        /// </summary>
        void Shake(float amplitude, double ms)
        {
            // With effects off no shake starts; a shake already running still decays to nothing in
            // UpdateEffects.
            if (!save.Effects) return;
            // For example, a 3-pixel hard-drop shake during a 7-pixel quad shake is ignored, but a
            // quad during a hard-drop shake replaces it and restarts the timer.
            if (shakeMs > 0 && amplitude < shakeAmp) return;
            shakeAmp = amplitude;
            shakeMs = shakeTotal = ms;
        }

        void SetLockFlash(GameEvent ev)
        {
            // Piece cells are offsets from the piece position. Adding the event's X and Y gives
            // absolute board cells, which stay correct after the engine has moved on.
            int[] cells = Pieces.Cells(ev.PieceType, ev.Rotation);
            for (int i = 0; i < 8; i += 2)
            {
                flashCells[i] = ev.X + cells[i];
                flashCells[i + 1] = ev.Y + cells[i + 1];
            }
            // The flash lasts 140 ms and its alpha falls linearly with the time left in DrawGame.
            flashMs = 140;
        }

        /// <summary>
        /// A half-translucent smear of the columns a hard drop travelled.
        /// </summary>
        void AddDropTrail(GameEvent ev)
        {
            // ev.Count is the number of rows the piece fell. Drops of fewer than 2 rows leave no
            // trail.
            if (!save.Effects || ev.Count < 2) return;
            int[] cells = Pieces.Cells(ev.PieceType, ev.Rotation);
            for (int i = 0; i < 8; i += 2)
            {
                Trail tr = new Trail();
                tr.Col = ev.X + cells[i];
                tr.RowBottom = ev.Y + cells[i + 1];
                // Each trail spans from the cell's landing row up by the drop distance. Rows above
                // the visible area are trimmed when drawn.
                tr.RowTop = tr.RowBottom - ev.Count;
                tr.Life = 1f;
                trails.Add(tr);
            }
        }

        void SpawnClearParticles(int[] rows)
        {
            // Particle colours come from the board rows, so this must run while the cleared rows
            // still hold their blocks in engine.Board.
            if (!save.Effects || rows == null || engine == null) return;

            foreach (int row in rows)
            {
                for (int x = 0; x < GameEngine.Width; x++)
                {
                    int type = engine.Board[x, row];
                    // Board cells hold the piece type plus one, with 0 for empty. Values outside 1
                    // to 8 are drawn in the text colour.
                    Color c = (type >= 1 && type <= 8) ? theme.Blocks[type - 1] : theme.Text;

                    for (int n = 0; n < 3; n++)
                    {
                        // Spawning stops entirely once the list holds more than 600 particles,
                        // even partway through a row.
                        if (particles.Count > 600) return;
                        Particle pa = new Particle();
                        // Each cell gets three particles at random points inside it. Their speeds
                        // go up to 210 px/s sideways and 40 to 360 px/s upwards, they live 500 to
                        // 1000 ms and they are tinted up to halfway towards white.
                        pa.X = BoardX + (x + (float)rng.NextDouble()) * CellL;
                        pa.Y = BoardY + (row - GameEngine.HiddenRows + (float)rng.NextDouble()) * CellL;
                        pa.VX = ((float)rng.NextDouble() - 0.5f) * 420f;
                        pa.VY = -(float)rng.NextDouble() * 320f - 40f;
                        pa.MaxLife = pa.Life = 500f + (float)rng.NextDouble() * 500f;
                        pa.Size = 3f + (float)rng.NextDouble() * 5f;
                        pa.Color = Mix(c, Color.White, (float)rng.NextDouble() * 0.5f);
                        particles.Add(pa);
                    }
                }
            }
        }

        void UpdateEffects(double dt)
        {
            // Particle speeds are per second, so they are scaled by the frame time in seconds.
            float sec = (float)(dt / 1000.0);

            // The loops run backwards so RemoveAt does not skip the next element. Each struct is
            // copied out, changed and written back because List elements cannot be changed in
            // place.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle pa = particles[i];
                pa.Life -= (float)dt;
                if (pa.Life <= 0) { particles.RemoveAt(i); continue; }
                // Gravity of 900 logical px/s² pulls particles back down after their upward burst.
                pa.VY += 900f * sec;
                pa.X += pa.VX * sec;
                pa.Y += pa.VY * sec;
                particles[i] = pa;
            }

            for (int i = trails.Count - 1; i >= 0; i--)
            {
                Trail tr = trails[i];
                // Each trail fades from full to nothing over 220 ms.
                tr.Life -= (float)(dt / 220.0);
                if (tr.Life <= 0) { trails.RemoveAt(i); continue; }
                trails[i] = tr;
            }

            if (flashMs > 0) flashMs -= dt;
            if (bannerMs > 0) bannerMs -= dt;
            if (levelMs > 0) levelMs -= dt;
            if (goFlashMs > 0) goFlashMs -= dt;
            if (muteNoteMs > 0) muteNoteMs -= dt;

            if (shakeMs > 0)
            {
                shakeMs -= dt;
                // The offset shrinks linearly to zero. For example, a 7-pixel, 280 ms shake
                // halfway through allows up to 3.5 pixels in each direction, chosen at random
                // every frame. OnPaint scales it into the canvas offset.
                float a = (shakeMs > 0) ? (float)(shakeMs / shakeTotal) * shakeAmp : 0f;
                shakeX = ((float)rng.NextDouble() * 2f - 1f) * a;
                shakeY = ((float)rng.NextDouble() * 2f - 1f) * a;
            }
            else { shakeX = shakeY = 0; }
        }

        // ------------------------------------------------------------------
        //  Menu rain
        // ------------------------------------------------------------------
        void InitMenuRain()
        {
            // Eighteen pieces are spread from 100 above the canvas to 820, so the screen looks
            // full from the first frame.
            rain = new RainPiece[18];
            for (int i = 0; i < rain.Length; i++)
            {
                rain[i] = NewRain();
                rain[i].Y = (float)rng.NextDouble() * 920f - 100f;
            }
        }

        RainPiece NewRain()
        {
            RainPiece p = new RainPiece();
            p.X = (float)rng.NextDouble() * LW;
            // New pieces start above the top edge, at -120, and fall into view.
            p.Y = -120;
            p.Cell = 14f + (float)rng.NextDouble() * 22f;
            // Bigger pieces fall faster and are more opaque. For example, cell 20 gives 50 to 70
            // logical px/s and alpha 28, while the largest cell of 36 gives alpha 39.
            p.Speed = 18f + p.Cell * 1.6f + (float)rng.NextDouble() * 20f;
            p.Type = rng.Next(Pieces.Count);
            p.Rot = rng.Next(4);
            p.Alpha = 14 + (int)(p.Cell * 0.7f);
            return p;
        }

        void UpdateMenuRain(double dt)
        {
            for (int i = 0; i < rain.Length; i++)
            {
                rain[i].Y += rain[i].Speed * (float)(dt / 1000.0);
                // A piece past 860, below the canvas, is replaced by a fresh one at the top, so
                // the count stays at 18.
                if (rain[i].Y > 860) rain[i] = NewRain();
            }
        }

        // ------------------------------------------------------------------
        //  Painting
        // ------------------------------------------------------------------
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int cw = ClientSize.Width, ch = ClientSize.Height;
            // Tiny or minimised client areas are skipped.
            if (cw < 8 || ch < 8) return;

            // For example, a 1000 x 720 client gives scale 0.78125, a 1000 x 562.5 canvas and a
            // vertical offset of 78.75. The shake offset is added in logical units times the
            // scale.
            float scale = Math.Min(cw / LW, ch / LH);
            viewScale = scale;
            viewX = (cw - LW * scale) / 2f + shakeX * scale;
            viewY = (ch - LH * scale) / 2f + shakeY * scale;

            EnsureBackdrop(cw, ch);
            g.ResetTransform();
            // SourceCopy with nearest-neighbour at 1:1 overwrites the frame straight from the
            // cached bitmap, letterbox bars included. Blending is switched back on right after.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(backdrop, 0, 0, cw, ch);
            g.CompositingMode = CompositingMode.SourceOver;

            // Hit rectangles are rebuilt by this paint's list rows, so the mouse only reaches what
            // is now on screen.
            hits.Clear();

            if (scene == Scene.Game && engine != null)
                DrawGame(g, cw, ch);
            else
            {
                UseDevice(g);
                // Rain is drawn in device space so its squares stay pixel-aligned, then the menu
                // text is drawn on the logical canvas above it.
                for (int i = 0; i < rain.Length; i++)
                    MiniPiece(g, rain[i].Type, rain[i].Rot, rain[i].X, rain[i].Y, rain[i].Cell, rain[i].Alpha);

                UseLogical(g);
                switch (scene)
                {
                    case Scene.Options: DrawOptions(g); break;
                    case Scene.Scores:  DrawScores(g); break;
                    case Scene.Help:    DrawHelp(g); break;
                    default:            DrawMenu(g); break;
                }
            }

            if (muteNoteMs > 0)
            {
                UseLogical(g);
                // Full opacity until the last 400 ms, then a linear fade.
                int a = (int)Math.Min(255, (muteNoteMs / 400.0) * 255);
                FillRounded(g, Fade(theme.Panel, (a * 230) / 255), 530, 16, SideW, 40, 20);
                Txt(g, save.Sound ? "SOUND ON" : "SOUND OFF", 18, true, Fade(theme.Text, a), 640, 24, 0);
            }

            // The transform is left reset so later painting starts from device pixels.
            g.ResetTransform();
        }

        // ------------------------------------------------------------------
        //  Menu screens
        // ------------------------------------------------------------------
        void DrawTitle(Graphics g, string title, float y, float size)
        {
            TxtShadow(g, title, size, true, theme.Text, 640, y, 0);
        }

        void DrawFooter(Graphics g, string hints)
        {
            Txt(g, hints, 15, false, theme.Dim, 640, 682, 0);
        }

        void ListItem(Graphics g, string label, string value, float x, float y, float w, float h, bool selected, int index, float textSize)
        {
            AddHit(x, y, w, h, index);

            if (selected)
            {
                FillRounded(g, Fade(theme.Accent, DarkTheme ? 44 : 70), x, y + 2, w, h - 4, 10f);
                FillRounded(g, theme.Accent, x, y + 8, 5f, h - 16, 2.5f);
            }

            Color c = selected ? theme.Text : theme.Dim;
            // The line height is taken as 1.34 times the font size. For example, a 47-high row
            // with 24-pixel text puts the text 7.42 below the row top.
            float ty = y + (h - textSize * 1.34f) / 2f;
            Txt(g, label, textSize, true, c, x + 24, ty, -1);

            if (!string.IsNullOrEmpty(value))
            {
                // The selected value gets arrows around it to show that Left and Right change it.
                // The value is right-aligned 20 pixels in from the row's end.
                string text = selected ? "‹  " + value + "  ›" : value;
                Txt(g, text, textSize * 0.82f, true, selected ? theme.Accent : theme.Dim, x + w - 20, ty + textSize * 0.12f, 1);
            }
        }

        string BestText(GameMode mode)
        {
            ScoreEntry e = save.Best(mode);
            // Shows a dash when the table is empty. Otherwise it shows the top entry's time or
            // score, following the mode's ranking rule.
            return e == null ? "—" : MetricText(mode, e);
        }

        static string MetricText(GameMode mode, ScoreEntry e)
        {
            // Sprint and Survival are ranked by time; every other mode by score.
            if (mode == GameMode.Sprint || mode == GameMode.Survival) return TimeText(e.TimeMs);
            return e.Score.ToString("N0");
        }

        void DrawMenu(Graphics g)
        {
            DrawTitle(g, GameTitle.ToUpperInvariant(), 26, 92);

            //  The seven block colours, drawn as a line above the logo.
            float step = 46;
            // An offset of 3.5 steps centres a row of seven 46-wide slots on x = 640. Each bar is
            // 6 narrower than its slot, which leaves the gaps.
            float sx = 640 - step * 3.5f;
            for (int i = 0; i < Pieces.Count; i++)
                FillRounded(g, theme.Blocks[i], sx + i * step + 3, 146, step - 6, 7, 3.5f);

            Txt(g, "A FALLING-BLOCK PUZZLE GAME", 15, true, theme.Dim, 640, 164, 0);

            float x = 120, y0 = 214, w = 400, h = 47;
            for (int i = 0; i < MenuLabels.Length; i++)
            {
                // Only the Marathon row shows a value, its starting level, which the arrows
                // change.
                string value = (i == 0) ? "LEVEL " + save.StartLevel : null;
                ListItem(g, MenuLabels[i], value, x, y0 + i * h, w, h, i == menuIndex, i, 24);
            }

            //  What the highlighted item does, and its best result.
            float px = 570, py = 214, pw = 590, ph = 423;
            PanelBox(g, px, py, pw, ph);
            Txt(g, MenuLabels[menuIndex], 30, true, theme.Accent, px + 28, py + 20, -1);
            g.DrawString(MenuBlurbs[menuIndex], Fnt(18, false), Br(theme.Text),
                new RectangleF(px + 28, py + 72, pw - 56, 100), sfWrap);

            if (menuIndex < SaveData.ModeCount)
            {
                GameMode m = (GameMode)menuIndex;
                Txt(g, "BEST RESULTS", 13, true, theme.Dim, px + 28, py + 186, -1);

                // The score tables are indexed by the same number as the first menu rows; see
                // MenuLabels. At most four entries are listed here.
                List<ScoreEntry> entries = save.Scores[menuIndex];
                if (entries.Count == 0)
                    Txt(g, "No results yet. Set the first one.", 17, false, theme.Dim, px + 28, py + 214, -1);

                for (int i = 0; i < entries.Count && i < 4; i++)
                {
                    float ry = py + 212 + i * 36;
                    Txt(g, (i + 1) + ".", 19, true, theme.Dim, px + 28, ry, -1);
                    Txt(g, entries[i].Name, 19, true, theme.Text, px + 64, ry, -1);
                    Txt(g, MetricText(m, entries[i]), 19, true, (i == 0) ? theme.Accent : theme.Text, px + pw - 28, ry, 1);
                }

                string rule;
                switch (m)
                {
                    case GameMode.Sprint:   rule = "Ranked by fastest time"; break;
                    case GameMode.Survival: rule = "Ranked by longest time survived"; break;
                    default:                rule = "Ranked by highest score"; break;
                }
                Txt(g, rule, 14, false, theme.Dim, px + 28, py + ph - 40, -1);
                Txt(g, "Enter  →  Play", 14, true, theme.Accent, px + pw - 28, py + ph - 40, 1);
            }
            else if (menuIndex == 7)
            {
                // Key hints are laid out in two columns of three rows: the column is i % 2 and the
                // row is i / 2.
                string[] rows = { "← →   Move", "↓   Soft drop", "Space   Hard drop",
                                  "↑ / X   Rotate", "C / Shift   Hold", "P / Esc   Pause" };
                for (int i = 0; i < rows.Length; i++)
                    Txt(g, rows[i], 17, false, theme.Dim, px + 28 + (i % 2) * 270, py + 196 + (i / 2) * 34, -1);
            }

            DrawFooter(g, "↑ ↓  Select        Enter  Choose        F11  Full screen        M  Sound on / off");
            Txt(g, "v" + GameVersion, 13, false, theme.Dim, 1256, 692, 1);
        }

        void DrawOptions(Graphics g)
        {
            DrawTitle(g, "OPTIONS", 40, 52);

            float x = 300, y0 = 132, w = 680, h = 44;
            // The panel grows with OptionCount: 11 rows of 44 plus 28 of padding gives 512 logical
            // pixels.
            PanelBox(g, x - 20, y0 - 14, w + 40, OptionCount * h + 28);

            for (int i = 0; i < OptionCount; i++)
                ListItem(g, OptionLabel(i), OptionValue(i), x, y0 + i * h, w, h, i == optionIndex, i, 20);

            Txt(g, OptionHint(optionIndex), 15, false, theme.Dim, 640, 636, 0);
            DrawFooter(g, "↑ ↓  Select        ← →  Change        Esc  Back");
        }

        void DrawScores(Graphics g)
        {
            DrawTitle(g, "HIGH SCORES", 40, 52);

            GameMode mode = (GameMode)scoresMode;
            Txt(g, "‹     " + ModeNames[scoresMode] + "     ›", 28, true, theme.Accent, 640, 124, 0);

            float px = 220, py = 180, pw = 840, ph = 450;
            PanelBox(g, px, py, pw, ph);

            // For time-ranked modes the TIME column is accented and bold instead of SCORE.
            bool byTime = (mode == GameMode.Sprint || mode == GameMode.Survival);

            //  Columns: rank, name, score, lines, level and time, left to right.
            float cRank = px + 36, cName = px + 90;
            float cScore = px + 470, cLines = px + 580, cLevel = px + 680, cTime = px + pw - 36;
            float hy = py + 20;

            Txt(g, "#", 13, true, theme.Dim, cRank, hy, -1);
            Txt(g, "NAME", 13, true, theme.Dim, cName, hy, -1);
            Txt(g, "SCORE", 13, true, theme.Dim, cScore, hy, 1);
            Txt(g, "LINES", 13, true, theme.Dim, cLines, hy, 1);
            Txt(g, "LEVEL", 13, true, theme.Dim, cLevel, hy, 1);
            Txt(g, "TIME", 13, true, theme.Dim, cTime, hy, 1);

            List<ScoreEntry> entries = save.Scores[scoresMode];
            // Always draws MaxScores rows, with every other row striped, so empty places still
            // show their rank and a dash.
            for (int i = 0; i < SaveData.MaxScores; i++)
            {
                float ry = py + 52 + i * 48;
                if (i % 2 == 0) FillRounded(g, Fade(theme.PanelEdge, 70), px + 16, ry - 4f, pw - 32, 44, 8f);

                Txt(g, (i + 1).ToString(), 20, true, theme.Dim, cRank, ry + 4, -1);

                if (i >= entries.Count)
                {
                    Txt(g, "—", 20, false, theme.Dim, cName, ry + 4, -1);
                    continue;
                }

                ScoreEntry e = entries[i];
                Txt(g, e.Name, 20, true, theme.Text, cName, ry + 4, -1);
                Txt(g, e.Score.ToString("N0"), 20, true, byTime ? theme.Text : theme.Accent, cScore, ry + 4, 1);
                Txt(g, e.Lines.ToString(), 20, false, theme.Text, cLines, ry + 4, 1);
                Txt(g, e.Level.ToString(), 20, false, theme.Text, cLevel, ry + 4, 1);
                Txt(g, TimeText(e.TimeMs), 20, byTime, byTime ? theme.Accent : theme.Text, cTime, ry + 4, 1);
            }

            DrawFooter(g, "← →  Change mode        Esc  Back");
        }

        void DrawHelp(Graphics g)
        {
            DrawTitle(g, "HOW TO PLAY", 34, 48);

            //  Left: controls.
            float lx = 90, ly = 116, lw = 500, lh = 548;
            PanelBox(g, lx, ly, lw, lh);
            Txt(g, "CONTROLS", 15, true, theme.Accent, lx + 28, ly + 20, -1);

            string[] keys = { "←  →", "↓", "Space", "↑  or  X", "Z  or  Ctrl", "A", "C  or  Shift", "P  or  Esc", "M", "F11" };
            string[] descs = { "Move left / right (hold to slide)", "Soft drop", "Hard drop and lock at once",
                               "Rotate clockwise", "Rotate counter-clockwise", "Rotate 180°",
                               "Hold the piece for later", "Pause", "Sound on / off", "Full screen" };
            for (int i = 0; i < keys.Length; i++)
            {
                float ry = ly + 56 + i * 47;
                FillRounded(g, Fade(theme.PanelEdge, 150), lx + 28, ry, 136, 36, 8f);
                Txt(g, keys[i], 17, true, theme.Text, lx + 28 + 68, ry + 6, 0);
                Txt(g, descs[i], 17, false, theme.Text, lx + 184, ry + 6, -1);
            }

            //  Right: scoring reference.
            float rx = 620, rw = 570;
            PanelBox(g, rx, ly, rw, lh);
            Txt(g, "THE GOAL", 15, true, theme.Accent, rx + 28, ly + 20, -1);
            g.DrawString("Fit the falling pieces together to fill complete rows. Full rows vanish and score points. The game ends when the stack reaches the top.",
                Fnt(17, false), Br(theme.Text), new RectangleF(rx + 28, ly + 46, rw - 56, 80), sfWrap);

            Txt(g, "SCORING  (multiplied by your level)", 15, true, theme.Accent, rx + 28, ly + 134, -1);

            string[] labels = { "Single", "Double", "Triple", "Quad (four rows)",
                                "T-spin single / double / triple", "Back-to-back quads or T-spins",
                                "Combo, per clear in a row", "Perfect clear (empty board)",
                                "Soft drop / hard drop, per row" };
            string[] values = { "100", "300", "500", "800", "800 / 1,200 / 1,600", "× 1.5",
                                "+50 × combo", "up to +2,000", "1 / 2" };
            for (int i = 0; i < labels.Length; i++)
            {
                float ry = ly + 162 + i * 29;
                Txt(g, labels[i], 16, false, theme.Text, rx + 28, ry, -1);
                Txt(g, values[i], 16, true, theme.Text, rx + rw - 28, ry, 1);
            }

            Txt(g, "GOOD TO KNOW", 15, true, theme.Accent, rx + 28, ly + 436, -1);
            g.DrawString("A T-spin is a T piece turned into a gap it could not have dropped into. " +
                "The outline on the stack shows where your piece will land. " +
                "You can hold one piece at a time, once per drop.",
                Fnt(16, false), Br(theme.Text), new RectangleF(rx + 28, ly + 462, rw - 56, 84), sfWrap);

            DrawFooter(g, "Press any key to go back");
        }

        // ------------------------------------------------------------------
        //  The game
        // ------------------------------------------------------------------
        void BuildStats()
        {
            GameEngine e = engine;
            string score = e.Score.ToString("N0"), time = TimeText(e.TimeMs);

            // Each mode fills the four slots in its own order. Slot 0 is drawn in the accent
            // colour, so it holds the mode's main measure.
            switch (e.Mode)
            {
                case GameMode.Sprint:
                    statLabels[0] = "TIME"; statValues[0] = time;
                    // Lines left is floored at 0, so overshooting the goal on the last clear shows
                    // 0 rather than a negative number.
                    statLabels[1] = "LINES LEFT"; statValues[1] = Math.Max(0, GameEngine.SprintGoal - e.Lines).ToString();
                    statLabels[2] = "PIECES"; statValues[2] = e.PiecesPlaced.ToString();
                    statLabels[3] = "SCORE"; statValues[3] = score;
                    break;
                case GameMode.Ultra:
                    statLabels[0] = "SCORE"; statValues[0] = score;
                    // Counts down from the Ultra limit; TimeText shows any overrun as 0.
                    statLabels[1] = "TIME LEFT"; statValues[1] = TimeText(GameEngine.UltraDurationMs - e.TimeMs);
                    statLabels[2] = "LEVEL"; statValues[2] = e.Level.ToString();
                    statLabels[3] = "LINES"; statValues[3] = e.Lines.ToString();
                    break;
                case GameMode.Survival:
                    statLabels[0] = "TIME"; statValues[0] = time;
                    statLabels[1] = "SCORE"; statValues[1] = score;
                    statLabels[2] = "LEVEL"; statValues[2] = e.Level.ToString();
                    statLabels[3] = "LINES"; statValues[3] = e.Lines.ToString();
                    break;
                case GameMode.Master:
                    statLabels[0] = "SCORE"; statValues[0] = score;
                    statLabels[1] = "LEVEL"; statValues[1] = e.Level + " / 20";
                    statLabels[2] = "LINES"; statValues[2] = e.Lines + " / " + GameEngine.MasterGoal;
                    statLabels[3] = "TIME"; statValues[3] = time;
                    break;
                default:
                    statLabels[0] = "SCORE"; statValues[0] = score;
                    statLabels[1] = "LEVEL"; statValues[1] = e.Level.ToString();
                    statLabels[2] = "LINES"; statValues[2] = e.Lines.ToString();
                    statLabels[3] = "TIME"; statValues[3] = time;
                    break;
            }
        }

        void DrawGame(Graphics g, int cw, int ch)
        {
            GameEngine e = engine;
            float vs = viewScale;
            bool paused = phase == Phase.Paused;

            //  ---- panels (logical coordinates) ----
            UseLogical(g);

            //  Hold piece
            PanelBox(g, LeftX, 96, SideW, 140);
            Txt(g, "HOLD", 13, true, theme.Dim, LeftX + 18, 108, -1);

            //  Stats
            PanelBox(g, LeftX, 252, SideW, 296);
            BuildStats();
            for (int i = 0; i < 4; i++)
            {
                float ry = 266 + i * 70;
                Txt(g, statLabels[i], 13, true, theme.Dim, LeftX + 18, ry, -1);
                // Values longer than 9 characters drop from size 31 to 25 and are nudged down by
                // half the difference, so they stay centred on the same line.
                float vsz = (statValues[i].Length > 9) ? 25 : 31;
                Txt(g, statValues[i], vsz, true, i == 0 ? theme.Accent : theme.Text, LeftX + 16, ry + 17 + (31 - vsz) * 0.5f, -1);
            }

            //  Next queue
            PanelBox(g, RightX, 96, SideW, 430);
            Txt(g, "NEXT", 13, true, theme.Dim, RightX + 18, 108, -1);

            //  Mode and best
            PanelBox(g, RightX, 542, SideW, 154);
            Txt(g, ModeNames[(int)e.Mode], 20, true, theme.Accent, RightX + 18, 554, -1);
            Txt(g, "BEST", 13, true, theme.Dim, RightX + 18, 590, -1);
            Txt(g, BestText(e.Mode), 22, true, theme.Text, RightX + SideW - 18, 583, 1);

            // The rate shows 0 for the first half second, when dividing by a tiny time would give
            // a huge number. For example, 30 pieces in 20 s show 1.50.
            double pps = (e.TimeMs > 500) ? e.PiecesPlaced / (e.TimeMs / 1000.0) : 0;
            Txt(g, "PIECES / SEC", 13, true, theme.Dim, RightX + 18, 626, -1);
            Txt(g, pps.ToString("0.00"), 22, true, theme.Text, RightX + SideW - 18, 619, 1);

            if (e.Mode == GameMode.Survival)
            {
                Txt(g, "INCOMING", 13, true, theme.Dim, RightX + 18, 662, -1);
                Txt(g, e.PendingGarbage.ToString(), 22, true,
                    e.PendingGarbage >= 4 ? theme.Accent2 : theme.Text, RightX + SideW - 18, 655, 1);
            }
            else
            {
                Txt(g, "COMBO", 13, true, theme.Dim, RightX + 18, 662, -1);
                Txt(g, (e.Combo > 0) ? "×" + e.Combo : "—", 22, true,
                    e.Combo > 0 ? theme.Accent2 : theme.Dim, RightX + SideW - 18, 655, 1);
            }

            //  ---- the board, drawn at block resolution ----
            UseDevice(g);

            // The cell is floored to whole pixels, never under 4, so every block has the same size
            // and the grid lines fall on pixel edges. For example, scale 0.77 gives 23-pixel cells
            // instead of 23.1.
            int cell = Math.Max(4, (int)Math.Floor(CellL * vs));
            int bw = cell * GameEngine.Width, bh = cell * GameEngine.VisibleRows;
            // The board is centred in its 300 x 600 logical box. Any leftover from flooring the
            // cell size is split evenly on both sides.
            int bx = (int)Math.Round(viewX + BoardX * vs + (300 * vs - bw) / 2f);
            int by = (int)Math.Round(viewY + 96 * vs + (600 * vs - bh) / 2f);
            int border = Math.Max(2, (int)Math.Round(5 * vs));

            //  High stacks start to glow, as a warning.
            int top = GameEngine.Height;
            // Scans down from row 18, the first row the stack loop draws, for the highest filled
            // row. The search stops at the first row containing a block.
            for (int y = 18; y < GameEngine.Height && top == GameEngine.Height; y++)
                for (int x = 0; x < GameEngine.Width; x++)
                    if (e.Board[x, y] != 0) { top = y; break; }

            Color edge = theme.PanelEdge;
            // While running with the stack above row 24, the border pulses towards red. The sine
            // of animMs / 110 repeats about every 691 ms and blends 35% to 90% of the red in.
            if (top < 24 && phase == Phase.Running)
            {
                float pulse = 0.5f + 0.5f * (float)Math.Sin(animMs / 110.0);
                edge = Mix(theme.PanelEdge, Color.FromArgb(255, 235, 60, 70), 0.35f + 0.55f * pulse);
            }

            g.FillRectangle(Br(edge), bx - border, by - border, bw + border * 2, bh + border * 2);
            g.FillRectangle(Br(theme.Well), bx, by, bw, bh);

            // Grid lines are drawn 1 pixel wide, and only when cells are at least 8 pixels, so
            // small windows are not covered in lines.
            if (save.Grid && cell >= 8)
            {
                SolidBrush gridB = Br(theme.Grid);
                for (int x = 1; x < GameEngine.Width; x++) g.FillRectangle(gridB, bx + x * cell, by, 1, bh);
                for (int y = 1; y < GameEngine.VisibleRows; y++) g.FillRectangle(gridB, bx, by + y * cell, bw, 1);
            }

            // While paused the well is shown empty: the stack, piece, previews and effects are all
            // hidden, leaving only the panels and the pause menu.
            if (!paused)
            {
                //  Drop trails fade into the well.
                for (int i = 0; i < trails.Count; i++)
                {
                    Trail tr = trails[i];
                    // Rows above HiddenRows are not on screen, so each trail is trimmed to its
                    // visible part and skipped if nothing is left.
                    int from = Math.Max(tr.RowTop, GameEngine.HiddenRows);
                    if (tr.RowBottom <= from) continue;
                    int al = (int)(70 * tr.Life);
                    g.FillRectangle(Br(Fade(DarkTheme ? Color.White : theme.Accent, al)),
                        bx + tr.Col * cell, by + (from - GameEngine.HiddenRows) * cell, cell, (tr.RowBottom - from) * cell);
                }

                //  Locked stack, with cleared rows flashing then collapsing.
                double cp = e.ClearProgress;
                int[] clearing = e.ClearingRows;
                for (int y = 18; y < GameEngine.Height; y++)
                {
                    bool isClearing = clearing.Length > 0 && Array.IndexOf(clearing, y) >= 0;
                    // Clearing rows fade out as ClearProgress goes from 0 to 1. A bar across them
                    // shrinks from a full cell to 1 pixel high and fades from alpha 210, centred
                    // in the row.
                    int rowAlpha = isClearing ? (int)(255 * (1 - cp)) : 255;
                    int dy = by + (y - GameEngine.HiddenRows) * cell;

                    for (int x = 0; x < GameEngine.Width; x++)
                    {
                        int t = e.Board[x, y];
                        if (t == 0) continue;
                        Block(g, bx + x * cell, dy, cell, theme.Blocks[t - 1], rowAlpha);
                    }

                    if (isClearing)
                    {
                        int col = Math.Max(1, (int)(cell * (1 - cp)));
                        int off = (int)(210 * (1 - cp));
                        g.FillRectangle(Br(Fade(DarkTheme ? Color.White : theme.Accent, off)),
                            bx, dy + (cell - col) / 2, bw, col);
                    }
                }

                //  Active piece, ghost first so the piece draws over it.
                if (e.HasPiece)
                {
                    int[] cells = Pieces.Cells(e.CurType, e.CurRot);
                    Color c = theme.Blocks[e.CurType];

                    if (save.Ghost)
                    {
                        int gy = e.GhostY;
                        // No ghost is drawn when the piece already sits on its landing row, since
                        // the piece would cover it anyway.
                        if (gy != e.CurY)
                        {
                            // The outline is cell / 12 pixels thick, at least 1, drawn as four
                            // strips over a faint fill (alpha 40) at the ghost position.
                            int t = Math.Max(1, cell / 12);
                            SolidBrush bright = Br(Fade(c, 170));
                            SolidBrush fill = Br(Fade(c, 40));
                            // Fetching fill can empty the brush cache and dispose bright, so
                            // bright is fetched again.
                            bright = Br(Fade(c, 170));
                            for (int i = 0; i < 8; i += 2)
                            {
                                int y = gy + cells[i + 1];
                                if (y < GameEngine.HiddenRows) continue;
                                int dx = bx + (e.CurX + cells[i]) * cell;
                                int dy2 = by + (y - GameEngine.HiddenRows) * cell;
                                g.FillRectangle(fill, dx + 1, dy2 + 1, cell - 2, cell - 2);
                                g.FillRectangle(bright, dx + 1, dy2 + 1, cell - 2, t);
                                g.FillRectangle(bright, dx + 1, dy2 + cell - 1 - t, cell - 2, t);
                                g.FillRectangle(bright, dx + 1, dy2 + 1 + t, t, cell - 2 - t * 2);
                                g.FillRectangle(bright, dx + cell - 1 - t, dy2 + 1 + t, t, cell - 2 - t * 2);
                            }
                        }
                    }

                    for (int i = 0; i < 8; i += 2)
                    {
                        int y = e.CurY + cells[i + 1];
                        if (y < 18) continue;
                        Block(g, bx + (e.CurX + cells[i]) * cell, by + (y - GameEngine.HiddenRows) * cell, cell, c, 255);
                    }
                }

                //  Lock flash
                if (flashMs > 0)
                {
                    // Alpha goes from 150 down to 0 over the 140 ms flash, at half strength on
                    // light themes, where the flash darkens instead of lightening.
                    int al = (int)(150 * (flashMs / 140.0));
                    SolidBrush b = Br(Fade(DarkTheme ? Color.White : Color.Black, DarkTheme ? al : al / 2));
                    for (int i = 0; i < 8; i += 2)
                    {
                        int y = flashCells[i + 1];
                        if (y < 18) continue;
                        if (e.Board[flashCells[i], y] == 0) continue;   //  block already cleared
                        g.FillRectangle(b, bx + flashCells[i] * cell, by + (y - GameEngine.HiddenRows) * cell, cell, cell);
                    }
                }

                //  Survival garbage warning on the left edge of the well.
                if (e.PendingGarbage > 0)
                {
                    // A red bar in the left border shows one cell of height per pending garbage
                    // row, capped at the board height.
                    int h = Math.Min(bh, e.PendingGarbage * cell);
                    int w = Math.Max(2, border - 1);
                    g.FillRectangle(Br(Color.FromArgb(255, 235, 60, 70)), bx - border, by + bh - h, w, h);
                }

                //  Hold preview
                if (e.HoldType >= 0)
                    MiniPiece(g, e.HoldType, 0, LeftX + SideW / 2f, 176, 24, e.HoldUsed ? 90 : 255);

                //  Next queue
                for (int i = 0; i < GameEngine.NextCount && i < e.Next.Count; i++)
                    MiniPiece(g, e.Next[i], 0, RightX + SideW / 2f, 174 + i * 76, (i == 0) ? 24 : 19, 255);
            }

            //  ---- clear particles ----
            UseLogical(g);
            for (int i = 0; i < particles.Count; i++)
            {
                Particle pa = particles[i];
                // Each particle stays fully opaque until its life falls below 60% of its maximum,
                // then fades linearly. Alpha is rounded to 16 steps like the blocks.
                int al = (int)(255 * Math.Min(1f, pa.Life / (pa.MaxLife * 0.6f)));
                g.FillRectangle(Br(Fade(pa.Color, (al / 16) * 16 + 8)), pa.X - pa.Size / 2, pa.Y - pa.Size / 2, pa.Size, pa.Size);
            }

            //  ---- overlays ----
            float cx = LW / 2f;

            if (bannerMs > 0 && !paused)
            {
                double age = BannerLifeMs - bannerMs;
                // Fades in over 90 ms and out over the last 450 ms, and rises 10 pixels over the
                // first 160 ms. For example, at age 45 ms the alpha is about 127.
                int al = (int)(255 * Math.Min(1, Math.Min(age / 90.0, bannerMs / 450.0)));
                float rise = (float)Math.Min(1, age / 160.0);
                float by2 = 588 - 10 * rise;
                float bx2 = 360;

                Color accent = bannerBig ? theme.Accent2 : theme.Accent;
                // Long titles shrink: over 14 characters use 19, over 10 use 23, others use 27.
                float sz = bannerTitle.Length > 14 ? 19 : (bannerTitle.Length > 10 ? 23 : 27);
                Txt(g, bannerTitle, sz, true, Fade(accent, al), bx2, by2, 0);
                Txt(g, bannerPoints, 21, true, Fade(theme.Text, al), bx2, by2 + 34, 0);
                Txt(g, bannerSub1, 15, true, Fade(theme.Dim, al), bx2, by2 + 64, 0);
                Txt(g, bannerSub2, 15, true, Fade(theme.Dim, al), bx2, by2 + 84, 0);
            }

            if (levelMs > 0 && phase == Phase.Running)
            {
                int al = (int)(255 * Math.Min(1, levelMs / 500.0));
                // The level text drifts up 0.03 pixels per millisecond, 39 pixels over its 1300
                // ms, and fades over its last 500 ms.
                float drift = (float)(1300 - levelMs) * 0.03f;
                TxtShadow(g, levelText, 46, true, Fade(theme.Accent, al), cx, 246 - drift, 0);
            }

            if (phase == Phase.Countdown)
            {
                int show = (int)Math.Ceiling(countdownMs / CountStepMs);
                if (show < 1) show = 1;
                //  Each number pops at the start of its step.
                double into = (countdownMs / CountStepMs) - (show - 1);
                // into runs from 1 down to 0 within each step. For example, into 0.98 draws the
                // number at 149 and full alpha, while into 0.2 draws it at 118 and alpha about
                // 112.
                float size = 110 + 40f * (float)into;
                int al = (int)(255 * Math.Min(1f, into * 2.2));
                TxtShadow(g, show.ToString(), size, true, Fade(theme.Text, al), cx, 396 - size * 0.67f, 0);
            }
            else if (goFlashMs > 0 && phase == Phase.Running)
            {
                int al = (int)(255 * Math.Min(1f, goFlashMs / 300.0));
                TxtShadow(g, "GO!", 96, true, Fade(theme.Accent, al), cx, 332, 0);
            }

            // Paused gets the pause menu. A finished game, with or without a name prompt, gets the
            // results panel.
            if (paused) DrawPause(g, cw, ch);
            else if (phase == Phase.Over || phase == Phase.NameEntry) DrawResults(g, cw, ch);
        }

        /// <summary>
        /// Covers a real-pixel canvas with a translucent tint.
        /// </summary>
        void Dim(Graphics g, int cw, int ch, int alpha)
        {
            // Drawn in device pixels so the tint also covers the bars outside the canvas. The
            // logical transform is restored for the overlay that follows.
            g.ResetTransform();
            g.FillRectangle(Br(Fade(Mix(theme.BgTop, DarkTheme ? Color.Black : Color.White, 0.35f), alpha)), 0, 0, cw, ch);
            UseLogical(g);
        }

        void DrawPause(Graphics g, int cw, int ch)
        {
            Dim(g, cw, ch, 170);

            float x = 430, y = 200, w = 420, h = 310;
            PanelBox(g, x, y, w, h);
            Txt(g, "PAUSED", 40, true, theme.Text, LW / 2f, y + 24, 0);

            for (int i = 0; i < PauseLabels.Length; i++)
                ListItem(g, PauseLabels[i], null, x + 50, y + 104 + i * 56, w - 100, 52, i == pauseIndex, i, 22);

            DrawFooter(g, "↑ ↓  Select        Enter  Choose        Esc  Resume");
        }

        void DrawResults(Graphics g, int cw, int ch)
        {
            GameEngine e = engine;
            Dim(g, cw, ch, 185);

            float x = 360, y = 60, w = 560, h = 596;
            PanelBox(g, x, y, w, h);

            string title;
            // Won only matters for the modes with a goal. Marathon and Survival always show GAME
            // OVER.
            if (!e.Won) title = "GAME OVER";
            else if (e.Mode == GameMode.Sprint) title = "40 LINES CLEARED";
            else if (e.Mode == GameMode.Ultra) title = "TIME UP";
            else title = "MASTER COMPLETE";
            Txt(g, title, 40, true, e.Won ? theme.Accent : theme.Text, LW / 2f, y + 22, 0);
            Txt(g, ModeNames[(int)e.Mode], 15, true, theme.Dim, LW / 2f, y + 78, 0);

            string[] labels = { "SCORE", "LINES", "LEVEL", "TIME", "PIECES", "QUADS", "T-SPINS", "BEST COMBO" };
            string[] values = { e.Score.ToString("N0"), e.Lines.ToString(), e.Level.ToString(),
                TimeText(e.TimeMs), e.PiecesPlaced.ToString(), e.Quads.ToString(), e.TSpins.ToString(), e.MaxCombo.ToString() };

            bool byTime = (e.Mode == GameMode.Sprint || e.Mode == GameMode.Survival);
            for (int i = 0; i < 8; i++)
            {
                // Two columns of four: column i / 4 and row i % 4, 250 and 58 logical pixels
                // apart.
                float rx = x + 44 + (i / 4) * 250;
                float ry = y + 120 + (i % 4) * 58;
                // Highlights the mode's ranking measure: TIME for time-ranked modes, SCORE
                // otherwise.
                bool highlight = (byTime && i == 3) || (!byTime && i == 0);
                Txt(g, labels[i], 13, true, theme.Dim, rx, ry, -1);
                Txt(g, values[i], 26, true, highlight ? theme.Accent : theme.Text, rx - 2, ry + 15, -1);
            }

            float by = y + 366;
            if (phase == Phase.NameEntry)
            {
                Txt(g, "NEW HIGH SCORE!", 24, true, theme.Accent2, LW / 2f, by, 0);
                Txt(g, "Type your name, then press Enter", 15, false, theme.Dim, LW / 2f, by + 38, 0);

                float bx = 470, bwd = 340;
                FillRounded(g, theme.Accent, bx, by + 72, bwd, 56, 10);
                FillRounded(g, theme.Well, bx + 2, by + 74, bwd - 4, 52, 8);
                // The cursor blinks every 450 ms of animation time. The default name is drawn
                // dimmed until it is edited.
                bool cursor = ((long)(animMs / 450.0)) % 2 == 0;
                Txt(g, nameBuffer + (cursor ? "_" : " "), 28, true, nameUntouched ? theme.Dim : theme.Text, LW / 2f, by + 81, 0);
                // Returns before the buttons are drawn, so no hit rows exist and clicks do nothing
                // until the name is confirmed.
                return;
            }

            if (lastRank >= 0)
                Txt(g, "NUMBER " + (lastRank + 1) + " ON THE " + ModeNames[(int)e.Mode] + " TABLE", 19, true,
                    theme.Accent2, LW / 2f, by + 6, 0);
            else
            {
                // Unfinished Sprint and Ultra games are never recorded, as OnGameFinished rules;
                // other unranked results show the current best instead.
                if (!e.Won && (e.Mode == GameMode.Sprint || e.Mode == GameMode.Ultra))
                    Txt(g, "Not finished, so no result was recorded", 16, false, theme.Dim, LW / 2f, by + 8, 0);
                else
                    Txt(g, "Best so far:  " + BestText(e.Mode), 16, false, theme.Dim, LW / 2f, by + 8, 0);
            }

            for (int i = 0; i < OverLabels.Length; i++)
                ListItem(g, OverLabels[i], null, x + 110, by + 70 + i * 56, w - 220, 52, i == overIndex, i, 22);

            DrawFooter(g, "R  Play again        Esc  Main menu");
        }

        // ------------------------------------------------------------------
        //  A clickable area, in canvas coordinates
        // ------------------------------------------------------------------
        struct Hit { public RectangleF Rect; public int Index; }
    }
}
