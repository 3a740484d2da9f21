/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace torvebex.Views
{
    public partial class SensorStatusView : UserControl
    {
        public SensorStatusView()
        {
            InitializeComponent();
        }
    }
}
