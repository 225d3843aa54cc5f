/*
 * Writes two-dimensional arrays into xlsx workbooks through the DevExpress Spreadsheet API and
 * reads sheet ranges back into a DataTable. Typed Komorka arrays are written cell by cell.
 * ZwrocWartoscKomorki converts each value by its TypPola and ZwrocFormatKomorki gives it a
 * matching number format. Object arrays are handed to Worksheet.Import without formatting. New
 * exports go to a randomly named file in the temp folder and the path is returned. Range exports
 * overwrite an existing file after turning an A1-style start address into zero-based indices. The
 * typed write loop reads row and column counts from two fields, so
 * OdczytajRozmiaryEksportowanychDanych must run first on every path that reaches it.
 */
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Export;
using Dalnerix.XL.Excel.Enums;
using System;
using System.Data;
using System.IO;
using Dalnerix.XL.Excel.Klasy;

namespace Dalnerix.XL.Excel
{
    /// <summary>
    /// Klasa umożliwiająca generowanie arkusza Excela i zapisywanie danych do jego komórek
    /// W Excelu proszę ustawić format Data dla komórki daty, jeśli nie chce wyświetlać się numer
    /// </summary>
    public class ExportToExcel : IExportToExcel
    {
        private const string ROZSZERZENIE_ARKUSZA_XLSX = ".xlsx";

        /// <summary>
        /// Row and column counts of the array being written, set on each call and read by
        /// WpiszDaneDoPliku, so they carry state between calls on the same instance.
        /// </summary>
        private int _liczbaKolumn;
        private int _liczbaWierszy;

        public void Eksportuj(string sciezka)
        {
        }

        /// <summary>
        /// Eksportuje dane do nowego tymczasowego pliku w formacie xlsx
        /// </summary>
        /// <param name="dane">dane do wyeksportowania</param>
        /// <returns>ścieżka do pliku z danymi, plik można sobie otwrzeć xl.ExecuteExcel(sciezkaArkusza);</returns>
        public string Eksportuj(Komorka[,] dane, string nazwaArkusza = "", bool czyDodawacFiltr = false)
        {
            // Validation runs before the dimensions are read, so a null or zero-sized array raises
            // ArgumentException instead of failing inside GetLength.
            SprawdzCzyDaneNullLubPuste(dane);
            OdczytajRozmiaryEksportowanychDanych(dane);
            string sciezka = GenerujSciezkeDoLosowegoPlikuArkusza();
            using (var wb = new Workbook())
            {
                wb.CreateNewDocument();
                Worksheet worksheet = wb.Worksheets[0];
                // BeginUpdate batches the many cell writes, and EndUpdate in finally closes the
                // batch even when a cast in ZwrocWartoscKomorki throws.
                wb.BeginUpdate();
                try
                {
                    WpiszDaneDoPliku(dane, worksheet);
                }
                finally
                {
                    wb.EndUpdate();
                }

                if (!string.IsNullOrEmpty(nazwaArkusza))
                {
                    worksheet.Name = nazwaArkusza;
                }

                // The used range is read after the data is written, so it covers the exported
                // block. Each column gains three characters on top of the AutoFit width already
                // set in WpiszDaneDoPliku.
                if(czyDodawacFiltr)
                {
                    worksheet.AutoFilter.Apply(worksheet.GetUsedRange());
                    for(int i = 0; i<worksheet.GetUsedRange().ColumnCount; i++)
                    {
                        worksheet.Columns[i].WidthInCharacters += 3;
                    }
                }

                // Saving happens inside the using block before the workbook is disposed; nothing
                // here deletes the temp file, so the caller owns it.
                wb.SaveDocument(sciezka, DocumentFormat.Xlsx);
            }
            return sciezka;
        }

        /// <summary>
        /// Eksportuje plik do xlsx
        /// </summary>
        /// <param name="dane">komórki proszę zapełnić konwertując do typu object</param>
        public string Eksportuj(object[,] dane)
        {
            SprawdzCzyDaneNullLubPuste(dane);
            string sciezka = GenerujSciezkeDoLosowegoPlikuArkusza();
            // No dimensions are stored on this path because Import sizes the block from the array
            // itself.
            ZapiszDaneDoPlikuBezFormatowania(dane, sciezka);
            return sciezka;
        }

