/*
 * Sensor connection states, including a disconnection found when starting a measurement.
 */
namespace torvebex.ViewModels
{
    public enum SensorStatus
    {
        DisconnectedWhenStartingMeasurement,
        Disconnected,
        Connected
    }
}
