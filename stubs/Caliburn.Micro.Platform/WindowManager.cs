// Stands in for Caliburn.Micro's IWindowManager and WindowManager (package Caliburn.Micro, not served):
// shows a view model in its view's window (or a plain window around a user control) and ties the
// window's life to the view model's activation.
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        Task ShowWindowAsync(object rootModel, object context = null, IDictionary<string, object> settings = null);

        Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    public class WindowManager : IWindowManager
    {
        /// <summary>
        /// The context and settings arguments are ignored, while Caliburn.Micro uses context to
        /// pick the view and applies settings to the window's properties.
        /// </summary>
        public async Task ShowWindowAsync(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var window = await CreateWindowAsync(rootModel, false);
            window.Show();
        }

        public async Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var window = await CreateWindowAsync(rootModel, true);
            return window.ShowDialog();
        }

        private static async Task<Window> CreateWindowAsync(object rootModel, bool isDialog)
        {
            var view = ViewLocator.LocateForModel(rootModel);
            var window = view as Window;
            if (window == null)
            {
                window = new Window
                {
                    Content = view,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                if (rootModel is IHaveDisplayName)
                {
                    window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)));
                }
                window.DataContext = rootModel;
            }
            ViewLocator.Bind(rootModel, view);

            if (isDialog)
            {
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != window);
                if (owner != null)
                {
                    window.Owner = owner;
                }
            }

            if (rootModel is IActivate activate)
            {
                await activate.ActivateAsync(CancellationToken.None);
            }
            // Closing is never vetoed here, while Caliburn.Micro asks an IGuardClose view model
            // through CanCloseAsync before the window closes.
            if (rootModel is IDeactivate deactivate)
            {
                // Closing the window closes the view model.
                window.Closed += async (s, e) => await deactivate.DeactivateAsync(true, CancellationToken.None);
            }
            return window;
        }
    }
}
