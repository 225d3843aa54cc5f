/*
 * Maps FinancialStatementType values to Polish display labels and back. Both directions use the
 * same constants. Convert returns an empty string for null or non-type input and a fixed fallback
 * text for undefined values. ConvertBack returns UnsetValue for anything that is not one of the
 * six labels. Only Convert has a single-argument overload for calls from code.
 */
using ESprawozdania.Integration;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ESprawozdania.Wspolne.Konwertery
{
    internal class TypSprawozdaniaEnumDoStringKonwerter : IValueConverter
    {
        /// <summary>
        /// ConvertBack matches these labels exactly, so renaming one changes which text maps back.
        /// </summary>
        private const string _jednostkaDuza = "Jednostka duża";
        private const string _jednostkaMala = "Jednostka mała";
        private const string _jednostkaMikro = "Jednostka mikro";
        private const string _skonsolidowane = "Skonsolidowane";
        private const string _orgranizacjaPozarzadowa = "Organizacja pozarządowa";
        private const string _emitent = "Emitent pap. wart.";

        /// <summary>
        /// Calls the full overload with a string target, no parameter and the current culture.
        /// </summary>
        public object Convert(object value)
        {
            return (Convert(value, typeof(string), null, CultureInfo.CurrentCulture));
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null gives an empty label.
            if (value == null)
                return "";

            if (value is FinancialStatementType typ)
            {
                switch (typ)
                {
                    case FinancialStatementType.LargeUnit:
                        return _jednostkaDuza;
                    case FinancialStatementType.SmallUnit:
                        return _jednostkaMala;
                    case FinancialStatementType.MicroUnit:
                        return _jednostkaMikro;
                    case FinancialStatementType.Consolidated:
                        return _skonsolidowane;
                    case FinancialStatementType.NonGovernmentalOrganizations:
                        return _orgranizacjaPozarzadowa;
                    case FinancialStatementType.Emitent:
                        return _emitent;
                    default:
                        // Reached for a numeric value outside the defined types. This text matches
                        // no constant, so it converts back to UnsetValue.
                        return "Nieznany typ sprawozdania";
                }
            }
            // A value that is not a FinancialStatementType gives an empty label.
            return "";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return DependencyProperty.UnsetValue;
            // A non-string value becomes null, matches no case and falls to UnsetValue.
            switch (value as string)
            {
                case _jednostkaDuza:
                    return FinancialStatementType.LargeUnit;
                case _jednostkaMala:
                    return FinancialStatementType.SmallUnit;
                case _jednostkaMikro:
                    return FinancialStatementType.MicroUnit;
                case _skonsolidowane:
                    return FinancialStatementType.Consolidated;
                case _orgranizacjaPozarzadowa:
                    return FinancialStatementType.NonGovernmentalOrganizations;
                case _emitent:
                    return FinancialStatementType.Emitent;

                default:
                    // This covers an empty string, the fallback text and any other unknown label.
                    // UnsetValue leaves the binding source unchanged.
                    return DependencyProperty.UnsetValue;
            }
        }
    }
}
