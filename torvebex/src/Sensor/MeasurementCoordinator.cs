/*
 * Drives a spectrometer measurement session and passes its data through the native math module.
 * SetSettings writes the device settings and builds or refreshes the native structures: one
 * Math_input/Math_output pair per sample slot, the four compounds, their limits, the error limits
 * and, for GPR calibration, an unmanaged calibration block. StartMeasuring then loads a dark and a
 * lit reference into every slot and tests them. Each TakeSampleMeasurement fills the next slot,
 * runs the per-sample calculation plus the windowed benchtop output and auto-stop over all slots
 * filled so far, and returns live results for display. EndMeasurement computes kernel temperature,
 * switches the lamp off, turns the filled slots into dark, reference and sample Measurement
 * records, and resets the per-session state that SetSettings also clears.
 */
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using static torvebex.Sensor.MathModule;
using static torvebex.Sensor.Models;
using Compound = torvebex.Sensor.MathModule.Compound;

namespace torvebex.Sensor
{
    public class MeasurementCoordinator
    {
        /// <summary>
        /// One input struct per sample slot, sized to benchtop_math_module_input_size. Slot i
        /// carries the sample taken when currentMeasurementIndex was i. The array is pinned and
        /// handed to the native benchtop calls as one contiguous block, so its order is the sample
        /// order.
        /// </summary>
        private Math_input[] _math_inputs = null!;
        /// <summary>
        /// Parallel to _math_inputs: output i holds the native results for slot i. Process reads it
        /// right after the sample, and EndMeasurement reads it again for every filled slot.
        /// </summary>
        private Math_output[] _math_outputs = null!;
        /// <summary>
        /// Compounds by fixed position: 0 protein, 1 moisture, 2 carbohydrate, 3 oil. The same
        /// positions index percentages, mg values and limits elsewhere, so the array needs at least
        /// four entries or the setup code throws IndexOutOfRangeException.
        /// </summary>
        private Compound[] _compounds = null!;
        /// <summary>
        /// Managed form of the last GPR calibration built; the inputs are given the pointer to its
        /// marshalled copy in unmanaged memory.
        /// </summary>
        private Gpr_calibration _gpr_calibration;
        /// <summary>
        /// Min/max percentage limits in the same compound order as _compounds, handed to the error
        /// limits at creation and refreshed in place by later settings.
        /// </summary>
        private Compound_limit[] _compound_limits = null!;
        /// <summary>
        /// Native benchtop result shared by several calls: run_benchtop_output fills the windowed
        /// avg/min/max/std, and kernel temperature and hectolitre weight are read back from it
        /// after their native calls.
        /// </summary>
        private Math_benchtop_output _math_benchtop_output;
        /// <summary>
        /// Error thresholds passed by reference to every native test, calculation and auto-stop
        /// call.
        /// </summary>
        private Math_error_limits _math_error_limits;
        /// <summary>
        /// Set after the first SetSettings. Later calls update the structs instead of reallocating
        /// them, unless they carry more input slots than the arrays hold.
        /// </summary>
        bool _structs_set = false;
        /// <summary>
        /// True once CreateSBCCompounds has filled all four compounds. InitStructs clears it, and
        /// while it is false UpdateCompoundsForSBCCalibration builds the compounds instead of
        /// reconfiguring them.
        /// </summary>
        bool _compoundStructsSet = false;
        /// <summary>
        /// Stored by SetSettings and read only in EndMeasurement, where it goes to
        /// Constants.SkipMeasurementSave to decide whether an errored sample is dropped.
        /// </summary>
        bool _diagnosticsMode = false;
        /// <summary>
        /// Number of samples taken in the current session, which is also the slot the next sample
        /// goes into. At session start it is 0, so TestReference and the first sample use slot 0.
        /// SetSettings and EndMeasurement reset it to 0.
        /// </summary>
        int currentMeasurementIndex = 0;

        private readonly ISensorController _sensorController;
        private readonly ILoggerService _logger;
        /// <summary>
        /// Null until GetDeviceSerialNumber succeeds; nothing else writes it.
        /// </summary>
        private int? _lastReadSerialNumber = null; // Used to determine if measurement settings need to be updated, based on the device's type
        /// <summary>
        /// Set by ConnectSensor and cleared by UpdateSensor; GetDeviceSerialNumber refuses to run
        /// while it is false.
        /// </summary>
        private bool sensorConnectionMade = false;
        /// <summary>
        /// Result of run_benchtop_autostop for the last sample. A value of 1 pauses the session, so
        /// TakeSampleMeasurement returns null until SetSettings or EndMeasurement sets it back to
        /// 0. Other values are logged as invalid but do not pause.
        /// </summary>
        private int AutoStopTriggered = 0;
        /// <summary>
        /// Wraps _settings and logs every assignment. The getter only suppresses the nullable
        /// warning, so before the first SetSettings it yields null and members that dereference it
        /// throw NullReferenceException.
        /// </summary>
        private MeasurementSettings settings
        {
            get => _settings!;
            set
            {
                _logger.LogInfo($"settings set to {value}");
                _settings = value;
            }
        }

        private readonly bool DEBUGMODE = ApplicationConstants.USE_DEBUG;
        /// <summary>
        /// Scans are kept when debug mode is on or the device settings ask for them. TakeReference,
        /// TakeSampleMeasurement and EndMeasurement each read this again, and the _scans positions
        /// line up only if it gives the same answer throughout a session.
        /// </summary>
        private bool ShouldCollectScans => DEBUGMODE || settings?.deviceSettings?.collect_scans == true;
        /// <summary>
        /// Cached by StartMeasuring so that samples do not probe the sensor again.
        /// </summary>
        private bool _sensorHasTemperatureSensor = false;
        /// <summary>
        /// One ISO 8601 timestamp per sample, appended by Process, so index i matches slot i.
        /// EndMeasurement also stamps the dark and reference records with entry 0.
        /// </summary>
        private readonly List<string> _measurement_times = [];
        /// <summary>
        /// Raw sensor readings per sample, index-aligned with the slots, used for the temperature
        /// and lamp fields of the saved records.
        /// </summary>
        private readonly List<SensorValues> _sensor_values = [];
        /// <summary>
        /// Kernel temperature is read on samples whose index is a multiple of this value; with 5
        /// that is samples 0, 5, 10 and so on, and the others keep the -100 default array.
        /// </summary>
        private int _temperatureFrequency = 5;
        /// <summary>
        /// Collected scan matrices in order: dark reference, lit reference, then one per sample, so
        /// sample i sits at position i + 2.
        /// </summary>
        private readonly List<double[][]> _scans = [];
        /// <summary>
        /// Collects one line of nonzero error codes per sample when staging is on. It is returned
        /// with every Process result and emptied by EndMeasurement.
        /// </summary>
        private string _debugErrorString = "";
        private MeasurementSettings? _settings = null;

        /// <summary>
        /// Stores the logger and controller. No sensor I/O happens until ConnectSensor, and the
        /// math structures stay unallocated until SetSettings.
        /// </summary>
        public MeasurementCoordinator(ILoggerService logger, ISensorController controller)
        {
            _logger = logger;
            logger.LogInfo("Measurement coordinator initialized");
            _sensorController = controller;
        }

