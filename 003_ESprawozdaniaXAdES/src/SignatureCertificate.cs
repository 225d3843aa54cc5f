using System;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Xades;

namespace ESprawozdania.XAdES
{
    /// <summary>
    /// Przechowuje informacje na temat podpisu XAdES
    /// </summary>
    public class SignatureCertificate
    {
        /// <summary>
        /// Source element for the one-argument constructor; it stays null when an instance is built
        /// from a certificate object.
        /// </summary>
        private XmlElement signatureXml;
        private string subject;
        private string issuer;
        private string expirationDateString;
        private string thumbprint;
        private string serialNumber;
        /// <summary>
        /// In the XML path this stays null if the signature has no xades:SigningTime element; the
        /// certificate path sets it to an empty string.
        /// </summary>
        private string signingTime;
        private string subjectName;

        public XmlElement SignatureXml { get => signatureXml; set => signatureXml = value; }
        public string Subject { get => subject; set => subject = value; }
        public string Issuer { get => issuer; set => issuer = value; }
        public string ExpirationDateString { get => expirationDateString; set => expirationDateString = value; }
        public string Thumbprint { get => thumbprint; set => thumbprint = value; }
        public string SerialNumber { get => serialNumber; set => serialNumber = value; }
        public string SigningTime { get => signingTime; set => signingTime = value; }
        public string SubjectName { get => subjectName; set => subjectName = value; }

        /// <summary>
        /// Stores every value exactly as passed, without parsing; subjectName is not derived from
        /// subject here.
        /// </summary>
        public SignatureCertificate(XmlElement signatureXml, string subject, string issuer,
            string expirationDateString, string thumbprint, string serialNumber, string signingTime, string subjectName)
        {
            this.signatureXml = signatureXml;
            this.subject = subject;
            this.issuer = issuer;
            this.expirationDateString = expirationDateString;
            this.thumbprint = thumbprint;
            this.serialNumber = serialNumber;
            this.signingTime = signingTime;
            this.subjectName = subjectName;
        }

        /// <summary>
        /// signatureXml must be non-null, because every read step calls GetElementsByTagName on it.
        /// </summary>
        public SignatureCertificate(XmlElement signatureXml)
        {
            this.signatureXml = signatureXml;
            readSignInfo();
        }

        /// <summary>
        /// Copies the certificate fields and then derives subjectName from the subject through
        /// CNCert.
        /// </summary>
        private SignatureCertificate(X509Certificate2 x509Cert)
        {
            subject = x509Cert.Subject;
            issuer = x509Cert.Issuer;
            expirationDateString = x509Cert.GetExpirationDateString();
            thumbprint = x509Cert.Thumbprint;
            serialNumber = x509Cert.SerialNumber;
            signingTime = "";
            signatureXml = null;
            CNCert();
        }

        private void readSignInfo()
        {
            readSigningTime();
            readCertInfo();
            // Must run after readCertInfo because it reads subject. It always overwrites
            // subjectName, so the FriendlyName set there never survives. Without a
            // ds:X509Certificate element, subject stays null and subjectName is empty.
            CNCert();
        }

        private void readCertInfo()
        {
            // GetElementsByTagName matches the qualified name literally, so a certificate under
            // another prefix is not found; only the first match is read.
            XmlNodeList nodeCert = signatureXml.GetElementsByTagName("ds:X509Certificate");
            if (nodeCert.Count > 0)
            {
                XmlNode x = nodeCert.Item(0);
                // The element text must be valid Base64, or Convert.FromBase64String throws
                // FormatException.
                byte[] x509Bytes = Convert.FromBase64String(x.InnerText);
                // Built by the constructor: Mono's X509Certificate2 is immutable, so Import throws there.
                X509Certificate2 xCert = new X509Certificate2(x509Bytes);

                subject = xCert.Subject;
                issuer = xCert.Issuer;
                expirationDateString = xCert.GetExpirationDateString();
                thumbprint = xCert.Thumbprint;
                serialNumber = xCert.SerialNumber;
                subjectName = xCert.FriendlyName;

                //Odczyt danych sygnatariusza !!! Zależne od oprogramowania
                XmlNodeList nodeOsoba = signatureXml.GetElementsByTagName("ppZP:DaneZPOsobyFizycznej");
                // When this person block exists, it replaces the certificate subject, but issuer,
                // thumbprint and the other fields keep the certificate values. For example,
                // surname "X" and given name "Y" give "CN=X Y". Surname alone gives "CN=X". If
                // neither child exists, the result is "CN=", and CNCert then yields an empty
                // subjectName.
                if (nodeOsoba.Count > 0)
                {
                    subject = "";
                    XmlNode nodeO = nodeOsoba.Item(0);
                    // The indexer returns the first child element whose qualified name is exactly
                    // this string, or null.
                    if (nodeO["os:Nazwisko"] != null)
                        subject = nodeO["os:Nazwisko"].InnerText;
                    if (nodeO["os:Imie"] != null)
                        subject = (string.IsNullOrEmpty(subject) ? "" : subject + " ") + nodeO["os:Imie"].InnerText;
                    subject = "CN=" + subject;
                }
            }
        }

        private void readSigningTime()
        {
            // The first SigningTime element is kept as raw text and is not parsed into a date.
            XmlNodeList nodeTime = signatureXml.GetElementsByTagName("xades:SigningTime");
            if (nodeTime.Count > 0)
            {
                XmlNode x = nodeTime.Item(0);
                signingTime = x.InnerText;
            }
        }

        /// <summary>
        /// Takes the text after the first "CN=" up to the next comma, or to the end if no comma
        /// follows. For example, "O=Org, CN=Name, C=PL" gives "Name", and "C=PL, CN=Name" gives
        /// "Name". A null subject, or one without "CN=", leaves subjectName empty.
        /// </summary>
        private void CNCert()
        {
            subjectName = "";
            if (subject != null && subject.Contains("CN="))
            {
                // The length argument is the total length minus the start index, so this is
                // everything after "CN=".
                string s = subject.Substring(subject.IndexOf("CN=") + 3, subject.Length - subject.IndexOf("CN=") - 3);
                if (s.Contains(","))
                    subjectName = s.Substring(0, s.IndexOf(","));
                else subjectName = s.Substring(0, s.Length);
            }
        }

    }
}
