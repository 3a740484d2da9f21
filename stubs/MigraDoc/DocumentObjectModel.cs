// Stand-in for MigraDoc.DocumentObjectModel of PDFsharp-MigraDoc (served only under the AGPL):
// the document, section, paragraph, style, unit and colour members that torvebex's PdfReport calls.
namespace MigraDoc.DocumentObjectModel
{
    /// <summary>
    /// A length kept in points.
    /// </summary>
    public struct Unit
    {
        public Unit(double point)
        {
            Point = point;
        }

        public double Point { get; }

        public static Unit FromCentimeter(double centimeter) => new(centimeter * 72 / 2.54);

        public static implicit operator Unit(double point) => new(point);

        public static Unit operator +(Unit left, Unit right) => new(left.Point + right.Point);

        public static Unit operator -(Unit left, Unit right) => new(left.Point - right.Point);

        public static Unit operator /(Unit unit, double divisor) => new(unit.Point / divisor);
    }

    public struct Color
    {
        public byte A { get; private set; }
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public static Color FromArgb(byte alpha, byte red, byte green, byte blue)
            => new() { A = alpha, R = red, G = green, B = blue };
    }

    public enum ParagraphAlignment
    {
        Left,
        Center,
        Right
    }

    /// <summary>
    /// Font values left unset are taken from the style or the enclosing format.
    /// </summary>
    public class Font
    {
        internal string? name;
        internal Unit? size;
        internal bool? bold;

        public string Name { get => name ?? ""; set => name = value; }
        public Unit Size { get => size ?? 0; set => size = value; }
        public bool Bold { get => bold ?? false; set => bold = value; }
    }

    public class ParagraphFormat
    {
        internal ParagraphAlignment? alignment;
        internal Unit? spaceBefore;
        internal Unit? spaceAfter;

        public ParagraphAlignment Alignment { get => alignment ?? ParagraphAlignment.Left; set => alignment = value; }
        public Unit SpaceBefore { get => spaceBefore ?? 0; set => spaceBefore = value; }
        public Unit SpaceAfter { get => spaceAfter ?? 0; set => spaceAfter = value; }
        public Font Font { get; } = new();
    }

    public class Style
    {
        internal Style(string name, string? baseStyle)
        {
            Name = name;
            BaseStyle = baseStyle;
        }

        internal string Name { get; }
        internal string? BaseStyle { get; }

        public ParagraphFormat ParagraphFormat { get; } = new();
        public Font Font => ParagraphFormat.Font;
    }

    public class Styles
    {
        // Style names are matched without regard to case.
        internal readonly Dictionary<string, Style> byName = new(StringComparer.OrdinalIgnoreCase);

        internal Styles()
        {
            // Only Normal is set up in this stub, unlike MigraDoc, whose Styles also starts with
            // built-in styles such as Heading1 to Heading9, Header and Footer.
            var normal = new Style("Normal", null);
            normal.Font.Name = "Arial";
            normal.Font.Size = 10;
            byName["Normal"] = normal;
        }

        public Style AddStyle(string name, string baseStyle)
        {
            var style = new Style(name, baseStyle);
            byName[name] = style;
            return style;
        }
    }

    public class Document
    {
        internal readonly List<Section> Sections = [];

        public Styles Styles { get; } = new();

        /// <summary>
        /// With no section added, this throws ArgumentOutOfRangeException in the stub, whereas
        /// MigraDoc gives null.
        /// </summary>
        public Section LastSection => Sections[^1];

        public Section AddSection()
        {
            var section = new Section();
            Sections.Add(section);
            return section;
        }
    }

    public class PageSetup
    {
        // Pages are A4 portrait.
        internal readonly Unit PageWidth = Unit.FromCentimeter(21);
        internal readonly Unit PageHeight = Unit.FromCentimeter(29.7);

        public Unit LeftMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit RightMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit TopMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit BottomMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit HeaderDistance { get; set; } = Unit.FromCentimeter(1.25);
        public Unit FooterDistance { get; set; } = Unit.FromCentimeter(1.25);
    }

    public class HeaderFooter
    {
        internal readonly List<Paragraph> Paragraphs = [];

        public Paragraph AddParagraph()
        {
            var paragraph = new Paragraph();
            Paragraphs.Add(paragraph);
            return paragraph;
        }
    }

    public class HeadersFooters
    {
        public HeaderFooter Primary { get; } = new();
    }

    internal sealed class PageBreak
    {
    }

    /// <summary>
    /// Holds paragraphs, tables, charts and page breaks in the order they were added.
    /// </summary>
    public class Section
    {
        internal readonly List<object> Elements = [];

        public PageSetup PageSetup { get; } = new();
        public HeadersFooters Headers { get; } = new();
        public HeadersFooters Footers { get; } = new();

        public Paragraph AddParagraph()
        {
            var paragraph = new Paragraph();
            Elements.Add(paragraph);
            return paragraph;
        }

        public Tables.Table AddTable()
        {
            var table = new Tables.Table();
            Elements.Add(table);
            return table;
        }

        public Shapes.Charts.Chart AddChart(Shapes.Charts.ChartType type)
        {
            var chart = new Shapes.Charts.Chart(type);
            Elements.Add(chart);
            return chart;
        }

        public void AddPageBreak() => Elements.Add(new PageBreak());
    }

    /// <summary>
    /// Content is text (string) and images, in the order added.
    /// </summary>
    public class Paragraph
    {
        internal readonly List<object> Content = [];

        public string? Style { get; set; }
        public ParagraphFormat Format { get; } = new();

        public void AddText(string text) => Content.Add(text);

        public Shapes.Image AddImage(string fileName)
        {
            var image = new Shapes.Image(fileName);
            Content.Add(image);
            return image;
        }
    }

    public class Border
    {
        internal Unit? width;

        public Unit Width { get => width ?? 0; set => width = value; }
    }

    public class Borders
    {
        public Border Bottom { get; } = new();
    }
}