        /// <summary>
        /// Opens the controller connection and marks it usable for GetDeviceSerialNumber.
        /// </summary>
        public void ConnectSensor()
        {
            _logger.LogInfo("ConnectSensor");
            _sensorController.Connect();
            sensorConnectionMade = true;
        }

        /// <summary>
        /// Runs the controller's update on a fresh connection and leaves the sensor closed. The
        /// connection flag stays false, so ConnectSensor must be called again before the serial
        /// number can be read.
        /// </summary>
        public void UpdateSensor(UpdateProgressCallback progressCallback)
        {
            // Disconnect, then reconnect and update
            sensorConnectionMade = false;
            _sensorController.Close();
            _sensorController.Connect();
            _sensorController.UpdateSensor(progressCallback);
            _sensorController.Close();
        }

        /// <summary>
        /// Closes the controller; sensorConnectionMade is left as it was.
        /// </summary>
        public void DisconnectSensor()
        {
            _logger.LogInfo("DisconnectSensor");
            _sensorController.Close();
        }

        public SensorType GetSensorType()
        {
            _logger.LogDebug("GetSensorType");
            return _sensorController.SensorType;
        }

        public string GetMathModuleVersion()
        {
            _logger.LogDebug("GetMathModuleVersion");
            // The native call writes the version text into this builder; its capacity of 32 is the
            // buffer size offered to it.
            var version = new System.Text.StringBuilder(32);
            MathModule.get_version(version);
            _logger.LogDebug("Math module version: " + version);
            return version.ToString();
        }

        /// <summary>
        /// Returns null until the first SetSettings, because the property getter passes _settings
        /// through unchanged.
        /// </summary>
        public MeasurementSettings? GetSettings()
        {
            _logger.LogInfo("GetSettings");
            return settings;
        }

        public int? GetLastReadSerialNumber()
        {
            return _lastReadSerialNumber;
        }

        public int GetDeviceSerialNumber()
        {
            // Guards only on the flag set by ConnectSensor. The value read is also cached for
            // GetLastReadSerialNumber.
            if (!sensorConnectionMade)
            {
                throw new SensorException(Properties.Resources.SensorNotConnected);
            }
            _lastReadSerialNumber = _sensorController.ReadSerialNumber(true);
            return _lastReadSerialNumber.Value;
        }

        /// <summary>
        /// Returns false instead of throwing when no controller was supplied.
        /// </summary>
        public bool HasSensorAuditLog()
        {
            return _sensorController != null && _sensorController.HasAuditLog();
        }

        public List<string> ReadAuditLog()
        {
            return _sensorController.ReadAuditLog();
        }

        public string GetSWVersion()
        {
            return _sensorController.ReadSWVersion();
        }

        // parameter newSettings (from server/API)
        public void SetSettings(MeasurementSettings newSettings, bool diagnosticsMode)
        {
            // The first call, and a later one with more input slots than the arrays hold, sizes all
            // arrays from this settings' deviceConfiguration. Other calls only refresh their
            // contents, so the sizes and n_compounds from the sizing settings stay in use.
            _logger.LogInfo("SetSettings");
            // The new settings are stored first so that the calls below, and every later session
            // call, read them through the property.
            settings = newSettings;
            _diagnosticsMode = diagnosticsMode;

            // Write sensor settings.
            _sensorController.WriteSensorSettings((uint)settings.deviceConfiguration.integration_time,
                (uint)settings.deviceConfiguration.heater_target_temp, (uint)settings.deviceConfiguration.ddc_range);

            if (settings != null)
            {
                currentMeasurementIndex = 0;
                // The per-sample lists and the auto-stop pause go with the slots: a session that ended
                // without EndMeasurement's reset (no sample, failed reference, analyser error) leaves none of its
                // scans, times or pause to the next one.
                _measurement_times.Clear();
                _sensor_values.Clear();
                _scans.Clear();
                AutoStopTriggered = 0;

                // For example, first settings with 10 slots allocate 10. Later settings with 20
                // slots reallocate, while settings with 5 keep the 10 slots and refresh only the
                // first 5.
                if (_structs_set == false || _math_inputs.Length < settings.deviceConfiguration.benchtop_math_module_input_size) // Init for the first time or for more slots
                {
                    InitStructs();
                    _structs_set = true;
                }
                else // Update care calibration vectors, settings etc
                {
                    UpdateStructs();
                }
            }
        }

        /// <summary>
        /// Allocates every array from deviceConfiguration and fills it. It runs on the first
        /// SetSettings and whenever more slots are needed, replacing the previous structs.
        /// </summary>
        private void InitStructs()
        {
            _logger.LogInfo("InitStructs");
            if (settings == null)
            {
                throw new SensorException(Properties.Resources.ErrorUnexpected);
            }

            _math_inputs = new Math_input[settings.deviceConfiguration.benchtop_math_module_input_size];
            _math_outputs = new Math_output[settings.deviceConfiguration.benchtop_math_module_input_size];
            _compounds = new Compound[settings.deviceConfiguration.n_compounds];
            // Cleared because the compound array is new and empty; CreateSBCCompounds sets it
            // again once all four compounds are filled.
            _compoundStructsSet = false;
            _compound_limits = new Compound_limit[settings.deviceConfiguration.n_compounds];
            _math_benchtop_output = new Math_benchtop_output(settings.deviceConfiguration.n_compounds);

            CreateMathErrorLimits();
            CreateCompoundLimits();
            // Runs after the allocations above because it writes into _compounds, _math_inputs and
            // _math_outputs. Each input receives the _compounds array filled in the same call.
            CreateInputOutputArrays();
        }

        /// <summary>
        /// Refreshes calibration data in the structs allocated by the last InitStructs, keeping
        /// their sizes.
        /// </summary>
        private void UpdateStructs()
        {
            if (settings == null)
            {
                throw new SensorException(Properties.Resources.ErrorUnexpected);
            }

            // Compounds are reconfigured for SBC calibration, and for GPR only when it carries an
            // SBC block. A GPR calibration without one leaves the compounds as they were.
            if (settings.calibrationVectors.calibration_type?.ToLower() != "gpr" || HasSbcCalibrationForGpr())
            {
                UpdateCompoundsForSBCCalibration();
            }

            // Limits and inputs are refreshed for every calibration type.
            UpdateCompoundLimitStructs();
            UpdateInputOutputStructs();
        }

        /// <summary>
        /// True only for a GPR calibration (case-insensitive) that also carries an SBC calibration
        /// block.
        /// </summary>
        private bool HasSbcCalibrationForGpr()
        {
            return settings?.calibrationVectors?.calibration_type?.Equals("gpr", StringComparison.OrdinalIgnoreCase) == true
                   && settings.calibrationVectors.sbc_calibration != null;
        }

        /// <summary>
        /// Returns the four SBC compound blocks in the fixed compound order. It throws
        /// InvalidOperationException when HasSbcCalibrationForGpr is false, so callers check that
        /// first.
        /// </summary>
        private (Sbc_Calibration_Compound Protein, Sbc_Calibration_Compound Moisture, Sbc_Calibration_Compound Carbohydrate, Sbc_Calibration_Compound Oil) GetSbcCompoundsFromGprCalibration()
        {
            if (!HasSbcCalibrationForGpr())
            {
                throw new InvalidOperationException("SBC calibration is not available for current GPR calibration");
            }

            var sbc = settings!.calibrationVectors.sbc_calibration!;
            return (sbc.Protein, sbc.Moisture, sbc.Carbohydrate, sbc.Oil);
        }

