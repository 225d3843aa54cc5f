// Stand-in for DevExpress.Export.Xl (DevExpress is not served here): the cell formatting and number
// formats that Dalnerix.XL.Excel asks for. A number format is its Excel format code.
namespace DevExpress.Export.Xl
{
    public class XlCellFormatting
    {
        public XlNumberFormat NumberFormat { get; set; }
    }

    public class XlNumberFormat
    {
        private XlNumberFormat(string formatCode)
        {
            FormatCode = formatCode;
        }

        public string FormatCode { get; }

        public static XlNumberFormat Text { get; } = new XlNumberFormat("@");
        public static XlNumberFormat Number { get; } = new XlNumberFormat("0");
        public static XlNumberFormat Number2 { get; } = new XlNumberFormat("0.00");
        public static XlNumberFormat Percentage2 { get; } = new XlNumberFormat("0.00%");
        public static XlNumberFormat ShortDate { get; } = new XlNumberFormat("m/d/yyyy");

        public static XlNumberFormat Custom(string formatCode)
        {
            return new XlNumberFormat(formatCode);
        }
    }
}
