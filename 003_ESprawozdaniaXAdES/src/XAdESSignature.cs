/*
 * Produces enveloped XAdES signatures over XML documents by two separate routes, and reads back
 * the signatures a document already holds. The static signDocument overloads and PodpiszSBB use
 * the SecureBlackbox classes. They load the file, build one reference over the root with Signature
 * elements filtered out, attach the certificate that SelectCertificate finds in the current user's
 * MY store, add signed XAdES properties and write the signed file. The instance route wraps input
 * in XmlDocumentInfo, which keeps one copy with signatures and one without; signXml builds a
 * Microsoft.Xades XadesSignedXml over the copy with signatures and appends the result to it. The
 * static signDocumentMSXades overloads, signatureExists and GetSignaturesCertificates each create
 * a short-lived instance and either run that route or read its signature list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ESprawozdania.Wspolne.Klasy;
using Microsoft.Xades;
using SBUtils;
using SBWinCertStorage;
using SBXMLAdES;
using SBXMLSec;
using SBXMLSig;
using SBXMLTransform;
using SBX509;
using SBXMLCore;
using System.ComponentModel;
using SBXMLAdESIntf;
using SBCustomCertStorage;

namespace ESprawozdania.XAdES
{
    public class XAdESSignature
    {
        public static byte exitCode = 0x00;


        #region "Inserted Part"
        // Assume the certificate has been chosen for us by the user (this is the normal situation for user apps)
        public static void signDocument(string fileToSign, string saveToFile, IntPtr hWnd = default(IntPtr))
        {
            // Opens the Windows picker with hWnd as parent. A cancelled picker gives null, which
            // fails at x509Cert.Thumbprint inside the next overload's try and so comes back as
            // that overload's wrapped exception.
            X509Certificate2 x509Cert = GetSignerCertificate(hWnd);
            signDocument(fileToSign, saveToFile, x509Cert);
        }
        /// <summary>
        /// Signs with the SecureBlackbox classes and uses x509Cert only for its thumbprint:
        /// SelectCertificate looks the certificate up again so the library gets its own certificate
        /// object. Steps run in a fixed order: reference and key data, then the reference digest,
        /// then the XAdES properties, then the signature value, and only then is the signature
        /// written into the root element and the file saved. Any failure is logged and rethrown
        /// wrapped, and both signer objects are disposed in the finally block.
        /// </summary>
        public static void signDocument(string fileToSign, string saveToFile, X509Certificate2 x509Cert)
        {
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");

            SBXMLSig.TElXMLSigner signer = new SBXMLSig.TElXMLSigner();
            SBXMLAdESIntf.TElXAdESSigner xadesSigner = new SBXMLAdESIntf.TElXAdESSigner();
            signer.XAdESProcessor = xadesSigner;
            try
            {
                signer.CanonicalizationMethod = (short)3;
                SBXMLSec.TElXMLReference reference = new SBXMLSec.TElXMLReference();
                SBXMLTransform.TElXMLXPathTransform xpathTransform = new SBXMLTransform.TElXMLXPathTransform();
                xpathTransform.NamespaceMap.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                // Selects every node that is neither a ds:Signature element nor inside one, so
                // signatures already in the file, and the one inserted into the root below, do not
                // change this reference's digest.
                xpathTransform.XPath = "not(ancestor-or-self::ds:Signature)";
                reference.TransformChain.Add((SBXMLTransform.TElXMLTransform)xpathTransform);
                // Canonicalization runs after the XPath filter, so the digest is taken over the
                // filtered node set.
                reference.TransformChain.Add((SBXMLTransform.TElXMLTransform)new SBXMLTransform.TElXMLC14NTransform());
                // An empty URI refers to the whole document; URINode then points the reference at
                // the loaded root element.
                reference.URI = "";
                // A new GUID on each call keeps the id unique. dataObjectFormat later points at it
                // as "#RefId-" plus the GUID, so the id must be set before that step.
                reference.ID = "RefId-" + Guid.NewGuid().ToString();
                reference.DigestMethod = (short)3;
                SBXMLCore.TElXMLDOMDocument document = new SBXMLCore.TElXMLDOMDocument();
                document.LoadFromFile(fileToSign);
                // The output is written without a byte order mark.
                document.WriteBOM = false;
                reference.URINode = (SBXMLCore.TElXMLDOMNode)document.DocumentElement;
                signer.References.Add(reference);
                signer.SignatureMethodType = (short)0;
                signer.SignatureMethod = (short)3;
                SBXMLSec.TElXMLKeyInfoX509Data keyData = new SBXMLSec.TElXMLKeyInfoX509Data(true);
                string certThumbprint = x509Cert.Thumbprint;
                // The thumbprint of a real certificate is non-empty, so SelectCertificate shows no
                // picker here and only resolves the certificate in the stores.
                SBX509.TElX509Certificate certificate = XAdESSignature.SelectCertificate(ref certThumbprint, IntPtr.Zero);
                keyData.Certificate = certificate;
                // The certificate goes into KeyInfo while the separate key value is left out.
                keyData.IncludeKeyValue = false;
                keyData.IncludeDataParams = (short)8;
                ((SBXMLSig.TElXMLSigProcessor)signer).KeyData = (SBXMLSec.TElXMLKeyInfoData)keyData;
                // The document digest is taken here, after the reference and key data are complete
                // and before the XAdES properties and the signature value are generated below.
                signer.UpdateReferencesDigest();
                xadesSigner.XAdESVersion = (short)3;
                SBCustomCertStorage.TElMemoryCertStorage certStorage = new SBCustomCertStorage.TElMemoryCertStorage();
                ((SBCustomCertStorage.TElCustomCertStorage)certStorage).Add(certificate, false);
                xadesSigner.SigningCertificates = (SBCustomCertStorage.TElCustomCertStorage)certStorage;
                // SigningTime is UTC on this route, while addXadesObject on the instance route
                // uses local DateTime.Now.
                xadesSigner.SigningTime = DateTime.UtcNow;
                // Generate runs after certificate, version and time are set; the data object
                // properties below are attached after it and before GenerateSignature.
                xadesSigner.Generate();
                SBXMLAdES.TElXMLSignedDataObjectProperties dataObjectProperties = new SBXMLAdES.TElXMLSignedDataObjectProperties((short)3);
                SBXMLAdES.TElXMLCommitmentTypeIndication commitmentType = new SBXMLAdES.TElXMLCommitmentTypeIndication((short)3);
                // Marks the signature with the ETSI proof-of-approval commitment type; the
                // instance route writes the same identifier.
                commitmentType.CommitmentTypeId.Identifier = "http://uri.etsi.org/01903/v1.2.2#ProofOfApproval";
                dataObjectProperties.CommitmentTypeIndications.Add(commitmentType);
                xadesSigner.QualifyingProperties.SignedProperties.SignedDataObjectProperties = dataObjectProperties;
                SBXMLAdES.TElXMLDataObjectFormat dataObjectFormat = new SBXMLAdES.TElXMLDataObjectFormat((short)3);
                // Ties the text/xml MIME type to the document reference through its id, for
                // example "#RefId-" followed by the GUID set above.
                dataObjectFormat.ObjectReference = "#" + reference.ID;
                dataObjectFormat.MimeType = "text/xml";
                xadesSigner.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormats.Add(dataObjectFormat);
                signer.GenerateSignature();
                ((SBXMLSig.TElXMLSigProcessor)signer).Signature.SignedInfo.SigPropRef.DigestMethod = (short)3;
                // Inserts the signature inside the root element, where the XPath filter keeps it
                // out of the document digest.
                signer.SaveEnveloped(document.DocumentElement);
                document.SaveToFile(saveToFile);
            }
            catch (Exception ex)
            {
                ESprawozdania.Wspolne.Klasy.Logger.Loguj(ex);
                // The original exception is kept as InnerException after being logged.
                throw new Exception("Operacja została anulowana przez użytkownika lub wystąpił błąd przy podpisywaniu.", ex);
            }
            finally
            {
                signer.Dispose();
                xadesSigner.Dispose();
            }
        }

        //We have certificate from its Thumbprint
        public static void signDocument(string fileToSign, string saveToFile, string thumbprint)
        {
            // Same steps as the X509Certificate2 overload, except the thumbprint comes straight
            // from the caller; an empty thumbprint makes SelectCertificate open the picker with no
            // parent window.
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");

            SBXMLSig.TElXMLSigner signer = new SBXMLSig.TElXMLSigner();
            SBXMLAdESIntf.TElXAdESSigner xadesSigner = new SBXMLAdESIntf.TElXAdESSigner();
            signer.XAdESProcessor = xadesSigner;
            try
            {
                signer.CanonicalizationMethod = (short)3;
                SBXMLSec.TElXMLReference reference = new SBXMLSec.TElXMLReference();
                SBXMLTransform.TElXMLXPathTransform xpathTransform = new SBXMLTransform.TElXMLXPathTransform();
                xpathTransform.NamespaceMap.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                xpathTransform.XPath = "not(ancestor-or-self::ds:Signature)";
                reference.TransformChain.Add((SBXMLTransform.TElXMLTransform)xpathTransform);
                reference.TransformChain.Add((SBXMLTransform.TElXMLTransform)new SBXMLTransform.TElXMLC14NTransform());
                reference.URI = "";
                reference.ID = "RefId-" + Guid.NewGuid().ToString();
                reference.DigestMethod = (short)3;
                SBXMLCore.TElXMLDOMDocument document = new SBXMLCore.TElXMLDOMDocument();
                document.LoadFromFile(fileToSign);
                document.WriteBOM = false;
                reference.URINode = (SBXMLCore.TElXMLDOMNode)document.DocumentElement;
                signer.References.Add(reference);
                signer.SignatureMethodType = (short)0;
                signer.SignatureMethod = (short)3;
                SBXMLSec.TElXMLKeyInfoX509Data keyData = new SBXMLSec.TElXMLKeyInfoX509Data(true);
                // Copied into a local because SelectCertificate takes it by ref and may replace it
                // with the picker's choice.
                string certThumbprint = thumbprint;
                SBX509.TElX509Certificate certificate = XAdESSignature.SelectCertificate(ref certThumbprint, IntPtr.Zero);
                keyData.Certificate = certificate;
                keyData.IncludeKeyValue = false;
                keyData.IncludeDataParams = (short)8;
                ((SBXMLSig.TElXMLSigProcessor)signer).KeyData = (SBXMLSec.TElXMLKeyInfoData)keyData;
                signer.UpdateReferencesDigest();
                xadesSigner.XAdESVersion = (short)3;
                SBCustomCertStorage.TElMemoryCertStorage certStorage = new SBCustomCertStorage.TElMemoryCertStorage();
                ((SBCustomCertStorage.TElCustomCertStorage)certStorage).Add(certificate, false);
                xadesSigner.SigningCertificates = (SBCustomCertStorage.TElCustomCertStorage)certStorage;
                xadesSigner.SigningTime = DateTime.UtcNow;
                xadesSigner.Generate();
                SBXMLAdES.TElXMLSignedDataObjectProperties dataObjectProperties = new SBXMLAdES.TElXMLSignedDataObjectProperties((short)3);
                SBXMLAdES.TElXMLCommitmentTypeIndication commitmentType = new SBXMLAdES.TElXMLCommitmentTypeIndication((short)3);
                commitmentType.CommitmentTypeId.Identifier = "http://uri.etsi.org/01903/v1.2.2#ProofOfApproval";
                dataObjectProperties.CommitmentTypeIndications.Add(commitmentType);
                xadesSigner.QualifyingProperties.SignedProperties.SignedDataObjectProperties = dataObjectProperties;
                SBXMLAdES.TElXMLDataObjectFormat dataObjectFormat = new SBXMLAdES.TElXMLDataObjectFormat((short)3);
                dataObjectFormat.ObjectReference = "#" + reference.ID;
                dataObjectFormat.MimeType = "text/xml";
                xadesSigner.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormats.Add(dataObjectFormat);
                signer.GenerateSignature();
                ((SBXMLSig.TElXMLSigProcessor)signer).Signature.SignedInfo.SigPropRef.DigestMethod = (short)3;
                signer.SaveEnveloped(document.DocumentElement);
                document.SaveToFile(saveToFile);
            }
            catch (Exception ex)
            {
                ESprawozdania.Wspolne.Klasy.Logger.Loguj(ex);
                throw new Exception("Operacja została anulowana przez użytkownika lub wystąpił błąd przy podpisywaniu.", ex);
            }
            finally
            {
                signer.Dispose();
                xadesSigner.Dispose();
            }
        }



        /// <summary>
        /// Resolves a thumbprint to a SecureBlackbox certificate using two stores. The .NET
        /// CurrentUser MY store finds the certificate and checks that it has a private key, then
        /// the library's Windows storage over MY is searched for a certificate with the same DER
        /// bytes. Because the parameter is ref, an empty thumbprint is replaced by the picker's
        /// choice and the caller sees the new value. It throws when nothing matches the thumbprint,
        /// when there is no private key, when no byte match is found, or when the library object
        /// reports it cannot sign.
        /// </summary>
        public static SBX509.TElX509Certificate SelectCertificate(ref String thumbprint, IntPtr hWnd = default(IntPtr))
        {
            if (thumbprint.Length == 0)
                thumbprint = GetSignerCertificate(hWnd).Thumbprint;

            // Starts as an empty certificate and is replaced only when a byte-for-byte match is
            // found below.
            TElX509Certificate result = new TElX509Certificate();
            TElWinCertStorage certStorage = new TElWinCertStorage();
            // BeginUpdate and EndUpdate bracket the change, which leaves the system store list
            // holding only MY. EndUpdate sits in finally so the list is closed even if Clear or
            // Add throws.
            certStorage.SystemStores.BeginUpdate();
            try
            {
                certStorage.SystemStores.Clear();
                certStorage.SystemStores.Add(@"MY");
            }
            finally
            {
                certStorage.SystemStores.EndUpdate();
            }

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            X509Certificate2 certificate;
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly false returns a thumbprint match even if its chain does not validate;
                // the private key and CanSign checks below still apply.
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certificates.Count == 0)
                    throw new Exception("Na komputerze nie znaleziono poprawnego certyfikatu o odcisku palca: " + thumbprint + ". Zainstaluj certyfikat i sprawdź jego poprawność.");

                // Only the first match is used.
                certificate = certificates[0];

                
            }
            finally
            {
                store.Close();
            }
            if (!certificate.HasPrivateKey)
                throw new Exception("Podpisywanie nie powiodło się. Nieprawidłowy certyfikat podpisu.");

            // found is reset to true for each candidate and cleared only by a differing byte in a
            // candidate of equal length; on a full match the loop stops with result set to that
            // candidate.
            bool found = true;
            for (int i = 0; i < certStorage.Count; i++)
            {
                found = true;
                byte[] temp = certStorage.get_Certificates(i).CertificateBinary;
                // Certificates of different length cannot be equal, so the byte comparison runs
                // only on equal lengths.
                if (temp.Length == certificate.RawData.Length)
                {
                    for (int j = 0; j < certificate.RawData.Length; j++)
                    {
                        if (certificate.RawData[j] != temp[j])
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found)
                    {
                        result = certStorage.get_Certificates(i);
                        break;
                    }
                }
            }
            if (!found)
                throw new Exception("Nie można załadować certyfikatu: " + certificate.IssuerName.Name);

            // Final check on the library object, which is the one the signer actually receives.
            if (!result.CanSign || !result.PrivateKeyExists)
                throw new Exception("Nieprawidłowy certyfikat podpisu");
            return result;
        }



        #endregion



        /// <summary>
        /// Holds both copies of the input and the signature list read from it; each constructor
        /// sets it once.
        /// </summary>
        private XmlDocumentInfo documentToSign = null;
        public XmlDocumentInfo DocumentToSign
        {
            get
            {
                return this.documentToSign;
            }
        }
        /// <summary>
        /// Filled by the private constructors or by GetSignerCert; VerifySignature takes its key
        /// from here.
        /// </summary>
        private X509Certificate2 x509Certificate2 = null;
        /// <summary>
        /// Result of the last SignXMLXadesEnveloped call; signXml reads its XML right after
        /// signing.
        /// </summary>
        private XadesSignedXml xadesSignedXml = null;

        /// <summary>
        /// W konstruktorze nie będzie uruchamiane podpisywanie pliku, tylko ewentualnie jego weryfikacja.
        /// Żeby uruchomić pozyskiwanie podpisu należy uruchomić metodę signXml() i getSignedDocument().
        /// </summary>
        /// <param name="xmlDocumentToSign">dokument XMLowy (objętościowy lub obwiedniowy)</param>
        public XAdESSignature(XmlDocument xmlDocumentToSign)
        {
            // The input is reparsed into new documents, so signing never changes the XmlDocument
            // passed in.
            this.documentToSign = new XmlDocumentInfo(xmlDocumentToSign);
        }


        private XAdESSignature(XmlDocument xmlDocumentToSign, X509Certificate2 x509Cert)
        {
            // Also keeps x509Cert, which VerifySignature uses as its key source.
            this.x509Certificate2 = x509Cert;
            this.documentToSign = new XmlDocumentInfo(xmlDocumentToSign);
        }

        /// <summary>
        /// W konstruktorze nie będzie uruchamiane podpisywanie pliku, tylko ewentualnie jego weryfikacja.
        /// Żeby uruchomić pozyskiwanie podpisu należy uruchomić metodę signXml() i getSignedDocument().
        /// </summary>
        /// <param name="fileName">Plik do podpisania.</param>
        public XAdESSignature(string fileName)
        {
            // The file is read into both the signed and the unsigned copies.
            this.documentToSign = new XmlDocumentInfo(fileName);
        }

        private XAdESSignature(string fileName, X509Certificate2 x509Cert)
        {
            this.x509Certificate2 = x509Cert;
            this.documentToSign = new XmlDocumentInfo(fileName);
        }

        public void signXml()
        {
            // Passing null makes SignXMLXadesEnveloped open the certificate picker through
            // GetSignerCert.
            signXml(null);
        }

        /// <summary>
        /// Signs the copy that still holds the earlier signatures, so the digest covers them as
        /// the saved file does, then appends the new signature to that copy.
        /// </summary>
        public void signXml(X509Certificate2 x509Cert)
        {
            this.SignXMLXadesEnveloped(documentToSign.SignedDocument, x509Cert);
            // GetXml is read after ComputeSignature has filled in the digest and signature values.
            XmlElement signatureElement = this.xadesSignedXml.GetXml();
            // Besides appending the element, this adds a SignaturesCertificates entry, which is
            // what lets getSignedDocument return a document afterwards.
            this.documentToSign.addNewSignature(signatureElement);
        }

        /// <summary>
        /// Returns the copy holding all signatures, or null while the signature list is empty; for
        /// unsigned input that means until signXml has succeeded.
        /// </summary>
        public XmlDocument getSignedDocument()
        {
            if (this.signatureExists() == true)
                return this.documentToSign.SignedDocument;
            else
                return null;
        }


        public void saveToFile(string fileName)
        {
            // Saves the copy with signatures whether or not one exists; because the copy was
            // loaded with PreserveWhitespace, Save keeps its whitespace as parsed.
            this.documentToSign.SignedDocument.Save(fileName);
        }

        private bool signatureExists()
        {
            // Counts the signatures found at load plus those added by signXml.
            if (this.documentToSign.SignaturesCertificates.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Procedura podpisująca zgodnie z XAdES-Enveloped.
        /// </summary>
        /// 
        private void SignXMLXadesEnveloped(XmlDocument xmlDoc, X509Certificate2 x509Cert)
        {
            if (xmlDoc == null)
                throw new ArgumentException("xmlDoc");

            //Pozyskanie certyfikatu, wywołanie okna dialogowego windows umożliwiającego wybranie certyfikatu.
            if (x509Cert == null)
                x509Cert = GetSignerCert();
            // A cancelled picker leaves x509Cert null, which ends signing here before any XML is
            // built.
            if (x509Cert == null)
                throw new SignatureException("Nie wybrano certyfikatu.");

            try
            {
                //Generowanie dodatkowych id potrzebnych dla poprawności podpisu xades.
                //Id musi zaczynać się od cyfry lub "_", w innym wypadku rozpocznie się od nich zmienna losowa.
                string xadesSignId = "Id_" + Guid.NewGuid();
                // Every id below comes from one suffix. With xadesSignId "Id_g", the ids are
                // SignatureId_g, SignatureValueId_g, ReferenceId_g, SignedInfoId_g, KeyInfoId_g,
                // SignedPropertiesId_g and UnsignedPropertiesId_g.
                string referenceId = "Reference" + xadesSignId;

                // Bound to xmlDoc, which in signXml is the copy still holding earlier signatures,
                // so ComputeSignature digests that copy.
                xadesSignedXml = new XadesSignedXml(xmlDoc);
                // Must be set before addXadesObject, whose QualifyingProperties Target is "#" plus
                // this id.
                xadesSignedXml.Signature.Id = "Signature" + xadesSignId;
                xadesSignedXml.SignatureValueId = "SignatureValue" + xadesSignId;
                // GetRSAPrivateKey returns null for a certificate without an RSA private key;
                // ComputeSignature then fails, and the catch below wraps the error.
                xadesSignedXml.SigningKey = x509Cert.GetRSAPrivateKey();

                // Order matters: addSignedInfo puts the document reference at index 0, and
                // addXadesObject then rewrites the reference at index 1 through
                // replaceXadesObjectReference.
                addSignedInfo(referenceId, xadesSignId);
                createKeyInfo(xadesSignId, x509Cert);
                addXadesObject(referenceId, xadesSignId, x509Cert);

                // Computes the digests and the RSA-SHA256 signature value once the references,
                // KeyInfo and XAdES object are all in place.
                xadesSignedXml.ComputeSignature();
            }
            catch (Exception e)
            {
                ESprawozdania.Wspolne.Klasy.Logger.Loguj(e);
                throw new SignatureException("Operacja została anulowana przez użytkownika lub wystąpił błąd przy podpisywaniu.", e);
            }
        }




        private void createKeyInfo(string xadesSignId, X509Certificate2 x509Cert)
        {
            //Stworzenie właściwości KeyInfo, informacje o certyfikacie znajdą się pod ds:X509Data.
            var keyInfo = new KeyInfo
            {
                Id = "KeyInfo" + xadesSignId
            };
            // KeyInfoX509Data built from a certificate carries that certificate only, not its
            // chain.
            keyInfo.AddClause(new KeyInfoX509Data(x509Cert));
            xadesSignedXml.KeyInfo = keyInfo;
        }

        private void addSignedInfo(string referenceId, string xadesSignId)
        {
            // Uses RSA-SHA256 and inclusive C14N without comments; the id comes from the shared
            // suffix.
            var signedInfo = new SignedInfo
            {
                Id = "SignedInfo" + xadesSignId,
                SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
                CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl
            };

            //Wygenerowanie pierwszego obiektu reference, służy do podpisania dokumentu.
            var reference = new Reference("")
            {
                Id = referenceId,
                DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256"
            };
            // The enveloped transform drops only the Signature element that contains this
            // reference, so earlier signatures in the document stay inside the digest; C14N then
            // canonicalizes what remains.
            var signatureTransform = new XmlDsigEnvelopedSignatureTransform();
            var c14nTransform = new XmlDsigC14NTransform();
            reference.AddTransform(signatureTransform);
            reference.AddTransform(c14nTransform);

            xadesSignedXml.Signature.SignedInfo = signedInfo;
            signedInfo.AddReference(reference);
        }

        private void addXadesObject(string referenceId, string xadesSignId, X509Certificate2 x509Cert)
        {
            // GetSerialNumber returns the serial in little-endian order. Appending a zero byte as
            // the new most significant byte stops BigInteger from reading a high top bit as a
            // sign: the bytes 0x80 alone give -128, but with the extra byte they give 128, written
            // out in decimal.
            byte[] serialNumberBinaryData = x509Cert.GetSerialNumber();
            Array.Resize(ref serialNumberBinaryData, serialNumberBinaryData.Length + 1);
            var serialNumberUnsigned = new BigInteger(serialNumberBinaryData);

            //Stworzenie węzła Cert, wymagany przez standard XAdES.
            var cert = new Cert
            {
                IssuerSerial =
                             {
                                 X509IssuerName = x509Cert.IssuerName.Name,
                                 X509SerialNumber = serialNumberUnsigned.ToString()
                             },
                CertDigest =
                             {
                                 DigestValue = HashSHA256(x509Cert.RawData),
                                 DigestMethod = { Algorithm = "http://www.w3.org/2001/04/xmlenc#sha256" }
                             }
            };
            // Binds the qualifying properties to this signature through Target and gives
            // SignedProperties and UnsignedProperties ids from the shared suffix; SigningTime is
            // local time.
            var xadesObject = new XadesObject
            {
                QualifyingProperties =
                                         {
                                             Target = "#" + xadesSignedXml.Signature.Id,

                                             SignedProperties =
                                                                  {
                                                                      Id = "SignedProperties" + xadesSignId,
                                                                      SignedSignatureProperties =
                                                                                                    {
                                                                                                        SigningTime = DateTime.Now,
                                                                                                        SignaturePolicyIdentifier =
                                                                                                                                      {
                                                                                                                                          SignaturePolicyImplied =
                                                                                                                                              false
                                                                                                                                      }
                                                                                                    }
                                                                  },

                                             UnsignedProperties = { Id = "UnsignedProperties" + xadesSignId }
                                         }
            };

            // The signing certificate is listed by issuer name, decimal serial number and the
            // SHA-256 digest of its DER bytes.
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.CertCollection.Add(cert);

            // Points the text/xml format at the document reference by its id; the commitment type
            // marks proof of approval.
            var objectReference = new DataObjectFormat { ObjectReferenceAttribute = "#" + referenceId, MimeType = "text/xml" };
            var ctIndication = new CommitmentTypeIndication
            {
                CommitmentTypeId = { Identifier = new Identifier { IdentifierUri = "http://uri.etsi.org/01903/v1.2.2#ProofOfApproval" } }
            };
            xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Add(objectReference);
            xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties.CommitmentTypeIndicationCollection.Add(ctIndication);

            // Replaces the SignaturePolicyIdentifier set in the initializer above, so the value
            // written has SignaturePolicyImplied true.
            var signaturePolicyIndentifier = new SignaturePolicyIdentifier();
            signaturePolicyIndentifier.SignaturePolicyImplied = true;
            xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier =
                signaturePolicyIndentifier;

            // After this, RemoveAt(1) in replaceXadesObjectReference throws if SignedInfo holds
            // fewer than two references, and SignXMLXadesEnveloped wraps that error.
            this.xadesSignedXml.AddXadesObject(xadesObject);

            replaceXadesObjectReference();
        }

        /// <summary>
        /// Rebuilds the last reference in SignedInfo as a SHA-256 reference typed as
        /// SignedProperties, keeping its Id and Uri. The entry at index 1 is removed and the
        /// rebuilt one appended. With exactly two references, the document reference from
        /// addSignedInfo and one more, the second is swapped for its rebuilt copy and the order
        /// stays the same; with more than two, the removed entry and the copied one differ.
        /// </summary>
        private void replaceXadesObjectReference()
        {
            Reference lastReference = new Reference();

            // Leaves lastReference holding the last reference. On an empty collection it stays the
            // blank Reference created above.
            foreach (Reference reference in xadesSignedXml.SignedInfo.References)
            {
                lastReference = reference;
            }

            // Created with an empty URI, which the Uri initializer then overwrites with the copied
            // value.
            var signedPropertiesReference = new Reference("")
            {
                Id = lastReference.Id,
                DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256",
                Type = "http://uri.etsi.org/01903#SignedProperties",
                Uri = lastReference.Uri
            };

            xadesSignedXml.SignedInfo.References.RemoveAt(1);
            xadesSignedXml.AddReference(signedPropertiesReference);
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 digest used as the certificate digest in the XAdES Cert
        /// node; the provider is disposed after each call.
        /// </summary>
        private byte[] HashSHA256(byte[] bytes)
        {
            using (var sha256 = new SHA256CryptoServiceProvider())
            {
                return sha256.ComputeHash(bytes);
            }
        }

        /// <summary>
        /// Shows the picker over current user MY certificates valid now, with the process main
        /// window as parent, and returns the first selected one or null. It also overwrites the
        /// x509Certificate2 field, setting it to null when nothing is chosen.
        /// </summary>
        public X509Certificate2 GetSignerCert()
        {
            x509Certificate2 = null;

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly true also drops certificates whose chain does not validate, unlike
            // GetSignerCertificate, which passes false.
            X509Certificate2Collection coll = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            // MultiSelection lets the user pick several, but only the first in the result is kept.
            X509Certificate2Collection result = X509Certificate2UI.SelectFromCollection(coll, "Wybierz certyfikat podpisu",
                                                                                        "Wybierz certyfikat podpisu",
                                                                                        X509SelectionFlag.MultiSelection,
                                                                                        hwnd);
            if (result.Count > 0)
            {
                X509Certificate2Enumerator enumerator = result.GetEnumerator();
                enumerator.MoveNext();
                x509Certificate2 = enumerator.Current;
            }
            store.Close();

            return x509Certificate2;
        }

        /// <summary>
        /// Checks every element named ds:Signature against the RSA key of x509Certificate2 and
        /// reports the counts, loading each signature into the same XadesSignedXml before its
        /// check. With three signatures of which two verify, the result is "S[3:(T:2, F:1)]".
        /// </summary>
        private string VerifySignature(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
                throw new ArgumentException("xmlDoc");

            // The counters are bytes, so counts above 255 wrap around.
            byte cp = 0, cf = 0;
            //Pobranie klucza prywatnego z certyfikatu.
            RSA publicOnlyKey = x509Certificate2.GetRSAPrivateKey();

            XadesSignedXml signedXml = new XadesSignedXml(xmlDoc);

            //Pobranie listy podpisów w pliku.
            XmlNodeList nodeList = xmlDoc.GetElementsByTagName("ds:Signature");
            if (nodeList.Count > 0)
            {
                foreach (XmlNode node in nodeList)
                {
                    signedXml.LoadXml((XmlElement)node);
                    if (signedXml.CheckSignature(publicOnlyKey))//weryfikacja
                        cp++;
                    else
                        cf++;
                }
                return "S[" + (cp + cf).ToString() + ":(T:" + cp.ToString() + ", F:" + cf.ToString() + ")]";//S-signature
            }
            else
                return "no signature";
        }

        //Podpisywanie z wykorzystaniem klasy SignedXml z frameworka.
        public static XmlDocument signDocument(string fileToSign)
        {
            // Signs with a certificate chosen in the picker and returns the signed copy; the file
            // on disk is left unchanged.
            XAdESSignature xadesSignature = new XAdESSignature(fileToSign);
            xadesSignature.signXml();
            return xadesSignature.getSignedDocument();
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static XmlDocument signDocumentMSXades(string fileToSign, X509Certificate2 x509Cert)
        {
            // Signs with the given certificate; a null certificate makes signXml fall back to the
            // picker.
            XAdESSignature xadesSignature = new XAdESSignature(fileToSign);
            xadesSignature.signXml(x509Cert);
            return xadesSignature.getSignedDocument();
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static void signDocumentMSXades(string fileToSign, string saveToFile, X509Certificate2 x509Cert)
        {
            XAdESSignature xadesSignature = new XAdESSignature(fileToSign);
            xadesSignature.signXml(x509Cert);
            // An empty path signs without saving, and the signed document is then lost with the
            // instance.
            if (!saveToFile.Equals(""))
                xadesSignature.saveToFile(saveToFile);
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static XmlDocument signDocumentMSXades(XmlDocument xmlDocument)
        {
            XAdESSignature xadesSignature = new XAdESSignature(xmlDocument);
            xadesSignature.signXml();
            return xadesSignature.getSignedDocument();
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static XmlDocument signDocumentMSXades(XmlDocument xmlDocument, X509Certificate2 x509Cert)
        {
            XAdESSignature xadesSignature = new XAdESSignature(xmlDocument);
            xadesSignature.signXml(x509Cert);
            return xadesSignature.getSignedDocument();
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static void signDocumentMSXades(XmlDocument xmlDocument, string saveToFile, X509Certificate2 x509Cert)
        {
            XAdESSignature xadesSignature = new XAdESSignature(xmlDocument);
            xadesSignature.signXml(x509Cert);
            // Same empty-path rule as the file-based overload: nothing is written when saveToFile
            // is "".
            if (!saveToFile.Equals(""))
                xadesSignature.saveToFile(saveToFile);
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static void signDocumentMSXades(XmlDocument xmlDocument, string saveToFile)
        {
            XAdESSignature xadesSignature = new XAdESSignature(xmlDocument);
            xadesSignature.signXml();
            // The certificate comes from the picker; the save is skipped for an empty path.
            if (!saveToFile.Equals(""))
                xadesSignature.saveToFile(saveToFile);
        }

        //Podpisywanie z wykorzystaniem funkcji z biblioteki Microsoft.Xades
        public static void signDocumentMSXades(string fileToSign, string saveToFile)
        {
            XAdESSignature xadesSignature = new XAdESSignature(fileToSign);
            xadesSignature.signXml();
            // Picker-chosen certificate, file in and file out; an empty saveToFile skips writing.
            if (!saveToFile.Equals(""))
                xadesSignature.saveToFile(saveToFile);
        }

        /// <summary>
        /// Reports whether the document held any ds:Signature element when loaded. Loading builds
        /// both copies, so a signature that is not a direct child of the root makes the constructor
        /// throw instead of returning.
        /// </summary>
        public static bool signatureExists(XmlDocument xmlDocument)
        {
            XAdESSignature xadesSignature = new XAdESSignature(xmlDocument);
            if (xadesSignature.documentToSign.SignaturesCertificates.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Static picker over current user MY certificates valid now, parented to hWnd, returning
        /// the first selected certificate or null.
        /// </summary>
        public static X509Certificate2 GetSignerCertificate(IntPtr hWnd = default(IntPtr))
        {
            X509Certificate2 x509Certificate2 = null;

            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            // OpenExistingOnly alone also opens read-only, and fails rather than creating the
            // store if MY does not exist.
            store.Open(OpenFlags.OpenExistingOnly);
            // validOnly false keeps certificates within their validity dates even when their chain
            // does not validate.
            X509Certificate2Collection coll = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

            X509Certificate2Collection result = X509Certificate2UI.SelectFromCollection(coll, "Wybierz certyfikat podpisu",
                                                                                        "Wybierz certyfikat podpisu",
                                                                                        X509SelectionFlag.MultiSelection,
                                                                                        hWnd
                                                                                        );

            if (result.Count > 0)
            {
                X509Certificate2Enumerator enumerator = result.GetEnumerator();
                enumerator.MoveNext();
                x509Certificate2 = enumerator.Current;
            }

            store.Close();

            return x509Certificate2;
        }

        /// <summary>
        /// Entries come from the signatures removed from the unsigned copy at load, in document
        /// order.
        /// </summary>
        public static List<SignatureCertificate> GetSignaturesCertificates(XmlDocument xmlDocument)
        {
            XAdESSignature xadesSignature = new XAdESSignature(xmlDocument);
            return xadesSignature.DocumentToSign.SignaturesCertificates;
        }

        public static List<SignatureCertificate> GetSignaturesCertificates(string fileName)
        {
            // File errors surface as SignatureException from XmlDocumentInfo.
            XAdESSignature xadesSignature = new XAdESSignature(fileName);
            return xadesSignature.DocumentToSign.SignaturesCertificates;
        }

        /// <summary>
        /// Głowna cześć wywołania. Na tym etapie oczekuje na dwa parametry: plik wejściowy i plik, gdzie ma zostać zapisany plik wynikowy.
        /// </summary>
        public static void PodpiszSBB(string[] args)
        {
            if (args.Length < 2)
            {
                throw new Exception("Nie podano ścieżki do pliku źródłowego lub docelowego.");
            }

            string thumbprint = "";
            string fileToSign = args[0];
            string saveToFile = args[1];
            // The thumbprint is read only when exactly three arguments are given; with two, or
            // with four or more, it stays empty and SelectCertificate opens the picker.
            if (args.Length == 3)
                thumbprint = args[2];

            try
            {
                signDocument(fileToSign, saveToFile, thumbprint);
            }
            catch (Exception e)
            {
                ESprawozdania.Wspolne.Klasy.Logger.Loguj(e);
                throw new Exception("Nie podano ścieżki do pliku źródłowego lub docelowego.", e.InnerException);
            }
        }

        /// <summary>
        /// Holds two copies of the input. SignedDocument keeps existing signatures, is what gets
        /// signed and receives new ones. SourceXmlDocument has every signature removed.
        /// </summary>
        public class XmlDocumentInfo
        {
            /// <summary>
            /// Parsed with its signatures kept and exposed as SignedDocument; it is the copy that
            /// signXml signs and appends to.
            /// </summary>
            public XmlDocument orgXmlDocument;
            /// <summary>
            /// The same input with every root-level ds:Signature removed by extractSourceDocument;
            /// later signing never touches it.
            /// </summary>
            public XmlDocument sourceXmlDocument;
            /// <summary>
            /// One entry per signature: those removed at load, followed by those added through
            /// addNewSignature.
            /// </summary>
            private List<SignatureCertificate> signaturesCertificates;

            public XmlDocument SourceXmlDocument
            {
                get
                {
                    return this.sourceXmlDocument;
                }
            }
            public XmlDocument SignedDocument
            {
                get
                {
                    return this.orgXmlDocument;
                }
            }
            public List<SignatureCertificate> SignaturesCertificates
            {
                get
                {
                    return this.signaturesCertificates;
                }
            }

            public XmlDocumentInfo(XmlDocument xmlDocument)
            {
                // An empty InnerXml is rejected up front; otherwise the caller's markup is
                // reparsed into two independent copies.
                if (xmlDocument == null || xmlDocument.InnerXml.Equals(""))
                    throw new SignatureException("Niepoprawny dokument xml.");
                try
                {
                    this.orgXmlDocument = new XmlDocument();
                    // PreserveWhitespace keeps whitespace text nodes, which canonicalization
                    // includes in the digest.
                    this.orgXmlDocument.PreserveWhitespace = true;
                    this.orgXmlDocument.LoadXml(xmlDocument.InnerXml);

                    this.sourceXmlDocument = new XmlDocument();
                    this.sourceXmlDocument.PreserveWhitespace = true;
                    this.sourceXmlDocument.LoadXml(xmlDocument.InnerXml);

                    this.signaturesCertificates = new List<SignatureCertificate>();

                    // Must run after both copies and the list exist, because it removes from
                    // sourceXmlDocument and adds to the list.
                    this.extractSourceDocument();
                }
                catch (OutOfMemoryException)
                {
                    // Out-of-memory passes through unwrapped; every other failure, parse errors
                    // included, is logged and rethrown as SignatureException.
                    throw;
                }
                catch (Exception e)
                {
                    ESprawozdania.Wspolne.Klasy.Logger.Loguj(e);
                    throw new SignatureException("Operacje nie powiodła się. Wystąpił błąd: " + e.Message, e.InnerException);
                }
            }

            public XmlDocumentInfo(string xmlFileName)
            {
                if (xmlFileName == null || xmlFileName.Equals(""))
                    throw new SignatureException("Niepoprawny dokument xml.");
                try
                {
                    this.orgXmlDocument = new XmlDocument();
                    this.orgXmlDocument.PreserveWhitespace = true;
                    // The file is parsed twice, once for each copy.
                    this.orgXmlDocument.Load(xmlFileName);

                    this.sourceXmlDocument = new XmlDocument();
                    this.sourceXmlDocument.PreserveWhitespace = true;
                    this.sourceXmlDocument.Load(xmlFileName);

                    this.signaturesCertificates = new List<SignatureCertificate>();

                    this.extractSourceDocument();
                }
                catch (DirectoryNotFoundException e)
                {
                    // A missing directory or file gets its own message; other errors fall through
                    // to the general handler.
                    ESprawozdania.Wspolne.Klasy.Logger.Loguj(e);
                    throw new SignatureException("Niepoprawna ścieżka do pliku.");
                }
                catch (FileNotFoundException e)
                {
                    ESprawozdania.Wspolne.Klasy.Logger.Loguj(e);
                    throw new SignatureException("Plik nie istnieje.");
                }
                catch (Exception e)
                {
                    ESprawozdania.Wspolne.Klasy.Logger.Loguj(e);
                    throw new SignatureException("Operacje nie powiodła się. Wystąpił błąd: " + e.Message, e.InnerException);
                }
            }

            /// <summary>
            /// Repeatedly takes the first ds:Signature in the unsigned copy, detaches it from the
            /// root and records it, until none is left. The match is on the qualified name, so a
            /// signature under another prefix or a default namespace is neither removed nor
            /// recorded. RemoveChild on DocumentElement needs the signature to be a direct child of
            /// the root; a nested one makes it throw, and the constructors wrap that error.
            /// </summary>
            private void extractSourceDocument()
            {
                //Pobranie listy podpisów w pliku.
                XmlNodeList nodeList = this.sourceXmlDocument.GetElementsByTagName("ds:Signature");
                while (nodeList.Count > 0)
                {
                    XmlNode signatureNode = nodeList.Item(0);
                    XmlNode signatureOutNode = this.sourceXmlDocument.DocumentElement.RemoveChild(signatureNode);
                    this.signaturesCertificates.Add(new SignatureCertificate((XmlElement)signatureOutNode));
                    // The list is fetched again after each removal and Item(0) is taken each time,
                    // so the loop ends once no match remains.
                    nodeList = this.sourceXmlDocument.GetElementsByTagName("ds:Signature");
                }
            }

            private void extractSignatures()
            {
                this.signaturesCertificates.Clear();
                //Pobranie listy podpisów w pliku.
                XmlNodeList nodeList = this.orgXmlDocument.GetElementsByTagName("ds:Signature");
                //Parsowanie pojedynczych podpisów.
                foreach (XmlNode node in nodeList)
                {
                    this.signaturesCertificates.Add(new SignatureCertificate((XmlElement)node));
                }
            }

            public void addNewSignature(XmlElement xmlDigitalSignature)
            {
                // Null, or an element with no inner content, is refused before anything changes.
                if (xmlDigitalSignature == null || xmlDigitalSignature.InnerXml.Equals(""))
                    throw new SignatureException("Dokument nie został poprawnie podpisany.");
                // ImportNode makes a deep copy owned by SignedDocument, which AppendChild requires
                // when the element comes from another document; the list entry is then built from
                // the passed element.
                this.SignedDocument.DocumentElement.AppendChild(this.SignedDocument.ImportNode(xmlDigitalSignature, true));
                this.signaturesCertificates.Add(new SignatureCertificate(xmlDigitalSignature));
            }
        }
    }
}
