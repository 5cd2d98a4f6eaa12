/*
 * Checks SaveData's score tables and its text file. Insert returns the rank a new entry takes, or
 * -1 when it misses a full table, using a per-mode order. Save and Load round-trip every setting
 * and table through SaveData.FilePath, Load clamps out-of-range values and skips broken lines, and
 * CleanName trims player names.
 */
using System.Linq;
using GridFall.Data;
using GridFall.Engine;
using Xunit;

namespace GridFall.Tests
{
    public class SaveDataTests : TempConfig
    {
        /// <summary>
        /// Only score and time are set, the two fields the ranking reads; the rest keep their
        /// defaults.
        /// </summary>
        static ScoreEntry Entry(long score, long timeMs)
        {
            return new ScoreEntry { Score = score, TimeMs = timeMs };
        }

        [Fact]
        public void InsertRanksByEachModesRuleAndKeepsEight()
        {
            SaveData d = new SaveData();
            // Sprint: the fastest time first, whatever the score.
            d.Insert(GameMode.Sprint, Entry(900, 50000));
            // 40 s beats 50 s in Sprint although its score of 10 is lower.
            Assert.Equal(0, d.Insert(GameMode.Sprint, Entry(10, 40000)));
            // Survival: the longest time first, then the higher score.
            d.Insert(GameMode.Survival, Entry(100, 60000));
            Assert.Equal(0, d.Insert(GameMode.Survival, Entry(50, 90000)));
            // Equal 60000 ms times fall to the higher score, so 200 goes above 100 but below the
            // 90000 ms entry.
            Assert.Equal(1, d.Insert(GameMode.Survival, Entry(200, 60000)));
            // The others: the highest score first, then the shorter time.
            d.Insert(GameMode.Ultra, Entry(500, 9000));
            // Equal scores of 500 put the 8000 ms time first; 400 then ranks under both, at index
            // 2.
            Assert.Equal(0, d.Insert(GameMode.Ultra, Entry(500, 8000)));
            Assert.Equal(2, d.Insert(GameMode.Ultra, Entry(400, 1000)));

            // Scores 1000 down to 930 fill the eight places.
            for (int i = 0; i < 8; i++) d.Insert(GameMode.Marathon, Entry(1000 - i * 10, 0));
            // A score below all eight is rejected with -1 and not stored.
            Assert.Equal(-1, d.Insert(GameMode.Marathon, Entry(5, 0)));
            // 975 falls after 1000, 990 and 980, at index 3; the table stays at eight, so 930
            // drops out and 940 is last.
            Assert.Equal(3, d.Insert(GameMode.Marathon, Entry(975, 0)));
            Assert.Equal(8, d.Scores[(int)GameMode.Marathon].Count);
            Assert.Equal(940, d.Scores[(int)GameMode.Marathon][7].Score);
        }

        [Fact]
        public void SaveThenLoadGivesBackEverySettingAndTable()
        {
            SaveData d = new SaveData
            {
                Sound = false, Volume = 3, Theme = 2, Ghost = false, Grid = false, Effects = false,
                Fullscreen = true, Das = 120, Arr = 0, StartLevel = 9, LastName = "ANNA"
            };
            d.Insert(GameMode.Sprint, new ScoreEntry { Name = "BO", Score = 1234, Lines = 40, Level = 1, TimeMs = 61234 });
            d.Insert(GameMode.Master, new ScoreEntry { Name = "CY", Score = 99999, Lines = 200, Level = 20, TimeMs = 600000 });
            d.Save();

            SaveData l = SaveData.Load();
            // Boxed into object arrays so a single assertion compares all eleven settings.
            Assert.Equal(
                new object[] { false, 3, 2, false, false, false, true, 120, 0, 9, "ANNA" },
                new object[] { l.Sound, l.Volume, l.Theme, l.Ghost, l.Grid, l.Effects, l.Fullscreen, l.Das, l.Arr, l.StartLevel, l.LastName });
            for (int m = 0; m < SaveData.ModeCount; m++)
            {
                // Anonymous types compare by value, so each table must match field by field and in
                // order.
                Assert.Equal(
                    d.Scores[m].Select(e => new { e.Name, e.Score, e.Lines, e.Level, e.TimeMs }),
                    l.Scores[m].Select(e => new { e.Name, e.Score, e.Lines, e.Level, e.TimeMs }));
            }
        }

        [Fact]
        public void HandEditedFileSkipsBrokenScoreLinesAndPullsValuesIntoRange()
        {
            WriteSaveFile(
                "volume=99", "das=5", "arr=500", "startlevel=40", "theme=-3", "name=A|B",
                "no separator here",
                "score.0=GOOD|500|5|1|9000",
                "score.0=SHORT|1|2",
                "score.0=BAD|lots|5|1|9000",
                "score.9=OUT|1|1|1|1",
                "score.0=LATER|400|4|1|8000");

            SaveData d = SaveData.Load();
            // 99 becomes 10, 5 becomes 50, 500 becomes 100, 40 becomes 15 and -3 becomes 0.
            Assert.Equal(new[] { 10, 50, 100, 15, 0 }, new[] { d.Volume, d.Das, d.Arr, d.StartLevel, d.Theme });
            Assert.Equal("AB", d.LastName);
            // The short, non-numeric and out-of-range score lines are skipped, while the later
            // valid line is kept in rank order after the higher GOOD.
            Assert.Equal(new[] { "GOOD", "LATER" }, d.Scores[0].Select(e => e.Name));
            Assert.All(d.Scores.Skip(1), list => Assert.Empty(list));
        }

        [Fact]
        public void CleanNameDropsSeparatorsAndControlCharacters()
        {
            // Pipes, equals signs and control characters such as tab are dropped and the space
            // kept; a name left empty becomes PLAYER, and a long one is cut to twelve characters.
            Assert.Equal("AB CD", SaveData.CleanName("A|B =\tC\u0001D"));
            Assert.Equal("PLAYER", SaveData.CleanName("|="));
            Assert.Equal("ABCDEFGHIJKL", SaveData.CleanName("ABCDEFGHIJKLMNO"));
        }
    }
}
