using System;
using System.IO;
using System.Linq;
using RemoteDesktop;

namespace Tests
{
    /// <summary>
    /// The folder that plays the RDP client's disk for the client plugin stand-in, set before the
    /// channel is first opened; client paths C:\X map to ROOT/C/X.
    /// </summary>
    public static class ClientDisk
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tests-client-" + Guid.NewGuid().ToString("N"));

        static ClientDisk()
        {
            Environment.SetEnvironmentVariable(TerminalFileSystemClient2.RootVariable, Root);
        }

        public static string Local(string clientPath)
        {
            return Path.Combine(new[] { Root, clientPath.Substring(0, 1) }.Concat(clientPath.Substring(3).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        /// <summary>
        /// A new empty folder on the client, given as a client path.
        /// </summary>
        public static string NewFolder()
        {
            string folder = @"C:\Testy\" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Local(folder));
            return folder;
        }

        public static string[] TempFiles()
        {
            return Directory.GetFiles(Local(@"C:\Temp"));
        }
    }

    /// <summary>
    /// What the RDPFile tests share: an RDPFile, a new folder on the client and one on the server.
    /// </summary>
    public abstract class RdpTestBase : IDisposable
    {
        protected readonly string folder = ClientDisk.NewFolder();
        protected readonly RDPFileLib.RDPFile rdp = new RDPFileLib.RDPFile();
        protected readonly string serwer = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rdp-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(serwer, true);
        }

        protected string NaKliencie(string nazwa, string tresc)
        {
            string sciezka = folder + "\\" + nazwa;
            File.WriteAllText(ClientDisk.Local(sciezka), tresc);
            return sciezka;
        }

        protected string NaSerwerze(byte[] tresc)
        {
            string plik = Path.Combine(serwer, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllBytes(plik, tresc);
            return plik;
        }
    }
}
