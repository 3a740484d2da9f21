/*
 * These tests drive the analyser through MeasurementCoordinator, which Connect builds over a fresh
 * SensorController. Settings saves a device configuration, device settings holding both an SBC and
 * a GPR calibration, identity corrections and calibration limits through DataService's static save
 * methods, then reads them back as MeasurementSettings. Measuring tests must call SetSettings,
 * then StartMeasuring, then TakeSampleMeasurement, then EndMeasurement. Store persists the ended
 * session, and Absorbance recomputes per-pixel absorbance from the stored spectra so expected
 * compound values can be worked out by hand. The remaining tests cover the matrix pointer helpers,
 * hectolitre weight, the audit log ring and firmware update.
 */
using System.Globalization;
using Newtonsoft.Json;
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using torvebex.Sensor;
using torvebex.Utils;
using CloudCalibrationLimits = torvebex.Cloud.CloudModels.Calibration;

namespace torvebex.Tests
{
    /// <summary>
    /// The sensor and maths pipeline as the program joins it: MeasurementCoordinator over SensorController,
    /// on the C stand-ins of the analyser and of the maths library, with MeasurementSettings read by
    /// DataService.GetDeviceSettings from files written by DataService's own save methods.
    /// </summary>
    public class SensorTests
    {
        /// <summary>
        /// The serial the analyser must report, and also the key under which Settings saves
        /// configuration, device settings and corrections and under which Store records sessions.
        /// </summary>
        private const int Serial = 2400123;
        private const string SbcUuid = "9c9233e3-c01c-4a95-8155-95f876625e4e";
        private const string GprUuid = "bad05c30-b195-4662-9f9b-6594bcaafcdf";
        private static readonly ILoggerService Logger = LoggerService.Instance;
        /// <summary>
        /// Static, so every controller built by Connect shares this one ScaleReader for the whole
        /// run.
        /// </summary>
        private static readonly ScaleReader Scale = new(Logger);

        public SensorTests()
        {
            // Runs before every test, so each Connect targets the local machine.
            AppSettings.Instance.SensorIpAddress = "127.0.0.1";
        }

        [Fact]
        public void ConnectFindsTheAnalyserOverEthernetAndReadsItsSerialNumberAndVersion()
        {
            var (coordinator, _) = Connect();

            Assert.Equal(Serial, coordinator.GetDeviceSerialNumber());
            Assert.Equal(ApplicationConstants.SupportedEthernetSwVersion, coordinator.GetSWVersion());
            Assert.Equal(SensorType.Ethernet, coordinator.GetSensorType());
        }

        [Fact]
        public void MeasureWithAnSbcCalibrationStoresReferenceDarkAndSamplesComputedFromTheScans()
        {
            var (coordinator, _) = Connect();
            var data = TestEnvironment.NewDataService();
            // The second argument is diagnostics mode; false means samples over the compound
            // limits are dropped rather than kept.
            coordinator.SetSettings(Settings(data, SbcUuid), false);
            bool ready = false;
            // The callback runs only after reference and dark succeed; the flag shows it ran
            // before StartMeasuring returned.
            coordinator.StartMeasuring(() => ready = true);
            Assert.True(ready);

            // Auto-stop is off: the stand-in's auto-stop after the third sample does not pause the fourth.
            for (int i = 0; i < 4; i++)
            {
                // The false argument turns auto-stop off, so Item4 stays 0 even past the third
                // sample.
                var sample = coordinator.TakeSampleMeasurement(false);
                Assert.NotNull(sample.Item1);
                Assert.Equal(0, sample.Item4);
            }

            var (measurements, kernelTemperature) = Store(data, coordinator, SbcUuid, 4);
            Assert.InRange(kernelTemperature!.Value, 21, 23);
            // Skip(2) passes over the reference and dark rows, which Store has checked come first.
            foreach (var sample in measurements.Skip(2))
            {
                // With slope 1, identity corrections and a flat regression vector of total/64 per
                // pixel, the sum over 64 pixels is total times mean absorbance. For example,
                // protein is 20 × mean, so a mean of 0.5 gives 10.
                double meanAbsorbance = Absorbance(measurements, sample).Average();
                Assert.Equal(20 * meanAbsorbance, sample.ProteinPercentage!.Value, 6);
                Assert.Equal(25 * meanAbsorbance, sample.MoisturePercentage!.Value, 6);
                Assert.Equal(4 * meanAbsorbance, sample.OilMg!.Value, 6);
            }
        }

