/*
 * Builds a PDF report for one measurement session with MigraDoc layout rendered onto PdfSharp
 * pages. The report is then either saved and opened, or sent to the default printer and deleted.
 * The constructor stores the session, measurements, additional results, operator text, percentage
 * format and oil flag, and every compose method reads these fields. BuildPdfDocument sets
 * _sectionWidth first, then adds a details table, a means table, a page break, the histogram
 * charts, the header logo and an optional footer. Each formatted layout page is then rendered onto
 * its own watermarked A4 PdfSharp page.
 */
using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using torvebex.Views;
using LiveChartsCore.SkiaSharpView;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using MigraDoc.Rendering.Extensions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RawPrint.NetStd;
using System.Collections.ObjectModel;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using System.Printing;
using System.Drawing.Printing;
using System.Windows.Input;

namespace torvebex.Utils
{
    /// <summary>
    /// Each build creates a fresh MigraDoc document and new pages, so one instance can build more
    /// than once; only _sectionWidth is overwritten between builds.
    /// </summary>
    public class PdfReport
    {
        readonly MeasurementSession _measurementSession;
        readonly List<UIMeasurement> _measurements;
        readonly List<AdditionalResult> _additionalResults;
        /// <summary>
        /// Usable width between the left and right margins. It is zero until BuildPdfDocument sets
        /// it, and both tables and every chart size themselves from it: 595.28 pt − 20 − 20 =
        /// 555.28 pt on A4.
        /// </summary>
        Unit _sectionWidth = 0;
        /// <summary>
        /// Composite format string passed to string.Format with the value as argument 0; a format
        /// such as "{0:F2}" would turn 12.345 into "12.35".
        /// </summary>
        readonly string _percentageFormat;
        readonly string _userEmail;
        /// <summary>
        /// When true, the oil chart is left out and the oil mean in the session table is shown as
        /// "-".
        /// </summary>
        readonly bool _hideOil;

        // Page size constants
        static readonly XUnitPt A4_WIDTH = XUnit.FromCentimeter(21).Point;
        /// <summary>
        /// At 72 points per inch, 21 cm is about 595.28 pt and 29.7 cm about 841.89 pt; every page
        /// added in BuildPdfDocument uses these sizes.
        /// </summary>
        static readonly XUnitPt A4_HEIGHT = XUnit.FromCentimeter(29.7).Point;
        // Font size constants
        const int FontSizeDefault = 12;
        /// <summary>
        /// Title style size; the default size is used for subtitles and table values.
        /// </summary>
        const int FontSizeTitle = 20;
        /// <summary>
        /// Used for the small style, the chart x-axis tick labels and the footer.
        /// </summary>
        const int FontSizeSmall = 8;
        // Padding Constants
        const int PaddingDefault = 20;

        /// <summary>
        /// The lists are kept by reference, so changes made to them before a build appear in the
        /// report.
        /// </summary>
        public PdfReport(MeasurementSession session, List<UIMeasurement> measurements, List<AdditionalResult> additionalResults, string userEmail, string percentageFormat, bool hideOil)
        {
            _measurementSession = session;
            _measurements = measurements;
            _userEmail = userEmail;
            _additionalResults = additionalResults;
            _hideOil = hideOil;
            _percentageFormat = percentageFormat;
        }

        /// <summary>
        /// Saves to the given path, then starts the file through the shell so the system's
        /// associated viewer opens it; without UseShellExecute a PDF path cannot be started as a
        /// process.
        /// </summary>
        public void GeneratePdf(string filename)
        {
            PdfDocument pdfSharpDocument = new();
            BuildPdfDocument(pdfSharpDocument);
            pdfSharpDocument.Save(filename);
            Process fileopener = new();
            fileopener.StartInfo.FileName = filename;
            fileopener.StartInfo.UseShellExecute = true;
            fileopener.Start();
        }

