/*
 * Exercises the spreadsheet export and import class end to end. Each test writes a workbook
 * through ExportToExcel, then either reopens it with ClosedXML to check values, number formats,
 * sheet names, filters and column widths, or reads it back through Importuj into a DataTable.
 * Typed cells are Komorka values that pair a value with a field type, and one two-row table feeds
 * several tests. Every produced file is recorded so that Dispose removes it when the test instance
 * is torn down. The last tests check address parsing, argument validation and the mapping from
 * field type to number format on their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using Dalnerix.XL.Excel;
using Dalnerix.XL.Excel.Enums;
using Dalnerix.XL.Excel.Klasy;
using DevExpress.Export.Xl;
using Xunit;
using Typ = Dalnerix.XL.Excel.Enums.TypPolaEnum.TypPola;

namespace Tests
{
    public class ExcelTests : IDisposable
    {
        private readonly ExportToExcel excel = new ExportToExcel();
        /// <summary>
        /// Paths returned by the export calls; Dispose deletes only the paths listed here, so each
        /// created file must pass through Sledz.
        /// </summary>
        private readonly List<string> pliki = new List<string>();

        public void Dispose()
        {
            // File.Delete does not throw for a file that is already gone, so a test that removed
            // its own file does not break cleanup.
            foreach (var p in pliki) File.Delete(p);
        }

        /// <summary>
        /// Records a path for cleanup and hands it back unchanged, so it can wrap an export call
        /// inline.
        /// </summary>
        private string Sledz(string plik)
        {
            pliki.Add(plik);
            return plik;
        }

        /// <summary>
        /// Shorthand for one typed cell; the Typ chosen drives both the stored value and the number
        /// format the exporter applies.
        /// </summary>
        private static Komorka K(object w, Typ t) => new Komorka { Wartosc = w, Typ = t };

        /// <summary>
        /// A header row of six strings and one data row with a cell for each formatted type, so a
        /// single export covers every format; it is built afresh on each call so exports never
        /// share one array.
        /// </summary>
        private static Komorka[,] Tabela() => new Komorka[,]
        {
            { K("Nazwa", Typ.String), K("Ilosc", Typ.String), K("Procent", Typ.String), K("Data", Typ.String), K("Kwota", Typ.String), K("Kurs", Typ.String) },
            { K("Papier", Typ.String), K(12, Typ.Integer), K(12.5, Typ.DoubleProcent), K(new DateTime(2024, 3, 7), Typ.DateTime), K(19.99, Typ.Double2), K(4.1234, Typ.Double4) },
        };

        [Fact]
        public void TypedExportConvertsValuesAndSetsFormatsNameAndFilter()
        {
            // Exported with no sheet name and no filter, to serve as the baseline for the default
            // sheet name, the absent filter and the column widths.
            string bezFiltra = Sledz(excel.Eksportuj(Tabela()));
            string plik = Sledz(excel.Eksportuj(Tabela(), "Dane", true));
            // Exports are written into the system temp folder.
            Assert.StartsWith(Path.GetTempPath(), plik);
            using (var wb = new XLWorkbook(plik))
            using (var wb0 = new XLWorkbook(bezFiltra))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal("Dane", ws.Name);
                Assert.Equal("Sheet1", wb0.Worksheet(1).Name);
                Assert.Equal("Papier", ws.Cell("A2").GetString());
                Assert.Equal(12.0, ws.Cell("B2").GetDouble());
                Assert.Equal("0", ws.Cell("B2").Style.NumberFormat.Format);
                // A DoubleProcent value is stored divided by 100: 12.5 becomes 0.125, and the
                // 0.00% format displays it as 12.50%.
                Assert.Equal(0.125, ws.Cell("C2").GetDouble());
                Assert.Equal("0.00%", ws.Cell("C2").Style.NumberFormat.Format);
                Assert.Equal(new DateTime(2024, 3, 7), ws.Cell("D2").GetDateTime());
                Assert.Equal("dd.mm.yyyy", ws.Cell("D2").Style.NumberFormat.Format);
                Assert.Equal("0.00", ws.Cell("E2").Style.NumberFormat.Format);
                Assert.Equal("0.0000", ws.Cell("F2").Style.NumberFormat.Format);
                // The filter spans the header and every data row: six columns and two rows give
                // A1:F2.
                Assert.Equal("A1:F2", ws.AutoFilter.Range.RangeAddress.ToString());
                Assert.False(wb0.Worksheet(1).AutoFilter.IsEnabled);
                // With the filter on, each column is 3 wider than in the baseline export; the
                // comparison rounds both widths to three decimal places.
                for (int c = 1; c <= 6; c++)
                    Assert.Equal(wb0.Worksheet(1).Column(c).Width + 3, ws.Column(c).Width, 3);
            }
        }

        [Fact]
        public void UntypedExportWritesValuesAsTheyAre()
        {
            // A plain object array carries no field type, so strings, doubles, booleans and dates
            // keep their own cell types.
            string plik = Sledz(excel.Eksportuj(new object[,] { { "a", 1.5 }, { true, new DateTime(2020, 1, 2) } }));
            using (var wb = new XLWorkbook(plik))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal("a", ws.Cell("A1").GetString());
                Assert.Equal(1.5, ws.Cell("B1").GetDouble());
                Assert.True(ws.Cell("A2").GetBoolean());
                Assert.Equal(new DateTime(2020, 1, 2), ws.Cell("B2").GetDateTime());
            }
        }

        [Fact]
        public void TypedRangeGoesToTheCornerAndFormulasAreRecalculated()
        {
            string plik = Sledz(excel.Eksportuj(new object[,] { { "x" } }));
            using (var wb = new XLWorkbook(plik))
            {
                // A formula that depends on a cell the range export will write, plus a custom
                // width, are set beforehand to show that the existing file is updated rather than
                // replaced.
                wb.Worksheet(1).Cell("A1").FormulaA1 = "C4*2";
                wb.Worksheet(1).Column("D").Width = 30;
                wb.Save();
            }
            // The 2x2 range starts at B3, so its bottom-right value 21 lands in C4 with the
            // integer format.
            excel.EksportujZakresDoIstniejacegoPliku(plik, "B3", new Komorka[,] { { K("k", Typ.String), K(1, Typ.Integer) }, { K("m", Typ.String), K(21, Typ.Integer) } });
            // XFD1 is the last column of a sheet and is still accepted as a single-cell address.
            excel.EksportujKomorkeDoIstniejacegoPliku(plik, "XFD1", K("ostatnia", Typ.String));
            using (var wb = new XLWorkbook(plik))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal("k", ws.Cell("B3").GetString());
                Assert.Equal(21.0, ws.Cell("C4").GetDouble());
                Assert.Equal("0", ws.Cell("C4").Style.NumberFormat.Format);
                // The formula is recalculated after the export: C4 now holds 21, so C4*2 caches
                // 42.
                Assert.Equal(42.0, ws.Cell("A1").CachedValue.GetNumber());
                Assert.Equal(30, ws.Column("D").Width);
                Assert.Equal("ostatnia", ws.Cell("XFD1").GetString());
            }
        }

        [Fact]
        public void UntypedRangeAndSingleCellsGoToTheirAddresses()
        {
            string plik = Sledz(excel.Eksportuj(new object[,] { { "x" } }));
            // Row 0 of the untyped range fills C2:D2 and row 1 fills C3:D3, which puts 2 in D2 and
            // 3 in C3.
            excel.EksportujZakresDoIstniejacegoPliku(plik, "C2", new object[,] { { 1, 2 }, { 3, 4 } });
            // A lower-case address is accepted and refers to A5.
            excel.EksportujKomorkeDoIstniejacegoPliku(plik, "a5", "tekst");
            excel.EksportujKomorkeDoIstniejacegoPliku(plik, "B6", K(50.0, Typ.DoubleProcent));
            using (var wb = new XLWorkbook(plik))
            {
                var ws = wb.Worksheet(1);
                // Content outside the written cells is kept.
                Assert.Equal("x", ws.Cell("A1").GetString());
                Assert.Equal(2.0, ws.Cell("D2").GetDouble());
                Assert.Equal(3.0, ws.Cell("C3").GetDouble());
                Assert.Equal("tekst", ws.Cell("A5").GetString());
                Assert.Equal(0.5, ws.Cell("B6").GetDouble());
                Assert.Equal("0.00%", ws.Cell("B6").Style.NumberFormat.Format);
            }
        }

        [Fact]
        public void ImportReadsSheetsAndRangesIntoTypedColumns()
        {
            string plik = Sledz(excel.Eksportuj(Tabela(), "Dane"));
            using (var wb = new XLWorkbook(plik))
            {
                var ws = wb.AddWorksheet("Drugi");
                ws.Cell("C5").Value = 1;
                ws.Cell("D5").Value = 2;
                ws.Cell("C6").Value = 3;
                ws.Cell("D6").Value = 4;
                wb.Save();
            }

            // Without a sheet name the first sheet is read, and the header counts as a data row,
            // so two rows come back; a column that mixes text and numbers is typed as string, so
            // 12 is read as "12".
            DataTable cala = excel.Importuj(plik);
            Assert.Equal(2, cala.Rows.Count);
            Assert.Equal(6, cala.Columns.Count);
            Assert.Equal(typeof(string), cala.Columns[1].DataType);
            Assert.Equal("12", cala.Rows[1][1]);

            // Restricting the read to B2:D2 drops the header, so each column takes the type of its
            // cells: double for the count and DateTime for the date in the third column.
            DataTable zakres = excel.Importuj(plik, "Dane", "B2:D2");
            Assert.Equal(typeof(double), zakres.Columns[0].DataType);
            Assert.Equal(12.0, zakres.Rows[0][0]);
            Assert.Equal(new DateTime(2024, 3, 7), zakres.Rows[0][2]);

            // A named sheet is read over its used cells only: values in C5:D6 give a 2x2 table
            // whose bottom-right value is 4.
            DataTable drugi = excel.Importuj(plik, "Drugi");
            Assert.Equal(2, drugi.Rows.Count);
            Assert.Equal(2, drugi.Columns.Count);
            Assert.Equal(4.0, drugi.Rows[1][1]);

            // First column holds times of day; the second column is overwritten below with error
            // values.
            string czasy = Sledz(excel.Eksportuj(new object[,] { { new TimeSpan(12, 30, 0), "" }, { new TimeSpan(8, 0, 0), "" } }));
            using (var wb = new XLWorkbook(czasy))
            {
                wb.Worksheet(1).Cell("B1").Value = XLError.DivisionByZero;
                wb.Worksheet(1).Cell("B2").Value = XLError.DivisionByZero;
                wb.Save();
            }
            // Times come back as DateTime values whose TimeOfDay is the stored time, and an error
            // cell comes back as its error text.
            DataTable czas = excel.Importuj(czasy);
            Assert.Equal(new TimeSpan(12, 30, 0), ((DateTime)czas.Rows[0][0]).TimeOfDay);
            Assert.Equal(new TimeSpan(8, 0, 0), ((DateTime)czas.Rows[1][0]).TimeOfDay);
            Assert.Equal("#DIV/0!", czas.Rows[0][1]);
        }

        [Fact]
        public void AddressesAreParsedAsRowAndColumnIndexes()
        {
            // Indexes are zero-based: row 12 gives 11, column AB (26 + 2) gives 27, and z gives 25
            // regardless of case.
            Assert.Equal(11, ExportToExcel.ZwrocIndeksWiersza("AB12"));
            Assert.Equal(27, ExportToExcel.ZwrocIndeksKolumny("AB12"));
            Assert.Equal(25, ExportToExcel.ZwrocIndeksKolumny("z1"));
            // An address with no row digits cannot be parsed.
            Assert.Throws<FormatException>(() => ExportToExcel.ZwrocIndeksWiersza("AB"));
        }

        [Fact]
        public void RangeExportChecksSizesPathsAndData()
        {
            string plik = Sledz(excel.Eksportuj(new object[,] { { "x" } }));
            var dwie = new object[1, 2];
            // Arguments are a zero-based row, a zero-based column and the data. A sheet has
            // 1048576 rows and 16384 columns, so two columns starting at column 16383 run past the
            // last column, while starting at 16382 just fits.
            Assert.Throws<ArgumentException>(() => ExportToExcel.WalidujParametryDoEksportuZakresu(plik, 0, 16383, dwie));
            ExportToExcel.WalidujParametryDoEksportuZakresu(plik, 1048575, 16382, dwie);
            // Row 1048576 is past the last row even for one cell, and 1048577 rows cannot fit even
            // when starting from row 0.
            Assert.Throws<ArgumentException>(() => ExportToExcel.WalidujParametryDoEksportuZakresu(plik, 1048576, 0, dwie));
            Assert.Throws<ArgumentException>(() => ExportToExcel.WalidujParametryDoEksportuZakresu(plik, 0, 0, new object[1048577, 1]));
            // The extension check rejects the upper-case .XLSX form as well as .xls.
            Assert.Throws<ArgumentException>(() => ExportToExcel.WalidujParametryDoEksportuZakresu(Path.ChangeExtension(plik, ".XLSX"), 0, 0, dwie));
            Assert.Throws<ArgumentException>(() => ExportToExcel.WalidujParametryDoEksportuZakresu(Path.ChangeExtension(plik, ".xls"), 0, 0, dwie));
            // A range export into a file that does not exist fails.
            Assert.Throws<ArgumentException>(() => excel.EksportujZakresDoIstniejacegoPliku(plik + "brak.xlsx", "A1", dwie));
            // Null data and an array with zero rows are both rejected.
            Assert.Throws<ArgumentException>(() => excel.Eksportuj((object[,])null));
            Assert.Throws<ArgumentException>(() => excel.Eksportuj(new Komorka[0, 3]));
        }

        [Fact]
        public void ImportRejectsABadRangeAndAMissingFile()
        {
            string plik = Sledz(excel.Eksportuj(new object[,] { { "x" } }));
            // A range with no end cell is rejected, and the message shows the expected A1:B2 form.
            var e = Assert.Throws<ArgumentException>(() => excel.Importuj(plik, "", "A1:"));
            Assert.Contains("A1:B2", e.Message);
            // Import validation fails for a path that does not exist, here with an empty sheet
            // name.
            Assert.Throws<ArgumentException>(() => excel.WalidujParametryImportu(plik + ".xlsx", ""));
        }

        [Fact]
        public void FormatsFollowTheFieldType()
        {
            // Assert.Same shows that the mapping hands back shared XlNumberFormat instances, not
            // new objects on each call; Double4 only has to yield some format.
            Assert.Same(XlNumberFormat.Text, KomorkaBase.ZwrocFormat(Typ.String).NumberFormat);
            Assert.Same(XlNumberFormat.Number, KomorkaBase.ZwrocFormat(Typ.Integer).NumberFormat);
            Assert.Same(XlNumberFormat.Percentage2, KomorkaBase.ZwrocFormat(Typ.DoubleProcent).NumberFormat);
            Assert.Same(XlNumberFormat.ShortDate, KomorkaBase.ZwrocFormat(Typ.DateTime).NumberFormat);
            Assert.Same(XlNumberFormat.Number2, KomorkaBase.ZwrocFormat(Typ.Double2).NumberFormat);
            Assert.NotNull(KomorkaBase.ZwrocFormat(Typ.Double4).NumberFormat);
            // Omit maps to no format at all, and a value outside the handled types throws.
            Assert.Null(KomorkaBase.ZwrocFormat(Typ.Omit));
            Assert.Throws<ArgumentException>(() => KomorkaBase.ZwrocFormat((Typ)7));
            // A cell's Format property goes through the same mapping for its Typ.
            Assert.Same(XlNumberFormat.Number2, K(1.0, Typ.Double2).Format.NumberFormat);

            // A row cell deserialized from JSON with upper-case property names exposes its value
            // as a JsonElement and derives its format from the numeric type, here the percentage
            // format.
            var wiersz = JsonSerializer.Deserialize<KomorkaWiersza>("{\"TYPPOLA\":3,\"WARTOSCPOLA\":12.5}");
            Assert.Equal(12.5, wiersz.WARTOSCPOLA.GetDouble());
            Assert.Same(XlNumberFormat.Percentage2, wiersz.Format.NumberFormat);
            // The unhandled type throws only when Format is read, not when the object is built.
            Assert.Throws<ArgumentException>(() => new KomorkaWiersza { TYPPOLA = 7 }.Format);
        }
    }
}
