/*
 * Stores sessions in a fresh DataService, writes them with ExcelFileCreator and CsvCreator as the
 * history export does, then reads the files back and checks each column. StoreTwoSessions syncs
 * two calibrations and stores a hidden-oil session and a gluten session with one sample. The
 * sessions it returns are read back from the database, so every export sees stored values.
 * Settings puts the resolution, the additional-results flag and Celsius on AppSettings.Instance.
 * GlutenIsoMeans computes the per-session gluten map that both writers take. ReadSheet flattens
 * the single worksheet into rows of (text, style).
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using torvebex.Utils;

namespace torvebex.Tests
{
    /// <summary>
    /// Sessions stored through DataService, then exported as HistoryViewModel.ExportToFile does.
    /// </summary>
    public class ExportTests
    {
        /// <summary>
        /// Synced with hide_oil_results "true", so its oil columns are left blank in exports.
        /// </summary>
        const string HiddenOilCalibration = "cal-export-hidden-oil";
        /// <summary>
        /// The first gluten IBA calibration, so sessions on it get a gluten ISO mean.
        /// </summary>
        static readonly string GlutenCalibration = ApplicationConstants.GLUTEN_IBA_UUIDS[0];

        [Fact]
        public void ExcelExportOfTwoSessionsHidesOilAndFollowsTheResolution()
        {
            var (data, settings, sessions) = StoreTwoSessions();
            var path = Path.Combine(TestEnvironment.Home, "export.xlsx");

            ExcelFileCreator.WriteMeasurementsToExcel(sessions, path, settings, data.GetHideOilCalibrationMap(), GlutenIsoMeans(data, settings, sessions));

            var rows = ReadSheet(path);
            // One header row and two session rows.
            Assert.Equal(3, rows.Count);
            // The temperature title is the Celsius one because Settings selects Celsius.
            Assert.Equal(Resources.CSVTitleTemperatureCelsius, rows[0][14].Text);
            var hidden = rows[1];
            Assert.Equal(("Wheat, lot 1", "Hidden Wheat"), (hidden[1].Text, hidden[2].Text));
            // Resolution 0.1: one decimal, in the one-decimal style; slopes keep two decimals
            Assert.Equal(("12.3", 2u), (hidden[3].Text, hidden[3].Style));
            Assert.Equal(("0.99", 3u), (hidden[5].Text, hidden[5].Style));
            // Columns 10 to 12 hold the oil values, which are blank for the hidden-oil session.
            Assert.Equal(("", "", ""), (hidden[10].Text, hidden[11].Text, hidden[12].Text));
            // Temperature 21.5, hectolitre weight 76.5 and device 1001.
            Assert.Equal(("21.5", "76.5", "1001"), (hidden[14].Text, hidden[16].Text, hidden[18].Text));
            var gluten = rows[2];
            // Oil mean 3.24 rounds to "3.2"; the offset 0.3 and slope 1.05 follow it.
            Assert.Equal(("3.2", "0.3", "1.05"), (gluten[10].Text, gluten[11].Text, gluten[12].Text));
            // Protein 12 and moisture 14 give 29.0, as the gluten test in FoundationTests works
            // out.
            Assert.Equal("29.0", gluten[13].Text);
        }

        [Fact]
        public void ExcelExportLeavesMissingNumbersAsEmptyCells()
        {
            var (data, settings, sessions) = StoreTwoSessions();
            var path = Path.Combine(TestEnvironment.Home, "missing.xlsx");

            ExcelFileCreator.WriteMeasurementsToExcel(sessions, path, settings, data.GetHideOilCalibrationMap(), GlutenIsoMeans(data, settings, sessions));

            // The hidden oil columns and the missing gluten ISO mean of the first session
            using var document = SpreadsheetDocument.Open(path, false);
            // Cells are read directly here, because ReadSheet shows an empty string and a missing
            // value the same way. Row 1 is the hidden-oil session.
            var hidden = document.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>().ElementAt(1).Elements<Cell>().ToList();
            // Cells 10 to 13, the three oil values and the gluten mean, carry no CellValue at all.
            Assert.All(hidden.Skip(10).Take(4), cell => Assert.Null(cell.CellValue));
        }

        [Fact]
        public void CsvExportOfTwoSessionsHasTheExcelColumnsAndRules()
        {
            var (data, settings, sessions) = StoreTwoSessions();
            var path = Path.Combine(TestEnvironment.Home, "export.csv");

            // The writer is async; Wait blocks until the file is complete.
            CsvCreator.WriteMeasurementsToCsv(sessions, path, settings, data.GetHideOilCalibrationMap(), GlutenIsoMeans(data, settings, sessions)).Wait();

            var lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            // Splitting the header on commas gives 21 fields, so no title contains a comma.
            Assert.Equal(21, lines[0].Split(',').Length);
            Assert.StartsWith(Resources.CSVTitleMeasuredAt + ",", lines[0]);
            // The name containing a comma is quoted, and the quotes inside the notes are doubled,
            // as in RFC 4180 CSV.
            Assert.Equal($"{sessions[0].DisplayStartedAt},\"Wheat, lot 1\",Hidden Wheat,12.3,0.2,0.99,11.1,,,70.0,,,,,21.5,\"said \"\"dry\"\"\",76.5,v2,1001,{sessions[0].Uuid},1.0.0", lines[1]);
            Assert.Equal($"{sessions[1].DisplayStartedAt},lot 2,Wheat,13.0,,,12.0,,,69.0,3.2,0.3,1.05,29.0,,,,v2,1001,{sessions[1].Uuid},1.0.0", lines[2]);
        }

        [Fact]
        public void CsvAutoExportAppendsEachSessionToTheChosenFileWithOneHeader()
        {
            var (data, settings, sessions) = StoreTwoSessions();
            var path = Path.Combine(TestEnvironment.Home, "auto.csv");
            // Starts from an existing empty file; after two appends exactly one header line comes
            // first.
            File.WriteAllText(path, "");

            foreach (var session in sessions)
            {
                CsvCreator.WriteMeasurementsToCsv([session], path, settings, data.GetHideOilCalibrationMap(), GlutenIsoMeans(data, settings, [session]), append: true).Wait();
            }

            var lines = File.ReadAllLines(path);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith(Resources.CSVTitleMeasuredAt + ",", lines[0]);
            Assert.StartsWith(sessions[0].DisplayStartedAt + ",", lines[1]);
            Assert.StartsWith(sessions[1].DisplayStartedAt + ",", lines[2]);
        }

        [Fact]
        public void ASessionWithNoMeasurementsIsExportedWithEmptyValues()
        {
            var data = TestEnvironment.NewDataService();
            var settings = Settings();
            // Calibration synced but the session never gets measurements or means.
            data.SyncCalibration(new CloudCalibration { uuid = GlutenCalibration, name_tr = "gluten wheat", calibration_type = "SBC", hide_oil_results = "false", species = "wheat" });
            data.AddMeasurementSession(NewSession(GlutenCalibration, DateTime.UtcNow));
            var sessions = data.GetMeasurementSessions();
            var glutenIsoMeans = GlutenIsoMeans(data, settings, sessions);
            var excelPath = Path.Combine(TestEnvironment.Home, "empty.xlsx");
            var csvPath = Path.Combine(TestEnvironment.Home, "empty.csv");

            ExcelFileCreator.WriteMeasurementsToExcel(sessions, excelPath, settings, data.GetHideOilCalibrationMap(), glutenIsoMeans);
            CsvCreator.WriteMeasurementsToCsv(sessions, csvPath, settings, data.GetHideOilCalibrationMap(), glutenIsoMeans).Wait();

            var row = ReadSheet(excelPath)[1];
            // The row still has all 21 cells.
            Assert.Equal(21, row.Count);
            // Columns 3 to 14 are empty strings when the session has no values.
            Assert.All(row.Skip(3).Take(12), cell => Assert.Equal("", cell.Text));
            Assert.Equal($"{sessions[0].DisplayStartedAt},,Wheat,,,,,,,,,,,,,,,v2,1001,{sessions[0].Uuid},1.0.0", File.ReadAllLines(csvPath)[1]);
        }

        /// <summary>
        /// A hidden-oil session (later, so listed first) and a gluten session with one sample.
        /// </summary>
        private static (DataService, AppSettings, List<MeasurementSession>) StoreTwoSessions()
        {
            var data = TestEnvironment.NewDataService();
            var settings = Settings();
            data.SyncCalibration(new CloudCalibration { uuid = HiddenOilCalibration, name_tr = "hidden wheat", calibration_type = "SBC", hide_oil_results = "true", species = "wheat" });
            data.SyncCalibration(new CloudCalibration { uuid = GlutenCalibration, name_tr = "gluten wheat", calibration_type = "SBC", hide_oil_results = "false", species = "wheat" });

            // Started now; the gluten session starts an hour earlier. The session list puts the
            // hidden-oil session first, as the row checks expect.
            var hidden = NewSession(HiddenOilCalibration, DateTime.UtcNow);
            hidden.Name = "Wheat, lot 1";
            hidden.Notes = "said \"dry\"";
            hidden.Hectolitre = 76.5;
            (hidden.ProteinMean, hidden.MoistureMean, hidden.CarbohydrateMean, hidden.OilMean) = (12.34, 11.05, 70.0, 2.5);
            (hidden.UserProteinPercentageOffset, hidden.UserProteinPercentageSlope) = (0.2, 0.987);
            (hidden.UserOilPercentageOffset, hidden.UserOilPercentageSlope) = (0.4, 1.1);
            hidden.ID = data.AddMeasurementSession(hidden);
            // Temperature is set only after the insert and saved through UpdateMeasurementSession,
            // so the export reads a value that came through the update.
            hidden.Temperature = 21.5;
            data.UpdateMeasurementSession(hidden);

            var gluten = NewSession(GlutenCalibration, DateTime.UtcNow.AddHours(-1));
            gluten.Name = "lot 2";
            (gluten.ProteinMean, gluten.MoistureMean, gluten.CarbohydrateMean, gluten.OilMean) = (13.0, 12.0, 69.0, 3.24);
            (gluten.UserOilPercentageOffset, gluten.UserOilPercentageSlope) = (0.3, 1.05);
            gluten.ID = data.AddMeasurementSession(gluten);
            // One sample with protein 12 and moisture 14; this gives the gluten mean of 29.0.
            data.AddMeasurement(new Measurement
            {
                Uuid = Guid.NewGuid().ToString(), MeasurementSessionID = gluten.ID, MeasurementSession = gluten.Uuid, MeasuredAt = DateTime.UtcNow.ToString("o"),
                Spectrum = "1.5", SpectrumType = "sample", NumberOfValidScans = 1, ProteinPercentage = 12, MoisturePercentage = 14, IsOutlier = 0
            });

            // Sessions are read back from the database, so the export sees stored values and
            // DisplayStartedAt.
            return (data, settings, data.GetMeasurementSessions());
        }

        /// <summary>
        /// Fills the session fields that the tests store and export; "v2", 1001 and "1.0.0"
        /// reappear in the exported columns.
        /// </summary>
        private static MeasurementSession NewSession(string calibration, DateTime startedAt) => new()
        {
            StartedAt = startedAt.ToString("o"), Uuid = Guid.NewGuid().ToString(), Calibration = calibration, CalibrationVersion = "v2",
            Device = 1001, DeviceConfiguration = "{}", WavelengthAxisVector = "[]", BenchtopVersion = "1.0.0", IntegrationRounds = 1, CalibrationVectors = "{}"
        };

        private static AppSettings Settings()
        {
            // Resolution 0.1 sets the number of decimals checked in the exports.
            var settings = AppSettings.Instance;
            settings.Resolution = 0.1;
            settings.ShowAdditionalResults = true;
            settings.TemperatureUnitSetting = AppSettings.TemperatureUnit.Celsius;
            return settings;
        }

        /// <summary>
        /// The gluten ISO mean of each session as HistoryViewModel.BuildGlutenIsoMeanMap builds it.
        /// </summary>
        private static Dictionary<int, double?> GlutenIsoMeans(DataService data, AppSettings settings, List<MeasurementSession> sessions)
            => sessions.ToDictionary(s => s.ID, s => ApplicationConstants.GLUTEN_IBA_UUIDS.Contains(s.Calibration)
                ? AdditionalResult.CreateAdditionalResults(settings, s.Calibration, data.GetAllMeasurementsForSession(s.ID).Where(m => m.SpectrumType == "sample").ToList(), null, s.ProteinFixedMoisturePercentage).FirstOrDefault()?.Mean
                : null);

        private static List<List<(string Text, uint Style)>> ReadSheet(string path)
        {
            // Opened read-only.
            using var document = SpreadsheetDocument.Open(path, false);
            // Text comes from the inline string, else from CellValue, else "". A missing style
            // counts as 0.
            return document.WorkbookPart!.WorksheetParts.Single().Worksheet.GetFirstChild<SheetData>()!.Elements<Row>()
                .Select(row => row.Elements<Cell>().Select(c => (c.InlineString?.Text?.Text ?? c.CellValue?.Text ?? "", c.StyleIndex?.Value ?? 0)).ToList())
                .ToList();
        }
    }
}
