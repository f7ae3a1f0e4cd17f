/*
 * Same shape as BulkHashEInvoice: access data plus a hash list.
 */
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class BulkSignEInvoice : AccessApiInfo
    {
        public IList<HashEInvoice> HashEInvoices { get; set; }
    }
}
