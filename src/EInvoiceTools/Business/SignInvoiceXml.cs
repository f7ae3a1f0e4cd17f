using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace renviNex.EInvoiceTools.Business
{
    public class SignInvoiceXml
    {
        /// <summary>
        /// hàm thực hiện  ký nội dung hóa đơn
        /// </summary>
        /// <param name="data">data gốc</param>
        /// <param name="signDataId">phân biệt nội dung thông báo hay hóa đơn</param>
        /// <param name="signPathNode">đường dẫn node ký đảm bảo thứ tự dữ liệu xml trước khi ký</param>
        /// <param name="Key">PrivateKey</param>
        /// <param name="MSCert">mã hóa chứng thư số</param>
        /// <returns></returns>
        public static byte[] ExecSignData(byte[] data, string signDataId, string signPathNode, RSA Key,
            X509Certificate MSCert)
        {
            try
            {

                // Create a new XML document and an XmlNamespaceManager with default namespace mapping.
                var doc = new XmlDocument { PreserveWhitespace = false, XmlResolver = null };
                // Load an XML document for signing.
                using (var ms = new MemoryStream(data))
                    doc.Load(ms);

                var nsmgr = new XmlNamespaceManager(doc.NameTable);

                // Create a SignedXml object.
                var signedXml = new SignedXml(doc);

                // Add the key to the SignedXml document. 
                signedXml.SigningKey = Key;

                signedXml.Signature.Id = "SignatureId";

                // Create a reference to be signed.
                var reference = new Reference { Uri = "#_" + signDataId };

                // Add an enveloped transformation to the reference.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

                signedXml.AddReference(reference);



                // Create a new KeyInfo object.
                var myKeyInfo = new KeyInfo();

                // Load the certificate into a KeyInfoX509Data object
                // and add it to the KeyInfo object.
                var myKeyInfoX509Data = new KeyInfoX509Data(MSCert);
                myKeyInfoX509Data.AddSubjectName(MSCert.Subject);

                myKeyInfo.AddClause(myKeyInfoX509Data);

                // Add the KeyInfo object to the SignedXml object.
                signedXml.KeyInfo = myKeyInfo;

                // Add an object to the signature.
                var xmlSignatureProperties = doc.CreateElement("SignatureProperties", "");

                var myDataObject = new DataObject { Id = "SigningTimeId", Data = xmlSignatureProperties.SelectNodes(".") };
                signedXml.AddObject(myDataObject);

                // Now we reference it
                var reference2 = new Reference { Uri = "#SigningTimeId" };
                signedXml.AddReference(reference2);

                var xmlSignatureProperty = doc.CreateElement("SignatureProperty");
                xmlSignatureProperty.SetAttribute("Id", "SignatureProperty");
                xmlSignatureProperty.SetAttribute("Target", "#" + signedXml.Signature.Id);
                xmlSignatureProperties.AppendChild(xmlSignatureProperty);

                var xmlSigningTime = doc.CreateElement("SigningTime");
                xmlSigningTime.InnerText = $"{DateTime.Now:s}";
                xmlSignatureProperty.AppendChild(xmlSigningTime);

                signedXml.ComputeSignature();

                //import nội dung ký vào nó theo đường dẫn đã định từ trước

                doc.SelectSingleNode(signPathNode, nsmgr)
                    .AppendChild(doc.ImportNode(signedXml.GetXml(), true));

                //loại bỏ xml:version='1.0' bị thằng c#tự viết trên cùng khi mình tạo node xml;
                if (doc.FirstChild is XmlDeclaration)
                    doc.RemoveChild(doc.FirstChild);

                var signedData = doc.OuterXml;
                Console.WriteLine(signedData);

                return Encoding.UTF8.GetBytes(signedData);
            }
            catch (Exception)
            {
                return null;
            }

        }


    }
}
