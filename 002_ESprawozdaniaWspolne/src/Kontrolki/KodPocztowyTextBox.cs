/*
 * Declares a TextBox subclass that so far adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace ESprawozdania.Wspolne.Kontrolki
{
    internal class KodPocztowyTextBox : TextBox
    {
        public KodPocztowyTextBox() : base()
        {
        }
    }
}
