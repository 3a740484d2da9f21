/*
 * Copies calibrations, devices and their settings, corrections and configuration from the cloud
 * service into the data service, and separately checks for and installs application updates.
 * SyncAll runs four stages in a fixed order: the calibration list, the account's devices,
 * per-device settings, then per-calibration settings. The order matters because the third stage
 * reads back the devices the second one stored, and the fourth reads the calibrations stored
 * locally. Each stage reports progress in its own 0.2-wide band up to 0.8, and a final report
 * jumps to 1. A CloudErrorException from any stage ends the run and is shown to the user, and the
 * app settings are marked sync-complete in every case.
 */
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using torvebex.Views;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;



namespace torvebex.Cloud
{
    /// <summary>
    /// Holds no state apart from the four services passed to the constructor.
    /// </summary>
    public class DataSync
    {
        private ICloudService _cloudService;
        private IDataService _dataService;
        private IAppSettings _appSettings;
        private ILoggerService _logger;
        public DataSync(ICloudService cloudService, IDataService dataService, IAppSettings appSettings, ILoggerService loggerService)
        {
            _cloudService = cloudService;
            _dataService = dataService;
            _appSettings = appSettings;
            _logger = loggerService;
        }

        /// <summary>
        /// Fetches the list once. A null result means the call failed and throws, which stops
        /// SyncAll before any device work. Progress is processed/total scaled into 0 to 0.2; for
        /// example, the 3rd of 5 calibrations reports 0.12. An empty list never enters the loop, so
        /// the division by a zero count is never reached.
        /// </summary>
        private async Task SyncCalibrations(IProgress<(string Message, double Progress)> progress)
        {
            _logger.LogDebug("SyncCalibrations");
            List<CloudCalibration>? calibrations = await _cloudService.GetCalibrations();
            if (calibrations == null)
            {
                _logger.LogError("Failed to get calibrations");
                throw new CloudErrorException("Failed to get calibrations");
            }
            int totalCalibrations = calibrations.Count;
            int processedCalibrations = 0;
            foreach (CloudCalibration cloudCalibration in calibrations)
            {
                processedCalibrations++;
                double subProgress = (double)processedCalibrations / totalCalibrations;
                progress?.Report((Properties.Resources.LoadingCalibrations + $" ({processedCalibrations}/{totalCalibrations})", subProgress * 0.2));  // Report progress from 0% to 20%
                _dataService.SyncCalibration(cloudCalibration);
            }
        }
        private async Task SyncDevices(IProgress<(string Message, double Progress)> progress)
        {
            _logger.LogDebug("SyncDevices");
            List<DeviceResponse>? accountDevices = await _cloudService.GetAccountDevices();
            if (accountDevices == null)
            {
                _logger.LogError("Failed to get account devices");
                throw new CloudErrorException("Failed to get account devices");
            }
            // Clearing happens only after a successful fetch, so a failed request leaves the
            // stored devices untouched. Afterwards, devices no longer on the account or filtered
            // out are gone locally.
            _dataService.ClearDevices();
            List<DeviceResponse> devices = FilterDevicesForSync(accountDevices);
            int totalDevices = devices.Count;
            int processedDevices = 0;
            foreach (DeviceResponse cloudDevice in devices)
            {
                processedDevices++;
                double subProgress = (double)processedDevices / totalDevices;
                // For example, the 2nd of 4 devices reports 0.2 + 0.5 × 0.2 = 0.3.
                progress?.Report((Properties.Resources.LoadingDevices + $" ({processedDevices}/{totalDevices})", 0.2 + (subProgress * 0.2)));  // Report progress from 20% to 40%
                _logger.LogDebug($"Insert device to database: {cloudDevice.SerialNumber}");
                _dataService.InsertDeviceIfNotExists(cloudDevice);
            }
        }

        /// <summary>
        /// Keeps a device only when its model is in ApplicationConstants.SupportedDeviceModels and
        /// DeviceUsagePolicy allows it, and preserves the input order.
        /// </summary>
        internal static List<DeviceResponse> FilterDevicesForSync(IEnumerable<DeviceResponse> devices)
        {
            return devices.
                Where(device => ApplicationConstants.SupportedDeviceModels.Contains(device.DeviceModel) &&
                                DeviceUsagePolicy.IsDeviceAllowed(device)).
                ToList();
        }

