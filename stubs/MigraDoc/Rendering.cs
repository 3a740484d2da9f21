// Stand-in for MigraDoc.Rendering of PDFsharp-MigraDoc (served only under the AGPL): a DocumentRenderer that
// lays paragraphs, table rows and column charts out on A4 pages and draws them with PDFsharp's XGraphics,
// its FormattedDocument's page count, and the extension XUnit.ToUnit().
using System.Text;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace MigraDoc.Rendering
{
    public class DocumentRenderer
    {
        const double CellPadding = 3;

        readonly Document _document;
        readonly List<List<Action<XGraphics>>> _pages = [];
        readonly Dictionary<(string, double, bool), XFont> _fonts = [];
        XGraphics _measure = null!;

        // Layout state of the section being laid out.
        Section _section = null!;
        List<Action<XGraphics>> _page = null!;
        double _y;

        static DocumentRenderer()
        {
            // PDFsharp's Core build draws text only through a font resolver or with Windows' own fonts
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        public DocumentRenderer(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Lays the whole document out into pages; each section starts a new page.
        /// </summary>
        public void PrepareDocument()
        {
            _pages.Clear();
            var pageSetup = new PageSetup();
            _measure = XGraphics.CreateMeasureContext(new XSize(pageSetup.PageWidth.Point, pageSetup.PageHeight.Point),
                XGraphicsUnit.Point, XPageDirection.Downwards);
            foreach (Section section in _document.Sections)
            {
                _section = section;
                NewPage();
                foreach (object element in section.Elements)
                {
                    switch (element)
                    {
                        case Paragraph paragraph:
                            Place(LayoutParagraph(paragraph, Resolve(paragraph.Style, paragraph.Format), ContentWidth));
                            break;
                        case Table table:
                            PlaceTable(table);
                            break;
                        case Chart chart:
                            Place(new Block(chart.Height.Point, (g, x, y) => DrawChart(g, chart, x, y)));
                            break;
                        case PageBreak:
                            NewPage();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The prepared layout, with the number of pages PrepareDocument laid out.
        /// </summary>
        public FormattedDocument FormattedDocument => new(_pages.Count);

        /// <summary>
        /// Draws page pageNumber (counted from 1) of the prepared layout.
        /// </summary>
        public void RenderPage(XGraphics gfx, int pageNumber)
        {
            foreach (var draw in _pages[pageNumber - 1]) draw(gfx);
        }

        sealed record Block(double Height, Action<XGraphics, double, double> Draw);

        /// <summary>
        /// The format a paragraph ends up with: its style and the styles it is based on, then each
        /// format in the order given, later ones winning.
        /// </summary>
        sealed class Resolved
        {
            public string FontName = "Arial";
            public double Size = 10;
            public bool Bold;
            public ParagraphAlignment Alignment;
            public double SpaceBefore;
            public double SpaceAfter;

            public void Apply(ParagraphFormat format)
            {
                if (format.Font.name is not null) FontName = format.Font.name;
                if (format.Font.size is not null) Size = format.Font.size.Value.Point;
                if (format.Font.bold is not null) Bold = format.Font.bold.Value;
                if (format.alignment is not null) Alignment = format.alignment.Value;
                if (format.spaceBefore is not null) SpaceBefore = format.spaceBefore.Value.Point;
                if (format.spaceAfter is not null) SpaceAfter = format.spaceAfter.Value.Point;
            }
        }

        Resolved Resolve(string? styleName, params ParagraphFormat[] formats)
        {
            var chain = new List<Style>();
            for (string? name = styleName ?? "Normal"; name is not null && _document.Styles.byName.TryGetValue(name, out var style); name = style.BaseStyle)
            {
                chain.Insert(0, style);
            }
            if (chain.Count == 0) chain.Add(_document.Styles.byName["Normal"]);
            var resolved = new Resolved();
            foreach (Style style in chain) resolved.Apply(style.ParagraphFormat);
            foreach (ParagraphFormat format in formats) resolved.Apply(format);
            return resolved;
        }

        XFont GetFont(string name, double size, bool bold)
        {
            if (!_fonts.TryGetValue((name, size, bold), out var font))
            {
                font = new XFont(name, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                _fonts[(name, size, bold)] = font;
            }
            return font;
        }

        XFont GetFont(Resolved format) => GetFont(format.FontName, format.Size, format.Bold);

        double PageHeight => _section.PageSetup.PageHeight.Point;
        double Left => _section.PageSetup.LeftMargin.Point;
        double ContentWidth => _section.PageSetup.PageWidth.Point - Left - _section.PageSetup.RightMargin.Point;
        double Top => _section.PageSetup.TopMargin.Point;
        double Bottom => PageHeight - _section.PageSetup.BottomMargin.Point;

        /// <summary>
        /// Starts a page with the section's header and footer drawn on it.
        /// </summary>
        void NewPage()
        {
            _page = [];
            _pages.Add(_page);
            _y = Top;

            double x = Left;
            double y = _section.PageSetup.HeaderDistance.Point;
            foreach (Paragraph paragraph in _section.Headers.Primary.Paragraphs)
            {
                Block block = LayoutParagraph(paragraph, Resolve(paragraph.Style, paragraph.Format), ContentWidth);
                double top = y;
                _page.Add(g => block.Draw(g, x, top));
                y += block.Height;
            }

            var footer = _section.Footers.Primary.Paragraphs
                .Select(p => LayoutParagraph(p, Resolve(p.Style, p.Format), ContentWidth)).ToList();
            y = PageHeight - _section.PageSetup.FooterDistance.Point - footer.Sum(b => b.Height);
            foreach (Block block in footer)
            {
                double top = y;
                _page.Add(g => block.Draw(g, x, top));
                y += block.Height;
            }
        }

        /// <summary>
        /// Puts a block below the previous one, on a new page when it does not fit on this one.
        /// </summary>
        void Place(Block block)
        {
            // A block that does not fit moves whole to the next page, and one taller than a page
            // runs past the bottom margin. MigraDoc instead splits a paragraph between its lines
            // across pages.
            if (_y + block.Height > Bottom && _y > Top) NewPage();
            double x = Left;
            double y = _y;
            _page.Add(g => block.Draw(g, x, y));
            _y += block.Height;
        }

        /// <summary>
        /// Places the table row by row; a row that does not fit goes to a new page, after the
        /// heading rows repeated there.
        /// </summary>
        void PlaceTable(Table table)
        {
            var headingRows = new List<Block>();
            foreach (Row row in table.Rows)
            {
                Block block = LayoutRow(table, row);
                if (_y + block.Height > Bottom && _y > Top)
                {
                    NewPage();
                    headingRows.ForEach(Place);
                }
                Place(block);
                if (row.HeadingFormat) headingRows.Add(block);
            }
        }

        Block LayoutRow(Table table, Row row)
        {
            var cells = new List<(double X, List<Block> Paragraphs)>();
            double x = 0;
            double height = 0;
            for (int i = 0; i < row.Cells.Length && i < table.Columns.Count; i++)
            {
                Column column = table.Columns[i];
                Cell cell = row.Cells[i];
                string? styleName = cell.Style ?? column.Style ?? table.Style;
                var blocks = cell.Paragraphs
                    .Select(p => LayoutParagraph(p, Resolve(p.Style ?? styleName, column.Format, row.Format, p.Format), column.Width.Point - 2 * CellPadding))
                    .ToList();
                cells.Add((x + CellPadding, blocks));
                height = Math.Max(height, blocks.Sum(b => b.Height));
                x += column.Width.Point;
            }
            height += 2 * CellPadding;
            double tableWidth = x;
            // Only a bottom border is drawn here, as one black line under the whole row. MigraDoc
            // also draws top, left and right borders and their colours.
            double border = (row.Borders.Bottom.width ?? table.Borders.Bottom.width ?? 0).Point;

            return new Block(height, (g, left, top) =>
            {
                foreach (var (cellX, blocks) in cells)
                {
                    double y = top + CellPadding;
                    foreach (Block block in blocks)
                    {
                        block.Draw(g, left + cellX, y);
                        y += block.Height;
                    }
                }
                if (border > 0) g.DrawLine(new XPen(XColors.Black, border), left, top + height, left + tableWidth, top + height);
            });
        }

        /// <summary>
        /// Text is wrapped into lines that fit the width; an image stands on a line of its own.
        /// An empty paragraph still takes one line.
        /// </summary>
        Block LayoutParagraph(Paragraph paragraph, Resolved format, double width)
        {
            XFont font = GetFont(format);
            double lineHeight = font.GetHeight();
            var lines = new List<(double Width, double Height, Action<XGraphics, double, double> Draw)>();
            var text = new StringBuilder();

            void FlushText()
            {
                foreach (string line in Wrap(text.ToString(), font, width))
                {
                    double lineWidth = _measure.MeasureString(line, font).Width;
                    lines.Add((lineWidth, lineHeight, (g, x, y) =>
                        g.DrawString(line, font, XBrushes.Black, new XRect(x, y, lineWidth, lineHeight), XStringFormats.TopLeft)));
                }
                text.Clear();
            }

            foreach (object item in paragraph.Content)
            {
                if (item is string s)
                {
                    text.Append(s);
                    continue;
                }
                if (text.Length > 0) FlushText();
                if (item is Image image) lines.Add(LayoutImage(image));
            }
            if (text.Length > 0 || lines.Count == 0) FlushText();

            double height = format.SpaceBefore + lines.Sum(l => l.Height) + format.SpaceAfter;
            return new Block(height, (g, left, top) =>
            {
                double y = top + format.SpaceBefore;
                foreach (var line in lines)
                {
                    double x = format.Alignment switch
                    {
                        ParagraphAlignment.Center => left + (width - line.Width) / 2,
                        ParagraphAlignment.Right => left + width - line.Width,
                        _ => left
                    };
                    line.Draw(g, x, y);
                    y += line.Height;
                }
            });
        }

        List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            foreach (string paragraphLine in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in paragraphLine.Split(' '))
                {
                    string longer = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && _measure.MeasureString(longer, font).Width > width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = longer;
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// A set height with a locked aspect ratio gives the width from the picture; a missing
        /// file is drawn as an empty frame.
        /// </summary>
        static (double Width, double Height, Action<XGraphics, double, double> Draw) LayoutImage(Image image)
        {
            if (!File.Exists(image.FileName))
            {
                double side = image.height?.Point ?? 50;
                return (side, side, (g, x, y) => g.DrawRectangle(XPens.Gray, x, y, side, side));
            }
            XImage picture = XImage.FromFile(image.FileName);
            double height = image.height?.Point ?? picture.PointHeight;
            double width = image.height is not null && image.LockAspectRatio
                ? height * picture.PointWidth / picture.PointHeight
                : picture.PointWidth;
            return (width, height, (g, x, y) => g.DrawImage(picture, x, y, width, height));
        }

        /// <summary>
        /// A column chart: the Y axis scaled from zero to a round step above the largest value, its
        /// title turned upright on the left, one column per point with its X value below it.
        /// </summary>
        void DrawChart(XGraphics g, Chart chart, double left, double top)
        {
            Resolved normal = Resolve(null);
            XFont xTitleFont = GetFont(Resolve(chart.XAxis.Title.Style));
            XFont yTitleFont = GetFont(Resolve(chart.YAxis.Title.Style));
            XFont xLabelFont = GetFont(normal.FontName, chart.XAxis.TickLabels.Font.size?.Point ?? normal.Size, false);
            XFont yLabelFont = GetFont(normal.FontName, chart.YAxis.TickLabels.Font.size?.Point ?? normal.Size, false);

            // Only the first series and the first X series are drawn, all as columns whatever the
            // chart type. MigraDoc draws every series added.
            var points = chart.SeriesCollection.Items.FirstOrDefault()?.Points ?? [];
            var labels = chart.XValues.Items.FirstOrDefault()?.Values ?? [];
            double max = points.Count == 0 ? 0 : points.Max(p => p.Value);
            double step = NiceStep(max);
            double axisTop = Math.Max(step, Math.Ceiling(max / step) * step);

            var yLabels = new List<(double Value, string Text)>();
            for (double v = 0; v <= axisTop + step / 2; v += step) yLabels.Add((v, v.ToString("0.##")));
            double yLabelWidth = yLabels.Max(l => g.MeasureString(l.Text, yLabelFont).Width);
            double yTitleWidth = chart.YAxis.Title.Caption.Length > 0 ? yTitleFont.GetHeight() : 0;
            double xTitleHeight = chart.XAxis.Title.Caption.Length > 0 ? xTitleFont.GetHeight() : 0;

            double plotLeft = left + yTitleWidth + yLabelWidth + 6;
            double plotTop = top + yLabelFont.GetHeight() / 2;
            double plotWidth = left + chart.Width.Point - plotLeft - 2;
            double plotHeight = top + chart.Height.Point - xTitleHeight - xLabelFont.GetHeight() - 4 - plotTop;
            double Y(double value) => plotTop + plotHeight - value / axisTop * plotHeight;

            foreach (var (value, text) in yLabels)
            {
                double y = Y(value);
                if (chart.YAxis.HasMajorGridlines) g.DrawLine(XPens.LightGray, plotLeft, y, plotLeft + plotWidth, y);
                if (chart.YAxis.MajorTickMark != TickMarkType.None) g.DrawLine(XPens.Black, plotLeft - 3, y, plotLeft, y);
                g.DrawString(text, yLabelFont, XBrushes.Black, new XRect(plotLeft - yLabelWidth - 4, y - yLabelFont.GetHeight() / 2, yLabelWidth, yLabelFont.GetHeight()), XStringFormats.TopRight);
            }

            int slots = Math.Max(points.Count, labels.Count);
            double slotWidth = slots == 0 ? 0 : plotWidth / slots;
            Color? fill = chart.SeriesCollection.Items.FirstOrDefault()?.FillFormat.color;
            XBrush brush = fill is Color c ? new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)) : XBrushes.SteelBlue;
            for (int i = 0; i < points.Count; i++)
            {
                double x = plotLeft + i * slotWidth + slotWidth * 0.15;
                double y = Y(points[i].Value);
                var bar = new XRect(x, y, slotWidth * 0.7, plotTop + plotHeight - y);
                g.DrawRectangle(brush, bar);
                if (points[i].LineFormat.Width.Point > 0) g.DrawRectangle(new XPen(XColors.Black, points[i].LineFormat.Width.Point), bar);
            }
            for (int i = 0; i < labels.Count; i++)
            {
                g.DrawString(labels[i].Text, xLabelFont, XBrushes.Black,
                    new XRect(plotLeft + i * slotWidth, plotTop + plotHeight + 2, slotWidth, xLabelFont.GetHeight()), XStringFormats.TopCenter);
            }

            g.DrawLine(XPens.Black, plotLeft, plotTop, plotLeft, plotTop + plotHeight);
            g.DrawLine(XPens.Black, plotLeft, plotTop + plotHeight, plotLeft + plotWidth, plotTop + plotHeight);

            if (xTitleHeight > 0)
            {
                g.DrawString(chart.XAxis.Title.Caption, xTitleFont, XBrushes.Black,
                    new XRect(plotLeft, top + chart.Height.Point - xTitleHeight, plotWidth, xTitleHeight), XStringFormats.TopCenter);
            }
            if (yTitleWidth > 0)
            {
                var center = new XPoint(left + yTitleWidth / 2, plotTop + plotHeight / 2);
                XGraphicsState state = g.Save();
                g.RotateAtTransform(-90, center);
                g.DrawString(chart.YAxis.Title.Caption, yTitleFont, XBrushes.Black, center, XStringFormats.Center);
                g.Restore(state);
            }
        }

        /// <summary>
        /// The step of 1, 2 or 5 times a power of ten that divides 0..max into at most five parts.
        /// </summary>
        static double NiceStep(double max)
        {
            if (max <= 0) return 1;
            double raw = max / 5;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            foreach (double factor in new[] { 1.0, 2.0, 5.0 })
            {
                if (factor * magnitude >= raw) return factor * magnitude;
            }
            return 10 * magnitude;
        }
    }

    public class FormattedDocument(int pageCount)
    {
        public int PageCount { get; } = pageCount;
    }
}

namespace MigraDoc.Rendering.Extensions
{
    public static class XUnitExtensions
    {
        public static Unit ToUnit(this XUnit unit) => new(unit.Point);
    }
}
