// Stand-in for SecureBlackbox (not served here): the SB* namespaces that ESprawozdania.XAdES uses.
// Its licence check stays in force: SetLicenseKey refuses every key. What lies behind that check
// keeps the plainest bodies that build, and an operation that would sign throws, naming this
// stand-in. TElWinCertStorage and TElX509Certificate, which are reached without a key, read the
// current user's system certificate stores.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SBUtils
{
    public static class __Global
    {
        public static void SetLicenseKey(string key)
        {
            // Every call throws here, whatever the key, while SecureBlackbox's SetLicenseKey
            // accepts a valid licence key.
            throw new UnauthorizedAccessException("SecureBlackbox (stand-in): the licence key was refused; this stand-in accepts no key.");
        }
    }
}

namespace SBXMLCore
{
    public class TElXMLDOMNode
    {
    }

    public class TElXMLDOMDocument
    {
        public bool WriteBOM { get; set; }
        public TElXMLDOMNode DocumentElement { get; private set; }

        public void LoadFromFile(string fileName)
        {
            // The file is never read: DocumentElement becomes an empty node whatever the file
            // holds, unlike the library, which parses the XML file into the document.
            DocumentElement = new TElXMLDOMNode();
        }

        public void SaveToFile(string fileName)
        {
            // Every call throws here, where the library writes the document to the file.
            throw new NotSupportedException("SecureBlackbox (stand-in) writes no signed documents.");
        }
    }
}

namespace SBXMLTransform
{
    public class TElXMLTransform
    {
    }

    public class TElXMLNamespaceMap
    {
        public void AddNamespace(string prefix, string uri)
        {
        }
    }

    public class TElXMLXPathTransform : TElXMLTransform
    {
        public TElXMLNamespaceMap NamespaceMap { get; } = new TElXMLNamespaceMap();
        public string XPath { get; set; }
    }

    public class TElXMLC14NTransform : TElXMLTransform
    {
    }
}

namespace SBX509
{
    /// <summary>
    /// A certificate of a system store: its DER bytes and whether its private key is there to sign.
    /// </summary>
    public class TElX509Certificate
    {
        public TElX509Certificate()
        {
        }

        internal TElX509Certificate(X509Certificate2 certificate)
        {
            CertificateBinary = certificate.RawData;
            PrivateKeyExists = certificate.HasPrivateKey;
            var usage = certificate.Extensions["2.5.29.15"] as X509KeyUsageExtension;
            CanSign = usage == null || (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;
        }

        public byte[] CertificateBinary { get; }
        public bool CanSign { get; }
        public bool PrivateKeyExists { get; }
    }
}

namespace SBCustomCertStorage
{
    public class TElCustomCertStorage
    {
        /// <summary>
        /// Empty body: the certificate is not kept, unlike the library's memory storage, which adds
        /// it to its list.
        /// </summary>
        public void Add(SBX509.TElX509Certificate certificate, bool copyPrivateKey)
        {
        }
    }

    public class TElMemoryCertStorage : TElCustomCertStorage
    {
    }
}

namespace SBWinCertStorage
{
    /// <summary>
    /// The names of the system stores a storage reads.
    /// </summary>
    public class TElStringList : List<string>
    {
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }
    }

    /// <summary>
    /// The certificates of the current user's system stores named in SystemStores ("MY" is the
    /// personal store), read when they are asked for.
    /// </summary>
    public class TElWinCertStorage : SBCustomCertStorage.TElCustomCertStorage
    {
        public TElStringList SystemStores { get; } = new TElStringList();

        private List<SBX509.TElX509Certificate> Read()
        {
            var certificates = new List<SBX509.TElX509Certificate>();
            foreach (var name in SystemStores)
            {
                var store = new X509Store(name.Equals("MY", StringComparison.OrdinalIgnoreCase) ? "My" : name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates)
                    certificates.Add(new SBX509.TElX509Certificate(certificate));
                store.Close();
            }
            return certificates;
        }

        public int Count => Read().Count;

        public SBX509.TElX509Certificate get_Certificates(int index)
        {
            return Read()[index];
        }
    }
}

namespace SBXMLSec
{
    public class TElXMLTransformChain : List<SBXMLTransform.TElXMLTransform>
    {
    }