        public void EksportujZakresDoIstniejacegoPliku(string sciezkaDoEksportowanegoPliku, string lewyGornyRogZakresu, Komorka[,] dane)
        {
            // The address is parsed before validation, so an address with no digits fails in
            // Int32.Parse with FormatException rather than ArgumentException; for example "C5"
            // gives column 2 and row 4.
            int indeksZakresuKolumn = ZwrocIndeksKolumny(lewyGornyRogZakresu);
            int indeksZakresuWierszy = ZwrocIndeksWiersza(lewyGornyRogZakresu);
            OdczytajRozmiaryEksportowanychDanych(dane);
            WalidujParametryDoEksportuZakresu(sciezkaDoEksportowanegoPliku, indeksZakresuWierszy, indeksZakresuKolumn, dane);

            using (var wb = new Workbook())
            {
                wb.LoadDocument(sciezkaDoEksportowanegoPliku);
                Worksheet worksheet = wb.Worksheets[0];
                wb.BeginUpdate();
                try
                {
                    WpiszDaneDoPliku(dane, worksheet, indeksZakresuWierszy, indeksZakresuKolumn);
                }
                finally
                {
                    wb.EndUpdate();
                }
                // Recalculates formulas in the loaded file so that cells depending on the newly
                // written values are saved with current results.
                wb.Calculate();
                wb.SaveDocument(sciezkaDoEksportowanegoPliku, DocumentFormat.Xlsx);
            }
        }

        public void EksportujZakresDoIstniejacegoPliku(string sciezkaDoEksportowanegoPliku, string lewyGornyRogZakresu, object[,] dane)
        {
            int indeksZakresuKolumn = ZwrocIndeksKolumny(lewyGornyRogZakresu);
            int indeksZakresuWierszy = ZwrocIndeksWiersza(lewyGornyRogZakresu);
            OdczytajRozmiaryEksportowanychDanych(dane);
            WalidujParametryDoEksportuZakresu(sciezkaDoEksportowanegoPliku, indeksZakresuWierszy, indeksZakresuKolumn, dane);

            // The column offset is passed before the row offset, matching this helper's parameter
            // order, which is the reverse of WpiszDaneDoPliku.
            ZapiszDaneDoIstniejacegoPlikuBezFormatowania(sciezkaDoEksportowanegoPliku, dane, indeksZakresuKolumn, indeksZakresuWierszy);
        }

        /// <summary>
        /// Eksportuje dane do komórki podanej jako string A1 lub B7 i tak dalej
        /// </summary>
        /// <param name="sciezkaDoEksportowanegoPliku">ścieżka gdzie ma zostać zapisany plik</param>
        /// <param name="adres">adres komórki na arkuszu do danych</param>
        /// <param name="dane">dane do zapisania</param>
        public void EksportujKomorkeDoIstniejacegoPliku(string sciezkaDoEksportowanegoPliku, string adres, Komorka dane)
        {
            // Wraps the single cell in a 1x1 array so the range overload does the address parsing,
            // validation and writing.
            Komorka[,] tablica = new Komorka[1, 1] { { dane } };
            EksportujZakresDoIstniejacegoPliku(sciezkaDoEksportowanegoPliku, adres, tablica);
        }

        public void EksportujKomorkeDoIstniejacegoPliku(string sciezkaDoEksportowanegoPliku, string adres, object dane)
        {
            object[,] tablica = new object[1, 1] { { dane } };
            EksportujZakresDoIstniejacegoPliku(sciezkaDoEksportowanegoPliku, adres, tablica);
        }

