/*
 * XML-serializable shape of an XML-signature SignatureProperties block. It holds one
 * SignatureProperty with Id and Target attributes and a SigningTime element. The xmlns attribute
 * is mapped as an ordinary string property.
 */
using System.Xml.Serialization;

namespace renviNex.EInvoiceSign.Model
{
    [XmlRoot(ElementName = "SignatureProperty")]
    public class SignatureProperty
    {
        [XmlElement(ElementName = "SigningTime")]
        public string SigningTime { get; set; }
        [XmlAttribute(AttributeName = "Id")]
        public string Id { get; set; }
        [XmlAttribute(AttributeName = "Target")]
        public string Target { get; set; }
    }

    [XmlRoot(ElementName = "SignatureProperties")]
    public class SignatureProperties
    {
        [XmlElement(ElementName = "SignatureProperty")]
        public SignatureProperty SignatureProperty { get; set; }
        [XmlAttribute(AttributeName = "xmlns")]
        public string Xmlns { get; set; }
    }
}
