using System;
using System.IO;
using ESprawozdania.Integration;

namespace ESprawozdania.Wspolne.Klasy
{
    /// <summary>
    /// Writes to a daily file named dd.MM.yyyy.log under
    /// ApplicationData\NazwaFirmy\NazwaAplikacji\Logi. The path is evaluated on every write, so
    /// entries after midnight go to the next day's file.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Nazwa firmy
        /// </summary>
        private static string NazwaFirmy => LoggerParameters.NazwaFirmy;

        /// <summary>
        /// Nazwa aplikacji
        /// </summary>
        private static string NazwaAplikacji => LoggerParameters.NazwaAplikacji;


        /// <summary>
        /// Jak dlugo zachować logi
        /// </summary>
        private static int IleDniZachowacLogi => LoggerParameters.IleDniZachowacLogi;


        /// <summary>
        /// Ścieżka do folderu z logami.
        /// </summary>
        private static string sciezkaDoFolderu =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                NazwaFirmy, NazwaAplikacji, "Logi");

        /// <summary>
        /// Ścieżka do pliku z logami.
        /// </summary>
        private static string sciezkaDoPliku
            => Path.Combine(Logger.sciezkaDoFolderu, $"{DateTime.Now.ToString("dd.MM.yyyy")}.log");

        /// <summary>
        /// Loguje zdarzenie, które się zdarzyło.
        /// </summary>
        /// <param name="tekst">Tekst do zalogowania</param>
        public static void Loguj(string tekst)
        {
            try
            {
                // The time is appended after the text. This call does not check
                // IleDniZachowacLogi, so plain text is logged even when exception logging is off.
                File.AppendAllText(sciezkaDoPliku, tekst + " " + DateTime.Now.ToString("HH:mm:ss") + Environment.NewLine);
            }
            catch (DirectoryNotFoundException)
            {
                // A missing folder only shows up as an exception on the first write. After
                // creating the folder, the text is written again.
                Directory.CreateDirectory(sciezkaDoFolderu);
                Loguj(tekst);
            }
        }

        /// <summary>
        /// Loguje wyjątek do pliku.
        /// </summary>
        /// <param name="e">Wyjątek do zalogowania.</param>
        public static void Loguj(Exception e)
        {
            try
            {
                // With IleDniZachowacLogi of zero or less, exceptions are never written.
                if (IleDniZachowacLogi > 0)
                {
                    LogowanieBledu(e);
                }
            }
            catch (DirectoryNotFoundException)
            {
                Directory.CreateDirectory(sciezkaDoFolderu);
                // One retry only. LogujOstatniaProba does not call back here, so a folder that
                // keeps disappearing cannot cause endless recursion.
                LogujOstatniaProba(e);
            }
        }

        /// <summary>
        /// Prubeuje zalogowac.
        /// </summary>
        private static void LogujOstatniaProba(Exception e)
        {
            try
            {
                if (IleDniZachowacLogi > 0)
                {
                    LogowanieBledu(e);
                }
            }catch (DirectoryNotFoundException)
            {
                Directory.CreateDirectory(sciezkaDoFolderu);
            }
        }

        /// <summary>
        /// Przechodzi w głąb InnerException i loguje.
        /// </summary>
        private static void LogowanieBledu(Exception e, string tekstNaPoczatku = "")
        {
            // Each inner exception level adds another "# " prefix. For example, the second nested
            // level starts with "# # ".
            File.AppendAllText(sciezkaDoPliku, tekstNaPoczatku + DateTime.Now.ToString("HH:mm:ss") + "\t" + e.Message + "\t" + e.StackTrace + Environment.NewLine);
            if (e.InnerException != null)
            {
                LogowanieBledu(e.InnerException, tekstNaPoczatku + "# ");
            }
        }

        /// <summary>
        /// Usuwa stare pliki z logami.
        /// </summary>
        public static void UsunStarePliki()
        {

            //Jeśli nie istnieje folder z logami, to nie robimy nic.
            if (!Directory.Exists(Logger.sciezkaDoFolderu))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(Logger.sciezkaDoFolderu))
            {
                FileInfo fi = new FileInfo(file);

                // Age is measured by last access time, not creation time. With IleDniZachowacLogi
                // = 30, every file in the folder, not only .log files, that has gone unaccessed
                // for more than 30 days is deleted. A failed Delete throws to the caller.
                if (fi.LastAccessTime < DateTime.Now.AddDays(-IleDniZachowacLogi))
                {
                    fi.Delete();
                }
            }
        }
    }
}
