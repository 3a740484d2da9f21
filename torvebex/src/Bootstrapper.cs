/*
 * Starts the WPF application through Caliburn.Micro. The constructor shows a busy cursor and runs
 * Initialize, which calls Configure to fill one SimpleContainer. When no debugger is attached, it
 * also sets up Sentry crash reporting. OnStartup then initializes settings with the logger and
 * opens the login or main view, depending on whether the cloud service reports a logged-in user.
 * Caliburn resolves view models and services through the GetInstance, GetAllInstances and BuildUp
 * overrides, which hand off to that container, and on exit the scale reader is disposed before the
 * base shutdown runs.
 */
using Caliburn.Micro;
using torvebex.Cloud;
using torvebex.Database;
using torvebex.Sensor;
using torvebex.Utils;
using torvebex.ViewModels;
using Sentry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Cursors = System.Windows.Input.Cursors;

namespace torvebex
{
    public class Bootstrapper : BootstrapperBase
    {
        /// <summary>
        /// The single container for the whole run: Configure fills it during Initialize, and the
        /// overrides below and CreateMeasureViewModel all read from it.
        /// </summary>
        private SimpleContainer _container = new SimpleContainer();
        public Bootstrapper()
        {
            Mouse.OverrideCursor = Cursors.AppStarting;
            Initialize();
            // Crash reporting is set up only for runs started without a debugger, so debugging
            // sessions neither send events nor install the unhandled-exception hook.
            if (!Debugger.IsAttached)
            {
                InitSentry();
            }
            


        }
        private void InitSentry()
        {
            // Hooked before SentrySdk.Init, so UI-thread exceptions still reach
            // AppDispatcherUnhandledException even when Init throws below.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(AppDispatcherUnhandledException);

            string version = ApplicationConstants.GetSoftwareVersion();
            try
            {
                SentrySdk.Init(o =>
                {
                    o.Dsn = "<SENTRY_DSN>";
                    o.Debug = false;
                    o.TracesSampleRate = 1.0;
                    o.MaxBreadcrumbs = 50; // Set a higher limit for more detailed breadcrumbs
                    o.Release = version;
                });
            }
            // Crash reporting stays off until a Sentry DSN is filled in: with no DSN filled in, Sentry
            // refuses the placeholder, and the start logs that and goes on.
            catch (UriFormatException e)
            {
                LoggerService.Instance.LogError(e);
            }

            // Only a non-empty stored e-mail is passed on to SetSentryUserEmail.
            if (!string.IsNullOrEmpty(AppSettings.Instance.UserEmail))
            {
                AppSettings.SetSentryUserEmail(AppSettings.Instance.UserEmail);
            }
        }
        /// <summary>
        /// Marking the event handled keeps the application running after the exception is sent to
        /// Sentry. The handler is registered only when no debugger was attached at start, so the
        /// logging branch runs only if one is attached later.
        /// </summary>
        static void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (!Debugger.IsAttached)
            {
                SentrySdk.CaptureException(e.Exception);
                e.Handled = true; // Prevent the default unhandled exception handling
            }
            else
            {
                // make sure we log anywhoere
                LoggerService.Instance.LogError(e.Exception);
            }
        }

        protected override async void OnStartup(object sender, StartupEventArgs e)
        {
            // Register the SimpleContainer instance itself
            _container.Instance(_container);

            // Resolves AppSettings.Instance, registered in Configure, and initializes it with the
            // logger singleton before any root view model is created.
            var appSettings = _container.GetInstance<AppSettings>();
            var logger = _container.GetInstance<ILoggerService>();
            LoggerService.Instance.LogInfo("Application started");
            appSettings.Initialize(logger);

            // A logged-in user goes straight to MainViewModel; otherwise LoginViewModel becomes
            // the root view.
            if (!CheckLoginStatus())
            {
                await DisplayRootViewForAsync<LoginViewModel>();
            }
            else
            {
                await DisplayRootViewForAsync<MainViewModel>();
            }
        }

