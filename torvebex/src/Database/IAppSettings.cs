/*
 * Exposes a single settings hook that marks a sync as complete.
 */
namespace torvebex.Database
{
    public interface IAppSettings
    {
        void SyncComplete();
    }
}
