/*
 * Groups string constants by purpose into nested static classes for response types, response
 * codes, user actions and messages.
 */
namespace renviNex.EInvoiceTools.Common
{
    public static class Constants
    {
        public static class ResponseType
        {
            public const string HEADER_NAME  = "responseType";
            public const string XML_FILE     = "xml-file";
            public const string PDF_FILE     = "pdf-file";
            public const string APPPLICATION_JSON = "application-json";
        }

        public static class ResponseCode
        {
            /// <summary>
            /// The codes are strings, not integers, so comparisons must use string equality.
            /// </summary>
            public const string SUCCESS = "0";
            public const string UNEXPECTED_ERROR = "-1";
            public const string BAD_REQUEST = "400";
        }

        public static class UserAction
        {
            public const string AddDigitalSignature = "addDigitalSignature";
            /// <summary>
            /// Member names do not always match their values; for example, ToKhai100SignedBySeller
            /// holds toKhai100.
            /// </summary>
            public const string ToKhai100SignedBySeller = "toKhai100";
            public const string Message300SignedBySeller = "message300";
            public const string InvoiceSignedBySeller = "invoiceSignedBySeller";
            public const string InvoiceSignedByBuyer = "invoiceSignedByBuyer";
            public const string AgreementSeller = "agreementSeller";
        }

        public static class MessageError
        {
            public const string InternetNotConnected = "Máy tính của bạn không kết nối internet. Hẫy kiểm tra và thử lại sau";
        }
    }
}