        [Fact]
        public void MeasureAfterSwitchingToAGprCalibrationComputesFromItsModelAndAutoStopPausesFurtherSamples()
        {
            var (coordinator, _) = Connect();
            var data = TestEnvironment.NewDataService();
            coordinator.SetSettings(Settings(data, SbcUuid), false);
            // The later SetSettings replaces the SBC calibration, so the samples below must come
            // from the GPR model.
            coordinator.SetSettings(Settings(data, GprUuid), false);
            coordinator.StartMeasuring(() => { });

            Assert.Equal(0, coordinator.TakeSampleMeasurement(true).Item4);
            Assert.Equal(0, coordinator.TakeSampleMeasurement(true).Item4);
            // auto_stop_n_test_points is 3, so the third auto-stop sample returns 1 in Item4 and
            // ends sampling.
            var third = coordinator.TakeSampleMeasurement(true);
            Assert.Equal(1, third.Item4);
            // Once auto-stop has fired, TakeSampleMeasurement returns null instead of a tuple.
            Assert.Null(coordinator.TakeSampleMeasurement(true));

            // Only the three samples before the stop are stored.
            var (measurements, _) = Store(data, coordinator, GprUuid, 3);
            foreach (var sample in measurements.Skip(2))
            {
                var x = Absorbance(measurements, sample);
                // Squared exponential term between the sample's absorbance and an active set
                // vector whose 64 pixels all equal centre; 8 is the divisor this test expects for
                // the kernel parameters 2 and 1.
                double Kernel(double centre) => Math.Exp(-x.Sum(a => (a - centre) * (a - centre)) / 8);
                // Moisture is beta 13 from the constant basis, plus alpha 3 and −2 times the
                // kernels at the 0.5 and 0.7 active set vectors.
                Assert.Equal(13 + 3 * Kernel(0.5) - 2 * Kernel(0.7), sample.MoisturePercentage!.Value, 6);
            }
        }

        [Fact]
        public void AFailedReferenceRaisesReferenceMeasurementExceptionBeforeTheSampleStep()
        {
            var (coordinator, _) = Connect();
            // Raising light_min to 59000, just under light_max of 60000, makes the reference check
            // fail.
            coordinator.SetSettings(Settings(TestEnvironment.NewDataService(), SbcUuid, configuration => configuration.light_min = 59000), false);
            bool ready = false;

            // The exception leaves StartMeasuring before the callback, so ready stays false.
            Assert.Throws<ReferenceMeasurementException>(() => coordinator.StartMeasuring(() => ready = true));
            Assert.False(ready);
        }

        [Fact]
        public void ASessionStoppedBeforeItsFirstSampleLeavesNoScansToTheNext()
        {
            var (coordinator, _) = Connect();
            var settings = Settings(TestEnvironment.NewDataService(), SbcUuid);
            // collect_scans makes each returned measurement carry its raw scans, which the final
            // assertion counts.
            settings.deviceSettings.collect_scans = true;
            coordinator.SetSettings(settings, false);
            coordinator.StartMeasuring(() => { });
            // A session ended without any sample returns no measurements at all, not even
            // reference or dark.
            Assert.Empty(coordinator.EndMeasurement(1, "stopped").Item1);

            // The same settings start a second session; the counts 4, 4, 3 show no scans carried
            // over from the first.
            coordinator.SetSettings(settings, false);
            coordinator.StartMeasuring(() => { });
            coordinator.TakeSampleMeasurement(false);

            // Reference and dark hold four scans each, the sample its own three
            Assert.Equal(new[] { 4, 4, 3 }, coordinator.EndMeasurement(2, "next").Item1.Select(m => m.Scans!.Length));
        }

