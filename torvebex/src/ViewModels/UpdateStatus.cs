/*
 * Tracks the outcome of an update: started, failed or completed.
 */
namespace torvebex.ViewModels
{
    public enum UpdateStatus
    {
        Started,
        Failed,
        Completed
    }
}
