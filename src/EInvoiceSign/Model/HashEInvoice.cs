/*
 * One entity's id, name and hash; SyncDataService replaces Hash with its signed Base64 XML.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class HashEInvoice
    {
        public string EntityId { get; set; }
        public string EntityName { get; set; }
        public string Hash { get; set; }
    }
}
