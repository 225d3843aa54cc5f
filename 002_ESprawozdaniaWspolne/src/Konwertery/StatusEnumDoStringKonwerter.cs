/*
 * Maps FinancialStatementStatus values to Polish display labels and back. Both directions use the
 * same constants, so a label shown by Convert is read back by ConvertBack. The single-argument
 * overloads call the full ones with a string target, no parameter and the current culture, so code
 * outside bindings can use them.
 */
using ESprawozdania.Integration;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ESprawozdania.Wspolne.Konwertery
{
    internal class StatusEnumDoStringKonwerter : IValueConverter
    {
        /// <summary>
        /// These labels are matched exactly in ConvertBack. Changing one changes the text the
        /// reverse mapping accepts.
        /// </summary>
        private const string _bufor = "Bufor";
        private const string _zatwierdzone = "Zatwierdzone";
        private const string _podpisywane = "Podpisywane";
        private const string _podpisane = "Podpisane";
        private const string _zlozone = "Złożone";
        private const string _anulowane = "Anulowane";

        public object Convert(object value)
        {
            return (Convert(value, typeof(string), null, CultureInfo.CurrentCulture));
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null gives an empty label, and so does any value that is not a status.
            if (value == null)
                return "";

            if (value is FinancialStatementStatus status)
            {
                switch (status)
                {
                    case FinancialStatementStatus.Cancelled:
                        return _anulowane;
                    case FinancialStatementStatus.Buffer:
                        return _bufor;
                    case FinancialStatementStatus.Signing:
                        return _podpisywane;
                    case FinancialStatementStatus.Signed:
                        return _podpisane;
                    case FinancialStatementStatus.Approved:
                        return _zatwierdzone;
                    case FinancialStatementStatus.Submitted:
                        return _zlozone;
                    default:
                        // Reached for a numeric value outside the defined statuses. This text
                        // matches no constant, so converting it back gives UnsetValue.
                        return "Nieznany typ sprawozdania";
                }
            }
            // A value of another type is not converted.
            return "";
        }
        public object ConvertBack(object value)
        {
            return (ConvertBack(value, typeof(string), null, CultureInfo.CurrentCulture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding that no value was produced, so the source keeps its
            // value.
            if (value == null)
                return DependencyProperty.UnsetValue;
            // A non-string value becomes null here, matches no case and falls to UnsetValue.
            switch (value as string)
            {
                case _anulowane:
                    return FinancialStatementStatus.Cancelled;
                case _bufor:
                    return FinancialStatementStatus.Buffer;
                case _podpisywane:
                    return FinancialStatementStatus.Signing;
                case _podpisane:
                    return FinancialStatementStatus.Signed;
                case _zatwierdzone:
                    return FinancialStatementStatus.Approved;
                case _zlozone:
                    return FinancialStatementStatus.Submitted;
                default:
                    // This also covers an empty string and any label not among the six constants.
                    return DependencyProperty.UnsetValue;
            }
        }
    }
}
