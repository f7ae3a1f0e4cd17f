/*
 * An empty subclass of WrapEntityModel that adds no fields of its own.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class WrapSummaryTableModel : WrapEntityModel
    {
    }
}
