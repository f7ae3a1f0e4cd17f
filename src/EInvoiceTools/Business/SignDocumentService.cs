/*
 * Handles one signing request end to end. It parses the access request string, shows a SelectCert
 * dialog given the tax number, and stops with a failure if no certificate was picked. Otherwise it
 * runs MainForm with the certificate and request and returns the ResponseMessages the form set.
 */
using renviNex.EInvoiceSign.Helpers;
using renviNex.EInvoiceSign.Model;
using renviNex.EInvoiceTools.Common;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
namespace renviNex.EInvoiceTools.Business
{
    public class SignDocumentService
    {
        public ResponseMessages Execute(SignatureRequestModel requestData)
        {
            var parseAccessInfo = EInvoiceApiHelper.StringToObject<RequestAccessApi>(requestData.AccessRequestData);

            var certViewModel = new CertificateInfo();
            using (var frmSelectCert = new SelectCert(parseAccessInfo.TaxNumber))
            {
                frmSelectCert.Cert = new CertificateInfo();
                if (frmSelectCert.ShowDialog() == DialogResult.OK)
                {
                    certViewModel = frmSelectCert.Cert;
                }
            }

            // A cancelled dialog leaves the empty CertificateInfo in place, so x509 is null here
            // as well.
            if (certViewModel.x509 == null)
            {

                return new ResponseMessages
                {
                    Status = false,
                    Message = "Không tìm thấy thiết bị usb token hoặc bạn chưa chọn thiết bị."
                };
            }

            var frm = new MainForm(certViewModel, parseAccessInfo);
            // Application.Run blocks until the form closes, so the result is read afterwards and
            // before Dispose.
            Application.Run(frm);

            var result = frm.ResponseMessages;
            frm.Dispose();

            return result;
        }
    }
}
