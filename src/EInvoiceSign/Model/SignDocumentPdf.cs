/*
 * Access data plus a document id, the signed PDF in Base64, and a seller flag that defaults to
 * true.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class SignDocumentPdf : AccessApiInfo
    {
        public string DocumentId { get; set; }
        public string Base64Pdf { get; set; }

        public bool IsSignedBySeller { get; set; } = true;
    }
}
