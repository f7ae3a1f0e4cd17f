/*
 * Describes a PDF document and where its signature goes: a left, right, top and bottom box, a page
 * number, a field name defaulting to "Signature", and content.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class DocumentPdf
    {
        public string Id { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int PageNumber { get; set; }
        public string SignatureName { get; set; } = "Signature";
        public string SignatureBox { get; set; }
        public string Content { get; set; }
    }
}
