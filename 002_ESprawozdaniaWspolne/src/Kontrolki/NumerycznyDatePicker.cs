using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace ESprawozdania.Wspolne.Kontrolki
{
    /// <summary>
    /// To jest na szybko napisany datepicker, ktory ma tylko mozliwosc liczbowego wprowadzania daty.
    /// </summary>
    internal class NumerycznyDatePicker : DatePicker
    {
        /// <summary>
        /// Matches any run of characters other than digits, dot and minus.
        /// </summary>
        private static readonly Regex _numericRegex = new Regex("[^0-9.-]+");

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // If any disallowed character appears, the whole text input is rejected. Allowed input
            // reaches the base handler unchanged.
            if (_numericRegex.IsMatch(e.Text))
            {
                e.Handled = true;
            }
            base.OnPreviewTextInput(e);
        }
    }
}
