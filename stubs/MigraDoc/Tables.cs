// Stand-in for MigraDoc.DocumentObjectModel.Tables of PDFsharp-MigraDoc (served only under the AGPL):
// the table, column, row and cell members that torvebex's PdfReport calls.
namespace MigraDoc.DocumentObjectModel.Tables
{
    public class Table
    {
        internal readonly List<Column> Columns = [];
        internal readonly List<Row> Rows = [];

        public string? Style { get; set; }
        public Borders Borders { get; } = new();

        public Column AddColumn(Unit width)
        {
            var column = new Column { Width = width };
            Columns.Add(column);
            return column;
        }

        /// <summary>
        /// The row gets one cell for each column added so far.
        /// </summary>
        public Row AddRow()
        {
            var row = new Row(Columns.Count);
            Rows.Add(row);
            return row;
        }
    }

    public class Column
    {
        public Unit Width { get; set; }
        public string? Style { get; set; }
        public ParagraphFormat Format { get; } = new();
    }

    public class Row
    {
        internal readonly Cell[] Cells;

        internal Row(int columnCount)
        {
            Cells = new Cell[columnCount];
            for (int i = 0; i < columnCount; i++) Cells[i] = new Cell();
        }

        public Cell this[int index] => Cells[index];
        public Borders Borders { get; } = new();
        public bool HeadingFormat { get; set; }
        public ParagraphFormat Format { get; } = new();
    }

    public class Cell
    {
        internal readonly List<Paragraph> Paragraphs = [];

        public string? Style { get; set; }

        public Paragraph AddParagraph(string text)
        {
            var paragraph = new Paragraph();
            paragraph.AddText(text);
            Paragraphs.Add(paragraph);
            return paragraph;
        }
    }
}
