using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using torvebex.ViewModels;

namespace torvebex.Views
{
    /// <summary>
    /// Measure view containing controls for starting/stopping measurement sessions.
    /// </summary>
    public partial class MeasureView : UserControl
    {
        /// <summary>
        /// Times from the first KeyDown after a KeyUp to the next KeyUp. Auto-repeat KeyDowns while
        /// a key is held do not restart it, so the value is how long the key was held.
        /// </summary>
        private readonly Stopwatch _keyStopwatch = new();
        private string _barCodeValue;
        private readonly System.Windows.Threading.DispatcherTimer _barcodeEndTimer;

        public MeasureView()
        {
            InitializeComponent();
            _barCodeValue = string.Empty;
            // The timer runs on this view's dispatcher, the same thread as the key handlers, so
            // the buffer is never touched concurrently.
            _barcodeEndTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _barcodeEndTimer.Tick += BarcodeEndTimer_Tick;

            Loaded += OnLoaded;
            IsVisibleChanged += OnIsVisibleChanged;
            KeyDown += UserControl_KeyDown;
            KeyUp += UserControl_KeyUp;
        }

        public void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            LoggerService.Instance.LogDebug("MeasureView KeyDown: " + e.Key);

            if (!_keyStopwatch.IsRunning)
            {
                _keyStopwatch.Restart();
            }
        }

        public void UserControl_KeyUp(object sender, KeyEventArgs e)
        {
            LoggerService.Instance.LogDebug("MeasureView KeyUp: " + e.Key);

            if (_keyStopwatch.IsRunning)
            {
                _keyStopwatch.Stop();
            }

            // If the gap from the last KeyDown is large, this is a human typing, not a scanner.
            // Reset the buffer so the previous char doesn't bleed into the next barcode.
            if (!IsBarcodeSpeed())
            {
                LoggerService.Instance.LogDebug(
                    "KeyUp ignored: elapsed > 17 ms, treating as manual input");
                _barcodeEndTimer.Stop();
                _barCodeValue = string.Empty;
                return;
            }

            // Only reached at scanner speed. Input aimed at a text box is left to that box and
            // never builds a barcode.
            if (e.OriginalSource is TextBox)
            {
                LoggerService.Instance.LogDebug("KeyUp ignored: focus is on TextBox");
                _barcodeEndTimer.Stop();
                _barCodeValue = string.Empty;
                return;
            }

            string value = MapKeyToBarcodeValue(e.Key);

            LoggerService.Instance.LogDebug("Mapped barcode key value: " + value);

            // Keys without a single-character mapping, such as Tab giving "Tab", are dropped here
            // without clearing the buffer or the timer. A scanner's terminator key is ignored and
            // the timer still ends the scan.
            if (!IsValidBarcodeValue(value))
            {
                LoggerService.Instance.LogDebug("Invalid barcode reader value: " + value);
                return;
            }

            _barCodeValue += value;

            LoggerService.Instance.LogDebug("Current barcode buffer: " + _barCodeValue);

            // Timer-based end detection: restart the timer on every accepted character.
            // BarcodeEndTimer_Tick fires 100 ms after the last character in the scan burst.
            _barcodeEndTimer.Stop();
            _barcodeEndTimer.Start();
        }

        private void BarcodeEndTimer_Tick(object? sender, EventArgs e)
        {
            // Stopped first so each burst completes only once.
            _barcodeEndTimer.Stop();

            if (string.IsNullOrEmpty(_barCodeValue))
                return;

            if (DataContext is MeasureViewModel viewModel && viewModel.BarcodeReaderAutoStart)
            {
                LoggerService.Instance.LogDebug("Barcode complete (timer): " + _barCodeValue);
                viewModel.StartNewSessionFromBarcode(_barCodeValue);
            }

            // Cleared even when auto-start is off or the view model is absent, so an ignored scan
            // never becomes the start of the next one.
            _barCodeValue = string.Empty;
        }

        /// <summary>
        /// Example: a key held 12 ms counts as scanner input, and one held 18 ms counts as manual
        /// input.
        /// </summary>
        private bool IsBarcodeSpeed()
        {
            long elapsed = _keyStopwatch.ElapsedMilliseconds;

            LoggerService.Instance.LogDebug("Key elapsed ms: " + elapsed);

            // Scanners send keys far faster than a human types;
            // 17 ms separates scanner bursts from manual input.
            return elapsed <= 17;
        }

        /// <summary>
        /// Other keys fall back to the enum name, so Key.A gives "A" whether or not Shift is held.
        /// Numpad digits give names such as "NumPad1" and are rejected.
        /// </summary>
        private static string MapKeyToBarcodeValue(Key key)
        {
            return key switch
            {
                Key.D0 => "0",
                Key.D1 => "1",
                Key.D2 => "2",
                Key.D3 => "3",
                Key.D4 => "4",
                Key.D5 => "5",
                Key.D6 => "6",
                Key.D7 => "7",
                Key.D8 => "8",
                Key.D9 => "9",
                _ => key.ToString()
            };
        }

        private static bool IsValidBarcodeValue(string value)
        {
            // The length check also excludes the empty string, for which All returns true.
            return value.All(char.IsLetterOrDigit) && value.Length == 1;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the view re-enters the visual tree, so the flag is
            // reset on every display.
            if (DataContext is MeasureViewModel viewModel)
            {
                viewModel.SessionStartedWithBarcode = false;
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The key handlers only hear keys while focus is inside the page (Focusable in the XAML).
            if (IsVisible)
                Focus();
        }
    }
}
