/*
 * Modal dialog window reused for errors, notifications, yes/no and delete confirmations, a choice
 * of export format, and a confirmation gated by a checkbox. Each mode sets the text and visibility
 * of one shared set of controls: the buttons, two checkboxes, a title and a message. AdjustSize
 * then sets margins for that layout and shrinks the message font until it fits. Configure methods
 * only prepare the window, so the caller must follow them with ShowAndAwaitResult, while Show
 * methods configure the window and open it themselves. The clicked button stores the result and
 * closes the window, and callers then read MessageBoxResult and IsCheckBox1Checked.
 */
using torvebex.Properties;
using torvebex.Utils;
using System.Media;
using System.Windows;
using System.Windows.Input;

namespace torvebex.Views
{
    /// <summary>
    /// Interaction logic for CustomMessageBox.xaml
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Only the four button handlers set this; if the window closes any other way, it keeps the
        /// enum's default value.
        /// </summary>
        public CustomMessageBoxResult MessageBoxResult { get; private set; }
        /// <summary>
        /// Treats the indeterminate (null) state as unchecked.
        /// </summary>
        public bool IsCheckBox1Checked => CheckBox1.IsChecked == true;


        public CustomMessageBox()
        {
            InitializeComponent();
            this.KeyDown += User_KeyDown;
            this.KeyUp += User_KeyUp;

            // Pressing the left button on any area that no child control handles starts dragging
            // the window.
            this.MouseLeftButtonDown += Window_MouseLeftButtonDown;
        }

        /// <summary>
        /// Yes/Cancel confirmation with one checkbox. When requireCheckboxToProceed is true, Yes
        /// starts disabled and then follows the checkbox state.
        /// </summary>
        public void ConfigureConfirmWithCheckbox(string title, string message, string yesText, string cancelText, string checkboxText, bool requireCheckboxToProceed)
        {
            SetTitle(title);
            SetMessage(message);

            Message.Visibility = Visibility.Visible;
            OkButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            YesButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Visible;

            YesButton.Content = yesText;
            CancelButton.Content = cancelText;

            CheckBox1.Visibility = Visibility.Visible;
            CheckBox1.Content = checkboxText;
            CheckBox1.IsChecked = false;

            CheckBox2.Visibility = Visibility.Collapsed;

            YesButton.IsEnabled = !requireCheckboxToProceed;

            // Both handlers run the same rule; they are kept as named delegates so the Closed
            // handler can remove exactly these instances.
            RoutedEventHandler checkedHandler = (s, e) => UpdateYesButtonState();
            RoutedEventHandler uncheckedHandler = (s, e) => UpdateYesButtonState();

            CheckBox1.Checked += checkedHandler;
            CheckBox1.Unchecked += uncheckedHandler;

            // Detaching on close keeps this configuration's handlers from staying attached to the
            // checkbox.
            this.Closed += (s, e) =>
            {
                CheckBox1.Checked -= checkedHandler;
                CheckBox1.Unchecked -= uncheckedHandler;
            };

            AdjustSize();

            // Local function that captures requireCheckboxToProceed; when that flag is false, the
            // handlers leave Yes enabled whatever the checkbox shows.
            void UpdateYesButtonState()
            {
                if (requireCheckboxToProceed)
                {
                    YesButton.IsEnabled = CheckBox1.IsChecked == true;
                }
            }
        }

