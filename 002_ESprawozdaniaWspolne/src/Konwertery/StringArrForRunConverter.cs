/*
 * Returns one element of a bound string array, chosen by the binding parameter read as an integer;
 * for example, parameter "1" with {"a","b","c"} gives "b". ConvertBack ignores its input and
 * returns a new three-element array of nulls.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ESprawozdania.Wspolne.Konwertery
{
    internal class StringArrForRunConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var arr = value as string[];
            // A null or non-numeric parameter throws here.
            var indeks = Int32.Parse(parameter.ToString());
            return arr[indeks];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new string[3];
        }
    }
}
