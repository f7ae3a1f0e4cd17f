using System.Collections.Generic;

namespace renviNex.EInvoiceSign.Model
{
    public class QueuedEInvoiceResult
    {
        public QueuedEInvoiceResult()
        {
            IsOver = true;
        }
        //IsOver = true=> xem như kiểm tra là hàng đợi không còn phần tử (chưa thử đẩy đi)
        public IList<QueuedEInvoiceModel> Data { get; set; }
        public bool IsOver { get; set; }
    }
}