        /// <summary>
        /// Returns an installer URL only when UpdateAvailable reports an update for the cloud
        /// version. Null covers both a failed request and no update. The URL can also be null if
        /// the chosen field is missing from the response.
        /// </summary>
        public async Task<string?> CheckAppUpdateAvailable()
        {
            BenchtopUpdateResponse? response = await _cloudService.GetLatestBenchTopVersion();
            if (response == null) return null;
            bool updateAvailable = ApplicationConstants.UpdateAvailable(response.version);


            var url = ApplicationConstants.IS_DJ_THEME_ACTIVATED ? response.dj_installer_url : response.installer_url;

            if (!updateAvailable) url = null;
            return url;
        }

        public async Task OnRequestStartApplicationUpdate(string downloadUrl)
        {
            _logger.LogDebug("OnRequestStartApplicationUpdate");
            await DownloadAndInstallNewApp(downloadUrl);
        }
        private async Task DownloadAndInstallNewApp(string downloadUrl)
        {
            _logger.LogDebug("DownloadAndInstallNewApp");
            // Uses a fixed file name in the temp folder, and FileMode.Create overwrites any
            // installer left there by an earlier run.
            string tempPath = Path.Combine(Path.GetTempPath(), "installer.exe");

            using HttpClient httpClient = new HttpClient();
            HttpResponseMessage response = await httpClient.GetAsync(downloadUrl);

            if (response.IsSuccessStatusCode)
            {
                // The using block closes the file before Process.Start, so the installer is never
                // launched while this process still holds it open.
                using (FileStream fs = new FileStream(tempPath, FileMode.Create))
                {
                    await response.Content.CopyToAsync(fs);
                }

                // UseShellExecute launches the file through the shell. The app then shuts down
                // through the dispatcher, because this continuation is not guaranteed to run on
                // the UI thread.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
            else
            {
                // On a failed status the app keeps running and only logs and shows a notification.
                // Exceptions thrown by GetAsync are not caught here and reach the caller.
                _logger.LogError($"Failed to download update: {response.StatusCode}");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.ShowNotificationStatic(Properties.Resources.UpdateDownloadFailed, Properties.Resources.UnexpectedError, true);
                });
            }
        }

        private async Task<List<CombinedCorrectionsResult>?> GetCombinedCorrectionsForDevice(int serialNumber)
        {
            _logger.LogDebug($"GetCombinedCorrectionsForDevice: {serialNumber}");
            return await _cloudService.GetCombinedDeviceCorrectionsForDevice(serialNumber);
        }

        /// <summary>
        /// Syncs one device in a fixed order: raw settings, collect_scans, combined corrections,
        /// then configuration. A failed settings or corrections fetch throws before the later steps
        /// run, and inside SyncDeviceSettings that also skips the remaining devices.
        /// </summary>
        public async Task SyncDevice(Device device)
        {
            _logger.LogDebug($"SyncDeviceSettings: {device.SerialNumber}");
            string? deviceSettings = await _cloudService.GetSettingsForDevice(device.SerialNumber);
            if (deviceSettings == null)
            {
                _logger.LogError($"Failed to get settings for device: {device.SerialNumber}");
                throw new CloudErrorException("Failed to get settings for device");
            }
            // Stored as the raw JSON string; the parsing below only pulls out collect_scans.
            _dataService.SaveDeviceSettings(device.SerialNumber, deviceSettings);
            // Sync collect_scans from device settings
            try
            {
                // A parse failure is logged and swallowed so the corrections and configuration
                // steps still run. DeserializeObject returns null for a literal "null" body, and
                // the check below then skips the update.
                var settingsObj = Newtonsoft.Json.JsonConvert.DeserializeObject<CloudModels.DeviceSettings>(deviceSettings);
                if (settingsObj != null)
                {
                    _dataService.UpdateDeviceCollectScans(device.SerialNumber, settingsObj.collect_scans);
                }
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                _logger.LogError($"Failed to parse device settings for collect_scans on device {device.SerialNumber}: {ex.Message}");
            }
            var deviceCorrections = await GetCombinedCorrectionsForDevice(device.SerialNumber);
            if (deviceCorrections == null)
            {
                _logger.LogError($"Failed to get combined corrections for device: {device.SerialNumber}");
                throw new CloudErrorException("Failed to get combined corrections for device");
            }
            // The same list goes to both save calls.
            _dataService.SaveCombinedDeviceCorrections(device.SerialNumber, deviceCorrections);
            _dataService.SaveDeviceCorrections(device.SerialNumber, deviceCorrections);
            await SyncDeviceConfiguration(device.SerialNumber);
        }

