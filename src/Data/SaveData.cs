/*
 * Holds the player's settings and one high-score table per game mode, and persists both as UTF-8
 * key=value lines in a file under the roaming application-data folder. Load feeds each line to
 * Apply and then Normalize clamps the settings, while Save writes the same keys back using
 * invariant-culture numbers. Names pass through CleanName so that '|' and '=' cannot break the
 * line format. RankOf and Insert keep each table ordered by Compare and capped at MaxScores, which
 * is the order Best relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GridFall.Engine;

namespace GridFall.Data
{
    /// <summary>
    /// One finished run as it appears on a mode's score table and in the save file.
    /// </summary>
    public sealed class ScoreEntry
    {
        public long Score;
        public int Lines;
        public int Level;
        public long TimeMs;
        public string Name = "PLAYER";
    }

    // ------------------------------------------------------------ //
    //  Save data
    // ------------------------------------------------------------ //

    public sealed class SaveData
    {
        /// <summary>
        /// Scores is indexed by (int)GameMode, so any mode value of 5 or more fails to index it.
        /// </summary>
        public const int ModeCount = 5;
        public const int MaxScores = 8;
        public const int MaxNameLength = 12;

        public bool Sound = true;
        public int Volume = 7;          // 0..10
        public int Theme;
        public bool Ghost = true;
        public bool Grid = true;
        public bool Effects = true;
        public bool Fullscreen;
        public int Das = 150;           // ms
        public int Arr = 30;            // ms
        public int StartLevel = 1;
        public string LastName = "PLAYER";
        /// <summary>
        /// One list per mode, kept in ranked order with at most MaxScores entries.
        /// </summary>
        public readonly List<ScoreEntry>[] Scores = new List<ScoreEntry>[ModeCount];

        public SaveData()
        {
            for (int i = 0; i < ModeCount; i++)
                Scores[i] = new List<ScoreEntry>();
        }

        /// <summary>
        /// Recomputed on each access; it combines the roaming application-data folder, a GridFall
        /// subfolder and the file name.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GridFall");
                return Path.Combine(dir, "gridfall.sav");
            }
        }

        // Ordering differs per mode: fastest wins in sprint, most in ultra.
        public static int Compare(GameMode mode, ScoreEntry a, ScoreEntry b)
        {
            switch (mode)
            {
                case GameMode.Sprint:
                    return a.TimeMs.CompareTo(b.TimeMs);
                case GameMode.Survival:
                    if (a.TimeMs != b.TimeMs) return b.TimeMs.CompareTo(a.TimeMs);
                    return b.Score.CompareTo(a.Score);
                default:
                    if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                    return a.TimeMs.CompareTo(b.TimeMs);
            }
        }

        // Index where a new entry would rank, or -1 when it misses the board.
        public int RankOf(GameMode mode, ScoreEntry entry)
        {
            List<ScoreEntry> list = Scores[(int)mode];
            int pos = 0;
            while (pos < list.Count && Compare(mode, entry, list[pos]) >= 0) pos++;
            return pos < MaxScores ? pos : -1;
        }

        /// <summary>
        /// Returns the index the entry took, or -1 without changing the list; the trim removes
        /// whatever fell below the eighth place.
        /// </summary>
        public int Insert(GameMode mode, ScoreEntry entry)
        {
            int pos = RankOf(mode, entry);
            if (pos < 0) return -1;
            List<ScoreEntry> list = Scores[(int)mode];
            list.Insert(pos, entry);
            while (list.Count > MaxScores)
                list.RemoveAt(list.Count - 1);
            return pos;
        }

        /// <summary>
        /// Returns the top entry, relying on the list being ranked; returns null for an empty
        /// board.
        /// </summary>
        public ScoreEntry Best(GameMode mode)
        {
            List<ScoreEntry> list = Scores[(int)mode];
            return list.Count > 0 ? list[0] : null;
        }

        public void ClearScores()
        {
            for (int i = 0; i < ModeCount; i++) Scores[i].Clear();
        }

        // Names travel through the save file, so strip the separators this
        // format reserves for itself.
        public static string CleanName(string name)
        {
            if (name == null) return "PLAYER";
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                if (c == '|' || c == '=' || char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= MaxNameLength) break;
            }
            string clean = sb.ToString().Trim();
            return clean.Length == 0 ? "PLAYER" : clean;
        }

        static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>
        /// Pulls loaded or edited values into the ranges the game uses. Theme gets only a lower
        /// bound, and the name is cleaned.
        /// </summary>
        public void Normalize()
        {
            Volume = Clamp(Volume, 0, 10);
            Das = Clamp(Das, 50, 300);
            Arr = Clamp(Arr, 0, 100);
            StartLevel = Clamp(StartLevel, 1, 15);
            if (Theme < 0) Theme = 0;
            LastName = CleanName(LastName);
        }

        public static SaveData Load()
        {
            SaveData d = new SaveData();
            try
            {
                string path = FilePath;
                // A missing file returns the defaults straight away; they are already in range.
                if (!File.Exists(path)) return d;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string raw in lines)
                {
                    int eq = raw.IndexOf('=');
                    // Lines without '=', or with an empty key, are skipped. Only the key is
                    // trimmed; the integer parses below accept surrounding whitespace in the
                    // value.
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq).Trim();
                    string val = raw.Substring(eq + 1);
                    d.Apply(key, val);
                }
            }
            catch (Exception) { /* a bad save file never stops the game */ }
            d.Normalize();
            return d;
        }

        void Apply(string key, string val)
        {
            int n;
            // Numeric keys ignore values that don't parse, so the default or an earlier line's
            // value stays.
            bool isInt = int.TryParse(val, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n);
            switch (key)
            {
                case "sound": if (isInt) Sound = n != 0; break;
                case "volume": if (isInt) Volume = n; break;
                case "theme": if (isInt) Theme = n; break;
                case "ghost": if (isInt) Ghost = n != 0; break;
                case "grid": if (isInt) Grid = n != 0; break;
                case "effects": if (isInt) Effects = n != 0; break;
                case "fullscreen": if (isInt) Fullscreen = n != 0; break;
                case "das": if (isInt) Das = n; break;
                case "arr": if (isInt) Arr = n; break;
                case "startlevel": if (isInt) StartLevel = n; break;
                // Stored raw here; Normalize cleans it after loading.
                case "name": LastName = val; break;
                default:
                    // Keys of the form "score.N" carry one entry for mode N, with name, score,
                    // lines, level and time separated by '|'.
                    if (key.StartsWith("score.", StringComparison.Ordinal))
                    {
                        int m;
                        if (!int.TryParse(key.Substring(6), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out m)) return;
                        if (m < 0 || m >= ModeCount) return;
                        string[] parts = val.Split('|');
                        // Extra fields beyond five are ignored, and any field that fails to parse
                        // drops the whole entry.
                        if (parts.Length < 5) return;
                        ScoreEntry e = new ScoreEntry();
                        e.Name = CleanName(parts[0]);
                        if (!long.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out e.Score)) return;
                        if (!int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out e.Lines)) return;
                        if (!int.TryParse(parts[3], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out e.Level)) return;
                        if (!long.TryParse(parts[4], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out e.TimeMs)) return;
                        // Entries are appended in file order without re-ranking. Save writes each
                        // list in its ranked order, so a file it wrote reloads ranked; entries
                        // beyond the eighth for a mode are skipped.
                        if (Scores[m].Count < MaxScores) Scores[m].Add(e);
                    }
                    break;
            }
        }

        /// <summary>
        /// Rewrites the whole file each time. The directory is created first because a fresh
        /// profile has no GridFall folder, and any failure is swallowed.
        /// </summary>
        public void Save()
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                StringBuilder sb = new StringBuilder();
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                sb.AppendLine("sound=" + (Sound ? "1" : "0"));
                sb.AppendLine("volume=" + Volume.ToString(inv));
                sb.AppendLine("theme=" + Theme.ToString(inv));
                sb.AppendLine("ghost=" + (Ghost ? "1" : "0"));
                sb.AppendLine("grid=" + (Grid ? "1" : "0"));
                sb.AppendLine("effects=" + (Effects ? "1" : "0"));
                sb.AppendLine("fullscreen=" + (Fullscreen ? "1" : "0"));
                sb.AppendLine("das=" + Das.ToString(inv));
                sb.AppendLine("arr=" + Arr.ToString(inv));
                sb.AppendLine("startlevel=" + StartLevel.ToString(inv));
                sb.AppendLine("name=" + CleanName(LastName));
                for (int m = 0; m < ModeCount; m++)
                {
                    foreach (ScoreEntry e in Scores[m])
                    {
                        // The name is cleaned again here, so a name set directly on an entry still
                        // cannot add a '|' or '=' to the line.
                        sb.AppendLine("score." + m.ToString(inv) + "=" + CleanName(e.Name) + "|" +
                            e.Score.ToString(inv) + "|" + e.Lines.ToString(inv) + "|" +
                            e.Level.ToString(inv) + "|" + e.TimeMs.ToString(inv));
                    }
                }
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception) { /* losing a score file is not worth a crash */ }
        }
    }
}
