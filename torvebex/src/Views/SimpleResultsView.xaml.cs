using System.Windows;
using System.Windows.Controls;
using torvebex.Database;
using torvebex.Properties;

namespace torvebex.Views
{
    /// <summary>
    /// View that displays simplified measurement results.
    /// </summary>
    public partial class SimpleResultsView : UserControl
    {
        /// <summary>
        /// Initializes the simple results view and its components.
        /// </summary>
        public SimpleResultsView()
        {
            // Only loads the XAML markup; this view defines no handlers or state in code.
            InitializeComponent();
        }
    }
}
