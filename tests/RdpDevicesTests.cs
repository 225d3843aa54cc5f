/*
 * Drives the signing, certificate, scanner, bank, JPK upload and VAT registry commands of RDPFile
 * against the simulated client from RdpTestBase. The client's certificates are the .cer files in a
 * certs folder on the simulated client disk. The constructor refills that folder with a keyless
 * certificate and a signer certificate, and tests delete it to simulate having no certificates.
 * Input files are staged with NaSerwerze, whose paths are read directly, or with NaKliencie, whose
 * paths are read through ClientDisk.Local. Several tests count client temp files to show that a
 * command removes its copies.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using RDPFileLib;
using Xunit;

namespace Tests
{
    [Collection(TestFolders.Name)]
    public class RdpDevicesTests : RdpTestBase
    {
        /// <summary>
        /// Certificate folder on the simulated client disk; its .cer files are what the certificate
        /// commands list.
        /// </summary>
        private readonly string certs = Path.Combine(ClientDisk.Root, "certs");
        /// <summary>
        /// Signer certificate, loaded with its private key from the PFX; the keyless certificate
        /// below comes from a plain .cer file.
        /// </summary>
        private readonly X509Certificate2 jan = new X509Certificate2(Path.Combine(UserCertificates.Data, "signer.pfx"), UserCertificates.Password);
        private readonly X509Certificate2 techniczny = new X509Certificate2(Path.Combine(UserCertificates.Data, "nokey.cer"));

        public RdpDevicesTests()
        {
            // The folder is recreated for each test because some tests delete it; the file names
            // become the display names that the commands return.
            if (Directory.Exists(certs)) Directory.Delete(certs, true);
            Directory.CreateDirectory(certs);
            File.WriteAllBytes(Path.Combine(certs, "Bez Klucza.cer"), techniczny.RawData);
            File.WriteAllBytes(Path.Combine(certs, "Jan Kowalski.cer"), jan.RawData);
        }

        /// <summary>
        /// Text overload that stages the UTF-8 bytes through the byte-array helper.
        /// </summary>
        private string NaSerwerze(string tresc)
        {
            return NaSerwerze(Encoding.UTF8.GetBytes(tresc));
        }

        [Fact]
        public void FilesAreSignedOnTheClientAndTheSignaturesFound()
        {
            string xml = NaSerwerze("<a/>");
            // The server file is signed in place and still starts with its original content, so
            // the signature is added after it.
            rdp.SBBXAdESSignature(xml, jan.Thumbprint);
            string kopia = NaKliencie("kopia.xml", File.ReadAllText(xml));
            Assert.StartsWith("<a/>", File.ReadAllText(xml));
            Assert.True(rdp.HasSignature(kopia));
            Assert.False(rdp.HasSignature(NaKliencie("niepodpisany.xml", "<a/>")));
            // Appending a single space to the client copy makes the signature fail verification.
            File.AppendAllText(ClientDisk.Local(kopia), " ");
            Assert.False(rdp.HasSignature(kopia));

            string pdf = NaSerwerze("%PDF-1.4");
            rdp.SBBPAdESSignature(pdf, "1", jan.Thumbprint);
            int id = 0;
            // With no thumbprint, SignPdf falls back to the keyless certificate and reports its
            // name; the ref id goes from 0 to 1.
            rdp.SignPdf(pdf, ref id, out string nazwa);
            Assert.Equal(1, id);
            Assert.Equal("Bez Klucza", nazwa);
            string odcisk = jan.Thumbprint;
            // Passing a thumbprint and a PIN selects that certificate instead.
            rdp.SignPdfThumbprintPassword(pdf, "pin", ref odcisk, out nazwa);
            Assert.Equal("Jan Kowalski", nazwa);
            Assert.True(rdp.HasSignature(NaKliencie("pdf.pdf", File.ReadAllText(pdf))));

            string wejscie = NaKliencie("jpk.xml", "<JPK/>");
            // One call with the flag set and one with an explicit thumbprint both produce files
            // that verify; the first output also loads as well-formed XML.
            rdp.SignXadesXmlFile(wejscie, folder + "\\jpk.podpisany.xml", true);
            rdp.SignXadesXmlFile(wejscie, folder + "\\jpk.jan.xml", false, jan.Thumbprint);
            Assert.True(rdp.HasSignature(folder + "\\jpk.podpisany.xml") && rdp.HasSignature(folder + "\\jpk.jan.xml"));
            XDocument.Load(ClientDisk.Local(folder + "\\jpk.podpisany.xml"));
            string ksef = "", typ = "";
            // For KSeF, the ref parameters return the thumbprint used and the identifier type.
            rdp.SignXadesXmlKSeF(wejscie, folder + "\\ksef.xml", ref ksef, ref typ);
            Assert.Equal(techniczny.Thumbprint, ksef);
            Assert.Equal("certificateFingerprint", typ);

            odcisk = jan.Thumbprint;
            // The detached signature is written next to the input, with .sig appended to its name.
            rdp.SignDetachedFile(wejscie, ref odcisk, out string podpis);
            Assert.Equal(wejscie + ".sig", podpis);
            Assert.True(rdp.FileExist(podpis));

            // The container comes back as Base64 zip bytes whose entries are, in order, mimetype,
            // the signed file, and the signature under META-INF.
            byte[] kontener = Convert.FromBase64String(rdp.CreateAsicsContainer(wejscie, jan.Thumbprint, out odcisk));
            Assert.Equal(jan.Thumbprint, odcisk);
            using (var zip = new ZipArchive(new MemoryStream(kontener)))
                Assert.Equal(new[] { "mimetype", "jpk.xml", "META-INF/signature.sig" }, zip.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void BytesAreSignedThroughAClientCopyThatIsRemoved()
        {
            // Client temp file count before signing; the count must be the same after both the
            // successful and the failing calls below.
            int przed = ClientDisk.TempFiles().Length;
            // The result starts with the three input bytes and carries the signature after them.
            byte[] podpisane = rdp.Sign(new byte[] { 1, 2, 3 }, jan.Thumbprint, out string odcisk);
            Assert.Equal(jan.Thumbprint, odcisk);
            Assert.Equal(new byte[] { 1, 2, 3 }, podpisane.Take(3));
            Assert.True(podpisane.Length > 3);
            // An empty thumbprint uses the keyless certificate; the string result is the text,
            // CRLF, then a comment marker carrying that thumbprint.
            Assert.StartsWith("tekst\r\n<!--PODPIS:" + techniczny.Thumbprint, rdp.SignString("tekst", "", out odcisk));
            Assert.NotEqual(podpisane, rdp.SignPkcs7(new byte[] { 1, 2, 3 }, techniczny.Thumbprint));
            // Omitting the thumbprint gives a result of the same length as signing with the signer
            // certificate.
            Assert.Equal(podpisane.Length, rdp.Sign(new byte[] { 1, 2, 3 }).Length);

            // An unknown thumbprint fails with ApplicationException and still leaves no client
            // temp file.
            Assert.Throws<ApplicationException>(() => rdp.Sign(new byte[] { 1 }, "00AA", out odcisk));
            Assert.Equal(przed, ClientDisk.TempFiles().Length);

            // With the certificate folder gone, signing without a thumbprint reports that no
            // certificate was chosen.
            Directory.Delete(certs, true);
            Assert.Equal("Nie wybrano certyfikatu do podpisu", Assert.Throws<ApplicationException>(() => rdp.Sign(new byte[] { 1 })).Message);
        }

        [Fact]
        public void CertificatesAreListedChosenAndShown()
        {
            // Selection without criteria returns the keyless certificate.
            Assert.True(rdp.SelectCertificate(out string odcisk, out string nazwa));
            Assert.Equal(techniczny.Thumbprint, odcisk);
            // The filter matches part of the display name regardless of case; a name that matches
            // nothing gives an empty thumbprint.
            rdp.CertificateSelectWithParams("kowalski", out odcisk, out nazwa);
            Assert.Equal(jan.Thumbprint, odcisk);
            Assert.Equal("Jan Kowalski", nazwa);
            rdp.CertificateSelectWithParams("Nowak", out odcisk, out nazwa);
            Assert.Equal("", odcisk);
            // Viewing returns the thumbprint shown, or an empty string for an unknown thumbprint.
            rdp.CertificateView(jan.Thumbprint, out string wynik);
            Assert.Equal(jan.Thumbprint, wynik);
            rdp.CertificateView("00AA", out wynik);
            Assert.Equal("", wynik);

            var uzytkownika = rdp.GetUserCertificates();
            Assert.Equal(new[] { techniczny.Thumbprint, jan.Thumbprint }, uzytkownika.Select(c => c.Thumbprint));
            // Card mode 0 lists both certificates; mode 1 with logging on returns only the signer
            // certificate and leaves a log file in the given folder.
            Assert.Equal(2, rdp.bnkServicePKOBPGetCertificatesFromCryptographicCard(0, "", false).Length);
            var karta = rdp.bnkServicePKOBPGetCertificatesFromCryptographicCard(1, folder, true);
            Assert.Equal(jan.Thumbprint, karta.Single().Thumbprint);
            Assert.True(rdp.FileExist(folder + "\\pkobp.log"));
            // Viewing an unknown thumbprint on the card does not throw.
            rdp.bnkServicePKOBPViewCertificateOnCryptographicCard("00AA", 0, "");

            // Once the folder is removed, selection returns false and every listing is empty.
            Directory.Delete(certs, true);
            Assert.False(rdp.SelectCertificate(out odcisk, out nazwa));
            Assert.Empty(rdp.GetUserCertificates());
            Assert.Empty(rdp.bnkServicePKOBPGetCertificatesFromCryptographicCard(0, "", false));
        }

        [Fact]
        public void TheScannerSavesAScanOrCancels()
        {
            string plik = "/srv/skany/umowa.tmp";
            // The server-style path is replaced by a client temp path that keeps the name and
            // takes the requested format, in lower case, as the extension.
            Assert.True(rdp.Scan(ref plik, true, "PDF"));
            Assert.Equal(@"C:\Temp\umowa.pdf", plik);
            Assert.Equal("Skan: 1 strona, format PDF", File.ReadAllText(ClientDisk.Local(plik)));
            plik = "";
            // With false and an empty path, the call returns false.
            Assert.False(rdp.Scan(ref plik, false, "jpg"));
        }

        [Fact]
        public void TheBankAnswersRequestsAndRemembersLogins()
        {
            string zadanie = NaKliencie("przelew.xml", "<przelew kwota=\"10\"/>");
            // The response is a client file whose root records the command name and the request
            // length: the request text is 21 characters long.
            rdp.cdcDomesticTransfer(out string odpowiedz, zadanie);
            var xml = XElement.Load(ClientDisk.Local(odpowiedz));
            Assert.Equal("cdcDomesticTransfer", (string)xml.Attribute("polecenie"));
            Assert.Equal("21", (string)xml.Attribute("dlugosc"));
            // A missing request file fails with the message "error".
            Assert.Equal("error", Assert.Throws<Exception>(() => rdp.cdcGetStatement(out odpowiedz, folder + "\\brak.xml")).Message);

            // Login state is tracked per service number, and renewing a session before login
            // fails.
            Assert.False(rdp.bnkServiceIsLoggedIn(7));
            Assert.Throws<Exception>(() => rdp.bnkServiceRenewSessionToken(out odpowiedz, ""));
            rdp.bnkServiceLogIn(out odpowiedz, NaKliencie("login.xml", "<login usluga=\"7\"/>"));
            Assert.True(rdp.bnkServiceIsLoggedIn(7));
            rdp.bnkServiceRenewSessionToken(out odpowiedz, "");
            rdp.bnkServiceSendPayments(out odpowiedz, zadanie);
            // Logging out by number clears the state, after which logging out with the login file
            // fails.
            rdp.bnkServiceLogOutNoParam(out odpowiedz, 7);
            Assert.False(rdp.bnkServiceIsLoggedIn(7));
            Assert.Throws<Exception>(() => rdp.bnkServiceLogOut(out odpowiedz, folder + "\\login.xml"));
        }

        [Fact]
        public void SantanderCertificatesAreRequestedCreatedAndAccepted()
        {
            // The request is written in PEM form as a certificate signing request.
            rdp.bnkServiceSantanderCreateTransportCerificateRequest(folder + "\\transport.csr", "12345");
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", File.ReadAllText(ClientDisk.Local(folder + "\\transport.csr")));

            // The created certificate is saved to the given file, carries the number in its OU,
            // and appears among the user certificates.
            string aplikacyjny = rdp.bnkServiceSantanderCreateAndAddToStoreApplicationCerificate("aplikacja", folder + "\\app.cer", "12345");
            var cer = new X509Certificate2(File.ReadAllBytes(ClientDisk.Local(folder + "\\app.cer")));
            Assert.Equal(aplikacyjny, cer.Thumbprint);
            Assert.Contains("OU=12345", cer.Subject);
            Assert.Contains(rdp.GetUserCertificates(), c => c.Thumbprint == aplikacyjny);

            // Accepting with the same number returns the application certificate's thumbprint; a
            // different number fails.
            Assert.Equal(aplikacyjny, rdp.bnkServiceSantanderAcceptAndAddToStoreTransportCerificate("transport", folder + "\\app.cer", "12345"));
            Assert.Throws<Exception>(() => rdp.bnkServiceSantanderAcceptAndAddToStoreTransportCerificate("obcy", folder + "\\app.cer", "99999"));
        }

        [Fact]
        public void SafJpkUploadsGetReferenceNumbersThatTheStatusKnows()
        {
            // The second proxy call, whose port is not numeric, leaves 8080 in place, as the
            // upload result shows.
            rdp.SAFStorage("https://jpk.test/api", @"C:\JPK");
            rdp.SAFStorageSetProxyServerSettings("proxy", "8080");
            rdp.SAFStorageSetProxyServerSettings("proxy", "port");
            // Client temp files and server .res files are counted here to show that the uploads
            // leave none behind.
            int klient = ClientDisk.TempFiles().Length;
            int serwerTemp = Directory.GetFiles(Path.GetTempPath(), "*.res").Length;

            string jpk = NaKliencie("jpk.xml", "<JPK/>");
            string wynik = rdp.SAFStorageUploadFiles(new[] { jpk }, "JPK_V7M", "1", new byte[] { 1 });
            Assert.StartsWith("Wysłano (adres: https://jpk.test/api, proxy: proxy:8080); numer referencyjny: ", wynik);
            // The reference number is the last space-separated word of the result and is 32
            // characters long.
            string numer = wynik.Split(' ').Last();
            Assert.Equal(32, numer.Length);
            Assert.Contains("Status 200", rdp.SAFStorageCheckStatus(numer));
            // An unknown reference number reports status 404.
            Assert.Contains("Status 404", rdp.SAFStorageCheckStatus("0123"));
            string tresc = rdp.SAFStorageUploadFilesContent(new[] { "<JPK/>" }, "JPK_V7M", "1", new byte[] { 1 });
            Assert.NotEqual(wynik, tresc);
            Assert.Contains("Status 200", rdp.SAFStorageCheckStatus(tresc.Split(' ').Last()));
            // Uploading the same content from a server file gives exactly the result of the client
            // file upload.
            Assert.Equal(wynik, rdp.SAFStorageUploadExistingFiles(new[] { NaSerwerze("<JPK/>") }, "JPK_V7M", "1", new byte[] { 1 }));
            string mikro = rdp.SAFStorageUploadJPKMicro("<Mikro/>", "<Dok/>");
            Assert.Contains("Status 200", rdp.SAFStorageCheckJPKMicroStatus(mikro.Split(' ').Last()));
            Assert.Contains("numer referencyjny", rdp.SAFStorageUploadSignedFiles("<podpisane/>"));

            // The metadata lists each file by name and byte length; <JPK/> is 6 bytes.
            var metadane = XElement.Parse(Encoding.UTF8.GetString(rdp.SAFStoragePrepareMetadata(new[] { jpk }, "JPK_V7M", "1", new byte[] { 1 })));
            Assert.Equal("jpk.xml", (string)metadane.Element("Files").Element("File").Element("FileName"));
            Assert.Equal("6", (string)metadane.Element("Files").Element("File").Element("ContentLength"));
            var zTresci = XElement.Parse(Encoding.UTF8.GetString(rdp.SAFStoragePrepareMetadataFromContent(new[] { "<JPK/>", "<B/>" }, "JPK_V7M", "1", new byte[] { 1 })));
            Assert.Equal(2, zTresci.Element("Files").Elements("File").Count());
            Assert.Equal("12", (string)zTresci.Element("Files").Element("File").Element("ContentLength"));

            Assert.Equal(klient, ClientDisk.TempFiles().Length);
            Assert.Equal(serwerTemp, Directory.GetFiles(Path.GetTempPath(), "*.res").Length);
        }

        [Fact]
        public void TheVatRegistryAnswersForTheNip()
        {
            // The tax number is accepted with dashes; the registry answers 1 for the known number
            // and 0 for another.
            Assert.Equal(1, rdp.KontrahentGetStatusVat("526-104-08-28"));
            Assert.Equal(0, rdp.KontrahentGetStatusVat("5261040827"));
            string plik = Path.Combine(serwer, "konta.txt");
            // Account numbers come back separated by semicolons, and the first one, 26 digits
            // long, is also written to the given server file.
            string konta = rdp.KontrahentGetAccountsNumbers("5261040828", "2024-05-01", plik);
            string konto = konta.Split(';')[0];
            Assert.Equal(26, konto.Length);
            Assert.Equal(konto, File.ReadAllText(plik).Trim());
            // A PL prefix is accepted for a listed account, while changing its first two digits
            // makes it unlisted.
            Assert.Equal("TAK", rdp.KontrahentGetAccountNumberStatus("5261040828", "PL" + konto, "2024-05-01"));
            Assert.Equal("NIE", rdp.KontrahentGetAccountNumberStatus("5261040828", "11" + konto.Substring(2), "2024-05-01"));
            // An unknown number returns an empty account list, then a semicolon and the number
            // itself.
            Assert.Equal(";5261040827", rdp.KontrahentGetAccountsNumbers("5261040827", "2024-05-01", plik));
            // A date that cannot be parsed fails.
            Assert.Throws<Exception>(() => rdp.KontrahentGetAccountNumberStatus("5261040828", konto, "nie data"));
        }
    }
}
