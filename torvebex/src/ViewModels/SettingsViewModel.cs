using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Caliburn.Micro;
using torvebex.Cloud;
using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using torvebex.Sensor;
using torvebex.Utils;
using torvebex.Views;
using Microsoft.Win32;
using System.Diagnostics;
using Application = System.Windows.Application;
using Mouse = System.Windows.Input.Mouse;
using Cursors = System.Windows.Input.Cursors;

namespace torvebex.ViewModels;

/// <summary>
/// Represents the view model for the settings.
/// </summary>
public class SettingsViewModel : LanguageChangeViewModelBase
{
    private readonly AppSettings _settings;
    private readonly CloudService _cloudService;
    private readonly DataService _dataService;
    private readonly ILoggerService _logger;
    private readonly IEventAggregator _eventAggregator;
    private readonly DataSync _dataSync;
    private string _userEmail;
    private string _appUpdateStatus;
    private string _appUpdateCheckButtonText;
    private string _temperatureUnit;
    private string _csvFileName;
    private string _selectedFolder;
    private string _moistureBaseTitle;
    private CompoundMoistureBase _selectedProteinBase;
    private CompoundMoistureBase _selectedMoistureBase;
    private CompoundMoistureBase _selectedCarbohydrateBase;
    private CompoundMoistureBase _selectedOilBase;
    private ObservableCollection<CompoundMoistureBase> _proteinMoistureBases;
    private ObservableCollection<CompoundMoistureBase> _moistureMoistureBases;
    private ObservableCollection<CompoundMoistureBase> _carbohydrateMoistureBases;
    private ObservableCollection<CompoundMoistureBase> _oilMoistureBases;
    private string newAppUrl;
    private bool appUpdateAvailable;
    
    private readonly MeasurementCoordinator _measurementCoordinator;
    private bool _isLoading;
    private int _progress;
    private bool _hasAuditLog;
    private readonly IScaleReader _scaleReader;

    /// <summary>
    /// Gets a value indicating whether the China mode is activated.
    /// </summary>
    public bool ChinaModeActivated => false;
    
    /// <summary>
    /// Gets a value indicating whether MELLERIX is activated.
    /// </summary>
    public bool MellerixActivated => ApplicationConstants.MELLERIX;
    
    /// <summary>
    /// Gets or sets the user email.
    /// </summary>
    public string UserEmail
    {
        get => _userEmail;
        set
        {
            _userEmail = value;
            NotifyOfPropertyChange(() => UserEmail);
        }
    }

    /// <summary>
    /// Gets the software version.
    /// </summary>
    public string AppVersion => ApplicationConstants.GetSoftwareVersion();

    /// <summary>
    /// Gets or sets the application update status.
    /// </summary>
    public string AppUpdateStatus
    {
        get => _appUpdateStatus;
        set
        {
            _appUpdateStatus = value;
            NotifyOfPropertyChange(() => AppUpdateStatus);
        }
    }
    
    /// <summary>
    /// Gets or sets the application update check button text.
    /// </summary>
    public string AppUpdateCheckButtonText
    {
        get => _appUpdateCheckButtonText;
        set
        {
            _appUpdateCheckButtonText = value;
            NotifyOfPropertyChange(() => AppUpdateCheckButtonText);
        }
    }

    /// <summary>
    /// Gets or sets the last sync time.
    /// </summary>
    public string LastSyncTime
    {
        get
        {
            var lastSyncTimeString = _settings.LastSyncTime;
            // parse date time
            if (string.IsNullOrEmpty(lastSyncTimeString) || !DateTime.TryParse(lastSyncTimeString, out var lastSyncTime))
            {
                return Resources.Never;
            }

            return lastSyncTime.ToString(Resources.DateAndTimeFormat);
        }
        // The assigned value is discarded. Assigning anything only refreshes the display, which
        // always reads the time from settings.
        set => NotifyOfPropertyChange(() => LastSyncTime);
    }

    /// <summary>
    /// Gets the session start delay in seconds.
    /// </summary>
    public string SessionStartDelaySeconds
    {
        get
        {
            // Zero means no delay and gets its own text. Any other value is formatted as seconds,
            // e.g. 5 gives SecondsFormat filled with 5.
            if (_settings.SessionStartDelay == 0)
            {
                return Resources.SessionStartDelayNoDelay;
            }
            return string.Format(Resources.SecondsFormat, _settings.SessionStartDelay);
        }
    }

