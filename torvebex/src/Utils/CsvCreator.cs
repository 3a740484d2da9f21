using DocumentFormat.OpenXml.Spreadsheet;
using torvebex.Database;
using torvebex.Models;
using System.Text;

namespace torvebex.Utils
{
    /// <summary>
    /// Creates a CSV file from measurement sessions, from the rows of ExcelFileCreator's sheet.
    /// </summary>
    public static class CsvCreator
    {
        /// <summary>
        /// Writes the sheet's header line and then one line per session, in list order, to filePath,
        /// replacing whatever is there; with append, adds the lines to the file's end, the header only
        /// when the file is empty. Fields are comma-separated and quoted when they hold a comma, a
        /// quote or a line break; the file is UTF-8 with a byte order mark, so spreadsheet programs read
        /// it as such.
        /// </summary>
        public static async Task WriteMeasurementsToCsv(
            List<MeasurementSession> measurements,
            string filePath,
            AppSettings settings,
            Dictionary<string, bool> hideOilMap,
            Dictionary<int, double?> glutenIsoMeanMap,
            bool append = false)
        {
            bool header = !append || !File.Exists(filePath) || new FileInfo(filePath).Length == 0;
            var csv = new StringBuilder();
            foreach (var row in ExcelFileCreator.CreateExcelRows(measurements, settings, hideOilMap, glutenIsoMeanMap).Elements<Row>().Skip(header ? 0 : 1))
            {
                var fields = row.Elements<Cell>().Select(cell => cell.InlineString?.Text?.Text ?? cell.CellValue?.Text);
                csv.AppendJoin(',', fields.Select(Quote)).Append("\r\n");
            }
            if (append)
            {
                await File.AppendAllTextAsync(filePath, csv.ToString(), new UTF8Encoding(true));
            }
            else
            {
                await File.WriteAllTextAsync(filePath, csv.ToString(), new UTF8Encoding(true));
            }
        }

        private static string Quote(string? field)
        {
            field ??= "";
            return field.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
        }
    }
}
