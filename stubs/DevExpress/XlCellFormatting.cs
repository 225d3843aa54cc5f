// Stand-in for DevExpress.Export.Xl (DevExpress is not served here): the cell formatting and number
// formats that Dalnerix.XL.Excel asks for.
namespace DevExpress.Export.Xl
{
    public class XlCellFormatting
    {
        public XlNumberFormat NumberFormat { get; set; }
    }

    public class XlNumberFormat
    {
        public static XlNumberFormat Text { get; } = new XlNumberFormat();
        public static XlNumberFormat Number { get; } = new XlNumberFormat();
        public static XlNumberFormat Number2 { get; } = new XlNumberFormat();
        public static XlNumberFormat Percentage2 { get; } = new XlNumberFormat();
        public static XlNumberFormat ShortDate { get; } = new XlNumberFormat();

        public static XlNumberFormat Custom(string formatCode)
        {
            return new XlNumberFormat();
        }
    }
}
