using System;
using System.IO;
using GridFall.Data;
using Xunit;

// The tests share one process environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GridFall.Tests
{
    /// <summary>
    /// Points Mono's ApplicationData ($XDG_CONFIG_HOME) at a new temporary folder for each test,
    /// so no test reads or writes a real save file.
    /// </summary>
    public abstract class TempConfig : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "gridfall-" + Guid.NewGuid().ToString("N"));

        protected TempConfig()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Assert.StartsWith(Dir, SaveData.FilePath);
        }

        protected static void WriteSaveFile(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveData.FilePath));
            File.WriteAllLines(SaveData.FilePath, lines);
        }

        public void Dispose()
        {
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
