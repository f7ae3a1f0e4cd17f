/*
 * AccessApiInfo plus a list of signed hashes, which the constructor leaves null.
 */
using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class WrapEInvoicesModel : AccessApiInfo
    {
        public WrapEInvoicesModel()
        {
        }

        public IList<HashEInvoice> SignedEInvoices { get; set; }
    }
}