    public class TElXMLReference
    {
        public TElXMLTransformChain TransformChain { get; } = new TElXMLTransformChain();
        public string URI { get; set; }
        public string ID { get; set; }
        public short DigestMethod { get; set; }
        public SBXMLCore.TElXMLDOMNode URINode { get; set; }
    }

    public class TElXMLKeyInfoData
    {
    }

    public class TElXMLKeyInfoX509Data : TElXMLKeyInfoData
    {
        public TElXMLKeyInfoX509Data(bool ownCertificate)
        {
        }

        public SBX509.TElX509Certificate Certificate { get; set; }
        public bool IncludeKeyValue { get; set; }
        public short IncludeDataParams { get; set; }
    }

    public class TElXMLSigPropRef
    {
        public short DigestMethod { get; set; }
    }

    public class TElXMLSignedInfo
    {
        public TElXMLSigPropRef SigPropRef { get; } = new TElXMLSigPropRef();
    }

    public class TElXMLSignature
    {
        public TElXMLSignedInfo SignedInfo { get; } = new TElXMLSignedInfo();
    }
}

namespace SBXMLAdES
{
    public class TElXMLObjectIdentifier
    {
        public string Identifier { get; set; }
    }

    public class TElXMLCommitmentTypeIndication
    {
        public TElXMLCommitmentTypeIndication(short version)
        {
        }

        public TElXMLObjectIdentifier CommitmentTypeId { get; } = new TElXMLObjectIdentifier();
    }

    public class TElXMLDataObjectFormat
    {
        public TElXMLDataObjectFormat(short version)
        {
        }

        public string ObjectReference { get; set; }
        public string MimeType { get; set; }
    }

    public class TElXMLSignedDataObjectProperties
    {
        public TElXMLSignedDataObjectProperties(short version)
        {
        }

        public List<TElXMLCommitmentTypeIndication> CommitmentTypeIndications { get; } = new List<TElXMLCommitmentTypeIndication>();
        public List<TElXMLDataObjectFormat> DataObjectFormats { get; } = new List<TElXMLDataObjectFormat>();
    }

    public class TElXMLSignedProperties
    {
        public TElXMLSignedDataObjectProperties SignedDataObjectProperties { get; set; }
    }

    public class TElXMLQualifyingProperties
    {
        public TElXMLSignedProperties SignedProperties { get; } = new TElXMLSignedProperties();
    }
}

namespace SBXMLAdESIntf
{
    public class TElXAdESSigner : IDisposable
    {
        public short XAdESVersion { get; set; }
        public SBCustomCertStorage.TElCustomCertStorage SigningCertificates { get; set; }
        public DateTime SigningTime { get; set; }
        public SBXMLAdES.TElXMLQualifyingProperties QualifyingProperties { get; } = new SBXMLAdES.TElXMLQualifyingProperties();

        public void Generate()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace SBXMLSig
{
    public class TElXMLSigProcessor : IDisposable
    {
        public SBXMLSec.TElXMLKeyInfoData KeyData { get; set; }
        public SBXMLSec.TElXMLSignature Signature { get; } = new SBXMLSec.TElXMLSignature();

        public void Dispose()
        {
        }
    }

    public class TElXMLSigner : TElXMLSigProcessor
    {
        public SBXMLAdESIntf.TElXAdESSigner XAdESProcessor { get; set; }
        public short CanonicalizationMethod { get; set; }
        public short SignatureMethodType { get; set; }
        public short SignatureMethod { get; set; }
        public List<SBXMLSec.TElXMLReference> References { get; } = new List<SBXMLSec.TElXMLReference>();

        /// <summary>
        /// Empty body: no digest is computed for any reference, unlike the library, which computes
        /// them.
        /// </summary>
        public void UpdateReferencesDigest()
        {
        }

        public void GenerateSignature()
        {
            // Every call throws here, where the library computes the signature.
            throw new NotSupportedException("SecureBlackbox (stand-in) makes no signatures.");
        }

        /// <summary>
        /// Empty body: nothing is added to the node, while the library inserts the signature
        /// element into it.
        /// </summary>
        public void SaveEnveloped(SBXMLCore.TElXMLDOMNode node)
        {
        }
    }
}
