/*
 * Maps each field type to an XlCellFormatting number format for subclasses, which supply their own
 * type through the Format override.
 */
using DevExpress.Export.Xl;
using DevExpress.Spreadsheet;
using Dalnerix.XL.Excel.Enums;
using System;
using System.Text.Json;

namespace Dalnerix.XL.Excel.Klasy
{
    public abstract class KomorkaBase
    {
        /// <summary>
        /// Has no setter and no body, so on the base it stays null; subclasses override it to
        /// compute formatting from their type field.
        /// </summary>
        public virtual XlCellFormatting Format { get; }


        /// <summary>
        /// Builds a new formatting object on each call. Omit returns null, meaning no formatting.
        /// Any value outside the named members, such as an undefined numeric code cast to the enum,
        /// throws ArgumentException.
        /// </summary>
        public static XlCellFormatting ZwrocFormat(TypPolaEnum.TypPola typ)
        {
            switch(typ)
            {
                case TypPolaEnum.TypPola.String:
                    return new XlCellFormatting() { NumberFormat = XlNumberFormat.Text  };
                case TypPolaEnum.TypPola.Integer:
                    return new XlCellFormatting() { NumberFormat = XlNumberFormat.Number };
                case TypPolaEnum.TypPola.DoubleProcent:
                    return new XlCellFormatting() { NumberFormat = XlNumberFormat.Percentage2 };
                case TypPolaEnum.TypPola.DateTime:
                    return new XlCellFormatting() { NumberFormat = XlNumberFormat.ShortDate };
                case TypPolaEnum.TypPola.Double2:
                    return new XlCellFormatting() { NumberFormat = XlNumberFormat.Number2 };
                case TypPolaEnum.TypPola.Double4:
                    return new XlCellFormatting() { NumberFormat = XlNumberFormat.Custom("0.0000") };
                case TypPolaEnum.TypPola.Omit:
                    return null;
                default: throw new ArgumentException("Nieobsługiwany typ danych");
            }
        }
    }
}