        /// <summary>
        /// Saves the report to filePath, sends that file to the default printer with fileName as
        /// the job name, then polls the print queue for a job of that name. Afterwards it waits for
        /// the file to be released and deletes it; a success box appears only when the job was seen
        /// to finish.
        /// </summary>
        public void GenerateDirectPrintPdf(string filePath, string fileName)
        {
            PrinterSettings printerSettings = new();
            // A fresh PrinterSettings describes the default printer; if it does not report being
            // the default, nothing is built or printed and only an error box is shown.
            if (!printerSettings.IsDefaultPrinter)
            {
                CustomMessageBox.ShowErrorStatic(Resources.NoDefaultPrinterSelected, Resources.ErrorPrintingPDFTitle);
                return;
            }

            // The wait cursor stays on through printing and cleanup; the finally block restores
            // the arrow.
            Mouse.OverrideCursor = Cursors.Wait;

            PdfDocument pdfSharpDocument = new();
            BuildPdfDocument(pdfSharpDocument);
            pdfSharpDocument.Save(filePath);

            bool isPrinted = false;
            bool isInQueue = false;
            // The queue is fetched before printing so the polling loop can refresh it; it is
            // disposed in the finally block.
            PrintQueue printQueue = LocalPrintServer.GetDefaultPrintQueue();
            Stopwatch printStopWatch = new();

            try
            {
                // Print the PDF; if no exception is thrown, the print was successful
                IPrinter printer = new Printer();
                // The file's bytes are sent to the printer unconverted, and fileName becomes the
                // job name that the polling loop matches.
                printer.PrintRawFile(printerSettings.PrinterName, filePath, fileName);
                // The stopwatch starts only after submission, so the 20-second limit covers just
                // the polling.
                printStopWatch.Start();

                // The first poll that finds a matching job sets isInQueue. A later poll that still
                // finds it, or finds the queue empty, sets isPrinted, and the loop ends only when
                // both are set. Example: poll 1 sees the job and sets isInQueue; poll 2 sees an
                // empty queue and sets isPrinted. If the job leaves the queue before the first
                // poll, isInQueue is never set and the loop runs until the timeout. The loop polls
                // without sleeping.
                while (!isPrinted || !isInQueue)
                {
                    // Timeout after 20 seconds
                    if (printStopWatch.Elapsed.TotalSeconds > 20) throw new Exception();

                    // PrintQueue properties are cached until Refresh, so without this call
                    // NumberOfJobs and the job list would not change between polls.
                    printQueue.Refresh();
                    if (printQueue.NumberOfJobs > 0)
                    {
                        // Picks the newest job by submission time whose name matches fileName,
                        // ignoring case; other jobs in the queue are ignored, and while none
                        // match, neither flag changes.
                        var job = printQueue.GetPrintJobInfoCollection()
                                            .OrderByDescending(o => o.TimeJobSubmitted)
                                            .FirstOrDefault(x => x.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));
                        if (job is not null && !isInQueue)
                        {
                            isInQueue = true;
                        }
                        else if (job is not null && isInQueue)
                        {
                            isPrinted = true;
                        }
                    }
                    else if (isInQueue)
                    {
                        isPrinted = true;
                    }
                }
            }
            catch (Exception)
            {
                // The timeout throw lands here too, so a timeout and a printing failure show the
                // same message. The cursor becomes an arrow while the box is open and then returns
                // to wait for the file-lock loop in finally.
                Mouse.OverrideCursor = Cursors.Arrow;
                CustomMessageBox.ShowErrorStatic(Resources.ErrorPrintingPDFMessage, Resources.ErrorPrintingPDFTitle);
                Mouse.OverrideCursor = Cursors.Wait;
            }
            finally
            {
                // Reset and Start give the file-lock wait a fresh 20-second budget of its own.
                printStopWatch.Reset();
                printStopWatch.Start();

                bool fileLockTimedOut = false;
                FileInfo fileInfo = new(filePath);

                // Checks every 250 ms, so about 80 attempts fit in the 20-second limit.
                while (IsFileLocked(fileInfo))
                {
                    if (printStopWatch.Elapsed.TotalSeconds > 20)
                    {
                        fileLockTimedOut = true;
                        break;
                    }
                    Thread.Sleep(250);
                }

                // Delete only file with time print stream below 20s.
                if (!fileLockTimedOut)
                {
                    // The file is deleted only once it could be opened exclusively; after a
                    // timeout it stays on disk.
                    File.Delete(filePath);
                }

                // Runs after both loops, so the queue is released whether printing succeeded,
                // failed or timed out.
                printQueue.Dispose();
                printStopWatch.Stop();

                Mouse.OverrideCursor = Cursors.Arrow;
                // A failed or timed-out print has already shown its error box.
                if (isPrinted) CustomMessageBox.ShowNotificationStatic(string.Format(Resources.PDFFilePrinted, printerSettings.PrinterName), Resources.SuccessTitle);
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails with an IOException while any other handle has the
        /// file open. Other failures, such as UnauthorizedAccessException, are not IOExceptions and
        /// propagate to the caller. The method is virtual, so a subclass can replace the check.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
            try
            {
                using var fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                fileStream.Close();
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            //file is not locked
            return false;
        }

        /// <summary>
        /// Page 1 is created and watermarked before layout so its width can set _sectionWidth. The
        /// page break guarantees at least two layout pages, so pages 1 and 2 always get rendered
        /// content; later layout pages each get an added page.
        /// </summary>
        void BuildPdfDocument(PdfDocument pdfSharpDocument)
        {
            // Page 1

            // Create an empty page
            PdfPage pdfSharpPage = pdfSharpDocument.AddPage();
            pdfSharpPage.Orientation = PdfSharp.PageOrientation.Portrait;
            pdfSharpPage.Width = A4_WIDTH;
            pdfSharpPage.Height = A4_HEIGHT;
            // Get an XGraphics object for drawing
            XGraphics gfxPage1 = XGraphics.FromPdfPage(pdfSharpPage);

            // The watermark is drawn before MigraDoc renders, so the tables and charts paint over
            // it.
            ComposePdfSharpWatermark(pdfSharpPage, gfxPage1);

            // Create a MigraDoc document
            Document migraDocDocument = new();
            // Styles must exist before paragraphs and tables refer to them by name.
            CreateStylesForPdfDocument(migraDocDocument);

            // Create a MigraDoc section for the empty page
            Section migraDocSection = migraDocDocument.AddSection();
            migraDocSection.PageSetup.LeftMargin = PaddingDefault;
            migraDocSection.PageSetup.RightMargin = PaddingDefault;
            migraDocSection.PageSetup.TopMargin = PaddingDefault;
            migraDocSection.PageSetup.BottomMargin = PaddingDefault;
            // Must run before the compose calls below, which all size from _sectionWidth: 595.28 −
            // 20 − 20 = 555.28 pt.
            _sectionWidth = pdfSharpPage.Width.ToUnit() - migraDocSection.PageSetup.LeftMargin - migraDocSection.PageSetup.RightMargin;
            // Header and footer sit 0.75 cm from the page edges, inside the 20 pt margins used for
            // body text.
            migraDocSection.PageSetup.HeaderDistance = Unit.FromCentimeter(0.75);
            migraDocSection.PageSetup.FooterDistance = Unit.FromCentimeter(0.75);

            // Compose title and table in the empty page
            ComposeMeasurementDataTable(migraDocDocument, migraDocSection);
            // Follows the details table in the same flow; if both together overflow page 1, the
            // layout moves on to further pages.
            ComposeSessionDataTable(migraDocDocument, migraDocSection);

            // The charts start on a new page after the tables; each page of the layout is
            // rendered onto a PdfSharp page of its own below.
            migraDocSection.AddPageBreak();

            // Only the first chart adds the title and histogram subtitle above it.
            ComposeChart(migraDocSection, pdfSharpPage, "protein", true);
            ComposeChart(migraDocSection, pdfSharpPage, "moisture", false);
            ComposeChart(migraDocSection, pdfSharpPage, "carbohydrate", false);

            // The oil row in the session table stays and shows "-" instead.
            if (!_hideOil)
            {
                ComposeChart(migraDocSection, pdfSharpPage, "oil", false);
            }

            // Add a logo
            ComposePdfHeader(migraDocSection);

            // Add measurement session uuid in footer
            if (_measurementSession.Uuid is not null)
            {
                // The header logo is always added; the footer only when the session has a Uuid.
                ComposePdfFooter(migraDocSection, _measurementSession.Uuid);
            }

            // Page 2

            // Create an empty page
            PdfPage pdfSharpPage2 = pdfSharpDocument.AddPage();
            pdfSharpPage2.Orientation = PdfSharp.PageOrientation.Portrait;
            pdfSharpPage2.Width = A4_WIDTH;
            pdfSharpPage2.Height = A4_HEIGHT;
            // Get an XGraphics object for drawing
            XGraphics gfxPage2 = XGraphics.FromPdfPage(pdfSharpPage2);

            // The second page is also watermarked before MigraDoc renders onto it.
            ComposePdfSharpWatermark(pdfSharpPage2, gfxPage2);

            DocumentRenderer documentRenderer = new(migraDocDocument);
            // Formatting the whole layout makes FormattedDocument.PageCount known and lets single
            // pages be rendered; page numbers are 1-based.
            documentRenderer.PrepareDocument();

            documentRenderer.RenderPage(gfxPage1, 1);
            documentRenderer.RenderPage(gfxPage2, 2);

            // Tables that overflow page 1 push the charts further on: each further layout page gets
            // a watermarked PdfSharp page of its own.
            for (int pageNumber = 3; pageNumber <= documentRenderer.FormattedDocument.PageCount; pageNumber++)
            {
                PdfPage pdfSharpPageN = pdfSharpDocument.AddPage();
                pdfSharpPageN.Orientation = PdfSharp.PageOrientation.Portrait;
                pdfSharpPageN.Width = A4_WIDTH;
                pdfSharpPageN.Height = A4_HEIGHT;
                XGraphics gfxPageN = XGraphics.FromPdfPage(pdfSharpPageN);
                ComposePdfSharpWatermark(pdfSharpPageN, gfxPageN);
                // Each further page is watermarked first, as with pages 1 and 2, so the layout
                // paints over the watermark.
                documentRenderer.RenderPage(gfxPageN, pageNumber);
            }
        }

        /// <summary>
        /// Adds the report title and a blank paragraph, then a two-column label and value table.
        /// The label column is 175 pt and the value column takes the rest: 555.28 − 175 = 380.28
        /// pt.
        /// </summary>
        void ComposeMeasurementDataTable(Document migraDocDocument, Section migraDocSection)
        {
            Paragraph paragraph = migraDocSection.AddParagraph();
            paragraph.Style = "titleFont_Style";
            paragraph.AddText(TranslationHelper.GetTranslation("PDFTitle"));
            paragraph.Format.SpaceAfter = 10;
            migraDocSection.AddParagraph();

            // The document has one section, so LastSection is the section passed in.
            Table table = migraDocDocument.LastSection.AddTable();
            table.Style = "subTitleFont_Style";
            //Columns
            Column column = table.AddColumn(175);
            _ = table.AddColumn(_sectionWidth - column.Width);

            Row row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFCalibration);
            // Only the first four value cells get the bold style; the others use the table's plain
            // style.
            row[1].Style = "subtitleValueBoldedFont_Style";
            // When the value is null, no paragraph is added and the cell stays empty.
            if (_measurementSession.DisplayGrainType is not null) row[1].AddParagraph(_measurementSession.DisplayGrainType);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.CalibrationVersion);
            row[1].Style = "subtitleValueBoldedFont_Style";
            if (_measurementSession.CalibrationVersion is not null) row[1].AddParagraph(_measurementSession.CalibrationVersion);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFSensor);
            row[1].Style = "subtitleValueBoldedFont_Style";
            row[1].AddParagraph(_measurementSession.Device.ToString());

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFMeasured);
            row[1].Style = "subtitleValueBoldedFont_Style";
            row[1].AddParagraph(_measurementSession.DisplayStartedAt);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFNumberOfSubSamples);
            // Counts the measurements passed in, not the histogram values used for the charts.
            row[1].AddParagraph($"{_measurements.Count}");

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFOperator);
            row[1].AddParagraph(_userEmail);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFName);
            row[1].AddParagraph(_measurementSession.Name ?? string.Empty);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFNotes);
            row[1].AddParagraph(_measurementSession.Notes ?? string.Empty);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.PDFHectolitre);
            row[1].AddParagraph($"{_measurementSession.Hectolitre}");

            // The temperature row appears only with the feature flag, and its heading follows the
            // chosen unit setting.
            if (ApplicationConstants.ShowTemperatureFeature)
            {
                row = table.AddRow();
                var temperatureTitle = AppSettings.Instance.TemperatureUnitSetting == AppSettings.TemperatureUnit.Fahrenheit
                    ? Resources.CSVTitleTemperatureFahrenheit : Resources.CSVTitleTemperatureCelsius;
                _ = row[0].AddParagraph(temperatureTitle);
                row[1].AddParagraph($"{_measurementSession.DisplayTemperature}");
            }

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.SWVersion);
            // When the value is null, the cell is left empty.
            if (_measurementSession.BenchtopVersion is not null) row[1].AddParagraph(_measurementSession.BenchtopVersion);
        }

        /// <summary>
        /// Builds a three-column table of moisture basis and mean per compound: 555.28 / 3 ≈ 185.09
        /// pt per column. The mean column is bold and centred, and the heading row repeats at the
        /// top of each page if the table breaks.
        /// </summary>
        void ComposeSessionDataTable(Document migraDocDocument, Section migraDocSection)
        {
            migraDocSection.AddParagraph().Format.SpaceBefore = 30;

            Table table = migraDocDocument.LastSection.AddTable();
            table.Style = "subTitleFont_Style";
            table.Borders.Bottom.Width = 0.5;
            Unit columnWidth = _sectionWidth / 3;
            table.AddColumn(columnWidth);
            table.AddColumn(columnWidth).Format.Alignment = ParagraphAlignment.Center;
            Column column = table.AddColumn(columnWidth);
            column.Format.Alignment = ParagraphAlignment.Center;
            column.Style = "subtitleValueBoldedFont_Style";

            Row row = table.AddRow();
            row.Borders.Bottom.Width = 1;
            row.HeadingFormat = true;
            row.Format.Font.Bold = true;
            _ = row[0].AddParagraph(Resources.PDFCompound);
            _ = row[1].AddParagraph(Resources.Moisturebase);
            _ = row[2].AddParagraph(Resources.PDFMeanTitle);

            // RoundDouble returns an empty string for a null mean, so such cells show nothing.
            string proteinMean = RoundDouble(_measurementSession.ProteinMean);
            string moistureMean = RoundDouble(_measurementSession.MoistureMean);
            string carbohydrateMean = RoundDouble(_measurementSession.CarbohydrateMean);
            string oilMean = RoundDouble(_measurementSession.OilMean);

            // An asterisk marks a protein, moisture or oil mean that the user corrected.
            if (_measurementSession.ProteinUserCorrected) proteinMean += "*";
            if (_measurementSession.MoistureUserCorrected) moistureMean += "*";
            if (_measurementSession.OilUserCorrected) oilMean += "*";

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.Protein);
            _ = row[1].AddParagraph($"{MoistureBase.GetStringRepresentation(_measurementSession.ProteinFixedMoisturePercentage)}");
            _ = row[2].AddParagraph(proteinMean);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.Moisture);
            _ = row[1].AddParagraph($"{MoistureBase.GetStringRepresentation(_measurementSession.MoistureFixedMoisturePercentage)}");
            _ = row[2].AddParagraph(moistureMean);

            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.Carbohydrate);
            _ = row[1].AddParagraph($"{MoistureBase.GetStringRepresentation(_measurementSession.CarbohydrateFixedMoisturePercentage)}");
            _ = row[2].AddParagraph(carbohydrateMean);

            // The oil row is always listed with its moisture basis; only its mean becomes "-" when
            // oil is hidden.
            string oilToDisplay = _hideOil ? "-" : oilMean;
            row = table.AddRow();
            _ = row[0].AddParagraph(Resources.Oil);
            _ = row[1].AddParagraph($"{MoistureBase.GetStringRepresentation(_measurementSession.OilFixedMoisturePercentage)}");
            _ = row[2].AddParagraph(oilToDisplay);

            // Iterate and will print out an undetermined amount of additional results
            foreach (AdditionalResult additionalResult in _additionalResults)
            {
                // Null entries are skipped. Additional results have no moisture basis, so the
                // middle cell is left empty.
                if (additionalResult is not null)
                {
                    row = table.AddRow();
                    _ = row[0].AddParagraph(additionalResult.FullName);
                    _ = row[1].AddParagraph(string.Empty);
                    _ = row[2].AddParagraph(RoundDouble(additionalResult.Mean));
                }
            }
        }

        /// <summary>
        /// The diagram string picks one of four compounds by exact, case-sensitive match. Any other
        /// string leaves the values empty and the series without a colour or axis caption. Every
        /// chart is sized and styled the same way.
        /// </summary>
        void ComposeChart(Section migraDocSection, PdfPage pdfSharpPage, string diagram, bool firstChart)
        {
            List<double> values = [];

            if (firstChart)
            {
                Paragraph paragraphPdfTitleChart = migraDocSection.AddParagraph();
                paragraphPdfTitleChart.Style = "titleFont_Style";
                paragraphPdfTitleChart.AddText(TranslationHelper.GetTranslation("PDFTitle"));
                paragraphPdfTitleChart.Format.SpaceAfter = 20;

                Paragraph paragraphSubTitleChart = migraDocSection.AddParagraph();
                paragraphSubTitleChart.Style = "subTitleFont_Style";
                paragraphSubTitleChart.AddText(TranslationHelper.GetTranslation("Histogram"));
                paragraphSubTitleChart.Format.SpaceAfter = 10;
            }

            // Empty paragraph whose 20 pt space-after separates consecutive charts.
            migraDocSection.AddParagraph().Format.SpaceAfter = 20;

            Chart chart = migraDocSection.AddChart(ChartType.Column2D);
            chart.Width = _sectionWidth;
            // Each chart is a fixed fraction of the page height: 841.89 / 5.75 ≈ 146.4 pt.
            chart.Height = pdfSharpPage.Height.Point / 5.75;
            chart.YAxis.HasMajorGridlines = true;
            chart.YAxis.MajorTickMark = TickMarkType.None;
            chart.YAxis.Title.Caption = TranslationHelper.GetTranslation("REPS");
            chart.YAxis.Title.Style = "smallFont_Style";
            chart.XAxis.Title.Style = "subTitleFont_Style";
            chart.XAxis.TickLabels.Font.Size = FontSizeSmall;
            Series series = chart.SeriesCollection.AddSeries();
            XSeries xseries = chart.XValues.AddXSeries();

            // Select percentages
            if (string.Equals(diagram, "protein"))
            {
                // Session histogram values are used when present; an empty array falls back to
                // each measurement's own value. Example: with no session values and three
                // measurements, the three per-measurement protein values are binned.
                values = _measurementSession.ProteinHistogramValues.Length == 0
                    ? [.. _measurements.Select(m => m.Protein)]
                    : [.. _measurementSession.ProteinHistogramValues];
                // The SkiaSharp theme colour is copied channel by channel into a MigraDoc colour.
                series.FillFormat.Color = Color.FromArgb(ThemeColor.ProteinSKColor.Alpha,
                    ThemeColor.ProteinSKColor.Red,
                    ThemeColor.ProteinSKColor.Green,
                    ThemeColor.ProteinSKColor.Blue);
                chart.XAxis.Title.Caption = Resources.Protein;
            }
            else if (string.Equals(diagram, "moisture"))
            {
                values = _measurementSession.MoistureHistogramValues.Length == 0
                    ? [.. _measurements.Select(m => m.Moisture)]
                    : [.. _measurementSession.MoistureHistogramValues];
                series.FillFormat.Color = Color.FromArgb(ThemeColor.MoistureSKColor.Alpha,
                    ThemeColor.MoistureSKColor.Red,
                    ThemeColor.MoistureSKColor.Green,
                    ThemeColor.MoistureSKColor.Blue);
                chart.XAxis.Title.Caption = Resources.Moisture;
            }
            else if (string.Equals(diagram, "carbohydrate"))
            {
                values = _measurementSession.CarbohydrateHistogramValues.Length == 0
                    ? [.. _measurements.Select(m => m.Carbohydrate)]
                    : [.. _measurementSession.CarbohydrateHistogramValues];
                series.FillFormat.Color = Color.FromArgb(ThemeColor.CarbohydrateSKColor.Alpha,
                    ThemeColor.CarbohydrateSKColor.Red,
                    ThemeColor.CarbohydrateSKColor.Green,
                    ThemeColor.CarbohydrateSKColor.Blue);
                chart.XAxis.Title.Caption = Resources.Carbohydrate;
            }
            else if (string.Equals(diagram, "oil"))
            {
                values = _measurementSession.OilHistogramValues.Length == 0
                    ? [.. _measurements.Select(m => m.Oil)]
                    : [.. _measurementSession.OilHistogramValues];
                series.FillFormat.Color = Color.FromArgb(ThemeColor.OilSKColor.Alpha,
                    ThemeColor.OilSKColor.Red,
                    ThemeColor.OilSKColor.Green,
                    ThemeColor.OilSKColor.Blue);
                chart.XAxis.Title.Caption = Resources.Oil;
            }

            // Values are grouped into bins of the configured size. The columns come from the
            // histogram series (one per bin, empty bins included), and the axis labels from the
            // first axis built for the same bins.
            var bins = Factory.CreateHistogramBins(values, AppSettings.Instance.BinSize);
            // The first series of the histogram supplies one count per bin, and these counts
            // become the column heights.
            var binCounts = new ObservableCollection<double>(Factory.CreateHistogram(bins, "", null, AppSettings.Instance.BinSize)[0].Values!.Cast<double>());
            // Labels come from the first axis built for the same bins and may be null, in which
            // case no x values are added.
            var labels = Factory.CreateHistogramXAxis(bins, AppSettings.Instance.BinSize)[0].Labels;
            for (int i = 0; i < binCounts.Count; i++)
            {
                // Add point
                MigraDoc.DocumentObjectModel.Shapes.Charts.Point point = series.Add(binCounts[i]);
                // Add label to column
                if (labels is not null)
                {
                    // When there are fewer labels than counts, missing ones become empty strings,
                    // so each x value stays aligned with its column.
                    _ = labels.ElementAtOrDefault(i) is null ? xseries.Add("") : xseries.Add(labels[i]);
                    // Add line next to column
                    if (labels.ElementAtOrDefault(i) is not null && !string.Equals(labels[i], string.Empty))
                    {
                        // Columns with a non-empty label get a 1.25 pt outline; columns with an
                        // empty label keep the default.
                        point.LineFormat.Width = 1.25;
                    }
                }
            }
        }

        /// <summary>
        /// All five styles derive from Normal and use Arial; the names given here are the ones
        /// paragraphs and tables refer to elsewhere.
        /// </summary>
        static void CreateStylesForPdfDocument(Document migraDocDocument)
        {
            // Title style
            Style styleTitleFont = migraDocDocument.Styles.AddStyle("titleFont_Style", "Normal");
            styleTitleFont.Font.Name = "Arial";
            styleTitleFont.Font.Size = FontSizeTitle;
            styleTitleFont.Font.Bold = true;

            Style styleSubTitleFont = migraDocDocument.Styles.AddStyle("subTitleFont_Style", "Normal");
            styleSubTitleFont.Font.Name = "Arial";
            styleSubTitleFont.Font.Size = FontSizeDefault;

            Style styleSubTitleValueFont = migraDocDocument.Styles.AddStyle("subtitleValueBoldedFont_Style", "Normal");
            styleSubTitleValueFont.Font.Name = "Arial";
            styleSubTitleValueFont.Font.Size = FontSizeDefault;
            styleSubTitleValueFont.Font.Bold = true;

            // Small style
            Style styleSmallFont = migraDocDocument.Styles.AddStyle("smallFont_Style", "Normal");
            styleSmallFont.Font.Name = "Arial";
            styleSmallFont.Font.Size = FontSizeSmall;

            // Footer style
            Style styleFooterFont = migraDocDocument.Styles.AddStyle("footer_Style", "Normal");
            styleFooterFont.Font.Name = "Arial";
            styleFooterFont.Font.Size = FontSizeSmall;
            styleFooterFont.ParagraphFormat.Alignment = ParagraphAlignment.Center;
        }

        static void ComposePdfSharpWatermark(PdfPage page, XGraphics gfx)
        {
            // Relative paths resolve against the process's current directory; the theme flag
            // switches to a different image.
            XImage watermark = XImage.FromFile("Assets/Images/GS/Watermark.png");

            if (ApplicationConstants.IS_DJ_THEME_ACTIVATED) watermark = XImage.FromFile("Assets/Images/DORLATIX/Watermark.png");

            // The image is placed at one sixth of the width and one eighth of the height (about
            // 99.2 pt and 105.2 pt on A4), drawn at 2.2 times its own size.
            gfx.DrawImage(watermark, page.Width.Point / 6, page.Height.Point / 8, watermark.Size.Width * 2.2, watermark.Size.Height * 2.2);
        }

        /// <summary>
        /// The primary header repeats on every page of the section. The logo is 42 pt high and its
        /// width scales to keep the aspect ratio.
        /// </summary>
        static void ComposePdfHeader(Section migraDocSection)
        {
            string imagePath = "Assets/Images/GS/LogoGray.png";
            if (ApplicationConstants.IS_DJ_THEME_ACTIVATED) imagePath = "Assets/Images/DORLATIX/LogoGray.png";

            Paragraph paragraph = migraDocSection.Headers.Primary.AddParagraph();
            Image image = paragraph.AddImage(imagePath);
            image.Height = 42;
            image.LockAspectRatio = true;
            paragraph.Format.Alignment = ParagraphAlignment.Right;
        }

        static void ComposePdfFooter(Section migraDocSection, string measurementSessionUuid)
        {
            // The footer holds the session Uuid as plain text on every page of the section.
            Paragraph paragraph = migraDocSection.Footers.Primary.AddParagraph();
            paragraph.Style = "footer_style";
            paragraph.AddText(measurementSessionUuid);
        }

        /// <summary>
        /// Returns an empty string for null; otherwise the value is argument 0 of
        /// _percentageFormat.
        /// </summary>
        string RoundDouble(double? value) => value.HasValue ? string.Format(_percentageFormat, value) : "";
    }
}