        [Fact]
        public void ASessionEndingOnANaNResultLeavesNoSamplesToTheNext()
        {
            var (coordinator, _) = Connect();
            var settings = Settings(TestEnvironment.NewDataService(), SbcUuid);
            // A NaN oil offset makes EndMeasurement throw SensorException instead of returning
            // results.
            settings.calibrationVectors.oil_mg_offset = double.NaN;
            coordinator.SetSettings(settings, false);
            coordinator.StartMeasuring(() => { });
            coordinator.TakeSampleMeasurement(false);
            Assert.Throws<SensorException>(() => coordinator.EndMeasurement(1, "nan"));

            coordinator.StartMeasuring(() => { });
            // The new session starts with nothing left from the failed one, so ending it without
            // samples returns an empty list.
            Assert.Empty(coordinator.EndMeasurement(2, "next").Item1);
        }

        [Fact]
        public void LaterSettingsWithMoreSlotsThanTheFirstMeasureIntoTheAddedSlots()
        {
            var (coordinator, _) = Connect();
            var data = TestEnvironment.NewDataService();
            // The first settings size the maths input at one slot and the second at two; the
            // second sample needs the added slot.
            coordinator.SetSettings(Settings(data, SbcUuid, configuration => configuration.benchtop_math_module_input_size = 1), false);
            coordinator.SetSettings(Settings(data, SbcUuid, configuration => configuration.benchtop_math_module_input_size = 2), false);
            coordinator.StartMeasuring(() => { });

            coordinator.TakeSampleMeasurement(false);
            Assert.NotNull(coordinator.TakeSampleMeasurement(false).Item1);
            Store(data, coordinator, SbcUuid, 2);
        }

