using System.Runtime.CompilerServices;
using Xunit;

// One data folder for the whole run: the tests share TALLY_DATA_DIR, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tally
{
    /// <summary>Stands in for the WPF application, which does not run here; Program.Main opens the
    /// window through it only when no command-line mode matches.</summary>
    public sealed class App
    {
        public void InitializeComponent() { }
        public int Run() => 0;
    }

    static class TestData
    {
        /// <summary>Points the program at a fresh data folder.</summary>
        public static string Fresh()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tally-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("TALLY_DATA_DIR", dir);
            Environment.SetEnvironmentVariable("TALLY_ROUTE_PROBE", "127.0.0.1");
            return dir;
        }

        [ModuleInitializer]
        internal static void Start() => Fresh();
    }
}

namespace Tally.Ui { }
