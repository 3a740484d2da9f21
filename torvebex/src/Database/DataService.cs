/*
 * Stores the app's local data: measurement sessions, their measurements, devices, calibrations and
 * device corrections live in a password-keyed SQLite file read and written through Dapper, while
 * calibration settings, device settings, combined corrections and device configuration live as
 * encrypted text files in the app data folder. The constructor opens the database and runs every
 * pending schema migration in list order before any other method can be used. Most data methods
 * open a short-lived connection of their own through the Connection property and close it before
 * returning. The static Save methods write the settings files, and GetDeviceSettings later reads
 * four of them back and merges them into one MeasurementSettings. Localized names from NameMap
 * replace stored calibration names wherever calibrations are read for display.
 */
using torvebex.Cloud.CloudModels;
using torvebex.Models;
using Dapper;
using Newtonsoft.Json;
using System.Data;
using System.Security.Cryptography;
using System.IO;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing.Diagrams;
using System.Text;
using Microsoft.Data.Sqlite;
using torvebex.Properties;
using System.Reflection.Emit;
using DocumentFormat.OpenXml.Office2019.Word.Cid;
using System.Collections.Immutable;
using System.Globalization;
using static NLog.Targets.ConsoleOutputColor;
using Calibration = torvebex.Models.Calibration;

namespace torvebex.Database
{
    /// <summary>
    /// Holds no open connection between calls; its only state is the connection string, the logger
    /// and the app settings object. Because each method opens and disposes its own connection, one
    /// method can call another while its own connection is still open, as GetMeasurementSession and
    /// GetMeasurementSessions do when they call GetAllCalibrations.
    /// </summary>
    public class DataService : IDataService
    {
        // Service of the connection
        private readonly string _connectionString;

        // Service of the database path
        readonly string dbPath = ApplicationConstants.GetFilePathInAppData("database.db");

        // Password for the database encryption
        private const string _file_encrypt_password = "<file-encryption-password>";

        // Service of the logger interface
        private readonly ILoggerService _logger;

        // App settings
        private AppSettings _appSettings;

        /// <summary>
        /// Columns selected when reading measurements
        /// </summary>
        private const string MeasurementSelectSql = @"
                SELECT
                    ID,
                    uuid,
                    measurement_session_id,
                    measurement_session,
                    dark_measurement,
                    reference_measurement,
                    measured_at,
                    spectrum,
                    spectrum_type,
                    operating_voltage,
                    mainboard_temperature,
                    lamp_voltage,
                    ntc_temperature,
                    number_of_valid_scans,
                    protein_mg,
                    moisture_mg,
                    carbohydrate_mg,
                    oil_mg,
                    protein_percentage,
                    moisture_percentage,
                    carbohydrate_percentage,
                    oil_percentage,
                    errors,
                    is_outlier,
                    scans AS ScansJson
                FROM Measurement";

        /// <summary>
        /// Creates the data service and initializes the database
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="appSettings"></param>
        /// <param name="connectionString"></param>
        public DataService(ILoggerService logger, AppSettings appSettings, string connectionString = null)
        {
            // The app settings object is kept only so that the AddDeviceCalibrations migration can
            // reset LastSyncTime on it. The Dapper flag set below is static and process-wide: from
            // then on, a snake_case column such as started_at fills a property named StartedAt in
            // every Dapper query this process runs.
            _appSettings = appSettings;

            // For Database insert
            DefaultTypeMap.MatchNamesWithUnderscores = true;

            _logger = logger;
            // When no connection string is passed in, the database file in the app data folder is
            // used. The Password keyword makes Microsoft.Data.Sqlite key the file when the
            // connection opens, so the same constant must be used on every later open. The same
            // constant is also the password for the encrypted settings files written below.
            _connectionString = connectionString ?? $"Data Source={dbPath};Password={_file_encrypt_password};";

            // Migrations run inside the constructor, so a database that cannot be opened or
            // migrated throws out of the constructor and no DataService instance is created. The
            // path argument is used only in the debug log message; the connection string decides
            // which file is actually opened.
            InitializeDatabase(dbPath);
        }

