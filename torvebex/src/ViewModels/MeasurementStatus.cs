/*
 * Lists the measurement steps: waiting out a delay, referencing and pouring the sample.
 */
namespace torvebex.ViewModels
{
    public enum MeasurementStatus
    {
        WaitingDelay,
        Referencing,
        PourSample
    }
}