        /// <summary>
        /// Reconfigures the existing compounds in place from whichever source applies: the SBC
        /// block of a GPR calibration, or the separate SBC regression vectors with their
        /// corrections and moisture bases.
        /// </summary>
        private void UpdateCompoundsForSBCCalibration()
        {
            _logger.LogInfo("UpdateStructsForSBCCalibration");

            // The compounds are not yet filled, either on first use after InitStructs or after an
            // earlier attempt was skipped for missing vectors, so they are built instead.
            if (_compoundStructsSet == false)  // if this is the fist time, we don't need to do this
            {
                CreateSBCCompounds();
                return;
            }

            if (HasSbcCalibrationForGpr())
            {
                var sbc = GetSbcCompoundsFromGprCalibration();
                // The SBC block's compounds get an identity correction (slope 1.0, offset 0.0).
                // They take their moisture basis name and value straight from the block, not
                // through ConvertBasisValueToBasisName.
                _compounds[0].SetupForCalibration(
                    "protein",
                    sbc.Protein.regression_vector,
                    sbc.Protein.mg_slope,
                    sbc.Protein.mg_offset,
                    sbc.Protein.percentage_slope,
                    sbc.Protein.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Protein.moisture_basis_name,
                    sbc.Protein.moisture_basis_value);

                _compounds[1].SetupForCalibration(
                    "moisture",
                    sbc.Moisture.regression_vector,
                    sbc.Moisture.mg_slope,
                    sbc.Moisture.mg_offset,
                    sbc.Moisture.percentage_slope,
                    sbc.Moisture.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Moisture.moisture_basis_name,
                    sbc.Moisture.moisture_basis_value);

                _compounds[2].SetupForCalibration(
                    "carbohydrate",
                    sbc.Carbohydrate.regression_vector,
                    sbc.Carbohydrate.mg_slope,
                    sbc.Carbohydrate.mg_offset,
                    sbc.Carbohydrate.percentage_slope,
                    sbc.Carbohydrate.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Carbohydrate.moisture_basis_name,
                    sbc.Carbohydrate.moisture_basis_value);

                _compounds[3].SetupForCalibration(
                    "oil",
                    sbc.Oil.regression_vector,
                    sbc.Oil.mg_slope,
                    sbc.Oil.mg_offset,
                    sbc.Oil.percentage_slope,
                    sbc.Oil.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Oil.moisture_basis_name,
                    sbc.Oil.moisture_basis_value);
                // Returns so that the plain SBC setup below is not applied over the block's
                // values.
                return;
            }

            // Each moisture base becomes a (name, value) pair; for example, null gives ("wet", 0)
            // and 0.5 gives ("fixed", 50).
            var proteinMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Protein);
            var moistureMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Moisture);
            var carbohydrateMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Carbohydrate);
            var oilMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Oil);

            _compounds[0].SetupForCalibration("protein", settings.calibrationVectors.protein_regression_vector, settings.calibrationVectors.protein_mg_slope,
                settings.calibrationVectors.protein_mg_offset, settings.calibrationVectors.protein_percentage_slope, settings.calibrationVectors.protein_percentage_offset,
                settings.corrections.protein_percentage.slope, settings.corrections.protein_percentage.offset, proteinMoistureBase.Item1, proteinMoistureBase.Item2);
            _compounds[1].SetupForCalibration("moisture", settings.calibrationVectors.moisture_regression_vector, settings.calibrationVectors.moisture_mg_slope,
                settings.calibrationVectors.moisture_mg_offset, settings.calibrationVectors.moisture_percentage_slope, settings.calibrationVectors.moisture_percentage_offset,
                settings.corrections.moisture_percentage.slope, settings.corrections.moisture_percentage.offset, moistureMoistureBase.Item1, moistureMoistureBase.Item2);
            // Carbohydrate uses identity percentage scaling and identity correction (1.0 and 0.0
            // both times), so only its regression vector, mg slope and mg offset come from the
            // settings.
            _compounds[2].SetupForCalibration("carbohydrate", settings.calibrationVectors.carbohydrate_regression_vector, settings.calibrationVectors.carbohydrate_mg_slope,
                settings.calibrationVectors.carbohydrate_mg_offset, 1.0, 0.0,
                1.0, 0.0, carbohydrateMoistureBase.Item1, carbohydrateMoistureBase.Item2);
            _compounds[3].SetupForCalibration("oil", settings.calibrationVectors.oil_regression_vector, settings.calibrationVectors.oil_mg_slope,
                settings.calibrationVectors.oil_mg_offset, settings.calibrationVectors.oil_percentage_slope, settings.calibrationVectors.oil_percentage_offset,
                settings.corrections.oil_percentage.slope, settings.corrections.oil_percentage.offset, oilMoistureBase.Item1, oilMoistureBase.Item2);
        }

        /// <summary>
        /// Refreshes min/max in the existing limit structs in compound order; like the compound
        /// setup, it needs at least four entries.
        /// </summary>
        private void UpdateCompoundLimitStructs()
        {
            _compound_limits[0].SetupForCalibration(settings.calibrationSettings.calibration.protein_percentage_min, settings.calibrationSettings.calibration.protein_percentage_max);
            _compound_limits[1].SetupForCalibration(settings.calibrationSettings.calibration.moisture_percentage_min, settings.calibrationSettings.calibration.moisture_percentage_max);
            _compound_limits[2].SetupForCalibration(settings.calibrationSettings.calibration.carbohydrate_percentage_min, settings.calibrationSettings.calibration.carbohydrate_percentage_max);
            _compound_limits[3].SetupForCalibration(settings.calibrationSettings.calibration.oil_percentage_min, settings.calibrationSettings.calibration.oil_percentage_max);
        }

        /// <summary>
        /// Rebuilds the GPR block when needed and points every used slot at it, then refreshes the
        /// error limits and the benchtop output.
        /// </summary>
        private void UpdateInputOutputStructs()
        {
            // Create Gpr calibration
            IntPtr gprPtr = IntPtr.Zero;
            // For GPR, a fresh unmanaged copy of the calibration is allocated; for other types the
            // pointer stays IntPtr.Zero.
            if (settings.calibrationVectors.calibration_type?.ToLower() == "gpr")
            {
                _gpr_calibration = new Gpr_calibration(settings.calibrationVectors, settings.moistureBase, settings.corrections);
                gprPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_gpr_calibration));
                Marshal.StructureToPtr(_gpr_calibration, gprPtr, false);
            }

            // Every input holds the same block, which the loop below replaces, so it is freed once
            // here.
            Marshal.FreeHGlobal(_math_inputs[0].gpr_calibration);
            // Runs over the current settings' slot count, which may be smaller than the array;
            // slots beyond it keep their earlier configuration.
            for (var i = 0; i < settings.deviceConfiguration.benchtop_math_module_input_size; i++)
            {
                _math_inputs[i].SetupForCalibration(settings.deviceSettings.wavelength_axis_vector.values,
                    settings.calibrationVectors.calibration_wavelength_axis_vector.values,
                    gprPtr, settings.calibrationVectors.calibration_type?.ToLower() ?? "sbc");
            }

            // Only the Mahalanobis values and the total mg range are passed here.
            // ChangeCalibration is not given kernel temperature limits, so those set in
            // CreateMathErrorLimits remain.
            _math_error_limits.ChangeCalibration(
                settings.calibrationSettings.calibration.mahalanobis_mean,
                settings.calibrationSettings.calibration.mahalanobis_matrix,
                settings.calibrationSettings.calibration.mahalanobis_test_limit,
                settings.calibrationSettings.calibration.total_mg_min,
                settings.calibrationSettings.calibration.total_mg_max
            );

            // Resets the shared benchtop output for the current settings' compound count.
            _math_benchtop_output.Clear(settings.deviceConfiguration.n_compounds);
        }

        /// <summary>
        /// Builds the GPR block if needed, the compounds, and a new input and output for each slot.
        /// </summary>
        private void CreateInputOutputArrays()
        {
            _logger.LogDebug("CreateInputOutputArrays");
            // Throws SensorException when device settings are missing, before any struct is built.
            if (settings?.deviceSettings == null)
            {
                throw new SensorException(Properties.Resources.ErrorUnexpected);
            }
            var deviceConfig = settings.deviceConfiguration;
            // A missing calibration type is treated as SBC, and this lowercase name is what each
            // input receives.
            string calibrationType = settings.calibrationVectors.calibration_type?.ToLower() ?? "sbc";
            IntPtr gprPtr = IntPtr.Zero;
            // GPR gets one unmanaged copy of the calibration that every slot shares. Compounds are
            // built only if the GPR calibration also carries an SBC block; otherwise the array
            // keeps default entries.
            if (calibrationType == "gpr")
            {
                _gpr_calibration = new Gpr_calibration(settings.calibrationVectors, settings.moistureBase, settings.corrections);
                gprPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_gpr_calibration));
                Marshal.StructureToPtr(_gpr_calibration, gprPtr, true);

                if (HasSbcCalibrationForGpr())
                {
                    CreateSBCCompounds();
                }
            }
            else
            {
                // Non-GPR types build compounds from the SBC regression vectors, unless
                // CreateSBCCompounds finds one of them missing.
                CreateSBCCompounds();
            }

            for (var i = 0; i < settings.deviceConfiguration.benchtop_math_module_input_size; i++)
            {
                // Each input gets the device geometry (pixels, scan counts, pixel window), both
                // wavelength axes, the smoothing and flow-rate factors, and the shared compounds
                // and GPR pointer.
                _math_inputs[i] = new Math_input(
                    deviceConfig.pixel_dimension, deviceConfig.number_of_scans_sample,
                    deviceConfig.number_of_scans_reference, deviceConfig.pixel_min, 
                    deviceConfig.pixel_max,  deviceConfig.percentages_average,
                    settings.deviceSettings.wavelength_axis_vector.values,
                    settings.calibrationVectors.calibration_wavelength_axis_vector.values,
                    deviceConfig.smoothing_parameter, deviceConfig.mg_to_flow_rate, 
                    deviceConfig.n_compounds, _compounds, gprPtr,
                    calibrationType);

                // Outputs are sized for n_compounds results and for per-scan values of
                // number_of_scans_sample scans.
                _math_outputs[i] = new Math_output(deviceConfig.n_compounds,
                    deviceConfig.pixel_dimension, deviceConfig.number_of_scans_sample);
            }
        }

        /// <summary>
        /// Fills all four compounds from the GPR calibration's SBC block when present, otherwise
        /// from the SBC regression vectors. It sets _compoundStructsSet only when it has filled
        /// them.
        /// </summary>
        private void CreateSBCCompounds()
        {
            _logger.LogDebug("CreateCompounds");
            if (settings == null)
            {
                throw new SensorException(Properties.Resources.ErrorUnexpected);
            }

            if (HasSbcCalibrationForGpr())
            {
                var sbc = GetSbcCompoundsFromGprCalibration();
                _compounds[0] = new Compound(
                    "protein",
                    sbc.Protein.regression_vector,
                    sbc.Protein.mg_slope,
                    sbc.Protein.mg_offset,
                    sbc.Protein.percentage_slope,
                    sbc.Protein.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Protein.moisture_basis_name,
                    sbc.Protein.moisture_basis_value);

                _compounds[1] = new Compound(
                    "moisture",
                    sbc.Moisture.regression_vector,
                    sbc.Moisture.mg_slope,
                    sbc.Moisture.mg_offset,
                    sbc.Moisture.percentage_slope,
                    sbc.Moisture.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Moisture.moisture_basis_name,
                    sbc.Moisture.moisture_basis_value);

                _compounds[2] = new Compound(
                    "carbohydrate",
                    sbc.Carbohydrate.regression_vector,
                    sbc.Carbohydrate.mg_slope,
                    sbc.Carbohydrate.mg_offset,
                    sbc.Carbohydrate.percentage_slope,
                    sbc.Carbohydrate.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Carbohydrate.moisture_basis_name,
                    sbc.Carbohydrate.moisture_basis_value);

                _compounds[3] = new Compound(
                    "oil",
                    sbc.Oil.regression_vector,
                    sbc.Oil.mg_slope,
                    sbc.Oil.mg_offset,
                    sbc.Oil.percentage_slope,
                    sbc.Oil.percentage_offset,
                    1.0,
                    0.0,
                    sbc.Oil.moisture_basis_name,
                    sbc.Oil.moisture_basis_value);
                _compoundStructsSet = true;
                return;
            }

            // If any regression vector is missing, setup is skipped entirely and
            // _compoundStructsSet stays false, so a later update tries again.
            if (settings.calibrationVectors.protein_regression_vector == null ||
                settings.calibrationVectors.moisture_regression_vector == null ||
                settings.calibrationVectors.carbohydrate_regression_vector == null ||
                settings.calibrationVectors.oil_regression_vector == null)
            {
                _logger.LogInfo("Skipping SBC compound init: regression vectors are missing");
                return;
            }

            var proteinMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Protein);
            var moistureMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Moisture);
            var carbohydrateMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Carbohydrate);
            var oilMoistureBase = ConvertBasisValueToBasisName(settings.moistureBase.Oil);

            _compounds[0] = new Compound("protein", settings.calibrationVectors.protein_regression_vector,
                settings.calibrationVectors.protein_mg_slope, settings.calibrationVectors.protein_mg_offset,
                settings.calibrationVectors.protein_percentage_slope, settings.calibrationVectors.protein_percentage_offset,
                settings.corrections.protein_percentage.slope, settings.corrections.protein_percentage.offset, proteinMoistureBase.Item1, proteinMoistureBase.Item2);
            _compounds[1] = new Compound("moisture", settings.calibrationVectors.moisture_regression_vector,
                settings.calibrationVectors.moisture_mg_slope, settings.calibrationVectors.moisture_mg_offset,
                settings.calibrationVectors.moisture_percentage_slope, settings.calibrationVectors.moisture_percentage_offset,
                settings.corrections.moisture_percentage.slope, settings.corrections.moisture_percentage.offset, moistureMoistureBase.Item1, moistureMoistureBase.Item2);
            _compounds[2] = new Compound("carbohydrate", settings.calibrationVectors.carbohydrate_regression_vector,
                settings.calibrationVectors.carbohydrate_mg_slope, settings.calibrationVectors.carbohydrate_mg_offset,
                1.0, 0.0,
                1.0, 0.0, carbohydrateMoistureBase.Item1, carbohydrateMoistureBase.Item2);
            _compounds[3] = new Compound("oil", settings.calibrationVectors.oil_regression_vector,
                settings.calibrationVectors.oil_mg_slope, settings.calibrationVectors.oil_mg_offset,
                settings.calibrationVectors.oil_percentage_slope, settings.calibrationVectors.oil_percentage_offset,
                settings.corrections.oil_percentage.slope, settings.corrections.oil_percentage.offset, oilMoistureBase.Item1, oilMoistureBase.Item2);
            _compoundStructsSet = true;
        }

        /// <summary>
        /// Creates the limit structs from the calibration's min/max percentages, in compound order.
        /// </summary>
        private void CreateCompoundLimits()
        {
            _logger.LogDebug("CreateCompoundLimits");
            _compound_limits[0] = new Compound_limit(settings.calibrationSettings.calibration.protein_percentage_min,
                settings.calibrationSettings.calibration.protein_percentage_max);
            _compound_limits[1] = new Compound_limit(settings.calibrationSettings.calibration.moisture_percentage_min,
                settings.calibrationSettings.calibration.moisture_percentage_max);
            _compound_limits[2] = new Compound_limit(settings.calibrationSettings.calibration.carbohydrate_percentage_min,
                settings.calibrationSettings.calibration.carbohydrate_percentage_max);
            _compound_limits[3] = new Compound_limit(settings.calibrationSettings.calibration.oil_percentage_min,
                settings.calibrationSettings.calibration.oil_percentage_max);
        }

        /// <summary>
        /// Builds the error limits from the calibration's Mahalanobis data, the compound limits,
        /// the total mg range, the device configuration and the kernel temperature limits.
        /// </summary>
        private void CreateMathErrorLimits()
        {
            _logger.LogDebug("CreateMathErrorLimits");

            // Fall back to default kernel temperature limits when missing
            const double defaultKernelTempLow = 10.0;
            const double defaultKernelTempHigh = 35.0;
            const double defaultKernelTempDeltaLimit = 10.0;

            var kernelTempLow = settings.calibrationSettings.calibration.kernel_temp_low_limit;
            var kernelTempHigh = settings.calibrationSettings.calibration.kernel_temp_high_limit;
            var kernelTempDeltaLimit = settings.calibrationSettings.calibration.kernel_temp_delta_limit;

            // Zero counts as missing, so a configured 0 cannot be used. For example, a low limit
            // of 0 and a null high limit become 10.0 and 35.0, while a delta of 4 stays 4.
            if (kernelTempLow == null || kernelTempLow == 0.0)
            {
                kernelTempLow = defaultKernelTempLow;
            }
            if (kernelTempHigh == null || kernelTempHigh == 0.0)
            {
                kernelTempHigh = defaultKernelTempHigh;
            }
            if (kernelTempDeltaLimit == null || kernelTempDeltaLimit == 0.0)
            {
                kernelTempDeltaLimit = defaultKernelTempDeltaLimit;
            }

            // The kernel temperature limits are set only here, so they come from the settings that
            // last sized the arrays.
            _math_error_limits = new Math_error_limits(
                settings.calibrationSettings.calibration.mahalanobis_mean,
                settings.calibrationSettings.calibration.mahalanobis_matrix,
                settings.calibrationSettings.calibration.mahalanobis_test_limit,
                _compound_limits,
                settings.calibrationSettings.calibration.total_mg_min,
                settings.calibrationSettings.calibration.total_mg_max,
                settings.deviceConfiguration,
                kernelTempLow.Value,
                kernelTempHigh.Value,
                kernelTempDeltaLimit.Value);
        }

        /// <summary>
        /// Starts a session after SetSettings: it probes for a temperature sensor, takes and tests
        /// the references, then signals readiness. An exception from the reference steps
        /// propagates, and onReady is not called.
        /// </summary>
        public void StartMeasuring(Action onReady)
        {
            _logger.LogDebug("StartMeasuring");
            _sensorHasTemperatureSensor = HasTemperatureSensor();
            TakeReference();
            TestReference();
            onReady.Invoke();
        }

        public bool HasTemperatureSensor()
        {
            var failAttempts = 0;
            var hasTemperatureSensor = false;
            // Makes up to five reads, and the first non-null reading ends the loop with true.
            // Without a controller all five rounds pass and the result is false.
            while (!hasTemperatureSensor && failAttempts < 5)
            {
                if (_sensorController != null)
                {
                    hasTemperatureSensor = _sensorController.TakeTemperature() != null;
                }
                failAttempts++;  // Increment failure counter if null
            }

            return hasTemperatureSensor;
        }

        /// <summary>
        /// Takes a dark reading with the lamp off, then a lit reading with the lamp on, both with
        /// number_of_scans_reference scans, and loads them into every used slot.
        /// </summary>
        private void TakeReference()
        {
            _logger.LogDebug("TakeReference");
            var scansPerMeasurement = settings.deviceConfiguration.number_of_scans_reference;

            // Each lamp change has its own wait time before the reading, so the dark reading is
            // taken unlit.
            _sensorController.SetLamp(false, settings.deviceConfiguration.lamp_status_wait_time_dark_ms);
            SensorMeasurement darkReference = _sensorController.TakeMeasurement(scansPerMeasurement, settings.deviceConfiguration.pixel_dimension);
            if (darkReference.scans == null)
            {
                throw new SensorException(Properties.Resources.ErrorStartingMeasurement);
            }

            _sensorController.SetLamp(true, settings.deviceConfiguration.lamp_status_wait_time_ms);
            SensorMeasurement reference = _sensorController.TakeMeasurement(scansPerMeasurement, settings.deviceConfiguration.pixel_dimension);
            if (reference.scans == null)
            {
                throw new SensorException(Properties.Resources.ErrorStartingMeasurement);
            }

            // Dark is added before reference, and EndMeasurement reads them back from positions 0
            // and 1.
            if (ShouldCollectScans)
            {
                _scans.Add(darkReference.scans);
                _scans.Add(reference.scans);
            }

            // Every slot gets the same dark and reference scans plus the lit reading's sensor
            // values, with no kernel temperature array.
            for (var i = 0; i < settings.deviceConfiguration.benchtop_math_module_input_size; i++)
            {
                Math_input mathInput = _math_inputs[i];
                Sensor_values sensor_values = new Sensor_values(reference.sensorValues.mainboard_temp,
                    reference.sensorValues.mcu_temp, reference.sensorValues.ntc1_temp,
                    reference.sensorValues.lamp_voltage, reference.sensorValues.lamp1_current, reference.sensorValues.lamp2_current, null);
                mathInput.SetReferenceData(sensor_values, darkReference.scans, reference.scans);
            }
        }

        /// <summary>
        /// Runs the native reference test on the current slot, which is 0 at session start, and
        /// fails the session if the first error code is nonzero.
        /// </summary>
        private void TestReference()
        {
            _logger.LogDebug("TestReference");
            var mathInput = _math_inputs[currentMeasurementIndex];
            var mathOutput = _math_outputs[currentMeasurementIndex];

            MathModule.run_test_reference(ref mathInput, ref mathOutput, ref _math_error_limits);

            // The output exposes 40 error codes. Only the first decides pass or fail; the rest go
            // into the log.
            var errorList = MUtils.ReadUint32Vector(mathOutput.errors, 40);
            if (errorList[0] != 0)
            {
                var errorListString = string.Join(",", errorList.Select(e => e.ToString(CultureInfo.InvariantCulture)));
                // Only the first 64 values of dark and reference are logged.
                var dark = MUtils.ReadDoubleVector(mathOutput.dark, 64);
                var reference = MUtils.ReadDoubleVector(mathOutput.reference, 64);
                _logger.LogError($"Reference measurement failed. Errors: {errorListString} Dark: {string.Join(",", dark)} Reference: {string.Join(",", reference)}");
                throw new ReferenceMeasurementException("Reference measurement failed");
            }
        }

        /// <summary>
        /// Takes one sample into the next slot and runs the per-sample and windowed calculations.
        /// It returns null while auto-stop has paused the session, otherwise the Process tuple.
        /// Once currentMeasurementIndex reaches the slot count, indexing the arrays throws
        /// IndexOutOfRangeException.
        /// </summary>
        public Tuple<UIMeasurement?, BenchtopOutPercentages, List<int>, int, string> TakeSampleMeasurement(bool autoStopEnabled)
        {
            if (AutoStopTriggered == 1)
            {
                _logger.LogDebug("TakeSampleMeasurement after measurement paused");
                return null!;
            }

            // A null measurement or null scans raise SensorException before any state changes.
            SensorMeasurement sample = _sensorController.TakeMeasurement(settings.deviceConfiguration.number_of_scans_sample, settings.deviceConfiguration.pixel_dimension)
                                       ?? throw new SensorException(Properties.Resources.ErrorUnexpected);

            if (sample.scans == null)
            {
                throw new SensorException(Properties.Resources.ErrorUnexpected);
            }

            if (ShouldCollectScans)
            {
                _scans.Add(sample.scans);
            }

            var mathInput = _math_inputs[currentMeasurementIndex];
            var mathOutput = _math_outputs[currentMeasurementIndex];
            // Default kernel temperature of 17 entries of -100, used on samples where no reading
            // is taken.
            double[] kernelTemperature = new double[17];

            for (int i = 0; i < 17; i++)
            {
                kernelTemperature[i] = -100;
            }

            // A reading is taken only on every _temperatureFrequency-th sample. If it returns
            // null, an empty array replaces the default.
            if (_sensorHasTemperatureSensor && currentMeasurementIndex % _temperatureFrequency == 0)
            {
                kernelTemperature = _sensorController.TakeTemperature() ?? Array.Empty<double>();
            }

            var sensor_values = new Sensor_values(sample.sensorValues.mainboard_temp,
              sample.sensorValues.mcu_temp, sample.sensorValues.ntc1_temp,
              sample.sensorValues.lamp_voltage,
              sample.sensorValues.lamp1_current, sample.sensorValues.lamp2_current,
              kernelTemperature);
            // Stored for EndMeasurement at the same index as the slot.
            _sensor_values.Add(new SensorValues
            {
                lamp1_current = sample.sensorValues.lamp1_current,
                lamp2_current = sample.sensorValues.lamp2_current,
                lamp_voltage = sample.sensorValues.lamp_voltage,
                mainboard_temp = sample.sensorValues.mainboard_temp,
                mcu_temp = sample.sensorValues.mcu_temp,
                ntc1_temp = sample.sensorValues.ntc1_temp,
                kernel_temp = kernelTemperature,
            });

            mathInput.SetSampleData(sensor_values, sample.scans);

            // The reference test runs again with the sample loaded, then the calculation fills
            // this slot's output.
            MathModule.run_test_reference(ref mathInput, ref mathOutput, ref _math_error_limits);
            MathModule.run_calculate(ref mathInput, ref mathOutput, ref _math_error_limits);

            // Count of filled slots including this one, 1-based: the third sample (index 2) passes
            // 3.
            uint measurementIndex = (uint)currentMeasurementIndex + 1;
            uint outlierDetectionMethod = (uint)settings.deviceConfiguration.math_module_outlier_method;
            uint autoStopNPoints = (uint)settings.deviceConfiguration.auto_stop_n_test_points;
            uint outputWindowSize = (uint)settings.deviceConfiguration.benchtop_output_window_size;

            unsafe
            {
                // The arrays are pinned so that the native calls get stable pointers to their
                // first elements and read the first measurementIndex slots; the arrays must not be
                // empty.
                fixed (Math_input* mathInputsPtr = &_math_inputs[0])
                fixed (Math_output* mathOutputsPtr = &_math_outputs[0])
                {
                    MathModule.run_benchtop_output(ref measurementIndex, ref outlierDetectionMethod,
                        ref outputWindowSize, mathInputsPtr, mathOutputsPtr, ref _math_benchtop_output);

                    // The result is stored before the autoStopEnabled check, so it is logged and
                    // range-checked even when auto-stop is off.
                    AutoStopTriggered = MathModule.run_benchtop_autostop(ref measurementIndex,
                        ref autoStopNPoints, mathInputsPtr, ref _math_error_limits);
                }
            }
            _logger.LogDebug("AutoStopTriggered: " + AutoStopTriggered);

            if (AutoStopTriggered < 0 || AutoStopTriggered > 1)
            {
                _logger.LogError("Invalid AutoStopTriggered value: " + AutoStopTriggered);
            }
            // With auto-stop disabled the result is forced to 0, so the session does not pause and
            // Process reports 0.
            if (!autoStopEnabled)
            {
                AutoStopTriggered = 0;
            }
            // Advanced before Process so that the next call uses the next slot; Process still gets
            // this slot's output.
            currentMeasurementIndex++;

            return Process(mathOutput, AutoStopTriggered);
        }

        /// <summary>
        /// Finishes the session with kernel temperature and lamp off, then builds one reference,
        /// one dark and one sample record per kept slot, plus per-scan percentages for each
        /// compound. The session state is reset before returning, on the NaN path as well.
        /// </summary>
        public Tuple<List<Measurement>, double?, double[], double[], double[], double[]> EndMeasurement(int sessionID, string sessionUuid)
        {
            // Used only under an attached debugger: any per-scan percentage outside 0 to 100 is
            // logged and raises SensorException.
            void ValidateScans(double[] scans)
            {
                // Check if any element is not within 0 and 100
                foreach (double scan in scans)
                {
                    if (scan < 0 || scan > 100)
                    {
                        _logger.LogError($"Invalid scan value: {scan}");
                        throw new SensorException(Properties.Resources.ErrorUnexpected);
                    }
                }
            }

            // Runs first, over all filled slots, while the slot index still holds the session's
            // sample count.
            var kernelTemp = runTemperatureCalculation();

            // The lamp is switched off even for an empty session.
            _sensorController.SetLamp(false, settings.deviceConfiguration.lamp_status_wait_time_ms);

            List<Measurement> measurements = new List<Measurement>();
            // With no samples it returns an empty list, a null kernel temperature and empty
            // arrays, without the reset further down; SetSettings clears whatever is left.
            if (currentMeasurementIndex == 0)
            {
                _logger.LogDebug("Skip collecting empty measurements");
                return new Tuple<List<Measurement>, double?, double[], double[], double[], double[]>(measurements, default, Array.Empty<double>(),
                    Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>());
            }

            // Dark, reference and the averaged scan count come from slot 0, since every slot
            // received the same references in TakeReference.
            var output = _math_outputs[0];
            var dark = MUtils.ReadDoubleVector(output.dark, 64);
            var reference = MUtils.ReadDoubleVector(output.reference, 64);
            var numberOfAveragedScans = MUtils.ReadUInt32(output.n_averaged_scans);

            var darkUuid = Guid.NewGuid().ToString();
            var referenceUuid = Guid.NewGuid().ToString();

            // Dark and reference records use the first sample's time. Their UUIDs link each sample
            // record back to them.
            var darkMeasurement = new Measurement
            {
                MeasuredAt = _measurement_times[0],
                MeasurementSessionID = sessionID,
                MeasurementSession = sessionUuid,
                Uuid = darkUuid,
                NumberOfValidScans = numberOfAveragedScans,
                Spectrum = string.Join(",", dark.Select(d => d.ToString(CultureInfo.InvariantCulture))),
                SpectrumType = "dark"
            };

            var referenceMeasurement = new Measurement
            {
                MeasuredAt = _measurement_times[0],
                MeasurementSessionID = sessionID,
                MeasurementSession = sessionUuid,
                NumberOfValidScans = numberOfAveragedScans,
                Uuid = referenceUuid,
                Spectrum = string.Join(",", reference.Select(d => d.ToString(CultureInfo.InvariantCulture))),
                SpectrumType = "reference"
            };

            // Reference is added before dark, so the returned list starts with reference, then
            // dark, then the samples.
            measurements.Add(referenceMeasurement);
            measurements.Add(darkMeasurement);

            // Attached only when at least the two reference scans were collected.
            if (ShouldCollectScans && _scans.Count >= 2)
            {
                darkMeasurement.Scans = _scans[0];
                referenceMeasurement.Scans = _scans[1];
            }

            List<double> proteinPercentages = new List<double>();
            List<double> moisturePercentages = new List<double>();
            List<double> carbohydratePercentages = new List<double>();
            List<double> oilPercentages = new List<double>();

            // Slots whose errors SkipMeasurementSave rejects are dropped entirely, including their
            // per-scan percentages.
            for (int i = 0; i < currentMeasurementIndex; i++)
            {
                var sampleOutput = _math_outputs[i];
                var errorList = MUtils.ReadUint32Vector(sampleOutput.errors, 40);
                string? error = null;
                var sensorValues = _sensor_values[i];

                if (errorList[0] != 0)
                {
                    // In debug mode no errored sample is skipped; each is kept together with its
                    // error codes.
                    if (!DEBUGMODE && Constants.SkipMeasurementSave(errorList, _diagnosticsMode))
                    {
                        _logger.LogDebug(
                            $"Skip measurement save {i}: Errors {string.Join(",", errorList)}");
                        continue;
                    }

                    // All 40 codes, zeros included, joined with commas.
                    error = string.Join(",", errorList);
                }

                // Four final percentages and mg values, in compound order.
                var percentages = MUtils.ReadDoubleVector(sampleOutput.percentages, 4);
                var mgs = MUtils.ReadDoubleVector(sampleOutput.mg, 4);
                var isOutlier = MUtils.ReadByte(sampleOutput.is_outlier);
                // A NaN in the final percentages or mg values aborts the whole call, after the
                // same reset as below.
                if (percentages.Any(double.IsNaN) || mgs.Any(double.IsNaN))
                {
                    currentMeasurementIndex = 0;
                    _measurement_times.Clear();
                    _sensor_values.Clear();
                    _scans.Clear();
                    AutoStopTriggered = 0;
                    _debugErrorString = "";
                    throw new SensorException(Properties.Resources.ErrorUnexpected);
                }

                // The averaged sample spectrum is saved as its first 64 values.
                var averagedScans = MUtils.ReadDoubleVector(sampleOutput.sample, 64);
                var nAveragedScans = MUtils.ReadUInt32(sampleOutput.n_averaged_scans);

                // Per-scan percentages as a number_of_scans_sample by n_compounds matrix; only the
                // first nAveragedScans rows are read below.
                double[][] values = MUtils.ReadDoubleMatrix(sampleOutput.percentages_scans, settings.deviceConfiguration.number_of_scans_sample,
                       settings.deviceConfiguration.n_compounds);

                if (nAveragedScans > settings.deviceConfiguration.number_of_scans_sample)
                {
                    _logger.LogError("N averaged scans > number_of_scans_sample");
                }

                for (int row = 0; row < nAveragedScans; row++)
                {
                    for (int col = 0; col < settings.deviceConfiguration.n_compounds; col++)
                    {
                        double value = values[row][col];
                        // A zero is taken as no value and skipped, a NaN is logged and skipped,
                        // and any other value is rounded to two decimals, so 12.3456 becomes
                        // 12.35.
                        if (value != 0)
                        {
                            if (double.IsNaN(value)) // corrupted percentages
                            {
                                _logger.LogError("Unexpected NaN value in percentagesScans");
                                continue;
                            }
                            value = Math.Round(value, 2);
                            // Columns past 3 match no case and are dropped.
                            switch (col)
                            {
                                case 0:
                                    proteinPercentages.Add(value);
                                    break;

                                case 1:
                                    moisturePercentages.Add(value);
                                    break;

                                case 2:
                                    carbohydratePercentages.Add(value);
                                    break;

                                case 3:
                                    oilPercentages.Add(value);
                                    break;
                            }
                        }
                    }
                }

                // Sample records carry UUID links to the session's dark and reference records;
                // OperatingVoltage is left null.
                var measurement = new Measurement
                {
                    MeasuredAt = _measurement_times[i],
                    Uuid = Guid.NewGuid().ToString(),
                    MeasurementSessionID = sessionID,
                    MeasurementSession = sessionUuid,
                    DarkMeasurement = darkUuid,
                    ReferenceMeasurement = referenceUuid,
                    Spectrum = string.Join(",", averagedScans.Select(d => d.ToString(CultureInfo.InvariantCulture))),
                    NumberOfValidScans = nAveragedScans,
                    SpectrumType = "sample",
                    ProteinMg = mgs[0],
                    MoistureMg = mgs[1],
                    CarbohydrateMg = mgs[2],
                    OilMg = mgs[3],
                    ProteinPercentage = percentages[0],
                    MoisturePercentage = percentages[1],
                    CarbohydratePercentage = percentages[2],
                    OilPercentage = percentages[3],
                    IsOutlier = isOutlier,
                    Errors = error,
                    OperatingVoltage = null,
                    MainboardTemperature = sensorValues.mainboard_temp,
                    LampVoltage = sensorValues.lamp_voltage,
                    NtcTemperature = sensorValues.ntc1_temp,
                };

                // Sample i's scans come after the dark and reference scans, at i + 2.
                if (ShouldCollectScans && _scans.Count > i + 2)
                {
                    measurement.Scans = _scans[i + 2];
                }

                measurements.Add(measurement);
            }

            // Debug mode writes the records to a JSON file before the reset.
            if (DEBUGMODE)
            {
                SaveMeasurementJson(measurements);
            }

            // Clears the per-session state so the next session starts at slot 0 with no leftover
            // times, sensor values, scans, pause or staging errors.
            currentMeasurementIndex = 0;
            _measurement_times.Clear();
            _sensor_values.Clear();
            _scans.Clear();
            AutoStopTriggered = 0;
            _debugErrorString = "";

            // Validation runs after the reset, so a failure still leaves the coordinator ready for
            // a new session.
            if (Debugger.IsAttached)
            {
                ValidateScans(proteinPercentages.ToArray());
                ValidateScans(moisturePercentages.ToArray());
                ValidateScans(carbohydratePercentages.ToArray());
                ValidateScans(oilPercentages.ToArray());
            }

            // The tuple carries the records, the kernel temperature (null when the native result
            // was NaN) and the per-scan percentages for protein, moisture, carbohydrate and oil.
            return new Tuple<List<Measurement>, double?, double[], double[], double[], double[]>(measurements, kernelTemp, proteinPercentages.ToArray(),
                moisturePercentages.ToArray(), carbohydratePercentages.ToArray(), oilPercentages.ToArray());
        }

        /// <summary>
        /// Turns one sample's output into display data: windowed statistics, the sample's own
        /// percentages when error-free, and the staging error log. It also records the sample time,
        /// so it must run once per sample to keep _measurement_times aligned with the slots.
        /// </summary>
        private Tuple<UIMeasurement?, BenchtopOutPercentages, List<int>, int, string> Process(Math_output output, int autoStop)
        {
            _logger.LogDebug("Process");

            if (settings == null)
            {
                throw new SensorException(Properties.Resources.ErrorUnexpected);
            }

            // Windowed statistics from the last run_benchtop_output, with n_compounds values each.
            var avg = MUtils.ReadDoubleVector(_math_benchtop_output.percentages_avg, settings.deviceConfiguration.n_compounds);
            var min = MUtils.ReadDoubleVector(_math_benchtop_output.percentages_min, settings.deviceConfiguration.n_compounds);
            var max = MUtils.ReadDoubleVector(_math_benchtop_output.percentages_max, settings.deviceConfiguration.n_compounds);
            var std = MUtils.ReadDoubleVector(_math_benchtop_output.percentages_std, settings.deviceConfiguration.n_compounds);

            var benchtopOutPercentages = new BenchtopOutPercentages(min, max, avg, std);

            var percentages = MUtils.ReadDoubleVector(output.percentages, settings.deviceConfiguration.n_compounds);
            var errorList = MUtils.ReadUint32Vector(output.errors, 40);

            _logger.LogDebug("Errors: " + string.Join(" ", errorList));


            if (ApplicationConstants.USE_STAGING) // collect errors as string
            {
                // Only nonzero codes are kept, or a single 0 when none remain; 40 codes whose only
                // nonzero entries are 12 and 7 give the line "12 7".
                List<uint> errors = errorList.Where(e => e != 0).ToList();
                if (errors.Count == 0)
                {
                    errors.Add(0);
                }
                _debugErrorString += string.Join(" ", errors) + "\n";
            }


            // Always returned empty.
            var possibleErrors = new List<int>();

            UIMeasurement? measurement = null;

            // The time is recorded even for errored samples, which keeps the list aligned with the
            // slots.
            var measurementTime = DateTime.Now.ToString("O");
            _measurement_times.Add(measurementTime);
            // A display value exists only when the first error code is 0, with percentages rounded
            // to one decimal.
            if (errorList[0] == 0)
            {
                measurement = new UIMeasurement
                {
                    MeasuredAt = measurementTime,
                    Protein = Math.Round(percentages[0], 1),
                    Moisture = Math.Round(percentages[1], 1),
                    Carbohydrate = Math.Round(percentages[2], 1),
                    Oil = Math.Round(percentages[3], 1),
                };
            }

            return new Tuple<UIMeasurement?, BenchtopOutPercentages, List<int>, int, string>(measurement, benchtopOutPercentages, possibleErrors, autoStop, _debugErrorString);
        }
        /// <summary>
        /// Returns corresponding moistureBase parameters <string "MoistureBasis", double moistureBase> a basis name: "dry", "wet", "fixed".
        /// </summary>
        /// <param name="value"></param>
        /// <returns>Moisture basis name.</returns>
        public static (string, double) ConvertBasisValueToBasisName(double? value)
        {
            // Null means wet basis, exactly 0 means dry basis, and any other value is a fixed
            // basis in percent, so 0.5 becomes ("fixed", 50).
            return value switch
            {
                null => ("wet", 0),
                0.0 => ("dry", 0),
                var v => ("fixed", v != null ? (double)v * 100 : 0.0),
            };
        }

        // print measurements to file
        private static void SaveMeasurementJson(List<Measurement> measurements)
        {
            // The file name has one-second resolution and WriteAllText replaces an existing file,
            // so two saves within the same second keep only the later one.
            var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            string filename = "debug_measurement_" + timestamp +  "_v1.json";
            // The debug folder under the application folder is created on first use.
            string debugPath = Path.Combine(ApplicationConstants.FullFolderPath, "measurement_debug");

            if (!Directory.Exists(debugPath))
            {
                Directory.CreateDirectory(debugPath);
            }

            string fullPath = Path.Combine(debugPath, filename);
            string json = JsonConvert.SerializeObject(measurements, Formatting.Indented);

            File.WriteAllText(fullPath, json);
        }

        /// <summary>
        /// Runs the native kernel temperature test over the filled slots and returns its result, or
        /// null when the result is NaN.
        /// </summary>
        private unsafe double? runTemperatureCalculation()
        {
            _logger.LogDebug("runTemperatureCalculation");

            // Count of filled slots, since EndMeasurement calls this before resetting the index.
            uint lastInputIndex = (uint)currentMeasurementIndex;
            fixed (Math_input* mathInputsPtr = &_math_inputs[0])
            fixed (Math_output* mathOutputsPtr = &_math_outputs[0])
            {
                MathModule.run_benchtop_kernel_temperature_test(ref lastInputIndex, mathInputsPtr,
                    mathOutputsPtr, ref _math_benchtop_output, ref _math_error_limits);
            }
            double kernelTemp = MUtils.ReadDouble(_math_benchtop_output.kernel_temp);
            _logger.LogDebug("Kernel temperature: " + kernelTemp);
            return double.IsNaN(kernelTemp) ? null : kernelTemp;
        }

        /// <summary>
        /// Computes hectolitre weight with mass correction switched on. The native call writes into
        /// the shared benchtop output, and its hectolitre field is returned.
        /// </summary>
        public double? runHectoLitreCalculation(double mass, double volumeLiters, string speciesName, string hectoLitreWeightUnit)
        {
            bool massCorrectionEnabled = true;
            MathModule.calculate_hectolitre_weight(ref mass, ref volumeLiters, speciesName, ref massCorrectionEnabled, hectoLitreWeightUnit, ref _math_benchtop_output);
            return MUtils.ReadDouble(_math_benchtop_output.hectolitre_weight);
        }


        // Access for unit tests
        public Math_input[] GetMathModuleInputs()
        { return _math_inputs; }
        /// <summary>
        /// Like the input accessor, it returns the live array rather than a copy.
        /// </summary>
        public Math_output[] GetMathModuleOutputs()
        { return _math_outputs; }
        public Compound[] GetMathModuleCompounds()
        { return _compounds; }
        public Compound_limit[] GetMathModuleCompoundLimits()
        { return _compound_limits; }
        public Math_benchtop_output GetMathModuleBenchtopOutput()
        { return _math_benchtop_output; }
    }
}
