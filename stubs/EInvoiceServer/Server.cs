// Stand-in for the e-invoice web service, an outside server that can't be had here. A small HttpListener
// server on 127.0.0.1: it hands out the invoices, the queue and the PDF built from its data/ files, answers
// only the access token it was given, and checks every signature it receives before it keeps anything.
// Start: mono EInvoiceServer.exe PORT [ACCESS_TOKEN CLIENT_ID CLIENT_SECRET]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace EInvoiceServer
{
    public class Server : IDisposable
    {
        public const int BatchSize = 2;
        readonly HttpListener _listener = new HttpListener();
        readonly List<JObject> _invoices = JArray.Parse(Encoding.UTF8.GetString(Data("invoices.json"))).Cast<JObject>().ToList();
        readonly HashSet<string> _handedOut = new HashSet<string>();
        public readonly string BaseUrl, AccessToken, ClientId, ClientSecret;
        public readonly List<JObject> Received = new List<JObject>();

        public Server(int port, string accessToken = "demo-token", string clientId = "demo-client", string clientSecret = "demo-secret")
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            AccessToken = accessToken; ClientId = clientId; ClientSecret = clientSecret;
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (var server = args.Length > 3 ? new Server(int.Parse(args[0]), args[1], args[2], args[3]) : new Server(int.Parse(args[0])))
            {
                Console.WriteLine($"e-invoice service stand-in on {server.BaseUrl}, access token {server.AccessToken}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public IEnumerable<JObject> Queue(string taxNumber) =>
            _invoices.Where(i => (bool)i["Queued"] && (string)i["TaxNumber"] == taxNumber);

        public void Dispose() => _listener.Close();

        void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var status = 200;
            string answer;
            try
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var request = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                var authorization = context.Request.Headers["Authorization"];
                var bearer = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : null;
                if (path != "/api/token" && path != "/api/received" && bearer != AccessToken && !(bearer == null && IsBuyer(request)))
                {
                    status = 401;
                    answer = "Unauthorized";
                }
                else
                {
                    lock (_invoices)
                    {
                        answer = Answer(path, request, ref status);
                    }
                }
            }
            catch (CheckFailed failed)
            {
                status = path == "/api/wrap" ? 200 : 403;
                answer = JsonConvert.SerializeObject(new { Status = false, Message = failed.Message });
            }
            catch (Exception ex)
            {
                status = 400;
                answer = ex.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = path == "/api/token" ? "text/plain" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // A buyer signs without logging in: its requests come with no bearer token.
        static bool IsBuyer(JObject request) =>
            request["Certificate"] != null || request.Value<bool?>("IsSeller") == false || request.Value<bool?>("IsSignedBySeller") == false;

        string Answer(string path, JObject request, ref int status)
        {
            switch (path)
            {
                case "/api/token":
                    var secret = new XmlDocument();
                    secret.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)request["Data"])));
                    if (secret.SelectSingleNode("/ClientSecret/ClientId")?.InnerText != ClientId || secret.SelectSingleNode("/ClientSecret/ClientSecret")?.InnerText != ClientSecret)
                    {
                        status = 401;
                        return "Unauthorized";
                    }
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes($"<AccessTokenResult><AccessToken>{AccessToken}</AccessToken><RefreshToken>{Guid.NewGuid()}</RefreshToken><ExpireDateTime>{DateTime.UtcNow.AddHours(1):s}</ExpireDateTime></AccessTokenResult>"));
                case "/api/invoices/hashes":
                    CheckAccess(request, path);
                    var ids = request["EInvoiceIds"].Values<string>().ToList();
                    return JsonConvert.SerializeObject(_invoices.Where(i => ids.Contains((string)i["EntityId"])).Select(Hash));
                case "/api/invoices/bulk-hashes":
                    CheckAccess(request, path);
                    return JsonConvert.SerializeObject(new { HashEInvoices = _invoices.Where(i => (string)i["EntityName"] == (string)request["EntityName"]).Select(Hash) });
                case "/api/documents/pdf":
                    CheckAccess(request, path);
                    var document = _invoices.FirstOrDefault(i => (string)i["EntityId"] == (string)request["DocumentId"]);
                    if (document == null)
                    {
                        status = 404;
                        return "Not found";
                    }
                    var seller = (bool)request["IsSeller"];
                    return JsonConvert.SerializeObject(new
                    {
                        Id = document["EntityId"], PageNumber = 1, SignatureName = seller ? "SellerSignature" : "BuyerSignature",
                        Left = seller ? 380 : 50, Right = seller ? 560 : 230, Bottom = 110, Top = 190,
                        SignatureBox = Convert.ToBase64String(Data("box.png")), Content = Convert.ToBase64String(Data("invoice.pdf"))
                    });
                case "/api/wrap":
                    var cert = CheckAccess(request, path);
                    var signedXmls = new[] { "SignedEInvoices", "HashEInvoices" }.SelectMany(list => request[list]?.Select(e => (string)e["Hash"]) ?? new string[0])
                        .Concat(new[] { (string)request["SignedXmlBase64"] }).Where(x => x != null).ToList();
                    if (signedXmls.Any(x => !CheckXml(x, cert)))
                    {
                        throw new CheckFailed("Chữ ký số trên dữ liệu XML không hợp lệ");
                    }
                    if (request["Base64Pdf"] != null && !CheckPdf((string)request["Base64Pdf"], cert))
                    {
                        throw new CheckFailed("Chữ ký số trên tệp PDF không hợp lệ");
                    }
                    Received.Add(request);
                    return JsonConvert.SerializeObject(new { Status = true, Message = $"Đã nhận {(string)request["EntityName"]} đã ký bởi {cert.GetNameInfo(X509NameType.SimpleName, false)}" });
                case "/api/queue":
                    var batch = Queue((string)request["TaxNumber"]).Where(i => !_handedOut.Contains((string)i["EntityId"])).Take(BatchSize).ToList();
                    batch.ForEach(i => _handedOut.Add((string)i["EntityId"]));
                    var isOver = !Queue((string)request["TaxNumber"]).Any(i => !_handedOut.Contains((string)i["EntityId"]));
                    if (isOver)
                    {
                        _handedOut.Clear();
                    }
                    return JsonConvert.SerializeObject(new
                    {
                        Data = batch.Select(i => new { Id = i["EntityId"], EntityName = i["EntityName"], EntityId = i["EntityId"], CustomerId = i["Buyer"], Hash = Hash(i)["Hash"], AppendSigedDataToNode = "/HDon/DSCKS/NBan" }),
                        IsOver = isOver
                    });
                case "/api/queue/sign":
                    var signer = new X509Certificate2(Convert.FromBase64String((string)request["CertBase64"]));
                    foreach (var item in request["Data"])
                    {
                        var invoice = _invoices.FirstOrDefault(i => (string)i["EntityId"] == (string)item["EntityId"]);
                        if (invoice != null && (string)item["X509Certificate2"] == (string)request["CertBase64"] && CheckXml((string)item["SignedData"], signer))
                        {
                            invoice["Queued"] = false;
                            Received.Add((JObject)item);
                        }
                    }
                    return "true";
                case "/api/received":
                    return JsonConvert.SerializeObject(new { Received, Queued = _invoices.Where(i => (bool)i["Queued"]).Select(i => i["EntityId"]) });
            }
            status = 404;
            return "Not found";
        }

        static JObject Hash(JObject invoice) => JObject.FromObject(new
        {
            EntityId = invoice["EntityId"], EntityName = invoice["EntityName"],
            Hash = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><HDon><DLHDon Id=\"SigningData\"><TTChung><SHDon>{invoice["EntityId"]}</SHDon></TTChung><NDHDon><NBan><MST>{invoice["TaxNumber"]}</MST></NBan><NMua><Ten>{invoice["Buyer"]}</Ten></NMua><TToan><TgTTTBSo>{invoice["Total"]}</TgTTTBSo></TToan></NDHDon></DLHDon><DSCKS><NBan /><NMua /></DSCKS></HDon>"))
        });

        // SignAccessInfo must be an XML signed with the certificate that the request names in Certification,
        // for the API called (Api) and the request's access token (Token).
        static X509Certificate2 CheckAccess(JObject request, string path)
        {
            var cert = new X509Certificate2(Convert.FromBase64String((string)request["Certification"]));
            var access = new XmlDocument();
            access.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)request["SignAccessInfo"])));
            var api = access.SelectSingleNode("//Content/Api")?.InnerText;
            if (!CheckXml((string)request["SignAccessInfo"], cert) || !Uri.TryCreate(api, UriKind.Absolute, out var uri) || uri.AbsolutePath != path
                || access.SelectSingleNode("//Content/Token")?.InnerText != ((string)request["Token"] ?? ""))
            {
                throw new CheckFailed("Chữ ký số trên SignAccessInfo không hợp lệ");
            }
            return cert;
        }

        public static bool CheckXml(string base64Xml, X509Certificate2 cert)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64Xml)));
            var signature = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signature.Count != 1)
            {
                return false;
            }
            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)signature[0]);
            return signedXml.CheckSignature(cert, true);
        }

        // The PDF's detached CMS signature must cover the whole file but its /Contents, and check with cert.
        public static bool CheckPdf(string base64Pdf, X509Certificate2 cert)
        {
            var pdf = Convert.FromBase64String(base64Pdf);
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            if (!range.Success)
            {
                return false;
            }
            var r = range.Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
            if (r[0] != 0 || r[2] + r[3] != pdf.Length || pdf[r[1]] != '<' || pdf[r[2] - 1] != '>')
            {
                return false;
            }
            var hex = text.Substring(r[1] + 1, r[2] - r[1] - 2);
            var contents = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            var signed = pdf.Take(r[1]).Concat(pdf.Skip(r[2])).ToArray();
            try
            {
                var signers = new CmsSignedData(new CmsProcessableByteArray(signed), contents).GetSignerInfos().GetSigners().Cast<SignerInformation>().ToList();
                return signers.Count > 0 && signers.All(s => s.Verify(DotNetUtilities.FromX509Certificate(cert)));
            }
            catch (CmsException)
            {
                return false;
            }
        }

        static byte[] Data(string name)
        {
            using (var stream = typeof(Server).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        class CheckFailed : Exception
        {
            public CheckFailed(string message) : base(message) { }
        }
    }
}
