using System.Windows.Controls;

namespace torvebex.Views
{
    /// <summary>
    /// The steps of a starting session and its stop button; bound to MeasureStatusViewModel.
    /// </summary>
    public partial class MeasureStatusView : UserControl
    {
        public MeasureStatusView()
        {
            InitializeComponent();
        }
    }
}
