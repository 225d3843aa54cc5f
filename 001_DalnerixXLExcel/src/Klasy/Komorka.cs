/*
 * Pairs a raw value with its field type; Format is derived from Typ through ZwrocFormat on every
 * read.
 */
using DevExpress.Export.Xl;
using DevExpress.Spreadsheet;
using Dalnerix.XL.Excel.Enums;
using System.Text.Json;

namespace Dalnerix.XL.Excel.Klasy
{
    public class Komorka : KomorkaBase
    {
        public object Wartosc { get; set; }
        public TypPolaEnum.TypPola Typ { get; set; }
        public override XlCellFormatting Format => ZwrocFormat(Typ);
    }
}
