using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shell;
using torvebex.Database;
using torvebex.Properties;
using torvebex.ViewModels;
using System.Text.RegularExpressions;
using Key = System.Windows.Input.Key;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace torvebex.Views
{
    /// <summary>
    /// Application settings dialog window.
    /// </summary>
    public partial class SettingsView : Window
    {
        /// <summary>
        /// Initializes the settings view and its components.
        /// </summary>
        public SettingsView()
        {
            InitializeComponent();
            Loaded += SettingsView_Loaded;
            // Set after InitializeComponent, so the localized resource replaces any title given in
            // the markup.
            Title = Properties.Resources.Settings;
            
            // The theme constant picks which logo, packed with the application, becomes the window
            // icon.
            if (ApplicationConstants.IS_DJ_THEME_ACTIVATED)
            {
                Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/DJ/LogoWhite.png"));
            }
            else
            {
                Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Images/GS/LogoWhite.png"));
            }
        }

        /// <summary>
        /// Called when the window is loaded. Configures the window chrome for custom title bar behavior.
        /// </summary>
        /// <param name="sender">The window that emitted the event.</param>
        /// <param name="e">Event data.</param>
        private void SettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                CornerRadius = new CornerRadius(0),
                GlassFrameThickness = new Thickness(0),
                NonClientFrameEdges = NonClientFrameEdges.None,
                ResizeBorderThickness = new Thickness(8),
                UseAeroCaptionButtons = false
            });
        }

        /// <summary>
        /// Opens hyperlinks in the default browser.
        /// </summary>
        /// <param name="sender">The hyperlink that triggered navigation.</param>
        /// <param name="e">Navigation event data containing the URI.</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute is needed on .NET 8 to open a URL in the default browser. Without
            // it, Process.Start tries to run the URL as an executable and fails.
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }

        /// <summary>
        /// Moves the window when the user presses and drags the left mouse button.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">Mouse button event data.</param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Validates text input to ensure only valid numeric characters can be typed.
        /// Allows digits, one decimal separator, and one negative sign at the start.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">Text composition event data containing the typed characters.</param>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9.,-]+");
            // Rejects input holding any character other than digits, point, comma or minus. The
            // checks below only ever set Handled to true, so they can add rejections but never
            // undo this one.
            e.Handled = regex.IsMatch(e.Text);

            // For a sender that is not a TextBox, only the character filter applies.
            if (sender is not TextBox textBox)
                return;

            // minus-sign: allowed only once at the beginning
            if (e.Text == "-" && textBox.Text.Contains("-"))
            {
                e.Handled = true;
            }

            // separator: point . or comma , allowed ONLY once
            else if (e.Text == "." || e.Text == ",")
            {
                // Point and comma count as the same separator, so once "1.5" is entered a comma is
                // refused too.
                if (textBox.Text.Contains(".") || textBox.Text.Contains(","))
                {
                    e.Handled = true;
                }
            }

            // minus-sign may only be in the front
            int caretIndex = textBox.CaretIndex;
            // Example: typing "-" at caret 2 of "12" is refused. At caret 0 it is accepted only if
            // no minus is present yet.
            if (e.Text == "-" && caretIndex != 0)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ignores the space key to prevent whitespace from being entered in numeric fields.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">Key event data.</param>
        private void IgnoreSpace(object sender, KeyEventArgs e)
        {
            // Space does not raise PreviewTextInput in a TextBox, so the character filter never
            // sees it and it is blocked here instead.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }
    }
}
