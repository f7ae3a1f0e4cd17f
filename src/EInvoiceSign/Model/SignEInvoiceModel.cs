/*
 * Body posted by SyncQueuedEInvoice: client credentials plus queued invoices, with Data starting
 * as an empty list.
 */
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class SignEInvoiceModel : ClientSecretModel
    {
        public SignEInvoiceModel()
        {
            Data = new List<QueuedEInvoiceModel>();
        }

        public IList<QueuedEInvoiceModel> Data { get; set; }
        public string AccessToken { get; set; }
    }
}
