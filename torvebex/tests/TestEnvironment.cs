using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using torvebex.Database;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace torvebex.Tests
{
    /// <summary>
    /// Points the per-user data folder at a temporary directory before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Home { get; private set; } = "";

        [ModuleInitializer]
        internal static void Initialize()
        {
            Home = Path.Combine(Path.GetTempPath(), "torvebex-tests-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives an empty path for a data folder that does not exist
            Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Home, true);
        }

        /// <summary>
        /// A DataService on a new, empty database in the data folder.
        /// </summary>
        internal static DataService NewDataService()
        {
            Directory.CreateDirectory(ApplicationConstants.FullFolderPath);
            SqliteConnection.ClearAllPools();
            File.Delete(ApplicationConstants.GetFilePathInAppData("database.db"));
            return new DataService(LoggerService.Instance, AppSettings.Instance);
        }
    }
}
