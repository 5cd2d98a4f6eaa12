using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GridFall.Data;
using GridFall.Engine;
using GridFall.UI;
using Xunit;

namespace GridFall.Tests
{
    // A real GameForm, under Xvfb; keys reach it as Windows Forms delivers them.
    public class GameFormTests : TempConfig
    {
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
                Call(f, "OnKeyDown", new KeyEventArgs(k));
                Call(f, "OnKeyUp", new KeyEventArgs(k));
            }
        }

        static void Type(GameForm f, string text)
        {
            foreach (char c in text)
            {
                Keys k = (Keys)char.ToUpperInvariant(c);
                Call(f, "OnKeyDown", new KeyEventArgs(k));
                Call(f, "OnKeyPress", new KeyPressEventArgs(c));
                Call(f, "OnKeyUp", new KeyEventArgs(k));
            }
        }

        // Runs the form's timer step, in real time, until the game reaches the phase.
        static void RunUntil(GameForm f, string phase)
        {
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
            WriteSaveFile("score.0=ZED|500|5|1|9000");
            using (GameForm f = new GameForm())
            {
                Press(f, Keys.Up, Keys.Up, Keys.Up, Keys.Return);   // OPTIONS
                Press(f, Keys.Down, Keys.Left);                      // volume 7 -> 6
                Press(f, Keys.Down, Keys.Right);                     // theme Aurora -> Ember
                Press(f, Keys.Down, Keys.Return);                    // ghost off
                Press(f, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Return);
                Assert.Contains("score.0=ZED|500|5|1|9000", File.ReadAllLines(SaveData.FilePath));
                Press(f, Keys.Return);
                Press(f, Keys.Down, Keys.Return);                    // Back
                Assert.Equal("Menu", Field(f, "scene").ToString());
            }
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
                for (int i = 0; i < 100 && engine.State != EngineState.Finished; i++) Press(f, Keys.Space);
                RunUntil(f, "NameEntry");
                Type(f, "abc");
                Press(f, Keys.Return);
                Assert.Equal("Over", Field(f, "phase").ToString());
            }
            Assert.Contains(File.ReadAllLines(SaveData.FilePath), l => l.StartsWith("score.0=ABC|"));
        }
    }
}
