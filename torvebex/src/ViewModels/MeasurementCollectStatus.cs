/*
 * Lists the phases of collecting measurements: started, ended and uploading.
 */
namespace torvebex.ViewModels
{
    public enum MeasurementCollectStatus
    {
        Started,
        Ended,
        Uploading
    }
}
