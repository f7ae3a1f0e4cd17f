/*
 * Adds a list of invoice hashes to the shared access data.
 */
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class BulkHashEInvoice : AccessApiInfo
    {
        public IList<HashEInvoice> HashEInvoices { get; set; }
    }
}
