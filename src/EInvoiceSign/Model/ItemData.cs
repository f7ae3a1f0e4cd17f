/*
 * JSON item with an id, binary data and text content. Newtonsoft maps the byte array to and from a
 * Base64 string.
 */
using Newtonsoft.Json;

namespace renviNex.EInvoiceSign.Model
{
    public class ItemData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("data")]
        public byte[] Data { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
