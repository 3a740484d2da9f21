// Stands in for the WPF platform provider of Caliburn.Micro (package Caliburn.Micro, not served):
// runs work on the WPF dispatcher and closes a screen's window or conductor slot.
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    internal class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Always false here, while Caliburn.Micro checks whether a designer is hosting the code.
        /// </summary>
        public bool InDesignMode => false;

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action)
        {
            _dispatcher.BeginInvoke(action);
        }

        public void OnUIThread(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }

        public Task OnUIThreadAsync(Func<Task> action)
        {
            return _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        /// <summary>
        /// Returns the view unchanged, while Caliburn.Micro unwraps a view it generated to the
        /// content within it.
        /// </summary>
        public object GetFirstNonGeneratedView(object view)
        {
            return view;
        }

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (view is FrameworkElement element && !element.IsLoaded)
            {
                RoutedEventHandler loaded = null;
                loaded = (s, e) =>
                {
                    element.Loaded -= loaded;
                    handler(element);
                };
                element.Loaded += loaded;
            }
            else
            {
                handler(view);
            }
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (view is FrameworkElement element)
            {
                EventHandler updated = null;
                updated = (s, e) =>
                {
                    element.LayoutUpdated -= updated;
                    handler(element);
                };
                element.LayoutUpdated += updated;
            }
            else
            {
                handler(view);
            }
        }

        /// <summary>
        /// A screen inside a conductor is closed by its conductor; otherwise the window showing it closes.
        /// </summary>
        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            // dialogResult is ignored, while Caliburn.Micro sets it as the window's DialogResult
            // when closing.
            return async cancellationToken =>
            {
                if (viewModel is IChild child && child.Parent is IConductor conductor)
                {
                    await conductor.CloseItemAsync(viewModel, cancellationToken);
                    return;
                }
                foreach (var view in views)
                {
                    var window = view as Window ?? (view is DependencyObject d ? Window.GetWindow(d) : null);
                    if (window == null)
                    {
                        continue;
                    }
                    window.Close();
                    return;
                }
            };
        }
    }
}