        protected override void OnExit(object sender, EventArgs e)
        {

            // Any exception from disposing the scale reader is dropped, so base.OnExit still runs.
            try
            {
                _container.GetInstance<IScaleReader>().Dispose();

            }
            catch (Exception)
            {

            }
            base.OnExit(sender, e);
        }

        protected override void Configure()
        {
            // Settings
            _container.Instance(AppSettings.Instance);
            // The settings object is registered under both its class and IAppSettings, so both
            // resolve to one instance. In the chain below, the CloudService passed to
            // Instance<ICloudService> is resolved immediately while Configure runs, so its
            // constructor can only receive registrations made earlier in the chain; reordering the
            // chain changes what it can get. IDataService is routed through the concrete
            // DataService singleton, so both names share one object.
            _container.Instance((IAppSettings)AppSettings.Instance);
            // Services
            _container
                .Instance<IWindowManager>(new WindowManager())
                .Singleton<IEventAggregator, EventAggregator>()
                .Singleton<ILoggerService, LoggerService>()
                .Singleton<DataService>()
                .Handler<IDataService>(container => container.GetInstance<DataService>())
                .Singleton<CloudService>()
                .Instance<ICloudService>(_container.GetInstance<CloudService>())
                .Singleton<DataSync>()
                .Singleton<ISensorController, SensorController>()
                .Singleton<AuditLogService>()
                .Singleton<IScaleReader, ScaleReader>()
                .Singleton<MeasurementCoordinator>();


            // Viewmodels
            _container.PerRequest<LoginViewModel>();
            // PerRequest builds a new view model on every resolve, while the services above are
            // shared singletons.
            _container.PerRequest<SettingsViewModel>();
            _container.PerRequest<MainViewModel>();
            _container.PerRequest<SensorStatusViewModel>();

            // MeasureViewModel needs a session id the container cannot supply, so consumers
            // receive this factory delegate instead; a null id is passed through unchanged.
            _container.Instance<Func<int?, MeasureViewModel>>(CreateMeasureViewModel);


            _container.PerRequest<HistoryViewModel>();
        }

        /// <summary>
        /// Every argument except sessionId is resolved from the container, so each MeasureViewModel
        /// shares the same singletons as the rest of the application. The concrete DataService,
        /// CloudService and AppSettings are the same objects that sit behind their interfaces.
        /// </summary>
        private MeasureViewModel CreateMeasureViewModel(int? sessionId)
        {
            var dataService = _container.GetInstance<DataService>();
            var cloudService = _container.GetInstance<CloudService>();
            var appSettings = _container.GetInstance<AppSettings>();
            var measurementCoordinator = _container.GetInstance<MeasurementCoordinator>();
            var windowManager = _container.GetInstance<IWindowManager>();
            var logger = _container.GetInstance<ILoggerService>();
            var auditLogService = _container.GetInstance<AuditLogService>();
            var eventAggregator = _container.GetInstance<IEventAggregator>();
            var scaleService = _container.GetInstance<IScaleReader>();

            return new MeasureViewModel(
                windowManager,
                dataService,
                auditLogService,
                measurementCoordinator,
                appSettings,
                logger,
                eventAggregator,
                cloudService,
                scaleService,
                sessionId
            );
        }

        /// <summary>
        /// Caliburn.Micro calls these three overrides to create and inject view models and
        /// services; each hands straight off to the container.
        /// </summary>
        protected override object GetInstance(Type service, string key)
        {
            return _container.GetInstance(service, key);
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return _container.GetAllInstances(service);
        }

        protected override void BuildUp(object instance)
        {
            _container.BuildUp(instance);
        }
        /// <summary>
        /// Asks the CloudService singleton whether a user is logged in; OnStartup uses the answer
        /// to pick the first view.
        /// </summary>
        private bool CheckLoginStatus()
        {
            return _container.GetInstance<CloudService>().IsLoggedIn();
        }
    }
}
