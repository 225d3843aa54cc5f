/*
 * Lists the value kinds that decide how a cell value is converted and number-formatted during
 * export.
 */
using System;

namespace Dalnerix.XL.Excel.Enums
{
    public class TypPolaEnum
    {
        public enum TypPola
        {
            String = 1,
            Integer = 2,
            DoubleProcent = 3,
            DateTime = 4,
            Double2 = 5,
            Double4 = 6,
            Omit = 0xFF,
        }
    }
}
