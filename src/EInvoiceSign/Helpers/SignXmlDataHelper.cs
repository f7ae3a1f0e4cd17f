/*
 * Produces enveloped XML digital signatures in two styles. The SignRawXml and SignXml overloads
 * load a raw or base64 XML string and sign it with the certificate's private key, referencing the
 * element with Id SigningData plus a signing-time object, with algorithms matched to the
 * certificate. The ExecSign methods take a separate RSA key and certificate, let the caller choose
 * the referenced Id and insertion XPath, and return null on any exception. Both styles return the
 * whole document's outer XML.
 */
#region Using Directives

using renviNex.EInvoiceSign.Model;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

#endregion Using Directives

namespace renviNex.EInvoiceSign.Helpers
{
    public class SignXmlDataHelper
    {
        /// <summary>
        /// Signs the loaded document in place and returns its text; a null appendNode puts the
        /// signature under the root element.
        /// </summary>
        public static string SignRawXml(X509Certificate2 cert, string xml, string appendNode)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            SignXml(cert, document, appendNode);
            return document.OuterXml;
        }

        /// <summary>
        /// The input must be base64 of UTF-8 XML; otherwise this behaves as SignRawXml does.
        /// </summary>
        public static string SignXml(X509Certificate2 cert, string base64Xml, string appendNode)
        {
            var xmlBytes = Convert.FromBase64String(base64Xml);
            var xml = Encoding.UTF8.GetString(xmlBytes);
            var document = new XmlDocument();
            document.LoadXml(xml);
            SignXml(cert, document, appendNode);
            return document.OuterXml;
        }

        public static XmlElement SignXml(X509Certificate2 cert, XmlDocument xmlDoc, string appendNode)
        {
            // RSA-SHA1 and SHA-1 digests are chosen only when the certificate's signature
            // algorithm friendly name equals sha1RSA in any letter case; every other certificate,
            // including one with a null friendly name, gets RSA-SHA256 and SHA-256.
            var signatureMethod = (cert.SignatureAlgorithm.FriendlyName ?? "").ToLower() == "sha1rsa" ? "http://www.w3.org/2000/09/xmldsig#rsa-sha1" : "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            var digestMethod = (cert.SignatureAlgorithm.FriendlyName ?? "").ToLower() == "sha1rsa" ? "http://www.w3.org/2000/09/xmldsig#sha1" : "http://www.w3.org/2001/04/xmlenc#sha256";

            //Access the certificate's private key.
            AsymmetricAlgorithm key = cert.PrivateKey;
            SignedXml signedXml = new SignedXml(xmlDoc)
            {
                SigningKey = key,
                SignedInfo =
                {
                    SignatureMethod = signatureMethod
                }
            };
            // The reference targets the element with Id SigningData, and the enveloped transform
            // leaves the Signature itself out of that digest, so inserting it afterwards does not
            // change the hash.
            var reference = new Reference
            {
                Uri = "#SigningData",
                DigestMethod = digestMethod
            };
            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);

            // Set key info
            KeyInfo keyInfo = new KeyInfo();
            // KeyInfo carries both the subject name and the certificate, so the public key can be
            // read from the signature.
            KeyInfoX509Data keyInfoX509 = new KeyInfoX509Data();
            keyInfoX509.AddSubjectName(cert.Subject);
            keyInfoX509.AddCertificate(cert);
            keyInfo.AddClause(keyInfoX509);
            signedXml.KeyInfo = keyInfo;

            // Add properties signature
            string xmlSignatureProperties = GetXmlSignatureProperties();
            // The signing-time properties are parsed into nodes and embedded as an Object with Id
            // SigningTime, which the second reference targets.
            DataObject dataObject = new DataObject
            {
                Data = GetSignatureProperties(xmlSignatureProperties),
                Id = "SigningTime"
            };
            signedXml.AddObject(dataObject);

            Reference reference2 = new Reference();
            reference2.Uri = "#SigningTime";
            byte[] bytes = Encoding.UTF8.GetBytes(xmlSignatureProperties);
            byte[] value = SHA256.Create().ComputeHash(bytes);

            reference2.DigestValue = value;
            reference2.DigestMethod = digestMethod;
            signedXml.AddReference(reference2);

