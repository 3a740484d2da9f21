using System.Windows.Controls;

namespace torvebex.Views
{
    public partial class CalibrationPopupView : UserControl
    {
        public CalibrationPopupView()
        {
            InitializeComponent();
        }
    }
}
