/*
 * Runs a round trip against the client. A 5000-byte file written on the server is copied to the
 * client's temp folder, checked and described there, copied back to a second server file and
 * compared byte for byte. The exit code is 0 on a match and 1 otherwise, and all three files are
 * deleted at the end.
 */
using System;
using System.IO;
using System.Linq;
using RDPFileLib;

namespace RDPFileLib.Example
{
    /// <summary>
    /// Does a COM caller's part: creates RDPFile (ProgId CALREBEX.TerminalFileSystemServer), saves a
    /// server file in the client's temp folder, reads its properties, fetches it back and compares.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            IRDPFile rdp = new RDPFile();
            Console.WriteLine("Test kanału: " + rdp.TestDVC("ping"));

            string temp = rdp.GetTempPath();
            Console.WriteLine("Folder tymczasowy klienta: " + temp);

            string naSerwerze = Path.GetTempFileName();
            // The cast keeps the low byte of i*7, so for i = 37 it stores 259 - 256 = 3; the
            // pattern repeats every 256 bytes.
            File.WriteAllBytes(naSerwerze, Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
            string naKliencie = temp + "\\przyklad.bin";
            rdp.SaveFileToRemoteClient(naKliencie, naSerwerze);
            Console.WriteLine("Zapisano " + naKliencie + ", istnieje: " + rdp.FileExist(naKliencie));
            Console.WriteLine("Właściwości: " + rdp.GetFileProperties(naKliencie));

            string zKlienta = Path.GetTempFileName();
            rdp.UploadFileFromRemoteClient(naKliencie, zKlienta);
            bool zgodny = File.ReadAllBytes(zKlienta).SequenceEqual(File.ReadAllBytes(naSerwerze));
            Console.WriteLine("Pobrano z powrotem " + new FileInfo(zKlienta).Length + " B, zgodny: " + zgodny);

            rdp.DeleteFile(naKliencie);
            File.Delete(naSerwerze);
            File.Delete(zKlienta);
            return zgodny ? 0 : 1;
        }
    }
}
