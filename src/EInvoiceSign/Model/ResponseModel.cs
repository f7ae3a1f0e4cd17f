/*
 * Result of an API call: a success flag and a message.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class ResponseModel
    {
        public bool Status { get; set; }
        public string Message { get; set; }
    }
}
