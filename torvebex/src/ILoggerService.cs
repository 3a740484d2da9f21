/*
 * Logging contract with info, debug and error levels, where errors accept any object.
 */
namespace torvebex
{
    public interface ILoggerService
    {
        public void LogInfo(string message);
        public void LogError(object error);
        public void LogDebug(string message);
    }
}
