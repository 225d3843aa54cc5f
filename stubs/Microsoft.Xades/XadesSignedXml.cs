// Stand-in for Microsoft.Xades (not served here): XadesSignedXml on System.Security's SignedXml.
// The signature is written as it will stand in the document: with the ds prefix, its XAdES object
// with the xades prefix, appended to the document's root element. The reference digests are
// computed by SignedXml itself; the signature value is computed over the prefixed SignedInfo in
// that place, so SignedXml.CheckSignature verifies the saved document.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Xades
{
    public class XadesSignedXml : SignedXml
    {
        private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private readonly XmlDocument document;
        private XadesObject xadesObject;

        /// <summary>
        /// A copy of the document with the signature appended to its root, and that signature.
        /// </summary>
        private XmlDocument work;
        private XmlElement signature;

        public XadesSignedXml(XmlDocument document) : base(document)
        {
            this.document = document;
        }

        public string SignatureValueId { get; set; }

        /// <summary>
        /// Keeps the object for the signature and adds a reference to its SignedProperties.
        /// </summary>
        public void AddXadesObject(XadesObject xadesObject)
        {
            this.xadesObject = xadesObject;
            AddReference(new Reference("#" + xadesObject.QualifyingProperties.SignedProperties.Id) { Type = SignedPropertiesType });
        }

        /// <summary>
        /// An id that the document lacks is looked up in the signature being made, in its place.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument doc, string idValue)
        {
            var element = base.GetIdElement(doc, idValue);
            if (element == null && work != null && doc != work)
                element = base.GetIdElement(work, idValue);
            return element;
        }

        public new void ComputeSignature()
        {
            work = (XmlDocument)document.CloneNode(true);
            signature = Ns.Ds(work, "Signature");
            signature.SetAttribute("xmlns:ds", Ns.DsUri);
            if (Signature.Id != null)
                signature.SetAttribute("Id", Signature.Id);
            work.DocumentElement.AppendChild(signature);
            if (xadesObject != null)
                signature.AppendChild(Ns.Ds(work, "Object")).AppendChild(xadesObject.QualifyingProperties.GetXml(work));

            // Fills the digest of every reference; the value it signs is that of the unprefixed
            // SignedInfo, so it is made again below.
            base.ComputeSignature();

            var signedInfo = Prefixed(SignedInfo.GetXml());
            signature.PrependChild(signedInfo);
            var description = (SignatureDescription)CryptoConfig.CreateFromName(SignedInfo.SignatureMethod);
            var hash = description.CreateDigest();
            hash.ComputeHash(Canonical(signedInfo, SignedInfo.CanonicalizationMethodObject));
            var value = Ns.Text(Ns.Ds(work, "SignatureValue"), Convert.ToBase64String(description.CreateFormatter(SigningKey).CreateSignature(hash)));
            if (SignatureValueId != null)
                value.SetAttribute("Id", SignatureValueId);
            signature.InsertAfter(value, signedInfo);
            if (KeyInfo != null && KeyInfo.Count > 0)
                signature.InsertAfter(Prefixed(KeyInfo.GetXml()), value);
        }

        /// <summary>
        /// The ds:Signature made by ComputeSignature.
        /// </summary>
        public new XmlElement GetXml()
        {
            return signature ?? base.GetXml();
        }

        /// <summary>
        /// A copy in the working document, XML-DSig elements with the ds prefix.
        /// </summary>
        private XmlElement Prefixed(XmlElement source)
        {
            var copy = source.NamespaceURI == Ns.DsUri ? Ns.Ds(work, source.LocalName) : work.CreateElement(source.Prefix, source.LocalName, source.NamespaceURI);
            foreach (XmlAttribute attribute in source.Attributes)
                if (attribute.Name != "xmlns")
                    copy.SetAttributeNode((XmlAttribute)work.ImportNode(attribute, true));
            foreach (XmlNode child in source.ChildNodes)
                copy.AppendChild(child is XmlElement element ? Prefixed(element) : work.ImportNode(child, true));
            return copy;
        }

        /// <summary>
        /// The canonical form of an element with the namespace declarations and xml: attributes
        /// that its ancestors give it, as SignedXml reads it when it checks the signature.
        /// </summary>
        private static byte[] Canonical(XmlElement element, Transform c14n)
        {
            var copy = new XmlDocument { PreserveWhitespace = true };
            var root = (XmlElement)copy.AppendChild(copy.ImportNode(element, true));
            for (var ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    bool declaration = attribute.Prefix == "xmlns" || attribute.Prefix == "xml" || (attribute.Name == "xmlns" && root.Prefix.Length > 0);
                    if (declaration && !root.HasAttribute(attribute.Name))
                        root.SetAttributeNode((XmlAttribute)copy.ImportNode(attribute, true));
                }
            c14n.LoadInput(copy);
            using (var stream = (System.IO.Stream)c14n.GetOutput(typeof(System.IO.Stream)))
            using (var bytes = new System.IO.MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
