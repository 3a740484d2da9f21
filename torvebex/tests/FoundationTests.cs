/*
 * Tests the app's base layers on files under TestEnvironment.Home. It covers uninstall-time folder
 * removal, settings persisted to settings.json, and the storage, migration and removal of sessions
 * in DataService's SQLite database. It also checks how stored JSON files combine into measurement
 * settings, the wet gluten calculation, and the parsing of measurement errors and the save-skip
 * rule. Database tests each take a fresh DataService from TestEnvironment.NewDataService, while
 * settings changes go through AppSettings.Instance.
 */
using Microsoft.Data.Sqlite;
using Dapper;
using Newtonsoft.Json;
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using torvebex.Sensor;
using UninstallerActions;

namespace torvebex.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void RemoveAppDataFolderRemovesTheFolderWithItsContentAndIgnoresAnAbsentOne()
        {
            var folder = ApplicationConstants.FullFolderPath;
            // The app data folder must lie under the test home, so the removal only touches test
            // files.
            Assert.StartsWith(TestEnvironment.Home, folder);
            // A nested folder holding a file shows that the removal is recursive.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "file.txt"), "x");

            Actions.RemoveAppDataFolder();
            Assert.False(Directory.Exists(folder));

            // A second call on an absent folder must not throw.
            Actions.RemoveAppDataFolder();
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void SettingsAndMoistureBasesSurviveARestart()
        {
            var settings = AppSettings.Instance;
            settings.BinSize = 0.5;
            settings.Resolution = 0.01;
            settings.TemperatureUnitSetting = AppSettings.TemperatureUnit.Fahrenheit;
            settings.ScaleCupTare = 12.5;
            settings.ScaleCupTareTimeUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // Stamps LastSyncTime, which the check at 700 expects to find in the reloaded file.
            settings.SyncComplete();
            settings.SetMoistureBase("cal-1", new MoistureBase { Protein = 0.12, Oil = 0.0 }).Wait();

            // Parses the raw settings.json from disk, so the checks see what was written and not
            // the in-memory instance.
            var reloaded = AppSettings.Parse(File.ReadAllText(ApplicationConstants.GetFilePathInAppData("settings.json")));

            Assert.Equal(0.5, reloaded.BinSize);
            // Resolution 0.01 gives a percentage format with two decimals.
            Assert.Equal("{0:0.00}", reloaded.PercentageFormat);
            Assert.Equal(AppSettings.TemperatureUnit.Fahrenheit, reloaded.TemperatureUnitSetting);
            Assert.Equal(12.5, reloaded.ScaleCupTare);
            Assert.Equal(settings.ScaleCupTareTimeUtc, reloaded.ScaleCupTareTimeUtc);
            Assert.Equal(settings.LastSyncTime, reloaded.LastSyncTime);
            Assert.Equal(0.12, reloaded.GetMoistureBase("cal-1").Protein);
            // A zero oil base is kept as 0.0, not dropped.
            Assert.Equal(0.0, reloaded.GetMoistureBase("cal-1").Oil);
            // An unknown calibration gives a base whose Protein is null, not a null object.
            Assert.Null(reloaded.GetMoistureBase("other").Protein);
        }

        [Fact]
        public void DatabaseStoresReadsUpdatesAndRemovesASession()
        {
            var data = TestEnvironment.NewDataService();
            data.SyncCalibration(new CloudCalibration { uuid = "9c9233e3-c01c-4a95-8155-95f876625e4e", name_tr = "wheat", calibration_type = "SBC", hide_oil_results = "true", species = "wheat" });
            data.InsertDeviceIfNotExists(new DeviceResponse { SerialNumber = 1001, DeviceModel = "B1", Calibrations = new[] { "9c9233e3-c01c-4a95-8155-95f876625e4e" } });
            // Inserting the same serial twice keeps one device.
            data.InsertDeviceIfNotExists(new DeviceResponse { SerialNumber = 1001, DeviceModel = "B1", Calibrations = new[] { "9c9233e3-c01c-4a95-8155-95f876625e4e" } });
            Assert.Single(data.GetDevices());
            Assert.Equal("9c9233e3-c01c-4a95-8155-95f876625e4e", Assert.Single(data.GetCalibrationsForDevice(1001)).Uuid);

            var session = new MeasurementSession
            {
                StartedAt = DateTime.UtcNow.ToString("o"), Uuid = Guid.NewGuid().ToString(), Calibration = "9c9233e3-c01c-4a95-8155-95f876625e4e",
                Name = "first", NumberOfMeasurements = 1, Device = 1001, DeviceConfiguration = "{}", WavelengthAxisVector = "[]",
                BenchtopVersion = "1.0.0", IntegrationRounds = 1, CalibrationVectors = "{}", ProteinMean = 12.5
            };
            session.ID = data.AddMeasurementSession(session);
            session.ProteinHistogramList = "[12.4,12.6]";
            // The histogram is set after the insert and saved through the update; it reads back as
            // the parsed ProteinHistogramValues.
            Assert.True(data.UpdateMeasurementSession(session));
            data.AddMeasurement(new Measurement
            {
                Uuid = Guid.NewGuid().ToString(), MeasurementSessionID = session.ID, MeasurementSession = session.Uuid, MeasuredAt = DateTime.UtcNow.ToString("o"),
                Spectrum = "1.5,2.5", SpectrumType = "sample", NumberOfValidScans = 2, ProteinPercentage = 12.5, Scans = new[] { new[] { 1.0, 2.0 } }
            });

            var (stored, measurements) = data.GetMeasurementSession(session.ID);
            Assert.Equal("first", stored.Name);
            Assert.Equal(new[] { 12.4, 12.6 }, stored.ProteinHistogramValues);
            // The stored spectrum string "1.5,2.5" is parsed back into a list.
            Assert.Equal(new List<double> { 1.5, 2.5 }, Assert.Single(measurements).GetSpectrumList());
            Assert.Equal(new[] { 1.0, 2.0 }, measurements[0].Scans![0]);
            var listed = Assert.Single(data.GetMeasurementSessions());
            // The species "wheat" is shown as "Wheat", and hide_oil_results "true" yields HideOil.
            Assert.Equal("Wheat", listed.DisplaySpecies);
            Assert.True(listed.HideOil);

            Assert.True(data.UpdateSessionDetails(session.ID, "renamed", "notes", 76.5));
            stored = data.GetMeasurementSession(session.ID).Item1;
            Assert.Equal(("renamed", "notes", 76.5), (stored.Name, stored.Notes, stored.Hectolitre));

            Assert.True(data.RemoveMeasurementSession(stored));
            // The first 15 bytes of database.db are not the standard SQLite header text, so the
            // file on disk is not a plain SQLite file.
            var header = File.ReadAllBytes(ApplicationConstants.GetFilePathInAppData("database.db")).Take(15).ToArray();
            Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(header));
            Assert.Empty(data.GetMeasurementSessions());
        }

        [Fact]
        public void AnOldDatabaseGetsOnlyTheMissingMigrations()
        {
            var path = Path.Combine(TestEnvironment.Home, "old.db");
            var connectionString = $"Data Source={path}";
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                // Builds an old database: a Migration table with 12 rows, and a Measurement table
                // without a scans column.
                connection.Execute("CREATE TABLE Migration (id INTEGER PRIMARY KEY AUTOINCREMENT, migration_name TEXT NOT NULL, applied_at TEXT NOT NULL)");
                connection.Execute("CREATE TABLE Measurement (ID INTEGER PRIMARY KEY, uuid TEXT)");
                for (var i = 0; i < 12; i++)
                {
                    connection.Execute("INSERT INTO Migration (migration_name, applied_at) VALUES ('old', 'then')");
                }
            }

            // The constructor applies the pending migrations to the given connection string.
            new DataService(LoggerService.Instance, AppSettings.Instance, connectionString);

            using (var connection = new SqliteConnection(connectionString))
            {
                // Only one migration is added. None of the 12 rows carries a real name, so the
                // pending ones are found by how many rows exist.
                Assert.Equal(13, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Migration"));
                Assert.Equal("AddScansToMeasurement", connection.ExecuteScalar<string>("SELECT migration_name FROM Migration WHERE id = 13"));
                Assert.Contains("scans", connection.Query<string>("SELECT name FROM pragma_table_info('Measurement')"));
                // The MeasurementSession table is absent, showing that earlier migrations are not
                // run again.
                Assert.Equal(0, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE name = 'MeasurementSession'"));
            }
        }

        [Fact]
        public void StoredSettingsFilesBecomeMeasurementSettingsAndAMissingFileGivesNull()
        {
            var data = TestEnvironment.NewDataService();
            const string calibration = "cal-settings";
            DataService.SaveDeviceSettings(2002, JsonConvert.SerializeObject(new DeviceSettings
            {
                serial_number = 2002,
                wavelength_axis_vector = new Wavelength_Axis_Vector(),
                calibration_vectors = new[] { new Calibration_Vectors { calibration = calibration, version = "7" } }
            }));
            DataService.SaveCalibrationSettings(calibration, JsonConvert.SerializeObject(new CalibrationSettings { calibration = new Cloud.CloudModels.Calibration() }));
            DataService.SaveDeviceConfiguration(new DeviceConfiguration { number_of_scans_sample = 5 }, 2002);
            // Combined corrections are not yet stored, so the assembled settings are null.
            Assert.Null(data.GetDeviceSettings(2002, calibration, AppSettings.Instance));

            DataService.SaveCombinedDeviceCorrections(2002, new List<CombinedCorrectionsResult>
            {
                new CombinedCorrectionsResult { calibration = calibration, device = 2002, protein_percentage = new Correction { slope = 1.1, offset = 0.2 } }
            });
            // The moisture base comes from AppSettings and is included in the result.
            AppSettings.Instance.SetMoistureBase(calibration, new MoistureBase { Protein = 0.14 }).Wait();

            var settings = data.GetDeviceSettings(2002, calibration, AppSettings.Instance);

            Assert.Equal("7", settings.calibrationVectors.version);
            Assert.Equal(5, settings.deviceConfiguration.number_of_scans_sample);
            Assert.Equal(1.1, settings.corrections.protein_percentage.slope);
            Assert.Equal(0.14, settings.moistureBase.Protein);
            Assert.NotNull(settings.calibrationSettings.calibration);
        }

        [Fact]
        public void WetGlutenIsComputedFromErrorFreeSamplesOfGlutenCalibrationsOnly()
        {
            var settings = AppSettings.Instance;
            settings.ShowAdditionalResults = true;
            var measurements = new List<Measurement>
            {
                new Measurement { ProteinPercentage = 12, MoisturePercentage = 14, IsOutlier = 0 },
                new Measurement { ProteinPercentage = 20, MoisturePercentage = 14, IsOutlier = 1 },
                new Measurement { ProteinPercentage = 20, MoisturePercentage = 14, IsOutlier = 0, Errors = "0" }
            };

            // The outlier and the sample with an Errors string are left out, so only the 12 %
            // protein sample counts.
            var gluten = Assert.Single(AdditionalResult.CreateAdditionalResults(settings, ApplicationConstants.GLUTEN_IBA_UUIDS[0], measurements, null, null));
            // 12 / 86 = 13.95 % dry protein; 2.32 * 13.95 - 3.33 = 29.04, to the nearest half: 29.0
            Assert.Equal(29.0, gluten.Mean);
            // A moisture base of 0.12 and a gluten ISO offset of 1 shift the result.
            var withBase = AdditionalResult.CreateAdditionalResults(settings, ApplicationConstants.GLUTEN_IBA_UUIDS[0], measurements, new DeviceCorrection { GlutenIsoOffset = 1 }, 0.12);
            // 12 / 88 = 13.64 %; 2.32 * 13.64 - 3.33 + 1 = 29.31 gives 29.5
            Assert.Equal(29.5, withBase[0].Mean);
            // A calibration outside GLUTEN_IBA_UUIDS gives no additional results.
            Assert.Empty(AdditionalResult.CreateAdditionalResults(settings, "other", measurements, null, null));

            settings.ShowAdditionalResults = false;
            Assert.Empty(AdditionalResult.CreateAdditionalResults(settings, ApplicationConstants.GLUTEN_IBA_UUIDS[0], measurements, null, null));
            // The flag is restored because the settings instance is shared.
            settings.ShowAdditionalResults = true;
        }

        [Fact]
        public void MeasurementErrorsAreParsedAndKernelTemperatureErrorsTolerated()
        {
            // "0" and "abc" are dropped from the list; 10910 and 40110 are kept.
            var measurement = new Measurement { Errors = "0,10910,abc,40110" };
            Assert.True(measurement.HasErrors());
            Assert.Equal(new List<uint> { 10910, 40110 }, measurement.GetErrorList());
            // 40110 is not of the tolerated kind, so the check fails.
            Assert.False(measurement.HasNoErrorsOrHasOnlyKernelTemperatureErrors());
            Assert.True(new Measurement { Errors = "10910,10930" }.HasNoErrorsOrHasOnlyKernelTemperatureErrors());
            // A measurement with no errors set passes the check and gives an empty list.
            Assert.True(new Measurement().HasNoErrorsOrHasOnlyKernelTemperatureErrors());
            Assert.Empty(new Measurement().GetErrorList());
        }

        [Fact]
        public void MeasurementsWithOnlySkippableErrorsAreNotSavedOutsideDiagnostics()
        {
            // 40110 with 30300 skips the save; adding 60120 does not, an empty list skips, and
            // with the second argument true the first pair is saved.
            Assert.True(Constants.SkipMeasurementSave(new uint[] { 40110, 30300 }, false));
            Assert.False(Constants.SkipMeasurementSave(new uint[] { 40110, 60120 }, false));
            Assert.True(Constants.SkipMeasurementSave(new uint[0], false));
            Assert.False(Constants.SkipMeasurementSave(new uint[] { 40110, 30300 }, true));
        }
    }
}
