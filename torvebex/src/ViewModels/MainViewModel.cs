/*
 * Runs the application's main window as a conductor that keeps one child screen active at a time
 * (sensor connection, measurement or history) and exposes clock, sync, loading and sensor state
 * for binding. Event aggregator messages drive most of it: sensor init completion moves to the
 * measure screen and starts an app-then-calibration update check, while sensor, update and
 * measurement messages set the serial number and a shared navigation lock. Navigation methods
 * check that lock before switching screens. SyncSettings runs the full data sync and sends its
 * progress to the UI dispatcher. The measure and history screens are created once and reused, and
 * settings open in a separate window guarded by a static flag.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using torvebex.Cloud;
using Caliburn.Micro;
using torvebex.Database;
using torvebex.ViewModels;
using torvebex.Sensor;
using torvebex.Views;

namespace torvebex.ViewModels;

/// <summary>
/// Each IHandle interface listed here pairs with one HandleAsync method in the event handlers
/// region, and they receive messages only because the constructor subscribes this instance.
/// </summary>
public class MainViewModel : Conductor<object>.Collection.OneActive,
    IHandle<NavigateToMeasureViewMessage>,
    IHandle<SensorStatusChangeReport>,
    IHandle<DownloadProgressReport>,
    IHandle<SensorInitCompleteMessage>,
    IHandle<SettingsFinalizedEvent>,
    IHandle<DataSyncRequestedMessage>,
    IHandle<SensorUpdateStatusMessage>,
    IHandle<MeasureCollectEvent>,
    IHandle<MeasurementEvent>
{
    private SimpleContainer _container;
    private readonly IEventAggregator _eventAggregator;
    private DataSync _dataSync;
    private DataService _dataService;
    private CloudService _cloudService;
    private AppSettings _settings;
    private ILoggerService _logger;
    /// <summary>
    /// Takes a nullable session id, but GetOrCreateMeasureViewModel only ever calls it with null
    /// and assigns the session afterwards through SetSession.
    /// </summary>
    private readonly Func<int?, MeasureViewModel> _measureViewModelFactory;
    /// <summary>
    /// Cached so that switching to history and back activates the same measure instance instead of
    /// building a new one.
    /// </summary>
    private MeasureViewModel _currentMeasureViewModel;
    private HistoryViewModel _currentHistoryViewModel;
    private readonly IWindowManager _windowManager;

    private MeasurementCoordinator _measurementCoordinator;
    /// <summary>
    /// Navigation lock read by CheckIfNavigationDisabled. Sensor update start, measurement
    /// collection start or upload, and MeasurementEvent set it. Update failure or completion and
    /// collection end clear it.
    /// </summary>
    public bool preventNavigation = false;
    private bool _isLoading;
    private bool _isSyncing;

    /// <summary>
    /// Holds the already labelled text produced by the Email setter; writing this field directly
    /// skips both the label and the change notification.
    /// </summary>
    public string _email;

    private string _loadingText;
    private bool _showConnectSensorButton;
    private string _appVersion = ApplicationConstants.GetSoftwareVersion();
    private string _loadingStatus;
    private double _syncProgress;
    private string _currentDate; 
    private string _currentTime;
    private string _deviceSerialNumber;

    /// <summary>
    /// Reads a constant, so no change notification is raised for it.
    /// </summary>
    public bool StagingArea => ApplicationConstants.USE_STAGING;
  
    /// <summary>
    /// These have plain private setters without notification, which is why the navigate methods
    /// raise NotifyOfPropertyChange for both explicitly.
    /// </summary>
    public bool IsMeasureViewActive { get; private set; }
    public bool IsHistoryViewActive { get; private set; }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            NotifyOfPropertyChange(() => IsLoading);
        }
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        set
        {
            _isSyncing = value;
            NotifyOfPropertyChange(() => IsSyncing);
        }
    }


    public string Email
    {
        get => _email;
        set
        {
            // The label is added on write, so setting Email to the stored user email makes the
            // getter return "Logged in user: " followed by that email.
            _email = "Logged in user: " + value;
            NotifyOfPropertyChange(() => Email);
        }
    }

    public string LoadingText
    {
        get => _loadingText;
        set
        {
            _loadingText = value;
            NotifyOfPropertyChange(() => LoadingText);
        }
    }


    public string AppVersion
    {
        // Unlike Email, the label is added on read and the setter stores the raw value.
        get => "Version: " + _appVersion;
        set
        {
            _appVersion = value;
            NotifyOfPropertyChange(() => AppVersion);
        }
    }

    public bool ShowConnectSensorButton
    {
        get => _showConnectSensorButton;
        set
        {
            _showConnectSensorButton = value;
            NotifyOfPropertyChange(() => ShowConnectSensorButton);
        }
    }

    public string LoadingStatus
    {
        get => _loadingStatus;
        set
        {
            _loadingStatus = value;
            NotifyOfPropertyChange(() => LoadingStatus);
        }
    }

    public double SyncProgress
    {
        get => _syncProgress;
        set
        {
            _syncProgress = value;
            NotifyOfPropertyChange(() => SyncProgress);
        }
    }
    
    public string CurrentDate
    {
        get => _currentDate;
        set
        {
            _currentDate = value;
            NotifyOfPropertyChange(() => CurrentDate);
        }
    }

    public string CurrentTime
    {
        get => _currentTime;
        set
        {
            _currentTime = value;
            NotifyOfPropertyChange(() => CurrentTime);
        }
    }

    public string DeviceSerialNumber
    {
        get => _deviceSerialNumber;
        set
        {
            _deviceSerialNumber = value;
            NotifyOfPropertyChange(() => DeviceSerialNumber);
        }
    }

    
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so Timer_Tick can assign bound properties
    /// without marshalling; it is started in the constructor and stopped in OnDeactivateAsync.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

    /// <summary>
    /// Constructor for the MainViewModel class.
    /// This initializes the view and shows the sensor connection page.
    /// </summary>
    public MainViewModel(
        IEventAggregator eventAggregator,
        MeasurementCoordinator measurementCoordinator,
        SimpleContainer container,
        DataSync datasync,
        CloudService cloudService,
        AppSettings settings,
        DataService dataService,
        IWindowManager windowManager,
        Func<int?, MeasureViewModel> measureViewModelFactory,
        ILoggerService logger,
        AppSettings appSettings
    )
    {
        logger.LogInfo("MainViewModel constructor");
        _windowManager = windowManager;
        _dataService =  dataService;
        _dataSync = datasync;
        _logger = logger;
        _cloudService = cloudService;
        _settings = settings;
        _container = container;
        _measurementCoordinator = measurementCoordinator;
        _eventAggregator = eventAggregator;
        _measureViewModelFactory = measureViewModelFactory;

        // Handlers are invoked on whatever thread publishes the message, which is why several of
        // them go through Application.Current.Dispatcher before touching UI state.
        _eventAggregator.SubscribeOnPublishedThread(this);

        DisplayName = "DalreRix";

        // Filled immediately so the clock is not blank during the first second before the timer's
        // first tick.
        CurrentDate = DateTime.Now.ToString(Properties.Resources.DateFormat);
        CurrentTime = DateTime.Now.ToString(Properties.Resources.TimeFormat);

        // The overlay starts visible; it is cleared by SensorInitCompleteMessage, by a
        // DownloadProgressReport with null progress, or at the end of SyncSettings.
        IsLoading = true;
        SyncProgress = 0;

        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += Timer_Tick;
        timer.Start();
        IsSyncing = false;
        Email = _settings.UserEmail;

        // The sensor status screen is the first active item; the measure screen only follows once
        // SensorInitCompleteMessage arrives.
        ShowSensorConnection();

        // the configure the mouse cursor to a default
        System.Windows.Application.Current.Dispatcher.Invoke(() => { Mouse.OverrideCursor = Cursors.Arrow; });
    }

    public void ShowSensorConnection()
    {
        var sensorStatusViewModel = _container.GetInstance<SensorStatusViewModel>();
        // With a OneActive conductor, activating this item deactivates whichever screen was active
        // before.
        ActivateItemAsync(sensorStatusViewModel);
    }

    public void Loaded()
    {

    }

    public void OnClosing()
    {
        // The sensor is disconnected before the application shuts down.
        _measurementCoordinator.DisconnectSensor();
        Application.Current.Shutdown();
    }

    public async void CheckUpdatesAvailable()
    {
        _logger.LogDebug("CheckSettingsUpdateAvailable");
        // Without internet neither the app update check nor the calibration check runs.
        if (!_cloudService.IsInternetAvailable())
        {
            return;
        }

        try
        {
            // A null URL means no app update; only in that case does the calibration check run, so
            // an available app update takes precedence over calibration updates.
            var updateUrl = await _dataSync.CheckAppUpdateAvailable();
            
            if (updateUrl != null)
            {
                _logger.LogDebug("AppUpdateAvailable");
                CustomMessageBoxResult result = CustomMessageBoxResult.No;
                // Invoke is synchronous, so the answer assigned inside the lambda is visible once
                // it returns; it stays No unless the dialog returns something else.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var messageBox = new CustomMessageBox();
                    messageBox.ConfigureYesNo(Properties.Resources.AppUpdateAvailableMessage,
                        Properties.Resources.AppUpdateAvailableTitle);
                    result = messageBox.ShowAndAwaitResult();

                });
                if (result == CustomMessageBoxResult.Yes)
                {
                    IsSyncing = true;
                    IsLoading = true;
                    LoadingText = Properties.Resources.AppDownloadWaitMessage;
                    await _dataSync.OnRequestStartApplicationUpdate(updateUrl);
                }
            }
            else
            {
                await CheckCalibrationUpdatesAvailable();
            }
        }
        catch (CloudErrorException e)
        {
            // Only cloud errors are caught here; other exception types are not handled in this
            // method.
            _logger.LogError($"CloudErrorException: {e}");
        }
    }

    private async Task CheckCalibrationUpdatesAvailable()
    {
        // The result is a category string, where null or empty means nothing new; the query uses
        // the last sync time and the current serial number, which is empty after a disconnect.
        var updatesAvailable = await _cloudService.IsUpdatesAvailable(_settings.LastSyncTime, DeviceSerialNumber);

        if (!string.IsNullOrEmpty(updatesAvailable))
        {
            _logger.LogDebug("CloudUpdatesAvailable");
            Application.Current.Dispatcher.Invoke(() =>
            {
                System.Media.SystemSounds.Exclamation.Play();
                var messageBox = new CustomMessageBox();
                // Picks the dialog text by category, e.g. "device" shows the sensor settings text
                // and "factory_correction" the correction text; any unknown category falls back to
                // the calibration text.
                switch (updatesAvailable)
                {
                    case "calibration":
                    case "calibration_vectors":
                        messageBox.ConfigureYesNo(Properties.Resources.CalibrationUpdatesAvailable,
                            Properties.Resources.UpdatesAvailable);
                        break;
                    case "device_configuration":
                    case "device":
                        messageBox.ConfigureYesNo(Properties.Resources.SensorSettingsAvailable,
                            Properties.Resources.UpdatesAvailable);
                        break;
                    case "area_correction":
                    case "device_correction":
                    case "factory_correction":
                    case "grain_network_correction":
                        messageBox.ConfigureYesNo(Properties.Resources.CorrectionUpdatesAvailable,
                            Properties.Resources.UpdatesAvailable);
                        break;
                    default:
                        messageBox.ConfigureYesNo(Properties.Resources.CalibrationUpdatesAvailable,
                            Properties.Resources.UpdatesAvailable);
                        break;
                }

                // Only Yes starts a sync, fired without awaiting; Cancel, No and Ok close with no
                // action, and any other value throws inside the dispatcher call.
                switch (messageBox.ShowAndAwaitResult())
                {
                    case CustomMessageBoxResult.Yes:
                        _ = SyncSettings();
                        break;
                    case CustomMessageBoxResult.Cancel:
                        break;
                    case CustomMessageBoxResult.No:
                    case CustomMessageBoxResult.Ok:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            });
        }
    }

    /// <summary>
    /// Shows a notification and returns true while the lock is set, so callers return before
    /// changing anything.
    /// </summary>
    private bool CheckIfNavigationDisabled()
    {
        if (preventNavigation)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CustomMessageBox.ShowNotificationStatic(Properties.Resources.PleaseWait,
                    Properties.Resources.NavigationDisabled, true);
            });
            return true;
        }

        return false;
    }

    public async void NavigateToMeasurementTab()
    {
        NavigateToMeasure(null);
    }

    public async void NavigateToMeasure(int? sessionId = null)
    {
        _logger.LogDebug($"NavigateToMeasure: {sessionId}");
        if (CheckIfNavigationDisabled()) return;
        IsMeasureViewActive = true;
        IsHistoryViewActive = false;
        NotifyOfPropertyChange(() => IsMeasureViewActive);
        NotifyOfPropertyChange(() => IsHistoryViewActive);
        _currentMeasureViewModel = GetOrCreateMeasureViewModel(sessionId);
        await ActivateItemAsync(_currentMeasureViewModel);
    }
    
    private MeasureViewModel GetOrCreateMeasureViewModel(int? sessionId)
    {
        _logger.LogDebug($"GetOrCreateMeasureViewModel: {sessionId}");
        if (_currentMeasureViewModel == null)
        {
            // Created without a session; the session for this navigation is applied on the next
            // line.
            _currentMeasureViewModel = _measureViewModelFactory(null);
        }

        // Runs on every navigation, null included, so the existing instance is pointed at the
        // requested session rather than recreated.
        _currentMeasureViewModel.SetSession(sessionId);

        return _currentMeasureViewModel;
    }

    private HistoryViewModel GetOrCreateHistoryViewModel()
    {
        if (_currentHistoryViewModel == null)
        {
            // Resolved from the container only the first time and then reused.
            _currentHistoryViewModel = _container.GetInstance<HistoryViewModel>();
        }

        return _currentHistoryViewModel;
    }

    public void NavigateToHistory()
    {
        if (CheckIfNavigationDisabled()) return;
        IsMeasureViewActive = false;
        IsHistoryViewActive = true;
        NotifyOfPropertyChange(() => IsMeasureViewActive);
        NotifyOfPropertyChange(() => IsHistoryViewActive);
        ActivateItemAsync(GetOrCreateHistoryViewModel());
    }

    public async Task SyncSettings()
    {
        _logger.LogDebug("SyncSettings");
        IsSyncing = true;
        IsLoading = true;
        LoadingText = Properties.Resources.SettingsDownloadWaitMessage;
        // ReportProgress marshals to the dispatcher itself, so the progress reports reach the UI
        // thread no matter which thread created this Progress.
        var progress = new Progress<(string state, double progress)>(ReportProgress);
        try
        {
        _logger.LogDebug("SyncSettings start");
            // Because of ConfigureAwait(false), the code after this await, including the finally
            // block, may run on a pool thread, hence the Invoke below.
            await _dataSync.SyncAll(progress).ConfigureAwait(false); // sync all settings async
        _logger.LogDebug("SyncSettings sync all complete");

        }
        catch (OperationCanceledException ex)
        {
            // Errors are logged and not rethrown, so the finally block still resets the overlay
            // after a cancellation or failure.
            _logger.LogError($"Operation canceled: {ex}");
        }
        catch (Exception ex)
        {
            _logger.LogError($"Unexpected error: {ex}");
        }
        finally
        {
            // Update UI elements on the main thread
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsSyncing = false;
                IsLoading = false;
                SyncProgress = 0;
                // Sent after the flags are reset, whether the sync succeeded, was cancelled or
                // failed.
                _eventAggregator.PublishOnUIThreadAsync(new SettingsSyncCompletedMessage());
                _logger.LogDebug("SyncSettings complete");
            });
        }
        _logger.LogDebug("SyncSettings end");
    }


    /// <summary>
    /// Handle progress updates from the DataSync class
    /// </summary>
    /// <param name="progress"></param>
    private void ReportProgress((string state, double progress) progress)
    {
        // Update UI elements on the main thread
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Only the numeric part of the tuple is shown; the state string is ignored.
            SyncProgress = progress.progress;
        });
    }

    /// <summary>
    /// Static, so it is shared by every MainViewModel instance; only the SettingsFinalizedEvent
    /// handler clears it.
    /// </summary>
    private static bool _isSettingsOpen = false;

    /// <summary>
    /// The the settings view model in a window manager
    /// This lets us open the settings in a separate window
    /// with the existing DataContext
    /// </summary>
    /// <returns></returns>
    public async Task OpenSettings()
    {
        if (CheckIfNavigationDisabled()) return;

        if (_isSettingsOpen)
        {
            _logger.LogDebug("Settings already open");
            return;
        }

        _isSettingsOpen = true;
        // SettingsOpened is published before the settings view model is resolved and its window
        // shown.
        await _eventAggregator.PublishOnUIThreadAsync(new SettingsOpened());
        var viewModel = _container.GetInstance<SettingsViewModel>();
        // ShowWindowAsync opens the settings as a separate non-modal window, so the main window
        // stays usable while it is open.
        await _windowManager.ShowWindowAsync(viewModel);
    }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
    {
        // Unsubscribing and detaching the tick handler stop further messages and clock updates
        // from reaching this instance after deactivation.
        _eventAggregator.Unsubscribe(this);
        timer.Tick -= Timer_Tick;
        timer.Stop();
        await base.OnDeactivateAsync(close, cancellationToken);
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        CurrentTime = DateTime.Now.ToString(Properties.Resources.TimeFormat);
        CurrentDate = DateTime.Now.ToString(Properties.Resources.DateFormat);
    }


    #region Event handlers

    public async Task HandleAsync(NavigateToMeasureViewMessage message, CancellationToken cancellationToken)
    {
        // NavigateToMeasure is async void, so this task finishes once the call starts, not when
        // activation completes.
        await Task.Run(() => { NavigateToMeasure(message.SessionId); }, cancellationToken);
    }

    public async Task HandleAsync(SensorStatusChangeReport message, CancellationToken cancellationToken)
    {
        // Marshalled because ShowSensorConnection and the bound serial number must be changed on
        // the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            switch (message.StatusChange)
            {
                case SensorStatus.Connected:
                    _logger.LogDebug("SensorStatusChange.SensorConnected");
                    // The serial number kept here is what CheckCalibrationUpdatesAvailable sends
                    // to the cloud service.
                    DeviceSerialNumber = message.SerialNumber.ToString();
                    break;
                case SensorStatus.Disconnected:
                    _logger.LogDebug("SensorStatusChange.SensorDisconnected");
                    DeviceSerialNumber = "";
                    break;
                case SensorStatus.DisconnectedWhenStartingMeasurement:
                    _logger.LogDebug("SensorStatusChange.DisconnectedWhenStartingMeasurement");
                    DeviceSerialNumber = "";
                    ShowSensorConnection();
                    break;
            }
        });
    }

    public Task HandleAsync(DownloadProgressReport message, CancellationToken cancellationToken)
    {
        _logger.LogDebug($"DownloadProgressReport: {message.progress}");
        // Null means no download in progress and hides the overlay; a value is shown directly,
        // e.g. 0.5 sets IsLoading true and SyncProgress 0.5.
        if (message.progress == null)
        {
            SyncProgress = 0;
            IsLoading = false;
        }
        else
        {
            IsLoading = true;
            SyncProgress = (double)message.progress;
        }
        return Task.CompletedTask;
    }

    public async Task HandleAsync(SensorInitCompleteMessage message, CancellationToken cancellationToken)
    {
        _logger.LogDebug("SensorInitCompleteMessage");
        // Order matters: the overlay is cleared, the measure screen is opened, and then the update
        // check starts without being awaited.
        await Task.Run(() =>
        {
            IsLoading = false;
            SyncProgress = 0;
            NavigateToMeasure();
            CheckUpdatesAvailable();
        }, cancellationToken);
    }

    public async Task HandleAsync(SettingsFinalizedEvent message, CancellationToken cancellationToken)
    {
        _logger.LogDebug("SettingsFinalizedEvent");
        // Clearing the static flag lets OpenSettings open a settings window again.
        _isSettingsOpen = false;
    }

    public async Task HandleAsync(DataSyncRequestedMessage message, CancellationToken cancellationToken)
    {
        _logger.LogDebug("DataSyncRequestedMessage");
        // Not awaited, so this handler returns while the sync is still running.
        SyncSettings();
    }

    public async Task HandleAsync(SensorUpdateStatusMessage message, CancellationToken cancellationToken)
    {
        // Started locks navigation and Failed or Completed release it; any other status leaves the
        // lock unchanged.
        switch (message.Status)
        {
            case UpdateStatus.Started:
                _logger.LogDebug("Started");
                preventNavigation = true;
                break;
            case UpdateStatus.Failed:
                _logger.LogDebug("Failed");
                preventNavigation = false;
                break;
            case UpdateStatus.Completed:
                _logger.LogDebug("Completed");
                preventNavigation = false;
                break;
        }

    }
    
    public async Task HandleAsync(MeasureCollectEvent message, CancellationToken cancellationToken)
    {
        // Started and Uploading show the sync text and lock navigation, with Uploading setting
        // progress to 1; Ended clears all of it. IsLoading is not changed by any case.
        switch (message.status)
        {
            case MeasurementCollectStatus.Started:
                IsSyncing = true;
                LoadingText = Properties.Resources.StoppingMeasurement;
                preventNavigation = true;
                SyncProgress = 0;
                break;
            case MeasurementCollectStatus.Uploading:
                IsSyncing = true;
                LoadingText = Properties.Resources.UploadingMeasurement;
                preventNavigation = true;
                SyncProgress = 1;
                break;
            case MeasurementCollectStatus.Ended:
                IsSyncing = false;
                LoadingText = "";
                preventNavigation = false;
                SyncProgress = 0;
                break;
        }
    }
    
    public async Task HandleAsync(MeasurementEvent message, CancellationToken cancellationToken)
    {
        _logger.LogDebug($"MeasurementEvent: {message.DisableNavigation}");
        // Overwrites the lock directly, so a false value here also releases a lock set by the
        // update or collection handlers.
        preventNavigation = message.DisableNavigation;
    }

    #endregion
    
}
