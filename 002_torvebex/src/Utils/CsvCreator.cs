using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using System.Globalization;
using System.Text;

namespace torvebex.Utils
{
    /// <summary>
    /// Creates a CSV file from measurement sessions, with the columns and rules of ExcelFileCreator's sheet.
    /// </summary>
    public static class CsvCreator
    {
        /// <summary>
        /// Writes one header line and then one line per session, in list order, to filePath, replacing
        /// whatever is there. Fields are comma-separated and quoted when they hold a comma, a quote or a
        /// line break; the file is UTF-8 with a byte order mark, so spreadsheet programs read it as such.
        /// </summary>
        public static async Task WriteMeasurementsToCsv(
            List<MeasurementSession> measurements,
            string filePath,
            AppSettings settings,
            Dictionary<string, bool> hideOilMap,
            Dictionary<int, double?> glutenIsoMeanMap)
        {
            var csv = new StringBuilder();
            AppendLine(csv, CreateHeader(settings));
            foreach (var m in measurements)
            {
                // As in the Excel sheet: a null calibration is looked up under the empty string, a
                // missing key shows oil, and a session missing from the gluten map leaves its cell empty.
                bool hideOil = hideOilMap.TryGetValue(m.Calibration ?? "", out var hide) && hide;
                double? glutenIsoMean = glutenIsoMeanMap.TryGetValue(m.ID, out var gIso) ? gIso : null;
                AppendLine(csv, CreateRow(m, settings, hideOil, glutenIsoMean));
            }
            await File.WriteAllTextAsync(filePath, csv.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// The same headings, in the same order, as ExcelFileCreator's header row.
        /// </summary>
        private static List<string> CreateHeader(AppSettings settings)
        {
            var header = new List<string>
            {
                Resources.CSVTitleMeasuredAt,
                Resources.MeasurementTitleName,
                Resources.Calibration,
                Resources.CSVTitleProteinMean,
                Resources.Protein + " " + Resources.Correction.ToLower(),
                Resources.Protein + " " + Resources.Slope.ToLower(),
                Resources.CSVTitleMoistureMean,
                Resources.Moisture + " " + Resources.Correction.ToLower(),
                Resources.Moisture + " " + Resources.Slope.ToLower(),
                Resources.CSVTitleCarbohydrateMean,
                Resources.CSVTitleOilMean,
                Resources.Oil + " " + Resources.Correction.ToLower(),
                Resources.Oil + " " + Resources.Slope.ToLower(),
                Resources.WetGlutenISO + " (%)"
            };
            if (ApplicationConstants.ShowTemperatureFeature)
            {
                header.Add(settings.TemperatureUnitSetting == AppSettings.TemperatureUnit.Fahrenheit
                    ? Resources.CSVTitleTemperatureFahrenheit : Resources.CSVTitleTemperatureCelsius);
            }
            header.AddRange([Resources.MeasurementTitleNotes, Resources.MeasurementTitleHectolitre, Resources.CalibrationVersion,
                Resources.GSAnalyzer, "ID", Resources.SWVersion]);
            return header;
        }

        /// <summary>
        /// Percentages are written with settings.PercentageFormat, which follows the resolution as the
        /// Excel sheet's number styles do (one decimal at 0.1, two otherwise). Slopes always have two
        /// decimals. Numbers use a dot as decimal separator; a null value is empty.
        /// </summary>
        private static List<string> CreateRow(MeasurementSession m, AppSettings settings, bool hideOil, double? glutenIsoMean)
        {
            string Pct(double? v) => v.HasValue ? string.Format(CultureInfo.InvariantCulture, settings.PercentageFormat, v.Value) : "";
            static string Slope(double? v) => v.HasValue ? v.Value.ToString("F2", CultureInfo.InvariantCulture) : "";

            var row = new List<string>
            {
                m.DisplayStartedAt,
                m.Name,
                m.DisplayGrainType ?? "",
                Pct(m.ProteinMean),
                Pct(m.UserProteinPercentageOffset),
                Slope(m.UserProteinPercentageSlope),
                Pct(m.MoistureMean),
                Pct(m.UserMoisturePercentageOffset),
                Slope(m.UserMoisturePercentageSlope),
                Pct(m.CarbohydrateMean),
                // For hidden calibrations the oil mean, correction and slope are blank.
                hideOil ? "" : Pct(m.OilMean),
                hideOil ? "" : Pct(m.UserOilPercentageOffset),
                hideOil ? "" : Slope(m.UserOilPercentageSlope),
                Pct(glutenIsoMean)
            };
            if (ApplicationConstants.ShowTemperatureFeature)
                row.Add(Convert.ToString(m.DisplayTemperature, CultureInfo.InvariantCulture) ?? "");
            row.AddRange([m.Notes, Convert.ToString(m.Hectolitre, CultureInfo.InvariantCulture) ?? "", m.CalibrationVersion ?? "",
                m.Device.ToString(), m.Uuid ?? "", m.BenchtopVersion ?? ""]);
            return row;
        }

        private static void AppendLine(StringBuilder csv, List<string> fields)
        {
            csv.AppendJoin(',', fields.Select(Quote)).Append("\r\n");
        }

        private static string Quote(string? field)
        {
            field ??= "";
            return field.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
        }
    }
}
