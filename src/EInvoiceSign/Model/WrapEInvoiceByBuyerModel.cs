/*
 * A WrapEntityModel extended with a CertificateInfo value named Certificate.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class WrapEInvoiceByBuyerModel : WrapEntityModel
    {
        public CertificateInfo Certificate { get; set; }
    }
}
