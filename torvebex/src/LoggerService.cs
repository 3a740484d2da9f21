/*
 * Sets up NLog, but only when no configuration exists yet. It then writes Debug-to-Fatal messages
 * to a dated file under the app data "logs" folder, with at most ten archives kept. A single
 * shared instance is exposed, and it is the first one constructed.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using torvebex.Database;

namespace torvebex
{
    /// <summary>
    /// Logs through NLog to a daily file in the app data folder.
    /// </summary>
    public class LoggerService : ILoggerService
    {
        private static LoggerService? _instance;
        private readonly Logger _logger;

        /// <summary>
        /// Creates an instance lazily on first access, unless a constructor call has already stored
        /// one.
        /// </summary>
        public static LoggerService Instance => _instance ??= new LoggerService();

        public LoggerService()
        {
            // An existing NLog configuration, for example one loaded from a config file, is left
            // untouched.
            if (LogManager.Configuration == null)
            {
                var config = new LoggingConfiguration();
                var file = new FileTarget("file")
                {
                    FileName = Path.Combine(ApplicationConstants.FullFolderPath, "logs", "${shortdate}.log"),
                    Layout = "${longdate} ${level:uppercase=true} ${message} ${exception:format=tostring}",
                    MaxArchiveFiles = 10
                };
                config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
                LogManager.Configuration = config;
            }
            _logger = LogManager.GetLogger("torvebex");
            // Only the first instance built is kept as Instance; later instances don't replace it.
            _instance ??= this;
        }

        public void LogInfo(string message) => _logger.Info(message);

        public void LogError(object error)
        {
            // Exceptions are passed whole so the layout's exception renderer prints their type and
            // stack. Other objects are logged through ToString, and a null error logs a null
            // message.
            if (error is Exception ex)
            {
                _logger.Error(ex);
            }
            else
            {
                _logger.Error(error?.ToString());
            }
        }

        public void LogDebug(string message) => _logger.Debug(message);
    }
}