        /// <summary>
        /// Mapuje komorki w xlsx to DataTable
        /// </summary>
        /// <param name="sciezkaImportowanegoPliku">Ścieżka do arkusza xlsx</param>
        /// <param name="nazwaZeszytu">nazwa zeszytu, z którego odczytać dane i wkleić je do DataTable, jeśli nie zostanie podana załaduje pierwszy arkusz</param>
        /// <param name="zakresDanych">zasięg z którego odczytać dane, musi zostać podany w formacie: "A1:B2" jeśli nie zostanie podany odczyta dane z dostępnego zakresu</param>
        public DataTable Importuj(string sciezkaImportowanegoPliku, string nazwaZeszytu = "", string zakresDanych = "")
        {
            WalidujParametryImportu(sciezkaImportowanegoPliku, zakresDanych);
            return ZwrocDane(sciezkaImportowanegoPliku, nazwaZeszytu, zakresDanych);
        }

        /// <summary>
        /// Writes the stored row-by-column block shifted by zero-based offsets; with start address
        /// B3 the offsets are 2 rows and 1 column, so dane[0,0] lands in B3.
        /// </summary>
        private void WpiszDaneDoPliku(Komorka[,] dane, Worksheet worksheet, int przesuniecieWier = 0, int przesuniecieKol = 0)
        {
            for (int wiersz = 0; wiersz < _liczbaWierszy; wiersz++)
            {
                for (int kolumna = 0; kolumna < _liczbaKolumn; kolumna++)
                {
                    worksheet.Cells[wiersz + przesuniecieWier, kolumna + przesuniecieKol].Value = ZwrocWartoscKomorki(dane[wiersz, kolumna]);
                    worksheet.Cells[wiersz + przesuniecieWier, kolumna + przesuniecieKol].NumberFormat = ZwrocFormatKomorki(dane[wiersz,kolumna]);
                }
            }
            // AutoFit covers only the written columns: column offset 1 with 3 columns fits columns
            // 1 through 3.
            worksheet.Columns.AutoFit(przesuniecieKol, przesuniecieKol + _liczbaKolumn - 1);
        }

        /// <summary>
        /// The casts unbox Wartosc, so the stored object must be exactly the matching type: a boxed
        /// long under Integer or a float under Double2 throws InvalidCastException. Omit and
        /// unknown types yield null.
        /// </summary>
        private static CellValue ZwrocWartoscKomorki(Komorka komorka)
        {
            switch (komorka.Typ)
            {
                case TypPolaEnum.TypPola.String: return (CellValue)komorka.Wartosc.ToString();
                case TypPolaEnum.TypPola.Integer: return (CellValue)(int)komorka.Wartosc;
                case TypPolaEnum.TypPola.DateTime: return (CellValue)(DateTime)komorka.Wartosc;
                // Percent values are divided by 100 so the 0.00% format shows them as given: 12.5
                // is stored as 0.125 and displays as 12.50%.
                case TypPolaEnum.TypPola.DoubleProcent: return (CellValue)((double)komorka.Wartosc / 100);
                case TypPolaEnum.TypPola.Double2: 
                case TypPolaEnum.TypPola.Double4: return (CellValue)(double)komorka.Wartosc;
                default: return null;
            }
        }

        /// <summary>
        /// Format codes line up with the conversions in ZwrocWartoscKomorki; String gets an empty
        /// code, while Omit and unknown types get null.
        /// </summary>
        private static string ZwrocFormatKomorki(Komorka komorka)
        {
            switch (komorka.Typ)
            {
                case TypPolaEnum.TypPola.String: return String.Empty;
                case TypPolaEnum.TypPola.Integer: return "0";
                case TypPolaEnum.TypPola.DateTime: return "dd.mm.yyyy";
                case TypPolaEnum.TypPola.DoubleProcent: return "0.00%";
                case TypPolaEnum.TypPola.Double2: return "0.00";
                case TypPolaEnum.TypPola.Double4: return "0.0000";
                default: return null;
            }
        }

        private static void ZapiszDaneDoPlikuBezFormatowania(object[,] dane, string sciezka)
        {
            using (var wb = new Workbook())
            {
                wb.CreateNewDocument();
                wb.Worksheets[0].Import(dane, 0, 0);
                wb.SaveDocument(sciezka, DocumentFormat.Xlsx);
            }
        }

