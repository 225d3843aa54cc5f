/*
 * Builds a three-row Komorka array whose first row holds column titles and whose other rows carry
 * typed values. It exports the array through IExportToExcel, which returns a file path, then
 * imports the same sheet from that path as a DataTable, prints each row and deletes the file.
 */
using System;
using System.Data;
using System.IO;
using Dalnerix.XL.Excel;
using Dalnerix.XL.Excel.Enums;
using Dalnerix.XL.Excel.Klasy;

namespace Dalnerix.XL.Excel.Example
{
    /// <summary>
    /// Exports a small typed table with a sheet name and a filter, reads it back and prints it.
    /// </summary>
    internal static class Program
    {
        private static Komorka K(object wartosc, TypPolaEnum.TypPola typ) => new Komorka { Wartosc = wartosc, Typ = typ };

        private static void Main()
        {
            var s = TypPolaEnum.TypPola.String;
            // Types are set per cell, not per column: Cena is Double2 in one row and Double4 in
            // the next.
            var dane = new Komorka[,]
            {
                { K("Towar", s), K("Ilość", s), K("Rabat", s), K("Data", s), K("Cena", s) },
                { K("Papier", s), K(12, TypPolaEnum.TypPola.Integer), K(12.5, TypPolaEnum.TypPola.DoubleProcent), K(new DateTime(2024, 3, 7), TypPolaEnum.TypPola.DateTime), K(19.99, TypPolaEnum.TypPola.Double2) },
                { K("Toner", s), K(3, TypPolaEnum.TypPola.Integer), K(5.0, TypPolaEnum.TypPola.DoubleProcent), K(new DateTime(2024, 4, 1), TypPolaEnum.TypPola.DateTime), K(249.5, TypPolaEnum.TypPola.Double4) },
            };

            IExportToExcel excel = new ExportToExcel();
            string plik = excel.Eksportuj(dane, "Zamówienie", true);
            Console.WriteLine("Wyeksportowano: " + plik);

            // The sheet name must match the one given to Eksportuj.
            DataTable tabela = excel.Importuj(plik, "Zamówienie");
            foreach (DataRow wiersz in tabela.Rows)
            {
                Console.WriteLine(string.Join(" | ", wiersz.ItemArray));
            }
            File.Delete(plik);
        }
    }
}
