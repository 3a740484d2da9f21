/*
 * Holds the program's fixed settings: feature switches, supported device models and sensor
 * software versions, calibration id lists, histogram bin sizes, resolutions and per-compound
 * moisture-basis choices. It also builds paths under the current user's local application data
 * folder, reports the running assembly's version as "major.minor.build", and compares that version
 * with another one. Species names are mapped to localized calibration names.
 */
using System.Globalization;
using System.Reflection;
using torvebex.Properties;

namespace torvebex.Database
{
    public static class ApplicationConstants
    {
        // Same subfolder as UninstallerActions.Actions.RemoveAppDataFolder removes.
        public const string AppDataSubfolder = "DalreRix Benchtop UI";

        /// <summary>
        /// These are compile-time constants, so any branch that tests one of them is fixed when the
        /// program is built.
        /// </summary>
        public const bool IS_DJ_THEME_ACTIVATED = false;
        public const bool USE_DEBUG = false;
        public const bool USE_STAGING = false;
        public const bool ShowTemperatureFeature = true;
        public const bool MELLERIX = true;

        public static readonly string[] SupportedDeviceModels = { "B1", "F1" };
        /// <summary>
        /// Uses VersionList so the supported versions print as "2.4.0, 2.4.1" when put into a
        /// message.
        /// </summary>
        public static readonly VersionList SupportedUSBSensorSwVersion = new() { "2.4.0", "2.4.1" };
        public const string SupportedEthernetSwVersion = "3.1.0";

        /// <summary>
        /// Some ids appear in more than one list: the second gluten id and two of the oil ids are
        /// also in NTEP_UUIDS. A match in one list doesn't rule out a match in another.
        /// </summary>
        public static readonly string[] GLUTEN_IBA_UUIDS = { "9c9233e3-c01c-4a95-8155-95f876625e4e", "bad05c30-b195-4662-9f9b-6594bcaafcdf" };
        public static readonly string[] OIL_IBA_UUIDS = { "050445f6-eef7-4e2b-80c2-8a5904574655", "39e0d250-c88d-4963-9cd2-26adea91e91a", "584d7681-07e1-4a5c-a1f8-5c34b5690c87", "77230dbd-76ee-4908-b07a-1c313ffd223c" };
        public static readonly string[] NTEP_UUIDS = { "396242d3-715a-476f-8d94-157ec08f01b5", "db6835a5-7f94-4657-819d-8d16d3588c1e", "7c2bf5de-4ad8-452a-90d7-084771508ae1", "1662e7dc-8c28-4b7c-95bb-5d836df3eb83", "584d7681-07e1-4a5c-a1f8-5c34b5690c87", "e9b898cd-c2a2-457b-af23-1b793c8f8674", "77230dbd-76ee-4908-b07a-1c313ffd223c", "bad05c30-b195-4662-9f9b-6594bcaafcdf" };

        public static readonly List<double> DefaultBinSizes = new() { 0.1, 0.2, 0.5, 1.0 };
        public static readonly List<double> AvailableResolutions = new() { 0.1, 0.01 };

        // null is the wet basis, 0.0 the dry basis, any other value a fixed moisture fraction.
        public static readonly List<double?> DefaultProteinMoistureBases = new() { null, 0.0, 0.12, 0.135, 0.14 };
        /// <summary>
        /// Moisture offers only the wet basis, and carbohydrate offers only wet and dry.
        /// </summary>
        public static readonly List<double?> DefaultMoistureMoistureBases = new() { null };
        public static readonly List<double?> DefaultCarbohydrateMoistureBases = new() { null, 0.0 };
        public static readonly List<double?> DefaultOilMoistureBases = new() { null, 0.0, 0.08, 0.09 };

        /// <summary>
        /// Versions that read as a list in messages.
        /// </summary>
        public class VersionList : List<string>
        {
            /// <summary>
            /// Joins the entries with ", ", and an empty list gives "".
            /// </summary>
            public override string ToString() => string.Join(", ", this);
        }

        /// <summary>
        /// Recomputed on every read, with no caching.
        /// </summary>
        public static string FullFolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataSubfolder);

        public static string GetFilePathInAppData(string fileName)
        {
            // If fileName is an absolute path, Path.Combine returns it unchanged, and the app data
            // folder is ignored.
            return Path.Combine(FullFolderPath, fileName);
        }

        public static string GetSoftwareVersion()
        {
            var version = typeof(ApplicationConstants).Assembly.GetName().Version;
            return version == null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// True when the given version is newer than the running one.
        /// </summary>
        public static bool UpdateAvailable(string version)
        {
            // If either string won't parse (for example "v2.4.0"), no update is reported. Version
            // compares fields in order, with an absent field below 0. So "2.4" is newer than a
            // running "2.3.1", but "2.3" is not newer than "2.3.0".
            if (!Version.TryParse(version, out var latest) || !Version.TryParse(GetSoftwareVersion(), out var current))
            {
                return false;
            }
            return latest > current;
        }

        public static string GetSpeciesTranslation(string species)
        {
            // Matching is case-insensitive because of ToLowerInvariant, and some species have
            // aliases ("corn" gives the maize name). An unknown name comes back exactly as passed,
            // casing included. The species argument must not be null.
            return species.ToLowerInvariant() switch
            {
                "barley" => Resources.CalibrationNameBarley,
                "durum" => Resources.CalibrationNameDurum,
                "favabean" or "faba bean" => Resources.CalibrationNameFavabean,
                "maize" or "corn" => Resources.CalibrationNameMaize,
                "oat" => Resources.CalibrationNameOat,
                "rapeseed" => Resources.CalibrationNameRapeseed,
                "rye" => Resources.CalibrationNameRye,
                "soybean" => Resources.CalibrationNameSoybean,
                "wheat" => Resources.CalibrationNameWheat,
                _ => species
            };
        }
    }
}
