/*
 * Holds a header field's name and number as plain properties.
 */
using System;

namespace Dalnerix.XL.Excel.Klasy
{
    public class KomorkaNaglowka
    {
        public String SFIELDNAME { get; set; }

        public int NFIELDNUM { get; set; }
    }
}
