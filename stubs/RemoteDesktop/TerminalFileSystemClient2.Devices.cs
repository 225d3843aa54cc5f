// Stand-in for the RDP client's plugin CALREBEX.TerminalFileSystemClient2: the commands of the
// client's certificate store and signing card, scanner, bank, SAF/JPK service and VAT registry.
// They are plain: each answer is computed from the command's input and the plugin's own state, and
// the files it returns are real files on the client's disk. Its certificates are the .cer files
// (DER or PEM) and password-less .pfx files of ROOT/certs, in name order, each named by its file.
// A signature it makes is derived from the file's content and the certificate; a login is
// remembered per service until logout; a SAF/JPK upload gets a reference number derived from what
// was uploaded, which its status check knows.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RemoteDesktop
{
    public partial class TerminalFileSystemClient2
    {
        private const string SignatureMark = "\r\n<!--PODPIS:";

        private readonly Dictionary<int, string> logins = new Dictionary<int, string>();
        private readonly Dictionary<string, string> uploads = new Dictionary<string, string>();
        private readonly SortedDictionary<string, string> safSettings = new SortedDictionary<string, string>();

        /// <summary>
        /// The friendly name of each certificate: its file's name (Mono cannot set one on Unix).
        /// </summary>
        private readonly Dictionary<string, string> friendlyNames = new Dictionary<string, string>();

        private string AnswerDevices(string command, string data, List<byte[]> after)
        {
            string[] f = data.Split(command.StartsWith("bnk") || command.StartsWith("kontrahent") || command.StartsWith("xades") || command == "createAsicsContainer" ? '|' : ';');
            X509Certificate2 cert;
            switch (command)
            {
                case "selectcertyficate":
                    cert = Certificates().FirstOrDefault();
                    return cert == null ? "selectcertyficatecancel" : "selectcertyficateok|" + cert.Thumbprint + "|" + Name(cert);

                case "certificate_select_with_params":
                    cert = Certificates().FirstOrDefault(c => c.Subject.IndexOf(data, StringComparison.OrdinalIgnoreCase) >= 0);
                    return cert == null ? "certificate_select_with_params_cancel" : "certificate_select_with_params_ok|" + cert.Thumbprint + "|" + Name(cert);

                case "certificate_view":
                case "bnkServicePKOBPViewCertificateOnCryptographicCard":
                    return Certificates().Any(c => Same(c, f[0])) ? "certificate_select_with_params_ok|" + f[0] : "certificate_select_with_params_notfound";

                case "getcertificates":
                    return "getcertificatesok|" + CertificateList(Certificates());

                case "bnkServicePKOBPGetCertificatesFromCryptographicCard":
                    // Technical certificates are those that cannot sign (no non-repudiation).
                    var card = Certificates().Where(c => f[2] != "True" || Usage(c, X509KeyUsageFlags.NonRepudiation)).ToList();
                    if (f[0] == "1")
                        File.WriteAllLines(Local(f[1] + "\\pkobp.log"), card.Select(c => c.Thumbprint + " " + c.Subject));
                    return command + "ok|" + CertificateList(card);

                case "sign":
                case "signpkcs7":
                case "sbbxadessignature":
                    cert = Chosen(f[1]);
                    Sign(f[0], f[0], cert);
                    return command + "ok" + (command == "sign" ? "|" + cert.Thumbprint : "");

                case "sbbpadessignature":
                    Sign(f[0], f[0], Chosen(f[2]));
                    return command + "ok";

                case "xadessign":
                case "xadessignjpk":
                    Sign(f[0], f[1], Chosen(f.Length > 2 ? f[2] : ""));
                    return "xadessignok";

                case "xadessignksef":
                    cert = Chosen(f[2]);
                    Sign(f[0], f[1], cert);
                    return command + "ok|" + cert.Thumbprint + "|" + (cert.Subject.Contains("SERIALNUMBER=") ? "certificateSubject" : "certificateFingerprint");

                case "signpdf":
                    var all = Certificates();
                    int id = int.Parse(f[1]);
                    if (id < 1 || id > all.Count)
                        id = 1;
                    cert = all.Count > 0 ? all[id - 1] : Chosen("");
                    Sign(f[0], f[0], cert);
                    return command + "ok|" + id + ";" + Name(cert);

                case "signpdfthumbprint":
                    cert = Chosen(f[1]);
                    Sign(f[0], f[0], cert);
                    return command + "ok|" + cert.Thumbprint + ";" + Name(cert);

                case "hassignature":
                    return command + "ok|" + (Signed(File.ReadAllBytes(Existing(data))) ? 1 : 0);

                case "xadessigndetached":
                    cert = Chosen(f[1]);
                    File.WriteAllBytes(Local(f[0] + ".sig"), Signature(File.ReadAllBytes(Existing(f[0])), cert));
                    return command + "ok|" + cert.Thumbprint + ";" + f[0] + ".sig";

                case "createAsicsContainer":
                    cert = Chosen(f[1]);
                    byte[] content = File.ReadAllBytes(Existing(f[0]));
                    string container = NewTempFile(".asics");
                    using (var zip = new ZipArchive(File.Create(Local(container)), ZipArchiveMode.Create))
                    {
                        Entry(zip, "mimetype", Encoding.ASCII.GetBytes("application/vnd.etsi.asic-s+zip"));
                        Entry(zip, f[0].Split('\\', '/').Last(), content);
                        Entry(zip, "META-INF/signature.sig", Signature(content, cert));
                    }
                    return command + "ok|" + cert.Thumbprint + ";" + container;

                case "scan":
                    f = data.Split(new[] { ';' }, 3);
                    if (f[2].Length == 0)
                        return "scancancel";
                    string scanned = TempPath + "\\" + Path.ChangeExtension(f[2], f[1].ToLowerInvariant());
                    File.WriteAllText(Local(scanned), "Skan: " + (f[0] == "1" ? "1 strona" : "wszystkie strony") + ", format " + f[1]);
                    return "scanok|" + scanned;

                case "bnkServiceIsLoggedIn":
                    return command + "|" + (logins.ContainsKey(int.Parse(data)) ? 1 : 0);

                case "bnkServiceLogIn":
                    int service = ServiceId(data);
                    logins[service] = Guid.NewGuid().ToString("N");
                    return command + "ok|" + Response(command, data, "zalogowano do usługi " + service + ", sesja " + logins[service]);

                case "bnkServiceLogOut":
                case "bnkServiceLogOutNoParam":
                    service = command == "bnkServiceLogOut" ? ServiceId(data) : int.Parse(data);
                    if (!logins.Remove(service))
                        throw new InvalidOperationException(Text("Brak sesji usługi ", "No session of service ") + service);
                    return command + "ok|" + Response(command, command == "bnkServiceLogOut" ? data : "", "wylogowano z usługi " + service);

                case "bnkServiceRenewSessionToken":
                    if (logins.Count == 0)
                        throw new InvalidOperationException(Text("Brak zalogowanej sesji", "No session"));
                    foreach (var key in logins.Keys.ToList())
                        logins[key] = Guid.NewGuid().ToString("N");
                    return command + "ok|" + Response(command, "", "odnowiono sesje: " + string.Join(", ", logins.Select(l => l.Key + "=" + l.Value)));

                case "bnkServiceSantanderCreateTransportCerificateRequest":
                    var keys = NewKeys();
                    var request = new Pkcs10CertificationRequest("SHA256WITHRSA", new X509Name("CN=Transport, OU=" + f[1]), keys.Public, null, keys.Private);
                    File.WriteAllText(Local(f[0]), Pem("CERTIFICATE REQUEST", request.GetEncoded()));
                    return command + "ok";

                case "bnkServiceSantanderAcceptAndAddToStoreTransportCerificate":
                    cert = Load(Existing(f[1]));
                    if (!cert.Subject.Split(',').Select(p => p.Trim()).Contains("OU=" + f[2]))
                        throw new ArgumentException(Text("Certyfikat nie jest wystawiony dla NIK ", "The certificate is not issued for NIK ") + f[2]);
                    return command + "ok|" + AddToStore(f[0], cert.RawData);

                case "bnkServiceSantanderCreateAndAddToStoreApplicationCerificate":
                    keys = NewKeys();
                    var name = new X509Name("CN=" + f[0] + ", OU=" + f[2]);
                    var generator = new X509V3CertificateGenerator();
                    generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
                    generator.SetIssuerDN(name);
                    generator.SetSubjectDN(name);
                    generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                    generator.SetNotAfter(DateTime.UtcNow.AddYears(2));
                    generator.SetPublicKey(keys.Public);
                    byte[] der = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private)).GetEncoded();
                    File.WriteAllBytes(Local(f[1]), der);
                    return command + "ok|" + AddToStore(f[0], der);

                case "safstorage":
                case "safstoragesetrequesturl":
                    safSettings["adres"] = f[0];
                    return command + "ok";

                case "safstorageproxyuser":
                    safSettings["użytkownik proxy"] = f[0];
                    return command + "ok";

                case "safstorageproxyserversettings":
                    safSettings["proxy"] = f[0] + ":" + int.Parse(f[1]);
                    return command + "ok";

                case "safstoragesetremembercertificate":
                    safSettings["zapamiętany certyfikat"] = data == "1" ? "tak" : "nie";
                    return command + "ok";

                case "safstorageuploadfiles":
                case "safstorageuploadfilescontent":
                case "safstorageuploadjpkmicro":
                    var info = Info(data);
                    return command + "ok|" + Uploaded(Listed(info).Select(File.ReadAllBytes).SelectMany(b => b).ToArray(), (string)info.Element("docType") ?? "JPK_MICRO");

                case "safstorageuploadsignedfiles":
                    return command + "ok|" + Uploaded(File.ReadAllBytes(Existing(data)), "podpisane");

                case "safstoragecheckstatus":
                case "safstoragecheckjpkmicrostatus":
                    return command + "ok|" + Result(uploads.TryGetValue(data, out var what)
                        ? "Status 200: przetworzono (" + what + "), numer referencyjny " + data
                        : "Status 404: nieznany numer referencyjny " + data);

                case "safstoragepreparemetadata":
                case "safstoragepreparemetadatafromcontent":
                    info = Info(data);
                    bool fromContent = command.EndsWith("fromcontent");
                    var files = Listed(info).Select((p, i) => fromContent
                        ? new { Name = "plik" + (i + 1) + ".xml", Content = File.ReadAllBytes(p) }
                        : new { Name = Wire.GetString(File.ReadAllBytes(p)).Split('\\', '/').Last(), Content = File.ReadAllBytes(Existing(Wire.GetString(File.ReadAllBytes(p)))) });
                    var metadata = new XElement("InitUpload",
                        new XElement("DocumentType", (string)info.Element("docType")),
                        new XElement("Version", (string)info.Element("apiVersion")),
                        new XElement("Files", files.Select(x => new XElement("File",
                            new XElement("FileName", x.Name),
                            new XElement("ContentLength", x.Content.Length),
                            new XElement("HashValue", Convert.ToBase64String(SHA256.Create().ComputeHash(x.Content)))))));
                    string metadataFile = NewTempFile(".xml");
                    File.WriteAllBytes(Local(metadataFile), Encoding.UTF8.GetBytes(metadata.ToString()));
                    return command + "ok|" + metadataFile;

                case "kontrahentgetstatusvat":
                    return command + "ok|" + (NipValid(data) ? 1 : 0);

                case "kontrahentgetaccountnumberstatus":
                    DateTime.Parse(f[2]);
                    return command + "ok|" + (Accounts(f[0]).Contains(Regex.Replace(f[1], @"[\s-]|^PL", "")) ? "TAK" : "NIE");

                case "kontrahentgetaccountsnumbers":
                    DateTime.Parse(f[1]);
                    string list = NewTempFile(".txt");
                    File.WriteAllLines(Local(list), Accounts(f[0]));
                    return command + "ok|" + string.Join(",", Accounts(f[0])) + ";" + (NipValid(f[0]) ? "" : f[0]) + ";" + list;

                default:
                    if (command == "bnkServicePKOBPGetSignatureStatementDeclaration")
                        return command + "ok|" + Response(command, "", "oświadczenie o podpisie kwalifikowanym", data);
                    if (command.StartsWith("cdc") || command.StartsWith("bnkService"))
                        return command + "ok|" + Response(command, data, "przyjęto");
                    return "error|" + Text("Nieznane polecenie: ", "Unknown command: ") + command;
            }
        }

        /// <summary>
        /// The client's certificates, in file name order.
        /// </summary>
        private List<X509Certificate2> Certificates()
        {
            string folder = Path.Combine(root, "certs");
            if (!Directory.Exists(folder))
                return new List<X509Certificate2>();
            var certificates = new List<X509Certificate2>();
            foreach (var file in Directory.GetFiles(folder).Where(p => p.EndsWith(".cer") || p.EndsWith(".pfx")).OrderBy(p => p, StringComparer.Ordinal))
            {
                certificates.Add(Load(file));
                friendlyNames[certificates.Last().Thumbprint] = Path.GetFileNameWithoutExtension(file);
            }
            return certificates;
        }

        private static X509Certificate2 Load(string path)
        {
            return path.EndsWith(".pfx") ? new X509Certificate2(path, "") : new X509Certificate2(File.ReadAllBytes(path));
        }

        private string AddToStore(string alias, byte[] der)
        {
            Directory.CreateDirectory(Path.Combine(root, "certs"));
            File.WriteAllBytes(Path.Combine(root, "certs", alias + ".cer"), der);
            return new X509Certificate2(der).Thumbprint;
        }

        private static bool Same(X509Certificate2 certificate, string thumbprint)
        {
            return string.Equals(certificate.Thumbprint, thumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The certificate of that thumbprint; with none given, the first (the user's choice).
        /// </summary>
        private X509Certificate2 Chosen(string thumbprint)
        {
            var cert = Certificates().FirstOrDefault(c => thumbprint.Length == 0 || Same(c, thumbprint));
            if (cert == null)
                throw new ArgumentException(Text("Nie znaleziono certyfikatu ", "Certificate not found ") + thumbprint);
            return cert;
        }

        private static string Name(X509Certificate2 certificate)
        {
            return certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        private static bool Usage(X509Certificate2 certificate, X509KeyUsageFlags flag)
        {
            var usage = certificate.Extensions["2.5.29.15"] as X509KeyUsageExtension;
            return usage != null && (usage.KeyUsages & flag) != 0;
        }

        /// <summary>
        /// A temp file holding the certificates as the Crts/Crt/Dat/FrN XML that RDPFile reads.
        /// </summary>
        private string CertificateList(IEnumerable<X509Certificate2> certificates)
        {
            string list = NewTempFile(".xml");
            new XElement("Crts", certificates.Select(c => new XElement("Crt",
                new XElement("Dat", Convert.ToBase64String(c.RawData)),
                new XElement("FrN", friendlyNames[c.Thumbprint])))).Save(Local(list));
            return list;
        }

        /// <summary>
        /// The signature line of content by a certificate, an XML comment so that signed XML stays
        /// XML: its thumbprint and the SHA-256 of the content followed by the certificate.
        /// </summary>
        private static byte[] Signature(byte[] content, X509Certificate2 certificate)
        {
            byte[] digest = SHA256.Create().ComputeHash(content.Concat(certificate.RawData).ToArray());
            return Encoding.ASCII.GetBytes(SignatureMark + certificate.Thumbprint + ":" + Convert.ToBase64String(digest) + "-->\r\n");
        }

        private void Sign(string source, string target, X509Certificate2 certificate)
        {
            byte[] content = File.ReadAllBytes(Existing(source));
            File.WriteAllBytes(Local(target), content.Concat(Signature(content, certificate)).ToArray());
        }

        /// <summary>
        /// Whether the content ends with a signature line of one of the client's certificates that
        /// matches what stands before it.
        /// </summary>
        private bool Signed(byte[] content)
        {
            string text = Encoding.ASCII.GetString(content);
            int at = text.LastIndexOf(SignatureMark, StringComparison.Ordinal);
            if (at < 0)
                return false;
            byte[] before = content.Take(at).ToArray();
            return Certificates().Any(c => Signature(before, c).SequenceEqual(content.Skip(at)));
        }

        private static void Entry(ZipArchive zip, string name, byte[] content)
        {
            using (var stream = zip.CreateEntry(name).Open())
                stream.Write(content, 0, content.Length);
        }

        private static AsymmetricCipherKeyPair NewKeys()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        private static string Pem(string label, byte[] der)
        {
            return "-----BEGIN " + label + "-----\r\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END " + label + "-----\r\n";
        }

        /// <summary>
        /// The service a login or logout request is for: the first number in the request file after
        /// its XML declaration.
        /// </summary>
        private int ServiceId(string requestFile)
        {
            var number = Regex.Match(Regex.Replace(File.ReadAllText(Existing(requestFile)), @"^\s*<\?xml.*?\?>", ""), @"\d+");
            return number.Success ? int.Parse(number.Value) : 0;
        }

        /// <summary>
        /// The bank's response to a request file, written to the client file given or a new one: what
        /// was asked, the request's size and SHA-256, and the outcome.
        /// </summary>
        private string Response(string command, string requestFile, string outcome, string response = null)
        {
            byte[] request = requestFile.Length > 0 ? File.ReadAllBytes(Existing(requestFile)) : new byte[0];
            response = response ?? NewTempFile(".xml");
            new XElement("odpowiedz",
                new XAttribute("polecenie", command),
                new XAttribute("zadanie", requestFile),
                new XAttribute("dlugosc", request.Length),
                new XAttribute("sha256", Convert.ToBase64String(SHA256.Create().ComputeHash(request))),
                new XAttribute("wynik", outcome)).Save(Local(response));
            return response;
        }

        private XElement Info(string infoFile)
        {
            return XElement.Parse(Wire.GetString(File.ReadAllBytes(Existing(infoFile))));
        }

        /// <summary>
        /// The local paths of the files an info XML lists.
        /// </summary>
        private IEnumerable<string> Listed(XElement info)
        {
            return info.Elements().First().Elements("file").Select(e => Existing(e.Value)).ToList();
        }

        /// <summary>
        /// Sends what was uploaded to the SAF/JPK service: its reference number is the first 32 hex
        /// digits of its SHA-256, remembered for the status check. Gives the result file.
        /// </summary>
        private string Uploaded(byte[] content, string what)
        {
            string reference = string.Concat(SHA256.Create().ComputeHash(content).Take(16).Select(b => b.ToString("x2")));
            uploads[reference] = what;
            return Result("Wysłano (" + string.Join(", ", safSettings.Select(x => x.Key + ": " + x.Value)) + "); numer referencyjny: " + reference);
        }

        /// <summary>
        /// A result file of UTF-16 text, as RDPFile reads it.
        /// </summary>
        private string Result(string text)
        {
            string file = NewTempFile(".res");
            File.WriteAllBytes(Local(file), Wire.GetBytes(text));
            return file;
        }

        private static bool NipValid(string nip)
        {
            string digits = Regex.Replace(nip, @"[\s-]", "");
            if (!Regex.IsMatch(digits, @"^\d{10}$"))
                return false;
            int[] weights = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
            return weights.Select((w, i) => w * (digits[i] - '0')).Sum() % 11 == digits[9] - '0';
        }

        /// <summary>
        /// The registered account of a valid NIP: an NRB of bank 10201026 whose account part is the
        /// NIP; none for an invalid one.
        /// </summary>
        private static string[] Accounts(string nip)
        {
            if (!NipValid(nip))
                return new string[0];
            string bban = "10201026" + Regex.Replace(nip, @"[\s-]", "").PadLeft(16, '0');
            int check = 98 - (int)(BigInteger.Parse(bban + "252100") % 97);
            return new[] { check.ToString("00") + bban };
        }
    }
}
