using System.Windows.Controls;

namespace torvebex.Views
{
    /// <summary>
    /// View for displaying measurement session details.
    /// </summary>
    public partial class SessionDetailsControl : UserControl
    {
        /// <summary>
        /// Initializes the session details control and its components.
        /// </summary>
        public SessionDetailsControl()
        {
            // Only loads the XAML; this control adds no code of its own.
            InitializeComponent();
        }
    }
}
