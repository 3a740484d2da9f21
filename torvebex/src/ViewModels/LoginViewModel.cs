/*
 * Drives the login window: when created it checks for a program update, it takes the email and
 * password from the view, and on login it asks the cloud service to authenticate and then syncs
 * all data while showing progress text. On success it opens the main window and closes itself. On
 * a rejected login or an exception it shows an error and resets the loading flag, the loading text
 * and the login button so the user can try again.
 */
using torvebex.Cloud;
using torvebex.Database;
using torvebex.Views;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Controls;
using torvebex.Utils;
using System.Windows.Input;
using torvebex.Properties;
using System.IO.Ports;
using System.Windows;
using Caliburn.Micro;

namespace torvebex.ViewModels
{
    public class LoginViewModel : LanguageChangeViewModelBase
    {
        private CloudService _authService;

        private String _email;
        private String _password;
        private bool _isPasswordVisible;

        private AppSettings _settings;

        SimpleContainer _container;

        private DataSync _dataSync;

        private ILoggerService _logger;

        private CloudService _cloudService;

        /// <summary>
        /// Fixed to false here, so anything bound to it always sees false.
        /// </summary>
        public bool ChinaModeActivated => false;
        public bool DJThemeActivated => ApplicationConstants.IS_DJ_THEME_ACTIVATED;

        private readonly IWindowManager _windowManager;

        private string _appVersion = ApplicationConstants.GetSoftwareVersion();
        public string AppVersion
        {
            // The getter adds the localized label, but the setter stores only the raw version, so
            // setting "2.1" reads back as the label, a colon and "2.1".
            get { return Resources.Version + ": " + _appVersion; }
            set { _appVersion = value; NotifyOfPropertyChange(() => AppVersion); }
        }
        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; NotifyOfPropertyChange(() => IsLoading); }
        }


        public string LoadingText
        {
            get { return _loadingText; }
            set { _loadingText = value; NotifyOfPropertyChange(() => LoadingText); }
        }
        public bool StagingArea => ApplicationConstants.USE_STAGING;

        private bool _isLoginButtonEnabled = true;

        private bool _isLoading;
        private string _loadingText;
        public LoginViewModel(IWindowManager windowManager, SimpleContainer container, CloudService authService, AppSettings settings, DataSync dataSync,
            ILoggerService logger, CloudService cloudService)
        : base(settings, logger)
        {
            _loadingText = "";

            _settings = settings;
            _authService = authService;
            _windowManager = windowManager;
            _container = container;
            _dataSync = dataSync;
            _logger = logger;
            _cloudService = cloudService;

            IsLoading = false;

            Mouse.OverrideCursor = Cursors.Arrow;
            // CheckAppUpdate is async void, so the constructor returns before the update check
            // finishes.
            CheckAppUpdate();
        }

        /// <summary>
        /// Returns quietly when there is no internet connection, and a null link from the data sync
        /// means no update is offered. Only CloudErrorException is caught, and it clears the
        /// loading state and text.
        /// </summary>
        public async void CheckAppUpdate()
        {
            if(!_cloudService.IsInternetAvailable())
            {
                return;
            }

            try
            {
                var updateLink = await _dataSync.CheckAppUpdateAvailable();
                if (updateLink != null)
                {
                    _logger.LogDebug("AppUpdateAvailable");
                    CustomMessageBox updateMessageBox = new CustomMessageBox();
                    updateMessageBox.ConfigureYesNo(Resources.AppUpdateAvailableMessage, Resources.AppUpdateAvailableTitle);

                    if (updateMessageBox.ShowAndAwaitResult() == CustomMessageBoxResult.Yes)
                    {
                        // The loading state stays while the update starts; the program then closes.
                        IsLoading = true;
                        LoadingText = Resources.AppUpdateDownloading;
                        await _dataSync.OnRequestStartApplicationUpdate(updateLink);
                    }
                }
            }
            catch (CloudErrorException excep)
            {
                _logger.LogInfo("Error in app update check: " + excep.Message);
                IsLoading = false;
                LoadingText = "";
            }          
        }

        public bool IsPasswordVisible
        {
            get { return _isPasswordVisible; }
            set { _isPasswordVisible = value; NotifyOfPropertyChange(() => IsPasswordVisible); }
        }
        public bool IsLoginButtonEnabled
        {
            get { return _isLoginButtonEnabled; }
            set { _isLoginButtonEnabled = value; NotifyOfPropertyChange(() => IsLoginButtonEnabled); }
        }

        public String Email
        {
            // Null reads back as an empty string, so Login never passes null credentials to the
            // auth service.
            get { return _email ?? ""; }
            set { _email = value; NotifyOfPropertyChange(() => Email); }
        }
        public String Password
        {
            get { return _password ?? ""; }
            set { _password = value; NotifyOfPropertyChange(() => Password); }
        }

        /// <summary>
        /// PasswordBox does not expose its password for data binding, so the view calls this on
        /// each change to copy the value into Password.
        /// </summary>
        public void PasswordChanged(PasswordBox source)
        {
            Password = source.Password;
        }

        public async Task Login()
        {
            _logger.LogDebug("Login button pressed");
            // Loading is shown before the internet check and is switched off again if that check
            // fails.
            IsLoading = true;

            if (!_cloudService.IsInternetAvailable())
            {
                CustomMessageBox.ShowNoInternetStatic();
                IsLoading = false;
                return;
            }

            // Disabling the button stops a second login from starting while this one runs.
            IsLoginButtonEnabled = false;
            IsLoading = true;

            try
            {
                // ConfigureAwait(false) lets the code below continue off the UI thread, which is
                // why every later change to the window goes through the Dispatcher.
                var result = await _authService.Login(Email, Password).ConfigureAwait(false);

                // Item1 is the success flag, and Item2 is the message shown to the user when Item1
                // is false.
                if (result.Item1)
                {
                    _settings.UserEmail = Email;
                    // Each message reported by the sync replaces LoadingText through
                    // ReportProgress, and the numeric progress value is ignored.
                    var progress = new Progress<(string, double)>(ReportProgress);
                    await _dataSync.SyncAll(progress).ConfigureAwait(false);

                    // Force UI work on the main thread
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        // The main view model comes from the container and is shown before this
                        // window closes itself.
                        var mainViewModel = _container.GetInstance<MainViewModel>();
                        await _windowManager.ShowWindowAsync(mainViewModel);
                        await TryCloseAsync();
                    });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        CustomMessageBox.ShowErrorStatic(result.Item2, Resources.ErrorLogin, true);
                        IsLoading = false;
                        LoadingText = "";
                        IsLoginButtonEnabled = true;
                    });

                }
            }
            catch (Exception e)
            {
                // Any failure in login or sync ends up here and resets the same state as a
                // rejected login.
                _logger.LogError("Login or sync failed: " + e.Message);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CustomMessageBox.ShowErrorStatic(e.Message, Resources.ErrorLogin, true);
                    IsLoading = false;
                    LoadingText = "";
                    IsLoginButtonEnabled = true;
                });
            }
        }

        /// <summary>
        /// Only the message part of the tuple is used.
        /// </summary>
        private void ReportProgress((string message, double progress) progress)
        {
            LoadingText = progress.message;
        }

    }
}
