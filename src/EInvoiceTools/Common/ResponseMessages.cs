/*
 * Carries a JSON reply made of a status flag, a message and a string payload, serialized under
 * lowercase names.
 */
using Newtonsoft.Json;

namespace renviNex.EInvoiceTools.Common
{
    public class ResponseMessages
    {
        [JsonProperty("status")]
        public bool Status { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("data")]
        public string Data { get; set; }
    }
}
