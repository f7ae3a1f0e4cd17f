/*
 * Groups string request parameters into one object with no logic, validation or defaults, so every
 * value stays null until set.
 */
using System;

namespace renviNex.EInvoiceTools.Models
{
    public class ParameterData
    {
        public string LoginKey { set; get; }
        public string CsrfToken { set; get; }
        public string ClientId { set; get; }
        public string InvoiceId { set; get; }
        public string AgreementId { set; get; }
        public string IdValue { set; get; }
        public string InvoiceReferenceNumber { set; get; }
        public string Action { set; get; }
        public string AccessRequestData { set; get; }
    }
}
