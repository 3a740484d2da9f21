/*
 * The measure page's view model: it runs a session from a start button or a barcode scan through
 * choosing a calibration, applying settings on the analyser, a countdown, referencing and the
 * sample loop, then stores, uploads, shows and exports the result. State (StartingNewSession,
 * OngoingSession, ShowingOldSession) gates most public entry points, so a running session cannot
 * be restarted, replaced by SetSession or given another calibration. Analyser calls run on worker
 * threads through Task.Run, while bound properties and the chart change on the UI thread, directly
 * or through the dispatcher. The stop flag is shared between the SessionStoppedEvent handler and
 * the sample loop, and the last running statistics pass from the loop to EndSession. Scale
 * readings arrive as events and set the hectolitre weight, which is saved at once for a shown
 * session or stored when a running one ends.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using Microsoft.Win32;
using Newtonsoft.Json;
using torvebex.Cloud;
using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using torvebex.Sensor;
using torvebex.Utils;
using torvebex.Views;
using BenchtopOutPercentages = torvebex.Sensor.Models.BenchtopOutPercentages;
using Calibration = torvebex.Models.Calibration;
using Measurement = torvebex.Models.Measurement;

namespace torvebex.ViewModels;

/// <summary>
/// The measure page: starts a session (button or barcode), runs it on the analyser until it is
/// stopped or auto-stopped, stores and uploads it, and shows a session's results and details.
/// </summary>
public class MeasureViewModel : Screen,
    IHandle<SessionStoppedEvent>,
    IHandle<ScaleStepsCompletedEvent>,
    IHandle<ScaleStepsCancelledEvent>,
    IHandle<MeasureSettingsChangedEvent>,
    IHandle<BinSizeChangedEvent>
{
    private readonly IWindowManager _windowManager;
    /// <summary>
    /// The concrete DataService is used because the session, measurement and correction queries
    /// called here are not part of IDataService.
    /// </summary>
    private readonly DataService _dataService;
    private readonly AuditLogService _auditLogService;
    private readonly MeasurementCoordinator _measurementCoordinator;
    private readonly AppSettings _settings;
    private readonly ILoggerService _logger;
    private readonly IEventAggregator _eventAggregator;
    private readonly CloudService _cloudService;
    private readonly IScaleReader _scaleReader;

    /// <summary>
    /// Set by the stop button (SessionStoppedEvent) on the UI thread and read by the sample loop
    /// on a worker thread.
    /// </summary>
    private volatile bool _stopRequested;
    /// <summary>
    /// Written by TakeSamples on a worker thread after each sample and read by EndSession; reset to
    /// null at the start of each session, so null at the end means no sample produced statistics.
    /// </summary>
    private BenchtopOutPercentages? _lastStatistics;
    /// <summary>
    /// The open scale window, or null; MeasureHectolitre opens at most one, and the completed and
    /// cancelled handlers clear it.
    /// </summary>
    private ScaleStepsViewModel? _scaleSteps;

    public ICommand StartSessionCommand { get; }
    public ICommand SelectCalibrationCommand { get; }
    public ICommand SaveSessionDetailsCommand { get; }
    public ICommand MeasureHectolitreCommand { get; }
    public ICommand CreatePdfCommand { get; }
    public ICommand PrintPdfCommand { get; }

    public ChartViewModel ChartViewModel { get; }
    public MeasureStatusViewModel MeasureStatus { get; }

    public MeasureViewModel(
        IWindowManager windowManager,
        DataService dataService,
        AuditLogService auditLogService,
        MeasurementCoordinator measurementCoordinator,
        AppSettings settings,
        ILoggerService logger,
        IEventAggregator eventAggregator,
        CloudService cloudService,
        IScaleReader scaleReader,
        int? sessionId)
    {
        _windowManager = windowManager;
        _dataService = dataService;
        _auditLogService = auditLogService;
        _measurementCoordinator = measurementCoordinator;
        _settings = settings;
        _logger = logger;
        _eventAggregator = eventAggregator;
        _cloudService = cloudService;
        _scaleReader = scaleReader;

        // Both child view models get the same settings object, so a changed setting is seen on
        // their next read.
        ChartViewModel = new ChartViewModel(settings);
        MeasureStatus = new MeasureStatusViewModel(settings, eventAggregator);

        StartSessionCommand = new RelayCommand(StartSession);
        SelectCalibrationCommand = new RelayCommand(SelectCalibration);
        SaveSessionDetailsCommand = new RelayCommand(SaveSessionDetails);
        MeasureHectolitreCommand = new RelayCommand(MeasureHectolitre);
        CreatePdfCommand = new RelayCommand(CreatePdf);
        PrintPdfCommand = new RelayCommand(PrintPdf);

        // Handlers run on the publishing thread, as in MainViewModel.
        _eventAggregator.SubscribeOnPublishedThread(this);
        // Runs last because it fills ChartViewModel, MeasureStatus-independent bound values and
        // State, all of which must exist first.
        SetSession(sessionId);
    }

    #region Bound properties

    private SessionState _state;

    /// <summary>
    /// The setter also raises the three derived flags, so bindings on IsStartingNewSession,
    /// IsOngoingSession and IsShowingOldSession refresh together with State.
    /// </summary>
    public SessionState State
    {
        get => _state;
        private set
        {
            _state = value;
            NotifyOfPropertyChange(() => State);
            NotifyOfPropertyChange(() => IsStartingNewSession);
            NotifyOfPropertyChange(() => IsOngoingSession);
            NotifyOfPropertyChange(() => IsShowingOldSession);
        }
    }

    public bool IsStartingNewSession => State == SessionState.StartingNewSession;
    public bool IsOngoingSession => State == SessionState.OngoingSession;
    public bool IsShowingOldSession => State == SessionState.ShowingOldSession;

    /// <summary>
    /// Read from settings on every access; no change notification is raised when the setting
    /// changes.
    /// </summary>
    public bool BarcodeReaderAutoStart => _settings.BarcodeReaderAutoStart;

    private bool _sessionStartedWithBarcode;

    /// <summary>
    /// True once a scan started the session; MeasureView clears it each time it is shown.
    /// </summary>
    public bool SessionStartedWithBarcode
    {
        get => _sessionStartedWithBarcode;
        set
        {
            _sessionStartedWithBarcode = value;
            NotifyOfPropertyChange(() => SessionStartedWithBarcode);
        }
    }

    public bool ShowSimpleView => _settings.ShowSimpleView;
    /// <summary>
    /// Bound to the staging constant rather than to a user setting.
    /// </summary>
    public bool ShowErrorString => ApplicationConstants.USE_STAGING;
    public string HectolitreUnit => _settings.HectolitreWeightUnitString;

    /// <summary>
    /// Looks the selected calibration up among those of the last read serial number; gives "-" when
    /// none is selected or the stored uuid is not among them. Code that changes the selection must
    /// raise a notification for this property itself.
    /// </summary>
    public string CalibrationName =>
        GetCalibration(_settings.SelectedCalibration)?.DisplayName ?? "-";

    private MeasurementSession? _session;

    /// <summary>
    /// The stored session shown on the page; null while starting or running a new one.
    /// </summary>
    public MeasurementSession? Session
    {
        get => _session;
        private set
        {
            _session = value;
            NotifyOfPropertyChange(() => Session);
        }
    }

    /// <summary>
    /// Must be set before ShowValues runs, because ShowValues blanks OilValue according to it.
    /// </summary>
    private bool _hideOil;

    public bool HideOil
    {
        get => _hideOil;
        private set
        {
            _hideOil = value;
            NotifyOfPropertyChange(() => HideOil);
        }
    }

    /// <summary>
    /// These start empty, but the constructor's SetSession runs ShowValues, so the page shows "-"
    /// or stored values from the start.
    /// </summary>
    private string _proteinValue = "";
    private string _moistureValue = "";
    private string _carbohydrateValue = "";
    private string _oilValue = "";

    public string ProteinValue
    {
        get => _proteinValue;
        private set { _proteinValue = value; NotifyOfPropertyChange(() => ProteinValue); }
    }

    public string MoistureValue
    {
        get => _moistureValue;
        private set { _moistureValue = value; NotifyOfPropertyChange(() => MoistureValue); }
    }

    public string CarbohydrateValue
    {
        get => _carbohydrateValue;
        private set { _carbohydrateValue = value; NotifyOfPropertyChange(() => CarbohydrateValue); }
    }

    public string OilValue
    {
        get => _oilValue;
        private set { _oilValue = value; NotifyOfPropertyChange(() => OilValue); }
    }

    private List<AdditionalResult> _additionalResults = [];

    /// <summary>
    /// The setter also notifies ShowAdditionalResults, which is derived from the list's count.
    /// </summary>
    public List<AdditionalResult> AdditionalResults
    {
        get => _additionalResults;
        private set
        {
            _additionalResults = value;
            NotifyOfPropertyChange(() => AdditionalResults);
            NotifyOfPropertyChange(() => ShowAdditionalResults);
        }
    }

    public bool ShowAdditionalResults => AdditionalResults.Count > 0;

    private string _errorString = "";

    public string ErrorString
    {
        get => _errorString;
        private set { _errorString = value; NotifyOfPropertyChange(() => ErrorString); }
    }

    private string? _sessionName;
    private string? _sessionNotes;
    /// <summary>
    /// Set only by a stored session, ClearResults or the scale handler; the view cannot write it.
    /// </summary>
    private double? _hectolitre;

    public string? SessionName
    {
        get => _sessionName;
        set { _sessionName = value; NotifyOfPropertyChange(() => SessionName); }
    }

    public string? SessionNotes
    {
        get => _sessionNotes;
        set { _sessionNotes = value; NotifyOfPropertyChange(() => SessionNotes); }
    }

    public double? Hectolitre
    {
        get => _hectolitre;
        private set
        {
            _hectolitre = value;
            NotifyOfPropertyChange(() => Hectolitre);
            NotifyOfPropertyChange(() => HectolitreText);
            // The unit setting may have changed in the scale settings since the page was shown.
            NotifyOfPropertyChange(() => HectolitreUnit);
        }
    }

    /// <summary>
    /// One decimal in the current culture, for example 76.24 becomes "76.2" and null becomes "-".
    /// </summary>
    public string HectolitreText => Hectolitre?.ToString("0.0", CultureInfo.CurrentCulture) ?? "-";

    #endregion

    #region Session lifecycle

    /// <summary>
    /// Shows the stored session with that id, or an empty page ready for a new session when the
    /// id is null or not found. Ignored while a session runs.
    /// </summary>
    public void SetSession(int? sessionId)
    {
        _logger.LogDebug($"SetSession: {sessionId}");
        if (State == SessionState.OngoingSession) return;

        // A tuple of the session and its stored measurements, or null when the id is unknown; read
        // before switching to the UI thread.
        var stored = sessionId == null ? null : _dataService.GetMeasurementSession(sessionId.Value);
        // MainViewModel may call this from a worker thread; the charts and bound values change on
        // the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (stored == null)
            {
                // With no session, oil visibility follows the selected calibration; an unset
                // selection is passed as an empty string.
                ClearResults(_dataService.ShouldHideOilForCalibration(_settings.SelectedCalibration ?? ""));
                State = SessionState.StartingNewSession;
                return;
            }
            ShowStoredSession(stored.Item1, stored.Item2);
        });
    }

    private void ShowStoredSession(MeasurementSession session, List<Measurement> samples)
    {
        // Set first so ShowValues below blanks oil, and copied onto the session for the chart and
        // the report.
        HideOil = _dataService.ShouldHideOilForCalibration(session.Calibration);
        session.HideOil = HideOil;
        Session = session;
        // Only samples without errors, or with kernel temperature errors alone, reach the chart;
        // CreateAdditionalResults below still gets every stored measurement.
        var uiMeasurements = samples
            .Where(m => m.HasNoErrorsOrHasOnlyKernelTemperatureErrors())
            .Select(UIMeasurement.CreateFromMeasurement)
            .ToList();
        ChartViewModel.SetupForSession(session, uiMeasurements, HideOil);
        ShowValues(session.ProteinMean, session.MoistureMean, session.CarbohydrateMean, session.OilMean);
        AdditionalResults = CreateAdditionalResults(session, samples);
        SessionName = session.Name;
        SessionNotes = session.Notes;
        Hectolitre = session.Hectolitre;
        ErrorString = "";
        // State changes last, so the view switches once all values are filled.
        State = SessionState.ShowingOldSession;
    }

    private void ClearResults(bool hideOil)
    {
        Session = null;
        HideOil = hideOil;
        ChartViewModel.ClearCharts(hideOil);
        ShowValues(null, null, null, null);
        AdditionalResults = [];
        SessionName = null;
        SessionNotes = null;
        Hectolitre = null;
        ErrorString = "";
        // A new session may follow a calibration change, so the name is read again.
        NotifyOfPropertyChange(() => CalibrationName);
    }

    /// <summary>
    /// async void like the other button handlers: an unexpected exception reaches the
    /// dispatcher's handler.
    /// </summary>
    public async void StartSession()
    {
        // Cleared so the view can tell a button start from a barcode start.
        SessionStartedWithBarcode = false;
        await RunSession(null);
    }

    /// <summary>
    /// Called by MeasureView when a scan ends; the scanned value names the session.
    /// </summary>
    public async void StartNewSessionFromBarcode(string barcode)
    {
        _logger.LogDebug($"StartNewSessionFromBarcode: {barcode}");
        if (State == SessionState.OngoingSession) return;
        SessionStartedWithBarcode = true;
        await RunSession(barcode);
    }

    /// <summary>
    /// One whole session on the UI thread, with the analyser calls on worker threads: settings,
    /// start delay, dark and reference, samples until stopped or auto-stopped, then storing.
    /// </summary>
    private async Task RunSession(string? name)
    {
        // Checked here too because StartSession reaches this without its own check.
        if (State == SessionState.OngoingSession) return;

        // Done before any state change: closing the popup without a choice leaves the page as it
        // was and publishes no events.
        var calibration = await GetOrSelectCalibration();
        if (calibration == null) return;

        State = SessionState.OngoingSession;
        await _eventAggregator.PublishOnCurrentThreadAsync(new MeasurementEvent(true));
        ClearResults(_dataService.ShouldHideOilForCalibration(calibration.Uuid!));
        SessionName = name;
        // A stop requested during an earlier session or while idle would otherwise end this
        // session at once.
        _stopRequested = false;
        // Reset so EndSession can tell that no sample of this session produced statistics.
        _lastStatistics = null;
        try
        {
            // Runs on a worker thread because it reads the database and writes parameters to the
            // analyser; its SensorException for a missing analyser is caught below.
            var measurementSettings = await Task.Run(() => ApplySettings(calibration.Uuid!));
            if (measurementSettings == null)
            {
                CustomMessageBox.ShowErrorStatic(Resources.ErrorSettingsDownload, Resources.Error);
                // Returning still passes through finally, which puts the page back into
                // StartingNewSession.
                return;
            }

            // The auto-stop setting may have changed since the status was shown: its label and stop button follow it.
            MeasureStatus.Refresh();
            MeasureStatus.CurrentStatus = MeasurementStatus.WaitingDelay;
            // With a delay of 3 the status shows 3, 2 and 1, one second each, and a stop is
            // checked before each step; a delay of 0 or less skips the countdown.
            for (var seconds = _settings.SessionStartDelay; seconds > 0 && !_stopRequested; seconds--)
            {
                MeasureStatus.MeasureStatusContent = string.Format(Resources.SecondsFormat, seconds);
                await Task.Delay(1000);
            }
            // A stop during the countdown ends the session before any analyser measurement was
            // started.
            if (_stopRequested) return;

            MeasureStatus.CurrentStatus = MeasurementStatus.Referencing;
            MeasureStatus.MeasureStatusContent = Resources.Wait;
            // StartedAt is set here and overwritten by the callback below once referencing is
            // done.
            var session = CreateSession(calibration.Uuid!, measurementSettings);
            // StartMeasuring blocks the worker thread through dark and reference; its callback is
            // marshalled to the UI thread, where it sets the time origin and asks for the sample.
            await Task.Run(() => _measurementCoordinator.StartMeasuring(() =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Samples start now; the chart's time axis begins here.
                    session.StartedAt = DateTime.Now.ToString("O");
                    MeasureStatus.CurrentStatus = MeasurementStatus.PourSample;
                    MeasureStatus.MeasureStatusContent = "";
                })));

            // The maths module's input size caps the number of samples in one session.
            var maxSamples = measurementSettings.deviceConfiguration.benchtop_math_module_input_size;
            var samplesTaken = await Task.Run(() => TakeSamples(session, maxSamples));
            await EndSession(session, samplesTaken);
        }
        catch (ReferenceMeasurementException e)
        {
            _logger.LogError($"Reference measurement failed: {e.Message}");
            // No sample was taken: this turns the lamp off and resets the coordinator.
            await Task.Run(() => _measurementCoordinator.EndMeasurement(0, ""));
            CustomMessageBox.ShowErrorStatic(e.Message, Resources.Error);
        }
        catch (SensorException e)
        {
            _logger.LogError($"SensorException: {e.Message}");
            CustomMessageBox.ShowErrorStatic(e.Message, Resources.Error);
            // Published so other views learn that the analyser was lost when the session started.
            await _eventAggregator.PublishOnCurrentThreadAsync(
                new SensorStatusChangeReport(SensorStatus.DisconnectedWhenStartingMeasurement, null));
        }
        finally
        {
            // A session that did not reach the stored state leaves the page ready for a new one.
            if (State == SessionState.OngoingSession)
            {
                State = SessionState.StartingNewSession;
            }
            // Pairs with MeasurementEvent(true), which is published only after a calibration was
            // chosen.
            await _eventAggregator.PublishOnCurrentThreadAsync(new MeasurementEvent(false));
        }
    }

    /// <summary>
    /// The calibration in settings, or the one chosen in the popup when none is set (stored as the
    /// new setting). Null when the popup is closed without a choice.
    /// </summary>
    private async Task<Calibration?> GetOrSelectCalibration()
    {
        // Null also when the stored uuid is not among the connected device's calibrations, so the
        // popup opens in that case too.
        var calibration = GetCalibration(_settings.SelectedCalibration);
        if (calibration != null) return calibration;
        return await ChooseCalibration();
    }

    public async void SelectCalibration()
    {
        if (State == SessionState.OngoingSession) return;
        await ChooseCalibration();
    }

    private async Task<Calibration?> ChooseCalibration()
    {
        // The serial number may be null here; it is passed on unchanged.
        var calibrations = _dataService.GetCalibrationsForDevice(_measurementCoordinator.GetLastReadSerialNumber());
        Calibration? chosen = null;
        var popup = new CalibrationPopupViewModel(calibrations);
        // The last selection made before the popup closes wins; closing without one leaves chosen
        // null.
        popup.CalibrationSelected += (_, e) => chosen = e.SelectedCalibration;
        await _windowManager.ShowDialogAsync(popup);
        if (chosen != null)
        {
            _settings.SelectedCalibration = chosen.Uuid;
            NotifyOfPropertyChange(() => CalibrationName);
        }
        return chosen;
    }

    private Calibration? GetCalibration(string? uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return null;
        // The first calibration with a matching uuid is used.
        return _dataService.GetCalibrationsForDevice(_measurementCoordinator.GetLastReadSerialNumber())
            .FirstOrDefault(c => c.Uuid == uuid);
    }

    /// <summary>
    /// Loads the connected device's settings for the calibration into the coordinator and writes
    /// their parameters to the analyser. Null when the settings are missing; throws
    /// SensorException when no analyser was read.
    /// </summary>
    private MeasurementSettings? ApplySettings(string calibrationUuid)
    {
        // Null when no analyser has been read yet.
        var serialNumber = _measurementCoordinator.GetLastReadSerialNumber()
                           ?? throw new SensorException(Resources.SensorNotConnected);
        var measurementSettings = _dataService.GetDeviceSettings(serialNumber, calibrationUuid, _settings);
        if (measurementSettings == null) return null;
        // The coordinator keeps these settings; the scale handler reads them back through
        // GetSettings.
        _measurementCoordinator.SetSettings(measurementSettings, _settings.DiagnosticsMode);
        // Both audit writes run before every session and before a scale-triggered apply;
        // AuditLogService logs only fields that changed.
        _auditLogService.WriteCalibrationParameters(measurementSettings);
        _auditLogService.WriteUserParameters(new UserParameters(_measurementCoordinator.GetSWVersion(), _measurementCoordinator.GetMathModuleVersion(),
            ApplicationConstants.GetSoftwareVersion(), _settings.TemperatureUnitSetting.ToString(), _settings.UserId, _settings.UserPasswordChangedAt));
        return measurementSettings;
    }

    /// <summary>
    /// Copies the provenance of the result from the applied settings: calibration and vector
    /// versions, device configuration, wavelength axis, corrections and the four moisture bases.
    /// IsUploaded starts at 0 until an upload succeeds, and DeviceCorrection2 holds the factory
    /// correction.
    /// </summary>
    private MeasurementSession CreateSession(string calibrationUuid, MeasurementSettings measurementSettings)
    {
        var corrections = measurementSettings.corrections;
        return new MeasurementSession
        {
            StartedAt = DateTime.Now.ToString("O"),
            Uuid = Guid.NewGuid().ToString(),
            Calibration = calibrationUuid,
            IsUploaded = 0,
            CalibrationVersion = measurementSettings.calibrationVectors.version,
            Device = _measurementCoordinator.GetLastReadSerialNumber(),
            DeviceConfiguration = measurementSettings.deviceConfiguration.uuid,
            WavelengthAxisVector = measurementSettings.deviceSettings.wavelength_axis_vector.uuid,
            AreaCorrection = corrections.area_correction,
            DeviceCorrection = corrections.device_correction,
            DeviceCorrection2 = corrections.factory_correction,
            GrainNetworkCorrectionId = corrections.grain_network_correction_id,
            GrainNetworkDeviceCorrection = corrections.grain_network_device_correction,
            UserProteinPercentageOffset = corrections.user_protein_percentage_offset,
            UserMoisturePercentageOffset = corrections.user_moisture_percentage_offset,
            UserOilPercentageOffset = corrections.user_oil_percentage_offset,
            UserProteinPercentageSlope = corrections.user_protein_percentage_slope,
            UserMoisturePercentageSlope = corrections.user_moisture_percentage_slope,
            UserOilPercentageSlope = corrections.user_oil_percentage_slope,
            BenchtopVersion = ApplicationConstants.GetSoftwareVersion(),
            IntegrationRounds = measurementSettings.deviceConfiguration.number_of_scans_sample,
            CalibrationVectors = measurementSettings.calibrationVectors.uuid,
            ProteinFixedMoisturePercentage = measurementSettings.moistureBase.Protein,
            MoistureFixedMoisturePercentage = measurementSettings.moistureBase.Moisture,
            CarbohydrateFixedMoisturePercentage = measurementSettings.moistureBase.Carbohydrate,
            OilFixedMoisturePercentage = measurementSettings.moistureBase.Oil,
        };
    }

    /// <summary>
    /// Runs on a worker thread. Each slot of the maths module holds one sample, so the session
    /// also ends when all slots are used.
    /// </summary>
    private int TakeSamples(MeasurementSession session, int maxSamples)
    {
        // With maxSamples 30 the loop ends after 30 samples, or earlier on a stop, a null result
        // or the auto-stop flag; a null result is not counted.
        var samplesTaken = 0;
        while (!_stopRequested && samplesTaken < maxSamples)
        {
            var result = _measurementCoordinator.TakeSampleMeasurement(_settings.AutoStop);
            if (result == null) break;
            samplesTaken++;
            // Stored before the UI update, so EndSession has the statistics of the last counted
            // sample.
            _lastStatistics = result.Item2;
            // Invoke waits for the UI thread, so each sample is shown before the next one is
            // requested.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A sample with errors has no UI value; the running statistics still update.
                if (result.Item1 != null)
                {
                    ChartViewModel.AddMeasurement(result.Item1, session.StartedAt);
                }
                var statistics = result.Item2;
                ShowValues(statistics.ProteinMean, statistics.MoistureMean, statistics.CarbohydrateMean, statistics.OilMean);
                ErrorString = result.Item5;
            });
            // The sample that triggers auto-stop is counted and shown before the loop ends.
            if (result.Item4 == 1)
            {
                _logger.LogDebug("Session auto-stopped");
                break;
            }
        }
        return samplesTaken;
    }

    /// <summary>
    /// Stores the session and its measurements, uploads it when auto sync is on, shows the stored
    /// session and exports it as CSV when a path is set.
    /// </summary>
    private async Task EndSession(MeasurementSession session, int samplesTaken)
    {
        // Started and Ended bracket storing and uploading; finally sends Ended even on an early
        // return or an exception.
        await _eventAggregator.PublishOnCurrentThreadAsync(new MeasureCollectEvent(MeasurementCollectStatus.Started));
        try
        {
            // No session row is written when nothing was measured.
            if (samplesTaken == 0 || _lastStatistics == null)
            {
                // Nothing to store; this still turns the lamp off and resets the coordinator.
                await Task.Run(() => _measurementCoordinator.EndMeasurement(0, session.Uuid!));
                return;
            }

            // The running statistics of the last sample become the session's summary values.
            var statistics = _lastStatistics.Value;
            session.ProteinMin = statistics.ProteinMin;
            session.ProteinMax = statistics.ProteinMax;
            session.ProteinMean = statistics.ProteinMean;
            session.ProteinStdDev = statistics.ProteinStdDev;
            session.MoistureMin = statistics.MoistureMin;
            session.MoistureMax = statistics.MoistureMax;
            session.MoistureMean = statistics.MoistureMean;
            session.MoistureStdDev = statistics.MoistureStdDev;
            session.CarbohydrateMin = statistics.CarbohydrateMin;
            session.CarbohydrateMax = statistics.CarbohydrateMax;
            session.CarbohydrateMean = statistics.CarbohydrateMean;
            session.CarbohydrateStdDev = statistics.CarbohydrateStdDev;
            session.OilMin = statistics.OilMin;
            session.OilMax = statistics.OilMax;
            session.OilMean = statistics.OilMean;
            session.OilStdDev = statistics.OilStdDev;
            session.Name = SessionName;
            session.Notes = SessionNotes;
            session.Hectolitre = Hectolitre;
            // The new row id is needed before EndMeasurement, which tags the measurements with it.
            session.ID = _dataService.AddMeasurementSession(session);

            // The tuple holds the measurements, the temperature and the protein, moisture,
            // carbohydrate and oil histogram arrays, in that order.
            var result = await Task.Run(() => _measurementCoordinator.EndMeasurement(session.ID, session.Uuid!));
            var measurements = result.Item1;
            foreach (var measurement in measurements)
            {
                _dataService.AddMeasurement(measurement);
            }
            // Rows of other spectrum types are stored but not counted.
            session.NumberOfMeasurements = measurements.Count(m => m.SpectrumType == "sample");
            session.Temperature = result.Item2;
            // Each histogram is stored as a JSON array, for example [1.0,2.5].
            session.ProteinHistogramList = ToHistogramList(result.Item3);
            session.MoistureHistogramList = ToHistogramList(result.Item4);
            session.CarbohydrateHistogramList = ToHistogramList(result.Item5);
            session.OilHistogramList = ToHistogramList(result.Item6);
            _dataService.UpdateMeasurementSession(session);

            // Uploading comes before the read-back, so the shown session carries the stored
            // IsUploaded value.
            await UploadSession(session);

            // Read back as History opens it, so the page shows and exports what was stored.
            var stored = _dataService.GetMeasurementSession(session.ID);
            ShowStoredSession(stored.Item1, stored.Item2);
            // Runs after ShowStoredSession because ExportCsv reads the AdditionalResults it set.
            await ExportCsv(stored.Item1);
        }
        finally
        {
            await _eventAggregator.PublishOnCurrentThreadAsync(new MeasureCollectEvent(MeasurementCollectStatus.Ended));
        }
    }

    private static string ToHistogramList(double[] values)
    {
        return JsonConvert.SerializeObject(values);
    }

    private async Task UploadSession(MeasurementSession session)
    {
        // Without auto sync or internet the session stays with IsUploaded 0.
        if (!_settings.AutoSync || !_cloudService.IsInternetAvailable()) return;

        await _eventAggregator.PublishOnCurrentThreadAsync(new MeasureCollectEvent(MeasurementCollectStatus.Uploading));
        try
        {
            // On a MeasurementUploadException IsUploaded stays 0; other exception types are not
            // caught here.
            await _cloudService.UploadLabSessionWithAllMeasurements(session, _dataService.GetAllMeasurementsForSession(session.ID));
            // Marked only after the cloud call returned, as HistoryViewModel does.
            session.IsUploaded = 1;
            _dataService.UpdateMeasurementSession(session);
        }
        catch (MeasurementUploadException e)
        {
            _logger.LogError("UploadSession error: " + e.Message);
            // Server errors are shown as they are; other failures are wrapped in the cloud error
            // text.
            var errorMessage = e.IsServerError ? e.Message : string.Format(Resources.CloudError, e.Message);
            CustomMessageBox.ShowErrorStatic(errorMessage, Resources.Error);
        }
    }

    private async Task ExportCsv(MeasurementSession session)
    {
        // Export happens only when a path is set, and always appends to that file.
        if (string.IsNullOrEmpty(_settings.CsvFilePath)) return;

        // The shown session's additional results, the wet gluten mean first
        var glutenIsoMeanMap = new Dictionary<int, double?> { [session.ID] = AdditionalResults.FirstOrDefault()?.Mean };
        try
        {
            await CsvCreator.WriteMeasurementsToCsv([session], _settings.CsvFilePath, _settings,
                _dataService.GetHideOilCalibrationMap(), glutenIsoMeanMap, append: true);
        }
        catch (IOException e)
        {
            _logger.LogError("CSV export error: " + e.Message);
            CustomMessageBox.ShowErrorStatic(e.Message, Resources.Error);
        }
    }

    private List<AdditionalResult> CreateAdditionalResults(MeasurementSession session, List<Measurement> samples)
    {
        DeviceCorrection? correction = null;
        // A correction is looked up only when the session names one; it is passed on with the
        // protein moisture basis.
        if (!string.IsNullOrEmpty(session.DeviceCorrection))
            correction = _dataService.GetDeviceCorrection(session.DeviceCorrection);
        return AdditionalResult.CreateAdditionalResults(_settings, session.Calibration, samples, correction,
            session.ProteinFixedMoisturePercentage);
    }

    private void ShowValues(double? protein, double? moisture, double? carbohydrate, double? oil)
    {
        ProteinValue = FormatPercentage(protein);
        MoistureValue = FormatPercentage(moisture);
        CarbohydrateValue = FormatPercentage(carbohydrate);
        // Oil is blank, not "-", for calibrations that hide it.
        OilValue = HideOil ? "" : FormatPercentage(oil);
    }

    /// <summary>
    /// PercentageFormat is a composite format string; with "{0:0.0}", 12.34 shows as "12.3", and
    /// null shows as "-".
    /// </summary>
    private string FormatPercentage(double? value) =>
        value.HasValue ? string.Format(_settings.PercentageFormat, value) : "-";

    #endregion

    #region Session details, hectolitre weight, report

    /// <summary>
    /// Saves name, notes and hectolitre weight of the shown session, and offers them to the cloud
    /// when the session is uploaded. During a session they are kept for storing at its end.
    /// </summary>
    public async void SaveSessionDetails()
    {
        // Session is null while starting or running, so name and notes typed then stay in the
        // fields until EndSession copies them.
        if (Session == null) return;

        Session.Name = SessionName;
        Session.Notes = SessionNotes;
        Session.Hectolitre = Hectolitre;
        // The local row is written first; the cloud is patched only for sessions already uploaded.
        _dataService.UpdateSessionDetails(Session.ID, SessionName, SessionNotes, Hectolitre);

        if (Session.IsUploaded != 1) return;
        if (!_cloudService.IsInternetAvailable())
        {
            CustomMessageBox.ShowNoInternetStatic();
            return;
        }
        try
        {
            await _cloudService.PatchMeasurementSession(Session.Uuid!, Session.Name!, Session.Notes, Session.Hectolitre);
        }
        catch (MeasurementUploadException e)
        {
            var errorMessage = e.IsServerError ? e.Message : string.Format(Resources.CloudError, e.Message);
            CustomMessageBox.ShowErrorStatic(errorMessage, Resources.Error);
        }
    }

    public async void MeasureHectolitre()
    {
        // Only one scale window is open at a time.
        if (_scaleSteps != null) return;
        _scaleSteps = new ScaleStepsViewModel(_eventAggregator, _scaleReader, _logger);
        // Not modal: the result comes back through ScaleStepsCompletedEvent or
        // ScaleStepsCancelledEvent.
        await _windowManager.ShowWindowAsync(_scaleSteps);
    }

    public async void CreatePdf()
    {
        if (Session == null) return;
        var saveFileDialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = (string.IsNullOrWhiteSpace(Session.Name) ? Session.Uuid : Session.Name) + ".pdf"
        };
        if (saveFileDialog.ShowDialog() != true) return;
        CreatePdfReport().GeneratePdf(saveFileDialog.FileName);
    }

    public void PrintPdf()
    {
        if (Session == null) return;
        var fileName = Session.Uuid + ".pdf";
        // The temporary file is named by the session uuid.
        CreatePdfReport().GenerateDirectPrintPdf(Path.Combine(Path.GetTempPath(), fileName), fileName);
    }

    private PdfReport CreatePdfReport()
    {
        // The report takes the chart's measurements, which are only the samples shown on the
        // chart.
        return new PdfReport(Session!, ChartViewModel.Measurements.ToList(), AdditionalResults, _settings.UserEmail,
            _settings.PercentageFormat, HideOil);
    }

    #endregion

    #region Event handlers

    public Task HandleAsync(SessionStoppedEvent message, CancellationToken cancellationToken)
    {
        _logger.LogDebug("SessionStoppedEvent");
        // Only sets the flag: the countdown sees it within a second, the sample loop after the
        // current sample returns.
        _stopRequested = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The filled cup's mass less the cup tare gives the hectolitre weight for the container volume
    /// and the calibration's species.
    /// </summary>
    public Task HandleAsync(ScaleStepsCompletedEvent message, CancellationToken cancellationToken)
    {
        // Cleared whether or not a mass arrived, so a new scale window can open.
        _scaleSteps = null;
        if (message.FilledCupMass == null) return Task.CompletedTask;

        // The shown session's calibration, otherwise the selected one.
        var calibrationUuid = Session?.Calibration ?? _settings.SelectedCalibration;
        var measurementSettings = _measurementCoordinator.GetSettings();
        try
        {
            // The maths module holds the hectolitre result only once settings were applied; the
            // species comes from the calibration's vectors.
            if (measurementSettings?.calibrationVectors.calibration != calibrationUuid && calibrationUuid != null
                && State != SessionState.OngoingSession)
            {
                measurementSettings = ApplySettings(calibrationUuid);
            }
            if (measurementSettings == null)
            {
                CustomMessageBox.ShowErrorStatic(Resources.ErrorSettingsDownload, Resources.Error);
                return Task.CompletedTask;
            }
            // A filled cup of 812.4 less a tare of 112.4 gives 700.0; no tare set counts as 0.
            var mass = message.FilledCupMass.Value - (_settings.ScaleCupTare ?? 0);
            Hectolitre = _measurementCoordinator.runHectoLitreCalculation(mass, _settings.HectolitreContainerVolumeLiters,
                measurementSettings.calibrationVectors.species_name, _settings.HectolitreWeightUnitString);
        }
        catch (SensorException e)
        {
            // Raised by ApplySettings when no analyser was read, or by the calculation itself.
            CustomMessageBox.ShowErrorStatic(e.Message, Resources.Error);
            return Task.CompletedTask;
        }

        // A shown session keeps the new value at once; a running one stores it at its end.
        if (State == SessionState.ShowingOldSession)
        {
            // Not awaited, as SaveSessionDetails is async void.
            SaveSessionDetails();
        }
        return Task.CompletedTask;
    }

    public async Task HandleAsync(ScaleStepsCancelledEvent message, CancellationToken cancellationToken)
    {
        // Taken and cleared first, so a second cancel event does not close the window again.
        var scaleSteps = _scaleSteps;
        _scaleSteps = null;
        if (scaleSteps != null)
        {
            await scaleSteps.TryCloseAsync();
        }
    }

    public Task HandleAsync(MeasureSettingsChangedEvent message, CancellationToken cancellationToken)
    {
        // Resolution (percentage format), simple view, calibration and moisture bases: the shown
        // values, the calibration name and the chart's view choice are read again.
        NotifyOfPropertyChange(() => ShowSimpleView);
        NotifyOfPropertyChange(() => CalibrationName);
        ChartViewModel.SetSimplifiedView();
        // A shown session shows its stored means in the new format; a running session changes with
        // its next sample.
        if (Session != null && State == SessionState.ShowingOldSession)
        {
            ShowValues(Session.ProteinMean, Session.MoistureMean, Session.CarbohydrateMean, Session.OilMean);
        }
        return Task.CompletedTask;
    }

    public Task HandleAsync(BinSizeChangedEvent message, CancellationToken cancellationToken)
    {
        // Session is null while starting or running a session and is passed as it is.
        ChartViewModel.UpdateHistograms(Session);
        return Task.CompletedTask;
    }

    #endregion
}
