/*
 * Holds a calibration's identity and type. IsGprCalibration matches "GPR" case-insensitively and
 * is false for a null type, while DisplayName title-cases Name with en-US rules and throws if Name
 * is null.
 */
namespace torvebex.Models
{
    public class Calibration
    {
        public string? Uuid { get; set; }
        public string? Name { get; set; }
        public bool? HideOil { get; set; }
        public string? CalibrationType { get; set; }
        public string? Species { get; set; }
        
        public bool IsGprCalibration =>
            CalibrationType?.Equals("GPR", StringComparison.OrdinalIgnoreCase) == true;
        public string DisplayName => new System.Globalization.CultureInfo("en-US", false).TextInfo.ToTitleCase(Name!);
    }
}
