/*
 * Code-behind for a WPF user control; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace torvebex.Views
{
    public partial class CalibrationSelectView : UserControl
    {
        public CalibrationSelectView()
        {
            InitializeComponent();
        }
    }
}
