/*
 * Turns a statement status into a boolean that says whether a control is enabled. The result is
 * true only when the flag matching the status is set in the mode. The mode comes from the binding
 * parameter when it is an EnableModeFlag, otherwise it defaults to Buffer.
 */
using ESprawozdania.Integration;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ESprawozdania.Wspolne.Konwertery
{
    [ValueConversion(typeof(FinancialStatementStatus), typeof(Boolean))]
    public class FinancialStatementStatusToEnableConverter : IValueConverter
    {
        /// <summary>
        /// Example: with mode Buffer | Approved, status Approved gives true and Signed gives false.
        /// Only the six flags that pair with a status are checked.
        /// </summary>
        public static bool Konwertuj(FinancialStatementStatus status, EnableModeFlag mode = EnableModeFlag.Buffer)
        {
            if (((mode & EnableModeFlag.Buffer) == EnableModeFlag.Buffer && status == FinancialStatementStatus.Buffer)
                || ((mode & EnableModeFlag.Approved) == EnableModeFlag.Approved && status == FinancialStatementStatus.Approved)
                || ((mode & EnableModeFlag.Signing) == EnableModeFlag.Signing && status == FinancialStatementStatus.Signing)
                || ((mode & EnableModeFlag.Signed) == EnableModeFlag.Signed && status == FinancialStatementStatus.Signed)
                || ((mode & EnableModeFlag.Submitted) == EnableModeFlag.Submitted && status == FinancialStatementStatus.Submitted)
                || ((mode & EnableModeFlag.Cancelled) == EnableModeFlag.Cancelled && status == FinancialStatementStatus.Cancelled))
                return true;
            return false;
        }


        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value or a value of another type makes this cast throw.
            var val = (FinancialStatementStatus)value;
            // A string parameter, such as plain text from XAML, is not an EnableModeFlag, so it
            // falls back to Buffer.
            var mode = parameter is EnableModeFlag ? (EnableModeFlag)parameter : EnableModeFlag.Buffer;
            return Konwertuj(val, mode);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("FinancialStatementStatusToEnableConverter is a OneWay converter.");
        }
    }
}
