// Stands in for Caliburn.Micro's BootstrapperBase (WPF part of the package Caliburn.Micro, not served):
// hooks the application's start and exit, hands the container to IoC and shows the first window.
using System.Windows;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        private bool _isInitialized;

        /// <summary>
        /// Called from the derived constructor while App.xaml's resources load.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;

            PlatformProvider.Current = new XamlPlatformProvider();
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;

            var application = Application.Current;
            if (application != null)
            {
                application.Startup += OnStartup;
                application.Exit += OnExit;
            }
            Configure();
        }

        protected virtual void Configure()
        {
        }

        protected virtual object GetInstance(Type service, string key)
        {
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { Activator.CreateInstance(service) };
        }

        protected virtual void BuildUp(object instance)
        {
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Resolves the view model from the container and shows it as a window.
        /// </summary>
        protected Task DisplayRootViewForAsync<TViewModel>()
        {
            return DisplayRootViewForAsync(typeof(TViewModel));
        }

        protected Task DisplayRootViewForAsync(Type viewModelType)
        {
            var viewModel = IoC.GetInstance(viewModelType, null);
            var windowManager = IoC.Get<IWindowManager>();
            return windowManager.ShowWindowAsync(viewModel);
        }
    }
}
