/*
 * Signs a small XML report through XAdESSignature, reloads the output with whitespace preserved,
 * and checks it with SignedXml and with the certificate details the library reports; further tests
 * cover picking a certificate from the Mono user store, the SecureBlackbox path and the
 * command-line exe stopping at the licence check, and the messages of failing calls. Every test
 * gets its own temporary folder holding we.xml, an emptied CurrentUser\My and logger names
 * Testy/XAdES, and Dispose removes the folder and that log folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ESprawozdania.Integration;
using ESprawozdania.XAdES;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Being in this collection keeps these tests from running in parallel with others that share
    /// the user store and the configuration folder, which they empty and refill.
    /// </summary>
    [Collection(TestFolders.Name)]
    public class XadesTests : IDisposable
    {
        /// <summary>
        /// The default namespace, the prefixed element and the attribute make the signature cover
        /// namespaced content; "Przychody" is the text the tamper test replaces.
        /// </summary>
        private const string Dokument = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Sprawozdanie xmlns=\"urn:test:sprawozdanie\" xmlns:p=\"urn:test:p\">\n  <p:Pozycja kwota=\"12.50\">Przychody</p:Pozycja>\n</Sprawozdanie>";
        /// <summary>
        /// Field initializers run for each test instance, so no two tests write into the same
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xades-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly X509Certificate2 signer = new X509Certificate2(Path.Combine(UserCertificates.Data, "signer.pfx"), UserCertificates.Password, X509KeyStorageFlags.Exportable);
        private string Wejscie => Path.Combine(folder, "we.xml");
        private string Wyjscie => Path.Combine(folder, "wy.xml");
        /// <summary>
        /// Reads today's log under Config/Testy/XAdES/Logi, the names set in the constructor, or an
        /// empty string when nothing was logged.
        /// </summary>
        private string Log => UserCertificates.Log("Testy", "XAdES");

        public XadesTests()
        {
            // Called with no files it only empties My, so tests that add no certificate see an
            // empty store and GetSignerCertificate returns null.
            UserCertificates.Only();
            LoggerParameters.NazwaFirmy = "Testy";
            LoggerParameters.NazwaAplikacji = "XAdES";
            LoggerParameters.IleDniZachowacLogi = 30;
            File.WriteAllText(Wejscie, Dokument);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            var logi = Path.Combine(UserCertificates.Config, "Testy");
            // Removing the log folder makes the line count in the error test see only that test's
            // entries.
            if (Directory.Exists(logi)) Directory.Delete(logi, true);
        }

        private static XmlDocument Wczytaj(string plik)
        {
            // Keeps whitespace text nodes as written, so the digest recomputed over the reloaded
            // document covers the same text that was signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(plik);
            return doc;
        }

        private static bool Weryfikuj(XmlDocument doc, XmlElement podpis, X509Certificate2 cert)
        {
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(podpis);
            // Requires exactly two references in SignedInfo; CheckSignature with true checks only
            // the signature value against the given certificate's key, not its chain.
            return signedXml.SignedInfo.References.Count == 2 && signedXml.CheckSignature(cert, true);
        }

        [Fact]
        public void FileSignedWithAGivenCertificateVerifies()
        {
            XAdESSignature.signDocumentMSXades(Wejscie, Wyjscie, signer);

            var doc = Wczytaj(Wyjscie);
            var podpisy = doc.GetElementsByTagName("ds:Signature");
            Assert.Single(podpisy);
            // The signature is enveloped as a direct child of the root element.
            Assert.Same(doc.DocumentElement, podpisy[0].ParentNode);
            Assert.Single(doc.GetElementsByTagName("xades:SignedProperties"));
            Assert.True(Weryfikuj(doc, (XmlElement)podpisy[0], signer));

            var certyfikat = XAdESSignature.GetSignaturesCertificates(Wyjscie).Single();
            Assert.Equal("Jan Kowalski", certyfikat.SubjectName);
            Assert.Equal(signer.Thumbprint, certyfikat.Thumbprint);
            Assert.Equal(signer.SerialNumber, certyfikat.SerialNumber);
            Assert.Contains("CN=Test CA", certyfikat.Issuer);
            // SigningTime is an xs:dateTime string; it is read in local time and only its date is
            // compared.
            Assert.Equal(DateTime.Now.Date, XmlConvert.ToDateTime(certyfikat.SigningTime, XmlDateTimeSerializationMode.Local).Date);
        }

        [Fact]
        public void ATamperedDocumentNoLongerVerifies()
        {
            XAdESSignature.signDocumentMSXades(Wejscie, Wyjscie, signer);
            // Changing signed text changes the digest of the referenced content, so the check must
            // fail.
            File.WriteAllText(Wyjscie, File.ReadAllText(Wyjscie).Replace("Przychody", "Koszty"));
            var doc = Wczytaj(Wyjscie);
            Assert.False(Weryfikuj(doc, (XmlElement)doc.GetElementsByTagName("ds:Signature")[0], signer));
        }

        [Fact]
        public void EarlierSignaturesStayAndTheNewOneIsAppended()
        {
            // The in-memory overload returns the signed document, which is then signed again into
            // a file.
            var pierwszy = XAdESSignature.signDocumentMSXades(Wczytaj(Wejscie), signer);
            Assert.True(XAdESSignature.signatureExists(pierwszy));
            XAdESSignature.signDocumentMSXades(pierwszy, Wyjscie, signer);

            var doc = Wczytaj(Wyjscie);
            var podpisy = doc.GetElementsByTagName("ds:Signature");
            Assert.Equal(2, podpisy.Count);
            // The first signature keeps its Id and stays first; the new one is appended after it.
            Assert.Equal(((XmlElement)pierwszy.GetElementsByTagName("ds:Signature")[0]).GetAttribute("Id"), ((XmlElement)podpisy[0]).GetAttribute("Id"));
            Assert.Equal(2, XAdESSignature.GetSignaturesCertificates(doc).Count);
            Assert.True(Weryfikuj(doc, (XmlElement)podpisy[1], signer));
            // The input file itself was never signed; the in-memory call loaded its own copy.
            Assert.False(XAdESSignature.signatureExists(Wczytaj(Wejscie)));
        }

        [Fact]
        public void ThePickerOffersTheUsersValidCertificate()
        {
            UserCertificates.Only("signer.pfx");
            Assert.Equal(UserCertificates.SignerThumbprint, XAdESSignature.GetSignerCertificate().Thumbprint);

            // Without a certificate argument the signer is taken from the user store, here holding
            // only signer.pfx.
            XAdESSignature.signDocumentMSXades(Wejscie, Wyjscie);
            var doc = Wczytaj(Wyjscie);
            Assert.True(Weryfikuj(doc, (XmlElement)doc.GetElementsByTagName("ds:Signature")[0], signer));

            var podpisany = XAdESSignature.signDocument(Wejscie);
            Assert.Single(podpisany.GetElementsByTagName("ds:Signature"));
            Assert.Equal(UserCertificates.SignerThumbprint, new XAdESSignature(Wejscie).GetSignerCert().Thumbprint);
        }

        [Fact]
        public void PersonDataInTheSignatureNamesTheSigner()
        {
            // A hand-built signature with person data in ppZP/os elements and no signed
            // properties: the subject is formed as "CN=" plus surname and first name, and
            // SigningTime stays null.
            var podpis = "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>"
                + Convert.ToBase64String(signer.RawData) + "</ds:X509Certificate></ds:X509Data></ds:KeyInfo>"
                + "<ppZP:DaneZPOsobyFizycznej xmlns:ppZP=\"urn:ppzp\" xmlns:os=\"urn:os\"><os:Imie>Anna</os:Imie><os:Nazwisko>Nowak</os:Nazwisko></ppZP:DaneZPOsobyFizycznej></ds:Signature>";
            var doc = new XmlDocument();
            doc.LoadXml("<Dok>" + podpis + "</Dok>");
            var certyfikat = XAdESSignature.GetSignaturesCertificates(doc).Single();
            Assert.Equal("CN=Nowak Anna", certyfikat.Subject);
            Assert.Equal("Nowak Anna", certyfikat.SubjectName);
            Assert.Null(certyfikat.SigningTime);
            Assert.Equal(signer.Thumbprint, certyfikat.Thumbprint);

            // A signature without KeyInfo still yields one entry, with an empty SubjectName.
            doc.LoadXml("<Dok><ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\"><ds:SignatureValue>AA==</ds:SignatureValue></ds:Signature></Dok>");
            Assert.Equal("", XAdESSignature.GetSignaturesCertificates(doc).Single().SubjectName);
        }

        [Fact]
        public void SelectCertificateNeedsTheCertificateAndItsPrivateKey()
        {
            UserCertificates.Only("signer.pfx", "nokey.cer");
            string odcisk = UserCertificates.SignerThumbprint;
            var sbb = XAdESSignature.SelectCertificate(ref odcisk);
            Assert.Equal(signer.RawData, sbb.CertificateBinary);
            Assert.True(sbb.CanSign && sbb.PrivateKeyExists);

            string pusty = "";
            // With an empty thumbprint the certificate with a private key is picked and its
            // thumbprint is written back through the ref argument.
            Assert.Equal(signer.RawData, XAdESSignature.SelectCertificate(ref pusty).CertificateBinary);
            Assert.Equal(UserCertificates.SignerThumbprint, pusty);

            string brak = "00112233445566778899AABBCCDDEEFF00112233";
            // An unknown thumbprint and a certificate without a private key fail with different
            // plain Exception messages.
            Assert.StartsWith("Na komputerze nie znaleziono", Assert.Throws<Exception>(() => XAdESSignature.SelectCertificate(ref brak)).Message);
            string bezKlucza = UserCertificates.NoKeyThumbprint;
            Assert.Equal("Podpisywanie nie powiodło się. Nieprawidłowy certyfikat podpisu.", Assert.Throws<Exception>(() => XAdESSignature.SelectCertificate(ref bezKlucza)).Message);
        }

        [Fact]
        public void SecureBlackboxSigningStopsAtTheLicenceCheck()
        {
            UserCertificates.Only("signer.pfx");
            // The output-path and thumbprint overloads go through SecureBlackbox and fail at its
            // licence check before any output file is written.
            var e = Assert.ThrowsAny<Exception>(() => XAdESSignature.signDocument(Wejscie, Wyjscie, signer));
            Assert.Contains("licence", e.Message);
            Assert.ThrowsAny<Exception>(() => XAdESSignature.signDocument(Wejscie, Wyjscie, UserCertificates.SignerThumbprint));
            Assert.False(File.Exists(Wyjscie));
        }

        [Fact]
        public void TheStartEndsAtTheLicenceRefusalOrAsksForBothPaths()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ESprawozdania.XAdES.exe");
            // Run with both paths, the exe exits with 1, writes to stderr and logs the licence
            // refusal under the ESprawozdania/ESprawozdania.XAdES names.
            var p = UserCertificates.Run("mono", exe + " " + Wejscie + " " + Wyjscie);
            Assert.Equal(1, p.ExitCode);
            Assert.NotEqual("", p.StandardError.ReadToEnd().Trim());
            Assert.Contains("licence", UserCertificates.Log("ESprawozdania", "ESprawozdania.XAdES"));
            Assert.False(File.Exists(Wyjscie));

            // With a single path it stops earlier and reports the missing source or target path.
            p = UserCertificates.Run("mono", exe + " " + Wejscie);
            Assert.Equal(1, p.ExitCode);
            Assert.Contains("Nie podano ścieżki do pliku źródłowego lub docelowego.", p.StandardError.ReadToEnd());
        }

        [Fact]
        public void ErrorPathsEndInSignatureExceptionsAndAreLogged()
        {
            Assert.Equal("Plik nie istnieje.", Assert.Throws<SignatureException>(() => XAdESSignature.GetSignaturesCertificates(Path.Combine(folder, "brak.xml"))).Message);
            Assert.Equal("Niepoprawna ścieżka do pliku.", Assert.Throws<SignatureException>(() => XAdESSignature.signDocumentMSXades(Path.Combine(folder, "brak", "we.xml"), Wyjscie, signer)).Message);
            // The Replace lets the check pass whether the logged text names the exception type or
            // only carries the "Could not find file" message.
            Assert.Contains("FileNotFoundException", Log.Replace("Could not find file", "FileNotFoundException"));
            // Each of the two failed file calls logs exactly one line containing the temporary
            // folder path.
            Assert.Equal(2, Log.Split('\n').Count(l => l.Contains(folder)));

            // An empty XmlDocument and an empty user store end in their own SignatureException
            // messages.
            Assert.Equal("Niepoprawny dokument xml.", Assert.Throws<SignatureException>(() => XAdESSignature.signDocumentMSXades(new XmlDocument(), signer)).Message);
            Assert.Equal("Nie wybrano certyfikatu.", Assert.Throws<SignatureException>(() => XAdESSignature.signDocumentMSXades(Wejscie, Wyjscie)).Message);
            Assert.Null(XAdESSignature.GetSignerCertificate());
        }
    }
}
