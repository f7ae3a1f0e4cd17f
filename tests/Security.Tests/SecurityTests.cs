/*
 * Drives the signing program end to end against an in-process Server on a free loopback port,
 * using the certificate in the current user's store whose subject holds TaxNumber. Each signing
 * test starts a SignDocumentService run or an API call. Meanwhile AnswerDialog polls on another
 * thread for the visible SelectCert window and presses OK or Cancel on the dialog's own thread.
 * Results are judged by what Service kept in Received: XML signatures are verified with
 * Server.CheckXml and PDFs with Server.CheckPdf, both against that same certificate. The tray and
 * queue tests start the built executable instead, and steer it with xdotool, trayer, xwininfo and
 * lookups under /proc. Every test shares Service, Received and the one message-loop thread, and
 * parallel runs are disabled for the assembly.
 */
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
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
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
        /// <summary>
        /// Must occur in the token certificate's subject. Token, SelectCert's filter and the
        /// service's queue all match on this string.
        /// </summary>
        const string TaxNumber = "0101234567";
        /// <summary>
        /// Created once at type initialization and kept for the whole run. Received grows across
        /// all tests, so each test reads Received.Last() right after its own call.
        /// </summary>
        static readonly Server Service = new Server(FreePort());
        /// <summary>
        /// First throws when no current-user certificate carries the tax number, which makes type
        /// initialization and so every test fail.
        /// </summary>
        static readonly X509Certificate2 Token = new GetListCert().CurrentUserCert().First(c => c.Subject.Contains(TaxNumber));
        /// <summary>
        /// Climbs five folders from the test output to the repository root and then into the
        /// program's net48 Debug build. The tests that start the executable need that build to
        /// exist.
        /// </summary>
        static readonly string Program = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48/Security.exe"));
        /// <summary>
        /// Replaces the invoice hash with a TKhai document whose signature goes into the empty NNT
        /// node under DSCKS, and points SignNodePath there.
        /// </summary>
        static readonly Action<EntityData> Declaration = d =>
        {
            d.Hash = Base64("<?xml version=\"1.0\" encoding=\"utf-8\"?><TKhai><DLTKhai Id=\"SigningData\"><MST>0101234567</MST></DLTKhai><DSCKS><NNT /></DSCKS></TKhai>");
            d.SignNodePath = "/TKhai/DSCKS/NNT";
        };

        // As in Program.Main, a message loop runs for the whole process; Mono posts the signing window's
        // continuations to the thread that made the first synchronization context, this one.
        static SecurityTests()
        {
            // The constructor blocks on ready until the loop thread has installed its context, so
            // no form is made before that. Application.Run() with no form keeps the loop alive on
            // a background thread that ends with the process.
            var ready = new ManualResetEvent(false);
            new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
        }

        static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped before returning so
            // the caller can bind that port itself.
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
            // Tries 600 times, 100 ms apart (about a minute), to find a visible SelectCert. If
            // none shows up by then, the thread ends without clicking anything.
            new Thread(() =>
            {
                for (var i = 0; i < 600; i++, Thread.Sleep(100))
                {
                    var dialog = Application.OpenForms.OfType<SelectCert>().FirstOrDefault(f => f.Visible);
                    if (dialog != null)
                    {
                        // Invoke runs look and the click on the dialog's UI thread, where its
                        // controls must be touched. AcceptButton's click runs btnOk_Click, and
                        // CancelButton's click closes the dialog with DialogResult.Cancel.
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

        /// <summary>
        /// Builds the payload SignDocumentService expects: a RequestAccessApi serialized to JSON
        /// and then to Base64 in AccessRequestData. By default the entity asks for HD0001 and
        /// HD0002 through the hashes and wrap endpoints. data runs after these defaults, so a test
        /// can replace any field.
        /// </summary>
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
            // On a thread of its own, with no synchronization context, as the API runs it.
            ResponseMessages result = null;
            // AnswerDialog is armed before the thread starts, so the poller is already looking
            // when the signing window opens. Join waits for Execute to return its result.
            var thread = new Thread(() => result = new SignDocumentService().Execute(Request(action, token, data)));
            AnswerDialog(choose);
            thread.Start();
            thread.Join();
            return result;
        }

        static XmlDocument SignedXml(string base64)
        {
            // The signature must check against Token before the document is parsed for callers,
            // who then only look up where the Signature element sits.
            Assert.True(Server.CheckXml(base64, Token));
            var document = new XmlDocument();
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            return document;
        }

        /// <summary>
        /// Reads the data files from the source tree, five folders above the test output, instead
        /// of from the Server's embedded resources.
        /// </summary>
        static byte[] StandInData(string name) =>
            File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/EInvoiceServer/data", name));

        static async Task WithApi(Func<HttpClient, string, Task> call)
        {
            // Each call hosts SignHost on a fresh localhost port. finally stops it even when the
            // call or an assertion throws, and call gets the client and the API base path, which
            // ends in a slash.
            var url = $"http://localhost:{FreePort()}";
            var host = new SignHost();
            host.Start(url);
            try
            {
                using (var client = new HttpClient())
                {
                    await call(client, url + "/api/EInvoiceSign/");
                }
            }
            finally
            {
                host.Stop();
            }
        }

        [Fact]
        public Task Api_answers_IsOnline_with_cors_and_Version() => WithApi(async (client, api) =>
        {
            // The tests' App.config names the service's page as the one origin (CorsOrigins).
            foreach (var origin in new[] { "http://einvoice.test", "http://other.test" })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, api + "IsOnline");
                request.Headers.Add("Origin", origin);
                var response = await client.SendAsync(request);
                // TryGetValues failing gives null, so a disallowed origin must get no
                // Access-Control-Allow-Origin header at all, while the allowed one is echoed back
                // exactly.
                Assert.Equal(origin == "http://einvoice.test" ? new[] { origin } : null, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var allowed) ? allowed : null);
                var online = JObject.Parse(await response.Content.ReadAsStringAsync());
                Assert.True((bool)online["status"]);
                Assert.Equal("success", (string)online["message"]);
            }

            // Version answers a JSON string made of the program assembly's version, " - ", and the
            // assembly's file location.
            var version = JsonConvert.DeserializeObject<string>(await client.GetStringAsync(api + "Version"));
            var program = typeof(SignHost).Assembly;
            Assert.Equal($"{program.GetName().Version} - {program.Location}", version);
        });

        [Fact]
        public Task SignDocument_over_the_api_signs_the_seller_invoices_and_wraps_them() => WithApi(async (client, api) =>
        {
            // Armed before posting, because SignDocument does not answer until the dialog has been
            // answered.
            AnswerDialog(true);
            var request = JsonConvert.SerializeObject(Request(ActionType.InvoiceSignedBySeller, "demo-token", null));
            var response = await client.PostAsync(api + "SignDocument", new StringContent(request, Encoding.UTF8, "application/json"));
            var result = JsonConvert.DeserializeObject<ResponseMessages>(await response.Content.ReadAsStringAsync());

            Assert.True(result.Status, result.Message);
            // Compared as exact JSON text, so a change in property order, name or casing fails the
            // test.
            Assert.Equal("{\"EntityIds\":[\"HD0001\",\"HD0002\"],\"EntityName\":\"Invoice\",\"IsCashRegister\":false}", result.Data);
            var signed = Service.Received.Last()["SignedEInvoices"];
            Assert.Equal(new[] { "HD0001", "HD0002" }, signed.Select(i => (string)i["EntityId"]));
            // Every wrapped hash must verify against Token and hold its Signature under
            // /HDon/DSCKS/NBan, the SignNodePath that Request sets by default.
            Assert.All(signed, i => Assert.NotNull(SignedXml((string)i["Hash"]).SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']")));
        });

        [Fact]
        public void AddDigitalSignature_registers_the_certificate_and_answers_its_details()
        {
            var result = Sign(ActionType.AddDigitalSignature);

            Assert.True(result.Status, result.Message);
            var data = JObject.Parse(result.Data);
            // Name and Issuer are both expected to be the same simple name, and the serial must
            // equal Token's.
            Assert.Equal(new[] { Token.SerialNumber, "CONG TY TNHH THU NGHIEM", "CONG TY TNHH THU NGHIEM" }, new[] { "SerialNumber", "Name", "Issuer" }.Select(k => (string)data[k]));
            // Only the dates are compared, so the time of day in NotBefore and NotAfter plays no
            // part.
            Assert.Equal(new[] { Token.NotBefore.Date, Token.NotAfter.Date }, new[] { "ValidFrom", "ValidTo" }.Select(k => (DateTime)data[k]));
            // The last request the service received must carry Token's DER bytes as Certification,
            // the field CheckAccess builds its certificate from.
            Assert.Equal(Convert.ToBase64String(Token.RawData), (string)Service.Received.Last()["Certification"]);
        }

        [Theory]
        [InlineData(ActionType.DeclarationForm)]
        [InlineData(ActionType.ErrorInform)]
        [InlineData(ActionType.InvoiceSummaryTable)]
        [InlineData(ActionType.Other)]
        public void Xml_actions_sign_the_request_hash_at_its_node_and_wrap_it(ActionType action)
        {
            // EntityName is set to the action's name so that the wrapped request can be tied to
            // this case.
            var result = Sign(action, data: d => { Declaration(d); d.EntityName = action.ToString(); });

            Assert.True(result.Status, result.Message);
            var wrapped = Service.Received.Last();
            Assert.Equal(action.ToString(), (string)wrapped["EntityName"]);
            Assert.NotNull(SignedXml((string)wrapped["SignedXmlBase64"]).SelectSingleNode("/TKhai/DSCKS/NNT/*[local-name()='Signature']"));
        }

        [Theory]
        [InlineData("demo-token")]
        [InlineData("")]
        public void Buyer_signs_the_invoice_with_or_without_a_token(string token)
        {
            var invoice = Base64("<HDon><DLHDon Id=\"SigningData\"><SHDon>HD0001</SHDon></DLHDon><DSCKS><NBan /><NMua /></DSCKS></HDon>");
            // With the empty token, Handle lets the wrap through only because IsBuyer sees a
            // buyer's request: one with Certificate, or with IsSeller or IsSignedBySeller false.
            var result = Sign(ActionType.InvoiceSignedByBuyer, token, d => { d.Hash = invoice; d.SignNodePath = "/HDon/DSCKS/NMua"; });

            Assert.True(result.Status, result.Message);
            var wrapped = Service.Received.Last();
            // A buyer's wrap names the signing certificate by its serial under Certificate, not by
            // a Certification field.
            Assert.Equal(Token.SerialNumber, (string)wrapped["Certificate"]["Serial"]);
            Assert.NotNull(SignedXml((string)wrapped["SignedXmlBase64"]).SelectSingleNode("/HDon/DSCKS/NMua/*[local-name()='Signature']"));
        }

        [Theory]
        [InlineData(ActionType.SignPdfBySeller, "SellerSignature")]
        [InlineData(ActionType.SignPdfByBuyer, "BuyerSignature")]
        public void Pdf_actions_fetch_sign_and_wrap_the_pdf(ActionType action, string field)
        {
            // The PDF endpoint picks the field name and position from IsSeller: SellerSignature at
            // 380 to 560 for a seller, BuyerSignature at 50 to 230 otherwise.
            var result = Sign(action, data: d => d.GetEntitiesApiUrl = Service.BaseUrl + "api/documents/pdf");

            Assert.True(result.Status, result.Message);
            var wrapped = Service.Received.Last();
            Assert.Equal(action == ActionType.SignPdfBySeller, (bool)wrapped["IsSignedBySeller"]);
            Assert.True(Server.CheckPdf((string)wrapped["Base64Pdf"], Token));
            // /T(name) is the field name that FieldNameStream writes in place of PDFsharp's own.
            Assert.Contains($"/T({field})", Encoding.ASCII.GetString(Convert.FromBase64String((string)wrapped["Base64Pdf"])));
        }

        [Fact]
        public void Refused_signing_answers_the_reason()
        {
            // Each refusal must come back with its own fixed message. The cases are an empty
            // token, a cancelled dialog, and a token the service rejects on the invoice path and
            // then on the declaration path.
            Assert.Equal("Phiên đăng nhập hết hạn", Sign(ActionType.InvoiceSignedBySeller, "").Message);
            Assert.Equal("Không tìm thấy thiết bị usb token hoặc bạn chưa chọn thiết bị.", Sign(ActionType.InvoiceSignedBySeller, choose: false).Message);
            Assert.Equal("Có lỗi xảy ra. Kết nối api có vấn đề.", Sign(ActionType.InvoiceSignedBySeller, "unknown-token").Message);
            Assert.Equal("Ký số tờ khai không thành công", Sign(ActionType.DeclarationForm, "unknown-token", Declaration).Message);
            // HD9999 is not among the service's invoices, so the PDF endpoint answers 404 and the
            // program reports that it found no PDF content.
            Assert.Equal("Không tìm thấy nội dung pdf", Sign(ActionType.SignPdfBySeller, data: d => { d.GetEntitiesApiUrl = Service.BaseUrl + "api/documents/pdf"; d.EntityId = "HD9999"; }).Message);
            // The hash has no /HDon/DSCKS/NBan node for the default SignNodePath, so signing fails
            // with the generic error prefix followed by its detail.
            var unsigned = Sign(ActionType.ErrorInform, data: d => d.Hash = Base64("<TBao><DLTBao /></TBao>"));
            Assert.False(unsigned.Status);
            Assert.StartsWith("Có lỗi xảy ra:", unsigned.Message);
        }

        [Fact]
        public async Task BulkSignXml_signs_the_fetched_hashes_wraps_them_and_answers_the_token()
        {
            var info = new AccessApiInfo { EntityName = "Invoice", Token = "demo-token", GetEntitiesApiUrl = Service.BaseUrl + "api/invoices/bulk-hashes", WrapEntitiesApiUrl = Service.BaseUrl + "api/wrap" };

            // With the accepted token, BulkSignXml signs every invoice that bulk-hashes returns
            // for EntityName, wraps them, and answers the token it used.
            Assert.Equal("demo-token", await EInvoiceApiHelper.BulkSignXml(Token, Base64(JsonConvert.SerializeObject(info)), "/HDon/DSCKS/NBan"));
            var signed = Service.Received.Last()["HashEInvoices"];
            // The service's data is expected to hold exactly these five invoices named Invoice, in
            // this order.
            Assert.Equal(new[] { "HD0001", "HD0002", "HD0003", "HD0004", "HD0005" }, signed.Select(i => (string)i["EntityId"]));
            Assert.All(signed, i => Assert.NotNull(SignedXml((string)i["Hash"]).SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']")));

            // A sign node that the hashes lack makes BulkSignXml throw instead of returning.
            await Assert.ThrowsAnyAsync<Exception>(() => EInvoiceApiHelper.BulkSignXml(Token, Base64(JsonConvert.SerializeObject(info)), "/HDon/DSCKS/NNT"));
            info.Token = "unknown-token";
            // When the service refuses the token, BulkSignXml answers an empty string rather than
            // throwing.
            Assert.Equal(string.Empty, await EInvoiceApiHelper.BulkSignXml(Token, Base64(JsonConvert.SerializeObject(info)), "/HDon/DSCKS/NBan"));
        }

        [Fact]
        public void SelectCert_lists_the_token_certificates_of_the_tax_number_and_chooses_or_cancels()
        {
            // Cert starts as an empty CertificateInfo so that a cancel can be seen as x509 left
            // null.
            using (var dialog = new SelectCert(TaxNumber) { Cert = new CertificateInfo() })
            {
                // ShowDialog blocks this test thread in a modal loop until the poller presses OK.
                AnswerDialog(true);
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                var cert = dialog.Cert;
                Assert.Equal(Token.Thumbprint, cert.x509.Thumbprint);
                // STT "1" means Token is the first certificate that matches the tax number, and
                // Base64 equals its raw DER bytes.
                Assert.Equal(new[] { "1", Token.SerialNumber, "CONG TY TNHH THU NGHIEM", "CONG TY TNHH THU NGHIEM", Token.NotBefore.ToString("dd-MM-yyyy"), Token.NotAfter.ToString("dd-MM-yyyy"), Convert.ToBase64String(Token.RawData) },
                    new[] { cert.STT, cert.Serial, cert.CN, cert.IssuedBy, cert.ValidFrom, cert.ValidTo, cert.Base64 });
            }

            var rows = -1;
            using (var dialog = new SelectCert("9999999999") { Cert = new CertificateInfo() })
            {
                // No certificate carries this tax number, so the grid stays empty. look counts the
                // rows just before Cancel is pressed.
                AnswerDialog(false, d => rows = d.Controls.OfType<DataGridView>().Single().Rows.Count);
                Assert.Equal(DialogResult.Cancel, dialog.ShowDialog());
                Assert.Equal(0, rows);
                Assert.Null(dialog.Cert.x509);
            }
        }

        [Fact]
        public void SignPdfHelper_signs_a_visible_cms_signature_over_the_byte_range()
        {
            // The numbers are the seller layout that the PDF endpoint hands out.
            var signed = SignPdfHelper.Sign(Token, new DocumentPdf
            {
                Left = 380, Right = 560, Bottom = 110, Top = 190, PageNumber = 1, SignatureName = "SellerSignature",
                SignatureBox = Convert.ToBase64String(StandInData("box.png")), Content = Convert.ToBase64String(StandInData("invoice.pdf"))
            });

            Assert.True(Server.CheckPdf(signed, Token));
            var pdf = Encoding.ASCII.GetString(Convert.FromBase64String(signed));
            Assert.Contains("/T(SellerSignature)", pdf);
            // /Rect lists left, bottom, right and top, so DocumentPdf's 380, 110, 560 and 190 must
            // appear in that order.
            Assert.Contains("/Rect[380 110 560 190]", pdf);
            Assert.Contains("/Subtype/Image", pdf);
            Assert.Contains("608648016503040201", pdf, StringComparison.OrdinalIgnoreCase); // the SHA-256 digest's OID in the CMS
            // A null document gives an empty string instead of an exception.
            Assert.Equal(string.Empty, SignPdfHelper.Sign(Token, null));
        }

        [Fact]
        public void SignInvoiceXml_fails_at_a_sign_node_that_matches_nothing()
        {
            // The sign node /HDon/DSCKS/NMua matches nothing in this document, and ExecSignData
            // must answer null for it.
            var invoice = Encoding.UTF8.GetBytes("<HDon><DLHDon Id=\"_SigningData\"><SHDon>HD0001</SHDon></DLHDon><DSCKS><NBan /></DSCKS></HDon>");
            Assert.Null(SignInvoiceXml.ExecSignData(invoice, "SigningData", "/HDon/DSCKS/NMua", (System.Security.Cryptography.RSA)Token.PrivateKey, Token));
        }

        static string X(string tool, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to its end before WaitForExit, so a child that fills the
                // pipe is never left waiting on it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks seconds * 2 times, 500 ms apart, so 30 gives 60 checks over about 30 s plus
            // the time the checks take. It answers false if the condition never held.
            for (var i = 0; i < seconds * 2; i++, Thread.Sleep(500))
            {
                if (condition())
                {
                    return true;
                }
            }
            return false;
        }

        // The program as the README starts it, from its build folder, under the test's display.
        static Process StartProgram() =>
            Process.Start(new ProcessStartInfo("mono", $"\"{Program}\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Program) });

        /// <summary>
        /// Any process whose command line contains the program's full path counts, including ones
        /// this test did not start. Folder names that are not numbers become pid 0 and are dropped.
        /// </summary>
        static IEnumerable<int> ProgramProcesses() => Directory.GetDirectories("/proc").Select(d => int.TryParse(Path.GetFileName(d), out var pid) ? pid : 0)
            .Where(pid => pid > 0 && File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline").Contains(Program)).ToList();

        static bool ProgramAnswers()
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                try
                {
                    // A timeout or refused connection surfaces from .Result as an
                    // AggregateException and counts as not answering.
                    return client.GetStringAsync(AppConfig.Instance.Urlhost + "/api/EInvoiceSign/IsOnline").Result.Contains("\"status\":true");
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }

        // Right-clicks the icon in the tray's panel and takes the menu's item with the keyboard.
        static void ChooseTrayItem(int item)
        {
            // The pauses give the panel and then the menu time to appear. The right-click lands at
            // 13,13 in the window named panel, then item Down presses and Return pick the entry.
            Thread.Sleep(1000);
            X("xdotool", $"mousemove --window {X("xdotool", "search --name ^panel$").Trim()} 13 13 click 3");
            Thread.Sleep(1000);
            X("xdotool", "key " + string.Join(" ", Enumerable.Repeat("Down", item)) + " Return");
        }

        static void StopPrograms()
        {
            foreach (var pid in ProgramProcesses())
            {
                // Kills every matching process, so a restarted copy started by the program itself
                // is stopped too.
                Process.GetProcessById(pid).Kill();
            }
        }

        [Fact]
        public void Program_starts_in_the_tray_restarts_and_exits_from_its_menu()
        {
            // trayer provides the panel window that holds the tray icon and that ChooseTrayItem
            // searches for.
            var tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype request") { UseShellExecute = false });
            var program = StartProgram();
            try
            {
                Assert.True(WaitFor(ProgramAnswers, 30));
                // Menu item 1 must end the started process and bring up one new instance that
                // answers IsOnline.
                ChooseTrayItem(1);
                Assert.True(program.WaitForExit(15000));
                Assert.True(WaitFor(ProgramAnswers, 30));
                Assert.Single(ProgramProcesses());

                // Menu item 2 must leave no process, and IsOnline must stop answering.
                ChooseTrayItem(2);
                Assert.True(WaitFor(() => !ProgramProcesses().Any(), 15));
                Assert.False(ProgramAnswers());
            }
            finally
            {
                // Survivors and the panel are killed even after a failed assertion, so they do not
                // reach the next test.
                StopPrograms();
                tray.Kill();
            }
        }

        // The program's queue address: passes each request on to the service's, but answers 503 to the second,
        // as a service that is down for a moment in the middle of a batch.
        static string QueueDownOnce()
        {
            var listener = new HttpListener();
            var url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                using (var client = new HttpClient())
                {
                    // count numbers requests from 1. The second gets 503 without being forwarded,
                    // and every other request is posted to the service's queue with the same
                    // Authorization header.
                    for (var count = 1; ; count++)
                    {
                        var context = listener.GetContext();
                        var forward = new HttpRequestMessage(HttpMethod.Post, Service.BaseUrl + "api/queue") { Content = new StreamContent(context.Request.InputStream) };
                        forward.Headers.TryAddWithoutValidation("Authorization", context.Request.Headers["Authorization"]);
                        // .Result blocks this listener thread, so requests are served one at a
                        // time, in the order they arrive.
                        var response = count == 2 ? null : client.SendAsync(forward).Result;
                        context.Response.StatusCode = (int?)response?.StatusCode ?? 503;
                        response?.Content.CopyToAsync(context.Response.OutputStream).Wait();
                        context.Response.Close();
                    }
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void Start_with_config_and_token_drive_signs_the_service_queue()
        {
            // Requires a ready CD-ROM drive, which this test uses as the token drive.
            Assert.Contains(DriveInfo.GetDrives(), d => d.IsReady && d.DriveType == DriveType.CDRom);
            var config = Path.Combine(Path.GetDirectoryName(Program), "access-einvoice.config");
            // The program reads this config from beside its executable as Base64 of JSON. The
            // queue address goes through QueueDownOnce, so the program's second queue call fails.
            File.WriteAllText(config, Base64(JsonConvert.SerializeObject(new AccessEInvoiceInfo
            {
                TaxNumber = TaxNumber, ClientId = Service.ClientId, ClientSecret = Service.ClientSecret, GetAccessTokenAndExpireTimeApi = Service.BaseUrl + "api/token",
                GetQueuedEInvoiceApi = QueueDownOnce(), SignQueuedEInvoiceApi = Service.BaseUrl + "api/queue/sign"
            })));
            // Taken before the program starts. The signed results must arrive in this same order.
            var queued = Service.Queue(TaxNumber).Select(i => (string)i["EntityId"]).ToList();
            var tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align right --widthtype request") { UseShellExecute = false });
            StartProgram();
            try
            {
                // The certificate dialog at start: OK (at 623,237 in the window) takes the certificate it shows first.
                Match dialog = null;
                Assert.True(WaitFor(() => (dialog = Regex.Match(X("xwininfo", "-root -tree"), "\"Chọn chứng thư số\".*\\+(\\d+)\\+(\\d+)")).Success, 30));
                X("xdotool", $"mousemove {int.Parse(dialog.Groups[1].Value) + 623} {int.Parse(dialog.Groups[2].Value) + 237} click 1");

                // The first batch is signed, the second fails with the service; the next round, 60 s on, signs it.
                Assert.True(WaitFor(() => !Service.Queue(TaxNumber).Any(), 200));
                // Only items posted to queue/sign carry SignedData, which leaves other tests' wrap
                // requests in Received out of the count.
                var signed = Service.Received.Where(r => r["SignedData"] != null).ToList();
                Assert.Equal(queued, signed.Select(r => (string)r["EntityId"]));
                Assert.All(signed, r => Assert.NotNull(SignedXml((string)r["SignedData"]).SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']")));

                // The tray's menu answers while the queue is signed: "Thoát" ends the program.
                ChooseTrayItem(2);
                Assert.True(WaitFor(() => !ProgramProcesses().Any(), 15));
            }
            finally
            {
                // Removed so that later starts of the program from the build folder do not pick up
                // this config.
                File.Delete(config);
                StopPrograms();
                tray.Kill();
            }
        }

        [Fact]
        public async Task Access_token_is_refused_for_a_wrong_secret_and_the_queue_without_it()
        {
            var api = Service.BaseUrl + "api/";
            // A wrong secret yields a result whose Token is null rather than an exception.
            Assert.Null((await EInvoiceApiHelper.GetAccessToken(api + "token", Service.ClientId, "wrong-secret")).Token);
            var token = await EInvoiceApiHelper.GetAccessToken(api + "token", Service.ClientId, Service.ClientSecret);
            Assert.Equal(Service.AccessToken, token.Token);
            // The service sets expiry an hour ahead, so more than ten minutes must remain.
            Assert.True(token.ExpireDateTime > DateTime.UtcNow.AddMinutes(10));
            // Without a token the service refuses the queue, and GetQueuedEInvoice answers null.
            Assert.Null(await EInvoiceApiHelper.GetQueuedEInvoice(api + "queue", new RequestAccessApi { TaxNumber = TaxNumber }, null));
        }
    }
}
