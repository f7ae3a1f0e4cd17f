/*
 * Same shape as WrapEntityModel, with no members of its own.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class WrapErrorInformModel : WrapEntityModel
    {
    }
}
