/*
 * Exercises CloudService against a local cloud server process. The collection fixture starts that
 * process once on a free loopback port and kills it after every test in the "Cloud" collection has
 * run. Each test instance points the shared AppSettings.Instance at the server's URL and builds
 * its own CloudService. Most tests first sign in through SignIn with the fixture's credentials, so
 * they share the saved token. Some tests also replay the app's own sequences, such as the sync
 * into a fresh DataService followed by measuring, or storing corrections and reading them back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json;
using torvebex.Cloud;
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using torvebex.Sensor;
using torvebex.Utils;

namespace torvebex.Tests
{
    /// <summary>
    /// Starts the cloud stand-in (stubs/CloudStandIn, built with the tests) on a free loopback port and stops it
    /// after the cloud tests.
    /// </summary>
    public sealed class CloudStandInFixture : IDisposable
    {
        /// <summary>
        /// Passed to the server on its command line; SignIn and the login tests sign in with these
        /// same values.
        /// </summary>
        public const string Email = "tester@example.com";
        public const string Password = "correct horse";
        /// <summary>
        /// Owned by the fixture and killed with its child processes in Dispose.
        /// </summary>
        private readonly Process _process;

        /// <summary>
        /// Ends with a slash, so request paths such as "api/benchtop/latest" are appended to it
        /// directly.
        /// </summary>
        public string BaseUrl { get; }

        public CloudStandInFixture()
        {
            // The server's assembly path is read from an AssemblyMetadataAttribute with the key
            // "CloudStandInDll" on the test assembly; Single throws if that key is absent or
            // repeated, and the fixture then fails.
            var dll = typeof(CloudStandInFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(attribute => attribute.Key == "CloudStandInDll").Value!;
            // Binding to port 0 makes the OS choose a free port. The listener is stopped right
            // away, so the server can bind the port that BaseUrl names.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            // Runs the host named by DOTNET_HOST_PATH when that variable is set, and otherwise
            // "dotnet" resolved from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { dll, "--urls", BaseUrl, "--email", Email, "--password", Password },
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(start)!;
            // Both streams are read asynchronously with no handler attached, so the child's output
            // is drained and dropped, and a full pipe cannot stall it.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            using var http = new HttpClient();
            // Polls every 100 ms until the endpoint answers with success. The exception filter
            // swallows failures only while the 30-second deadline has not passed and the process
            // is still running; after that the exception escapes, the loop ends and the fixture
            // fails.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                try
                {
                    http.GetAsync(BaseUrl + "api/benchtop/latest").Result.EnsureSuccessStatusCode();
                    break;
                }
                catch (Exception) when (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                }
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. WaitForExit makes sure the process is gone
            // before its handle is disposed.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one CloudStandInFixture for every class marked [Collection("Cloud")] and runs
    /// the tests of that collection one at a time. This matters because they share
    /// AppSettings.Instance and the saved token.
    /// </summary>
    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudStandInFixture>
    {
    }

    /// <summary>
    /// CloudService against the stand-in, as the view models and DataSync call it.
    /// </summary>
    [Collection("Cloud")]
    public class CloudTests
    {
        /// <summary>
        /// These test constants expect the server's account to hold these two calibrations and
        /// these two devices.
        /// </summary>
        const string SbcCalibration = "9c9233e3-c01c-4a95-8155-95f876625e4e";
        const string GprCalibration = "396242d3-715a-476f-8d94-157ec08f01b5";
        const int AllowedDevice = 21001;
        /// <summary>
        /// A device that the sync's DeviceUsagePolicy filter is expected to drop.
        /// </summary>
        const int MultiUsageDevice = 21002;

        private readonly CloudService _cloud;

        public CloudTests(CloudStandInFixture standIn)
        {
            // Set before the CloudService is built. xUnit runs this constructor again for every
            // test.
            AppSettings.Instance.CloudBaseUrl = standIn.BaseUrl;
            _cloud = new CloudService(LoggerService.Instance, AppSettings.Instance);
        }

        private async Task SignIn()
        {
            // Login returns a (success, message) tuple; Item1 is the success flag.
            Assert.True((await _cloud.Login(CloudStandInFixture.Email, CloudStandInFixture.Password)).Item1);
        }

        [Fact]
        public async Task SignInKeepsTheTokenAndSendsItOnLaterCalls()
        {
            // Starts signed out, whatever an earlier test left in the shared token store.
            _cloud.Logout();
            Assert.False(_cloud.IsLoggedIn());

            var result = await _cloud.Login(CloudStandInFixture.Email, CloudStandInFixture.Password);

            Assert.Equal((true, ""), result);
            Assert.True(_cloud.IsInternetAvailable());
            Assert.True(_cloud.IsLoggedIn());
            // A new TokenStore reads the persisted token, which shows the login saved it outside
            // this CloudService instance.
            Assert.NotNull(new TokenStore().LoadToken());
            Assert.Equal(1, AppSettings.Instance.UserId);
            Assert.Equal(2, (await _cloud.GetCalibrations())!.Count);
            _cloud.Logout();
            // After Logout the server refuses the call, and its refusal text becomes the message
            // of the CloudErrorException.
            var refused = await Assert.ThrowsAsync<CloudErrorException>(() => _cloud.GetCalibrations());
            Assert.Equal("Invalid token.", refused.Message);
        }

        [Fact]
        public async Task AWrongPasswordFailsWithTheCloudsMessageAndKeepsNoToken()
        {
            _cloud.Logout();

            var result = await _cloud.Login(CloudStandInFixture.Email, "wrong");

            // On failure the server's own text comes back as the second item of the tuple.
            Assert.Equal((false, "Unable to log in with provided credentials."), result);
            Assert.False(_cloud.IsLoggedIn());
        }

        [Fact]
        public async Task SyncStoresWhatDataServiceBuildsMeasurementSettingsFrom()
        {
            await SignIn();
            var data = TestEnvironment.NewDataService();
            IDataService sync = data;

            // The steps of DataSync.SyncAll, in its order
            foreach (var calibration in (await _cloud.GetCalibrations())!)
            {
                // Calibrations are stored first, before any device or settings rows.
                sync.SyncCalibration(calibration);
            }
            // The device table is emptied and refilled, so devices that the account no longer
            // allows do not stay.
            sync.ClearDevices();
            var devices = (await _cloud.GetAccountDevices())!
                .Where(device => ApplicationConstants.SupportedDeviceModels.Contains(device.DeviceModel) && DeviceUsagePolicy.IsDeviceAllowed(device));
            foreach (var device in devices)
            {
                sync.InsertDeviceIfNotExists(device);
            }
            // Iterates the devices read back from the local store rather than the cloud list, so
            // each one fetched is one that was stored.
            foreach (var device in sync.GetDevices())
            {
                var deviceSettings = await _cloud.GetSettingsForDevice(device.SerialNumber);
                sync.SaveDeviceSettings(device.SerialNumber, deviceSettings!);
                // The collect_scans flag is taken from the same settings JSON that was just saved.
                sync.UpdateDeviceCollectScans(device.SerialNumber, JsonConvert.DeserializeObject<DeviceSettings>(deviceSettings!)!.collect_scans);
                sync.SaveCombinedDeviceCorrections(device.SerialNumber, await _cloud.GetCombinedDeviceCorrectionsForDevice(device.SerialNumber));
                sync.SaveDeviceConfiguration(await _cloud.GetDeviceConfiguration(device.SerialNumber), device.SerialNumber);
            }
            // Calibration settings are fetched for every stored calibration, not only those of the
            // synced devices.
            foreach (var calibration in sync.GetAllCalibrations())
            {
                sync.SaveCalibrationSettings(calibration.Uuid!, (await _cloud.GetSettingsForCalibration(calibration.Uuid!))!);
            }

            var synced = sync.GetDevices();
            Assert.DoesNotContain(synced, device => device.SerialNumber == MultiUsageDevice);
            Assert.True(Assert.Single(synced, device => device.SerialNumber == AllowedDevice).CollectScans);
            // GetDeviceSettings assembles the stored device settings, configuration, corrections
            // and calibration files into one object for the given device and calibration.
            var gpr = data.GetDeviceSettings(AllowedDevice, GprCalibration, AppSettings.Instance);
            Assert.Equal(("gpr", GprCalibration, AllowedDevice), (gpr.calibrationVectors.calibration_type, gpr.calibrationSettings.calibration.uuid, gpr.deviceSettings.serial_number));
            // The configuration's pixel count must match the length of the wavelength axis in the
            // device settings.
            Assert.Equal(gpr.deviceConfiguration.pixel_dimension, gpr.deviceSettings.wavelength_axis_vector.values.Length);
            var sbc = data.GetDeviceSettings(AllowedDevice, SbcCalibration, AppSettings.Instance);
            Assert.Equal((SbcCalibration, "5e1f0c3a-0000-4000-8000-000000000005"), (sbc.corrections.calibration, sbc.corrections.factory_correction));
            Assert.Equal(sbc.deviceConfiguration.pixel_dimension, sbc.calibrationVectors.protein_regression_vector.Length);

            // The measure screen's setup from them, on the analyser and maths stand-ins
            AppSettings.Instance.SensorIpAddress = "127.0.0.1";
            // The sensor address is set to loopback just before, so ConnectSensor connects to the
            // local machine.
            var coordinator = new MeasurementCoordinator(LoggerService.Instance, new SensorController(LoggerService.Instance, new ScaleReader(LoggerService.Instance)));
            coordinator.ConnectSensor();
            // Both calibrations' settings are applied, the GPR settings last.
            coordinator.SetSettings(sbc, false);
            coordinator.SetSettings(gpr, false);
            var ready = false;
            // The callback only sets a flag; the check at 338 shows it had run by the time
            // measuring was done.
            coordinator.StartMeasuring(() => ready = true);
            // The synced calibration's limits take the stand-in analyser's grain: the sample has a result.
            // The grain differs from sample to sample in a way the GPR model sees: its results spread.
            var sample = coordinator.TakeSampleMeasurement(false);
            // Three more samples are taken and only the last, the fourth overall, is kept. Its
            // Item2 carries the protein standard deviation, which must exceed 0.005.
            var fourth = Enumerable.Range(0, 3).Select(_ => coordinator.TakeSampleMeasurement(false)).Last();
            coordinator.DisconnectSensor();
            Assert.True(ready);
            Assert.NotNull(sample.Item1);
            Assert.True(fourth.Item2.ProteinStdDev > 0.005, $"protein spread {fourth.Item2.ProteinStdDev}");
        }

        [Fact]
        public async Task RegisteredDeviceJoinsTheAccountAndARefreshedTokenReplacesTheOldOne()
        {
            await SignIn();

            await _cloud.RegisterDevice(31001);
            var registered = Assert.Single((await _cloud.GetAccountDevices())!, device => device.SerialNumber == 31001);
            Assert.True(DeviceUsagePolicy.IsDeviceAllowed(registered));
            // A serial that is not registered gives null settings rather than an exception.
            Assert.Null(await _cloud.GetSettingsForDevice(31002));

            var tokens = new TokenStore();
            var oldToken = tokens.LoadToken();
            // Refreshing replaces the token held by TokenStore.
            await _cloud.RefreshToken();
            Assert.NotEqual(oldToken, tokens.LoadToken());
            Assert.NotNull(await _cloud.GetSettingsForDevice(31001));
            // The old token is restored on purpose: refreshing with it must now fail with
            // CloudTokenRefreshException.
            tokens.SaveToken(oldToken!);
            await Assert.ThrowsAsync<CloudTokenRefreshException>(() => _cloud.RefreshToken());
        }

        [Fact]
        public async Task UpdatesAreOfferedForChangesAfterTheLastSyncAndForANewerApp()
        {
            await SignIn();
            // Round-trip "o" format, taken at the current time, so nothing has yet changed after
            // this moment.
            var lastSync = DateTime.UtcNow.ToString("o");

            // Null means no update is offered.
            Assert.Null(await _cloud.IsUpdatesAvailable(lastSync, AllowedDevice.ToString()));
            // With no last-sync time and no serial, "calibration_vectors" is reported.
            Assert.Equal("calibration_vectors", await _cloud.IsUpdatesAvailable(null, ""));
            // A correction uploaded after lastSync makes "device_correction" appear for
            // AllowedDevice only; the other serial still gets null.
            await _cloud.UploadDeviceCorrectionToCloud(new DeviceCorrectionResult { protein_percentage_slope = 1, moisture_percentage_slope = 1, oil_percentage_slope = 1 }, AllowedDevice, SbcCalibration);
            Assert.Equal("device_correction", await _cloud.IsUpdatesAvailable(lastSync, AllowedDevice.ToString()));
            Assert.Null(await _cloud.IsUpdatesAvailable(lastSync, MultiUsageDevice.ToString()));

            var latest = (await _cloud.GetLatestBenchTopVersion())!;
            // The installer URL is built on the configured base URL.
            Assert.Equal(("1.0.0", AppSettings.Instance.CloudBaseUrl + "downloads/installer.exe"), (latest.version, latest.installer_url));
            Assert.Equal("1.0.0", ApplicationConstants.GetSoftwareVersion());
            // The app reports version 1.0.0, so the same version offers no update and 1.1.0 does.
            Assert.False(ApplicationConstants.UpdateAvailable(latest.version));
            Assert.True(ApplicationConstants.UpdateAvailable("1.1.0"));
        }

        [Fact]
        public async Task SessionIsUploadedWithItsMeasurementsThenPatchedThenDeleted()
        {
            await SignIn();
            var uploaded = new List<int>();
            // ItemsUploaded passes a count; the check at 392 expects exactly one event with 1 for
            // the session together with its four measurements.
            _cloud.ItemsUploaded += uploaded.Add;
            var session = new MeasurementSession { Uuid = Guid.NewGuid().ToString(), Calibration = SbcCalibration, Device = AllowedDevice, StartedAt = DateTime.UtcNow.ToString("o"), Name = "lot 1" };
            var measurements = new[] { "dark", "reference", "sample", "sample" }
                .Select(type => new Measurement { Uuid = Guid.NewGuid().ToString(), SpectrumType = type, Spectrum = "1,2,3", Scans = [[1, 2, 3]] }).ToList();

            await _cloud.UploadLabSessionWithAllMeasurements(session, measurements);
            Assert.Equal(new[] { 1 }, uploaded);
            await _cloud.PatchMeasurementSession(session.Uuid, "lot 1b", "dry", 78.5);
            await _cloud.DeleteMeasurementSessions([session.Uuid]);

            var gone = await Assert.ThrowsAsync<MeasurementUploadException>(() => _cloud.PatchMeasurementSession(session.Uuid, "lot 1c", null, null));
            Assert.Equal((true, $"Measurement session {session.Uuid} not found."), (gone.IsServerError, gone.Message));
        }

        [Fact]
        public async Task ARefusedUploadIsAServerErrorWithTheCloudsMessageAndAnUnreachableCloudIsNot()
        {
            await SignIn();
            // 21002 + 1000 = 22002, a serial not registered to the account, so the server refuses
            // the upload.
            var session = new MeasurementSession { Uuid = Guid.NewGuid().ToString(), Calibration = SbcCalibration, Device = MultiUsageDevice + 1000 };
            var measurements = new List<Measurement> { new() { Uuid = Guid.NewGuid().ToString(), SpectrumType = "sample" } };

            var refused = await Assert.ThrowsAsync<MeasurementUploadException>(() => _cloud.UploadLabSessionWithAllMeasurements(session, measurements));
            Assert.Equal((true, "The session's device is not registered to this account."), (refused.IsServerError, refused.Message));

            var standIn = AppSettings.Instance.CloudBaseUrl;
            // Takes a free port and releases it, so nothing listens there and connections to it
            // are refused.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            AppSettings.Instance.CloudBaseUrl = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/";
            closed.Stop();
            try
            {
                // Against an unreachable base URL the service reports no internet.
                Assert.False(_cloud.IsInternetAvailable());
                var offline = await Assert.ThrowsAsync<MeasurementUploadException>(() => _cloud.UploadLabSessionWithAllMeasurements(session, measurements));
                // An unreachable cloud gives IsServerError false, unlike the server's refusal at
                // 408.
                Assert.False(offline.IsServerError);
                await Assert.ThrowsAsync<CloudErrorException>(() => _cloud.GetAccountDevices());
            }
            finally
            {
                // Restored in finally because AppSettings.Instance is shared with the other tests
                // in the collection.
                AppSettings.Instance.CloudBaseUrl = standIn;
            }
        }

        [Fact]
        public async Task IbaCorrectionIsReadBackAndAnOfflineCorrectionIsUploaded()
        {
            await SignIn();
            var uploaded = new List<int>();
            _cloud.ItemsUploaded += uploaded.Add;

            // Upload from a DeviceCorrectionResult. The single event checked at 445 shows this
            // overload raised no ItemsUploaded event.
            await _cloud.UploadDeviceCorrectionToCloud(new DeviceCorrectionResult
            {
                protein_percentage_offset = 0.4, protein_percentage_slope = 1.02, moisture_percentage_offset = -0.3, moisture_percentage_slope = 1,
                oil_percentage_slope = 1, gluten_iso_offset = 0.5, created_at = DateTime.UtcNow
            }, AllowedDevice, SbcCalibration);
            var iba = (await _cloud.GetDeviceCorrectionsForDevice(AllowedDevice, SbcCalibration))!;
            // grain_network_name was never set, so it comes back null.
            Assert.Equal((0.4, 1.02, -0.3, 0.5, null), (iba.protein_percentage_offset, iba.protein_percentage_slope, iba.moisture_percentage_offset, iba.gluten_iso_offset, iba.grain_network_name));

            // The locally stored DeviceCorrection row shape; uploading it raises ItemsUploaded
            // once with 1.
            var offline = new DeviceCorrection { Uuid = Guid.NewGuid().ToString(), SerialNumber = AllowedDevice, Calibration = GprCalibration, Type = "User", CreatedAt = DateTime.UtcNow.ToString("o"), ProteinPercentageOffset = 0.2, ProteinPercentageSlope = 1, MoisturePercentageSlope = 1, OilPercentageSlope = 1 };
            await _cloud.UploadDeviceCorrectionToCloud(offline);
            Assert.Equal(new[] { 1 }, uploaded);
            Assert.Equal(0.2, (await _cloud.GetDeviceCorrectionsForDevice(AllowedDevice, GprCalibration))!.protein_percentage_offset);
        }

        [Fact]
        public async Task TheSyncedIbaGlutenOffsetReachesTheSessionsWetGluten()
        {
            await SignIn();
            await _cloud.UploadDeviceCorrectionToCloud(new DeviceCorrectionResult
            {
                protein_percentage_slope = 1, moisture_percentage_slope = 1, oil_percentage_slope = 1, gluten_iso_offset = 1.0, created_at = DateTime.UtcNow
            }, AllowedDevice, SbcCalibration);
            var data = TestEnvironment.NewDataService();

            // As DataSync.SyncDevice stores the combined corrections, and the measure screen reads the session's
            var combined = (await _cloud.GetCombinedDeviceCorrectionsForDevice(AllowedDevice))!;
            // Stores the combined corrections as DataSync.SyncDevice does. GetDeviceCorrection
            // then looks up the SBC entry's device_correction.
            data.SaveDeviceCorrections(AllowedDevice, combined);
            var correction = data.GetDeviceCorrection(combined.Single(c => c.calibration == SbcCalibration).device_correction);

            // Without this flag CreateAdditionalResults returns an empty list and [0] would throw.
            AppSettings.Instance.ShowAdditionalResults = true;
            var samples = new List<Measurement> { new() { ProteinPercentage = 12, MoisturePercentage = 14, IsOutlier = 0 } };
            var withOffset = AdditionalResult.CreateAdditionalResults(AppSettings.Instance, SbcCalibration, samples, correction, null)[0].Mean;
            var without = AdditionalResult.CreateAdditionalResults(AppSettings.Instance, SbcCalibration, samples, null, null)[0].Mean;
            // For protein 12 and moisture 14 the mean is 29.0 without the correction and 30.0 with
            // the gluten offset of 1.0.
            Assert.Equal(without + 1.0, withOffset);
            // Storing synced corrections leaves no offline corrections waiting to be uploaded.
            Assert.Empty(data.GetOfflineDeviceCorrections());
        }
    }
}