        [Fact]
        public void AMatrixListKeepsEveryValueOfItsInnerArrays()
        {
            // One matrix of two rows of three values; reading six doubles back shows the rows laid
            // out one after another.
            var pointer = MUtils.CreateDoubleMatrixListPointer(new[] { new[] { new[] { 1.0, 2, 3 }, new[] { 4.0, 5, 6 } } }, 1, 2);
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5, 6 }, MUtils.ReadDoubleVector(pointer, 6));
            MUtils.Free(ref pointer);
        }

        [Fact]
        public void SamplesOverTheCompoundLimitsAreLeftOutUnlessInDiagnosticsMode()
        {
            var (coordinator, _) = Connect();
            var data = TestEnvironment.NewDataService();
            // A protein maximum of 1 puts every sample of this calibration over its limit.
            var settings = Settings(data, SbcUuid, limits: calibration => calibration.protein_percentage_max = 1);
            foreach (bool diagnosticsMode in new[] { false, true })
            {
                // The same settings object serves both passes; only diagnostics mode changes.
                coordinator.SetSettings(settings, diagnosticsMode);
                coordinator.StartMeasuring(() => { });
                Assert.Null(coordinator.TakeSampleMeasurement(false).Item1);
                var measurements = coordinator.EndMeasurement(1, "session").Item1;

                // Without diagnostics mode only reference and dark remain; with it, the sample is
                // kept and its Errors field records the limit.
                Assert.Equal(diagnosticsMode ? 3 : 2, measurements.Count);
                if (diagnosticsMode)
                {
                    Assert.StartsWith("70110,0", measurements[2].Errors);
                }
            }
        }

        [Fact]
        public void HectolitreWeightComesFromMassAndVolume()
        {
            var (coordinator, _) = Connect();
            coordinator.SetSettings(Settings(TestEnvironment.NewDataService(), SbcUuid), false);

            // Mass 200 and volume 0.25 must give 80 in the app's configured hectolitre unit.
            Assert.Equal(80, coordinator.runHectoLitreCalculation(200, 0.25, "wheat", AppSettings.Instance.HectolitreWeightUnitString)!.Value, 9);
        }

        [Fact]
        public void AuditLogKeepsParametersAndListsTheHeaderThenTheNewestEntryFirstAcrossAreas()
        {
            var (coordinator, controller) = Connect();
            // The audit log writes through the same controller the coordinator reads from, so
            // entries show up in ReadAuditLog.
            var auditLog = new AuditLogService(controller, Logger);
            var settings = Settings(TestEnvironment.NewDataService(), SbcUuid);
            Assert.True(coordinator.HasSensorAuditLog());

            auditLog.WriteCalibrationParameters(settings);
            var user = new UserParameters(coordinator.GetSWVersion(), coordinator.GetMathModuleVersion(), ApplicationConstants.GetSoftwareVersion(), "Celsius", 42, new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            auditLog.WriteUserParameters(user);
            // Entry count after the calibration and user parameters are first written, compared
            // later to show that a repeat write adds nothing.
            int entries = coordinator.ReadAuditLog().Count;
            // Unchanged parameters add no entry, also read back in a time zone off UTC
            string? zone = Environment.GetEnvironmentVariable("TZ");
            // Changing TZ and clearing cached zone data makes local-time conversions use Berlin,
            // so the unchanged-check must not depend on the local zone.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            try
            {
                auditLog.WriteUserParameters(user);
            }
            finally
            {
                // Restored in finally so later tests run in the original zone even if the write
                // throws.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
            Assert.Equal(entries, coordinator.ReadAuditLog().Count);

            // Area 3 is the auditlog_area_index that Settings gives the calibration limits.
            var calibration = auditLog.ReadCalibrationParameters(3)!;
            Assert.Equal("sbc-1", calibration.CalibrationVersion);
            Assert.Equal(1, calibration.OilPercentageSlope);
            Assert.Equal("wet", calibration.ProteinBasis);
            Assert.Equal(42, auditLog.ReadUserParameters()!.User);
            Assert.Equal("2.4.1-standin", auditLog.ReadUserParameters()!.MathVersion);
            // Entries are ';'-separated as the header lists: ID, timestamp, category, parameter
            // name, old value, new value.
            Assert.EndsWith(";User;User;;42", coordinator.ReadAuditLog()[2]);

            // Enough entries to run over into the next areas of the ring.
            for (int i = 0; i < 300; i++)
            {
                // Appended straight through the controller, bypassing AuditLogService's
                // unchanged-check, so every call adds an entry.
                controller.AppendAuditLog($"Test;Entry;{i};{i + 1};");
            }

            var log = coordinator.ReadAuditLog();
            Assert.Equal("ID;Timestamp;Category;ParameterName;OldValue;NewValue;", log[0]);
            Assert.EndsWith(";Test;Entry;299;300", log[1]);
            var ids = log.Skip(1).Select(line => int.Parse(line.Split(';')[0])).ToList();
            Assert.True(ids.Count > 100);
            // IDs after the header fall by exactly one per line, so no entry is lost or reordered
            // where the ring crosses into a new area.
            Assert.Equal(Enumerable.Range(0, ids.Count).Select(i => ids[0] - i), ids);
        }

        [Fact]
        public void FirmwareUpdateSendsOutBinWithProgressAndLeavesTheSensorToReconnect()
        {
            var (coordinator, _) = Connect();
            var progress = new List<float>();

            // UpdateSensor sends out.bin from the working directory and reports progress through
            // the callback.
            coordinator.UpdateSensor(progress.Add);

            // One progress report for each 8 bytes of the file, using integer division of its
            // length.
            Assert.Equal(new FileInfo("out.bin").Length / 8, progress.Count);
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(1f, progress[^1]);
            // After the update the connection is gone, so calls throw until the sensor is
            // reconnected.
            Assert.Throws<SensorException>(() => coordinator.GetDeviceSerialNumber());
        }

        private static (MeasurementCoordinator, SensorController) Connect()
        {
            // A new controller and coordinator per call, so no connection or session state passes
            // between tests.
            var controller = new SensorController(Logger, Scale);
            var coordinator = new MeasurementCoordinator(Logger, controller);
            coordinator.ConnectSensor();
            return (coordinator, controller);
        }

        /// <summary>
        /// Ends the session, stores it and its measurements, and reads them back.
        /// </summary>
        private static (List<Measurement>, double?) Store(DataService data, MeasurementCoordinator coordinator, string calibration, int samples)
        {
            // Only Calibration and Device matter to these tests; the JSON fields hold empty
            // objects and arrays.
            var session = new MeasurementSession
            {
                Uuid = Guid.NewGuid().ToString(), StartedAt = DateTime.UtcNow.ToString("o"), Calibration = calibration, Device = Serial,
                DeviceConfiguration = "{}", WavelengthAxisVector = "[]", BenchtopVersion = "1.0.0", IntegrationRounds = 1, CalibrationVectors = "{}"
            };
            // The session is saved first so its id can be passed to EndMeasurement for the
            // measurements it returns.
            int sessionId = data.AddMeasurementSession(session);
            var (measurements, kernelTemperature, _, _, _, _) = coordinator.EndMeasurement(sessionId, session.Uuid);
            measurements.ForEach(data.AddMeasurement);

            var stored = data.GetAllMeasurementsForSession(sessionId);
            // Stored order must be reference, dark, then exactly the given number of samples.
            Assert.Equal(new[] { "reference", "dark" }.Concat(Enumerable.Repeat("sample", samples)), stored.Select(m => m.SpectrumType));
            return (stored, kernelTemperature);
        }

        private static double[] Absorbance(List<Measurement> measurements, Measurement sample)
        {
            // Spectra are stored as comma-separated numbers in invariant culture.
            double[] Spectrum(Measurement m) => m.Spectrum!.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            var (reference, dark, spectrum) = (Spectrum(measurements[0]), Spectrum(measurements[1]), Spectrum(sample));
            // Absorbance is −log10((S − D)/(R − D)) per pixel; for example, S 1000, D 500, R 5500
            // gives a ratio of 0.1 and an absorbance of 1.
            return spectrum.Select((s, p) => -Math.Log10((s - dark[p]) / (reference[p] - dark[p]))).ToArray();
        }

        /// <summary>
        /// Writes the device settings, configuration, corrections and calibration limits that the cloud
        /// sync stores, and reads them back as the measure screen does.
        /// </summary>
        private static MeasurementSettings Settings(DataService data, string calibrationUuid,
            Action<DeviceConfiguration>? configure = null, Action<CloudCalibrationLimits>? limits = null)
        {
            // 64 wavelengths from 900 to 1530 in steps of 10, one for each pixel from 0 to 63.
            var axis = Enumerable.Range(0, 64).Select(p => 900.0 + 10 * p).ToArray();
            var configuration = new DeviceConfiguration
            {
                n_compounds = 4, benchtop_math_module_input_size = 20, math_module_outlier_method = 1, auto_stop_n_test_points = 3,
                number_of_scans_reference = 4, number_of_scans_sample = 3, integration_time = 100, heater_target_temp = 30, ddc_range = 1,
                pixel_dimension = 64, pixel_min = 0, pixel_max = 63, percentages_average = 1, mg_to_flow_rate = 1,
                dark_min = 500, dark_max = 1500, light_min = 1000, light_max = 60000, autostop_diff = 5
            };
            // Adjustments are applied before saving, so they reach the file GetDeviceSettings
            // reads.
            configure?.Invoke(configuration);
            DataService.SaveDeviceConfiguration(configuration, Serial);

            // Spreads a total evenly over 64 pixels; Flat(20) gives 0.3125 each.
            double[] Flat(double total) => Enumerable.Repeat(total / 64, 64).ToArray();
            var sbc = new Calibration_Vectors
            {
                calibration = SbcUuid, calibration_type = "SBC", version = "sbc-1",
                calibration_wavelength_axis_vector = new Calibration_Wavelength_Axis_Vector { values = axis },
                protein_mg_slope = 1, moisture_mg_slope = 1, carbohydrate_mg_slope = 1, oil_mg_slope = 1,
                protein_percentage_slope = 1, moisture_percentage_slope = 1, oil_percentage_slope = 1,
                protein_regression_vector = Flat(20), moisture_regression_vector = Flat(25),
                carbohydrate_regression_vector = Flat(110), oil_regression_vector = Flat(4)
            };
            // Each compound gets alpha weights 3 and −2 for the two active set vectors and a
            // single beta for the constant basis, such as 13 for moisture.
            var gprCompounds = new[] { ("protein", 11.0), ("moisture", 13.0), ("carbohydrate", 62.0), ("oil", 2.0) }.Select(c => new Compound
            {
                name = c.Item1, alpha = new[] { 3.0, -2.0 }, beta = new[] { c.Item2 }, kernel_parameters = new[] { 2.0, 1.0 }, mg_slope = 1, percentage_slope = 1
            });
            var gpr = new Calibration_Vectors
            {
                calibration = GprUuid, calibration_type = "GPR", version = "gpr-1", calibration_domain = "grain",
                calibration_wavelength_axis_vector = new Calibration_Wavelength_Axis_Vector { values = axis },
                n_active_set_vectors = 1, active_set_size = new[] { new uint[] { 2, 64 } }, active_set_size_max = new[] { 2, 64 },
                active_set_vectors = new[] { new[] { Enumerable.Repeat(0.5, 64).ToArray(), Enumerable.Repeat(0.7, 64).ToArray() } },
                n_models = 1,
                models = new[]
                {
                    new Model
                    {
                        // dim 64 matches pixel_dimension and the length of each active set vector.
                        dim = 64, n_alpha = 2, n_beta = 1, n_compounds = 4, basis_function = "constant", kernel_function = "squared_exponential",
                        n_kernel_parameters = 2, active_set_vectors_index = 1, compounds = gprCompounds.ToArray(),
                        preprocess_options = new PreprocessOptions { pixel_range = new[] { 0, 63 } }
                    }
                }
            };
            // Both calibrations go in one device settings file, so Settings can choose either by
            // uuid.
            DataService.SaveDeviceSettings(Serial, JsonConvert.SerializeObject(new DeviceSettings
            {
                serial_number = Serial, device_model = "B1", calibration_vectors = new[] { sbc, gpr },
                wavelength_axis_vector = new Wavelength_Axis_Vector { values = axis }
            }));

            // Slope 1 and offset 0 leave computed values unchanged, so expected results follow the
            // model output directly.
            var identity = new Correction { slope = 1, offset = 0 };
            DataService.SaveCombinedDeviceCorrections(Serial, new[] { SbcUuid, GprUuid }.Select(uuid => new CombinedCorrectionsResult
            {
                calibration = uuid, device = Serial, protein_percentage = identity, moisture_percentage = identity,
                carbohydrate_milligram = identity, oil_percentage = identity
            }).ToList());

            // Limits are saved only for the requested calibration; the high maxima let samples
            // pass unless a test lowers one.
            var calibration = new CloudCalibrationLimits
            {
                uuid = calibrationUuid, total_mg_max = 1000, auditlog_area_index = 3, mahalanobis_test_limit = 1,
                protein_percentage_max = 100, moisture_percentage_max = 100, carbohydrate_percentage_max = 100, oil_percentage_max = 100,
                mahalanobis_mean = new double[32], mahalanobis_matrix = Enumerable.Range(0, 32).Select(_ => new double[32]).ToArray()
            };
            // Applied before saving, so a lowered limit is in force when the settings are read
            // back.
            limits?.Invoke(calibration);
            DataService.SaveCalibrationSettings(calibrationUuid, JsonConvert.SerializeObject(new CalibrationSettings { calibration = calibration }));

            // Reads back everything saved above for this serial, with the chosen calibration
            // selected.
            return data.GetDeviceSettings(Serial, calibrationUuid, AppSettings.Instance);
        }
    }
}