        /// <summary>
        /// The limits are the xlsx sheet maximum of 1048576 rows and 16384 columns. With zero-based
        /// start indices, start column 16380 plus 4 columns reaches 16384 and passes, while 5
        /// columns fails. The path is checked last, so a size error is reported before a missing
        /// file.
        /// </summary>
        public static void WalidujParametryDoEksportuZakresu<T>(string sciezka, int indeksWiersza, int indeksKolumny, T[,] dane)
        {
            SprawdzCzyDaneNullLubPuste(dane);
            var ileWierszy = dane.GetLength(0);
            var ileKolumn = dane.GetLength(1);
            if (ileWierszy > 1048576 || ileKolumn > 16384) throw new ArgumentException("Kolekcja \"dane\" zawiera zbyt wiele elementów, by zmieścić je w eksportowanym arkuszu.");
            if (indeksKolumny > 16384 || indeksKolumny + ileKolumn > 16384) throw new ArgumentException("Eksportowane dane nie zmieszczą się w arkuszu, jeśli zostaną wstawione w tej kolumnie.");
            if (indeksWiersza > 1048576 || indeksWiersza + ileWierszy > 1048576) throw new ArgumentException("Eksportowane dane nie zmieszczą się w arkuszu, jeśli zostaną wstawione w tym wierszu.");
            SprawdzCzyPrawidlowaSciezkaDoArkusza(sciezka);
        }

        /// <summary>
        /// Collects every digit in the address and turns the one-based row number into a zero-based
        /// index: "AB12" gives 11.
        /// </summary>
        public static int ZwrocIndeksWiersza(string lewyGornyRogZakresu)
        {
            string indeksWiersza = string.Empty;
            foreach (var znak in lewyGornyRogZakresu)
            {
                if (Char.IsDigit(znak)) indeksWiersza += znak;
            }
            return Int32.Parse(indeksWiersza) - 1;
        }

        public static int ZwrocIndeksKolumny(string lewyGornyRogZakresu)
        {
            return ZwrocIndeksKolumnyNaPodstawieSymbolu(ZwrocSymbolKolumny(lewyGornyRogZakresu));
        }

        /// <summary>
        /// Reads the letters as a base-26 number where A is 1 and Z is 26, then subtracts one: "AB"
        /// is 1*26+2 = 28, giving index 27, and "A" gives 0.
        /// </summary>
        private static int ZwrocIndeksKolumnyNaPodstawieSymbolu(string symbolKolumny)
        {
            int indeksKolumny = 0;
            for (int i = 0; i < symbolKolumny.Length; i++)
            {
                indeksKolumny *= 26;
                indeksKolumny += (symbolKolumny[i] - 'A' + 1);
            }
            return indeksKolumny - 1;
        }

        /// <summary>
        /// Uppercases first so lower-case addresses work, and stops at the first non-letter, so
        /// "ab12" yields "AB".
        /// </summary>
        private static string ZwrocSymbolKolumny(string lewyGornyRogZakresu)
        {
            string symbolKolumny = String.Empty;
            foreach (var znak in lewyGornyRogZakresu.ToUpper())
            {
                if (!Char.IsLetter(znak)) break;
                symbolKolumny += znak;
            }
            return symbolKolumny;
        }

        private static void ZapiszDaneDoIstniejacegoPlikuBezFormatowania(string sciezka, object[,] dane,
            int przesuniecieKol, int przesuniecieWier)
        {
            using (var wb = new Workbook())
            {
                wb.LoadDocument(sciezka);
                wb.Worksheets[0].Import(dane, przesuniecieWier, przesuniecieKol);
                wb.SaveDocument(sciezka, DocumentFormat.Xlsx);
            }
        }

        /// <summary>
        /// Checks the range string by indexing a blank workbook's first sheet with it, and turns
        /// any exception from that into an ArgumentException. An empty range skips this check
        /// because ZwrocDane then uses the sheet's used range.
        /// </summary>
        public void WalidujParametryImportu(string sciezka, string zakres)
        {
            if (!String.IsNullOrEmpty(zakres))
            {
                try
                {
                    using (var wb = new Workbook())
                    {
                        var cr = wb.Worksheets[0][zakres];
                    }
                }
                catch
                {
                    throw new ArgumentException("Wskazany zakres importu nie jest prawidłowym zakresem w formacie A1:B2");
                }
            }
            SprawdzCzyPrawidlowaSciezkaDoArkusza(sciezka);
        }

