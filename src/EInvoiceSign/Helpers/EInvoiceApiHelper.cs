/*
 * Talks to the remote e-invoice API and drives bulk XML signing. Every call goes through
 * GetRestResponse as a JSON POST, with a Bearer header only when a token is supplied. The
 * GetEntityData and WrapEntityData methods serialize a model, post it, and turn a non-200 reply
 * into default(T) or an empty ResponseModel. BulkSignXml chains them: it signs a small request XML
 * to fetch hashes, signs each hash document locally, then signs a second request XML and posts the
 * signed set.
 */
using renviNex.EInvoiceSign.Model;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace renviNex.EInvoiceSign.Helpers
{
    public static class EInvoiceApiHelper
    {
        #region Get Entity and Wrap Entity

        public static async Task<DocumentPdf> GetDocumentPdf(AccessApiInfo model)
        {
            var document = await GetEntityData<DocumentPdf>(model);
            return document;
        }

        public static async Task<ResponseModel> WrapDocumentPdf(SignDocumentPdf model)
        {
            var response = await WrapEntityData(model.WrapEntitiesApiUrl, model, model.Token);

            return response;
        }

        public static async Task<BulkHashEInvoice> GetHashEInvoices(AccessApiInfo model)
        {
            var bulkHashEInvoice = await GetEntityData<BulkHashEInvoice>(model);
            return bulkHashEInvoice;
        }

        public static async Task<ResponseModel> WrapEInvoice(string apiUrl, BulkSignEInvoice model)
        {
            var response = await WrapEntityData(apiUrl, model, model.Token);

            return response;
        }

        public static async Task<T> GetEntityData<T>(AccessApiInfo model)
        {
            var json = JsonConvert.SerializeObject(model);
            var data = await GetEntityData<T>(json, model.GetEntitiesApiUrl, model.Token);

            return data;
        }

        public static async Task<T> GetEntityData<T>(RequestSignEInvoiceModel model)
        {
            var json = JsonConvert.SerializeObject(model);
            var data = await GetEntityData<T>(json, model.GetEntitiesApiUrl, model.Token);

            return data;
        }

        /// <summary>
        /// A non-200 reply gives default(T), which is null for the model classes used here;
        /// BulkSignXml checks for that null. A 200 body is deserialized as-is.
        /// </summary>
        public static async Task<T> GetEntityData<T>(string jsonData, string api, string token)
        {
            var response = await GetRestResponse(api, jsonData, token);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return default;
            }

            var datum = JsonConvert.DeserializeObject<T>(response.Content);

            return datum;
        }

        /// <summary>
        /// Unlike GetEntityData, a failed status yields a new empty ResponseModel rather than null,
        /// so a non-null result does not by itself show success.
        /// </summary>
        public static async Task<ResponseModel> WrapEntityData<T>(string apiUrl, T model, string token)
        {
            var json = JsonConvert.SerializeObject(model);
            var response = await GetRestResponse(apiUrl, json, token);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new ResponseModel();
            }

            var responseApi = JsonConvert.DeserializeObject<ResponseModel>(response.Content);
            return responseApi;
        }

        #endregion Get Entity and Wrap Entity

        #region Sign Array Entities

        /// <summary>
        /// The input is base64 of UTF-8 JSON for an AccessApiInfo. Returns the token when done, or
        /// an empty string when that JSON decodes to null, the hash fetch fails, or no hashes come
        /// back.
        /// </summary>
        public static async Task<string> BulkSignXml(X509Certificate2 cert, string base64BulkHashEInvoice, string appendNode)
        {
            var accessApiInfo = StringToObject<AccessApiInfo>(base64BulkHashEInvoice);
            if (accessApiInfo == null)
            {
                return string.Empty;
            }

            // The Cert content type exports only the public certificate; it travels as
            // Certification on both requests.
            var base64Cert = System.Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            var requestXml = XmlHelper.BuildXml(accessApiInfo.EntityName, accessApiInfo.GetEntitiesApiUrl,
                accessApiInfo.Token);
            // A null appendNode makes SignXml put the signature under the Invoice root and drop
            // the declaration; the result is UTF-8 encoded and sent base64 as SignAccessInfo.
            var signedRequestXml = SignXmlDataHelper.SignRawXml(cert, requestXml, null);
            var base64Bytes = Encoding.UTF8.GetBytes(signedRequestXml);
            accessApiInfo.SignAccessInfo = System.Convert.ToBase64String(base64Bytes);
            accessApiInfo.Certification = base64Cert;
            var bulkHashEInvoice = await GetHashEInvoices(accessApiInfo);
            if (bulkHashEInvoice == null)
            {
                return string.Empty;
            }

            var signedEInvoices = new List<HashEInvoice>();

            foreach (var hashEInvoice in bulkHashEInvoice.HashEInvoices)
            {
                // Each Hash arrives as base64 XML that SignXml decodes and signs at appendNode;
                // the signed text is re-encoded to base64 and keeps its EntityId for the wrap
                // request.
                var signedEInvoice = XmlHelper.ConvertToBase64String(SignXmlDataHelper.SignXml(cert, hashEInvoice.Hash, appendNode));

                signedEInvoices.Add(new HashEInvoice
                {
                    EntityId = hashEInvoice.EntityId,
                    Hash = signedEInvoice
                });
            }

            if (signedEInvoices.Count == 0)
            {
                return string.Empty;
            }

            // A fresh request XML naming the wrap URL is signed for this second call, since the
            // first one named the fetch URL.
            var wrapRequestXml = XmlHelper.BuildXml(accessApiInfo.EntityName, accessApiInfo.WrapEntitiesApiUrl, accessApiInfo.Token);
            var signedWrapRequestXml = SignXmlDataHelper.SignRawXml(cert, wrapRequestXml, null);
            base64Bytes = Encoding.UTF8.GetBytes(signedWrapRequestXml);

            var signEInvoice = new BulkSignEInvoice
            {
                Token = accessApiInfo.Token,
                HashEInvoices = signedEInvoices,
                SignAccessInfo = System.Convert.ToBase64String(base64Bytes),
                Certification = base64Cert,
                WrapEntitiesApiUrl = accessApiInfo.WrapEntitiesApiUrl,
                EntityName = accessApiInfo.EntityName
            };

            // The wrap response is not inspected; the token is returned once the post completes.
            await WrapEInvoice(accessApiInfo.WrapEntitiesApiUrl, signEInvoice);
            return accessApiInfo.Token;
        }

        #endregion

        #region Queued EInvoice

        /// <summary>
        /// Returns null on any non-200 status; ConfigureAwait(false) keeps the continuation off the
        /// caller's synchronization context.
        /// </summary>
        public static async Task<QueuedEInvoiceResult> GetQueuedEInvoice(string apiUrl, RequestAccessApi model, string accessToken)
        {
            var json = JsonConvert.SerializeObject(model);
            var response = await GetRestResponse(apiUrl, json, accessToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<QueuedEInvoiceResult>(response.Content);
            }

            return null;
        }

        public static async Task<bool> SyncQueuedEInvoice(string apiUrl, SignEInvoiceModel model, string accessToken)
        {
            var json = JsonConvert.SerializeObject(model);
            var response = await GetRestResponse(apiUrl, json, accessToken).ConfigureAwait(false);

            // Success is judged only by an HTTP 200 status; the body is ignored.
            return response.StatusCode == HttpStatusCode.OK;
        }

        #endregion

        /// <summary>
        /// Credentials go out as base64 UTF-8 XML inside a JSON Data field with no Bearer header,
        /// and a 200 reply body is read as base64 XML of an AccessTokenResult.
        /// </summary>
        public static async Task<AccessToken> GetAccessToken(string apiUrl, string clientId, string clientSecret)
        {
            var accessToken = new AccessToken();
            var clientApi = new ClientSecretModel { ClientId = clientId, ClientSecret = clientSecret };
            var xml = XmlHelper.ConvertToBase64String(XmlHelper.Serialize(clientApi));

            var json = JsonConvert.SerializeObject(new { Data = xml });
            var response = await GetRestResponse(apiUrl, json, null).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var accessTokenResult = XmlHelper.Deserialize<AccessTokenResult>(XmlHelper.ConvertBase64StringToXml(response.Content));
                accessToken.Token = accessTokenResult.AccessToken;
                accessToken.RefreshToken = accessTokenResult.RefreshToken;
                // A blank expiry falls back to one hour from now in UTC; otherwise the string is
                // parsed with the current culture. On non-200 the returned AccessToken keeps its
                // default values.
                accessToken.ExpireDateTime = string.IsNullOrWhiteSpace(accessTokenResult.ExpireDateTime) ? DateTime.UtcNow.AddHours(1.00) : DateTime.Parse(accessTokenResult.ExpireDateTime);
            }
            return accessToken;
        }

        private static async Task<IRestResponse> GetRestResponse(string apiUrl, string json, string token)
        {
            var client = new RestClient(apiUrl) { Timeout = -1 };
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("application/json", json, ParameterType.RequestBody);

            if (!string.IsNullOrWhiteSpace(token))
            {
                request.AddHeader("Authorization", "Bearer " + token);
            }

            var response = await client.ExecuteAsync(request).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Extension that decodes base64 to UTF-8 text and parses it as JSON; malformed base64
        /// throws FormatException rather than returning null.
        /// </summary>
        public static T StringToObject<T>(this string base64String)
        {
            var bytes = Convert.FromBase64String(base64String);

            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(bytes));
        }
    }
}
