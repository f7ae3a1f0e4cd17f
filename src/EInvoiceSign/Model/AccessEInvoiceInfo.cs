/*
 * Holds a tax number, tenant and client credentials, and the endpoint URLs for getting access
 * tokens and for fetching and signing queued e-invoices.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class AccessEInvoiceInfo
    {
        public string TaxNumber { get; set; }
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string GetAccessTokenApi { get; set; }
        public string GetQueuedEInvoiceApi { get; set; }
        public string SignQueuedEInvoiceApi { get; set; }

        public string GetAccessTokenAndExpireTimeApi { get; set; }
    }
}
