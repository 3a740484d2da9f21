/*
 * Code-behind for a chart panel with four line charts and four histograms, one of each for
 * protein, moisture, carbohydrate and oil. The constructor sets the easing and tooltip options on
 * the charts and marks the default tab button. After that, Button_Click moves an underline between
 * tab buttons so that only the last clicked one shows it. Line-chart easing asks the
 * ChartViewModel in DataContext whether to animate, while the histograms always jump straight to
 * their final state.
 */
using torvebex.ViewModels;
using System;
using System.Windows.Controls;

namespace torvebex.Views
{
    public partial class ChartView : UserControl
    {
        /// <summary>
        /// Button whose template underline is currently shown; Button_Click hides this underline
        /// before it replaces the reference.
        /// </summary>
        private Button lastClickedButton;


        public ChartView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.IsVisibleChanged += OnIsVisibleChanged;

            this.KeyDown += User_KeyDown;
            this.KeyUp += User_KeyUp;

            // The easing delegate reads the view model each time it is called, so a change to
            // AnimateGraphs reaches these charts without assigning the delegate again.
            ProteinChart.EasingFunction = EasingMethod;
            MoistureChart.EasingFunction = EasingMethod;
            CarbohydrateChart.EasingFunction = EasingMethod;
            OilChart.EasingFunction = EasingMethod;

            ProteinHistogramChart.EasingFunction = HistogramEasingMethod;
            MoistureHistogramChart.EasingFunction = HistogramEasingMethod;
            CarbohydrateHistogramChart.EasingFunction = HistogramEasingMethod;
            OilHistogramChart.EasingFunction = HistogramEasingMethod;

            // Tooltips are hidden on the line charts only; the histograms keep their default
            // tooltip position.
            ProteinChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden;
            MoistureChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden;
            CarbohydrateChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden;
            OilChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Hidden;

            // Initialize the lastClickedButton
            lastClickedButton = ShowLineChart;

            // Make the bottom line of the default button visible; its template is applied first,
            // since layout has not run yet
            lastClickedButton.ApplyTemplate();
            // FindName returns null when the template has no part named underline, and the check
            // then leaves the button unmarked instead of throwing.
            var underline = lastClickedButton.Template.FindName("underline", lastClickedButton) as System.Windows.Shapes.Rectangle;
            if (underline != null)
            {
                underline.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public void User_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Logs each key press that reaches the view at debug level; e.Handled is not set, so
            // the event keeps routing.
            LoggerService.Instance.LogDebug("==== ChartView KeyDown: " + e.Key.ToString());
        }

        public void User_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            LoggerService.Instance.LogDebug("==== ChartView KeyUp: " + e.Key.ToString());
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The reference is null only after a click whose sender was not a Button, because the
            // cast below yields null in that case.
            if (lastClickedButton != null)
            {
                var prevUnderline = lastClickedButton.Template.FindName("underline", lastClickedButton) as System.Windows.Shapes.Rectangle;
                if (prevUnderline != null)
                {
                    prevUnderline.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            lastClickedButton = sender as Button;

            if (lastClickedButton != null)
            {
                var underline = lastClickedButton.Template.FindName("underline", lastClickedButton) as System.Windows.Shapes.Rectangle;
                if (underline != null)
                {
                    underline.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }


        private float HistogramEasingMethod(float arg)
        {
            // Returning 1 for every progress value draws histogram bars at their end position with
            // no visible animation.
            return 1.0f;
        }

        private float EasingMethod(float arg)
        {
            var viewModel = DataContext as ChartViewModel;
            // Quarter sine over progress from 0 to 1, starting fast and easing out; for example,
            // progress 0.5 gives sin(π/4) ≈ 0.707. With no ChartViewModel, or with AnimateGraphs
            // off, it behaves like the histogram easing.
            if (viewModel != null && viewModel.AnimateGraphs)
                return (float)Math.Sin((arg * Math.PI) / 2);
            return 1.0f;
        }


        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var viewModel = this.DataContext as ChartViewModel;
        }

        private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var viewModel = this.DataContext as ChartViewModel;
            }
        }
    }
}
