/*
 * Holds one device's correction parameters for a calibration. They are offsets and slopes for
 * protein, moisture, carbohydrate and oil in both mg and percentage form, plus offsets for the two
 * gluten formulas; AdditionalResult reads GlutenIsoOffset. The enable and cloud flags are stored
 * as integers, and IsUploadedToCloud turns the cloud flag into a bool. CreatedAt stays as raw text
 * and is only turned into a date when DisplayCreatedAt is read.
 */
using torvebex.Properties;

namespace torvebex.Models
{
    public class DeviceCorrection
    {
        /// <summary>
        /// Each read logs the raw value. A null, empty or unparseable CreatedAt shows as "-";
        /// parsing uses the current culture and output uses the localized resource format.
        /// </summary>
        public string DisplayCreatedAt
        {
            get
            {
                LoggerService.Instance.LogDebug($"DisplayCreatedAt: {CreatedAt}");
                if (string.IsNullOrEmpty(CreatedAt))
                {
                    return "-";
                }

                if (DateTime.TryParse(CreatedAt, out DateTime dateTime))
                {
                    return dateTime.ToString(Resources.DateAndTimeFormat);
                }

                return "-";
            }
        }
        public int SerialNumber { get; set; }
        public int IsAreaCorrectionEnabled { get; set; }
        public string? Type { get; set; }
        public string? Uuid { get; set; }
        public string? Calibration { get; set; }
        public string? CreatedAt { get; set; }
        public double ProteinPercentageOffset { get; set; }
        public double MoisturePercentageOffset { get; set; }
        public double OilPercentageOffset { get; set; }
        public double ProteinMgOffset { get; set; }
        public double ProteinMgSlope { get; set; }
        public double ProteinPercentageSlope { get; set; }
        public double MoistureMgOffset { get; set; }
        public double MoistureMgSlope { get; set; }
        public double MoisturePercentageSlope { get; set; }
        public double CarbohydrateMgOffset { get; set; }
        public double CarbohydrateMgSlope { get; set; }
        public double OilMgOffset { get; set; }
        public double OilMgSlope { get; set; }
        public double OilPercentageSlope { get; set; }
        public double GlutenIsoOffset { get; set; }
        public double GlutenGostOffset { get; set; }
        public int IsInCloud { get; set; }
        /// <summary>
        /// Only exactly 1 counts as uploaded; 0 or any other value reads as false.
        /// </summary>
        public bool IsUploadedToCloud => IsInCloud == 1;
    }
}
