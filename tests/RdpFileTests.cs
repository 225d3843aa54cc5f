/*
 * Covers the file, dialog, process and virtual channel commands of RDPFile against the simulated
 * client from RdpTestBase. Each test checks what lands on the client disk through ClientDisk.Local
 * and what comes back to the server folder. The tests share the rdp instance and the client and
 * server folders from the base class. They sit in the same xUnit collection as the other client
 * tests, so none of them run concurrently. The last test uses DVCCommunication directly to check
 * channel behaviour after disposal and with an unknown name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DVCCommunicationServer;
using RDPFileLib;
using Xunit;

namespace Tests
{
    [Collection(TestFolders.Name)]
    public class RdpFileTests : RdpTestBase
    {

        [Fact]
        public void TheChannelEchoesATestAndTheHandshakeGoesOncePerInstance()
        {
            // Non-ASCII text survives the echo over the channel unchanged.
            Assert.Equal("ping ąę", rdp.TestDVC("ping ąę"));
            // The UI culture is changed below and restored in finally, so later tests keep the
            // original culture.
            var kultura = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
                var polski = new RDPFile();
                Assert.Contains("Plik nie istnieje", Assert.Throws<ApplicationException>(() => polski.DeleteFile(folder + "\\brak.txt")).Message);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                var angielski = new RDPFile();
                Assert.Contains("File not found", Assert.Throws<ApplicationException>(() => angielski.DeleteFile(folder + "\\brak.txt")).Message);
                // Once an instance has been created under en-US, both instances report in English,
                // even after switching back to pl-PL.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
                Assert.Contains("File not found", Assert.Throws<ApplicationException>(() => polski.DeleteFile(folder + "\\brak.txt")).Message);
                Assert.Contains("File not found", Assert.Throws<ApplicationException>(() => angielski.DeleteFile(folder + "\\brak.txt")).Message);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = kultura;
            }
        }

        [Fact]
        public void SaveDialogAnswersOkCancelAndError()
        {
            string nazwa = "raport.txt";
            int indeks = 2;
            // The chosen file is placed in the client Documents folder, and the filter index stays
            // at 2.
            Assert.Equal(DialogResult.OK, rdp.ShowSaveFileDialogFI(ref nazwa, "XML|*.xml|Tekst|*.txt", ref indeks));
            Assert.Equal(@"C:\Users\user\Documents\raport.txt", nazwa);
            Assert.Equal(2, indeks);

            nazwa = "";
            // An empty name cancels the dialog.
            Assert.Equal(DialogResult.Cancel, rdp.ShowSaveFileDialog(ref nazwa, "Faktury|*.fak"));
            nazwa = "raport.xml";
            // A filter with no pattern part fails with an error| message and clears the name.
            Assert.StartsWith("error|", Assert.Throws<ApplicationException>(() => rdp.ShowSaveFileDialog(ref nazwa, "XML")).Message);
            Assert.Equal("", nazwa);
        }

        [Fact]
        public void OpenDialogsTakeMatchingFilesOrCancel()
        {
            // Files are created out of name order, to show that the dialog picks the
            // alphabetically first match.
            NaKliencie("b.xml", "b");
            NaKliencie("a.xml", "a");
            NaKliencie("c.txt", "c");
            int indeks = -1;
            // The filter index starts at -1 and comes back as 1 for the matching XML filter.
            Assert.Equal(DialogResult.OK, rdp.ShowOpenFileDialogFIWithTitle(out string plik, "XML|*.xml|Wszystkie|*.*", folder, ref indeks, "Wybierz"));
            Assert.Equal(folder + "\\a.xml", plik);
            Assert.Equal(1, indeks);
            Assert.Equal(DialogResult.OK, rdp.ShowOpenFileDialog(out plik, "Tekst|*.txt", folder));
            Assert.Equal(folder + "\\c.txt", plik);
            // When no file matches, the dialog cancels and the path is emptied.
            Assert.Equal(DialogResult.Cancel, rdp.ShowOpenFileDialog(out plik, "PDF|*.pdf", folder));
            Assert.Equal("", plik);

            int przed = ClientDisk.TempFiles().Length;
            // Multi-select returns every match sorted by name and leaves no client temp file
            // behind.
            Assert.Equal(DialogResult.OK, rdp.ShowOpenFileDialogMulti(out string[] pliki, "XML|*.xml", folder));
            Assert.Equal(new[] { folder + "\\a.xml", folder + "\\b.xml" }, pliki);
            Assert.Equal(przed, ClientDisk.TempFiles().Length);
            Assert.Equal(DialogResult.Cancel, rdp.ShowOpenFileDialogMulti(out pliki, "PDF|*.pdf", folder));
            Assert.Empty(pliki);
        }

        [Fact]
        public void FolderBrowserTakesAnExistingFolderOrCancels()
        {
            string sciezka = folder;
            // An existing folder is returned unchanged; a missing one cancels and clears the path.
            Assert.Equal(DialogResult.OK, rdp.FolderBrowserDialog(ref sciezka));
            Assert.Equal(folder, sciezka);
            sciezka = folder + "\\brak";
            Assert.Equal(DialogResult.Cancel, rdp.FolderBrowserDialog(ref sciezka));
            Assert.Equal("", sciezka);
        }

        /// <summary>
        /// Sizes of zero, exactly CHANNEL_CHUNK_LENGTH - 2, and twice that plus five, so transfers
        /// are tried empty, as one full block, and with a partial last block.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(RDPFileCommon.CHANNEL_CHUNK_LENGTH - 2)]
        [InlineData(2 * (RDPFileCommon.CHANNEL_CHUNK_LENGTH - 2) + 5)]
        public void FilesMakeTheRoundTripByteForByte(int rozmiar)
        {
            // The i*31+7 pattern, cut to a byte, varies the content so that any misplaced byte
            // shows up.
            byte[] tresc = Enumerable.Range(0, rozmiar).Select(i => (byte)(i * 31 + 7)).ToArray();
            // A semicolon in the client file name must survive the transfer.
            string naKliencie = folder + "\\a;b.bin";
            rdp.SaveFileToRemoteClient(naKliencie, NaSerwerze(tresc));
            Assert.Equal(tresc, File.ReadAllBytes(ClientDisk.Local(naKliencie)));

            rdp.SaveTempFileToRemoteClient(out string tymczasowy, NaSerwerze(tresc));
            // Temp files land in the client folder returned by GetTempPath.
            Assert.StartsWith(rdp.GetTempPath() + "\\", tymczasowy);
            Assert.Equal(tresc, File.ReadAllBytes(ClientDisk.Local(tymczasowy)));

            string zKlienta = Path.Combine(serwer, "z-klienta.bin");
            // The server target starts 3000 bytes longer than the content, so the equality check
            // proves the upload replaces the file rather than overwriting its start.
            File.WriteAllBytes(zKlienta, new byte[rozmiar + 3000]);
            rdp.UploadFileFromRemoteClient(tymczasowy, zKlienta);
            Assert.Equal(tresc, File.ReadAllBytes(zKlienta));
            rdp.DeleteFile(tymczasowy);
        }

        [Fact]
        public void ClientFilesAndFolders()
        {
            // Nested folders are created in a single call.
            string podfolder = folder + "\\nowy\\glebiej";
            Assert.False(rdp.DirectoryExist(podfolder));
            rdp.CreateDirectory(podfolder);
            Assert.True(rdp.DirectoryExist(podfolder));

            string plik = NaKliencie("dane.txt", "12345");
            File.SetLastWriteTime(ClientDisk.Local(plik), new DateTime(2021, 3, 14, 22, 5, 0));
            Assert.True(rdp.FileExist(plik));
            // File properties report the client path exactly as given.
            var wlasciwosci = rdp.GetFileProperties(plik);
            Assert.Equal(plik, wlasciwosci.FilePath);
            Assert.Equal(5, rdp.FileSize(plik));
            Assert.Equal(new DateTime(2021, 3, 14, 22, 5, 0), rdp.FileModifiedTime(plik));
            Assert.False(rdp.FileIsReadOnly(plik));
            rdp.SetFileReadOnly(plik, true);
            Assert.True(rdp.FileIsReadOnly(plik));
            rdp.SetFileReadOnly(plik, false);
            Assert.False(rdp.FileIsReadOnly(plik));

            rdp.CopyFile(plik, folder + "\\kopia.txt");
            Assert.Equal("12345", File.ReadAllText(ClientDisk.Local(folder + "\\kopia.txt")));
            // The listing is sorted and returns full client paths matching the pattern.
            Assert.Equal(new[] { folder + "\\dane.txt", folder + "\\kopia.txt" }, rdp.GetFiles(folder, "*.txt"));
            Assert.Empty(rdp.GetFiles(folder, "*.pdf"));
            Assert.Equal(@"C:\Temp", rdp.GetTempPath());
            // Known variables are expanded; unknown ones stay as written.
            Assert.Equal(@"C:\Temp\x;%NIEZNANA%", rdp.ExpandEnvironmentVariables("%TEMP%\\x;%NIEZNANA%"));

            rdp.DeleteFile(plik);
            Assert.False(rdp.FileExist(plik));
        }

        [Fact]
        public void MissingFilesAndFailedCopiesAreErrors()
        {
            string brak = folder + "\\brak.txt";
            // Missing client files give ApplicationException, and a failed upload creates no
            // server file.
            Assert.Throws<ApplicationException>(() => rdp.GetFileProperties(brak));
            Assert.Throws<ApplicationException>(() => rdp.DeleteFile(brak));
            Assert.Throws<ApplicationException>(() => rdp.SetFileReadOnly(brak, true));
            Assert.Throws<ApplicationException>(() => rdp.UploadFileFromRemoteClient(brak, Path.Combine(serwer, "x")));
            Assert.False(File.Exists(Path.Combine(serwer, "x")));
            // A missing folder and a failed copy give a plain Exception; the copy's message names
            // both paths.
            Assert.Throws<Exception>(() => rdp.GetFiles(folder + "\\brak", "*.*"));
            var e = Assert.Throws<Exception>(() => rdp.CopyFile(brak, folder + "\\kopia.txt"));
            Assert.Equal("Nie powiodło się kopiowanie " + brak + " do " + folder + "\\kopia.txt", e.Message);
        }

        [Fact]
        public void ProcessesAreStartedAndKnown()
        {
            string plik = NaKliencie("faktura.pdf", "%PDF");
            // The simulated client hands out process ids in sequence, so the next start gets pid +
            // 1, and an id never handed out does not exist.
            int pid = rdp.ExecuteFile(plik);
            Assert.True(rdp.RemoteProcessExists(pid));
            int drugi = rdp.StartProcess("notepad.exe", plik);
            Assert.Equal(pid + 1, drugi);
            Assert.True(rdp.RemoteProcessExists(drugi));
            Assert.False(rdp.RemoteProcessExists(drugi + 1));
            // Starting a missing file with a named program fails.
            Assert.Throws<ApplicationException>(() => rdp.ExecuteFile(folder + "\\brak.pdf", "acrord32.exe"));
        }

        [Fact]
        public void VirtualChannelSendSavesAndOpensWhatItGets()
        {
            // Each StartProcess takes the next id, so the gap of 2 after the url send shows that
            // it started exactly one process.
            int przed = rdp.StartProcess("x", "");
            rdp.VirtualChannelSend("url", "https://example.com/a", "", "");
            Assert.Equal(przed + 2, rdp.StartProcess("x", ""));

            string plik = folder + "\\podpisany.xml";
            // The file command writes the text in windows-1250 encoding.
            rdp.VirtualChannelSend("file", "", plik, "zażółć");
            Assert.Equal(Encoding.GetEncoding("windows-1250").GetBytes("zażółć"), File.ReadAllBytes(ClientDisk.Local(plik)));

            string wynik = folder + "\\wynik.txt";
            // The placeholder text for an empty result writes no file, while any other text is
            // written.
            rdp.VirtualChannelSend("txt", "", wynik, "(wynik pusty)");
            Assert.False(File.Exists(ClientDisk.Local(wynik)));
            rdp.VirtualChannelSend("txt", "", wynik, "wynik");
            Assert.Equal("wynik", File.ReadAllText(ClientDisk.Local(wynik)));

            var tymczasowe = ClientDisk.TempFiles();
            // appb decodes the hex text into bytes and writes them to a new client temp file; app
            // writes the text to the given file.
            rdp.VirtualChannelSend("appb", "viewer.exe", "", "4F0AFF");
            var nowy = ClientDisk.TempFiles().Except(tymczasowe).Single();
            Assert.Equal(new byte[] { 0x4F, 0x0A, 0xFF }, File.ReadAllBytes(nowy));
            rdp.VirtualChannelSend("app", "viewer.exe", plik, "ab");
            Assert.Equal("ab", File.ReadAllText(ClientDisk.Local(plik)));

            // An empty target is pre-created in Documents; the first csv send fills it, and the
            // shorter second send leaves it unchanged.
            string dokument = ClientDisk.Local(@"C:\Users\user\Documents\zestawienie.csv");
            File.WriteAllText(dokument, "");
            int ostatni = rdp.StartProcess("x", "");
            rdp.VirtualChannelSend("csv", "", ".csv", "a;b");
            rdp.VirtualChannelSend("csv", "", ".csv", "a");
            Assert.Equal("a;b", File.ReadAllText(dokument));
            File.Delete(dokument);
            // Without that file, a csv send writes nothing there; across the three csv sends
            // exactly one process is started, as the next id shows.
            rdp.VirtualChannelSend("csv", "", ".csv", "a;b");
            Assert.False(File.Exists(dokument));
            Assert.Equal(ostatni + 2, rdp.StartProcess("x", ""));
        }

        [Fact]
        public void TheChannelClosesOnceAndRawDataNeedsPreparing()
        {
            // A channel opened by name echoes text, but raw data is not available before it has
            // been prepared.
            var kanal = new DVCCommunication("CALREBEX.TerminalFileSystemClient2");
            Assert.Equal("ping", kanal.VirtualChannelSendCommandS("ping", false));
            Assert.Throws<InvalidOperationException>(() => kanal.GetRawData());
            // Unknown commands answer with an error| reply instead of throwing.
            Assert.StartsWith("error|", kanal.VirtualChannelSendCommandS("nieznane|x", false));
            // After Dispose the channel refuses to be used, a second Dispose does not throw, and
            // the instance behind rdp still works.
            kanal.Dispose();
            Assert.Throws<ObjectDisposedException>(() => kanal.VirtualChannelSendCommandS("ping", false));
            kanal.Dispose();
            Assert.Equal("ping", rdp.TestDVC("ping"));
            // Opening an unknown channel name fails in the constructor with IOException.
            Assert.Throws<IOException>(() => new DVCCommunication("CALREBEX.Brak"));
        }
    }
}
