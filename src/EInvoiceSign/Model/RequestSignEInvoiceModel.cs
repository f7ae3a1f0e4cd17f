/*
 * Access data plus the ids of the invoices whose hashes are fetched.
 */
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class RequestSignEInvoiceModel : AccessApiInfo
    {
        public IList<string> EInvoiceIds { get; set; }
    }
}