        /// <summary>
        /// Attached to the exporter in ZwrocDane: a cell that cannot be converted to its column
        /// type is set to null and the export continues instead of stopping.
        /// </summary>
        private void Exporter_CellValueConversionError(object sender, CellValueConversionErrorEventArgs e)
        {
            e.DataTableValue = null;
            e.Action = DataTableExporterAction.Continue;
        }

        /// <summary>
        /// Funkcja zmienia typ danych w DataTable na string jeśli ilość typów danych w kolumnach arkusza jest różna
        /// </summary>
        private static void ZmienTypDanychWDataTableJesliJestNieprawidlowy(CellRange range, DataTable dt)
        {
            // Compares each cell's value type with the first row's type in the same column. One
            // mismatch switches the column to string, so a column holding 1, 2, "x" is imported as
            // text. A one-row range is left unchanged.
            for (int colIndex = 0; colIndex < range.ColumnCount; colIndex++)
            {
                var typFirstCell = range[0, colIndex].Value.Type;
                for (int rowIndex = 1; rowIndex < range.RowCount; rowIndex++)
                {
                    if (typFirstCell != range[rowIndex, colIndex].Value.Type)
                    {
                        dt.Columns[colIndex].DataType = typeof(string);
                        break;
                    }
                }
            }
        }

        private DataTable ZwrocDane(string sciezka, string nazwaZeszytu, string zakresDanych)
        {
            using (var wb = new Workbook())
            {
                wb.LoadDocument(sciezka);
                // Without a sheet name the first worksheet is used; without a range the used range
                // is read.
                var worksheet = String.IsNullOrEmpty(nazwaZeszytu) ? wb.Worksheets[0] : wb.Worksheets[nazwaZeszytu];
                var range = !String.IsNullOrEmpty(zakresDanych) ? worksheet[zakresDanych] : worksheet.GetUsedRange();
                // Passing false treats the range as having no header row, so its first row is
                // exported as data.
                var dt = worksheet.CreateDataTable(range, false);
                // Column types are adjusted before Export runs, so mixed columns are filled as
                // text.
                ZmienTypDanychWDataTableJesliJestNieprawidlowy(range, dt);
                var exporter = worksheet.CreateDataTableExporter(range, dt, false);
                exporter.CellValueConversionError += Exporter_CellValueConversionError;
                exporter.Export();
                // The DataTable is a separate System.Data object, so it stays usable after the
                // workbook is disposed.
                return dt;
            }
        }

        private static void SprawdzCzyDaneNullLubPuste<T>(T[,] dane)
        {
            if (dane == null) throw new ArgumentException("Parametr \"dane\" jest nullem.");
            if (dane.GetLength(0) == 0 || dane.GetLength(1) == 0) throw new ArgumentException("Parametr \"dane\" nie zawiera elementów.");
        }

        private static void SprawdzCzyPrawidlowaSciezkaDoArkusza(string sciezka)
        {
            // EndsWith is case-sensitive, so a ".XLSX" name is rejected; the extension is checked
            // before the file's existence.
            if (!sciezka.EndsWith(ROZSZERZENIE_ARKUSZA_XLSX)) throw new ArgumentException("Wskazany plik nie jest plikiem arkusza o rozszerzeniu *.xlsx");
            if (!File.Exists(sciezka)) throw new ArgumentException("Wskazany plik nie istnieje");
        }

        private static string GenerujSciezkeDoLosowegoPlikuArkusza()
        {
            // A new GUID per call gives every export its own file in the temp folder.
            return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}{ROZSZERZENIE_ARKUSZA_XLSX}");
        }

        private void OdczytajRozmiaryEksportowanychDanych<T>(T[,] dane)
        {
            _liczbaWierszy = dane.GetLength(0);
            _liczbaKolumn = dane.GetLength(1);
        }
    }
}
