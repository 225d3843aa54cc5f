// Stand-in for Microsoft.Xades (not served here): the XAdES 1.3.2 qualifying property classes that
// ESprawozdania.XAdES fills, each writing its own element with the xades prefix (and ds for the
// XML-DSig parts inside).
using System;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Xades
{
    internal static class Ns
    {
        public const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        public const string DsUri = "http://www.w3.org/2000/09/xmldsig#";

        public static XmlElement X(XmlDocument doc, string name) => doc.CreateElement("xades", name, Xades);

        public static XmlElement Ds(XmlDocument doc, string name) => doc.CreateElement("ds", name, DsUri);

        public static XmlElement Text(XmlElement element, string text)
        {
            element.InnerText = text;
            return element;
        }
    }

    public class XadesObject
    {
        public QualifyingProperties QualifyingProperties { get; set; } = new QualifyingProperties();
    }

    public class QualifyingProperties
    {
        public string Target { get; set; }
        public SignedProperties SignedProperties { get; set; } = new SignedProperties();
        public UnsignedProperties UnsignedProperties { get; set; } = new UnsignedProperties();

        internal XmlElement GetXml(XmlDocument doc)
        {
            var element = Ns.X(doc, "QualifyingProperties");
            element.SetAttribute("xmlns:xades", Ns.Xades);
            element.SetAttribute("Target", Target);
            element.AppendChild(SignedProperties.GetXml(doc));
            // In this stub, UnsignedProperties is written as an empty element carrying only its
            // Id. The library's UnsignedProperties also holds unsigned signature properties, such
            // as signature timestamps, which are written inside it.
            var unsigned = Ns.X(doc, "UnsignedProperties");
            if (UnsignedProperties.Id != null)
                unsigned.SetAttribute("Id", UnsignedProperties.Id);
            element.AppendChild(unsigned);
            return element;
        }
    }

    public class SignedProperties
    {
        public string Id { get; set; }
        public SignedSignatureProperties SignedSignatureProperties { get; set; } = new SignedSignatureProperties();
        public SignedDataObjectProperties SignedDataObjectProperties { get; set; } = new SignedDataObjectProperties();

        internal XmlElement GetXml(XmlDocument doc)
        {
            var element = Ns.X(doc, "SignedProperties");
            element.SetAttribute("Id", Id);
            element.AppendChild(SignedSignatureProperties.GetXml(doc));
            if (SignedDataObjectProperties.DataObjectFormatCollection.Count + SignedDataObjectProperties.CommitmentTypeIndicationCollection.Count > 0)
                element.AppendChild(SignedDataObjectProperties.GetXml(doc));
            return element;
        }
    }

    public class UnsignedProperties
    {
        public string Id { get; set; }
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; set; }
        public SigningCertificate SigningCertificate { get; set; } = new SigningCertificate();
        public SignaturePolicyIdentifier SignaturePolicyIdentifier { get; set; } = new SignaturePolicyIdentifier();

        internal XmlElement GetXml(XmlDocument doc)
        {
            var element = Ns.X(doc, "SignedSignatureProperties");
            element.AppendChild(Ns.Text(Ns.X(doc, "SigningTime"), XmlConvert.ToString(SigningTime, XmlDateTimeSerializationMode.RoundtripKind)));
            var certificates = Ns.X(doc, "SigningCertificate");
            foreach (var cert in SigningCertificate.CertCollection)
                certificates.AppendChild(cert.GetXml(doc));
            element.AppendChild(certificates);
            // Only an implied policy is described; without one there is nothing to write.
            if (SignaturePolicyIdentifier.SignaturePolicyImplied)
                element.AppendChild(Ns.X(doc, "SignaturePolicyIdentifier")).AppendChild(Ns.X(doc, "SignaturePolicyImplied"));
            return element;
        }
    }

    public class SignaturePolicyIdentifier
    {
        public bool SignaturePolicyImplied { get; set; }
    }

    public class SigningCertificate
    {
        public CertCollection CertCollection { get; } = new CertCollection();
    }

    public class CertCollection : List<Cert>
    {
    }

    public class Cert
    {
        public IssuerSerial IssuerSerial { get; set; } = new IssuerSerial();
        public DigestAlgAndValue CertDigest { get; set; } = new DigestAlgAndValue();

        internal XmlElement GetXml(XmlDocument doc)
        {
            var element = Ns.X(doc, "Cert");
            var digest = element.AppendChild(Ns.X(doc, "CertDigest"));
            var method = Ns.Ds(doc, "DigestMethod");
            method.SetAttribute("Algorithm", CertDigest.DigestMethod.Algorithm);
            digest.AppendChild(method);
            digest.AppendChild(Ns.Text(Ns.Ds(doc, "DigestValue"), Convert.ToBase64String(CertDigest.DigestValue)));
            var serial = element.AppendChild(Ns.X(doc, "IssuerSerial"));
            serial.AppendChild(Ns.Text(Ns.Ds(doc, "X509IssuerName"), IssuerSerial.X509IssuerName));
            serial.AppendChild(Ns.Text(Ns.Ds(doc, "X509SerialNumber"), IssuerSerial.X509SerialNumber));
            return element;
        }
    }

    public class IssuerSerial
    {
        public string X509IssuerName { get; set; }
        public string X509SerialNumber { get; set; }
    }

    public class DigestAlgAndValue
    {
        public DigestMethod DigestMethod { get; set; } = new DigestMethod();
        public byte[] DigestValue { get; set; }
    }

    public class DigestMethod
    {
        public string Algorithm { get; set; }
    }

    public class SignedDataObjectProperties
    {
        public List<DataObjectFormat> DataObjectFormatCollection { get; } = new List<DataObjectFormat>();
        public List<CommitmentTypeIndication> CommitmentTypeIndicationCollection { get; } = new List<CommitmentTypeIndication>();

        internal XmlElement GetXml(XmlDocument doc)
        {
            var element = Ns.X(doc, "SignedDataObjectProperties");
            foreach (var format in DataObjectFormatCollection)
            {
                var f = Ns.X(doc, "DataObjectFormat");
                f.SetAttribute("ObjectReference", format.ObjectReferenceAttribute);
                // Only the ObjectReference attribute and MimeType are written here. The library's
                // DataObjectFormat also carries a description, an object identifier and an
                // encoding.
                f.AppendChild(Ns.Text(Ns.X(doc, "MimeType"), format.MimeType));
                element.AppendChild(f);
            }
            foreach (var indication in CommitmentTypeIndicationCollection)
            {
                var i = element.AppendChild(Ns.X(doc, "CommitmentTypeIndication"));
                i.AppendChild(Ns.X(doc, "CommitmentTypeId")).AppendChild(Ns.Text(Ns.X(doc, "Identifier"), indication.CommitmentTypeId.Identifier.IdentifierUri));
                // AllSignedDataObjects is written for every indication in this stub. In the
                // library, CommitmentTypeIndication has an AllSignedDataObjects flag and a
                // collection of object references, which choose between this element and a list of
                // references.
                i.AppendChild(Ns.X(doc, "AllSignedDataObjects"));
            }
            return element;
        }
    }

    public class DataObjectFormat
    {
        public string ObjectReferenceAttribute { get; set; }
        public string MimeType { get; set; }
    }

    public class CommitmentTypeIndication
    {
        public ObjectIdentifier CommitmentTypeId { get; set; } = new ObjectIdentifier();
    }

    public class ObjectIdentifier
    {
        public Identifier Identifier { get; set; }
    }

    public class Identifier
    {
        public string IdentifierUri { get; set; }
    }
}
