/*
 * XML-serializable token response under an AccessTokenResult root: access token, refresh token and
 * expiry. All three are strings, unlike AccessToken's DateTime expiry.
 */
using System.Xml.Serialization;

namespace renviNex.EInvoiceSign.Model
{
    [XmlRoot(ElementName = "AccessTokenResult")]
    public class AccessTokenResult
    {
        [XmlElement(ElementName = "AccessToken")]
        public string AccessToken { get; set; }
        [XmlElement(ElementName = "RefreshToken")]
        public string RefreshToken { get; set; }
        [XmlElement(ElementName = "ExpireDateTime")]
        public string ExpireDateTime { get; set; }
    }
}
