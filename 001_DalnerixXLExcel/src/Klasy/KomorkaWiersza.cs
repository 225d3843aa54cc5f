/*
 * Row cell keeping its value as a raw JsonElement, with a numeric TYPPOLA code converted to the
 * enum to choose formatting.
 */
using System;
using System.Text.Json;
using Dalnerix.XL.Excel.Enums;
using DevExpress.Export.Xl;

namespace Dalnerix.XL.Excel.Klasy
{
    public class KomorkaWiersza : KomorkaBase
    {
        public JsonElement WARTOSCPOLA { get; set; }

        public int TYPPOLA { get; set; }

        public override XlCellFormatting Format => ZwrocFormat(GetTypPola());

        public TypPolaEnum.TypPola GetTypPola()
        {
            // Enum.Parse accepts any integer string, so an undefined code passes here and throws
            // later in ZwrocFormat.
            return (TypPolaEnum.TypPola)Enum.Parse(typeof(TypPolaEnum.TypPola), TYPPOLA.ToString());
        }
    }
}
