/*
 * Nine actions with implicit values 0 through 8 in declaration order, so Other is 8.
 */
namespace renviNex.EInvoiceTools.Models
{
    public enum ActionType
    {
        AddDigitalSignature,
        InvoiceSignedBySeller,
        InvoiceSignedByBuyer,
        DeclarationForm,
        ErrorInform,
        InvoiceSummaryTable,
        SignPdfBySeller,
        SignPdfByBuyer,
        Other
    }
}
