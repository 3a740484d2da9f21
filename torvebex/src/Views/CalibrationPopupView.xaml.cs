/*
 * Code-behind for a WPF window; the constructor only loads its XAML.
 */
using System.Windows;

namespace torvebex.Views
{
    public partial class CalibrationPopupView : Window
    {
        public CalibrationPopupView()
        {
            InitializeComponent();
        }
    }
}
