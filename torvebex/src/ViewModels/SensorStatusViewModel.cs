/*
 * Connects to a measurement sensor, checks its software version and cloud registration, and drives
 * a loading screen until measurements can start. The private State property is the hub: each
 * assignment maps one SensorState value to the bound text, button and progress-bar properties on
 * the UI thread, so the flow methods only pick states. SetupSensor runs from the constructor and
 * again from ButtonPress. It refreshes the cloud token, talks to the sensor on a pool thread and
 * hands off to CheckSensor, which either publishes SensorInitCompleteMessage or registers the
 * device and downloads its settings. A version mismatch routes ButtonPress into StartSensorUpdate,
 * which offers an application update, when DataSync reports one, before updating the sensor.
 * sensorSWVersion, DeviceSerialNumber and newAppUrl carry values between these steps, so each must
 * be set before the methods that read it run.
 */
using Caliburn.Micro;
using torvebex.Cloud;
using torvebex.Database;
using torvebex.Properties;
using torvebex.Sensor;
using torvebex.Views;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Application = System.Windows.Application;

namespace torvebex.ViewModels
{
    public class SensorStatusViewModel : Screen
    {
        #region MVVM Properties

        /* Identifies which actual info is shown during loading */
        private string _loadingStatus;

        public string LoadingStatus
        {
            get { return _loadingStatus; }
            set
            {
                _loadingStatus = value;
                NotifyOfPropertyChange(() => LoadingStatus);
            }
        }

        /// <summary>
        /// Secondary text under LoadingStatus. Besides the State setter, UpdateSensor's progress
        /// callback overwrites it with the formatted progress value while the sensor update runs.
        /// </summary>
        private string _loadingInfo;

        public string LoadingInfo
        {
            get { return _loadingInfo; }
            set
            {
                _loadingInfo = value;
                NotifyOfPropertyChange(() => LoadingInfo);
            }
        }

        private bool _isLoading;

