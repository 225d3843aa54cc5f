/*
 * Holds two extension helpers. One splits text into chunks of a fixed weighted length. The other
 * turns a GDI icon into a WPF image source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ESprawozdania.Wspolne.Konwertery
{
    internal static class DodatkiDoStringa
    {
        /// <summary>
        /// Each control character weighs two units and any other character weighs one. A chunk
        /// closes at exactly 3500 units, so "\r\n" costs 4. The final remainder is always yielded,
        /// so empty input gives one empty string, and input of exactly 3500 units ends with an
        /// extra empty string.
        /// </summary>
        public static IEnumerable<string> SplitInParts(this string s, int partLength)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            if (partLength <= 0)
                throw new ArgumentException("Długość powinna być dodatnia.", "partLength");
            int count = 0;
            // kiedyo pojawiał sie problem ze zduplikowanymi znakami po CRLF i stąd reszta
            string wynik = "";

            foreach (var ch in s)
            {
                if (Char.IsControl(ch))
                {
                    // Adding two units here would reach 3501 and skip the 3500 check. So the chunk
                    // closes first, and the control character opens the next chunk.
                    if (count == 3499)
                    {
                        yield return wynik;
                        wynik = ch.ToString();
                        // Counts the two units of the control character just carried over.
                        count = 2;
                        continue;
                    }
                   // This adds the control character's extra unit on top of the increment below.
                   count++;
                }
                count++;
                wynik += ch.ToString();
                if (count == 3500)
                {
                    yield return wynik;
                    wynik = "";
                    count = 0;
                }
            }
            yield return wynik;
        }


        /// <summary>
        /// Frees the GDI handle created by GetHbitmap, which is not released on its own.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public static ImageSource ToImageSource(this System.Drawing.Icon icon)
        {
            using (var bitmap = icon.ToBitmap())
            {
                // Creates a GDI bitmap handle owned by this method, hence the finally block.
                IntPtr hBitmap = bitmap.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    // The copy above no longer needs the GDI bitmap.
                    DeleteObject(hBitmap);
                }
            }
        }
    }
}
