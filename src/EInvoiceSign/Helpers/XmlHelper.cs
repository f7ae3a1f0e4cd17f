/*
 * Small XML and base64 utilities shared by the signing and API helpers.
 */
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace renviNex.EInvoiceSign.Helpers
{
    public static class XmlHelper
    {
        /// <summary>
        /// Each value passes through SecurityElement.Escape so characters such as &amp; or &lt;
        /// cannot break the markup; the Content element's Id SigningData is what SignXml
        /// references.
        /// </summary>
        public static string BuildXml(string entity, string api, string token)
        {
            return $"<?xml version=\"1.0\" encoding=\"utf-8\"?><Invoice><Content Id=\"SigningData\"><EntityName>{SecurityElement.Escape(entity)}</EntityName><Api>{SecurityElement.Escape(api)}</Api><Token>{SecurityElement.Escape(token)}</Token></Content></Invoice>";
        }

        /// <summary>
        /// Writes indented output with no declaration; the empty namespace set stops XmlSerializer
        /// from adding xsi and xsd namespace declarations.
        /// </summary>
        public static string SerializeWithoutProlog(object dataToSerialize)
        {
            var xmlSettings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true
            };

            var emptyNs = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            using (var stringWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
                {
                    var serializer = new XmlSerializer(dataToSerialize.GetType());
                    serializer.Serialize(xmlWriter, dataToSerialize, emptyNs);
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Null yields null; otherwise the output includes a declaration, which a StringWriter
        /// labels utf-16.
        /// </summary>
        public static string Serialize(object dataToSerialize)
        {
            if (dataToSerialize == null)
            {
                return null;
            }

            using (var stringWriter = new StringWriter())
            {
                var xmlSerial = new XmlSerializer(dataToSerialize.GetType());
                xmlSerial.Serialize(stringWriter, dataToSerialize);
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Blank or whitespace text returns default(T) instead of throwing.
        /// </summary>
        public static T Deserialize<T>(string xmlText)
        {
            T model;
            if (string.IsNullOrWhiteSpace(xmlText))
            {
                return default;
            }

            using (var stringReader = new StringReader(xmlText))
            {
                var serializer = new XmlSerializer(typeof(T));
                model = (T)serializer.Deserialize(stringReader);
            }
            return model;
        }

        /// <summary>
        /// Extension that encodes text as UTF-8 and then base64, so that &lt;a/&gt; becomes
        /// PGEvPg==.
        /// </summary>
        public static string ConvertToBase64String(this string xml)
        {
            var data = Encoding.UTF8.GetBytes(xml);
            return System.Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses ConvertToBase64String; invalid base64 throws FormatException.
        /// </summary>
        public static string ConvertBase64StringToXml(string base64XML)
        {
            var data = System.Convert.FromBase64String(base64XML);
            return Encoding.UTF8.GetString(data);
        }
    }
}