    /// <summary>
    /// Gets or sets the available bin sizes.
    /// </summary>
    public ObservableCollection<double> AvailableBinSizes { get; set; }

    /// <summary>
    /// Gets or sets the bin size.
    /// </summary>
    public double BinSize
    {
        get
        {
            var binSize = _settings.BinSize;
            // Every read of this getter publishes BinSizeChangedEvent, including the read a
            // binding makes after the setter's change notification.
            _eventAggregator.PublishOnCurrentThreadAsync(new BinSizeChangedEvent());
            return binSize;
        }
        set
        {
            _settings.BinSize = value;
            NotifyOfPropertyChange(() => BinSize);
        }
    }
    
    /// <summary>
    /// Gets or sets the available resolutions.
    /// </summary>
    public ObservableCollection<double> AvailableResolutions { get; set; }

    /// <summary>
    /// Gets or sets the resolution.
    /// </summary>
    public double Resolution
    {
        get => _settings.Resolution;
        set
        {
            _settings.Resolution = value;
            // The settings change event is published before the property notification. The method
            // is async void, so nothing waits for subscribers.
            ResolutionChange();
            NotifyOfPropertyChange(() => Resolution);
        }
    }
    
    /// <summary>
    /// Gets or sets the available temperature units.
    /// </summary>
    public ObservableCollection<string> AvailableTemperatureUnits { get; set; }
    
    /// <summary>
    /// Gets or sets the temperature unit.
    /// </summary>
    public string TemperatureUnit
    {
        get => _temperatureUnit;
        set
        {
            if (_temperatureUnit != value)
            {
                _temperatureUnit = value;
                // Enum.Parse throws for any text that is not a TemperatureUnit name. The offered
                // values come from the enum's own ToString, so they parse back.
                _settings.TemperatureUnitSetting = (AppSettings.TemperatureUnit)Enum.Parse(typeof(AppSettings.TemperatureUnit), value);
                NotifyOfPropertyChange(() => TemperatureUnit);
            }
        }
    }

