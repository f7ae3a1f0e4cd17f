using EInvoiceServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using renviNex.EInvoiceSign.Common;
using renviNex.EInvoiceSign.Helpers;
using renviNex.EInvoiceSign.Model;
using renviNex.EInvoiceTools.Business;
using renviNex.EInvoiceTools.Common;
using renviNex.EInvoiceTools.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace renviNex.Tests
{
    // Runs against the e-invoice service's stand-in (stubs/EInvoiceServer) and the token's stand-in
    // (stubs/token), under an X display, as the README's test command starts them.
    public class SecurityTests
    {
        const string TaxNumber = "0101234567";
        static readonly Server Service = new Server(FreePort());
        static readonly X509Certificate2 Token = new GetListCert().CurrentUserCert().First(c => c.Subject.Contains(TaxNumber));
        static readonly string Declaration = Base64("<?xml version=\"1.0\" encoding=\"utf-8\"?><TKhai><DLTKhai Id=\"SigningData\"><MST>0101234567</MST></DLTKhai><DSCKS><NNT /></DSCKS></TKhai>");

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        // Answers the next certificate dialog as the user does: looks at it, then chooses (OK) or cancels.
        static void AnswerDialog(bool choose, Action<SelectCert> look = null)
        {
            new Thread(() =>
            {
                for (var i = 0; i < 600; i++, Thread.Sleep(100))
                {
                    var dialog = Application.OpenForms.OfType<SelectCert>().FirstOrDefault(f => f.Visible);
                    if (dialog != null)
                    {
                        dialog.Invoke(new Action(() =>
                        {
                            look?.Invoke(dialog);
                            (choose ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
                        }));
                        return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static SignatureRequestModel Request(ActionType action, string token, Action<EntityData> data)
        {
            var entity = new EntityData
            {
                EntityName = "Invoice", EntityId = "HD0001", EntityIds = new List<string> { "HD0001", "HD0002" }, SignNodePath = "/HDon/DSCKS/NBan",
                GetEntitiesApiUrl = Service.BaseUrl + "api/invoices/hashes", WrapEntitiesApiUrl = Service.BaseUrl + "api/wrap"
            };
            data?.Invoke(entity);
            var request = new RequestAccessApi { TaxNumber = TaxNumber, ActionType = action, AccessToken = token, Data = entity };
            return new SignatureRequestModel { AccessRequestData = Base64(JsonConvert.SerializeObject(request)) };
        }

        static ResponseMessages Sign(ActionType action, string token = "demo-token", Action<EntityData> data = null, bool choose = true)
        {
            AnswerDialog(choose);
            return new SignDocumentService().Execute(Request(action, token, data));
        }

        static XmlDocument SignedXml(string base64)
        {
            Assert.True(Server.CheckXml(base64, Token));
            var document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            return document;
        }

        static byte[] StandInData(string name) =>
            File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/EInvoiceServer/data", name));

        [Fact]
        public async Task Api_answers_IsOnline_with_cors_and_Version()
        {
            var url = $"http://localhost:{FreePort()}";
            var host = new SignHost();
            host.Start(url);
            try
            {
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url + "/api/EInvoiceSign/IsOnline");
                    request.Headers.Add("Origin", "http://einvoice.test");
                    var response = await client.SendAsync(request);
                    Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                    var online = JObject.Parse(await response.Content.ReadAsStringAsync());
                    Assert.True((bool)online["status"]);
                    Assert.Equal("success", (string)online["message"]);

                    var version = JsonConvert.DeserializeObject<string>(await client.GetStringAsync(url + "/api/EInvoiceSign/Version"));
                    var program = typeof(SignHost).Assembly;
                    Assert.Equal($"{program.GetName().Version} - {program.Location}", version);
                }
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public void SelectCert_lists_the_token_certificates_of_the_tax_number_and_chooses_or_cancels()
        {
            using (var dialog = new SelectCert(TaxNumber) { Cert = new CertificateInfo() })
            {
                AnswerDialog(true);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                var cert = dialog.Cert;
                Assert.Equal(Token.Thumbprint, cert.x509.Thumbprint);
                Assert.Equal(new[] { "1", Token.SerialNumber, "CONG TY TNHH THU NGHIEM", "CONG TY TNHH THU NGHIEM", Token.NotBefore.ToString("dd-MM-yyyy"), Token.NotAfter.ToString("dd-MM-yyyy"), Convert.ToBase64String(Token.RawData) },
                    new[] { cert.STT, cert.Serial, cert.CN, cert.IssuedBy, cert.ValidFrom, cert.ValidTo, cert.Base64 });
            }

            var rows = -1;
            using (var dialog = new SelectCert("9999999999") { Cert = new CertificateInfo() })
            {
                AnswerDialog(false, d => rows = d.Controls.OfType<DataGridView>().Single().Rows.Count);
                Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
                Assert.Equal(0, rows);
                Assert.Null(dialog.Cert.x509);
            }
        }

        [Fact]
        public void SignPdfHelper_signs_a_visible_cms_signature_over_the_byte_range()
        {
            var signed = SignPdfHelper.Sign(Token, new DocumentPdf
            {
                Left = 380, Right = 560, Bottom = 110, Top = 190, PageNumber = 1, SignatureName = "SellerSignature",
                SignatureBox = Convert.ToBase64String(StandInData("box.png")), Content = Convert.ToBase64String(StandInData("invoice.pdf"))
            });

            Assert.True(Server.CheckPdf(signed, Token));
            var pdf = Encoding.ASCII.GetString(Convert.FromBase64String(signed));
            Assert.Contains("/T(SellerSignature)", pdf);
            Assert.Contains("/Rect[380 110 560 190]", pdf);
            Assert.Contains("/Subtype/Image", pdf);
            Assert.Equal(string.Empty, SignPdfHelper.Sign(Token, null));
        }
    }
}