            signedXml.ComputeSignature();
            XmlElement node = signedXml.GetXml();
            // With no XPath the signature goes under the root and any leading declaration is
            // removed; with one, it is appended to the first matching node and the declaration
            // stays.
            if (string.IsNullOrWhiteSpace(appendNode))
            {
                xmlDoc.DocumentElement?.AppendChild(xmlDoc.ImportNode(node, deep: true));
                if (xmlDoc.FirstChild is XmlDeclaration)
                    xmlDoc.RemoveChild(xmlDoc.FirstChild);
            }
            else
            {
                var signNode = xmlDoc.ImportNode(node, deep: true);
                xmlDoc.SelectSingleNode(appendNode).AppendChild(signNode);
            }
            // The returned element is the signature as SignedXml built it, not the copy imported
            // into xmlDoc.
            return node;
        }

        public static string ExecSignRawXml(RSA Key, X509Certificate MSCert, string rawXml, string signPathNode = null, string signDataId = "SigningData")
        {
            var document = new XmlDocument { PreserveWhitespace = false };
            document.LoadXml(rawXml);

            return ExecSignData(Key, MSCert, document, signPathNode, signDataId);
        }

        public static string ExecSignBase64Xml(RSA Key, X509Certificate MSCert, string base64Xml, string signPathNode, string signDataId = "SigningData")
        {
            var xmlBytes = Convert.FromBase64String(base64Xml);
            var xml = Encoding.UTF8.GetString(xmlBytes);
            var document = new XmlDocument { PreserveWhitespace = false };
            document.LoadXml(xml);

            return ExecSignData(Key, MSCert, document, signPathNode, signDataId);
        }

        /// <summary>
        /// The Signature Id is fixed to SignatureId, which the SignatureProperty Target points to.
        /// Any failure, such as a missing signDataId element or an XPath that matches nothing, is
        /// caught and returned as null.
        /// </summary>
        public static string ExecSignData(RSA Key, X509Certificate MSCert, XmlDocument document, string signPathNode, string signDataId = "SigningData")
        {
            try
            {
                var nsm = new XmlNamespaceManager(document.NameTable);

                SignedXml signedXml = new SignedXml(document) { SigningKey = Key, Signature = { Id = "SignatureId" } };

                Reference reference = new Reference();
                reference.Uri = "#" + signDataId;
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);

                // Set key info
                var keyInfo = new KeyInfo();
                KeyInfoX509Data keyInfoX509 = new KeyInfoX509Data(MSCert);
                keyInfoX509.AddSubjectName(MSCert.Subject);
                keyInfo.AddClause(keyInfoX509);

                signedXml.KeyInfo = keyInfo;

                // Set references
                XmlElement xmlSignatureProperties = document.CreateElement("SignatureProperties", "");
                DataObject dataObject = new DataObject()
                {
                    Id = "SigningTimeId",
                    Data = xmlSignatureProperties.SelectNodes(".")
                };
                signedXml.AddObject(dataObject);
                Reference reference2 = new Reference();
                reference2.Uri = "#SigningTimeId";
                signedXml.AddReference(reference2);

                XmlElement xmlSignatureProperty = document.CreateElement("SignatureProperty");

                xmlSignatureProperty.SetAttribute("Id", "SignatureProperty");
                xmlSignatureProperty.SetAttribute("Target", "#" + signedXml.Signature.Id);

                xmlSignatureProperties.AppendChild(xmlSignatureProperty);

                XmlElement xmlSigningTime = document.CreateElement("SigningTime");

                // Signing time is local time in sortable yyyy-MM-ddTHH:mm:ss form, with no
                // time-zone offset.
                xmlSigningTime.InnerText = $"{DateTime.Now:s}";
                xmlSignatureProperty.AppendChild(xmlSigningTime);

                signedXml.ComputeSignature();

                XmlElement signElement = signedXml.GetXml();

                if (string.IsNullOrWhiteSpace(signPathNode))
                {
                    document.DocumentElement?.AppendChild(document.ImportNode(signElement, deep: true));
                }
                else
                {
                    document.SelectSingleNode(signPathNode, nsm).AppendChild(document.ImportNode(signedXml.GetXml(), deep: true));
                }

                // Unlike SignXml, the declaration is dropped in both insertion cases.
                if (document.FirstChild is XmlDeclaration)
                    document.RemoveChild(document.FirstChild);

                return document.OuterXml;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the signing-time properties with no declaration or namespace attributes; Target
        /// is the fixed text #Signature.
        /// </summary>
        public static string GetXmlSignatureProperties()
        {
            return XmlHelper.SerializeWithoutProlog(new SignatureProperties
            {
                Xmlns = "",
                SignatureProperty = new SignatureProperty
                {
                    Id = "SignatureProperty-SigningTime",
                    Target = "#Signature",
                    SigningTime = DateTime.Now.ToString("s")
                }
            });
        }

        /// <summary>
        /// Returns the child nodes of a new document, which for the serialized properties is the
        /// single root element.
        /// </summary>
        public static XmlNodeList GetSignatureProperties(string signatureXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(signatureXml);
            return doc.ChildNodes;
        }
    }
}
