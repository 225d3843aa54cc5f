// Stand-in for DevExpress.Spreadsheet.Export (DevExpress is not served here): the exporter that
// copies a range into a DataTable made by Worksheet.CreateDataTable, with its conversion error event.
using System;
using System.Data;
using System.Globalization;

namespace DevExpress.Spreadsheet.Export
{
    public enum DataTableExporterAction
    {
        Continue,
        Stop
    }

    public class CellValueConversionErrorEventArgs : EventArgs
    {
        public object DataTableValue { get; set; }
        public DataTableExporterAction Action { get; set; } = DataTableExporterAction.Stop;
    }

    public delegate void CellValueConversionErrorEventHandler(object sender, CellValueConversionErrorEventArgs e);

    public class DataTableExporter
    {
        private readonly CellRange range;
        private readonly DataTable table;
        private readonly bool rangeHasHeaders;

        internal DataTableExporter(CellRange range, DataTable table, bool rangeHasHeaders)
        {
            this.range = range;
            this.table = table;
            this.rangeHasHeaders = rangeHasHeaders;
        }

        public event CellValueConversionErrorEventHandler CellValueConversionError;

        /// <summary>
        /// Adds a row to the table for each data row of the range, each value converted to its
        /// column's type. A value that does not convert raises CellValueConversionError: Continue
        /// puts the handler's DataTableValue in its place, Stop ends the export there.
        /// </summary>
        public void Export()
        {
            for (int r = rangeHasHeaders ? 1 : 0; r < range.RowCount; r++)
            {
                var row = table.NewRow();
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    var value = range[r, c].Value.ToObject();
                    try
                    {
                        row[c] = value == null ? DBNull.Value : Convert.ChangeType(value, table.Columns[c].DataType, CultureInfo.CurrentCulture);
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
                    {
                        var args = new CellValueConversionErrorEventArgs();
                        CellValueConversionError?.Invoke(this, args);
                        if (args.Action == DataTableExporterAction.Stop)
                            return;
                        row[c] = args.DataTableValue ?? DBNull.Value;
                    }
                }
                table.Rows.Add(row);
            }
        }
    }
}
