using System.Windows.Controls;

namespace torvebex.Views
{
    /// <summary>
    /// Settings view for the scale.
    /// </summary>
    public partial class ScaleSettingsView : UserControl
    {
        /// <summary>
        /// Initializes the settings view and its components.
        /// </summary>
        public ScaleSettingsView()
        {
            // Only loads the XAML; this class adds no behaviour of its own.
            InitializeComponent();
        }
    }
}
