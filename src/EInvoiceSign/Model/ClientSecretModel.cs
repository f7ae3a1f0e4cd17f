/*
 * XML-serializable client credentials under a ClientSecret root: client id, secret, certificate
 * serial number and the certificate in Base64. The inner secret element has the same name as the
 * root.
 */
using System.Xml.Serialization;

namespace renviNex.EInvoiceSign.Model
{
    [XmlRoot(ElementName = "ClientSecret")]
    public class ClientSecretModel
    {
        [XmlElement(ElementName = "ClientId")]
        public string ClientId { get; set; }
        [XmlElement(ElementName = "ClientSecret")]
        public string ClientSecret { get; set; }
        [XmlElement(ElementName = "SerialNumber")]
        public string SerialNumber { get; set; }
        [XmlElement(ElementName = "CertBase64")]
        public string CertBase64 { get; set; }
    }
}
