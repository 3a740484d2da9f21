/*
 * Exports a list of measurement sessions to a one-sheet .xlsx workbook built with the Open XML
 * SDK. WriteMeasurementsToExcel opens the package, and CreatePartsForExcel adds the workbook, a
 * stylesheet and one worksheet. The sheet entry is tied to its part through the shared
 * relationship id rId1. CreateExcelRows turns the sessions into a bold header row followed by one
 * data row per session. Every value passes through CreateCell, whose cell-type codes 1 to 4 select
 * the stylesheet's cell formats 1, 0, 2 and 3. Percentages and slopes are turned into
 * invariant-culture strings first and stored as numbers, so the style only sets how many decimals
 * Excel shows.
 */
using torvebex.Database;
using torvebex.Models;
using torvebex.Properties;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace torvebex.Utils
{
    /// <summary>
    /// Creates an Excel (.xlsx) file from measurements.
    /// </summary>
    public static class ExcelFileCreator
    {
        /// <summary>
        /// Writes one header row and one row per session to filePath. hideOilMap is looked up by
        /// each session's Calibration and, when true, blanks that row's oil columns.
        /// glutenIsoMeanMap is looked up by session ID and supplies the wet gluten value; a missing
        /// map or key leaves that cell empty.
        /// </summary>
        public static void WriteMeasurementsToExcel(
            List<MeasurementSession> measurements,
            string filePath,
            AppSettings settings,
            Dictionary<string, bool> hideOilMap,
            Dictionary<int, double?>? glutenIsoMeanMap = null)
        {
            // The using declaration disposes the document when the method returns, which is when
            // the built parts are saved and the file is closed.
            using var document = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook);
            CreatePartsForExcel(document, measurements, settings, hideOilMap, glutenIsoMeanMap);
        }

        /// <summary>
        /// Creates the structural XML parts required for an Excel file.
        /// </summary>
        private static void CreatePartsForExcel(SpreadsheetDocument document, List<MeasurementSession> measurements,
            AppSettings settings, Dictionary<string, bool> hideOilMap, Dictionary<int, double?>? glutenIsoMeanMap)
        {
            var workbookPart = document.AddWorkbookPart();
            CreateWorkbookPart(workbookPart);

            // This relationship id only has to differ from rId1, which is taken by the worksheet
            // part below.
            var workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>("rId3");
            CreateWorkbookStyles(workbookStylesPart);

            // The rows are built in memory before the worksheet part exists, and
            // CreateWorksheetPartContent then places the finished SheetData inside the worksheet.
            var sheetData = CreateExcelRows(measurements, settings, hideOilMap, glutenIsoMeanMap);

            // The worksheet part must be added under rId1, the same id the Sheet element in
            // CreateWorkbookPart points to; with a different id the sheet entry would not reach
            // this part's rows.
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId1");
            CreateWorksheetPartContent(worksheetPart, sheetData);
        }

        private static void CreateWorkbookPart(WorkbookPart workbookPart)
        {
            var workbook = new Workbook();
            var sheets = new Sheets();
            // Resources.Results supplies the tab name. SheetId 1 is the only sheet, and Id must
            // match the relationship id given to the worksheet part in CreatePartsForExcel.
            var sheet = new Sheet
            {
                Name = Resources.Results,
                SheetId = 1,
                Id = "rId1"
            };
            sheets.Append(sheet);
            workbook.Append(sheets);
            workbookPart.Workbook = workbook;
        }

        /// <summary>
        /// Builds the stylesheet whose cell format indexes CreateCell relies on: 0 plain text, 1
        /// bold header, 2 numbers shown with one decimal, 3 numbers shown with two decimals. Adding
        /// or reordering cell formats shifts these indexes, and CreateCell must be changed to
        /// match.
        /// </summary>
        private static void CreateWorkbookStyles(WorkbookStylesPart workbookStylesPart)
        {
            var stylesheet = new Stylesheet
            {
                MCAttributes = new MarkupCompatibilityAttributes
                {
                    Ignorable = "x14ac"
                }
            };
            // These declarations back the Ignorable attribute set above, so readers that do not
            // know the x14ac namespace skip its content.
            stylesheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            stylesheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");

            // Fonts
            var fonts = new Fonts();
            var font0 = new Font
            {
                FontName = new FontName { Val = "Arial" },
                FontSize = new FontSize { Val = 11 }
            };
            fonts.Append(font0);

            var font1 = new Font
            {
                FontName = new FontName { Val = "Arial" },
                FontSize = new FontSize { Val = 11 },
                Bold = new Bold()
            };
            fonts.Append(font1);
            // Each count is set from the children appended so far, so the count attribute matches
            // the list. Here that gives two fonts: index 0 regular and index 1 bold.
            fonts.Count = (uint)fonts.ChildElements.Count;

            // Fills
            var fills = new Fills();
            var fill0 = new Fill
            {
                PatternFill = new PatternFill()
                {
                    PatternType = PatternValues.None
                }
            };
            fills.Append(fill0);
            fills.Count = (uint)fills.ChildElements.Count;

            // Borders
            var borders = new Borders();
            // The single border entry has empty sides, meaning no border, and every format refers
            // to it through BorderId 0.
            var border0 = new Border
            {
                LeftBorder = new LeftBorder(),
                RightBorder = new RightBorder(),
                TopBorder = new TopBorder(),
                BottomBorder = new BottomBorder(),
                DiagonalBorder = new DiagonalBorder()
            };
            borders.Append(border0);
            borders.Count = (uint)borders.ChildElements.Count;

            // CellStyleFormats
            var cellStyleFormats = new CellStyleFormats();
            // This single cell style format is the base that each cell format below refers to
            // through FormatId 0, and that the Normal cell style names.
            var cellStyleFormat0 = new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0
            };
            cellStyleFormats.Append(cellStyleFormat0);
            cellStyleFormats.Count = (uint)cellStyleFormats.ChildElements.Count;

            // CellFormats
            uint nfId = 164;
            // Custom number formats are numbered from nfId, which starts at 164 because lower ids
            // are reserved for built-in formats. The two formats below take 164 and 165.
            var numberingFormats = new NumberingFormats();
            var cellFormats = new CellFormats();

            // Default
            var cellFormat0 = new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0
            };
            // Cell format 0, with the plain font and the General number format, applies to cells
            // whose StyleIndex is 0.
            cellFormats.Append(cellFormat0);

            // Text (bold)
            var cellFormatText = new CellFormat
            {
                NumberFormatId = 0,
                FontId = 1,
                FillId = 0,
                BorderId = 0,
                FormatId = 0
            };
            cellFormats.Append(cellFormatText);

            // 1 decimal
            var numberingFormat1 = new NumberingFormat
            {
                NumberFormatId = nfId++,
                FormatCode = "0.0"
            };
            numberingFormats.Append(numberingFormat1);
            // Cell format 2 uses number format 164 ("0.0"), and ApplyNumberFormat makes that
            // format take effect, so a stored 12.34 displays as 12.3.
            var cellFormat1 = new CellFormat
            {
                NumberFormatId = numberingFormat1.NumberFormatId,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true
            };
            cellFormats.Append(cellFormat1);


            // 2 decimals
            var numberingFormat2 = new NumberingFormat
            {
                NumberFormatId = nfId++,
                FormatCode = "0.00"  // Rounding to 2 decimal places in Excel
            };
            numberingFormats.Append(numberingFormat2);
            // Cell format 3 uses number format 165 ("0.00"), so a stored 0.9 displays as 0.90.
            var cellFormat2 = new CellFormat
            {
                NumberFormatId = numberingFormat2.NumberFormatId,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true
            };
            cellFormats.Append(cellFormat2);

            numberingFormats.Count = (uint)numberingFormats.ChildElements.Count;
            cellFormats.Count = (uint)cellFormats.ChildElements.Count;

            // SpreadsheetML requires the stylesheet children in this sequence: number formats,
            // fonts, fills, borders, cell style formats, cell formats, cell styles. Appending them
            // in another order produces a file that fails schema validation.
            stylesheet.Append(numberingFormats);
            stylesheet.Append(fonts);
            stylesheet.Append(fills);
            stylesheet.Append(borders);
            stylesheet.Append(cellStyleFormats);
            stylesheet.Append(cellFormats);

            var cellStyles = new CellStyles();
            var cellStyle = new CellStyle
            {
                Name = "Normal",
                FormatId = 0,
                BuiltinId = 0
            };
            cellStyles.Append(cellStyle);
            cellStyles.Count = (uint)cellStyles.ChildElements.Count;
            stylesheet.Append(cellStyles);

            workbookStylesPart.Stylesheet = stylesheet;
        }

        /// <summary>
        /// Wraps the prepared rows in a worksheet with a single view that selects A1, a default row
        /// height and page margins.
        /// </summary>
        private static void CreateWorksheetPartContent(WorksheetPart worksheetPart, SheetData sheetData)
        {
            var worksheet = new Worksheet()
            {
                MCAttributes = new MarkupCompatibilityAttributes() { Ignorable = "x14ac" }
            };
            worksheet.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            worksheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            // The x14ac declaration is needed for the DyDescent attribute set on the sheet format
            // properties below, which belongs to that namespace.
            worksheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");

            var sheetDimension = new SheetDimension { Reference = "A1" };

            var sheetViews = new SheetViews();
            // TabSelected marks this sheet as the selected tab when the workbook opens.
            var sheetView = new SheetView() { TabSelected = true, WorkbookViewId = 0 };
            var selection = new Selection() { ActiveCell = "A1" };
            selection.SequenceOfReferences = new ListValue<StringValue> { InnerText = "A1" };
            sheetView.Append(selection);
            sheetViews.Append(sheetView);

            var sheetFormatProperties = new SheetFormatProperties
            {
                DefaultRowHeight = 15d,
                DyDescent = 0.25d
            };

            var pageMargins = new PageMargins()
            {
                Left = 0.7d,
                Right = 0.7d,
                Top = 0.75d,
                Bottom = 0.75d,
                Header = 0.3d,
                Footer = 0.3d
            };

            // Worksheet children must follow the schema sequence: dimension, views, format
            // properties, sheet data, then page margins.
            worksheet.Append(sheetDimension);
            worksheet.Append(sheetViews);
            worksheet.Append(sheetFormatProperties);
            worksheet.Append(sheetData);
            worksheet.Append(pageMargins);

            worksheetPart.Worksheet = worksheet;
        }

        /// <summary>
        /// Adds the header row first, then one row per session in list order. An empty list yields
        /// a sheet that holds only the header.
        /// </summary>
        internal static SheetData CreateExcelRows(List<MeasurementSession> measurements,
            AppSettings settings, Dictionary<string, bool> hideOilMap, Dictionary<int, double?>? glutenIsoMeanMap)
        {
            var sheetData = new SheetData();
            sheetData.Append(CreateHeaderRowForExcel(settings));

            foreach (var m in measurements)
            {
                // A null Calibration is looked up under the empty string. Oil is hidden only when
                // the key exists and maps to true, so a missing key keeps the oil columns filled.
                bool hideOil = hideOilMap.TryGetValue(m.Calibration ?? "", out var hide) && hide;
                double? glutenIsoMean = null;
                // glutenIsoMean stays null when the map is absent, when it has no entry for m.ID,
                // or when that entry holds null; all three give an empty gluten cell.
                if (glutenIsoMeanMap != null && glutenIsoMeanMap.TryGetValue(m.ID, out var gIso))
                    glutenIsoMean = gIso;
                var row = CreateDataRowForExcel(m, settings, hideOil, glutenIsoMean);
                sheetData.Append(row);
            }
            return sheetData;
        }

        /// <summary>
        /// Column order here must match CreateDataRowForExcel exactly. Cells carry no explicit
        /// references, so each value lands in the column given by its append position. Every header
        /// uses cell type 1, the bold text format.
        /// </summary>
        private static Row CreateHeaderRowForExcel(AppSettings settings)
        {
            var headerRow = new Row();
            headerRow.Append(CreateCell(Resources.CSVTitleMeasuredAt, 1));
            headerRow.Append(CreateCell(Resources.MeasurementTitleName, 1));
            headerRow.Append(CreateCell(Resources.Calibration, 1));
            headerRow.Append(CreateCell(Resources.CSVTitleProteinMean, 1));
            headerRow.Append(CreateCell(Resources.Protein + " " + Resources.Correction.ToLower(), 1));
            headerRow.Append(CreateCell(Resources.Protein + " " + Resources.Slope.ToLower(), 1));
            headerRow.Append(CreateCell(Resources.CSVTitleMoistureMean, 1));
            headerRow.Append(CreateCell(Resources.Moisture + " " + Resources.Correction.ToLower(), 1));
            headerRow.Append(CreateCell(Resources.Moisture + " " + Resources.Slope.ToLower(), 1));
            headerRow.Append(CreateCell(Resources.CSVTitleCarbohydrateMean, 1));
            headerRow.Append(CreateCell(Resources.CSVTitleOilMean, 1));
            headerRow.Append(CreateCell(Resources.Oil + " " + Resources.Correction.ToLower(), 1));
            headerRow.Append(CreateCell(Resources.Oil + " " + Resources.Slope.ToLower(), 1));
            headerRow.Append(CreateCell(Resources.WetGlutenISO + " (%)", 1));

            // The temperature column sits under the same ShowTemperatureFeature check as in the
            // data row, which keeps both rows the same width. Its title says Fahrenheit or Celsius
            // according to the settings.
            if (ApplicationConstants.ShowTemperatureFeature)
            {
                if (settings.TemperatureUnitSetting == AppSettings.TemperatureUnit.Fahrenheit)
                    headerRow.Append(CreateCell(Resources.CSVTitleTemperatureFahrenheit, 1));
                else
                    headerRow.Append(CreateCell(Resources.CSVTitleTemperatureCelsius, 1));
            }

            headerRow.Append(CreateCell(Resources.MeasurementTitleNotes, 1));
            headerRow.Append(CreateCell(Resources.MeasurementTitleHectolitre, 1));
            headerRow.Append(CreateCell(Resources.CalibrationVersion, 1));
            headerRow.Append(CreateCell(Resources.GSAnalyzer, 1));
            headerRow.Append(CreateCell("ID", 1));
            headerRow.Append(CreateCell(Resources.SWVersion, 1));

            return headerRow;
        }

        /// <summary>
        /// Builds one session's cells in the header's column order. Means, corrections and the
        /// gluten value are formatted with settings.PercentageFormat and written as numeric cells,
        /// slopes always get two decimals, and every other value is written as text.
        /// </summary>
        private static Row CreateDataRowForExcel(MeasurementSession m, AppSettings settings, bool hideOil, double? glutenIsoMean)
        {
            // Both helpers use the invariant culture, so the decimal separator is a dot, which
            // numeric cells need. A null value becomes an empty string, which CreateCell turns
            // into an empty styled cell.
            static string FmtPct(double? v, AppSettings settings)
                => v.HasValue ? string.Format(CultureInfo.InvariantCulture, settings.PercentageFormat, v.Value) : "";
            // F2 rounds to two decimals: 1.234 becomes "1.23" and 0.5 becomes "0.50".
            static string FmtSlope(double? v)
                => v.HasValue ? string.Format(CultureInfo.InvariantCulture, "{0:F2}", v.Value) : "";

            var row = new Row();
            string proteinText = FmtPct(m.ProteinMean, settings);
            string moistureText = FmtPct(m.MoistureMean, settings);
            string carbText = FmtPct(m.CarbohydrateMean, settings);
            // When hideOil is set, the oil mean, correction and slope all become empty strings, so
            // those three cells are blank while the columns stay in place.
            string oilText = hideOil ? "" : FmtPct(m.OilMean, settings);
            string proteinCorr = FmtPct(m.UserProteinPercentageOffset, settings);
            string proteinSlope = FmtSlope(m.UserProteinPercentageSlope);
            string moistureCorr = FmtPct(m.UserMoisturePercentageOffset, settings);
            string moistureSlope = FmtSlope(m.UserMoisturePercentageSlope);
            string oilCorr = hideOil ? "" : FmtPct(m.UserOilPercentageOffset, settings);
            string oilSlope = hideOil ? "" : FmtSlope(m.UserOilPercentageSlope);
            string glutenIsoText = FmtPct(glutenIsoMean, settings);
            // Slopes always use cell type 4 (two decimals) whatever the Resolution, matching the
            // F2 text from FmtSlope.
            const int slopeStyle = 4;

            // The third column holds the session's display grain type under the Calibration
            // header.
            row.Append(CreateCell(m.DisplayStartedAt, 2));
            row.Append(CreateCell(m.Name, 2));
            row.Append(CreateCell(m.DisplayGrainType ?? "", 2));
            // A Resolution exactly equal to 0.1 selects cell type 3, which shows one decimal; any
            // other value, such as 0.01, selects type 4, which shows two.
            row.Append(CreateCell(proteinText, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(proteinCorr, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(proteinSlope, slopeStyle));
            row.Append(CreateCell(moistureText, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(moistureCorr, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(moistureSlope, slopeStyle));
            row.Append(CreateCell(carbText, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(oilText, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(oilCorr, settings.Resolution == 0.1 ? 3 : 4));
            row.Append(CreateCell(oilSlope, slopeStyle));
            row.Append(CreateCell(glutenIsoText, settings.Resolution == 0.1 ? 3 : 4));

            if (ApplicationConstants.ShowTemperatureFeature)
                row.Append(CreateCell(m.DisplayTemperature?.ToString() ?? "", 2));

            row.Append(CreateCell(m.Notes, 2));
            // Hectolitre and Device are written as text through ToString, so they are text cells
            // even when they hold numbers.
            row.Append(CreateCell(m.Hectolitre.ToString(), 2));
            row.Append(CreateCell(m.CalibrationVersion ?? "", 2));
            row.Append(CreateCell(m.Device.ToString(), 2));
            row.Append(CreateCell(m.Uuid ?? "", 2));
            row.Append(CreateCell(m.BenchtopVersion ?? "", 2));
            return row;
        }

        /// <summary>
        /// Maps a cell-type code to a style index and value kind: 1 bold text (style 1), 2 plain
        /// text (style 0), 3 number with one decimal (style 2), 4 number with two decimals (style
        /// 3). Any other code returns a bare cell with no style or value. Text goes into inline
        /// strings, so no shared string table is needed.
        /// </summary>
        private static Cell CreateCell(string text, int cellType)
        {
            var cell = new Cell();
            switch (cellType)
            {
                case 1: // Header
                    cell.StyleIndex = 1;
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString { Text = new Text(text) };
                    break;
                case 2: // Text
                    cell.StyleIndex = 0;
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString { Text = new Text(text) };
                    break;
                case 3: // 1-decimal numeric
                    cell.StyleIndex = 2;
                    // Numeric cells store the text as given, so it must already be in invariant,
                    // dot-decimal form. An empty text leaves the cell empty, with no value.
                    if (text.Length == 0) break;
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(text);
                    break;
                case 4: // 2-decimal numeric
                    cell.StyleIndex = 3;
                    // Same empty-text rule as type 3: the cell keeps style 3 but gets no data type
                    // or value.
                    if (text.Length == 0) break;
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(text);
                    break;
            }
            return cell;
        }
    }
}
