/*
 * Describes a signing certificate as display strings, its Base64 form and the X509Certificate2
 * object. SyncDataService signs with x509 and copies the strings into buyer requests.
 */
using System.Security.Cryptography.X509Certificates;

namespace renviNex.EInvoiceSign.Model
{
    public class CertificateInfo
    {
        public string STT { get; set; }
        public string Serial { get; set; }
        public string CN { get; set; }
        public string IssuedBy { get; set; }
        public string ValidFrom { get; set; }
        public string ValidTo { get; set; }
        public string Base64 { get; set; }
        public X509Certificate2 x509 { get; set; }
    }
}
