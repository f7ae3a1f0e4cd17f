/*
 * AccessApiInfo extended with an entity id and a base64 signed XML string.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class WrapEntityModel : AccessApiInfo
    {
        public string EntityId { get; set; }
        public string SignedXmlBase64 { get; set; }
    }
}