        /// <summary>
        /// Opens one connection just to create or open the file and bring its schema up to date,
        /// then disposes it; every later query opens its own connection.
        /// </summary>
        private void InitializeDatabase(string databasePath)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                try
                {
                    // With the default open mode, Microsoft.Data.Sqlite creates the file if it
                    // does not exist yet, so a first start and a later start both take this same
                    // path.
                    connection.Open();
                    _logger.LogDebug("Encrypted database created at " + databasePath);

                    ApplyMigrations(connection);
                }
                catch (Exception)
                {
                    // The log line carries no exception detail. The rethrow keeps the original
                    // exception and stack trace for whoever created the service.
                    _logger.LogError("Error creating encrypted database");
                    throw;
                }
            }
        }

        /// <summary>
        /// Apply pending migrations
        /// </summary>
        /// <param name="connection"></param>
        public void ApplyMigrations(SqliteConnection connection)
        {

            // Create the Migrations table if it doesn't exist
            connection.Execute(@"
            CREATE TABLE IF NOT EXISTS 'Migration' (
                'id' INTEGER PRIMARY KEY AUTOINCREMENT,
                'migration_name' TEXT NOT NULL,
                'applied_at' TEXT NOT NULL
            );
            ");

            // The position of each entry is its migration number, because ApplyMigrations skips as
            // many entries as have already been recorded. New migrations must therefore be
            // appended at the end; inserting, removing or reordering entries would make an
            // existing database skip or repeat the wrong steps.
            var migrations = new List<Action<SqliteConnection>>
            {
                ApplyInitialMigrations,
                AddGrainNetworkUuidsToMeasurementSession,
                AddHectolitreWeightToMeasurementSession,
                AddDeviceCalibrations,
                AddTemperatureToMeasurementSession,
                AddHideOilBooleanToCalibration,
                AddCalibrationTypeToCalibration,
                AddCompoundUserOffsetValuesToMeasurementSession,
                AddCompoundHistogramListsToMeasurementSession,
                AddSpeciesToCalibration,
                AddCompoundUserSlopeValuesToMeasurementSession,
                AddCollectScansToDevice,
                AddScansToMeasurement
            };

            // Uses the highest recorded id as the count of migrations already applied, which holds
            // only while ids run 1, 2, 3 without gaps. Example: with the 13 entries above and ids
            // 1 to 10 recorded, 10 entries are skipped and the last 3 run. On a new file, MAX over
            // an empty table returns NULL, which becomes 0, so all 13 run.
            var appliedMigrations = connection.QuerySingleOrDefault<int?>(@"SELECT MAX(id) FROM Migration") ?? 0;

            var migrationsToApply = migrations.Skip(appliedMigrations);

            foreach (var migration in migrationsToApply)
            {
                migration(connection);
                // The stored name comes from the delegate's method, for example
                // AddScansToMeasurement. Names are written for reference only; skipping works by
                // count alone. The UTC time is stored as text in the TEXT column.
                connection.Execute("INSERT INTO Migration (migration_name, applied_at) VALUES (@Name, @Time)",
                    new { Name = migration.Method.Name, Time = DateTime.UtcNow });
            }
        }

        /// <summary>
        /// Adds four nullable TEXT columns for the protein, moisture, carbohydrate and oil
        /// histogram lists, which UpdateMeasurementSession writes. Each column is checked and added
        /// on its own, so a run that stopped halfway is completed on the next start.
        /// </summary>
        public void AddCompoundHistogramListsToMeasurementSession(SqliteConnection conn)
        {
            _logger.LogDebug("Adding compound histogram lists to MeasurementSession table");

            try
            {
                using (var command = conn.CreateCommand())
                {
                    // A separate command reads the table description, and the outer command is
                    // reused for each ALTER statement.
                    var checkColumnCommand = conn.CreateCommand();
                    checkColumnCommand.CommandText = "PRAGMA table_info(MeasurementSession)";

                    using (var reader = checkColumnCommand.ExecuteReader())
                    {
                        var existingColumns = new HashSet<string>();

                        while (reader.Read())
                        {
                            existingColumns.Add(reader.GetString(1));
                        }

                        if (!existingColumns.Contains("protein_histogram_list"))
                        {
                            command.CommandText = "ALTER TABLE MeasurementSession ADD COLUMN protein_histogram_list TEXT";
                            command.ExecuteNonQuery();
                        }

                        if (!existingColumns.Contains("moisture_histogram_list"))
                        {
                            command.CommandText = "ALTER TABLE MeasurementSession ADD COLUMN moisture_histogram_list TEXT";
                            command.ExecuteNonQuery();
                        }

                        if (!existingColumns.Contains("carbohydrate_histogram_list"))
                        {
                            command.CommandText = "ALTER TABLE MeasurementSession ADD COLUMN carbohydrate_histogram_list TEXT";
                            command.ExecuteNonQuery();
                        }

                        if (!existingColumns.Contains("oil_histogram_list"))
                        {
                            command.CommandText = "ALTER TABLE MeasurementSession ADD COLUMN oil_histogram_list TEXT";
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing stops ApplyMigrations before it writes a Migration row, so this
                // migration runs again on the next start.
                _logger.LogError("Error adding compound histogram lists: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Adds a nullable REAL temperature column to MeasurementSession. UpdateMeasurementSession
        /// writes it; AddMeasurementSession does not include it, so a new row starts with NULL
        /// there.
        /// </summary>
        public void AddTemperatureToMeasurementSession(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddTemperatureToMeasurementSession)}");

            var columns = conn.Query<string>("PRAGMA table_info('MeasurementSession')");

            if (!columns.Any(c => c.Contains("temperature")))
            {
                conn.Execute($" ALTER TABLE 'MeasurementSession' ADD COLUMN 'temperature' REAL; ");
            }
        }

        /// <summary>
        /// Adds the nullable INTEGER hide_oil column. SyncCalibration fills it from the cloud's
        /// hide_oil_results value. Rows stored earlier hold NULL, which ShouldHideOilForCalibration
        /// and GetHideOilCalibrationMap both read as false.
        /// </summary>
        public void AddHideOilBooleanToCalibration(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddTemperatureToMeasurementSession)}");

            var columns = conn.Query<string>("PRAGMA table_info('Calibration')");

            if (!columns.Any(c => c.Contains("hide_oil")))
            {
                conn.Execute($" ALTER TABLE 'Calibration' ADD COLUMN 'hide_oil' INTEGER; ");
            }
        }

        /// <summary>
        /// Adds the calibration_type text column, which SyncCalibration fills on both its insert
        /// path and its update path.
        /// </summary>
        public void AddCalibrationTypeToCalibration(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddCalibrationTypeToCalibration)}");

            var columns = conn.Query<string>("PRAGMA table_info('Calibration')");

            if (!columns.Any(c => c.Contains("calibration_type")))
            {
                conn.Execute($" ALTER TABLE 'Calibration' ADD COLUMN 'calibration_type' TEXT; ");
            }
        }

        /// <summary>
        /// Adds the species text column. While a calibration's species is NULL, GetDisplaySpecies
        /// shows "Unknown" for sessions that use it.
        /// </summary>
        public void AddSpeciesToCalibration(SqliteConnection conn)
        {
            _logger.LogDebug("Applying migration: AddCSpeciesToCalibration");

            var columns = conn.Query<string>("PRAGMA table_info('Calibration')");

            if (!columns.Any(c => c.Contains("species")))
            {
                conn.Execute($" ALTER TABLE 'Calibration' ADD COLUMN 'species' TEXT; ");
            }
        }

        /// <summary>
        /// Adds the Device column that stores a device's calibration uuids as one comma-joined
        /// string, written by InsertDeviceIfNotExists and split again by GetCalibrationsForDevice.
        /// </summary>
        public void AddDeviceCalibrations(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddDeviceCalibrations)}");

            var columns = conn.Query<string>("PRAGMA table_info('Device')");

            if (!columns.Any(c => c.Contains("calibrations")))
            {
                conn.Execute($" ALTER TABLE 'Device' ADD COLUMN 'calibrations' TEXT; ");

                // Runs only on the start that adds the column. The value becomes the round-trip
                // text of DateTime.MinValue, "0001-01-01T00:00:00.0000000". Only the in-memory
                // AppSettings object is changed here.
                _appSettings.LastSyncTime = DateTime.MinValue.ToString("o");
            }
        }

        /// <summary>
        /// A file created by ApplyInitialMigrations already has collect_scans in its Device table,
        /// so on such a file this migration finds the column and adds nothing. Older files gain it
        /// as a nullable INTEGER, which UpdateDeviceCollectScans later sets.
        /// </summary>
        public void AddCollectScansToDevice(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddCollectScansToDevice)}");

            using (var command = conn.CreateCommand())
            {
                var checkColumnCommand = conn.CreateCommand();
                checkColumnCommand.CommandText = "PRAGMA table_info('Device')";

                using (var reader = checkColumnCommand.ExecuteReader())
                {
                    var existingColumns = new HashSet<string>();

                    while (reader.Read())
                    {
                        existingColumns.Add(reader.GetString(1));
                    }

                    if (!existingColumns.Contains("collect_scans"))
                    {
                        command.CommandText = "ALTER TABLE Device ADD COLUMN collect_scans INTEGER";
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// As with collect_scans, the initial Measurement table already has scans, so only older
        /// files gain it. The column holds the JSON of a double[][] written by AddMeasurement and
        /// parsed back by HydrateScans.
        /// </summary>
        public void AddScansToMeasurement(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddScansToMeasurement)}");

            using (var command = conn.CreateCommand())
            {
                var checkColumnCommand = conn.CreateCommand();
                checkColumnCommand.CommandText = "PRAGMA table_info('Measurement')";

                using (var reader = checkColumnCommand.ExecuteReader())
                {
                    var existingColumns = new HashSet<string>();

                    while (reader.Read())
                    {
                        existingColumns.Add(reader.GetString(1));
                    }

                    if (!existingColumns.Contains("scans"))
                    {
                        command.CommandText = "ALTER TABLE Measurement ADD COLUMN scans TEXT";
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the grain network correction id as an INTEGER and the grain network device
        /// correction as TEXT; AddMeasurementSession fills both.
        /// </summary>
        public void AddGrainNetworkUuidsToMeasurementSession(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddGrainNetworkUuidsToMeasurementSession)}");

            var columns = conn.Query<string>("PRAGMA table_info('MeasurementSession')").ToArray();

            if (!columns.Any(c => c.Contains("grain_network_correction_id")))
            {
                // grain network correction id
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'grain_network_correction_id' INTEGER;
                ");
            }
            if (!columns.Any(c => c.Contains("grain_network_device_correction")))
            {
                // grain network device correction
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'grain_network_device_correction' text;
                ");
            }
        }

        /// <summary>
        /// Adds the hectolitre REAL column that AddMeasurementSession, UpdateMeasurementSession and
        /// UpdateSessionDetails bind from Hectolitre.
        /// </summary>
        public void AddHectolitreWeightToMeasurementSession(SqliteConnection conn)
        {
            _logger.LogDebug("Applying migration: AddHectolitreToMeasurementSession");

            var columns = conn.Query<string>("PRAGMA table_info('MeasurementSession')");

            if (!columns.Any(c => c.Contains("hectolitre_weight")))
            {
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'hectolitre' REAL;
                ");
            }
        }

        /// <summary>
        /// The three offset columns are added together under one check. There is no carbohydrate
        /// offset column; AddMeasurementSession binds only the protein, moisture and oil user
        /// offsets.
        /// </summary>
        public void AddCompoundUserOffsetValuesToMeasurementSession(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddCompoundUserOffsetValuesToMeasurementSession)}s");

            var columns = conn.Query<string>("PRAGMA table_info('MeasurementSession')");

            if (!columns.Any(c => c.Contains("user_protein_percentage_offset")))
            {
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'user_protein_percentage_offset' REAL;
                ");
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'user_moisture_percentage_offset' REAL;
                ");
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'user_oil_percentage_offset' REAL;
                ");
            }
        }

        /// <summary>
        /// Like the offsets, the three slope columns are added together and no carbohydrate slope
        /// exists; AddMeasurementSession binds all three.
        /// </summary>
        public void AddCompoundUserSlopeValuesToMeasurementSession(SqliteConnection conn)
        {
            _logger.LogDebug($"Applying migration: {nameof(AddCompoundUserSlopeValuesToMeasurementSession)}");

            var columns = conn.Query<string>("PRAGMA table_info('MeasurementSession')");

            if (!columns.Any(c => c.Contains("user_protein_percentage_slope")))
            {
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'user_protein_percentage_slope' REAL;
                ");
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'user_moisture_percentage_slope' REAL;
                ");
                conn.Execute($@"
                ALTER TABLE 'MeasurementSession'
                ADD COLUMN 'user_oil_percentage_slope' REAL;
                ");
            }
        }

        /// <summary>
        /// Create the initial database schema
        /// </summary>
        ///
        public void ApplyInitialMigrations(SqliteConnection conn)
        {
            // Each CREATE uses IF NOT EXISTS, so running this against a file that already has the
            // tables leaves them and their data as they are. The Calibration table has no key or
            // unique constraint; SyncCalibration keeps one row per uuid by checking before it
            // inserts.
            _logger.LogDebug("Applying initial migrations");

            // Create the required tables
            conn.Execute(@"
                        CREATE TABLE IF NOT EXISTS 'Calibration' (
                                'name' TEXT NOT NULL, 
                                'uuid' TEXT NOT NULL
                            );
                        " );

            // Device already includes collect_scans here, which is why AddCollectScansToDevice
            // finds it on files created by this method.
            conn.Execute(@"
                        CREATE TABLE IF NOT EXISTS 'Device' ( 
                                'serial_number' INTEGER NOT NULL, 
                                'device_model' TEXT NOT NULL,
                                'collect_scans' INTEGER
                            );
                        ");

            // Most offset and slope columns are NOT NULL, so every insert must supply them.
            // SaveDeviceCorrections does this by filling in 0 or 1 when the cloud sends no value.
            // is_in_cloud separates rows that exist only locally (0) from rows already in the
            // cloud (1).
            conn.Execute(@"
                        CREATE TABLE IF NOT EXISTS 'DeviceCorrection' (
                                'uuid' TEXT NOT NULL,
                                'calibration' TEXT NOT NULL,
                                'created_at' TEXT NOT NULL,
                                'protein_percentage_offset' REAL NOT NULL,
                                'moisture_percentage_offset' REAL NOT NULL,
                                'oil_percentage_offset' REAL NOT NULL,
                                'serial_number' INTEGER NOT NULL,
                                'type' TEXT NOT NULL,
                                'is_area_correction_enabled' INTEGER,
                                'protein_mg_offset' REAL NOT NULL,
                                'protein_mg_slope' REAL NOT NULL,
                                'protein_percentage_slope' REAL NOT NULL,
                                'moisture_mg_offset' REAL NOT NULL,
                                'moisture_mg_slope' REAL NOT NULL,
                                'moisture_percentage_slope' REAL NOT NULL,
                                'carbohydrate_mg_offset' REAL NOT NULL,
                                'carbohydrate_mg_slope' REAL NOT NULL,
                                'oil_mg_offset' REAL NOT NULL,
                                'oil_mg_slope' REAL NOT NULL,
                                'oil_percentage_slope' REAL NOT NULL,
                                'is_in_cloud' INTEGER NOT NULL,
                                'gluten_iso_offset' REAL,
                                'gluten_gost_offset' REAL
                            );
                        ");

            // ID is an autoincrementing alias of the rowid, so AddMeasurementSession can return it
            // through last_insert_rowid(). Columns such as temperature, hectolitre and the user
            // offsets are added later by the migrations.
            conn.Execute(@"
                        CREATE TABLE IF NOT EXISTS 'MeasurementSession' (
                                'ID' INTEGER NOT NULL UNIQUE,
                                'started_at' TEXT NOT NULL,
                                'uuid' TEXT NOT NULL,
                                'calibration' TEXT NOT NULL,
                                'name' TEXT,
                                'notes' TEXT,
                                'protein_min' REAL,
                                'protein_max' REAL,
                                'protein_mean' REAL,
                                'protein_std_dev' REAL,
                                'moisture_min' REAL,
                                'moisture_max' REAL,
                                'moisture_mean' REAL,
                                'moisture_std_dev' REAL,
                                'carbohydrate_min' REAL,
                                'carbohydrate_max' REAL,
                                'carbohydrate_mean' REAL,
                                'carbohydrate_std_dev' REAL,
                                'calibration_version', TEXT,
                                'oil_min' REAL,
                                'oil_max' REAL,
                                'oil_mean' REAL,
                                'oil_std_dev' REAL,
                                'number_of_measurements' INTEGER NOT NULL,
                                'is_uploaded' INTEGER NOT NULL,
                                'device' INTEGER,
                                'device_configuration' TEXT NOT NULL,
                                'wavelength_axis_vector' TEXT NOT NULL,
                                'area_correction' TEXT,
                                'device_correction' TEXT,
                                'device_correction2' TEXT,
                                'benchtop_version' TEXT NOT NULL,
                                'integration_rounds' INTEGER NOT NULL,
                                'calibration_vectors' TEXT NOT NULL,
                                'protein_fixed_moisture_percentage' REAL,
                                'moisture_fixed_moisture_percentage' REAL,
                                'carbohydrate_fixed_moisture_percentage' REAL,
                                'oil_fixed_moisture_percentage' REAL,
                                PRIMARY KEY('ID' AUTOINCREMENT)
                            );
                        ");

            // Each measurement links to its session twice: by the integer session ID, which every
            // query filters on, and by the session text in measurement_session. scans is already
            // part of this table, so AddScansToMeasurement adds nothing on files created here.
            conn.Execute(@"
                        CREATE TABLE IF NOT EXISTS 'Measurement' (
                                'ID' INTEGER NOT NULL UNIQUE,
                                'uuid' TEXT NOT NULL,
                                'measurement_session_id' INTEGER NOT NULL,
                                'measurement_session' TEXT NOT NULL,
                                'dark_measurement' TEXT,
                                'reference_measurement' TEXT,
                                'measured_at' TEXT NOT NULL,
                                'spectrum' TEXT NOT NULL,
                                'spectrum_type' TEXT NOT NULL,
                                'operating_voltage' REAL,
                                'mainboard_temperature' REAL,
                                'lamp_voltage' REAL,
                                'ntc_temperature' REAL,
                                'number_of_valid_scans' INTEGER NOT NULL,
                                'protein_mg' REAL,
                                'moisture_mg' REAL,
                                'carbohydrate_mg' REAL,
                                'oil_mg' REAL,
                                'protein_percentage' REAL,
                                'moisture_percentage' REAL,
                                'carbohydrate_percentage' REAL,
                                'oil_percentage' REAL,
                                'errors' TEXT,
                                'is_outlier' INTEGER,
                                'scans' TEXT,
                                FOREIGN KEY('measurement_session_id') REFERENCES 'MeasurementSession'('ID'),
                                PRIMARY KEY('ID' AUTOINCREMENT)
                            );
                        ");

            _logger.LogDebug("Database schema created");
        }

        /// <summary>
        /// Database connection
        /// </summary>
        private IDbConnection Connection => new SqliteConnection(_connectionString);

        /// <summary>
        /// Get a measurement session by ID
        /// </summary>
        /// <param name="sessionId">ID that needs to be found</param>
        /// <returns>the measurementSessions that is requested</returns>
        public Tuple<MeasurementSession, List<Measurement>> GetMeasurementSession(int sessionId)
        {

            // Returns null when no session has the ID. Otherwise it returns the session with only
            // its sample spectra; GetAllMeasurementsForSession returns every spectrum type.
            using (var conn = Connection)
            {
                conn.Open();
                // The lower-case id in the WHERE clause matches the ID column because SQLite
                // compares identifiers without regard to case.
                var sessionList = conn.Query<MeasurementSession>("SELECT * FROM MeasurementSession WHERE id = @id", new { id = sessionId }).AsList();
                if (sessionList.Count > 0)
                {
                    var session = sessionList.First();
                    // The map is built from GetAllCalibrations, so DisplayGrainType shows the
                    // localized name when the uuid is in NameMap. Unlike GetMeasurementSessions,
                    // this method sets neither DisplaySpecies nor HideOil.
                    var calibrationMap = CreateCalibrationMap(GetAllCalibrations());
                    session.DisplayGrainType = GetDisplayGrainType(session.Calibration, calibrationMap);

                    // The shared select aliases scans AS ScansJson so Dapper fills the raw JSON
                    // string; HydrateScans then parses it into Scans.
                    var measurements = conn.Query<Measurement>(MeasurementSelectSql + " WHERE measurement_session_id = @id AND spectrum_type = 'sample'", new { id = session.ID }).AsList();
                    HydrateScans(measurements);

                    return new Tuple<MeasurementSession, List<Measurement>>(session, measurements);
                }
                return null;
            }
        }

        /// <summary>
        /// Gets all the measurements for the input session ID
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public List<Measurement> GetAllMeasurementsForSession(int sessionId)
        {
            // Applies no spectrum type filter and does not check that the session exists; an
            // unknown ID simply gives an empty list.
            using (var conn = Connection)
            {
                conn.Open();
                var measurements = conn.Query<Measurement>(MeasurementSelectSql + " WHERE measurement_session_id = @id ", new { id = sessionId }).AsList();
                HydrateScans(measurements);
                return measurements;
            }
        }

        /// <summary>
        /// Counts the measurements that belong to the given sessions
        /// </summary>
        /// <param name="sessions">The sessions whose measurements are counted</param>.
        /// <returns>Returns the number of measurements</returns>
        public int GetMeasurementCountForSessions(List<MeasurementSession> sessions)
        {
            using (var conn = Connection)
            {
                conn.Open();
                // A null list makes Select throw before any query runs.
                var sessionIds = sessions.Select(s => s.ID).ToList(); // Extract session IDs

                var query = "SELECT COUNT(*) FROM Measurement WHERE measurement_session_id IN @Ids";

                // Dapper expands the list into one parameter per ID. Example: sessions 4 and 7
                // with 10 and 5 rows give 15, counting every spectrum type. An empty list matches
                // no row and gives 0.
                return conn.ExecuteScalar<int>(query, new { Ids = sessionIds });
            }
        }

        /// <summary>
        /// Returns how many rows were flipped to is_in_cloud = 1. Example: three corrections, one
        /// of whose uuids is not stored, give 2. Once flipped, rows no longer appear in
        /// GetOfflineDeviceCorrections.
        /// </summary>
        public int MarkDeviceCorrectionsUploaded(List<DeviceCorrection> corrections)
        {
            var uuidList = corrections.Select(x => x.Uuid).ToList(); // Extract the mapped fields into a list
            const string sql = @"UPDATE DeviceCorrection SET is_in_cloud = 1 WHERE UUID IN @Uuids";
            using (var conn = Connection)
            {
                conn.Open();
                return conn.Execute(sql, new { Uuids = uuidList });
            }
        }

        public bool RemoveMeasurementSession(MeasurementSession session)
        {
            using (var conn = Connection)
            {
                conn.Open();
                // Measurements go first so that no Measurement row is left pointing at a deleted
                // session ID. The two deletes are not in a transaction: if the second throws, the
                // measurements stay deleted.
                var deletedMeasurements = conn.Execute("DELETE FROM Measurement WHERE measurement_session_id = @id", new { id = session.ID });
                var deletedSession = conn.Execute("DELETE FROM MeasurementSession WHERE id = @id", new { id = session.ID });
                // True when either delete removed a row. Example: a session with no measurements
                // gives 0 + 1, which is true; an unknown ID gives 0 + 0, which is false.
                return deletedMeasurements + deletedSession > 0;
            }
        }

        /// <summary>
        /// SQL query to update a session in database
        /// </summary>
        /// <param name="session">the session that needs to be updated with updated data</param>
        /// <returns>returns whether the update was succesfull</returns>
        public bool UpdateMeasurementSession(MeasurementSession session)
        {

            using (var conn = Connection)
            {
                conn.Open();
                // Writes the listed columns from the session's properties by name, matching on
                // session.ID. Columns left out of the list, such as calibration_version,
                // calibration_vectors, the fixed moisture percentages, the grain network fields
                // and the user offsets and slopes, keep their stored values. Returns false when no
                // row has that ID.
                return conn.Execute(@"
                    UPDATE MeasurementSession
                    SET 
                        uuid = @Uuid,
                        calibration = @Calibration,
                        started_at = @StartedAt,
                        name = @Name,
                        hectolitre = @Hectolitre,
                        notes = @Notes,
                        is_uploaded = @IsUploaded,
                        number_of_measurements = @NumberOfMeasurements,
                        protein_min = @ProteinMin,
                        protein_max = @ProteinMax,
                        protein_mean = @ProteinMean,
                        protein_std_dev = @ProteinStdDev,
                        moisture_min = @MoistureMin,
                        moisture_max = @MoistureMax,
                        moisture_mean = @MoistureMean,
                        moisture_std_dev = @MoistureStdDev,
                        carbohydrate_min = @CarbohydrateMin,
                        carbohydrate_max = @CarbohydrateMax,
                        carbohydrate_mean = @CarbohydrateMean,
                        carbohydrate_std_dev = @CarbohydrateStdDev,
                        oil_min = @OilMin,
                        oil_max = @OilMax,
                        oil_mean = @OilMean,
                        oil_std_dev = @OilStdDev,
                        device = @Device,
                        device_configuration = @DeviceConfiguration,
                        wavelength_axis_vector = @WavelengthAxisVector,
                        area_correction = @AreaCorrection,
                        device_correction = @DeviceCorrection,
                        device_correction2 = @DeviceCorrection2,
                        benchtop_version = @BenchtopVersion,
                        integration_rounds = @IntegrationRounds,
                        temperature = @Temperature,
                        protein_histogram_list = @ProteinHistogramList,
                        moisture_histogram_list = @MoistureHistogramList,
                        carbohydrate_histogram_list = @CarbohydrateHistogramList,
                        oil_histogram_list = @OilHistogramList
                    WHERE ID = @ID", session) > 0;
            }
        }

        /// <summary>
        /// This method will update the session name, notes and hectolitre weight.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="name"></param>
        /// <param name="notes"></param>
        /// <param name="hectoLitre"></param>
        /// <returns></returns>
        public bool UpdateSessionDetails(int sessionId, string name, string notes, double? hectoLitre)
        {
            using (var conn = Connection)
            {
                conn.Open();
                // Changes only these three columns. A null name, notes or hectolitre is written as
                // NULL, which clears any stored value.
                return conn.Execute(@"
                    UPDATE MeasurementSession
                    SET 
                        name = @Name,
                        notes = @Notes,
                        hectolitre = @Hectolitre
                    WHERE ID = @ID", new { ID = sessionId, Name = name, Notes = notes, Hectolitre = hectoLitre }) > 0;
            }
        }

        /// <summary>
        /// Returns all the measurement sessions in the database
        /// </summary>
        /// <returns></returns>
        public List<MeasurementSession> GetMeasurementSessions()
        {
            _logger.LogDebug("GetMeasurementSessions");
            using (var conn = Connection)
            {
                conn.Open();
                // Sorts on the stored started_at text, newest first when the stored strings sort
                // in time order.
                var sessions = conn.Query<MeasurementSession>("SELECT * FROM MeasurementSession ORDER BY started_at DESC").AsList();
                // Both maps are built once for the whole list rather than once per session. Each
                // one reads the Calibration table on its own connection.
                var calibrationMap = CreateCalibrationMap(GetAllCalibrations());
                var hideOilCalibrationMap = GetHideOilCalibrationMap();
                foreach (var session in sessions)
                {
                    session.DisplayGrainType = GetDisplayGrainType(session.Calibration, calibrationMap);
                    session.DisplaySpecies = GetDisplaySpecies(session.Calibration, calibrationMap);
                    // HideOil is true only when the session's calibration is stored and its
                    // hide_oil is true. An unknown calibration or a NULL hide_oil gives false.
                    session.HideOil = hideOilCalibrationMap.TryGetValue(session.Calibration, out bool hideOil) && hideOil;
                }
                return sessions;
            }
        }

        /// <summary>
        /// Takes the cloudCalibration and inserts it or updats it in database, if present based on the uuid
        /// </summary>
        /// <param name="calibration"></param>
        /// <returns></returns>
        public int SyncCalibration(CloudCalibration calibration)
        {
            _logger.LogDebug($"Syncing calibration {calibration.uuid} to database");
            using (var conn = Connection)
            {
                const string sql = "SELECT * FROM Calibration WHERE uuid = @Uuid";
                conn.Open();
                // QuerySingleOrDefault throws if two rows share the uuid, so this insert-or-update
                // relies on the table holding at most one row per uuid.
                if (conn.QuerySingleOrDefault<Calibration>(sql, new { Uuid = calibration.uuid }) == null)
                {
                    _logger.LogDebug($"Inserting new calibration");
                    const string insertSql = "INSERT INTO Calibration (uuid, name, calibration_type, hide_oil, species) VALUES (@Uuid, @Name, @CalibrationType, @HideOil, @Species); SELECT last_insert_rowid();";
                    // The insert path stores the cloud's name_tr as given, without the NameMap
                    // override. It returns last_insert_rowid(), the new row's rowid, because
                    // Calibration has no key column of its own.
                    return conn.ExecuteScalar<int>(insertSql, new { Uuid = calibration.uuid, Name = calibration.name_tr, CalibrationType = calibration.calibration_type, HideOil = calibration.hide_oil_results, Species = calibration.species });
                }
                else
                {
                    _logger.LogDebug($"Updating existing calibration");
                    string updateSql = "UPDATE Calibration SET name = @Name, calibration_type = @CalibrationType, hide_oil = @HideOil, species = @Species WHERE uuid = @Uuid";
                    // On updates, a localized name replaces name_tr on the caller's
                    // CloudCalibration object as well, so the caller sees the new name after the
                    // call.
                    if (NameMap.TryGetValue(calibration.uuid, out string? localized))
                    {
                        calibration.name_tr = localized;
                    }
                    // This path returns the number of rows changed, normally 1, whereas the insert
                    // path returns a rowid. The two return values therefore mean different things.
                    return conn.Execute(updateSql, new { Uuid = calibration.uuid, Name = calibration.name_tr, CalibrationType = calibration.calibration_type, HideOil = calibration.hide_oil_results, Species = calibration.species });
                }
            }
        }

        /// <summary>
        /// Returns false for an unknown uuid and for a stored NULL hide_oil. Like SyncCalibration,
        /// it throws if the uuid appears in more than one row.
        /// </summary>
        public bool ShouldHideOilForCalibration(string uuid)
        {
            using (var conn = Connection)
            {
                const string sql = "SELECT * FROM Calibration WHERE uuid = @Uuid";
                conn.Open();
                var calibration = conn.QuerySingleOrDefault<Calibration>(sql, new { Uuid = uuid });
                if (calibration == null) return false;
                return calibration.HideOil ?? false;
            }
        }

        // Maps each calibration uuid to its hide oil setting
        public Dictionary<string, bool> GetHideOilCalibrationMap()
        {
            // Reads every calibration and keys the result by uuid. If a uuid appears twice, the
            // later row's value wins. A NULL hide_oil maps to false.
            using (var conn = Connection)
            {
                const string sql = "SELECT * FROM Calibration";
                conn.Open();
                var calibrations = conn.Query<Calibration>(sql).ToList();
                var map = new Dictionary<string, bool>();
                foreach (var cal in calibrations)
                {
                    map[cal.Uuid] = cal.HideOil ?? false;
                }
                return map;
            }
        }

        /// <summary>
        /// Takes the given Cloud device and if the device does not exist in the database, inserts it in.
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public int InsertDeviceIfNotExists(DeviceResponse device)
        {
            // Inserts the device only when its serial number is not stored yet. An existing device
            // keeps its stored model and calibration list even if the cloud now reports different
            // ones.
            _logger.LogDebug($"Inserting device {device.SerialNumber} to database");
            using (var conn = Connection)
            {
                const string sql = "SELECT * FROM Device WHERE serial_number = @SerialNumber";
                conn.Open();
                if (conn.QuerySingleOrDefault<Device>(sql, new { SerialNumber = device.SerialNumber }) == null)
                {
                    // Stores the calibration uuids as one comma-joined string. For example, uuids
                    // a and b become "a,b", which GetCalibrationsForDevice splits on commas again.
                    string calibrationsString = string.Join(",", device.Calibrations);
                    const string insertSql = "INSERT INTO Device (serial_number, device_model, calibrations) VALUES (@SerialNumber, @DeviceModel, @Calibrations); SELECT last_insert_rowid();";
                    return conn.ExecuteScalar<int>(insertSql, new { SerialNumber = device.SerialNumber, DeviceModel = device.DeviceModel, Calibrations = calibrationsString});
                }
                else
                {
                    _logger.LogDebug($"Device {device.SerialNumber} already exists in database");
                    // 0 means the device was already present, while a new insert returns its
                    // rowid.
                    return 0;
                }
            }
        }

        /// <summary>
        /// Checks whether a device already exists in the database
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool DeviceExists(int serialNumber)
        {
            using (var conn = Connection)
            {
                const string sql = "SELECT COUNT(*) FROM Device WHERE serial_number = @SerialNumber";
                conn.Open();
                // Counts matching rows instead of loading them, so duplicate serial numbers still
                // give true.
                return conn.ExecuteScalar<int>(sql, new { SerialNumber = serialNumber }) > 0;
            }
        }

        /// <summary>
        /// Returns a list with all the devices that are connected to the account
        /// </summary>
        /// <returns></returns>
        public List<Device> GetDevices()
        {
            using (var conn = Connection)
            {
                const string sql = "SELECT * FROM Device";
                conn.Open();
                // Returns devices as stored, with Calibrations still in comma-joined string form.
                return conn.Query<Device>(sql).ToList();
            }
        }

        /// <summary>
        /// Updates the collect_scans flag for a specific device
        /// </summary>
        /// <param name="serialNumber">Serial number of the device to update</param>
        /// <param name="collectScans">New value for the collect_scans flag</param>
        public void UpdateDeviceCollectScans(int serialNumber, bool? collectScans)
        {
            using (var conn = Connection)
            {
                conn.Open();
                const string sql = "UPDATE Device SET collect_scans = @CollectScans WHERE serial_number = @SerialNumber";
                // A null value stores NULL. An unknown serial number changes no row and raises no
                // error.
                conn.Execute(sql, new { CollectScans = collectScans, SerialNumber = serialNumber });
            }
        }

        /// <summary>
        /// Retrieves a list of all calibrations
        /// </summary>
        /// <returns></returns>
        public List<Calibration> GetAllCalibrations()
        {
            using (var conn = Connection)
            {
                const string sql = "SELECT * FROM Calibration";
                conn.Open();
                var calibrations = conn.Query<Calibration>(sql).ToList();

                foreach (var cal in calibrations)
                {
                    // Calibrations whose uuid is in NameMap get the localized name; all others
                    // keep the name stored by SyncCalibration.
                    if (NameMap.TryGetValue(cal.Uuid, out string? name))
                    {
                        cal.Name = name;
                    }
                }
                return calibrations;
            }
        }

        /// <summary>
        /// retrieves a list of calibrations id's that belong to a specific device
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public List<Calibration> GetCalibrationsForDevice(int? serialNumber)
        {
            
            // A null serial number returns an empty list without touching the database.
            if (serialNumber == null)
            {
                return new List<Calibration>(); // Return an empty list if serialNumber is null
            }

            using (IDbConnection conn = Connection)
            {
                conn.Open();
                const string sql = "SELECT * FROM Device WHERE serial_number = @SerialNumber";

                // Retrieve the device
                var device = conn.QueryFirstOrDefault<Device>(sql, new { SerialNumber = serialNumber });
                // An unknown device, or a device whose stored calibration list is empty or
                // whitespace, also yields an empty list.
                if (device == null || string.IsNullOrWhiteSpace(device.Calibrations))
                {
                    return new List<Calibration>(); // Return an empty list if no calibrations exist
                }

                // Get the list of calibration UUIDs for the device
                var calibrationUuIDs = device.Calibrations.Split(',').ToList();

                // Retrieve the corresponding calibration from the database
                var calibrations = calibrationUuIDs.Select(uuid =>
                {
                    // Runs one query per uuid on the already open connection. The result follows
                    // the device's stored order, and uuids without a Calibration row are dropped.
                    // Example: "a,b,c" where b is not stored gives [a, c].
                    const string calibrationSql = "SELECT * FROM Calibration WHERE uuid = @Uuid";
                    return conn.QueryFirstOrDefault<Calibration>(calibrationSql, new { Uuid = uuid });
                }).Where(c => c != null).ToList();

                calibrations.ForEach(calibration =>
                {
                    // Applies the same localized name override as GetAllCalibrations, so both
                    // lists show the same names.
                    if (NameMap.TryGetValue(calibration.Uuid, out string? name))
                    {
                        calibration.Name = name;
                    }
                });
                return calibrations;
            }
        }

        /// <summary>
        /// Inserts a new measurement session into the database
        /// </summary>
        /// <param name="measurementSession">Session that needs to be inserted</param>
        /// <returns>ID of the session that was inserted</returns>
        public int AddMeasurementSession(MeasurementSession measurementSession)
        {
            using (var conn = Connection)
            {
                conn.Open();
                string sql = @"
                    INSERT INTO MeasurementSession 
                    (
                        started_at, uuid, calibration, name, notes, is_uploaded, number_of_measurements, calibration_version,
                        protein_min, protein_max, protein_mean, protein_std_dev, 
                        moisture_min, moisture_max, moisture_mean, moisture_std_dev, 
                        carbohydrate_min, carbohydrate_max, carbohydrate_mean, carbohydrate_std_dev,
                        oil_min, oil_max, oil_mean, oil_std_dev, device, device_configuration, wavelength_axis_vector, 
                        area_correction, device_correction, device_correction2, benchtop_version, integration_rounds, calibration_vectors,
                        protein_fixed_moisture_percentage, moisture_fixed_moisture_percentage, carbohydrate_fixed_moisture_percentage, oil_fixed_moisture_percentage,
                        grain_network_correction_id, grain_network_device_correction, hectolitre, 
                        user_protein_percentage_offset, user_moisture_percentage_offset, user_oil_percentage_offset,
                        user_protein_percentage_slope, user_moisture_percentage_slope, user_oil_percentage_slope
                    )
                    VALUES 
                    (
                        @StartedAt, @Uuid, @Calibration, @Name, @Notes, @IsUploaded, @NumberOfMeasurements, @CalibrationVersion,
                        @ProteinMin, @ProteinMax, @ProteinMean, @ProteinStdDev, 
                        @MoistureMin, @MoistureMax, @MoistureMean, @MoistureStdDev, 
                        @CarbohydrateMin, @CarbohydrateMax, @CarbohydrateMean, @CarbohydrateStdDev,
                        @OilMin, @OilMax, @OilMean, @OilStdDev, @Device, @DeviceConfiguration, 
                        @WavelengthAxisVector, @AreaCorrection, @DeviceCorrection, @DeviceCorrection2, 
                        @BenchtopVersion, @IntegrationRounds, @CalibrationVectors, 
                        @ProteinFixedMoisturePercentage, @MoistureFixedMoisturePercentage, @CarbohydrateFixedMoisturePercentage, @OilFixedMoisturePercentage,
                        @GrainNetworkCorrectionId, @GrainNetworkDeviceCorrection, @Hectolitre, 
                        @UserProteinPercentageOffset, @UserMoisturePercentageOffset, @UserOilPercentageOffset,
                        @UserProteinPercentageSlope, @UserMoisturePercentageSlope, @UserOilPercentageSlope
                    ); SELECT last_insert_rowid();";
                // last_insert_rowid() runs in the same command on the same connection, so it
                // returns the ID of this insert, which is the session ID later used as
                // measurement_session_id. temperature and the histogram lists are not in the
                // column list and start as NULL until UpdateMeasurementSession writes them.
                return conn.ExecuteScalar<int>(sql, measurementSession);
            }
        }

        /// <summary>
        /// Adds a measurement to the database
        /// </summary>
        /// <param name="measurement">Measurment that need to be inserted</param>
        public void AddMeasurement(Measurement measurement)
        {
            // Measurement rows are never updated by this class, so every column, scans included,
            // must be correct at insert time.
            const string sql = @"INSERT INTO Measurement (
                            uuid,
                            measured_at,
                            measurement_session_id,
                            measurement_session,
                            dark_measurement,
                            reference_measurement,
                            spectrum,
                            spectrum_type,
                            operating_voltage, mainboard_temperature, lamp_voltage, ntc_temperature, number_of_valid_scans,
                            protein_mg, moisture_mg, carbohydrate_mg, oil_mg,
                            protein_percentage, moisture_percentage, carbohydrate_percentage, oil_percentage,
                            errors, 
                            is_outlier,
                            scans) 
                       VALUES (
                            @Uuid, 
                            @MeasuredAt,
                            @MeasurementSessionID,
                            @MeasurementSession,
                            @DarkMeasurement,
                            @ReferenceMeasurement,
                            @Spectrum,
                            @SpectrumType,
                            @OperatingVoltage,
                            @MainboardTemperature,
                            @LampVoltage,
                            @NtcTemperature,
                            @NumberOfValidScans,
                            @ProteinMg, @MoistureMg, @CarbohydrateMg, @OilMg, 
                            @ProteinPercentage, @MoisturePercentage, @CarbohydratePercentage, @OilPercentage, 
                            @Errors, 
                            @IsOutlier,
                            @ScansJson)";
            using (var conn = Connection)
            {
                conn.Open();
                // An anonymous object is used instead of the measurement itself because the jagged
                // Scans array has to become JSON text for @ScansJson; a null Scans is stored as
                // NULL.
                conn.Execute(sql, new
                {
                    measurement.Uuid,
                    measurement.MeasuredAt,
                    measurement.MeasurementSessionID,
                    measurement.MeasurementSession,
                    measurement.DarkMeasurement,
                    measurement.ReferenceMeasurement,
                    measurement.Spectrum,
                    measurement.SpectrumType,
                    measurement.OperatingVoltage,
                    measurement.MainboardTemperature,
                    measurement.LampVoltage,
                    measurement.NtcTemperature,
                    measurement.NumberOfValidScans,
                    measurement.ProteinMg,
                    measurement.MoistureMg,
                    measurement.CarbohydrateMg,
                    measurement.OilMg,
                    measurement.ProteinPercentage,
                    measurement.MoisturePercentage,
                    measurement.CarbohydratePercentage,
                    measurement.OilPercentage,
                    measurement.Errors,
                    measurement.IsOutlier,
                    ScansJson = measurement.Scans == null ? null : JsonConvert.SerializeObject(measurement.Scans)
                });
            }
        }

        /// <summary>
        /// Fills Scans from the raw ScansJson of each measurement in place. It is the reverse of
        /// the serialization in AddMeasurement, and rows with blank JSON are skipped.
        /// </summary>
        private void HydrateScans(IEnumerable<Measurement> measurements)
        {
            foreach (var measurement in measurements)
            {
                if (!string.IsNullOrWhiteSpace(measurement.ScansJson))
                {
                    try
                    {
                        // Example: the text "[[1.0,2.0],[3.0]]" becomes a double[][] holding two
                        // arrays, of lengths 2 and 1.
                        measurement.Scans = JsonConvert.DeserializeObject<double[][]>(measurement.ScansJson);
                    }
                    catch (JsonException exception)
                    {
                        // A malformed value is logged and that measurement's Scans is left
                        // untouched. The loop then continues, so one bad row does not stop the
                        // others from loading.
                        _logger.LogError($"Failed to parse measurement scans for {measurement.Uuid}: {exception.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// checks if the database is already empty
        /// </summary>
        /// <returns></returns>
        public bool IsMeasurementSessionEmpty()
        {
            using (var conn = Connection)
            {
                conn.Open();
                // Counts only sessions; measurements, devices and calibrations do not affect the
                // result.
                return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM MeasurementSession") == 0;
            }
        }

        /// <summary>
        /// Gets the device correction for the given uuid
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public DeviceCorrection GetDeviceCorrection(string uuid)
        {
            using (var conn = Connection)
            {
                conn.Open();
                const string sql = "SELECT * FROM DeviceCorrection WHERE uuid = @Uuid";
                // Returns null when no row has the uuid, and the first row if several do.
                return conn.QueryFirstOrDefault<DeviceCorrection>(sql, new { Uuid = uuid });
            }
        }

        /// <summary>
        /// Falls back to "Unknown" when the uuid is not in the map or the calibration has no name.
        /// </summary>
        private static string GetDisplayGrainType(string calibrationUuid, Dictionary<string, Calibration> calibrationMap)
        {
            if (calibrationMap.TryGetValue(calibrationUuid, out var calibration))
            {
                // The en-US culture is created with user overrides turned off, so machine settings
                // do not change how titles are cased.
                TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                if (calibration?.Name != null)
                {
                    // ToTitleCase capitalizes the first letter of each lower-case word but leaves
                    // all-capital words unchanged. Example: "spring wheat" becomes "Spring Wheat",
                    // while "DURUM" stays "DURUM".
                    return textInfo.ToTitleCase(calibration.Name);
                }
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns "Unknown" when the calibration is not stored or has no species. Otherwise it
        /// translates the species through ApplicationConstants and title-cases the result the same
        /// way GetDisplayGrainType does.
        /// </summary>
        private static string GetDisplaySpecies(string calibrationUuid, Dictionary<string, Calibration> calibrationMap)
        {
            if (calibrationMap.TryGetValue(calibrationUuid, out var calibration))
            {
                TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;
                if (calibration?.Species == null) return "Unknown";
                string species = ApplicationConstants.GetSpeciesTranslation(calibration.Species);
                return textInfo.ToTitleCase(species);
            }

            return "Unknown";
        }

        /// <summary>
        /// Indexer assignment means a duplicated uuid keeps the last calibration in the list
        /// instead of throwing, as Add would.
        /// </summary>
        private static Dictionary<string, Calibration> CreateCalibrationMap(List<Calibration> calibrations)
        {
            Dictionary<string, Calibration> calibrationMap = new();
            foreach (var calibration in calibrations)
            {
                calibrationMap[calibration.Uuid] = calibration;
            }

            return calibrationMap;
        }

        public List<DeviceCorrection> GetOfflineDeviceCorrections()
        {
            using (var conn = Connection)
            {
                conn.Open();
                // These are the rows created locally and not yet sent.
                // MarkDeviceCorrectionsUploaded flips them to 1, which removes them from this
                // list.
                const string sql = "SELECT * FROM DeviceCorrection WHERE is_in_cloud = 0";
                return conn.Query<DeviceCorrection>(sql).AsList();
            }
        }

        /// <summary>
        /// Stores the device correction that each synced combined correction names (its user offsets and
        /// slopes and both gluten offsets) as a row already in the cloud, replacing an earlier copy.
        /// </summary>
        public void SaveDeviceCorrections(int serialNumber, List<CombinedCorrectionsResult> corrections)
        {
            // Entries without a device_correction uuid are skipped. Missing user offsets become 0
            // and missing slopes become 1, because the NOT NULL columns need a value, and the mg
            // slopes are set to 1 as well. IsInCloud = 1 keeps these rows out of
            // GetOfflineDeviceCorrections. Example: two results, one without a uuid, store one
            // row.
            var rows = corrections.Where(c => c.device_correction != null).Select(c => new DeviceCorrection
            {
                Uuid = c.device_correction, Calibration = c.calibration, SerialNumber = serialNumber, CreatedAt = "",
                Type = DeviceCorrectionType.User.ToString(), IsInCloud = 1,
                ProteinPercentageOffset = c.user_protein_percentage_offset ?? 0, ProteinPercentageSlope = c.user_protein_percentage_slope ?? 1,
                MoisturePercentageOffset = c.user_moisture_percentage_offset ?? 0, MoisturePercentageSlope = c.user_moisture_percentage_slope ?? 1,
                OilPercentageOffset = c.user_oil_percentage_offset ?? 0, OilPercentageSlope = c.user_oil_percentage_slope ?? 1,
                ProteinMgSlope = 1, MoistureMgSlope = 1, CarbohydrateMgSlope = 1, OilMgSlope = 1,
                GlutenIsoOffset = c.gluten_iso_offset, GlutenGostOffset = c.gluten_gost_offset
            }).ToList();
            using (var conn = Connection)
            {
                conn.Open();
                // Deleting by uuid before inserting makes a repeated sync replace the earlier copy
                // instead of adding a duplicate row.
                const string sql = @"DELETE FROM DeviceCorrection WHERE uuid = @Uuid;
                    INSERT INTO DeviceCorrection (uuid, calibration, created_at, protein_percentage_offset, moisture_percentage_offset,
                        oil_percentage_offset, serial_number, type, protein_mg_offset, protein_mg_slope, protein_percentage_slope,
                        moisture_mg_offset, moisture_mg_slope, moisture_percentage_slope, carbohydrate_mg_offset, carbohydrate_mg_slope,
                        oil_mg_offset, oil_mg_slope, oil_percentage_slope, is_in_cloud, gluten_iso_offset, gluten_gost_offset)
                    VALUES (@Uuid, @Calibration, @CreatedAt, @ProteinPercentageOffset, @MoisturePercentageOffset,
                        @OilPercentageOffset, @SerialNumber, @Type, @ProteinMgOffset, @ProteinMgSlope, @ProteinPercentageSlope,
                        @MoistureMgOffset, @MoistureMgSlope, @MoisturePercentageSlope, @CarbohydrateMgOffset, @CarbohydrateMgSlope,
                        @OilMgOffset, @OilMgSlope, @OilPercentageSlope, @IsInCloud, @GlutenIsoOffset, @GlutenGostOffset)";
                // When given a list, Dapper runs the delete-and-insert command once per row. The
                // runs are not in a transaction, and an empty list runs nothing.
                conn.Execute(sql, rows);
            }
        }

        /// <summary>
        /// Clears device table in database
        /// </summary>
        public void ClearDevices()
        {
            // Deletes every device row. Unlike Logout, it lets any database error reach the
            // caller.
            _logger.LogInfo("ClearDevices");
            using (var conn = Connection)
            {
                conn.Open();
                const string sql = "DELETE FROM Device";
                conn.Execute(sql);
            }
        }

        /// <summary>
        /// Clears database tables of the given user.
        /// </summary>
        public void Logout()
        {
            _logger.LogInfo("Logging out");
            using (var conn = Connection)
            {
                conn.Open();
                // Logout deletes only Device rows. Sessions, measurements, calibrations and
                // corrections remain, as do the settings files.
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        const string sql = "DELETE FROM Device";
                        conn.Execute(sql, null, transaction);
                        transaction.Commit();
                    }
                    catch (Exception reason)
                    {
                        // A failed delete is rolled back and logged but not rethrown, so the
                        // caller cannot tell the logout failed.
                        transaction.Rollback();
                        _logger.LogError("An error occurred when logging out: " + reason.Message);
                    }
                }
            }
        }

        /**
         * Save the rest response to a json text file.
         * 
         * This is meant to be run in a separate thread,
         * hence it is a static method without access to
         * any instance methods.
         * 
         */
        public static void SaveCalibrationSettings(string calibrationUuid, string restResponse)
        {
            // The StreamWriter overwrites any earlier file for the same calibration. The file
            // holds the Base64 text produced by Encrypt, which GetCalibrationSettings decrypts.
            using (StreamWriter outputFile = new StreamWriter(GetFileNameForCalibration(calibrationUuid)))
            {
                string encrypted = Encrypt(restResponse, _file_encrypt_password);
                outputFile.Write(encrypted);
            }
        }

        /**
        * Save the rest response to a json text file.
        * 
        * This is meant to be run in a separate thread,
        * hence it is a static method without access to
        * any instance methods.
        * 
        */
        public static void SaveDeviceSettings(int serial_number, string restResponse)
        {
            // Overwrites the device's settings file with the encrypted response text, which
            // GetDeviceSettings reads back.
            using (StreamWriter outputFile = new StreamWriter(GetFileNameForDeviceSerialNumber(serial_number)))
            {
                string encrypted = Encrypt(restResponse, _file_encrypt_password);
                outputFile.Write(encrypted);
            }
        }

        /// <summary>
        /// Save rest response to a json file
        /// </summary>
        /// <param name="restResponse"></param>
        public static void SaveCombinedDeviceCorrections(int serialNumber, List<CombinedCorrectionsResult> restResponse)
        {
            // The list is serialized to JSON first, then encrypted. GetDeviceCorrections reverses
            // both steps to rebuild the list.
            using (StreamWriter outputFile = new StreamWriter(GetFileNameForDeviceCorrection(serialNumber)))
            {
                string encrypted = Encrypt(JsonConvert.SerializeObject(restResponse), _file_encrypt_password);
                outputFile.Write(encrypted);
            }
        }

        /// <summary>
        /// Save rest response to a json file
        /// </summary>
        /// <param name="cloudDeviceConfiguration"></param>
        /// <param name="serialNumber"></param>
        public static void SaveDeviceConfiguration(DeviceConfiguration cloudDeviceConfiguration, int serialNumber)
        {
            // Stores the configuration object as encrypted JSON, which GetDeviceConfiguration
            // deserializes back into a DeviceConfiguration.
            using (StreamWriter outputFile = new StreamWriter(GetFileNameForDeviceConfiguration(serialNumber)))
            {
                string encrypted = Encrypt(JsonConvert.SerializeObject(cloudDeviceConfiguration), _file_encrypt_password);
                outputFile.Write(encrypted);
            }
        }

        /// <summary>
        /// The explicit interface members forward to the static methods, so callers holding
        /// IDataService and static callers run the same code.
        /// </summary>
        void IDataService.SaveCalibrationSettings(string calibrationUuid, string restResponse)
        {
            SaveCalibrationSettings(calibrationUuid, restResponse);
        }

        void IDataService.SaveDeviceSettings(int serialNumber, string restResponse)
        {
            SaveDeviceSettings(serialNumber, restResponse);
        }

        void IDataService.SaveCombinedDeviceCorrections(int serialNumber, List<CombinedCorrectionsResult> restResponse)
        {
            SaveCombinedDeviceCorrections(serialNumber, restResponse);
        }

        void IDataService.SaveDeviceConfiguration(DeviceConfiguration cloudDeviceConfiguration, int serialNumber)
        {
            SaveDeviceConfiguration(cloudDeviceConfiguration, serialNumber);
        }

        /// <summary>
        /// Obtains the measurement settings based on the input device serial number
        /// </summary>
        /// <param name="deviceSerialNumber">The device serial number for which the setting is requested</param>
        /// <param name="calibrationUuid">The uuid for the specific calibration for which the setting is requested</param>
        /// <param name="appSettings">The app settings that provide the moisture base</param>
        /// <returns></returns>
        public MeasurementSettings GetDeviceSettings(int deviceSerialNumber, string calibrationUuid, AppSettings appSettings)
        {
            _logger.LogDebug($"GetDeviceSettings for device {deviceSerialNumber} and calibration {calibrationUuid}");
            // The device settings file is read first, and its wavelength axis is checked before
            // the other three files are read, so a device without settings costs a single file
            // read.
            var deviceSettings = GetDeviceSettings(deviceSerialNumber);
            if (deviceSettings == null)
            {
                _logger.LogError($"Device settings not found for device {deviceSerialNumber}");
                return null;
            }

            // for some reason this was null, but the code then went on to 
            // check things such as min_wlen and save it in the
            // measurement settings model sent off to device when
            // measuring.  so, straight up return unfound/failure if we
            // don't really have the data!
            if (deviceSettings.wavelength_axis_vector == null)
            {
                _logger.LogError($"Cannot find device wavelength axis vector for {deviceSerialNumber}");
                return null;
            }

            // Each reader returns null instead of throwing when its file is missing or cannot be
            // decrypted or parsed, and the checks below turn any null into a null result.
            var c = GetCalibrationSettings(calibrationUuid);
            var corr = GetDeviceCorrections(deviceSerialNumber);
            var cfg = GetDeviceConfiguration(deviceSerialNumber);

            CombinedCorrectionsResult correction = null;
            if (corr is not null)
            {
                // Takes the first combined correction whose calibration matches; any later matches
                // are ignored.
                foreach (var corrR in corr.Where(corr => corr.calibration == calibrationUuid))
                {
                    correction = corrR;
                    break;
                }
            }


            // The calibration vectors come from the device settings themselves, not from a
            // separate file.
            var cv = deviceSettings.calibration_vectors.FirstOrDefault(calibrationVector => calibrationVector.calibration == calibrationUuid);

            // The checks run in a fixed order, correction, calibration settings, configuration and
            // then vectors, so the log names only the first missing piece even when several are
            // missing.
            if (correction == null)
            {
                _logger.LogError($"Corrections not found for device {deviceSerialNumber} and calibration {calibrationUuid}");
                return null;
            }

            if (c == null)
            {
                _logger.LogError($"Calibration settings not found for calibration {calibrationUuid}");
                return null;
            }

            if (cfg == null)
            {
                _logger.LogError($"Device configuration not found for device {deviceSerialNumber}");
                return null;
            }

            if (cv == null)
            {
                _logger.LogError($"Calibration vectors not found for calibration {calibrationUuid}");
                return null;
            }

            // moistureBase comes from the appSettings argument, not from the instance's
            // _appSettings field.
            return new MeasurementSettings()
            {
                deviceSettings = deviceSettings,
                // get the current calibration settings - this defines the probe_*_min_wlen
                // parameters, which are used to restrict the wavelengths that are used
                // for the predictions
                calibrationSettings = c,
                deviceConfiguration = cfg,
                moistureBase = appSettings.GetMoistureBase(calibrationUuid),
                corrections = correction,
                calibrationVectors = cv
            };
        }

        /// <summary>
        /// Reads the stored calibration settings for the given calibration uuid.
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        private CalibrationSettings GetCalibrationSettings(string uuid)
        {
            // Reads the file written by SaveCalibrationSettings, then decrypts and deserializes
            // it. Each failure ends in null.
            string fileName = GetFileNameForCalibration(uuid);
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    string data = reader.ReadToEnd();
                    string decrypted = Decrypt(data, _file_encrypt_password);

                    // Only JsonSerializationException is caught here. Malformed JSON throws other
                    // exception types, which the outer general catch turns into null as well.
                    try
                    {
                        // Deserialize the settings
                        return JsonConvert.DeserializeObject<CalibrationSettings>(decrypted);
                    }
                    catch (JsonSerializationException ex)
                    {
                        _logger.LogError($"JSON Deserialization failed: {ex.Message}");
                        return null;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // A missing calibration file is logged as info, whereas the device file readers
                // log it as an error. A missing folder raises DirectoryNotFoundException, which
                // falls to the general catch.
                _logger.LogInfo("File not found: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                // This catch also covers text that is not valid Base64 and decryption failures
                // from Decrypt.
                _logger.LogError("An error occurred: " + ex.Message);
                return null;
            }
        }


        private DeviceSettings GetDeviceSettings(int deviceSerialNumber)
        {
            // try reading the settings from settings file
            String fileName = GetFileNameForDeviceSerialNumber(deviceSerialNumber);
            // Like the other readers, this returns null for a missing file, unreadable ciphertext
            // or JSON that cannot be deserialized.
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    string data = reader.ReadToEnd();
                    string decrypted = Decrypt(data, _file_encrypt_password);

                    return JsonConvert.DeserializeObject<DeviceSettings>(decrypted);
                }
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogError("File not found: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred: " + ex.Message);
                return null;
            }
        }

        private List<CombinedCorrectionsResult> GetDeviceCorrections(int device)
        {
            // try reading the settings from settings file
            String fileName = GetFileNameForDeviceCorrection(device);
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    string data = reader.ReadToEnd();
                    string decrypted = Decrypt(data, _file_encrypt_password);

                    // Rebuilds the list that SaveCombinedDeviceCorrections serialized;
                    // GetDeviceSettings then searches it by calibration uuid.
                    return JsonConvert.DeserializeObject<List<CombinedCorrectionsResult>>(decrypted);
                }
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogError("File not found: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred: " + ex.Message);
                return null;
            }
        }

        private DeviceConfiguration GetDeviceConfiguration(int device)
        {
            // try reading the settings from settings file
            String fileName = GetFileNameForDeviceConfiguration(device);
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    string data = reader.ReadToEnd();
                    string decrypted = Decrypt(data, _file_encrypt_password);

                    // Returns null for every failure, which GetDeviceSettings reports as a missing
                    // device configuration.
                    return JsonConvert.DeserializeObject<DeviceConfiguration>(decrypted);
                }
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogError("File not found: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred: " + ex.Message);
                return null;
            }
        }

        private static string GetFileNameForDeviceConfiguration(int serialNumber)
        {
            // Example: serial 12345 gives gs_settings_configuration_12345_v1.txt in the app data
            // folder.
            return ApplicationConstants.GetFilePathInAppData($"gs_settings_configuration_{serialNumber}_v1.txt");
        }

        /// <summary>
        /// Gets the device settings file name for the given device
        /// </summary>
        /// <param name="deviceSerialNumber"></param>
        /// <returns></returns>
        private static string GetFileNameForDeviceSerialNumber(int deviceSerialNumber)
        {
            // Shares the gs_settings_{x}_v1.txt pattern with calibration files, so only the
            // argument's text tells a device file from a calibration file. Example: serial 12345
            // gives gs_settings_12345_v1.txt.
            return ApplicationConstants.GetFilePathInAppData($"gs_settings_{deviceSerialNumber}_v1.txt");
        }

        // get the file name for the calibration settings
        private static string GetFileNameForCalibration(string calibration)
        {
            // The calibration uuid is placed into the file name as given.
            return ApplicationConstants.GetFilePathInAppData($"gs_settings_{calibration}_v1.txt");
        }

        /// <summary>
        /// Gets the filename for the device correction file for the given serialnumber.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        private static string GetFileNameForDeviceCorrection(int serialNumber)
        {
            // Example: serial 12345 gives gs_settings_corrections_12345_v1.txt.
            return ApplicationConstants.GetFilePathInAppData($"gs_settings_corrections_{serialNumber}_v1.txt");
        }


        /// <summary>
        /// Encrypt  function; encryption part
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private static string Encrypt(string plainText, string password)
        {
            // Generate a random salt
            byte[] salt = new byte[32];
            // A fresh random salt for every write means the same text encrypts to different output
            // each time. Decrypt recovers the salt from the first 32 bytes.
            RandomNumberGenerator.Fill(salt);

            // PBKDF2 with SHA-256 and 100,000 iterations turns the password and salt into key
            // material. The work is repeated on every save and every read.
            using (var keyDerivation = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256))
            using (var aes = Aes.Create())
            {
                // GetBytes keeps advancing through the derived stream, so the key and the IV are
                // different bytes. With the default 256-bit AES key size, the key takes the first
                // 32 bytes and the IV the next 16.
                aes.Key = keyDerivation.GetBytes(aes.KeySize / 8);
                aes.IV = keyDerivation.GetBytes(aes.BlockSize / 8);

                using (var memoryStream = new MemoryStream())
                {
                    // Prepend salt to the encrypted data
                    memoryStream.Write(salt, 0, salt.Length);

                    // Output layout is salt (32 bytes) followed by AES ciphertext with the default
                    // CBC mode and PKCS7 padding. Example: 10 bytes of UTF-8 text pad to 16, so 48
                    // bytes in total become 64 Base64 characters.
                    using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (var writer = new StreamWriter(cryptoStream))
                    {
                        // Disposing the writer flushes the final padded block. This must happen
                        // before ToArray, or the last block would be missing. MemoryStream.ToArray
                        // still works after CryptoStream has closed it.
                        writer.Write(plainText);
                    }

                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Encrypt  function; decryption part
        /// </summary>
        /// <param name="encryptedText"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private static string Decrypt(string encryptedText, string password)
        {
            // Reverses Encrypt: it reads the 32-byte salt, derives the same key and IV from the
            // password, and decrypts the rest of the stream.
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
            {
                byte[] salt = new byte[32];
                // Leaves the stream positioned just after the salt, where the CryptoStream starts
                // reading ciphertext.
                memoryStream.Read(salt, 0, salt.Length); // Read salt

                using (var keyDerivation = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256))
                using (var aes = Aes.Create())
                {
                    // Key and IV must be taken in the same order and sizes as in Encrypt, or
                    // decryption fails. That failure surfaces as an exception, which the readers
                    // above catch and turn into null.
                    aes.Key = keyDerivation.GetBytes(aes.KeySize / 8);
                    aes.IV = keyDerivation.GetBytes(aes.BlockSize / 8);

                    using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var reader = new StreamReader(cryptoStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }
        #region localized calibration names
        /// <summary>
        /// Maps calibration uuids to localized display names used by SyncCalibration,
        /// GetAllCalibrations and GetCalibrationsForDevice. Several grain names are reached from
        /// two uuids each. The resource strings are read once, when this static field is
        /// initialized, so a later change of UI culture does not change these names.
        /// </summary>
        private static readonly Dictionary<string, string> NameMap = new Dictionary<string, string>
        {
            { "b891d14a-bede-4ea8-9f8c-036f03fb3263", Resources.CalibrationNameBarley },
            { "fa5332da-a331-49f5-b81d-1478dc9a9391", Resources.CalibrationNameDurum },
            { "9c38096e-81b8-49cb-92ca-02590027f331", Resources.CalibrationNameMaize },
            { "085cf463-cd5b-4c4c-be5b-c36c07709669", Resources.CalibrationNameOat },
            { "050445f6-eef7-4e2b-80c2-8a5904574655", Resources.CalibrationNameRapeseed },
            { "f0c9817b-3f3a-4597-acc5-65b0bafa2ecd", Resources.CalibrationNameRye },
            { "39e0d250-c88d-4963-9cd2-26adea91e91a", Resources.CalibrationNameSoybean },
            { "9c9233e3-c01c-4a95-8155-95f876625e4e", Resources.CalibrationNameWheat },
            { "c0decafe-face-4dad-bfab-abbababacafe", Resources.CalibrationNameFavabean },
            { "396242d3-715a-476f-8d94-157ec08f01b5", Resources.CalibrationNameBarley },
            { "db6835a5-7f94-4657-819d-8d16d3588c1e", Resources.CalibrationNameDurum },
            { "7c2bf5de-4ad8-452a-90d7-084771508ae1", Resources.CalibrationNameMaize },
            { "1662e7dc-8c28-4b7c-95bb-5d836df3eb83", Resources.CalibrationNameOat },
            { "584d7681-07e1-4a5c-a1f8-5c34b5690c87", Resources.CalibrationNameRapeseed },
            { "e9b898cd-c2a2-457b-af23-1b793c8f8674", Resources.CalibrationNameRye },
            { "77230dbd-76ee-4908-b07a-1c313ffd223c", Resources.CalibrationNameSoybean },
            { "bad05c30-b195-4662-9f9b-6594bcaafcdf", Resources.CalibrationNameWheat }
        };
        #endregion
    }
}
