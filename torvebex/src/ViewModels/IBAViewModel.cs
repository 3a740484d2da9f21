/*
 * Lets the user view and edit the correction for one device and calibration pair: offsets and
 * slopes for protein, moisture and oil, plus two gluten offsets. Choosing a device rebuilds the
 * calibration list and selects a calibration. Choosing a calibration reads that calibration's
 * moisture bases from the settings and then fetches the stored correction from the cloud.
 * Assigning CurrentCorrection converts that correction into display text, and each text setter
 * parses its box back into a nullable number. ValidateIBAForm then enables saving only when every
 * value is valid and differs from the loaded correction. SaveDeviceCorrection converts the values
 * back, uploads them and syncs the device.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Caliburn.Micro;
using torvebex.Cloud;
using torvebex.Cloud.CloudModels;
using torvebex.Database;
using torvebex.Models;
using torvebex.Views;
using Calibration = torvebex.Models.Calibration;

namespace torvebex.ViewModels;

public class IBAViewModel : Screen
{
    private readonly AppSettings _settings;
    private readonly CloudService _cloudService;
    private readonly ILoggerService _logger;
    private readonly DataSync _dataSync;
    private readonly DataService _dataService;

    /// <summary>
    /// Inclusive bounds for every offset box. They apply through the TryValidateAndRound overload
    /// that takes no min or max.
    /// </summary>
    private const double IBA_MIN = -5;
    private const double IBA_MAX = 5;

    /// <summary>
    /// Inclusive range for the three slope boxes. It is used both to validate typed slopes and to
    /// clamp slopes coming from the server before they are shown.
    /// </summary>
    private const double SLOPE_MIN = 0.8;
    private const double SLOPE_MAX = 1.2;

    private ObservableCollection<Calibration>? _calibrations;

    public ObservableCollection<Calibration>? Calibrations
    {
        get => _calibrations;
        set
        {
            _calibrations = value;
            NotifyOfPropertyChange(() => Calibrations);
        }
    }

    public bool IsSyncing { get; set; }

    private Calibration? _selectedIBACalibration;

    /// <summary>
    /// Every assignment, even of the same calibration, starts a correction reload through
    /// OnIBACalibrationChange. That call is not awaited, so the setter returns before the load
    /// finishes. Assigning null only logs, because the handler returns early on a null uuid.
    /// </summary>
    public Calibration? SelectedIBACalibration
    {
        get => _selectedIBACalibration;
        set
        {
            _logger.LogDebug($"Selected IBA calibration: {value?.Uuid}");
            _selectedIBACalibration = value;
            NotifyOfPropertyChange(() => SelectedIBACalibration);

            // Call the change handler when the property changes
            OnIBACalibrationChange(value?.Uuid);
        }
    }

    private ObservableCollection<Device>? _devices;

    public ObservableCollection<Device>? Devices
    {
        get => _devices;
        set
        {
            _devices = value;
            NotifyOfPropertyChange(() => Devices);
        }
    }

    private Device? _selectedDevice;

    /// <summary>
    /// Rebuilds Calibrations for the new device's serial number. It keeps the previous calibration
    /// when the new list has one with the same Uuid, and otherwise picks the first entry, or null
    /// for an empty list. The reassignment at the end always triggers a reload, even when the Uuid
    /// did not change.
    /// </summary>
    public Device? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            _selectedDevice = value;
            NotifyOfPropertyChange(() => SelectedDevice);

            // Update Calibrations collection for the selected device
            var calibrationsForDevice = _dataService.GetCalibrationsForDevice(SelectedDevice?.SerialNumber);
            Calibrations = new ObservableCollection<Calibration>(calibrationsForDevice);

            // Select the same calibration as before if possible, else first in the list
            var newSelected = calibrationsForDevice.FirstOrDefault(c => c.Uuid == SelectedIBACalibration?.Uuid)
                              ?? calibrationsForDevice.FirstOrDefault();
            SelectedIBACalibration = newSelected;
        }
    }

    private string? _IBACreatedAt;

    public string? IBACreatedAt
    {
        get => _IBACreatedAt;
        set
        {
            _IBACreatedAt = value;
            NotifyOfPropertyChange(() => IBACreatedAt);
        }
    }

    private DeviceCorrectionResult? _currentCorrection;
    private bool _isDeviceCorrectionSaveEnabled;
    private bool _isGrainNetworkCorrection;

    /// <summary>
    /// Each numeric field pairs with the text field below it. The number is null whenever the text
    /// failed validation, and ValidateIBAForm refuses to enable saving while any of the eight
    /// numbers is null.
    /// </summary>
    private double? ProteinIBA;

    private string? proteinIBAValue;
    private double? MoistureIBA;
    private string? moistureIBAValue;
    private double? OilIBA;
    private string? oilIBAValue;
    private double? GlutenISOIBA;
    private string? glutenISOIBAValue;
    private double? GlutenGOSTIBA;
    private string? glutenGOSTIBAValue;
    private bool _showAdditionalSettings;

    private double? ProteinIBASlope;
    private string? proteinIBASlopeValue;
    private double? MoistureIBASlope;
    private string? moistureIBASlopeValue;
    private double? OilIBASlope;
    private string? oilIBASlopeValue;
    private bool _showOilIBA = false;
    private bool _showGlutenIBAs = false;
    private string? _ibaSaveStatus;
    private string? _ibaErrorStatus;

    /// <summary>
    /// Moisture bases as percentages, for example 12 rather than 0.12. OnIBACalibrationChange sets
    /// them before the correction is loaded. They stay 0 until then, and at 0 the offset conversion
    /// is the identity.
    /// </summary>
    private double proteinMoistureBase;
    private double oilMoistureBase;

    /// <summary>
    /// Converts a server-side protein/oil percentage offset into the equivalent UI (as-is, i.e. on the device's current
    /// moisture basis) value.
    ///
    /// Server percentage offsets are computed on a moisture-free basis, so the equivalent as-is change is the
    /// moisture-free offset scaled by the remaining dry matter fraction at the device's current moisture base.
    /// This is the exact inverse of the UI -> server conversion applied on save.
    /// </summary>
    private double OffsetToUIValue(double value, double moistureBase)
    {
        // For example, a server offset of 1.0 at a 12% moisture base gives 88 / 100 × 1.0 = 0.88
        // on screen.
        return (100d - moistureBase) / 100d * value;
    }

    public DeviceCorrectionResult? CurrentCorrection
    {
        get => _currentCorrection;
        set
        {
            // A null assignment throws before any field or text box changes.
            ArgumentNullException.ThrowIfNull(value);
            _logger.LogDebug("Current correction: " +
                             $"P_off={value.protein_percentage_offset}, " +
                             $"P_slope={value.protein_percentage_slope}, " +
                             $"M_off={value.moisture_percentage_offset}, " +
                             $"M_slope={value.moisture_percentage_slope}, " +
                             $"O_off={value.oil_percentage_offset}, " +
                             $"O_slope={value.oil_percentage_slope}, " +
                             $"GISO_off={value.gluten_iso_offset}, " +
                             $"GGOST_off={value.gluten_gost_offset}");

            // Convert server percentage offsets (moisture-free basis) into the as-is UI values at the device's
            // current moisture base, and round to 1dp for display.
            var proteinUIValue = OffsetToUIValue(value.protein_percentage_offset, proteinMoistureBase);
            // Setting the text runs its validating setter, which stores the parsed one-decimal
            // value in ProteinIBA. The next line then overwrites it with the unrounded value.
            // ValidateIBAForm compares ProteinIBA against this same unrounded conversion, so
            // without the overwrite a freshly loaded 0.88 would be stored as 0.9 and counted as a
            // user change.
            ProteinIBAValue = proteinUIValue.ToString("0.0", CultureInfo.InvariantCulture);
            ProteinIBA = proteinUIValue;

            // The interpolation formats with the current culture and may produce a comma. The
            // setter turns the comma back into a dot before parsing.
            MoistureIBAValue = $"{value.moisture_percentage_offset:0.0}";
            MoistureIBA = value.moisture_percentage_offset;

            var oilUIValue = OffsetToUIValue(value.oil_percentage_offset, oilMoistureBase);
            OilIBAValue = oilUIValue.ToString("0.0", CultureInfo.InvariantCulture);
            OilIBA = oilUIValue;

            GlutenGOSTIBAValue = $"{value.gluten_gost_offset:0.0}";
            GlutenGOSTIBA = value.gluten_gost_offset;

            GlutenISOIBAValue = $"{value.gluten_iso_offset:0.0}";
            GlutenISOIBA = value.gluten_iso_offset;

            // Slopes
            var proteinSlope = value.protein_percentage_slope == 0 ? 1.0 : value.protein_percentage_slope;
            var moistureSlope = value.moisture_percentage_slope == 0 ? 1.0 : value.moisture_percentage_slope;
            var oilSlope = value.oil_percentage_slope == 0 ? 1.0 : value.oil_percentage_slope;

            // clamp to editable range so imported BA values from Grain Network (which may
            // legitimately exceed these bounds) are surfaced as valid in the textboxes
            if (proteinSlope < SLOPE_MIN) proteinSlope = SLOPE_MIN;
            if (proteinSlope > SLOPE_MAX) proteinSlope = SLOPE_MAX;
            if (moistureSlope < SLOPE_MIN) moistureSlope = SLOPE_MIN;
            if (moistureSlope > SLOPE_MAX) moistureSlope = SLOPE_MAX;
            if (oilSlope < SLOPE_MIN) oilSlope = SLOPE_MIN;
            if (oilSlope > SLOPE_MAX) oilSlope = SLOPE_MAX;

            ProteinIBASlopeValue = proteinSlope.ToString("0.00", CultureInfo.InvariantCulture);
            ProteinIBASlope = proteinSlope;

            MoistureIBASlopeValue = moistureSlope.ToString("0.00", CultureInfo.InvariantCulture);
            MoistureIBASlope = moistureSlope;

            OilIBASlopeValue = oilSlope.ToString("0.00", CultureInfo.InvariantCulture);
            OilIBASlope = oilSlope;

            // The backing field is assigned only after all text setters have run. Their
            // ValidateIBAForm calls therefore compare against the previous correction, or return
            // early on the first load. This setter does not run validation against the new value
            // itself.
            _currentCorrection = value;
            // ValidateIBAForm clears this text while edits are pending and restores it when the
            // values match the correction again.
            IBACreatedAt = value.created_at.ToString();
            NotifyOfPropertyChange(() => CurrentCorrection);
        }
    }

    public bool IsGrainNetworkCorrection
    {
        get => _isGrainNetworkCorrection;
        // Set only while a correction is loaded. When true, ValidateIBAForm keeps saving disabled,
        // so the form acts as read-only.
        private set
        {
            _isGrainNetworkCorrection = value;
            NotifyOfPropertyChange(() => IsGrainNetworkCorrection);
        }
    }

    public bool IsDeviceCorrectionSaveEnabled
    {
        get => _isDeviceCorrectionSaveEnabled;
        set
        {
            _isDeviceCorrectionSaveEnabled = value;
            NotifyOfPropertyChange(() => IsDeviceCorrectionSaveEnabled);
        }
    }

    /// <summary>
    /// Validates against the offset bounds of plus or minus 5.
    /// </summary>
    private static string TryValidateAndRound(string? value, string compoundName, double precision,
        out double result)
    {
        return TryValidateAndRound(value, compoundName, precision, IBA_MIN, IBA_MAX, out result);
    }

    private static string TryValidateAndRound(string? value, string compoundName, double precision,
        double min, double max, out double result)
    {
        // On every failure path the out value stays 0.0, so callers must check the returned
        // message before using it.
        result = 0.0;

        // Parsing uses the invariant culture, so only a dot works as the decimal separator, which
        // is why every caller replaces commas first. A null or empty input fails here and returns
        // the parsing error.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var parsedValue))
        {
            // Check precision (within tolerance to account for floating-point representation)
            var remainder = Math.Abs(parsedValue) % precision;
            if (Math.Abs(remainder) < 1e-9 || Math.Abs(precision - remainder) < 1e-9)
            {
                // Check bounds
                if (parsedValue > max || parsedValue < min)
                {
                    return string.Format(Properties.Resources.IBAErrorOutOfBounds, compoundName, min, max);
                }

                result = parsedValue;
                // An empty string means success. Callers test it with string.IsNullOrEmpty.
                return "";
            }
            else
            {
                return string.Format(Properties.Resources.IBAErrorPrecision, compoundName, precision);
            }
        }

        return string.Format(Properties.Resources.IBAErrorParsingFailed, compoundName);
    }

    /// <summary>
    /// All editable boxes follow this pattern. The text is normalised to a dot, then validated on a
    /// 0.1 grid within plus or minus 5. The numeric field is set to the result, or to null on
    /// failure. The error line shows the latest edit's outcome, so a valid entry clears an error
    /// left by another box. The normalised text is stored and the form is revalidated.
    /// </summary>
    public string? ProteinIBAValue
    {
        get => proteinIBAValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.Protein, 0.1, out var result);
            if (string.IsNullOrEmpty(error))
            {
                ProteinIBA = result;
                IBAErrorStatus = "";
            }
            else
            {
                ProteinIBA = null;
                IBAErrorStatus = error;
            }

            proteinIBAValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => ProteinIBAValue);
        }
    }

    /// <summary>
    /// Moisture offsets go through no moisture-base conversion, so the typed value is compared and
    /// saved as it is.
    /// </summary>
    public string? MoistureIBAValue
    {
        get => moistureIBAValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.Moisture, 0.1, out var result);
            if (string.IsNullOrEmpty(error))
            {
                MoistureIBA = result;
                IBAErrorStatus = "";
            }
            else
            {
                MoistureIBA = null;
                IBAErrorStatus = error;
            }

            moistureIBAValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => MoistureIBAValue);
        }
    }

    public string? OilIBAValue
    {
        get => oilIBAValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.Oil, 0.1, out var result);
            if (string.IsNullOrEmpty(error))
            {
                OilIBA = result;
                IBAErrorStatus = "";
            }
            else
            {
                OilIBA = null;
                IBAErrorStatus = error;
            }

            oilIBAValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => OilIBAValue);
        }
    }

    /// <summary>
    /// Gluten offsets use a 0.5 grid, so 1.5 passes and 1.2 fails.
    /// </summary>
    public string? GlutenISOIBAValue
    {
        get => glutenISOIBAValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.WetGlutenISO, 0.5, out var result);
            if (string.IsNullOrEmpty(error))
            {
                GlutenISOIBA = result;
                IBAErrorStatus = "";
            }
            else
            {
                GlutenISOIBA = null;
                IBAErrorStatus = error;
            }

            glutenISOIBAValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => GlutenISOIBAValue);
        }
    }

    public bool ShowAdditionalSettings
    {
        get => _showAdditionalSettings;
        set
        {
            _showAdditionalSettings = value;
            NotifyOfPropertyChange(() => ShowAdditionalSettings);
        }
    }

    /// <summary>
    /// Slopes use a 0.01 grid and the slope range instead of the offset bounds, so 1.05 passes and
    /// 1.005 or 1.25 fails.
    /// </summary>
    public string? ProteinIBASlopeValue
    {
        get => proteinIBASlopeValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.Protein, 0.01,
                SLOPE_MIN, SLOPE_MAX, out var result);
            if (string.IsNullOrEmpty(error))
            {
                ProteinIBASlope = result;
                IBAErrorStatus = "";
            }
            else
            {
                ProteinIBASlope = null;
                IBAErrorStatus = error;
            }

            proteinIBASlopeValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => ProteinIBASlopeValue);
        }
    }

    public string? MoistureIBASlopeValue
    {
        get => moistureIBASlopeValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.Moisture, 0.01,
                SLOPE_MIN, SLOPE_MAX, out var result);
            if (string.IsNullOrEmpty(error))
            {
                MoistureIBASlope = result;
                IBAErrorStatus = "";
            }
            else
            {
                MoistureIBASlope = null;
                IBAErrorStatus = error;
            }

            moistureIBASlopeValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => MoistureIBASlopeValue);
        }
    }

    public string? OilIBASlopeValue
    {
        get => oilIBASlopeValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.Oil, 0.01,
                SLOPE_MIN, SLOPE_MAX, out var result);
            if (string.IsNullOrEmpty(error))
            {
                OilIBASlope = result;
                IBAErrorStatus = "";
            }
            else
            {
                OilIBASlope = null;
                IBAErrorStatus = error;
            }

            oilIBASlopeValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => OilIBASlopeValue);
        }
    }

    public string? GlutenGOSTIBAValue
    {
        get => glutenGOSTIBAValue;
        set
        {
            value = value?.Replace(',', '.');
            var error = TryValidateAndRound(value, Properties.Resources.WetGlutenGOST, 0.5, out var result);
            if (string.IsNullOrEmpty(error))
            {
                GlutenGOSTIBA = result;
                IBAErrorStatus = "";
            }
            else
            {
                GlutenGOSTIBA = null;
                IBAErrorStatus = error;
            }

            glutenGOSTIBAValue = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => GlutenGOSTIBAValue);
        }
    }

    /// <summary>
    /// Only controls visibility and triggers revalidation. ValidateIBAForm still requires the oil
    /// value to be valid even while it is hidden.
    /// </summary>
    public bool ShowOilIBA
    {
        get => _showOilIBA;
        set
        {
            _showOilIBA = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => ShowOilIBA);
        }
    }

    /// <summary>
    /// As with the oil flag, both gluten values must still be valid while they are hidden.
    /// </summary>
    public bool ShowGlutenIBAs
    {
        get => _showGlutenIBAs;
        set
        {
            _showGlutenIBAs = value;
            ValidateIBAForm();
            NotifyOfPropertyChange(() => ShowGlutenIBAs);
        }
    }

    public string? IBASaveStatus
    {
        get => _ibaSaveStatus;
        set
        {
            _ibaSaveStatus = value;
            NotifyOfPropertyChange(() => IBASaveStatus);
        }
    }

    public string? IBAErrorStatus
    {
        get => _ibaErrorStatus;
        set
        {
            _ibaErrorStatus = value;
            NotifyOfPropertyChange(() => IBAErrorStatus);
        }
    }

    /// <summary>
    /// Nothing is selected here, so no correction is loaded until SetState, OnLoaded or a selection
    /// change sets a calibration.
    /// </summary>
    public IBAViewModel(List<Device> devices, List<Calibration> calibrations, ILoggerService logger,
        CloudService cloudService, AppSettings settings, DataSync dataSync, DataService dataService)
    {
        _logger = logger;
        _cloudService = cloudService;
        _settings = settings;
        _dataSync = dataSync;
        _dataService = dataService;

        Devices = new ObservableCollection<Device>(devices);
        Calibrations = new ObservableCollection<Calibration>(calibrations);
    }

    public void SetState(Device? device, Calibration? calibration)
    {
        // The device setter already rebuilds the list, selects a calibration and starts a load.
        // The lines below only pick the requested calibration by Uuid, falling back to the first
        // one.
        SelectedDevice = device;
        var calibrationsForDevice = _dataService.GetCalibrationsForDevice(device?.SerialNumber);
        Calibrations = new ObservableCollection<Calibration>(calibrationsForDevice);
        calibration = Calibrations.FirstOrDefault(c => c.Uuid == calibration?.Uuid) ?? calibrationsForDevice.FirstOrDefault();
        // The device's choice has already loaded its correction; load again only for another calibration.
        if (calibration?.Uuid != SelectedIBACalibration?.Uuid)
            SelectedIBACalibration = calibration;
    }

    /// <summary>
    /// When no calibration is selected and the list is not empty, selecting the first entry starts
    /// the load through its setter, so the method returns early to avoid a second load. With an
    /// empty list, the handler below gets null and does nothing.
    /// </summary>
    public void OnLoaded()
    {
        if (SelectedIBACalibration == null)
        {
            if (Calibrations?.Count > 0)
            {
                SelectedIBACalibration = Calibrations[0];
                return;
            }
        }
        // Make sure the data is loaded when we navigate to this screen without changing calibration
        OnIBACalibrationChange(SelectedIBACalibration?.Uuid);
    }

    /// <summary>
    /// Called from setters without being awaited, so any exception not caught inside
    /// LoadDeviceCorrections surfaces on the returned task only.
    /// </summary>
    private async Task OnIBACalibrationChange(string? calibration)
    {
        _logger.LogDebug($"IBA calibration changed to {calibration}");

        if (calibration == null) return;

        // The moisture bases must be set before the load, because the CurrentCorrection setter and
        // ValidateIBAForm convert protein and oil offsets with them.
        var moistureBase = _settings.GetMoistureBase(calibration);
        // The setting holds a fraction, so it is scaled to a percentage, and 10% is used when none
        // is set.
        proteinMoistureBase = moistureBase.Protein * 100 ?? 10;
        oilMoistureBase = moistureBase.Oil * 100 ?? 10;

        await LoadDeviceCorrections();
    }

    public async Task SaveDeviceCorrection()
    {
        _logger.LogDebug("Save device correction");
        // Revalidates first, so an invalid or unchanged form cannot be saved even if the command
        // is invoked directly.
        ValidateIBAForm();
        if (!IsDeviceCorrectionSaveEnabled)
        {
            return;
        }

        if (SelectedDevice == null || SelectedIBACalibration == null)
        {
            _logger.LogError("Selected device or calibration is null");
            IBAErrorStatus = Properties.Resources.IBASaveFailedMessage;
            return;
        }

        // If any slope differs from 1, the user must confirm. Cancelling clears the save status
        // and saves nothing. The null-forgiving reads rely on the validation above, which leaves
        // saving disabled while any slope is null.
        if (CurrentCorrection != null && (
                Math.Abs(ProteinIBASlope!.Value - 1) > 1e-10 ||
                Math.Abs(MoistureIBASlope!.Value - 1) > 1e-10 ||
                Math.Abs(OilIBASlope!.Value - 1) > 1e-10))
        {
            var slopeWarning = new CustomMessageBox();
            slopeWarning.ConfigureConfirmWithCheckbox(
                Properties.Resources.IBAChangeSlopeTitle, Properties.Resources.IBAChangeSlopeMessage,
                Properties.Resources.Save, Properties.Resources.Cancel, Properties.Resources.IBAChangeSlopeCheckbox, true);
            if (slopeWarning.ShowAndAwaitResult() != CustomMessageBoxResult.Yes)
            {
                IBASaveStatus = "";
                return;
            }
        }

        try
        {
            IBASaveStatus = Properties.Resources.IBASaving;

            // The UI always shows the on-device moisture basis in effect at the time the BA was calibrated, and the
            // server always computes percentage offsets on a moisture-free basis. Convert accordingly on the way out.
            var proteinPercentageOffset = 100.0 / (100.0 - proteinMoistureBase) * ProteinIBA!.Value;
            var oilPercentageOffset = 100.0 / (100.0 - oilMoistureBase) * OilIBA!.Value;

            proteinPercentageOffset = Math.Round(proteinPercentageOffset, 2);
            oilPercentageOffset = Math.Round(oilPercentageOffset, 2);

            // Saving is disabled before the upload begins and is re-enabled only when a later
            // validation finds changes.
            IsDeviceCorrectionSaveEnabled = false;
            var newCorrection = new DeviceCorrectionResult
            {
                created_at = DateTime.Now,
                protein_percentage_offset = proteinPercentageOffset,
                protein_percentage_slope = ProteinIBASlope!.Value,
                moisture_percentage_offset = MoistureIBA!.Value,
                moisture_percentage_slope = MoistureIBASlope!.Value,
                oil_percentage_offset = oilPercentageOffset,
                oil_percentage_slope = OilIBASlope!.Value,
                gluten_gost_offset = GlutenGOSTIBA!.Value,
                gluten_iso_offset = GlutenISOIBA!.Value
            };
            Mouse.OverrideCursor = Cursors.Wait;
            // The correction is stored under the device serial number and the calibration Uuid,
            // the same key LoadDeviceCorrections reads.
            await _cloudService.UploadDeviceCorrectionToCloud(newCorrection, SelectedDevice!.SerialNumber,
                SelectedIBACalibration!.Uuid);

            IBASaveStatus = Properties.Resources.UpdatingMeasurementSettings;
            IsSyncing = true;
            // ConfigureAwait(false) lets the code after this await run off the UI thread. For that
            // reason the status text and cursor are set through the dispatcher.
            await _dataSync.SyncDevice(SelectedDevice).ConfigureAwait(false);
            IsSyncing = false;
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IBASaveStatus = Properties.Resources.IBASavedMessage;
                Mouse.OverrideCursor = Cursors.Arrow;
            });
            // Reassigning the saved correction rewrites every box from it. The following
            // validation then finds no differences, so saving stays disabled and the timestamp
            // reappears.
            CurrentCorrection = newCorrection;
            ValidateIBAForm();
        }
        catch (CloudErrorException e)
        {
            // Only CloudErrorException is caught here. The error line shows the failure message
            // with the exception text appended.
            _logger.LogError($"Cloud error: {e}");
            // The device sync resumes off the UI thread, so the cursor is reset through the dispatcher.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                IBASaveStatus = "";
                IBAErrorStatus = (Properties.Resources.IBASaveFailedMessage + e.Message);
                Mouse.OverrideCursor = Cursors.Arrow;
            });
        }
    }

    /// <summary>
    /// The correction is fetched from the cloud by device serial and calibration Uuid, and applied
    /// on the UI thread. Without both a device and a calibration selected it does nothing. Saving
    /// is disabled for the whole load.
    /// </summary>
    private async Task LoadDeviceCorrections()
    {
        _logger.LogDebug("Load device corrections");

        if (SelectedDevice == null || SelectedIBACalibration == null) return;

        IsDeviceCorrectionSaveEnabled = false;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            // When offline, the method returns before fetching. The boxes keep whatever correction
            // was shown before, and the load-failure message appears.
            if (!_cloudService.IsInternetAvailable())
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                IBAErrorStatus = Properties.Resources.IBALoadFailedMessage;
                return;
            }

            // With ConfigureAwait(false) the rest of this method may run on a worker thread, which
            // is why every UI update below goes through the dispatcher.
            var cloudCorrection = await _cloudService.GetDeviceCorrectionsForDevice(SelectedDevice.SerialNumber,
                SelectedIBACalibration.Uuid).ConfigureAwait(false);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                if (cloudCorrection != null)
                {
                    // The flag is set before CurrentCorrection, so the validation run by each box
                    // setter already treats a correction from a named Grain Network as read-only.
                    IsGrainNetworkCorrection = !string.IsNullOrEmpty(cloudCorrection.grain_network_name);
                    CurrentCorrection = cloudCorrection;
                }
                else
                {
                    IsGrainNetworkCorrection = false;
                    // With no stored correction, an identity correction is shown: zero offsets and
                    // unit slopes. Its created_at is left at the type's default.
                    CurrentCorrection = new DeviceCorrectionResult
                    {
                        protein_percentage_offset = 0,
                        protein_percentage_slope = 1,
                        moisture_percentage_offset = 0,
                        moisture_percentage_slope = 1,
                        oil_percentage_offset = 0,
                        oil_percentage_slope = 1,
                        gluten_gost_offset = 0,
                        gluten_iso_offset = 0
                    };
                }

                _logger.LogDebug("IsGrainNetwork: " + IsGrainNetworkCorrection);

                // Forced off after the boxes are filled, because a freshly loaded correction never
                // counts as an edit.
                IsDeviceCorrectionSaveEnabled = false;
                IBAErrorStatus = "";
                IBASaveStatus = "";

                // Oil and gluten boxes are shown only for calibrations whose Uuid appears in the
                // matching constant list.
                ShowOilIBA = ApplicationConstants.OIL_IBA_UUIDS.Contains(SelectedIBACalibration.Uuid);
                ShowGlutenIBAs = ApplicationConstants.GLUTEN_IBA_UUIDS.Contains(SelectedIBACalibration.Uuid);
            });
        }
        catch (CloudErrorException e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                _logger.LogError($"Cloud error: {e}");
                IBAErrorStatus = Properties.Resources.IBALoadFailedMessage;
            });
        }
        catch (Exception e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                _logger.LogError($"Unexpected correction load error: {e}");
                IBAErrorStatus = Properties.Resources.IBALoadFailedMessage;
            });
        }
    }

    /// <summary>
    /// Decides whether saving is allowed and keeps the error and timestamp texts in step with the
    /// box values.
    /// </summary>
    private void ValidateIBAForm()
    {
        // With no correction loaded there is nothing to compare against, so the enabled flag is
        // left unchanged.
        if (CurrentCorrection == null)
        {
            return;
        }

        if (IsGrainNetworkCorrection)
        {
            IsDeviceCorrectionSaveEnabled = false;
            return;
        }

        // The timestamp is cleared at the start of each check and restored at the end only when
        // nothing differs from the loaded correction.
        IBACreatedAt = "";

        // All eight values must have parsed, whether or not the oil and gluten boxes are visible.
        if (!ProteinIBA.HasValue || !MoistureIBA.HasValue || !OilIBA.HasValue ||
            !GlutenGOSTIBA.HasValue || !GlutenISOIBA.HasValue || !ProteinIBASlope.HasValue ||
            !MoistureIBASlope.HasValue || !OilIBASlope.HasValue)
        {
            IsDeviceCorrectionSaveEnabled = false;
            return;
        }

        // Reaching this point means every box parsed, so any error left from an earlier edit is
        // cleared.
        IBAErrorStatus = "";

        // Protein and oil are compared in on-screen units by converting the stored offset the same
        // way the CurrentCorrection setter does. The other values are compared directly. Any
        // difference above 1e-10 counts as a change.
        var proteinChanged =
            Math.Abs((double)ProteinIBA - OffsetToUIValue(CurrentCorrection.protein_percentage_offset, proteinMoistureBase)) > 1e-10;
        var moistureChanged =
            Math.Abs((double)MoistureIBA - CurrentCorrection.moisture_percentage_offset) > 1e-10;
        var oilChanged =
            Math.Abs((double)OilIBA - OffsetToUIValue(CurrentCorrection.oil_percentage_offset, oilMoistureBase)) > 1e-10;
        var glutenISOChanged = Math.Abs((double)GlutenISOIBA - CurrentCorrection.gluten_iso_offset) > 1e-10;
        var glutenGOSTChanged = Math.Abs((double)GlutenGOSTIBA - CurrentCorrection.gluten_gost_offset) > 1e-10;
        var proteinSlopeChanged = Math.Abs((double)ProteinIBASlope - CurrentCorrection.protein_percentage_slope) > 1e-10;
        var moistureSlopeChanged =
            Math.Abs((double)MoistureIBASlope - CurrentCorrection.moisture_percentage_slope) > 1e-10;
        var oilSlopeChanged = Math.Abs((double)OilIBASlope - CurrentCorrection.oil_percentage_slope) > 1e-10;

        IsDeviceCorrectionSaveEnabled = proteinChanged || moistureChanged || oilChanged || glutenISOChanged ||
                                        glutenGOSTChanged || proteinSlopeChanged || moistureSlopeChanged ||
                                        oilSlopeChanged;
        if (!IsDeviceCorrectionSaveEnabled)
        {
            IBACreatedAt = CurrentCorrection.created_at.ToString();
        }
    }
}