        /// <summary>
        /// Logged and notified on every set, even when the value is unchanged. CheckSensor assigns
        /// it once from a pool thread and again through Execute.OnUIThread.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _logger.LogDebug("=== IsLoading: " + value);
                _isLoading = value;
                NotifyOfPropertyChange(() => IsLoading);
            }
        }



        private string _deviceSerialNumber;

        /// <summary>
        /// Holds the serial number as text. SetupSensor fills it from the sensor, and CheckSensor
        /// parses it back with Int32.Parse, so it must stay a plain integer string.
        /// </summary>
        public string DeviceSerialNumber
        {
            get { return _deviceSerialNumber; }
            set
            {
                _deviceSerialNumber = value;
                NotifyOfPropertyChange(() => DeviceSerialNumber);
            }
        }

        private bool _showConnectSensorButton;
        /// <summary>
        /// True in the states that wait for the user. ButtonPress decides what a click does from
        /// the current State, not from this flag.
        /// </summary>
        public bool ShowConnectSensorButton
        {
            get { return _showConnectSensorButton; }
            set
            {
                _logger.LogDebug("=== ShowConnectSensorButton: " + value);
                _showConnectSensorButton = value;
                NotifyOfPropertyChange(() => ShowConnectSensorButton);
            }
        }

        private string _buttonContent;

        /// <summary>
        /// Label of the single action button; the busy states set it to an empty string.
        /// </summary>
        public string ButtonContent
        {
            get { return _buttonContent; }
            set
            {
                _buttonContent = value;
                NotifyOfPropertyChange(() => ButtonContent);
            }
        }

        private bool _showProgressBar;

        /* Linear progress bar running continuously */
        public bool ShowProgressBar
        {
            get { return _showProgressBar; }
            set
            {
                if (_showProgressBar != value)
                {
                    _showProgressBar = value;
                    NotifyOfPropertyChange(() => ShowProgressBar);
                }
            }
        }
        #endregion

        #region Class variables
        /// <summary>
        /// Each value is turned into screen content by the State setter. SensorConnectionFailed,
        /// NoInternet, CloudOperationFailed, SWVersionMismatch, ApplicationUpdateAvailable,
        /// UpdateComplete and SensorUpdateFailed show the action button and stop loading.
        /// ApplicationUpdateRejected changes nothing, and every other value is a busy state.
        /// </summary>
        public enum SensorState
        {
            Init, // Initial state
            SensorReadSerialNumber, // sensor is connected and were reading serial number
            SensorConnectionFailed, // Failed to connect to sensor
            Registering, // No device in sqlite database, register device in cloud
            NoInternet, // No internet connection
            CloudOperationFailed, // Failed to synct device settings
            DownloadingDeviceSettings, // Downloading device settings
            SWVersionMismatch,
            CheckingInternetConnection,
            CheckingApplicationUpdate,
            ApplicationUpdateAvailable,
            DownloadingApplicationUpdate,
            ApplicationUpdateRejected,
            UpdatingSensor,
            UpdateComplete,
            SensorUpdateFailed
        }

        private SensorState _state;
        private SensorState State
        {
            get { return _state; }
            set
            {
                // _state is written on the caller's thread before the UI update. Dispatcher.Invoke
                // then blocks until the UI thread has applied the switch, so a pool-thread caller
                // such as SetupSensor's Task.Run waits for the screen to change.
                _state = value;
                _logger.LogDebug("=== State: " + value);

                // Run on UI thread
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Every case except ApplicationUpdateRejected assigns all six bound
                    // properties, so no text or flag lingers from the previous state. For example,
                    // going from Init to SensorReadSerialNumber keeps IsLoading true but turns the
                    // progress bar off.
                    switch (value)
                    {
                        case SensorState.Init:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingInfo = torvebex.Properties.Resources.PleaseWait;
                            LoadingStatus = torvebex.Properties.Resources.ConnectingSensor;
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.SensorReadSerialNumber:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingInfo = torvebex.Properties.Resources.PleaseWait;
                            LoadingStatus = torvebex.Properties.Resources.ReadingSensorSerialNumber;
                            ShowConnectSensorButton = false;
                            ShowProgressBar = false;
                            break;
                        case SensorState.SensorConnectionFailed:
                            ButtonContent = torvebex.Properties.Resources.TryAgain;
                            IsLoading = false;
                            LoadingInfo = torvebex.Properties.Resources.ErrorSensorConnectionHelpText;
                            LoadingStatus = torvebex.Properties.Resources.ErrorSensorConnectionFailed;
                            ShowConnectSensorButton = true;
                            ShowProgressBar = false;
                            break;
                        case SensorState.Registering:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingInfo = torvebex.Properties.Resources.PleaseWait;
                            LoadingStatus = torvebex.Properties.Resources.RegisteringDevice;
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.NoInternet:
                            ButtonContent = torvebex.Properties.Resources.TryAgain;
                            IsLoading = false;
                            LoadingInfo = torvebex.Properties.Resources.NoInternetMessage;
                            LoadingStatus = torvebex.Properties.Resources.NoInternetTitle;
                            ShowConnectSensorButton = true;
                            ShowProgressBar = false;
                            break;
                        case SensorState.CloudOperationFailed:
                            ButtonContent = torvebex.Properties.Resources.TryAgain;
                            IsLoading = false;
                            LoadingInfo = "";
                            LoadingStatus = torvebex.Properties.Resources.Error;
                            ShowConnectSensorButton = true;
                            ShowProgressBar = false;
                            break;
                        case SensorState.DownloadingDeviceSettings:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingStatus = torvebex.Properties.Resources.DownloadingSensorSettings;
                            LoadingInfo = "";
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.SWVersionMismatch:
                            {
                                ButtonContent = torvebex.Properties.Resources.UpdateSensor;
                                IsLoading = false;
                                LoadingStatus = torvebex.Properties.Resources.SensorCompatibilityError;
                                // The supported version shown depends on the sensor type: Ethernet
                                // sensors use SupportedEthernetSwVersion and every other type uses
                                // the USB constant. The object cast gives both branches of the
                                // conditional one type for string.Format.
                                var supportedVersion = _measurementCoordinator.GetSensorType() != SensorType.Ethernet ? (object)ApplicationConstants.SupportedUSBSensorSwVersion : ApplicationConstants.SupportedEthernetSwVersion;
                                // sensorSWVersion is the value SetupSensor read from the sensor
                                // just before CheckSensor chose this state.
                                LoadingInfo = string.Format(torvebex.Properties.Resources.ErrorSensorVersionMismatch, sensorSWVersion, supportedVersion);
                                ShowConnectSensorButton = true;
                                ShowProgressBar = false;
                                break;
                            }

                        case SensorState.CheckingApplicationUpdate:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingStatus = torvebex.Properties.Resources.CheckingApplicationUpdate;
                            LoadingInfo = "";
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.CheckingInternetConnection:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingStatus = torvebex.Properties.Resources.ChecingInternetConnection;
                            LoadingInfo = "";
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.ApplicationUpdateAvailable:
                            ButtonContent = torvebex.Properties.Resources.DownloadUpdate;
                            IsLoading = false;
                            LoadingStatus = torvebex.Properties.Resources.AppUpdateAvailableTitle;
                            LoadingInfo = torvebex.Properties.Resources.AppUpdateAvailableMessage;
                            ShowConnectSensorButton = true;
                            ShowProgressBar = false;
                            break;
                        case SensorState.DownloadingApplicationUpdate:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingStatus = torvebex.Properties.Resources.Downloading;
                            LoadingInfo = "";
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.UpdatingSensor:
                            ButtonContent = "";
                            IsLoading = true;
                            LoadingStatus = torvebex.Properties.Resources.UpdatingSensor;
                            LoadingInfo = "";
                            ShowConnectSensorButton = false;
                            ShowProgressBar = true;
                            break;
                        case SensorState.UpdateComplete:
                            ButtonContent = torvebex.Properties.Resources.Continue;
                            IsLoading = false;
                            LoadingStatus = torvebex.Properties.Resources.SensorUpdateComplete;
                            LoadingInfo = "";
                            ShowProgressBar = false;
                            ShowConnectSensorButton = true;
                            break;
                        // Leaves every bound property as the previous state set it.
                        case SensorState.ApplicationUpdateRejected:
                            break;
                        case SensorState.SensorUpdateFailed:
                            ButtonContent = torvebex.Properties.Resources.TryAgain;
                            IsLoading = false;
                            LoadingStatus = torvebex.Properties.Resources.SensorUpdateFailedTitle;
                            LoadingInfo = torvebex.Properties.Resources.SensorUpdateFailedMessage;
                            ShowProgressBar = false;
                            ShowConnectSensorButton = true;
                            break;
                    }
                });
            }
        }

        private ILoggerService _logger;
        /// <summary>
        /// Owns the sensor connection; connecting, reading identity, updating and disconnecting all
        /// go through it.
        /// </summary>
        private MeasurementCoordinator _measurementCoordinator;
        /// <summary>
        /// Used for the application-update check and download and for the full settings sync.
        /// </summary>
        private DataSync _dataSync;
        private DataService _dataService;
        private CloudService _cloudService;
        private AppSettings _settings;
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// URL returned by CheckAppUpdateAvailable in StartSensorUpdate. A non-null value means an
        /// update exists, and ButtonPress passes it on when the user accepts the download.
        /// </summary>
        private string newAppUrl;
        /// <summary>
        /// Filled by SetupSensor and read by CheckSensor's version check and by the
        /// SWVersionMismatch message.
        /// </summary>
        private string sensorSWVersion = "";
        #endregion

        /// <summary>
        /// SetupSensor is async void, so the constructor returns once it reaches its first await,
        /// with State already set to Init; the rest of start-up continues without being awaited.
        /// </summary>
        public SensorStatusViewModel(ILoggerService logger, MeasurementCoordinator measurementCoordinator, DataSync dataSync, AppSettings appSettings, CloudService cloudService, DataService dataService, IEventAggregator eventAggregator)
        {
            _logger = logger;
            _measurementCoordinator = measurementCoordinator;
            _dataSync = dataSync;
            _cloudService = cloudService;
            _dataService = dataService;
            _settings = appSettings;
            _eventAggregator = eventAggregator;

            SetupSensor();
        }

        /// <summary>
        /// Starts or restarts the whole start-up sequence. It checks the cloud token first and then
        /// runs the sensor work and CheckSensor on a pool thread.
        /// </summary>
        private async void SetupSensor()
        {
            _logger.LogDebug("SetupSensor");

            State = SensorState.Init;

            // The token is refreshed only when the internet is reachable. Offline, start-up goes
            // straight to the sensor, and later cloud steps handle the missing connection
            // themselves.
            if (_cloudService.IsInternetAvailable())
            {
                try
                {
                    await _cloudService.RefreshToken();
                }
                catch (CloudTokenRefreshException)
                {
                    // A failed refresh shows a login-required message naming the stored user
                    // email, then requests shutdown, logs both services out and returns before
                    // touching the sensor.
                    CustomMessageBox.ShowErrorStatic(string.Format(torvebex.Properties.Resources.LoginRequiredMessage, _settings.UserEmail),
                        torvebex.Properties.Resources.LoginRequiredTitle, true);
                    Application.Current.Shutdown();
                    _cloudService.Logout();
                    _dataService.Logout();
                    return;
                }
            }

            // Communcation with sensor needs to run off the main thread
            await Task.Run(async () =>
            {
                try
                {
                    // A SensorException from connecting or from any of the reads below skips the
                    // remaining steps and lands in the catch.
                    _measurementCoordinator.ConnectSensor();
                    State = SensorState.SensorReadSerialNumber;
                    var serialNumber = _measurementCoordinator.GetDeviceSerialNumber();
                    // The version must be read here, before CheckSensor, because CheckSensor
                    // compares it against the supported versions.
                    sensorSWVersion = _measurementCoordinator.GetSWVersion();
                    _logger.LogDebug("SW version: " + sensorSWVersion);

                    await _eventAggregator.PublishOnCurrentThreadAsync(new SensorStatusChangeReport(SensorStatus.Connected, serialNumber));
                    // Assigned before CheckSensor, which returns early when DeviceSerialNumber is
                    // null and otherwise parses it.
                    DeviceSerialNumber = serialNumber.ToString();
                    await CheckSensor();

                }
                catch (SensorException e)
                {
                    _logger.LogInfo("SensorException " + e.ToString());
                    // Turns the failure into SensorConnectionFailed, which offers Try again, and
                    // publishes a Disconnected report.
                    HandleSensorException(e);
                }
            });
        }

        /* Called when user presses the try again button*/
        public async void ButtonPress()
        {
            _logger.LogInfo("ButtonPress");

            // The click's meaning follows the state that showed the button. A version mismatch
            // starts the sensor update path, and an available application update starts its
            // download.
            if(State == SensorState.SWVersionMismatch)
            {
                await StartSensorUpdate();
            }
            else if(State == SensorState.ApplicationUpdateAvailable)
            {
                // The busy state is set before awaiting the download, so the button hides while
                // DataSync works.
                State = SensorState.DownloadingApplicationUpdate;
                await _dataSync.OnRequestStartApplicationUpdate(newAppUrl);
            }
            // Unhandled error
            else
            {
                // Every other state restarts start-up from scratch. This covers the Try again
                // states, and UpdateComplete's Continue, which reconnects to the freshly updated
                // sensor.
                SetupSensor();
            }

        }

        /// <summary>
        /// Updates the sensor on a pool thread while reporting progress to LoadingInfo. It
        /// publishes Started before the update and Completed or Failed after it.
        /// </summary>
        private async Task UpdateSensor()
        {
            State = SensorState.UpdatingSensor;
            await _eventAggregator.PublishOnCurrentThreadAsync(new SensorUpdateStatusMessage(UpdateStatus.Started));

            // Captured by the lambda, which is the only way the pool-thread work reports a caught
            // failure back here after Task.Run finishes.
            bool updateFailed = false;
            await Task.Run(() => 
            {
                try
                {
                    // The progress callback runs on the update's thread, so each value is
                    // marshalled to the UI thread before it is formatted into LoadingInfo.
                    _measurementCoordinator.UpdateSensor((progress) =>
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            LoadingInfo = String.Format(torvebex.Properties.Resources.Progress, progress);
                        });
                    });
                }
                catch (SensorException e)
                {
                    // The flag is set before the UI update, and Dispatcher.Invoke blocks, so
                    // SensorUpdateFailed is on screen by the time the flag is read below. Only
                    // SensorException is caught here.
                    updateFailed = true;
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        HandleSensorUpdateFailed(e);
                    });
                }
            });
            // On success, the delayed UpdateComplete state and the Completed message come from
            // SensorUpdateComplete. On failure, Failed is published from here.
            if (!updateFailed)
            {
                await SensorUpdateComplete();
            }
            else
            {
                await _eventAggregator.PublishOnCurrentThreadAsync(new SensorUpdateStatusMessage(UpdateStatus.Failed));
            }
        }

        /// <summary>
        /// Needs the internet, because it first asks DataSync for an application update. Only when
        /// none is available does it update the sensor.
        /// </summary>
        private async Task StartSensorUpdate()
        {
            State = SensorState.CheckingInternetConnection;

            // Offline, the flow stops in NoInternet and the sensor is disconnected, so the next
            // click runs SetupSensor again.
            if (!_cloudService.IsInternetAvailable())
            {
                HandleNoInternet();
                return;
            }

            State = SensorState.CheckingApplicationUpdate;
            newAppUrl = await _dataSync.CheckAppUpdateAvailable();

            // A pending application update takes precedence: the sensor is left unchanged and the
            // button offers the download instead.
            if (newAppUrl != null)
            {
                State = SensorState.ApplicationUpdateAvailable;
            }
            else
            {
                await UpdateSensor();
            }
        }

        /// <summary>
        /// UpdateSensor calls this through Dispatcher.Invoke, so the state change and logging
        /// happen on the UI thread.
        /// </summary>
        private void HandleSensorUpdateFailed(SensorException e)
        {
            State = SensorState.SensorUpdateFailed;
            _logger.LogError($"SensorException: {e}");
        }

        /// <summary>
        /// StartNew with an async lambda returns a task of a task. Awaiting the outer one resumes
        /// once the lambda reaches its first await, so the two-second pause, UpdateComplete and the
        /// Completed message all happen after this method returns.
        /// </summary>
        private async Task SensorUpdateComplete()
        {
            _logger.LogDebug("Sensor update complete");

            await Task.Factory.StartNew(async () =>
            {
                await Task.Delay(2000);
                State = SensorState.UpdateComplete;
                await _eventAggregator.PublishOnCurrentThreadAsync(new SensorUpdateStatusMessage(UpdateStatus.Completed));
            });
        }

        /* Handles failed connection with sqlite database or general sensor communication error */
        private void HandleSensorException(SensorException e)
        {
            _logger.LogError("HandleSensorException: " + e.Message);
            // Sets SensorConnectionFailed, so the button offers Try again, which calls
            // SetupSensor.
            State = SensorState.SensorConnectionFailed;

            // Reset pareto and histogram graph
            Execute.OnUIThread(() =>
            {
                // Serial number 0 accompanies the Disconnected status. The publish runs on the UI
                // thread and is not awaited.
                _eventAggregator.PublishOnCurrentThreadAsync(new SensorStatusChangeReport(SensorStatus.Disconnected, 0));
            });
        }

        /* Makes sure the connected sensor is registered and downloads its settings */
        private async Task CheckSensor()
        {
            // Guards against running before SetupSensor has stored the serial number.
            if (DeviceSerialNumber == null)
            {
                _logger.LogDebug("DeviceSerialNumber is null");
                return;
            }

            // Check the sensor type
            if (_measurementCoordinator.GetSensorType() == SensorType.Unknown)
            {
                // With an unknown sensor type, the method only logs and returns, so State stays at
                // SensorReadSerialNumber.
                _logger.LogError("Unknown sensor type when checking sensor");
                return;
            }

            // Check the sensor version is supported
            if (_measurementCoordinator.GetSensorType() == SensorType.Ethernet)
            {
                // Ethernet sensors need an exact string match with the single supported version.
                if (sensorSWVersion != ApplicationConstants.SupportedEthernetSwVersion)
                {
                    State = SensorState.SWVersionMismatch;
                    return;
                }
            }
            else if (!ApplicationConstants.SupportedUSBSensorSwVersion.Contains(sensorSWVersion))
            {
                // For all other sensor types, the version is checked with Contains on
                // SupportedUSBSensorSwVersion.
                State = SensorState.SWVersionMismatch;
                return;
            }


            // Parses the string stored by SetupSensor. The value comes from the sensor's serial
            // number, so it is expected to be a plain integer.
            int deviceSerialNumber = Int32.Parse(DeviceSerialNumber);

            // A false result means the helper has already shown an error and switched to
            // CloudOperationFailed, so nothing else is done here. ConfigureAwait(false) lets the
            // rest continue on a pool thread.
            if (!await EnsureMultiUsageAllowed(deviceSerialNumber).ConfigureAwait(false))
            {
                return;
            }

            // A device missing from the local database must be registered and then have its
            // settings downloaded. A known device goes straight to the measurement screens.
            if (!_dataService.DeviceExists(deviceSerialNumber))
            {
                State = SensorState.Registering;
                // Need to register the device in the cloud
                if (_cloudService.IsInternetAvailable())
                {
                    try
                    {
                        // Settings are downloaded only after registration succeeds, so a
                        // CloudErrorException from either call skips the rest.
                        await _cloudService.RegisterDevice(deviceSerialNumber);
                        await DownloadDeviceSettings();
                    } 
                    catch (CloudErrorException e)
                    {
                        // Run on UI thread
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The message box and state change run on the UI thread.
                            // HandleCloudOperationFailed also disconnects the sensor.
                            CustomMessageBox.ShowErrorStatic(string.Format(torvebex.Properties.Resources.CloudError, e.Message),
                            torvebex.Properties.Resources.Error, true);
                            HandleCloudOperationFailed();
                        });
                    }
                }
                else 
                {
                    // Registration cannot happen offline, so the sensor is disconnected and the
                    // screen offers Try again.
                    HandleNoInternet();
                }
            }
            else
            {
                // Hide loading screen and show measurement screens
                IsLoading = false;
                // SensorInitCompleteMessage tells subscribers the sensor is ready. IsLoading is
                // then set again on the UI thread.
                await _eventAggregator.PublishOnCurrentThreadAsync(new SensorInitCompleteMessage());
                Execute.OnUIThread(() =>
                {
                    IsLoading = false;
                });
            }
        }

        /// <summary>
        /// Returns true when the device may be used: when offline, when the account's device list
        /// has no entry with this serial number, or when DeviceUsagePolicy allows the entry. It
        /// returns false after showing an error and moving to CloudOperationFailed, either because
        /// the policy rejects the device or because the cloud call throws CloudErrorException.
        /// </summary>
        private async Task<bool> EnsureMultiUsageAllowed(int deviceSerialNumber)
        {
            if (!_cloudService.IsInternetAvailable())
            {
                return true;
            }
            try
            {
                var accountDevices = await _cloudService.GetAccountDevices().ConfigureAwait(false);
                // The first device whose SerialNumber equals the parsed serial number is used;
                // FirstOrDefault gives null when there is none.
                var device = accountDevices.FirstOrDefault(entry => entry.SerialNumber == deviceSerialNumber);

                if (device == null)
                {
                    return true;
                }

                // The rejection message box runs on the UI thread through Dispatcher.Invoke,
                // because this method continues off the UI thread after ConfigureAwait(false).
                if (!DeviceUsagePolicy.IsDeviceAllowed(device))
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        CustomMessageBox.ShowErrorStatic(torvebex.Properties.Resources.SensorNotSupportedMessage,
                            torvebex.Properties.Resources.Error, true);
                        HandleCloudOperationFailed();
                    });
                    return false;
                }
            }
            catch (CloudErrorException e)
            {
                // A failing account lookup blocks start-up rather than allowing the device.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.ShowErrorStatic(string.Format(torvebex.Properties.Resources.CloudError, e.Message),
                    torvebex.Properties.Resources.Error, true);
                    HandleCloudOperationFailed();
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Also disconnects the sensor, so the Try again click reconnects through SetupSensor
        /// instead of reusing the old connection.
        /// </summary>
        public void HandleNoInternet()
        {
            State = SensorState.NoInternet;
            _measurementCoordinator.DisconnectSensor();
        }

        /// <summary>
        /// Disconnects the sensor just like HandleNoInternet. Only the state, and therefore the
        /// message, differs.
        /// </summary>
        public void HandleCloudOperationFailed()
        {
            State = SensorState.CloudOperationFailed;
            _measurementCoordinator.DisconnectSensor();
        }

        /* Download device settings from cloud */
        public async Task DownloadDeviceSettings()
        {
            _logger.LogDebug("DownloadDeviceSettings");
            // Sets the busy state before the sync starts. Progress is published as
            // DownloadProgressReport messages, not written into the bound text.
            State = SensorState.DownloadingDeviceSettings;
            // Progress<T> runs ReportProgress through the synchronization context it captures
            // here, which is why ReportProgress still switches to the UI thread itself.
            var progressReporter = new Progress<(string Operation, double Progress)>(ReportProgress);
            try
            {
                // Continues on a pool thread after the sync, which is fine because the code that
                // follows does no direct UI work.
                await _dataSync.SyncAll(progressReporter).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (OperationCanceledException ce)
            {
                // Cancellation is only logged. The finally block still announces init complete,
                // leaving the current state as it was.
                _logger.LogError($"Operation canceled: {ce}");
            }
            catch (Exception e)
            {
                _logger.LogError($"Download device settings exception: {e}");
                // Any other sync failure is reported as a sensor connection failure with the
                // settings-download message, which offers Try again.
                HandleSensorException(new SensorException(torvebex.Properties.Resources.ErrorSettingsDownload));
            }
            finally
            {
                _logger.LogDebug("=== Syncing complete");
                // Runs after success, cancellation and failure alike, so SensorInitCompleteMessage
                // is published even when HandleSensorException has just set the failure state.
                await NotifyInitComplete();
            }
        }

        /// <summary>
        /// Sends the same SensorInitCompleteMessage that CheckSensor publishes for a device already
        /// in the database.
        /// </summary>
        private async Task NotifyInitComplete()
        {
            // Hide loading screen and show measurement screens
            _logger.LogDebug("=== Syncing complete");
            await _eventAggregator.PublishOnCurrentThreadAsync(new SensorInitCompleteMessage());
        }


        /// <summary>
        /// The operation name in the tuple is only logged; subscribers receive just the numeric
        /// progress value.
        /// </summary>
        private void ReportProgress((string Operation, double Progress) progress)
        {
            Execute.OnUIThread(async () =>
            {
                _logger.LogDebug($"Progress in downloading device settings: {progress}");
                // Publishing happens on the UI thread inside the async lambda that
                // Execute.OnUIThread runs.
                await _eventAggregator.PublishOnCurrentThreadAsync(new DownloadProgressReport(progress.Progress));
            });
        }
    }

    /// <summary>
    /// Has no members, so an instance carries no data beyond its type.
    /// </summary>
    public class BinSizeChangedEvent
    {
        public BinSizeChangedEvent()
        {

        }
    }
}
