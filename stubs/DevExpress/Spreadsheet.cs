// Stand-in for DevExpress.Spreadsheet (DevExpress is not served here): the workbook, sheet, cell and
// range members that Dalnerix.XL.Excel calls, handing the work on to ClosedXML. Indexes are
// zero-based, as in the code that calls them.
using System;
using System.Data;
using ClosedXML.Excel;
using DevExpress.Spreadsheet.Export;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat
    {
        Xlsx
    }

    public enum CellValueType
    {
        None,
        Boolean,
        Numeric,
        DateTime,
        Text,
        Error
    }

    /// <summary>
    /// A cell's value; null written to a cell clears it.
    /// </summary>
    public class CellValue
    {
        internal CellValue(XLCellValue value)
        {
            XlValue = value;
        }

        internal XLCellValue XlValue { get; }

        public CellValueType Type
        {
            get
            {
                switch (XlValue.Type)
                {
                    case XLDataType.Blank: return CellValueType.None;
                    case XLDataType.Boolean: return CellValueType.Boolean;
                    case XLDataType.Number: return CellValueType.Numeric;
                    case XLDataType.DateTime:
                    case XLDataType.TimeSpan: return CellValueType.DateTime;
                    case XLDataType.Error: return CellValueType.Error;
                    default: return CellValueType.Text;
                }
            }
        }

        /// <summary>
        /// The value as a .NET object: null, bool, double, DateTime (a time as its date serial, from
        /// 1899-12-30), string, or the error as Excel shows it ("#DIV/0!").
        /// </summary>
        internal object ToObject()
        {
            switch (XlValue.Type)
            {
                case XLDataType.Blank: return null;
                case XLDataType.Boolean: return XlValue.GetBoolean();
                case XLDataType.Number: return XlValue.GetNumber();
                case XLDataType.DateTime: return XlValue.GetDateTime();
                case XLDataType.TimeSpan: return DateTime.FromOADate(XlValue.GetUnifiedNumber());
                case XLDataType.Error: return XlValue.ToString();
                default: return XlValue.GetText();
            }
        }

        public static implicit operator CellValue(string value) => new CellValue(value);
        public static implicit operator CellValue(int value) => new CellValue(value);
        public static implicit operator CellValue(double value) => new CellValue(value);
        public static implicit operator CellValue(DateTime value) => new CellValue(value);
    }

    public class Cell
    {
        private readonly IXLCell cell;

        internal Cell(IXLCell cell)
        {
            this.cell = cell;
        }

        public CellValue Value
        {
            get => new CellValue(cell.Value);
            set => cell.Value = value == null ? Blank.Value : value.XlValue;
        }

        /// <summary>
        /// The Excel format code; null or empty means the general format.
        /// </summary>
        public string NumberFormat
        {
            set
            {
                if (string.IsNullOrEmpty(value))
                    cell.Style.NumberFormat.NumberFormatId = 0;
                else
                    cell.Style.NumberFormat.Format = value;
            }
        }
    }

    public class CellRange
    {
        internal CellRange(IXLRange range)
        {
            XlRange = range;
        }

        internal IXLRange XlRange { get; }

        public int RowCount => XlRange.RowCount();

        public int ColumnCount => XlRange.ColumnCount();

        public Cell this[int row, int column] => new Cell(XlRange.Cell(row + 1, column + 1));
    }

    public class CellCollection
    {
        private readonly IXLWorksheet sheet;

        internal CellCollection(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public Cell this[int row, int column] => new Cell(sheet.Cell(row + 1, column + 1));
    }

    public class Column
    {
        private readonly IXLColumn column;

        internal Column(IXLColumn column)
        {
            this.column = column;
        }

        public double WidthInCharacters
        {
            get => column.Width;
            set => column.Width = value;
        }
    }

    public class ColumnCollection
    {
        private readonly IXLWorksheet sheet;

        internal ColumnCollection(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public Column this[int index] => new Column(sheet.Column(index + 1));

        /// <summary>
        /// Fits the widths of the columns from first to last to their contents.
        /// </summary>
        public void AutoFit(int first, int last)
        {
            sheet.Columns(first + 1, last + 1).AdjustToContents();
        }
    }

    public class AutoFilter
    {
        public void Apply(CellRange range)
        {
            range.XlRange.SetAutoFilter();
        }
    }

    public class Worksheet
    {
        internal Worksheet(IXLWorksheet sheet)
        {
            XlSheet = sheet;
            Cells = new CellCollection(sheet);
            Columns = new ColumnCollection(sheet);
        }

        internal IXLWorksheet XlSheet { get; }

        public string Name
        {
            get => XlSheet.Name;
            set => XlSheet.Name = value;
        }

        public CellCollection Cells { get; }

        public ColumnCollection Columns { get; }

        public AutoFilter AutoFilter { get; } = new AutoFilter();

        /// <summary>
        /// A range in A1 notation, such as "A1:B2"; anything else throws ArgumentException.
        /// </summary>
        public CellRange this[string reference] => new CellRange(XlSheet.Range(reference));

        /// <summary>
        /// The range from the first to the last row and column with content; A1 alone on an empty sheet.
        /// </summary>
        public CellRange GetUsedRange()
        {
            return new CellRange(XlSheet.RangeUsed() ?? XlSheet.Range(1, 1, 1, 1));
        }

        /// <summary>
        /// Writes the array with its top-left item at (row, column), each value as it is.
        /// </summary>
        public void Import(object[,] data, int row, int column)
        {
            for (int r = 0; r < data.GetLength(0); r++)
                for (int c = 0; c < data.GetLength(1); c++)
                    XlSheet.Cell(row + r + 1, column + c + 1).Value = XLCellValue.FromObject(data[r, c]);
        }

        /// <summary>
        /// An empty table with a column for each column of the range, typed by the value in the
        /// range's first data row: number as double, date as DateTime, logical as bool, else string.
        /// </summary>
        public DataTable CreateDataTable(CellRange range, bool rangeHasHeaders)
        {
            var table = new DataTable(Name);
            int dataRow = rangeHasHeaders ? 1 : 0;
            for (int c = 0; c < range.ColumnCount; c++)
            {
                string name = rangeHasHeaders ? range[0, c].Value.XlValue.ToString() : "Column" + (c + 1);
                table.Columns.Add(name, TypeFor(range[dataRow, c].Value.Type));
            }
            return table;
        }

        private static Type TypeFor(CellValueType type)
        {
            switch (type)
            {
                case CellValueType.Numeric: return typeof(double);
                case CellValueType.DateTime: return typeof(DateTime);
                case CellValueType.Boolean: return typeof(bool);
                default: return typeof(string);
            }
        }

        public DataTableExporter CreateDataTableExporter(CellRange range, DataTable table, bool rangeHasHeaders)
        {
            return new DataTableExporter(range, table, rangeHasHeaders);
        }
    }

    public class WorksheetCollection
    {
        private readonly IXLWorkbook book;

        internal WorksheetCollection(IXLWorkbook book)
        {
            this.book = book;
        }

        public Worksheet this[int index] => new Worksheet(book.Worksheet(index + 1));

        /// <summary>
        /// A name that no sheet has throws ArgumentException.
        /// </summary>
        public Worksheet this[string name] => new Worksheet(book.Worksheet(name));
    }

    /// <summary>
    /// A workbook that starts as a new document with one sheet, "Sheet1".
    /// </summary>
    public class Workbook : IDisposable
    {
        private XLWorkbook book;

        /// <summary>
        /// Set by Calculate: the file is then saved with the calculated values of its formulas.
        /// </summary>
        private bool calculated;

        public Workbook()
        {
            CreateNewDocument();
        }

        public WorksheetCollection Worksheets { get; private set; }

        public void CreateNewDocument()
        {
            Open(new XLWorkbook());
            book.AddWorksheet("Sheet1");
        }

        public void LoadDocument(string fileName)
        {
            Open(new XLWorkbook(fileName));
        }

        private void Open(XLWorkbook newBook)
        {
            book?.Dispose();
            book = newBook;
            calculated = false;
            Worksheets = new WorksheetCollection(book);
        }

        /// <summary>
        /// Writes go straight to the cells, so there is nothing to hold back between these two.
        /// </summary>
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }

        public void Calculate()
        {
            book.RecalculateAllFormulas();
            calculated = true;
        }

        public void SaveDocument(string fileName, DocumentFormat format)
        {
            book.SaveAs(fileName, new SaveOptions { EvaluateFormulasBeforeSaving = calculated });
        }

        public void Dispose()
        {
            book.Dispose();
        }
    }
}
