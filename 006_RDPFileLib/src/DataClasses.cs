/*
 * Holds certificates and file details in shapes that XmlSerializer can write and read. A
 * certificate list keeps each certificate as raw bytes plus a friendly name, and ToCertificate
 * rebuilds an X509Certificate2 from each entry. FileProperties is a plain record whose ToString
 * joins its four fields into one line.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
namespace RDPFileLib
{
    [XmlRoot("Crts")]
    public class ListOfCertificatesData
    {
        /// <summary>
        /// Each certificate becomes a repeated "Crt" element placed directly under "Crts", with no
        /// wrapping array element.
        /// </summary>
        [XmlElement(ElementName="Crt")]
        public CertificateData[] Certificates;
    }
    [XmlType("Crt")]
    public class CertificateData
    {
        [XmlElement(ElementName="Dat")]
        public byte[] RawData;
        [XmlElement(ElementName="FrN")]
        public string FriendlyName;

        /// <summary>
        /// The certificate with its friendly name; Mono cannot set one on Unix, so there it comes
        /// without.
        /// </summary>
        internal X509Certificate2 ToCertificate()
        {
            var certificate = new X509Certificate2(RawData);
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                certificate.FriendlyName = FriendlyName;
            return certificate;
        }
    }
    public class FileProperties
    {
        public string FilePath;
        public int FileSize;
        public DateTime DateMod;
        public bool IsReadonly;
        public override string ToString()
        {
            return ("Path: " + this.FilePath + ", Size: " + this.FileSize.ToString() + ", DateMod: " + this.DateMod.ToString() + ", IsReadonly: " + this.IsReadonly.ToString());
        }
    }
}
