/*
 * Converts FinancialReportType values into short Polish display labels for WPF bindings and turns
 * those labels back into the enum. Both directions switch over the same set of string constants,
 * so each label maps to one enum member and back again. Input that doesn't match yields an empty
 * string or a fallback label in Convert, and DependencyProperty.UnsetValue in ConvertBack, so no
 * value is written to the binding source.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ESprawozdania.Integration;

namespace ESprawozdania.Wspolne.Konwertery
{
    internal class TypZestawieniaEnumFoStringKonwerter : IValueConverter
    {
        /// <summary>
        /// The labels are constants so that ConvertBack can use them directly as case labels, and
        /// editing one label changes both directions at once.
        /// </summary>
        private const string _bilans = "Bilans";
        private const string _rZiSPorownawczy = "RZiS Porównawczy";
        private const string _rZiSKalkulacyjny = "RZiS Kalkulacyjny";
        private const string _zestZmianWKapitale = "Zest. zmian w kapitale";
        private const string _rachunekPrzepPosredni = "Rach. przepływów pieniężnych pośredni";
        private const string _rachunekPrzepBezposredni = "Rach. przepływów pieniężnych bezpośredni";
        private const string _rZiS = "RZiS";
        
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value shows as an empty label, not as the unknown-type text.
            if (value == null)
            {
                return "";
            }

            // A value of any other type skips the switch and falls through to the empty string at
            // the end, not to the unknown-type label.
            if (value is FinancialReportType)
            {
                switch ((FinancialReportType) value)
                {
                    case FinancialReportType.BalanceSheet:
                    {
                        return _bilans;
                    }

                    case FinancialReportType.IncomeStatementByFunction:
                    {
                        return _rZiSKalkulacyjny;
                    }

                    case FinancialReportType.IncomeStatementComparative:
                    {
                        return _rZiSPorownawczy;
                    }

                    case FinancialReportType.ChangesInEquity:
                    {
                        return _zestZmianWKapitale;
                    }
                    
                    case FinancialReportType.CashFlowDirect:
                    {
                        return _rachunekPrzepBezposredni;
                    }

                    case FinancialReportType.CashFlowIndirect:
                    {
                        return _rachunekPrzepPosredni;
                    }

                    case FinancialReportType.IncomeStatement:
                    {
                        return _rZiS;
                    }
                    
                    // Reached only for a FinancialReportType value outside the seven listed
                    // members, such as a number cast to the enum; this text has no case in
                    // ConvertBack, so it would convert back to UnsetValue.
                    default:
                    {
                        return "Nieznany typ zestawienia";
                    }
                }
            }

            return "";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null coming back from the target means there is nothing to write to the source.
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            // A non-string value becomes null here and lands in the default branch; matching is
            // exact and case-sensitive, so "bilans" would not map to BalanceSheet.
            switch (value as string)
            {
                case _bilans:
                {
                    return FinancialReportType.BalanceSheet;
                }

                case _rZiSKalkulacyjny:
                {
                    return FinancialReportType.IncomeStatementByFunction;
                }
                    
                case _rZiSPorownawczy:
                {
                    return FinancialReportType.IncomeStatementComparative;
                }

                case _zestZmianWKapitale:
                {
                    return FinancialReportType.ChangesInEquity;
                }
                
                case _rachunekPrzepPosredni:
                {
                    return FinancialReportType.CashFlowIndirect;
                }
                
                case _rachunekPrzepBezposredni:
                {
                    return FinancialReportType.CashFlowDirect;
                }
                
                case _rZiS:
                {
                    return FinancialReportType.IncomeStatement;
                }

                default:
                {
                    return DependencyProperty.UnsetValue;
                }
            }
        }
    }
}
