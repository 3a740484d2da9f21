// Stand-in for MigraDoc.DocumentObjectModel.Shapes and .Shapes.Charts of PDFsharp-MigraDoc (served only
// under the AGPL): the image and column chart members that torvebex's PdfReport calls.
namespace MigraDoc.DocumentObjectModel.Shapes
{
    public class Image
    {
        internal Image(string fileName)
        {
            FileName = fileName;
        }

        internal string FileName { get; }
        internal Unit? height;

        public Unit Height { get => height ?? 0; set => height = value; }
        public bool LockAspectRatio { get; set; }
    }
}

namespace MigraDoc.DocumentObjectModel.Shapes.Charts
{
    /// <summary>
    /// Only Column2D exists in this stub, unlike MigraDoc, whose ChartType also has line, bar, area
    /// and pie kinds.
    /// </summary>
    public enum ChartType
    {
        Column2D
    }

    /// <summary>
    /// Only None and Outside exist here, while MigraDoc's TickMarkType also has Inside and Cross.
    /// </summary>
    public enum TickMarkType
    {
        None,
        Outside
    }

    public class AxisTitle
    {
        public string Caption { get; set; } = "";
        public string? Style { get; set; }
    }

    public class TickLabels
    {
        public Font Font { get; } = new();
    }

    public class Axis
    {
        public bool HasMajorGridlines { get; set; }
        public TickMarkType MajorTickMark { get; set; } = TickMarkType.Outside;
        public AxisTitle Title { get; } = new();
        public TickLabels TickLabels { get; } = new();
    }

    public class LineFormat
    {
        public Unit Width { get; set; }
    }

    public class FillFormat
    {
        internal Color? color;

        public Color Color { get => color ?? default; set => color = value; }
    }

    public class Point
    {
        internal Point(double value)
        {
            Value = value;
        }

        internal double Value { get; }

        public LineFormat LineFormat { get; } = new();
    }

    public class Series
    {
        internal readonly List<Point> Points = [];

        public FillFormat FillFormat { get; } = new();

        public Point Add(double value)
        {
            var point = new Point(value);
            Points.Add(point);
            return point;
        }
    }

    public class SeriesCollection
    {
        internal readonly List<Series> Items = [];

        public Series AddSeries()
        {
            var series = new Series();
            Items.Add(series);
            return series;
        }
    }

    public class XValue
    {
        internal XValue(string text)
        {
            Text = text;
        }

        internal string Text { get; }
    }

    public class XSeries
    {
        internal readonly List<XValue> Values = [];

        public XValue Add(string text)
        {
            var value = new XValue(text);
            Values.Add(value);
            return value;
        }
    }

    public class XValues
    {
        internal readonly List<XSeries> Items = [];

        public XSeries AddXSeries()
        {
            var xSeries = new XSeries();
            Items.Add(xSeries);
            return xSeries;
        }
    }

    public class Chart
    {
        internal Chart(ChartType type)
        {
            Type = type;
        }

        internal ChartType Type { get; }

        public Unit Width { get; set; }
        public Unit Height { get; set; }
        public Axis XAxis { get; } = new();
        public Axis YAxis { get; } = new();
        public SeriesCollection SeriesCollection { get; } = new();
        public XValues XValues { get; } = new();
    }
}
