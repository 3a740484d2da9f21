/*
 * Pairs scan data, held as a jagged double array, with a sensor values object.
 */
namespace torvebex.Sensor;

public class SensorMeasurement
{
    public double[][] scans;
    public SensorValues sensorValues;
}
