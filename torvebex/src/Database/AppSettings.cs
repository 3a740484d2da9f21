/*
 * Settings sit in a dictionary keyed by property name, which Get and Set take from
 * CallerMemberName, so each property's getter names its default and its setter stores the value
 * and rewrites the whole file at once. Only Values and MoistureBases are serialized, because the
 * class opts in member by member. Instance loads the file lazily on first use and falls back to
 * defaults when the file is missing or is not valid JSON. Values read back from JSON arrive as
 * Newtonsoft's types, so Get converts them to each property's type; Initialize supplies the logger
 * that Save reports errors to.
 */
using System.Globalization;
using Newtonsoft.Json;
using Sentry;
using torvebex.Models;

namespace torvebex.Database
{
    /// <summary>
    /// User settings, kept as JSON in the app data folder and saved on every change.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AppSettings : IAppSettings
    {
        public enum TemperatureUnit { Celsius, Fahrenheit }
        public enum HectolitreWeightUnit { KgHl, LbBuUsa, LbBuImperial }

        private const string SettingsFileName = "settings.json";
        private static AppSettings? _instance;
        /// <summary>
        /// Null until Initialize, so Save errors before then are not logged.
        /// </summary>
        private ILoggerService? _logger;
        /// <summary>
        /// Serializes writes from setters on any thread and from SetMoistureBase's Task.Run, so two
        /// saves never write the file at once.
        /// </summary>
        private readonly object _saveLock = new object();

        public static AppSettings Instance => _instance ??= Load();

        public string? UserEmail { get => Get<string?>(null); set => Set(value); }
        /// <summary>
        /// The default comes back when the key is missing or holds null, e.g. UserId before any
        /// login is 0.
        /// </summary>
        public int UserId { get => Get(0); set => Set(value); }
        public DateTime? UserPasswordChangedAt { get => Get<DateTime?>(null); set => Set(value); }
        public string? LastSyncTime { get => Get<string?>(null); set => Set(value); }
        public string Language { get => Get("en"); set => Set(value); }
        public bool ShowAdditionalResults { get => Get(true); set => Set(value); }
        public bool AnimateGraphs { get => Get(true); set => Set(value); }
        public bool ShowSimpleView { get => Get(false); set => Set(value); }
        public bool AutoStop { get => Get(false); set => Set(value); }
        public bool AutoSync { get => Get(true); set => Set(value); }
        public bool DiagnosticsMode { get => Get(false); set => Set(value); }
        public bool BarcodeReaderAutoStart { get => Get(false); set => Set(value); }
        public double BinSize { get => Get(0.2); set => Set(value); }
        public double Resolution { get => Get(0.1); set => Set(value); }
        public int SessionStartDelay { get => Get(0); set => Set(value); }
        public string? CsvFilePath { get => Get<string?>(null); set => Set(value); }
        public string? SelectedCalibration { get => Get<string?>(null); set => Set(value); }
        public TemperatureUnit TemperatureUnitSetting { get => Get(TemperatureUnit.Celsius); set => Set(value); }
        public HectolitreWeightUnit HectolitreWeightUnitSetting { get => Get(HectolitreWeightUnit.KgHl); set => Set(value); }
        public double HectolitreContainerVolumeLiters { get => Get(0.25); set => Set(value); }
        public double? ScaleCupTare { get => Get<double?>(null); set => Set(value); }
        public DateTime? ScaleCupTareTimeUtc { get => Get<DateTime?>(null); set => Set(value); }
        public string SensorIpAddress { get => Get("192.168.4.190"); set => Set(value); }

        /// <summary>
        /// Base address of the cloud (CloudService): the staging or the production address unless the
        /// settings hold another one.
        /// </summary>
        public string CloudBaseUrl { get => Get(ApplicationConstants.USE_STAGING ? StagingCloudUrl : CloudUrl); set => Set(value); }
        private const string CloudUrl = "https://api.example/";
        private const string StagingCloudUrl = "https://staging.api.example/";

        /// <summary>
        /// Composite format of a percentage at the chosen resolution, e.g. "{0:0.0}".
        /// </summary>
        public string PercentageFormat => Resolution == 0.1 ? "{0:0.0}" : "{0:0.00}";

        /// <summary>
        /// Any other value, KgHl included, gives "kg/hl".
        /// </summary>
        public string HectolitreWeightUnitString => HectolitreWeightUnitSetting switch
        {
            HectolitreWeightUnit.LbBuUsa => "lb/bu US",
            HectolitreWeightUnit.LbBuImperial => "lb/bu Imp",
            _ => "kg/hl"
        };

        [JsonProperty]
        private Dictionary<string, object?> Values { get; set; } = new();

        [JsonProperty]
        private Dictionary<string, MoistureBase> MoistureBases { get; set; } = new();

        private static string FilePath => ApplicationConstants.GetFilePathInAppData(SettingsFileName);

        private static AppSettings Load()
        {
            // Only JsonException is caught, so an IOException while reading the file reaches the
            // first caller of Instance.
            if (File.Exists(FilePath))
            {
                try
                {
                    return Parse(File.ReadAllText(FilePath));
                }
                catch (JsonException ex)
                {
                    // LoggerService.Instance is used because no logger has been handed over yet.
                    LoggerService.Instance.LogError(ex);
                }
            }
            return new AppSettings();
        }

        /// <summary>
        /// Reads stored settings; date strings such as LastSyncTime stay strings as written.
        /// </summary>
        public static AppSettings Parse(string json)
        {
            // Without DateParseHandling.None, Newtonsoft would turn ISO date strings in the object
            // dictionary into DateTime values, and LastSyncTime would lose its "o" format when
            // converted back to a string; a document that parses to null yields defaults.
            return JsonConvert.DeserializeObject<AppSettings>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new AppSettings();
        }

        /// <summary>
        /// Hands the logger over and applies the stored language to the UI thread.
        /// </summary>
        public void Initialize(ILoggerService logger)
        {
            _logger = logger;
            // An unknown language name throws CultureNotFoundException; only the calling thread's
            // UI culture changes.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Language);
        }

        public static void SetSentryUserEmail(string email)
        {
            SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Email = email });
        }

        public MoistureBase GetMoistureBase(string uuid)
        {
            // A missing uuid gives a new MoistureBase that is not stored; it persists only when
            // passed to SetMoistureBase.
            return MoistureBases.TryGetValue(uuid, out var moistureBase) ? moistureBase : new MoistureBase();
        }

        public Task SetMoistureBase(string uuid, MoistureBase moistureBase)
        {
            MoistureBases[uuid] = moistureBase;
            // The returned task finishes once the file is written on the thread pool.
            return Task.Run(Save);
        }

        public void SyncComplete()
        {
            // The "o" format of UtcNow ends in "Z", which IsUpdatesAvailable parses back as UTC;
            // the setter saves at once.
            LastSyncTime = DateTime.UtcNow.ToString("o");
        }

        private T Get<T>(T defaultValue, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            if (!Values.TryGetValue(name, out var value) || value == null)
            {
                return defaultValue;
            }
            // Unwrapping Nullable lets int?, DateTime? and nullable enums share the paths below.
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(DateTime))
            {
                // Dates from the file arrive as strings, since Parse keeps them unparsed, and
                // RoundtripKind keeps their UTC or local kind.
                return (T)(object)DateTime.Parse(value.ToString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            // Newtonsoft reads JSON integers as long, so for UserId ChangeType makes an int; enums
            // are stored by name, e.g. "Fahrenheit" goes through Enum.Parse; values that are not
            // IConvertible are only cast.
            return (T)(type.IsEnum ? Enum.Parse(type, value.ToString()!) : value is IConvertible ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture) : value);
        }

        private void Set<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            // Enums, nullable ones too, are stored by name so the file holds "KgHl" rather than a
            // number; a null nullable enum stores null.
            Values[name] = typeof(T).IsEnum || Nullable.GetUnderlyingType(typeof(T))?.IsEnum == true ? value?.ToString() : value;
            // Each set writes the file synchronously on the caller's thread.
            Save();
        }

        private void Save()
        {
            lock (_saveLock)
            {
                try
                {
                    // Creates the folder when it is missing, so the first save works on a fresh
                    // install.
                    Directory.CreateDirectory(ApplicationConstants.FullFolderPath);
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
                }
                catch (IOException ex)
                {
                    _logger?.LogError(ex);
                }
            }
        }
    }
}
