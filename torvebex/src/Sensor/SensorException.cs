/*
 * Exception type that carries only a message string and no other data.
 */
namespace torvebex.Sensor;

public class SensorException : Exception
{
    public SensorException(string message) : base(message)
    {
        // No implementation required
    }
}
