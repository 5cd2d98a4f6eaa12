/*
 * Drives a real GameForm through reflection: it calls the form's protected key, mouse and paint
 * handlers and its private Step, then reads private fields such as scene, phase and engine to see
 * where each input led. Click relies on Paint first, since the form hit-tests the rows of its last
 * frame, and maps each hit's rectangle through viewX, viewY and viewScale into client pixels.
 * RunUntil sleeps between Step calls so real time passes between timer steps. Each test inherits
 * TempConfig, so the save file read through SaveData.FilePath is a fresh temporary one holding
 * only what the form wrote.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GridFall.Audio;
using GridFall.Data;
using GridFall.Engine;
using GridFall.UI;
using Xunit;

namespace GridFall.Tests
{
    // A real GameForm, under Xvfb; keys reach it as Windows Forms delivers them.
    public class GameFormTests : TempConfig
    {
        /// <summary>
        /// The handlers are protected and Step and the fields are private, so reflection needs
        /// non-public instance lookup.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        static void Call(GameForm f, string method, params object[] args)
        {
            typeof(GameForm).GetMethod(method, Hidden).Invoke(f, args);
        }

        static object Field(GameForm f, string name)
        {
            return typeof(GameForm).GetField(name, Hidden).GetValue(f);
        }

        static void Press(GameForm f, params Keys[] keys)
        {
            foreach (Keys k in keys)
            {
                // Every key is released right after its press, so no held-key state carries into
                // the next key.
                Call(f, "OnKeyDown", new KeyEventArgs(k));
                Call(f, "OnKeyUp", new KeyEventArgs(k));
            }
        }

        static void Type(GameForm f, string text)
        {
            foreach (char c in text)
            {
                // Keys values for letters and digits equal their upper-case character codes, so
                // the cast names the key; KeyPress still gets the typed character, lower case
                // included.
                Keys k = (Keys)char.ToUpperInvariant(c);
                Call(f, "OnKeyDown", new KeyEventArgs(k));
                Call(f, "OnKeyPress", new KeyPressEventArgs(c));
                Call(f, "OnKeyUp", new KeyEventArgs(k));
            }
        }

        static void Paint(GameForm f)
        {
            // Draws into an offscreen bitmap of the client size; bitmap and graphics are disposed
            // once OnPaint returns.
            using (Bitmap b = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            using (Graphics g = Graphics.FromImage(b))
                Call(f, "OnPaint", new PaintEventArgs(g, f.ClientRectangle));
        }

        // Paints a frame, as the form hit-tests its last one, then clicks the middle of the row.
        static Point Click(GameForm f, int row, MouseButtons button)
        {
            Paint(f);
            float scale = (float)Field(f, "viewScale");
            foreach (object hit in (IEnumerable)Field(f, "hits"))
            {
                // The hit entries are of a non-public type, so Index and Rect are read by field
                // name.
                if ((int)hit.GetType().GetField("Index").GetValue(hit) != row) continue;
                RectangleF r = (RectangleF)hit.GetType().GetField("Rect").GetValue(hit);
                // The rectangle is in layout units: for viewX 40, Rect.X 100, width 200 and scale
                // 1.5 the click lands at 40 + 200 * 1.5 = 340.
                int x = (int)((float)Field(f, "viewX") + (r.X + r.Width / 2) * scale);
                int y = (int)((float)Field(f, "viewY") + (r.Y + r.Height / 2) * scale);
                Call(f, "OnMouseDown", new MouseEventArgs(button, 1, x, y, 0));
                return new Point(x, y);
            }
            // Assert.Fail throws; the return below only satisfies the compiler.
            Assert.Fail("no row " + row + " on screen");
            return Point.Empty;
        }

        static string[] Saved()
        {
            return File.ReadAllLines(SaveData.FilePath);
        }

        // Runs the form's timer step, in real time, until the game reaches the phase.
        static void RunUntil(GameForm f, string phase)
        {
            // At most 500 steps, about five seconds of sleeping; the assertion after the loop then
            // reports the phase that was never reached.
            for (int i = 0; i < 500 && Field(f, "phase").ToString() != phase; i++)
            {
                Thread.Sleep(10);
                Call(f, "Step");
            }
            Assert.Equal(phase, Field(f, "phase").ToString());
        }

        [Fact]
        public void OptionsAreSavedAndResetClearsScoresOnlyOnTheSecondPress()
        {
            // An existing score line shows whether the reset has taken effect yet.
            WriteSaveFile("score.0=ZED|500|5|1|9000");
            using (GameForm f = new GameForm())
            {
                Press(f, Keys.Up, Keys.Up, Keys.Up, Keys.Return);   // OPTIONS
                Press(f, Keys.Down, Keys.Left);                      // volume 7 -> 6
                Press(f, Keys.Down, Keys.Right);                     // theme Aurora -> Ember
                Press(f, Keys.Down, Keys.Return);                    // ghost off
                // Six Downs reach the reset row; the first Return only arms it, so the score line
                // is still on disk.
                Press(f, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Return);
                Assert.Contains("score.0=ZED|500|5|1|9000", File.ReadAllLines(SaveData.FilePath));
                // The second Return performs the reset.
                Press(f, Keys.Return);
                Press(f, Keys.Down, Keys.Return);                    // Back
                Assert.Equal("Menu", Field(f, "scene").ToString());
            }
            // Read after the form is disposed: the changed settings are in the file and no score
            // lines are left.
            string[] lines = File.ReadAllLines(SaveData.FilePath);
            Assert.Contains("volume=6", lines);
            Assert.Contains("theme=1", lines);
            Assert.Contains("ghost=0", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("score."));
        }

        [Fact]
        public void GameThatMakesTheTableAsksForANameAndSavesIt()
        {
            using (GameForm f = new GameForm())
            {
                Press(f, Keys.Return);                               // MARATHON
                RunUntil(f, "Running");
                GameEngine engine = (GameEngine)Field(f, "engine");
                // The brush cache fills up over a long game; here the ghost's two colours are
                // the ones that take it past its limit.
                Paint(f);
                // The ghost's two brushes are removed first so the second Paint has to create them
                // while the cache already holds 6000 entries; the test goes on only if that paint
                // succeeds.
                var brushes = (Dictionary<int, SolidBrush>)Field(f, "brushes");
                Color c = ((Theme)Field(f, "theme")).Blocks[engine.CurType];
                brushes.Remove(Color.FromArgb(170, c).ToArgb());
                brushes.Remove(Color.FromArgb(40, c).ToArgb());
                for (int i = 0; brushes.Count < 6000; i++) brushes[i] = new SolidBrush(Color.FromArgb(i));
                Paint(f);
                // Space hard-drops until the stack tops out, capped at 100 presses.
                for (int i = 0; i < 100 && engine.State != EngineState.Finished; i++) Press(f, Keys.Space);
                RunUntil(f, "NameEntry");
                Type(f, "amy");                                      // M is a letter here, not mute
                Press(f, Keys.Return);
                Assert.Equal("Over", Field(f, "phase").ToString());
            }
            // The typed "amy" is stored upper-cased in the first table, and sound is still on, so
            // the M was taken as a letter.
            Assert.Contains(Saved(), l => l.StartsWith("score.0=AMY|"));
            Assert.Contains("sound=1", Saved());
        }

        [Fact]
        public void PauseStopsTheClockAndResumesRestartsOrLeaves()
        {
            using (GameForm f = new GameForm())
            {
                Press(f, Keys.Return);
                RunUntil(f, "Running");
                GameEngine engine = (GameEngine)Field(f, "engine");
                // A hard drop before pausing gives the score checked after resuming.
                Press(f, Keys.Space);
                Press(f, Keys.Escape);
                Assert.Equal("Paused", Field(f, "phase").ToString());
                double paused = engine.TimeMs;
                // Ten steps of real time while paused leave TimeMs unchanged.
                for (int i = 0; i < 10; i++) { Thread.Sleep(10); Call(f, "Step"); }
                Assert.Equal(paused, engine.TimeMs);

                Press(f, Keys.Return);                               // RESUME
                RunUntil(f, "Running");
                for (int i = 0; i < 10; i++) { Thread.Sleep(10); Call(f, "Step"); }
                // Resuming keeps the same engine and its clock runs again.
                Assert.Same(engine, Field(f, "engine"));
                Assert.True(engine.TimeMs > paused);
                Assert.True(engine.Score > 0);

                // Restart makes a new engine with zero score and lines and goes back to the
                // countdown.
                Press(f, Keys.Escape, Keys.Down, Keys.Return);       // RESTART
                Assert.Equal("Countdown", Field(f, "phase").ToString());
                GameEngine restarted = (GameEngine)Field(f, "engine");
                Assert.NotSame(engine, restarted);
                Assert.Equal(0, restarted.Score);
                Assert.Equal(0, restarted.Lines);

                Press(f, Keys.Escape, Keys.Up, Keys.Return);         // MAIN MENU
                Assert.Equal("Menu", Field(f, "scene").ToString());
                // Leaving for the menu drops the engine entirely.
                Assert.Null(Field(f, "engine"));
            }
        }

        [Fact]
        public void HighScoresStepThroughEveryModeAndHelpGoesBackOnAnyKey()
        {
            using (GameForm f = new GameForm())
            {
                Press(f, Keys.Up, Keys.Up, Keys.Up, Keys.Up, Keys.Return);
                Assert.Equal("Scores", Field(f, "scene").ToString());
                // Right steps through five modes and wraps from 4 to 0; Left from 0 wraps back to
                // 4.
                for (int i = 1; i <= 5; i++)
                {
                    Press(f, Keys.Right);
                    Assert.Equal(i % 5, Field(f, "scoresMode"));
                }
                Press(f, Keys.Left);
                Assert.Equal(4, Field(f, "scoresMode"));
                Press(f, Keys.Escape);
                Assert.Equal("Menu", Field(f, "scene").ToString());

                Press(f, Keys.Down, Keys.Down, Keys.Return);         // HOW TO PLAY
                Assert.Equal("Help", Field(f, "scene").ToString());
                // Z is not a menu key, yet it still leaves the help page.
                Press(f, Keys.Z);
                Assert.Equal("Menu", Field(f, "scene").ToString());
            }
        }

        [Fact]
        public void MTurnsSoundOffAndOnAgain()
        {
            using (GameForm f = new GameForm())
            {
                SoundBank sound = (SoundBank)Field(f, "sound");
                // Each toggle is written to the save file at once, not only on exit.
                Press(f, Keys.M);
                Assert.False(sound.Enabled);
                Assert.Contains("sound=0", Saved());
                Press(f, Keys.M);
                Assert.True(sound.Enabled);
                Assert.Contains("sound=1", Saved());
            }
        }

        [Fact]
        public void F11AndAltEnterToggleFullScreenAndSaveIt()
        {
            using (GameForm f = new GameForm())
            {
                // Showing the window and pumping messages gives it real windowed bounds to compare
                // against later.
                f.Show();
                Application.DoEvents();
                Rectangle windowed = f.Bounds;

                Press(f, Keys.F11);
                Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
                Assert.Equal(Screen.FromControl(f).Bounds, f.Bounds);
                Assert.Contains("fullscreen=1", Saved());

                Press(f, Keys.F11);
                Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
                // Leaving full screen restores the windowed size and sizable border.
                Assert.Equal(windowed.Size, f.Bounds.Size);
                Assert.Contains("fullscreen=0", Saved());

                // Alt is passed as a modifier bit in KeyData, the way Windows Forms reports
                // Alt+Enter.
                Call(f, "OnKeyDown", new KeyEventArgs(Keys.Return | Keys.Alt));
                Assert.Equal(Screen.FromControl(f).Bounds, f.Bounds);
                Assert.Contains("fullscreen=1", Saved());
            }
        }

        [Fact]
        public void MouseOpensOptionsStepsThemBothWaysAndLeavesTheScorePage()
        {
            using (GameForm f = new GameForm())
            {
                Click(f, 6, MouseButtons.Left);                      // OPTIONS
                Assert.Equal("Options", Field(f, "scene").ToString());
                // A left click steps an option up and a right click steps it down, each change
                // saved at once.
                Click(f, 1, MouseButtons.Left);                      // volume 7 -> 8
                Assert.Contains("volume=8", Saved());
                Click(f, 1, MouseButtons.Right);
                Assert.Contains("volume=7", Saved());
                Click(f, 3, MouseButtons.Left);                      // ghost off
                Assert.Contains("ghost=0", Saved());
                Point back = Click(f, 10, MouseButtons.Left);        // Back
                // The pointer moves on before the menu is painted: the menu has no row 10.
                Call(f, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, back.X, back.Y + 1, 0));
                Assert.Equal("Menu", Field(f, "scene").ToString());

                Click(f, 5, MouseButtons.Left);                      // HIGH SCORES
                Assert.Equal("Scores", Field(f, "scene").ToString());
                // A click at (5, 5) on the score page, away from any row, still returns to the
                // menu.
                Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                Assert.Equal("Menu", Field(f, "scene").ToString());
            }
        }

        [Fact]
        public void ExitClosesTheWindowAndSavesTheSettings()
        {
            // No using block: choosing EXIT disposes the form itself, which the assertion checks.
            GameForm f = new GameForm();
            f.Show();
            Press(f, Keys.Right, Keys.Right);                        // Marathon from level 3
            Press(f, Keys.Up, Keys.Return);                          // EXIT
            Assert.True(f.IsDisposed);
            // The start level chosen with Right is among the settings written when the window
            // closes.
            Assert.Contains("startlevel=3", Saved());
        }
    }
}