        private async Task SyncDeviceSettings(IProgress<(string Message, double Progress)> progress)
        {
            // Reads back the devices that SyncDevices just stored, so running this stage first
            // would work from stale or empty data.
            var devices = _dataService.GetDevices();
            var totalDevices = devices.Count;
            var processedDevices = 0;
            foreach (var device in devices)
            {
                processedDevices++;
                double subProgress = (double)processedDevices / totalDevices;
                progress?.Report((Properties.Resources.LoadingDeviceSettings + $" ({processedDevices}/{totalDevices})", 0.4 + (subProgress * 0.2)));  // Report progress from 40% to 60%
                // Devices are synced one at a time, and ConfigureAwait(false) lets the
                // continuations run off the UI thread.
                await SyncDevice(device).ConfigureAwait(false);
            }
        }

        private async Task SyncCalibrationSettings(IProgress<(string Message, double Progress)> progress)
        {
            _logger.LogDebug("SyncCalibrationSettings");
            List<Models.Calibration> calibrations = _dataService.GetAllCalibrations();
            int totalCalibrations = calibrations.Count;
            int processedCalibrations = 0;
            foreach (Models.Calibration calibration in calibrations)
            {
                processedCalibrations++;
                double subProgress = (double)processedCalibrations / totalCalibrations;
                progress?.Report((Properties.Resources.LoadingCalibrationSettings + $" ({processedCalibrations}/{totalCalibrations})", 0.6 + (subProgress * 0.2)));  // Report progress from 60% to 80%
                // Unlike the other stages, a null result here is skipped and the loop moves on to
                // the next calibration.
                string? calibrationSettings = await _cloudService.GetSettingsForCalibration(calibration.Uuid);
                if (calibrationSettings != null)
                {
                    _dataService.SaveCalibrationSettings(calibration.Uuid, calibrationSettings);
                }
            }
        }

        private async Task SyncDeviceConfiguration(int serialNumber)
        {
            _logger.LogDebug($"SyncDeviceConfiguration: {serialNumber}");
            DeviceConfiguration? response = await _cloudService.GetDeviceConfiguration(serialNumber);
            if (response == null)
            {
                _logger.LogError("Failed to get device configuration");
                throw new CloudErrorException("Failed to get device configuration");
            }
            _dataService.SaveDeviceConfiguration(response, serialNumber);
        }

        /// <summary>
        /// Only CloudErrorException is caught and shown. Any other exception still runs the finally
        /// block and then propagates to the caller.
        /// </summary>
        public async Task SyncAll(IProgress<(string Message, double Progress)> progress)
        {
            _logger.LogDebug($"SyncAll");
            try
            {
                progress.Report((Properties.Resources.LoadingCalibrations, 0));  // Initial message
                await SyncCalibrations(progress).ConfigureAwait(false);  // This will handle progress from 0% to 20%

                progress.Report((Properties.Resources.LoadingDevices, 0.2));  // Update message for next stage
                await SyncDevices(progress).ConfigureAwait(false);  // This will handle progress from 20% to 40%

                progress.Report((Properties.Resources.LoadingDeviceSettings, 0.4));  // Update message for next stage
                await SyncDeviceSettings(progress).ConfigureAwait(false);  // This will handle progress from 40% to 60%

                progress.Report((Properties.Resources.LoadingCalibrationSettings, 0.6));  // Update message for next stage
                await SyncCalibrationSettings(progress).ConfigureAwait(false);  // This will handle progress from 60% to 80%

                // The last stage ends at 0.8, so this report jumps straight to completion.
                progress.Report(("", 1));  // Final message
            }
            catch (CloudErrorException ex)
            {
                // The stages use ConfigureAwait(false), so this code may be running on a pool
                // thread. The dialog is therefore marshalled to the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.ShowErrorStatic(ex.Message, Properties.Resources.Error, true);
                });
            }
            finally
            {
                _appSettings.SyncComplete();
            }
        }
    }
}
