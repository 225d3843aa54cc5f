/*
 * Declares the contract that ExportToExcel implements. It covers writing Komorka or raw object
 * arrays to a new temp xlsx or into an existing file at a cell address, and reading a sheet range
 * back as a DataTable.
 */
using Dalnerix.XL.Excel.Klasy;
using System.Data;

namespace Dalnerix.XL.Excel
{
    public interface IExportToExcel
    {
        void Eksportuj(string sciezka);
        string Eksportuj(Komorka[,] dane, string nazwaArkusza = "", bool czyDodawacFiltr = false);
        string Eksportuj(object[,] dane);
        void EksportujZakresDoIstniejacegoPliku(string sciezka, string adresStartowejKomorki, Komorka[,] dane);
        void EksportujZakresDoIstniejacegoPliku(string sciezka, string adresStartowejKomorki, object[,] dane);
        void EksportujKomorkeDoIstniejacegoPliku(string sciezka, string adres, Komorka dane);
        void EksportujKomorkeDoIstniejacegoPliku(string sciezka, string adres, object dane);
        DataTable Importuj(string sciezka, string nazwaZeszytu = "", string zakresDanych = "");
    }
}
