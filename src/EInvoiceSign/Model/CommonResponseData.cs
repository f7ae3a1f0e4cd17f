/*
 * JSON response body whose "data" array holds ItemData entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class CommonResponseData
    {
        [JsonProperty("data")]
        public List<ItemData> Data { get; set; }
    }
}
