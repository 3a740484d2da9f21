/*
 * Holds one spectral measurement: raw dark, reference and sample spectra, sensor readings,
 * predicted component amounts in mg and percent, an outlier flag and error codes stored as a
 * comma-separated string. The helper methods parse those strings on demand, and none of them
 * caches a result. HasErrors treats any non-null Errors string as an error, even an empty one. The
 * other two error helpers parse the codes as unsigned integers and skip entries that fail to
 * parse.
 */
using torvebex.Sensor;

namespace torvebex.Models
{
    public class Measurement
    {
        public int ID { get; set; }
        public string Uuid { get; set; }
        public int MeasurementSessionID { get; set; }
        public string? MeasurementSession { get; set; }
        public string MeasuredAt { get; set; }
        public string? DarkMeasurement { get; set; }
        public string? ReferenceMeasurement { get; set; }
        public string? Spectrum { get; set; }
        public string? SpectrumType { get; set; }
        public double? OperatingVoltage { get; set; }
        public double? MainboardTemperature { get; set; }
        public double? LampVoltage { get; set; }
        public double? NtcTemperature { get; set; }
        public double? NumberOfValidScans { get; set; }
        public double? ProteinMg { get; set; }
        public double? MoistureMg { get; set; }
        public double? CarbohydrateMg { get; set; }
        public double? OilMg { get; set; }
        public double? ProteinPercentage { get; set; }
        public double? MoisturePercentage { get; set; }
        public double? CarbohydratePercentage { get; set; }
        public double? OilPercentage { get; set; }
        public string? Errors { get; set; }
        public int IsOutlier { get; set; }
        public double[][]? Scans { get; set; }
        public string? ScansJson { get; set; }

        public bool HasErrors()
        {
            return Errors != null;
        }

        /// <summary>
        /// Fails on the first parsable code not in KERNEL_TEMP_ERRORS; if that set held 5, "5,5"
        /// passes but "5,7" fails. Unparsable entries never cause a failure.
        /// </summary>
        public bool HasNoErrorsOrHasOnlyKernelTemperatureErrors()
        {
            if (Errors == null)
            {
                return true;
            }

            // No trimming is needed, since uint.TryParse with default styles accepts surrounding
            // whitespace such as " 5".
            string[] errorArray = Errors.Split(',');
            foreach (string error in errorArray)
            {
                if (uint.TryParse(error, out uint errorInt) && !Constants.KERNEL_TEMP_ERRORS.Contains(errorInt))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Spectrum must be non-null or Split throws. Parsing uses the invariant culture, so '.' is
        /// the decimal separator. Each bad entry logs the whole string and is dropped, so the list
        /// can be shorter than the entry count.
        /// </summary>
        public List<double> GetSpectrumList()
        {
            List<double> result = new List<double>();
            string[] strArr = Spectrum!.Split(',');
            foreach (string str in strArr)
            {
                if (double.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedDouble))
                {
                    result.Add(parsedDouble);
                }
                else
                {
                    LoggerService.Instance.LogError($"Could not parse spectrum values to double list: {Spectrum}");
                }
            }
            return result;
        }

        /// <summary>
        /// Code 0 is filtered out, so "0,12,x" yields just [12]; a null Errors gives an empty list.
        /// </summary>
        public List<uint> GetErrorList()
        {
            if (Errors == null)
            {
                return new List<uint>();
            }
            List<uint> result = new List<uint>();
            string[] strArr = Errors.Split(',');
            foreach (string str in strArr)
            {
                if (uint.TryParse(str, out uint parsedUint))
                {
                    if (parsedUint != 0)
                    {
                        result.Add(parsedUint);
                    }
                }
                // If parsing failed, just skip (do not throw an exception)
            }
            return result;
        }
    }
}
