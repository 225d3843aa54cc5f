/*
 * Defines an attached boolean property that WPF elements inherit from their ancestors, read and
 * written through the static getter and setter pair.
 */
using System.Windows;

namespace ESprawozdania.Wspolne.Klasy
{
    /// <summary>
    /// Klasa pomocnicza do pobierania informacji czyy element jest w trybie zmiany.
    /// </summary>
    public class ChangeModeHelper
    {
        /// <summary>
        /// Defaults to true, and because of the Inherits option a value set on a container flows
        /// down to every descendant that doesn't set its own.
        /// </summary>
        public static readonly DependencyProperty IsChangeModeProperty = DependencyProperty.RegisterAttached("IsChangeMode", 
            typeof(bool), typeof(ChangeModeHelper), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetIsChangeMode(DependencyObject obj)
        {
            return (bool) obj.GetValue(IsChangeModeProperty);
        }

        public static void SetIsChangeMode(DependencyObject obj, bool value)
        {
            obj.SetValue(IsChangeModeProperty, value);
        }
    }
}
