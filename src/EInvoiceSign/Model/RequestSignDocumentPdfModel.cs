/*
 * Access data plus the document id and whether the seller signs.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class RequestSignDocumentPdfModel : AccessApiInfo
    {
        public string DocumentId { get; set; }
        public bool IsSeller { get; set; }

    }
}
