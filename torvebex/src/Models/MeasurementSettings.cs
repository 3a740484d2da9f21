using torvebex.Cloud.CloudModels;

namespace torvebex.Models
{
    /// <summary>
    /// Everything a measurement needs for one device and one calibration.
    /// </summary>
    public class MeasurementSettings
    {
        public DeviceSettings deviceSettings { get; set; }
        public CalibrationSettings calibrationSettings { get; set; }
        public DeviceConfiguration deviceConfiguration { get; set; }
        public MoistureBase moistureBase { get; set; }
        public CombinedCorrectionsResult corrections { get; set; }
        public Calibration_Vectors calibrationVectors { get; set; }
    }
}
