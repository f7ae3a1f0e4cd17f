/*
 * A queued e-invoice entry: its own id, entity name and id, customer id, hash, certificate text,
 * signed data and an AppendSigedDataToNode string.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class QueuedEInvoiceModel
    {
        public string Id { get; set; }
        public string EntityName { get; set; }
        public string EntityId { get; set; }
        public string CustomerId { get; set; }
        public string Hash { get; set; }
        public string X509Certificate2 { get; set; }
        public string SignedData { get; set; }
        public string AppendSigedDataToNode { get; set; }
    }
}