    /// <summary>
    /// Gets or sets the session start delay.
    /// </summary>
    public int SessionStartDelay
    {
        get => _settings.SessionStartDelay;
        set
        {
            _settings.SessionStartDelay = value;
            NotifyOfPropertyChange(() => SessionStartDelay);
            // The display text is derived from this value, so it must be refreshed too.
            NotifyOfPropertyChange(() => SessionStartDelaySeconds);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to animate the graphs.
    /// </summary>
    public bool AnimateGraphs
    {
        get => _settings.AnimateGraphs;
        set
        {
            _settings.AnimateGraphs = value;
            NotifyOfPropertyChange(() => AnimateGraphs);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to show the simple view.
    /// </summary>
    public bool ShowSimpleView
    {
        get => _settings.ShowSimpleView;
        set
        {
            _settings.ShowSimpleView = value;
            ShowSimpleViewChanged();
            NotifyOfPropertyChange(() => ShowSimpleView);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to automatically stop the measurement.
    /// </summary>
    public bool AutoStop
    {
        get => _settings.AutoStop;
        set
        {
            _settings.AutoStop = value;
            NotifyOfPropertyChange(() => AutoStop);
        }
    }
    
    /// <summary>
    /// Gets or sets a value indicating whether to automatically sync data every day.
    /// </summary>
    public bool AutoSync
    {
        get => _settings.AutoSync;
        set
        {
            _settings.AutoSync = value;
            NotifyOfPropertyChange(() => AutoSync);
        }
    }
    
    /// <summary>
    /// Gets or sets a value indicating whether to activate diagnostics mode.
    /// </summary>
    public bool DiagnosticsMode
    {
        get => _settings.DiagnosticsMode;
        set
        {
            _settings.DiagnosticsMode = value;
            NotifyOfPropertyChange(() => DiagnosticsMode);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to automatically start the barcode reader.
    /// </summary>
    public bool BarcodeReaderAutoStart
    {
        get => _settings.BarcodeReaderAutoStart;
        set
        {
            _settings.BarcodeReaderAutoStart = value;
            NotifyOfPropertyChange(() => BarcodeReaderAutoStart);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to show the additional results.
    /// </summary>
    public bool ShowAdditionalResults
    {
        get => _settings.ShowAdditionalResults;
        set
        {
            _settings.ShowAdditionalResults = value;
            NotifyOfPropertyChange(() => ShowAdditionalResults);
        }
    }

    /// <summary>
    /// Gets the full path of the CSV file.
    /// </summary>
    public string FullCsvFilePath
    {
        get
        {
            // A null path means CSV export has no target, since UpdateCsvFilePath stores null
            // without a folder.
            if (_settings.CsvFilePath == null)
            {
                return "No file selected";
            }

            return _settings.CsvFilePath;
        }
    }
    
    /// <summary>
    /// Gets or sets the CSV file name.
    /// </summary>
    public string CsvFileName
    {
        get => _csvFileName;
        set
        {
            if (_csvFileName != value)
            {
                _csvFileName = value;
                UpdateCsvFilePath();
                NotifyOfPropertyChange(() => CsvFileName);
                // The full path is derived from folder and name, so it is refreshed with either.
                NotifyOfPropertyChange(() => FullCsvFilePath);
            }
        }
    }

    /// <summary>
    /// Gets or sets the selected folder path.
    /// </summary>
    public string SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (_selectedFolder != value)
            {
                _selectedFolder = value;
                UpdateCsvFilePath();
                NotifyOfPropertyChange(() => SelectedFolder);
                NotifyOfPropertyChange(() => FullCsvFilePath);
            }
        }
    }
    
    /// <summary>
    /// Gets or sets the calibrations.
    /// </summary>
    public List<Calibration> Calibrations { get; set; }

    /// <summary>
    /// Gets the selected calibration.
    /// </summary>
    public Calibration SelectedCalibration
    {
        get
        {
            // check if calibrations is empty
            if (Calibrations.Count == 0)
            {
                return null;
            }
            // This can still be null when the stored UUID matches none of the listed calibrations.
            return Calibrations.FirstOrDefault(c => c?.Uuid == _settings.SelectedCalibration);
        }
        set
        {
            // Null or a calibration without a UUID is ignored, so the stored selection can only be
            // replaced, never cleared, from here.
            if (value?.Uuid != null) OnCalibrationChange(value.Uuid);
        }
    }

    /// <summary>
    /// Gets a value indicating whether to lock the moisture base for the selected calibration.
    /// </summary>
    public bool LockMoistureBaseForSelectedCalibration
    {
        get
        {
            if (SelectedCalibration == null)
            {
                return false;
            }
            // Calibrations listed in NTEP_UUIDS lock the moisture base. With no calibration
            // nothing is locked.
            return ApplicationConstants.NTEP_UUIDS.Contains(SelectedCalibration.Uuid);
        }
    }
    
    /// <summary>
    /// Gets or sets the moisture base title.
    /// </summary>
    public string MoistureBaseTitle
    {
        get => _moistureBaseTitle;
        set
        {
            _moistureBaseTitle = value;
            NotifyOfPropertyChange(() => MoistureBaseTitle);
        }
    }
    
    /// <summary>
    /// Gets or sets the selected protein base.
    /// </summary>
    public CompoundMoistureBase SelectedProteinBase
    {
        get => _selectedProteinBase;
        set
        {
            _selectedProteinBase = value;
            NotifyOfPropertyChange(() => SelectedProteinBase);
            BaseChange();
        }
    }

    /// <summary>
    /// Gets or sets the selected moisture base.
    /// </summary>
    public CompoundMoistureBase SelectedMoistureBase
    {
        get => _selectedMoistureBase;
        set
        {
            _selectedMoistureBase = value;
            NotifyOfPropertyChange(() => SelectedMoistureBase);
            BaseChange();
        }
    }

    /// <summary>
    /// Gets or sets the selected carbohydrate base.
    /// </summary>
    public CompoundMoistureBase SelectedCarbohydrateBase
    {
        get => _selectedCarbohydrateBase;
        set
        {
            _selectedCarbohydrateBase = value;
            NotifyOfPropertyChange(() => SelectedCarbohydrateBase);
            BaseChange();
        }
    }

    /// <summary>
    /// Gets or sets the selected oil base.
    /// </summary>
    public CompoundMoistureBase SelectedOilBase
    {
        get => _selectedOilBase;
        set
        {
            _selectedOilBase = value;
            NotifyOfPropertyChange(() => SelectedOilBase);
            BaseChange();
        }
    }

    /// <summary>
    /// Gets or sets the protein moisture bases.
    /// </summary>
    public ObservableCollection<CompoundMoistureBase> ProteinMoistureBases
    {
        get => _proteinMoistureBases;
        set
        {
            _proteinMoistureBases = value;
            NotifyOfPropertyChange(() => ProteinMoistureBases);
        }
    }
    
    /// <summary>
    /// Gets or sets the moisture moisture bases.
    /// </summary>
    public ObservableCollection<CompoundMoistureBase> MoistureMoistureBases
    {
        get => _moistureMoistureBases;
        set
        {
            _moistureMoistureBases = value;
            NotifyOfPropertyChange(() => MoistureMoistureBases);
        }
    }
    
    /// <summary>
    /// Gets or sets the carbohydrate moisture bases.
    /// </summary>
    public ObservableCollection<CompoundMoistureBase> CarbohydrateMoistureBases
    {
        get => _carbohydrateMoistureBases;
        set
        {
            _carbohydrateMoistureBases = value;
            NotifyOfPropertyChange(() => CarbohydrateMoistureBases);
        }
    }

    /// <summary>
    /// Gets or sets the oil moisture bases.
    /// </summary>
    public ObservableCollection<CompoundMoistureBase> OilMoistureBases
    {
        get => _oilMoistureBases;
        set
        {
            _oilMoistureBases = value;
            NotifyOfPropertyChange(() => OilMoistureBases);
        }
    }

    /// <summary>
    /// Gets the IBA view model.
    /// </summary>
    public IBAViewModel IBAVm { get; }

    /// <summary>
    /// Gets the scale view model.
    /// </summary>
    public ScaleSettingsViewModel ScaleVm { get; }

    /// <summary>
    /// Gets or sets a value indicating whether the sensor is connected.
    /// </summary>
    public bool SensorConnected
    {
        get => _sensorConnected;
        set
        {
            _sensorConnected = value;
            NotifyOfPropertyChange(() => SensorConnected);
        }
    }

    /// <summary>
    /// Starts as connected; only a SensorException while reading the serial number in the
    /// constructor sets it false.
    /// </summary>
    private bool _sensorConnected = true;

    /// <summary>
    /// Gets or sets a value indicating whether it is loading.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            NotifyOfPropertyChange(() => IsLoading);
        }
    }

    /// <summary>
    /// Gets or sets the progress.
    /// </summary>
    public int Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            NotifyOfPropertyChange(() => Progress);
        }
    }
    
    /// <summary>
    /// True only when MELLERIX is set and the sensor reports an audit log, checked once in the
    /// constructor.
    /// </summary>
    public bool HasAuditLog
    {
        get => _hasAuditLog;
        set
        {
            _hasAuditLog = value;
            NotifyOfPropertyChange(() => HasAuditLog);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
    /// </summary>
    /// <param name="cloudService">The cloud service.</param>
    /// <param name="settings">The application settings.</param>
    /// <param name="dataService">The data service.</param>
    /// <param name="logger">The logger service.</param>
    /// <param name="eventAggregator">The event aggregator.</param>
    /// <param name="dataSync">The data sync service.</param>
    /// <param name="coordinator">The measurement coordinator.</param>
    /// <param name="scaleReader">The scale reader.</param>
    public SettingsViewModel(CloudService cloudService, AppSettings settings, DataService dataService,
        ILoggerService logger, IEventAggregator eventAggregator, DataSync dataSync,
        MeasurementCoordinator coordinator, IScaleReader scaleReader) : base(settings, logger)
    {
        _settings = settings;
        _cloudService = cloudService;
        _dataService = dataService;
        _logger = logger;
        _eventAggregator = eventAggregator;
        _dataSync = dataSync;
        _measurementCoordinator = coordinator;
        _scaleReader = scaleReader;
        
        UserEmail = _settings.UserEmail;
        
        try
        {
            // Only a SensorException marks the sensor as disconnected. Any other exception leaves
            // the constructor.
            var deviceSerialNumber = _measurementCoordinator.GetDeviceSerialNumber();
            Calibrations = _dataService.GetCalibrationsForDevice(deviceSerialNumber);
        }
        catch (SensorException)
        {
            Calibrations = new List<Calibration>();
            SensorConnected = false;
        }
        
        
        // Assigning the calibration that matches the stored UUID runs OnCalibrationChange. That
        // sets the moisture base title and the bases. If nothing matches, the setter ignores the
        // null and the title stays unset.
        SelectedCalibration = Calibrations.FirstOrDefault(c => c?.Uuid == _settings.SelectedCalibration);
        AppUpdateCheckButtonText = Resources.CheckForUpdate;

        AvailableBinSizes = new ObservableCollection<double>();
        foreach (var binSize in ApplicationConstants.DefaultBinSizes)
        {
            AvailableBinSizes.Add(binSize);
        }
        AvailableResolutions = new ObservableCollection<double>();
        foreach (var resolution in ApplicationConstants.AvailableResolutions)
        {
            AvailableResolutions.Add(resolution);
        }

        AvailableTemperatureUnits = new ObservableCollection<string>(); 
        AvailableTemperatureUnits.Add(AppSettings.TemperatureUnit.Celsius.ToString());
        AvailableTemperatureUnits.Add(AppSettings.TemperatureUnit.Fahrenheit.ToString());
        
        // The backing field is set directly so the constructor does not write the unit back to
        // settings.
        _temperatureUnit = _settings.TemperatureUnitSetting.ToString();
        InitializeCsvProperties(); 
        
        Device device = null;

        int? connectedSerialNumber = null;
        try 
        {
            // The serial number is read again, and here every exception is swallowed so that
            // device filtering still runs without a sensor.
            connectedSerialNumber = _measurementCoordinator.GetDeviceSerialNumber();
        }
        catch (Exception)
        {
            // Ignore this exception since it's expected when no device is connected
        }
        
        // If no serial number could be read, connectedSerialNumber stays null and no SerialNumber
        // equals it. Only the demo device with serial number 0 then survives the filter below.
        var ibaDevices = _dataService.GetDevices();

        // Do not allow selecting models without calibration
        ibaDevices = ibaDevices.Where(d => d.Calibrations != "").ToList();
        
        // Do not allow selecting devices that are not connected (except the demo device with serial number 0)
        ibaDevices = ibaDevices.Where(d => d.SerialNumber == connectedSerialNumber || d.SerialNumber == 0).ToList();

        IBAVm = new IBAViewModel(ibaDevices, Calibrations, logger, cloudService, settings, dataSync, dataService);
        ScaleVm = new ScaleSettingsViewModel(_settings, _scaleReader, _logger);
        
        // The connected device is preferred. Otherwise the first remaining device is used, which
        // is the demo device when nothing is connected.
        if(ibaDevices.Count > 0) 
        {
            device = ibaDevices
                .FirstOrDefault(d => d.SerialNumber == connectedSerialNumber);
            
            if (device == null)
            {
                device = ibaDevices.FirstOrDefault();
            }
        }
        else
        {
            _logger.LogInfo("No devices found");
        }

        SetupBasis();
        IBAVm.SetState(device, SelectedCalibration);
        // HasSensorAuditLog is only queried when MELLERIX is true, because && short-circuits.
        HasAuditLog = ApplicationConstants.MELLERIX && _measurementCoordinator.HasSensorAuditLog();
    }

    /// <summary>
    /// Called when the view is loaded.
    /// </summary>
    public void OnLoaded()
    {
    }

    /// <summary>
    /// Closes the view.
    /// </summary>
    public void Close()
    {
        // Closing is refused while the device view model is syncing.
        if (IBAVm.IsSyncing)
        {
            return;
        }
        
        Mouse.OverrideCursor = Cursors.Wait;
        // The publish is not awaited. The wait cursor is restored as soon as the call returns its
        // task.
        _eventAggregator.PublishOnCurrentThreadAsync(new SettingsFinalizedEvent());
        Mouse.OverrideCursor = Cursors.Arrow;
        TryCloseAsync();
    }
    
    protected override Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        // Unsubscribing and disposing only on close keeps the view model usable when it is
        // deactivated and shown again.
        if (close)
        {
            _eventAggregator.Unsubscribe(this);
            ScaleVm.Dispose();
        }

        return base.OnDeactivateAsync(close, cancellationToken);
    }
    
    /// <summary>
    /// Initializes the CSV properties.
    /// </summary>
    private void InitializeCsvProperties()
    {
        if (!string.IsNullOrWhiteSpace(_settings.CsvFilePath))
        {
            // Backing fields are written directly so that loading the stored path does not run
            // UpdateCsvFilePath and write the settings back.
            _selectedFolder = Path.GetDirectoryName(_settings.CsvFilePath);
            _csvFileName = Path.GetFileName(_settings.CsvFilePath);
        }
        else
        {
            _selectedFolder = null;
            _csvFileName = "measurements.csv";
        }
        
        NotifyOfPropertyChange(() => SelectedFolder);
        NotifyOfPropertyChange(() => CsvFileName);
        NotifyOfPropertyChange(() => FullCsvFilePath);
    }
    
    /// <summary>
    /// Checks for application updates.
    /// </summary>
    public async void CheckUpdate()
    {
        // Once an update has been found, the same button downloads it instead of checking again.
        // The flag is never reset here.
        if (appUpdateAvailable)
        {
            DownloadUpdate();
            return;
        }
        
        AppUpdateStatus = Resources.Checking;
        if(!_cloudService.IsInternetAvailable())
        {
            CustomMessageBox.ShowNotificationStatic(Resources.NoInternetMessage, Resources.NoInternetTitle);
            return;
        }
        newAppUrl = await _dataSync.CheckAppUpdateAvailable();
        // A null URL means no newer version is available.
        appUpdateAvailable = newAppUrl != null;
        
        if (appUpdateAvailable)
        {
            AppUpdateStatus = Resources.AppUpdateAvailableTitle;
            AppUpdateCheckButtonText = Resources.DownloadUpdate;
        }
        else
        {
            AppUpdateStatus = Resources.LatestVersionMessage;
            AppUpdateCheckButtonText = Resources.CheckForUpdate;
        }
    }

    /// <summary>
    /// Downloads the application update.
    /// </summary>
    private async void DownloadUpdate()
    {
        if(!_cloudService.IsInternetAvailable())
        {
            // The button is put back to its download text so the user can retry once online.
            AppUpdateCheckButtonText = Resources.DownloadUpdate;
            CustomMessageBox.ShowNotificationStatic(Resources.NoInternetMessage, Resources.NoInternetTitle);
            return;
        }
        AppUpdateCheckButtonText = Resources.Downloading;
        await _dataSync.OnRequestStartApplicationUpdate(newAppUrl);
    }

    /// <summary>
    /// Retrieves the settings.
    /// </summary>
    public async void RetrieveSettings()
    {
        if (!_cloudService.IsInternetAvailable())
        {
            CustomMessageBox.ShowNotificationStatic(Resources.NoInternetMessage, Resources.NoInternetTitle);
            return;
        }
        
        await _eventAggregator.PublishOnCurrentThreadAsync(new DataSyncRequestedMessage());

        // Close does nothing while IBAVm is syncing, so the view stays open in that case.
        Close();
    }
    
    /// <summary>
    /// Recovers the sensor to the factory settings.
    /// </summary>
    public void SensorRecovery()
    {
        try 
        {
            // UpdateSensor runs on the calling thread. Each progress report is logged through the
            // dispatcher, whichever thread reports it. Only SensorException is caught; other
            // exceptions propagate.
            _measurementCoordinator.UpdateSensor((progress) => 
            {
                Application.Current.Dispatcher.Invoke(() => 
                {
                    _logger.LogDebug(string.Format(Resources.Progress, progress));
                });
            });
        }
        catch (SensorException e)
        {
            Application.Current.Dispatcher.Invoke(() => 
            {
                HandleSensorUpdateFailed(e);
            });
        }
    }

    private void HandleSensorUpdateFailed(SensorException e)
    {
        _logger.LogError($"SensorException: {e}");
        CustomMessageBox.ShowNotificationStatic(Resources.SensorUpdateFailedMessage, Resources.SensorUpdateFailedTitle);
    }

    /// <summary>
    /// Handles the calibration change event.
    /// </summary>
    /// <param name="calibration">The selected calibration.</param>
    private void OnCalibrationChange(string calibration)
    {
        _logger.LogDebug("Selected calibration: " + calibration);
        // The UUID is stored first because the SelectedCalibration getter looks it up from
        // settings. The title and SetupBasis below then see the new calibration.
        _settings.SelectedCalibration = calibration;
        NotifyOfPropertyChange(() => SelectedCalibration);
        MoistureBaseTitle = Resources.Moisturebase + " (" + SelectedCalibration.DisplayName + ")";
        SetupBasis();
        // The lock depends on the calibration just selected, so the binding must be told to read
        // it again.
        NotifyOfPropertyChange(() => LockMoistureBaseForSelectedCalibration);
    }

    /// <summary>
    /// Sets up the moisture bases.
    /// </summary>
    private void SetupBasis()
    {
        if(SelectedCalibration == null)
        {
            _logger.LogDebug("Selected calibration is null");
            return;
        }
        _logger.LogDebug("SetupBasis: " + SelectedCalibration.Uuid);
        var moistureBase = _settings.GetMoistureBase(SelectedCalibration.Uuid);
        // CreateObservableCollection builds new wrapper objects on every call. The selections
        // below must be picked from these new lists by value, since earlier selections are not
        // items of them.
        ProteinMoistureBases = CreateObservableCollection(ApplicationConstants.DefaultProteinMoistureBases);
        MoistureMoistureBases = CreateObservableCollection(ApplicationConstants.DefaultMoistureMoistureBases);
        CarbohydrateMoistureBases = CreateObservableCollection(ApplicationConstants.DefaultCarbohydrateMoistureBases);
        OilMoistureBases = CreateObservableCollection(ApplicationConstants.DefaultOilMoistureBases);
        
        // Each selection setter calls BaseChange, which skips saving while any of the four
        // selections is null. On the first run, therefore, only the oil assignment saves the
        // combination. First throws InvalidOperationException if a stored value is not among the
        // defaults.
        SelectedCarbohydrateBase = CarbohydrateMoistureBases.First(mb => mb.Value == moistureBase.Carbohydrate);
        SelectedProteinBase = ProteinMoistureBases.First(mb => mb.Value == moistureBase.Protein);
        SelectedMoistureBase = MoistureMoistureBases.First(mb => mb.Value == moistureBase.Moisture);
        SelectedOilBase = OilMoistureBases.First(mb => mb.Value == moistureBase.Oil);
    }

    /// <summary>
    /// Creates an observable collection of available base value types.
    /// </summary>
    /// <param name="defaultBases">The default base value types.</param>
    /// <returns>The observable collection containing available base value types.</returns>
    private static ObservableCollection<CompoundMoistureBase> CreateObservableCollection(List<double?> defaultBases)
    {
        // Each default value, including null, gets its own new wrapper, so selections compare by
        // Value and not by reference.
        return new ObservableCollection<CompoundMoistureBase>(
            defaultBases.Select(value => new CompoundMoistureBase() { Value = value }));
    }

    /// <summary>
    /// Changes the resolution.
    /// </summary>
    private async void ResolutionChange()
    {
        await _eventAggregator.PublishOnCurrentThreadAsync(new MeasureSettingsChangedEvent());
    }

    /// <summary>
    /// Shows or hides the simple view.
    /// </summary>
    private async void ShowSimpleViewChanged()
    {
        await _eventAggregator.PublishOnCurrentThreadAsync(new MeasureSettingsChangedEvent());
    }

    /// <summary>
    /// Changes the moisture base.
    /// </summary>
    private async void BaseChange()
    {
        // During construction and calibration changes this can be called before the calibration or
        // all four selections exist. Nothing is saved until they do.
        if (SelectedCalibration == null)
        {
            _logger.LogInfo("Selected calibration is null");
            return;
        }

        if (SelectedCarbohydrateBase == null || SelectedOilBase == null || SelectedProteinBase == null ||
            SelectedMoistureBase == null)
        {
            _logger.LogInfo("Selected base is null");
            return;
        }

        // All four bases are stored together under the selected calibration's UUID.
        await _settings.SetMoistureBase(SelectedCalibration.Uuid, new MoistureBase
        {
            Protein = SelectedProteinBase.Value,
            Moisture = SelectedMoistureBase.Value,
            Carbohydrate = SelectedCarbohydrateBase.Value,
            Oil = SelectedOilBase.Value
        });

        await _eventAggregator.PublishOnCurrentThreadAsync(new MeasureSettingsChangedEvent());
    }

    /// <summary>
    /// Opens the dialog to ask whether to log out and logs out if confirmed.
    /// </summary>
    public void Logout()
    {
        var messageBox = new CustomMessageBox();
        messageBox.ConfigureYesNo(Resources.LogOutMessage, Resources.LogOutTitle);
        var logoutConfirmed = messageBox.ShowAndAwaitResult();
        // Any answer other than Yes leaves the session untouched. On Yes, both cloud and local
        // sessions are ended before the application shuts down.
        if (logoutConfirmed == CustomMessageBoxResult.Yes)
        {
            _cloudService.Logout();
            _dataService.Logout();
            Application.Current.Shutdown();
        }
    }
    
    public void OpenSupport()
    {
        var url = "https://support.example/pages/support";
        if (ApplicationConstants.MELLERIX)
        {
            url = "https://manuals.example/user-manual.pdf";
        }
        // On .NET 8, UseShellExecute defaults to false, and it must be true for a URL to open in
        // the default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    
    /// <summary>
    /// Downloads the audit log, reading it from the sensor on a background task, and saves it as a CSV file.
    /// </summary>
    public async Task DownloadAuditLog()
    {
        IsLoading = true;
        Progress = 0;
        
        Mouse.OverrideCursor = Cursors.Wait;
        var readLogTask = Task.Run(() =>
        {
            try
            {
                return _measurementCoordinator.ReadAuditLog();
            }
            catch (Exception e)
            {
                // On failure the cursor and loading flag are reset on the UI thread, and null is
                // returned to the awaiting code.
                _logger.LogError($"Error reading audit log: {e}");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mouse.OverrideCursor = Cursors.Arrow;
                    IsLoading = false;
                    CustomMessageBox.ShowErrorStatic(Resources.AuditlogDownloadError, Resources.Error);
                });
                return null;
            }
        });

        // Update progress bar every half second
        for (var i = 0; i <= 76; i++)
        {
            // The bar is timed, not tied to the read: 77 steps of 500 ms take about 38 seconds
            // even if the read finishes sooner. Integer division gives the percentage, e.g. i = 38
            // gives 50 and i = 76 gives 100.
            Progress = i * 100 / 76;
            await Task.Delay(500);
        }
        
        // The read must also finish before this continues. A failed read comes back as null, which
        // the check below handles.
        var buffer = await readLogTask;
        
        // Invoke dispatcher to restore cursor. Because we want it to happen on mains thread. 
        Application.Current.Dispatcher.Invoke(() =>
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        });
        
        Progress = 0;
        IsLoading = false;
        if (buffer == null)
        {
            CustomMessageBox.ShowErrorStatic("Try again", "Error");
            return;
        }
        // Each entry of the log becomes one CSV line, joined with "\n".
        var csv = string.Join("\n", buffer);

        _logger.LogDebug("Downloading audit log: " + csv);
        
        var saveFileDialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FilterIndex = 1, RestoreDirectory = true
        };
        
        // The dialog is owned by the settings window when the view is one, otherwise it opens
        // without an owner.
        var window = GetView() as Window;
        var result = window != null ? saveFileDialog.ShowDialog(window) : saveFileDialog.ShowDialog();
        if (result == true)
        {
            // Nothing is written when the user cancels the dialog.
            await File.WriteAllTextAsync(saveFileDialog.FileName, csv);
        }
    }

    /// <summary>
    /// Updates the CSV file path.
    /// </summary>
    private void UpdateCsvFilePath()
    {
        if (!string.IsNullOrWhiteSpace(SelectedFolder))
        {
            var fileName = !string.IsNullOrWhiteSpace(CsvFileName) ? CsvFileName : "measurements.csv";
            // An empty name falls back to the default, e.g. folder C:\data with no name gives
            // C:\data\measurements.csv.
            _settings.CsvFilePath = Path.Combine(SelectedFolder, fileName);
        }
        else
        {
            // Without a folder no path is stored, and FullCsvFilePath shows "No file selected".
            _settings.CsvFilePath = null;
        }
    }
    
    /// <summary>
    /// Selects the CSV file.
    /// </summary>
    public void SelectFile()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FilterIndex = 1,
            Title = "Select CSV File",
            CheckFileExists = true,
            Multiselect = false
        };
        
        var window = GetView() as Window;
        var result = window != null ? openFileDialog.ShowDialog(window) : openFileDialog.ShowDialog();
        if (result == true)
        {
            var selectedFilePath = openFileDialog.FileName;
            // The folder is set before the name, so UpdateCsvFilePath briefly combines the new
            // folder with the old name. If the name is unchanged, its setter does nothing, but the
            // folder step has already written the full path.
            SelectedFolder = Path.GetDirectoryName(selectedFilePath);
            CsvFileName = Path.GetFileName(selectedFilePath);
        }
    }
    
    /// <summary>
    /// Disables the CSV path.
    /// </summary>
    public void DisableCsvPath()
    {
        // Clearing the folder first stores a null path, and the empty name that follows keeps it
        // null. A later folder choice then uses the default file name.
        SelectedFolder = null;
        CsvFileName = string.Empty;
    }
}
