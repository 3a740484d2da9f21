/*
 * Represents a stored measurement session: identity, calibration, device data, per-compound
 * statistics and user corrections, all as plain settable properties. Name, Notes, IsUploaded and
 * IsSelected raise PropertyChanged through SetField, and only when their value actually changes.
 * The display properties are computed on each read and marked JsonIgnore, so serializing a session
 * carries only the stored columns. Histogram values live as JSON strings and are parsed into
 * arrays on demand.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using torvebex.Database;
using torvebex.Properties;

namespace torvebex.Models
{
    /// <summary>
    /// A row of the MeasurementSession table, with what the history and reports show of it.
    /// </summary>
    public class MeasurementSession : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the four properties that notify bindings of changes.
        /// </summary>
        private string? _name;
        private string? _notes;
        private int _isUploaded;
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int ID { get; set; }
        public string StartedAt { get; set; }
        public string? Uuid { get; set; }
        public string Calibration { get; set; }
        public string? CalibrationVersion { get; set; }
        public string? Name { get => _name; set => SetField(ref _name, value); }
        public string? Notes { get => _notes; set => SetField(ref _notes, value); }
        /// <summary>
        /// Stored as an int rather than a bool, but it still notifies on change like the text
        /// fields.
        /// </summary>
        public int IsUploaded { get => _isUploaded; set => SetField(ref _isUploaded, value); }
        public int NumberOfMeasurements { get; set; }

        public double? ProteinMin { get; set; }
        public double? ProteinMax { get; set; }
        public double? ProteinMean { get; set; }
        public double? ProteinStdDev { get; set; }
        public double? MoistureMin { get; set; }
        public double? MoistureMax { get; set; }
        public double? MoistureMean { get; set; }
        public double? MoistureStdDev { get; set; }
        public double? CarbohydrateMin { get; set; }
        public double? CarbohydrateMax { get; set; }
        public double? CarbohydrateMean { get; set; }
        public double? CarbohydrateStdDev { get; set; }
        public double? OilMin { get; set; }
        public double? OilMax { get; set; }
        public double? OilMean { get; set; }
        public double? OilStdDev { get; set; }

        public int? Device { get; set; }
        public string DeviceConfiguration { get; set; }
        public string WavelengthAxisVector { get; set; }
        public string? AreaCorrection { get; set; }
        public string? DeviceCorrection { get; set; }
        public string? DeviceCorrection2 { get; set; }
        public string BenchtopVersion { get; set; }
        public int IntegrationRounds { get; set; }
        public string CalibrationVectors { get; set; }

        public double? ProteinFixedMoisturePercentage { get; set; }
        public double? MoistureFixedMoisturePercentage { get; set; }
        public double? CarbohydrateFixedMoisturePercentage { get; set; }
        public double? OilFixedMoisturePercentage { get; set; }

        public int? GrainNetworkCorrectionId { get; set; }
        public string? GrainNetworkDeviceCorrection { get; set; }
        public double? Hectolitre { get; set; }
        public double? Temperature { get; set; }

        /// <summary>
        /// A null offset counts as 0 and a null slope as 1 (see IsUserCorrected). Carbohydrate has
        /// no user offset or slope.
        /// </summary>
        public double? UserProteinPercentageOffset { get; set; }
        public double? UserMoisturePercentageOffset { get; set; }
        public double? UserOilPercentageOffset { get; set; }
        public double? UserProteinPercentageSlope { get; set; }
        public double? UserMoisturePercentageSlope { get; set; }
        public double? UserOilPercentageSlope { get; set; }

        // JSON arrays of the sample values each histogram is built from
        public string? ProteinHistogramList { get; set; }
        public string? MoistureHistogramList { get; set; }
        public string? CarbohydrateHistogramList { get; set; }
        public string? OilHistogramList { get; set; }

        // Filled by DataService from the calibration
        public string DisplayGrainType { get; set; }
        public string DisplaySpecies { get; set; }
        public bool HideOil { get; set; }

        /// <summary>
        /// Selection is UI state only, so JsonIgnore keeps it out of serialized sessions.
        /// </summary>
        [JsonIgnore]
        public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

        [JsonIgnore]
        public string DisplayStartedAt => DateTime.TryParse(StartedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startedAt)
            ? startedAt.ToLocalTime().ToString(Resources.DateAndTimeFormat)
            : StartedAt;

        /// <summary>
        /// The temperature (stored in Celsius) in the unit the settings ask for.
        /// </summary>
        [JsonIgnore]
        public double? DisplayTemperature => Temperature == null ? null
            : Math.Round(AppSettings.Instance.TemperatureUnitSetting == AppSettings.TemperatureUnit.Fahrenheit ? Temperature.Value * 9 / 5 + 32 : Temperature.Value, 1);

        /// <summary>
        /// Each access deserializes the JSON again and returns a new array, so callers that loop
        /// should keep the result.
        /// </summary>
        [JsonIgnore]
        public double[] ProteinHistogramValues => ParseValues(ProteinHistogramList);
        [JsonIgnore]
        public double[] MoistureHistogramValues => ParseValues(MoistureHistogramList);
        [JsonIgnore]
        public double[] CarbohydrateHistogramValues => ParseValues(CarbohydrateHistogramList);
        [JsonIgnore]
        public double[] OilHistogramValues => ParseValues(OilHistogramList);

        /// <summary>
        /// True when any user correction differs from the identity mapping.
        /// </summary>
        [JsonIgnore]
        public bool ProteinUserCorrected => IsUserCorrected(UserProteinPercentageOffset, UserProteinPercentageSlope);
        [JsonIgnore]
        public bool MoistureUserCorrected => IsUserCorrected(UserMoisturePercentageOffset, UserMoisturePercentageSlope);
        [JsonIgnore]
        public bool OilUserCorrected => IsUserCorrected(UserOilPercentageOffset, UserOilPercentageSlope);

        private static bool IsUserCorrected(double? offset, double? slope)
        {
            // Compares exactly. An offset of null or 0 together with a slope of null or 1 gives
            // false, while an offset of 0.2 or a slope of 0.98 gives true.
            return (offset ?? 0) != 0 || (slope ?? 1) != 1;
        }

        private static double[] ParseValues(string? list)
        {
            // Null or "" gives an empty array, and so does the JSON text "null", because it
            // deserializes to null. Malformed JSON throws Newtonsoft's JsonReaderException.
            return string.IsNullOrEmpty(list) ? Array.Empty<double>() : JsonConvert.DeserializeObject<double[]>(list) ?? Array.Empty<double>();
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // Setting an equal value raises no event, so assigning the same name twice notifies
            // only once. CallerMemberName fills in the calling property's name.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
