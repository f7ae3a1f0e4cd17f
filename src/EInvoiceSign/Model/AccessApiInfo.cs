/*
 * Carries the signed access data, certificate, token and endpoint URLs sent with each e-invoice
 * API call. Several request models inherit it.
 */
namespace renviNex.EInvoiceSign.Model
{
    public class AccessApiInfo
    {
        public bool IsCashRegister { get; set; }

        public string SignAccessInfo { get; set; }

        public string Certification { get; set; }

        public string EntityName { get; set; }

        public string Token { get; set; }

        public string GetEntitiesApiUrl { get; set; }

        public string WrapEntitiesApiUrl { get; set; }
    }
}