        public void User_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            LoggerService.Instance.LogDebug("==== CustomMessageBox KeyDown: " + e.Key.ToString());
        }

        public void User_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            LoggerService.Instance.LogDebug("==== CustomMessageBox KeyUp: " + e.Key.ToString());
        }

        /// <summary>
        /// Optionally plays the system exclamation sound, then opens a new modal error box; the
        /// call returns only after the box closes.
        /// </summary>
        public static void ShowErrorStatic(string message, string title, bool playSound = true)
        {
            if (playSound)
            {
                SystemSounds.Exclamation.Play();
            }
            var customMessageBox = new CustomMessageBox();
            customMessageBox.ShowError(message, title);
        }

        /// <summary>
        /// Same as ShowErrorStatic but with the notification layout, which does not recolour the
        /// title.
        /// </summary>
        public static void ShowNotificationStatic(string message, string title, bool playSound = true)
        {
            if (playSound)
            {
                SystemSounds.Exclamation.Play();
            }
            var customMessageBox = new CustomMessageBox();
            customMessageBox.ShowNotification(message, title);
        }

        /// <summary>
        /// Opens a modal no-internet error box without playing a sound.
        /// </summary>
        public static void ShowNoInternetStatic()
        {
            var customMessageBox = new CustomMessageBox();
            customMessageBox.ShowNoInternet();
        }

        /// <summary>
        /// The delete-from-cloud option appears only for uploaded measurements. Its checked state
        /// is not reset here, and Yes and Cancel keep the visibility they already have.
        /// </summary>
        public void ConfigureForDeleteConfirmation(bool isUploaded)
        {
            SetTitle(torvebex.Properties.Resources.MeasurementDeleteConfirmation);
            SetMessage(torvebex.Properties.Resources.MeasurementDeleteMessage);
            this.Message.Visibility = Visibility.Visible;
            OkButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            YesButton.Content = torvebex.Properties.Resources.Delete;
            CheckBox1.Visibility = isUploaded ? Visibility.Visible : Visibility.Collapsed; //stays hiden if it it is unsynced measurement
            CheckBox1.Content = TranslationHelper.GetTranslation("DeleteFromCloud");
            CheckBox2.Visibility = Visibility.Collapsed;
            AdjustSize();
        }

        /// <summary>
        /// Export dialog with OK and Cancel and two format checkboxes, with Excel checked at the
        /// start; the checkbox click handlers below make them act as one choice.
        /// </summary>
        public void ConfigureForExportToFile()
        {
            SetTitle(torvebex.Properties.Resources.Export);
            SetMessage(torvebex.Properties.Resources.SelectExportFileFormat);
            this.Message.Visibility = Visibility.Visible;
            OkButton.Visibility = Visibility.Visible;
            CancelButton.Visibility = Visibility.Visible;
            NoButton.Visibility = Visibility.Collapsed;
            YesButton.Visibility = Visibility.Collapsed;
            CheckBox1.Visibility = Visibility.Visible;
            CheckBox1.Content = TranslationHelper.GetTranslation("ExportFileFormatExcel");
            CheckBox1.IsChecked = true;
            CheckBox2.Visibility = Visibility.Visible;
            CheckBox2.Content = TranslationHelper.GetTranslation("ExportFileFormatCSV");
            AdjustSize();
        }

        /// <summary>
        /// Hides OK, Cancel and both checkboxes and leaves Yes and No as they are, so the window
        /// reads as a plain question.
        /// </summary>
        public void ConfigureYesNo(string message, string title)
        {
            SetTitle(title);
            SetMessage(message);
            OkButton.Visibility = Visibility.Collapsed;
            CheckBox1.Visibility = Visibility.Collapsed;
            CheckBox2.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            AdjustSize();
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so the value returned is the one the clicked
        /// button stored.
        /// </summary>
        public CustomMessageBoxResult ShowAndAwaitResult()
        {
            this.ShowDialog();
            return MessageBoxResult;
        }

        public void ShowNoInternet()
        {
            TitleText.Foreground = ThemeColor.DangerBrush;
            this.Message.Text = torvebex.Properties.Resources.NoInternetMessage;
            this.TitleText.Text = torvebex.Properties.Resources.NoInternetTitle;
            OkButton.Visibility = Visibility.Visible;
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            CheckBox1.Visibility = Visibility.Collapsed;
            CheckBox2.Visibility = Visibility.Collapsed;
            AdjustSize();
            // Blocks until the user closes the box; no result is returned from this mode.
            this.ShowDialog();
        }

        public void ShowError(string message, string title)
        {
            TitleText.Foreground = ThemeColor.DangerBrush;
            this.Message.Text = message;
            this.TitleText.Text = title;
            OkButton.Visibility = Visibility.Visible;
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            CheckBox1.Visibility = Visibility.Collapsed;
            CheckBox2.Visibility = Visibility.Collapsed;
            AdjustSize();
            this.ShowDialog();
        }

        public void ShowNotification(string message, string title)
        {
            this.Message.Text = message;
            this.TitleText.Text = title;
            OkButton.Visibility = Visibility.Visible;
            YesButton.Visibility = Visibility.Collapsed;
            NoButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            CheckBox1.Visibility = Visibility.Collapsed;
            CheckBox2.Visibility = Visibility.Collapsed;
            AdjustSize();
            this.ShowDialog();
        }

        public void SetMessage(string message)
        {
            this.Message.Text = message;
        }

        public void SetTitle(string title)
        {
            this.TitleText.Text = title;
        }

        /// <summary>
        /// Picks margins from the current visibility of the message and checkboxes, so it must run
        /// after a mode has set them. Its cases are: message Hidden with no checkbox, message shown
        /// with no checkbox, both checkboxes shown (export), and anything else, such as a single
        /// checkbox.
        /// </summary>
        private void AdjustSize()
        {
            // Matches Hidden only, not Collapsed; a collapsed message with no checkbox falls
            // through to the final branch.
            if (Message.Visibility == Visibility.Hidden && CheckBox1.Visibility == Visibility.Collapsed)
            {
                TitleText.Margin = new Thickness(0, 20, 0, 20); // Reduce margin to make title and message closer
            }
            else if (Message.Visibility == Visibility.Visible && CheckBox1.Visibility == Visibility.Collapsed)
            {
                TitleText.Margin = new Thickness(0, 20, 0, 0); // Reduce margin to make title and message closer
                Message.Margin = new Thickness(0, 20, 0, 20);   // Ensure no overlap with checkboxes
            }
            else if (this.CheckBox1.Visibility == Visibility.Visible && this.CheckBox2.Visibility == Visibility.Visible)
            {
                TitleText.Margin = new Thickness(0, 20, 0, 0); // Reduce space between title and checkboxes
                Message.Margin = new Thickness(0, 10, 0, 0); // Reduce space between title and checkboxes
                // Fixed height for the export prompt above the indented, left-aligned format
                // checkboxes.
                Message.Height = 25;
                CheckBox1.Margin = new Thickness(60, 10, 0, 10); // Reduce space between title and checkboxes
                CheckBox1.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                CheckBox2.Margin = new Thickness(60, 10, 0, 30); // Reduce space between title and checkboxes
                CheckBox2.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;




            }
            else
            {
                TitleText.Margin = new Thickness(0, 20, 0, 0); // Adjust default margin for title
                Message.Margin = new Thickness(0, 10, 0, 0);   // Adjust default margin for message
                CheckBox1.Margin = new Thickness(0, 10, 0, 20); // Adjust default margin for checkboxes
            }

            // Font fitting runs last, after the margins for the chosen layout are set.
            AdjustFontSize();
        }

        /// <summary>
        /// Shrinks the message font in steps of 0.5 until the measured height is at most 100 or the
        /// size reaches 8. For example, text that starts at 14 and stays too tall stops at 8 after
        /// 12 steps.
        /// </summary>
        private void AdjustFontSize()
        {
            if (Message.Text == null)
            {
                return;
            }
            // Start with the initial font size
            double currentFontSize = Message.FontSize;

            // Measure the height of the text block
            Message.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measure and Arrange are called by hand so ActualHeight is current before the window
            // is laid out. Measuring with unlimited width means the height comes from line breaks
            // in the text rather than from wrapping.
            Message.Arrange(new Rect(Message.DesiredSize));

            while (Message.ActualHeight > 100 && currentFontSize > 8)
            {
                currentFontSize -= 0.5;
                Message.FontSize = currentFontSize;
                Message.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Message.Arrange(new Rect(Message.DesiredSize));
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Each button handler stores its result before Close, so ShowAndAwaitResult can return it.
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = CustomMessageBoxResult.Yes;
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = CustomMessageBoxResult.No;
            this.Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = CustomMessageBoxResult.Ok;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult = CustomMessageBoxResult.Cancel;
            this.Close();
        }

        private void CheckBox1_Click(object sender, RoutedEventArgs e)
        {
            // While CheckBox2 is hidden, CheckBox1 acts as an ordinary independent checkbox.
            if (this.CheckBox2.Visibility != Visibility.Visible)
            {
                return;
            }
            // After the click, if both boxes are checked CheckBox2 is cleared, and if both are
            // unchecked CheckBox2 is checked, so one option stays selected. For example, with
            // Excel checked and CSV unchecked, clicking Excel clears it; both are then false, so
            // CSV becomes checked.
            this.CheckBox2.IsChecked = this.CheckBox2.IsChecked == true && this.CheckBox1.IsChecked == true ? false : this.CheckBox2.IsChecked == false && this.CheckBox1.IsChecked == false ? true : this.CheckBox2.IsChecked;
        }

        private void CheckBox2_Click(object sender, RoutedEventArgs e)
        {
            // Same rule for clicks on CheckBox2, without the visibility check. For example,
            // clicking CSV while Excel is checked leaves both true, so Excel is cleared.
            this.CheckBox1.IsChecked = this.CheckBox1.IsChecked == true && this.CheckBox2.IsChecked == true ? false : this.CheckBox1.IsChecked == false && this.CheckBox2.IsChecked == false ? true : this.CheckBox1.IsChecked;
        }
    }
}
