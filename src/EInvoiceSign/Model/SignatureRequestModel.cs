/*
 * JSON body whose accessRequestData string SignDocumentService parses into a RequestAccessApi.
 */
using Newtonsoft.Json;

namespace renviNex.EInvoiceSign.Model
{
    public class SignatureRequestModel
    {
        [JsonProperty("accessRequestData")]
        public string AccessRequestData { get; set; }
    }
}
