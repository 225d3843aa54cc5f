using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ESprawozdania.Wspolne.Konwertery
{
    /// <summary>
    /// Konwerter do wyboru Radio Buttona po wartości podanej w parametrze
    /// Ta wartość w parametrze odpowiada obecności buttona in XAML
    /// Uwaga - ten konwerter obsługuje tylko string !!!
    /// </summary>
    public class TypWyliczeniowyWartoscKonwerter : IValueConverter
    {
        /// <param name="parameter">Tu wartość jest typu string, wiec jest możliwe użycie tego w pliku designerów lub w pliku z kodem, gdyz jest to string</param>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            //Tu jest zdefiniowany string, więc nie ma sposoby przekazać enuma w designerze, 
            //ale nie ma co sie denerwowac, bo tu mamy zwyczajną wartośc enuma, która bez problemu bedzie skonwertowana na enuma.
            var parameterString = parameter as string;
            // The parameter must be a string naming an enum member. Without it the binding gets
            // UnsetValue and falls back to its FallbackValue.
            if (parameterString == null)
                return DependencyProperty.UnsetValue;

            // The enum type comes from the bound value, so one converter works for any enum.
            // Values outside the defined members are not compared.
            if (!Enum.IsDefined(value.GetType(), value))
                return DependencyProperty.UnsetValue;

            // Enum.Parse is case-sensitive and throws if the parameter names no member of the
            // value's enum.
            var parameterValue = Enum.Parse(value.GetType(), parameterString);

            return parameterValue.Equals(value);
        }

        /// <summary>
        /// Konwertuje bool na enuma
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var parameterString = parameter as string;
            // When a radio button is unchecked it sends false. Returning UnsetValue leaves the
            // source unchanged, so only the checked button writes its member.
            if (parameterString == null || value.Equals(false))
                return DependencyProperty.UnsetValue;

            // targetType is the bound source property's enum type, which the parameter is parsed
            // into.
            return Enum.Parse(targetType, parameterString);
        }
    }
}
