/*
 * Builds LiveCharts axes and series for a time-based line diagram and for a histogram, all with
 * fixed colours. For the histogram, CreateHistogramBins counts values per bin, keyed by the bin's
 * lower edge rounded to one decimal. CreateHistogramXAxis and CreateHistogram both read that
 * dictionary and step from its lowest to its highest key by binSize, empty bins included, so label
 * i and column i describe the same bin. This only holds when the same binSize is passed to all
 * three calls.
 */
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Collections.ObjectModel;
using System.Windows.Documents;

namespace torvebex.Utils;

public class Factory
{
    public static Axis[] CreateDiagramXAxis()
    {
        return new Axis[]
        {
            new Axis
            {
                // Axis values are read as OLE Automation dates, so points need X set from
                // DateTime.ToOADate. Only the time of day is shown, so points on different days
                // can share a label.
                Labeler = value => DateTime.FromOADate(value).ToString("HH:mm:ss"),
                LabelsPaint = new SolidColorPaint(new SKColor(217, 211, 195)),
                TextSize = 12,
            }
        };
    }

    public static Axis[] CreateDiagramYAxis()
    {
        return new Axis[]
        {
            new Axis
            {
                // A 0.1 minimum step matches the one-decimal labels, so neighbouring ticks do not
                // print the same text.
                MinStep = 0.1,
                Labeler = value => $"{value:N1}",
                ShowSeparatorLines = false,
                LabelsPaint = new SolidColorPaint(new SKColor(217, 211, 195)),
                TextSize = 12,
            }
        };
    }

    public static LineSeries<ObservablePoint> CreateLineSeries(string name, SKColor color)
    {
        return new LineSeries<ObservablePoint>
        {
            Fill = null,
            GeometryFill = new SolidColorPaint(color),
            GeometrySize = 10,
            GeometryStroke = new SolidColorPaint(color) { StrokeThickness = 1 },
            LineSmoothness = 0,
            Name = name,
            Stroke = new SolidColorPaint(color) { StrokeThickness = 1 },
            Values = new ObservableCollection<ObservablePoint>()
        };
    }

    /// <summary>
    /// Same marker style as CreateLineSeries but with a null Stroke, so only the points are drawn
    /// and no line joins them.
    /// </summary>
    public static LineSeries<ObservablePoint> CreateOutlierLineSeries(string name, SKColor color)
    {
        return new LineSeries<ObservablePoint>
        {
            Name = name,
            Values = new ObservableCollection<ObservablePoint>(),
            Fill = null,
            LineSmoothness = 0,
            Stroke = null,
            GeometrySize = 10,
            GeometryFill = new SolidColorPaint(color),
            GeometryStroke = new SolidColorPaint(color) { StrokeThickness = 0 }
        };
    }

    public static Axis[] CreateHistogramXAxis(Dictionary<double, int> bins, double binSize)
    {
        var binLabels = new List<string>();

        if (bins.Keys.Count > 0)
        {
            double min = bins.Keys.Min();
            double max = bins.Keys.Max();
            // Example: keys 1.0 and 2.0 with binSize 0.5 give Ceiling(2) + 1 = 3 bins.
            int totalBins = (int)Math.Ceiling((max - min) / binSize) + 1;

            // If number of labesl exceeds 13, show only a subset
            const int MaxLabels = 13;
            if (totalBins > MaxLabels)
            {
                // Example: 30 bins give step Ceiling(30 / 13) = 3, so labels 0, 3, 6 and so on are
                // filled. The rest stay empty strings, which keeps each label at its column's
                // index.
                int step = (int)Math.Ceiling((double)totalBins / MaxLabels);
                int labelIndex = 0;
                // Walks every step between min and max, including empty bins, so label count can
                // exceed the number of dictionary keys. Half a bin of slack keeps the max bin when
                // repeated addition drifts above it.
                for (double start = min; start <= max + binSize / 2; start += binSize)
                {
                    if (labelIndex % step == 0)
                    {
                        string lower = $"{start:N1}";
                        string upper = $"{(start + binSize):N1}";
                        binLabels.Add(lower + "-" + upper);
                    }
                    else
                    {
                        binLabels.Add("");
                    }
                    labelIndex++;
                }
            }
            else
            {
                // Create labels for all bins
                for (double start = min; start <= max + binSize / 2; start += binSize)
                {
                    string lower = $"{start:N1}";
                    string upper = $"{(start + binSize):N1}";
                    binLabels.Add(lower + "-" + upper);
                }
            }
        }

        return new Axis[]
        {
            new Axis
            {
                // Labels are matched to columns by position, not by value.
                Labels = binLabels,
                LabelsPaint = new SolidColorPaint(new SKColor(217, 211, 195)),
                TextSize = 12f,
                SeparatorsAtCenter = false,
                TicksPaint = new SolidColorPaint(new SKColor(35, 35, 35)),
                TicksAtCenter = false,
                ForceStepToMin = true,
                MinStep = binSize
            }
        };
    }

    public static Axis[] CreateHistogramYAxis()
    {
        return new Axis[]
        {
            new Axis
            {
                // Counts are whole numbers, so no decimals are shown; MinLimit 0 keeps the axis
                // starting at zero.
                Labeler = value => value.ToString("F0"),
                LabelsPaint = new SolidColorPaint(new SKColor(217, 211, 195)),
                Position = LiveChartsCore.Measure.AxisPosition.Start,
                NamePaint = new SolidColorPaint(new SKColor(217, 211, 195)),
                Name = Properties.Resources.REPS,
                InLineNamePlacement = true,
                NameTextSize = 12f,
                TextSize = 12f,
                MinLimit = 0
            }
        };
    }

    /// <summary>
    /// An empty input gives an empty dictionary, for which the axis gets no labels and the
    /// histogram no columns.
    /// </summary>
    public static Dictionary<double, int> CreateHistogramBins(IEnumerable<double> values, double binSize)
    {
        var bins = new Dictionary<double, int>();

        foreach (var value in values)
        {
            // Example: value 2.37 with binSize 0.5 gives Floor(4.74) = 4, so key 2.0. Negative
            // values floor downward, so -0.2 lands in -0.5. Rounding to one decimal strips
            // floating-point noise, so equal edges share a key.
            double bin = Math.Floor(value / binSize) * binSize;
            bin = Math.Round(bin, 1); 

            if (bins.ContainsKey(bin))
                bins[bin]++;
            else
                bins[bin] = 1;
        }

        return bins;
    }

    public static ISeries[] CreateHistogram(Dictionary<double, int> bins, string name, SolidColorPaint fillColor, double binSize)
    {
        // One column per bin from the lowest key to the highest, empty bins included, in the order
        // of the labels of CreateHistogramXAxis.
        double min = bins.Count > 0 ? bins.Keys.Min() : 0;
        // Round absorbs drift in the division. For example, keys 1.0 and 2.0 with binSize 0.5 give
        // 3 columns at 1.0, 1.5 and 2.0, each looked up with the same one-decimal rounding as the
        // keys.
        int count = bins.Count > 0 ? (int)Math.Round((bins.Keys.Max() - min) / binSize) + 1 : 0;
        return new ISeries[]
        {
            new ColumnSeries<double>
            {
                Name = name,
                Values = new ObservableCollection<double>(
                    Enumerable.Range(0, count).Select(i => (double)bins.GetValueOrDefault(Math.Round(min + i * binSize, 1))) // Only the counts, 0 for an empty bin
                ),
                Padding = 5,
                Fill = fillColor,
                MaxBarWidth = double.PositiveInfinity
            }
        };
    }


}
