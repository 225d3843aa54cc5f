/*
 * Compares the first two bound values as Polish-culture decimals and returns a brush for the
 * result. With no converter parameter, a larger first value gives green and a smaller one gives
 * red. Any non-null parameter swaps those two colours. Black comes back when the values are equal,
 * when either value does not parse, or when an exception is caught and logged.
 */
using ESprawozdania.Wspolne.Klasy;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ESprawozdania.Wspolne.Konwertery
{
    internal class CompareNumbersToColor : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                decimal wart1, wart2;
                // Only indices 0 and 1 are read later. With fewer than two values the second
                // TryParse throws, is logged, and the result is black.
                var wartosciTekstowe = new string[values.Length];
                // ze wzgledu na różne kultury, ktore moga miec inny separator
                for (var i = 0; i < values.Length; i++)
                {
                    // decimal.TryParse here uses the Polish culture, so points become commas. A
                    // non-string value throws here and ends as black.
                    wartosciTekstowe[i] = (values[i] as string).Replace('.', ',');
                    // NumberStyles.Number allows leading and trailing white space, so "12.5%"
                    // becomes "12,5 " and parses as 12.5.
                    wartosciTekstowe[i] = wartosciTekstowe[i].Replace('%', ' ');
                }
                var polska = CultureInfo.GetCultureInfo("pl-PL");
                if (decimal.TryParse(wartosciTekstowe[0], NumberStyles.Number, polska, out wart1) && decimal.TryParse(wartosciTekstowe[1], NumberStyles.Number, polska, out wart2))
                {
                    // A null parameter means a higher first value counts as good.
                    if (parameter == null)
                    {
                        if (wart1 > wart2)
                            return Brushes.Green;

                        if (wart1 < wart2)
                            return Brushes.Red;

                        return Brushes.Black;
                    }
                    // Any non-null parameter inverts the meaning, even "false", so a lower first
                    // value is green.
                    if (wart1 < wart2)
                        return Brushes.Green;

                    if (wart1 > wart2)
                        return Brushes.Red;

                    return Brushes.Black;
                }
            }
            catch (Exception ex)
            {
                Logger.Loguj(ex);
            }

            // Also reached when either value fails to parse.
            return Brushes.Black;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
