/*
 * Adds no members; it carries exactly the WrapEntityModel fields.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class WrapDeclarationFormModel : WrapEntityModel
    {
    }
}
