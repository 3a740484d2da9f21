/*
 * Delegate that receives the progress of a sensor update as a float.
 */
namespace torvebex.Sensor
{
    public delegate void UpdateProgressCallback(float progress);
}
