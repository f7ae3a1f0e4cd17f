/*
 * Performs one signing action against the e-invoice API for the entity in a RequestAccessApi,
 * using the certificate the user picked. Every public method first calls GetAccessApiInfo, which
 * signs a small XML built from the entity name, a target URL and the access token, then packs that
 * signature with the certificate and token. Most methods then sign the caller's Base64 XML at
 * SignNodePath and post it with WrapEntityData to the wrap URL. The PDF and bulk-invoice paths
 * first fetch data from the get URL, sign it, and then sign fresh access XML for the wrap call.
 * The fields are set once in the constructor, and each call rebuilds its access data.
 */
using renviNex.EInvoiceSign.Helpers;
using renviNex.EInvoiceSign.Model;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace renviNex.EInvoiceSign.SyncData
{
    public class SyncDataService
    {
        /// <summary>
        /// Only the text fields of this are copied into the buyer request; its x509 object is not.
        /// </summary>
        private readonly CertificateInfo _certificateInfo;
        /// <summary>
        /// Every signing step casts this certificate's PrivateKey to RSACryptoServiceProvider, so
        /// it must hold a key of that type or the cast throws.
        /// </summary>
        private readonly X509Certificate2 _cert;
        private readonly RequestAccessApi _requestAccessApi;
        /// <summary>
        /// certificateInfo must not be null, since its x509 is read at once.
        /// </summary>
        public SyncDataService(CertificateInfo certificateInfo, RequestAccessApi requestAccessApi)
        {
            _cert= certificateInfo.x509;
            _certificateInfo = certificateInfo;
            _requestAccessApi = requestAccessApi;
        }

        /// <summary>
        /// Fetches the document's PDF, signs it and posts it back. The PDF request sends DocumentId
        /// from Data.EntityId, and IsSeller is true only when ActionType is SignPdfBySeller.
        /// </summary>
        public async  Task<ResponseModel> SignAndSendPdf()
        {
            var accessApiInfo = GetAccessApiInfo();
            accessApiInfo.GetEntitiesApiUrl = _requestAccessApi.Data.GetEntitiesApiUrl;
            accessApiInfo.WrapEntitiesApiUrl = _requestAccessApi.Data.WrapEntitiesApiUrl;
            // The fetch goes to the get URL, so access XML is signed over that URL here, and its
            // Base64 form overwrites SignAccessInfo at the next step.
            var xmlRawData = XmlHelper.BuildXml(accessApiInfo.EntityName, accessApiInfo.GetEntitiesApiUrl, accessApiInfo.Token);
            var signedXmlData = SignXmlDataHelper.ExecSignRawXml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert, xmlRawData);

            accessApiInfo.SignAccessInfo = XmlHelper.ConvertToBase64String(signedXmlData);
            var pdfInfo = await EInvoiceApiHelper.GetDocumentPdf(new RequestSignDocumentPdfModel
            {
                Token = accessApiInfo.Token,
                GetEntitiesApiUrl = accessApiInfo.GetEntitiesApiUrl,
                Certification =accessApiInfo.Certification,
                SignAccessInfo =accessApiInfo.SignAccessInfo,
                DocumentId = _requestAccessApi.Data.EntityId,
                EntityName = accessApiInfo.EntityName,
                IsSeller = (_requestAccessApi.ActionType == EInvoiceTools.Models.ActionType.SignPdfBySeller),
                IsCashRegister = accessApiInfo.IsCashRegister
            });

            // No PDF came back, so the method stops with a failure before the PDF is signed or
            // anything is posted.
            if (pdfInfo == null)
            {
                return new ResponseModel
                {
                    Status = false,
                    Message = "Không tìm thấy nội dung pdf"
                };
            }

            // SignPdfHelper returns the signed PDF as Base64, which goes straight into Base64Pdf.
            var base64PdfSigned = SignPdfHelper.Sign(_cert, pdfInfo);

            // SignAccessInfo now holds the get-URL signature, so the wrap call gets its own
            // signature over WrapEntitiesApiUrl.
            var wrapXmlRawData = XmlHelper.BuildXml(accessApiInfo.EntityName, accessApiInfo.WrapEntitiesApiUrl, accessApiInfo.Token);
            var signedWrapXmlData =  SignXmlDataHelper.ExecSignRawXml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert, wrapXmlRawData);

            return await EInvoiceApiHelper.WrapDocumentPdf(new SignDocumentPdf()
            {
                Base64Pdf = base64PdfSigned,
                Certification = accessApiInfo.Certification,
                EntityName = accessApiInfo.EntityName,
                Token =accessApiInfo.Token,
                DocumentId =_requestAccessApi.Data.EntityId,
                WrapEntitiesApiUrl = accessApiInfo.WrapEntitiesApiUrl,
                SignAccessInfo =XmlHelper.ConvertToBase64String(signedWrapXmlData),
                IsSignedBySeller = _requestAccessApi.ActionType == EInvoiceTools.Models.ActionType.SignPdfBySeller,
                IsCashRegister = accessApiInfo.IsCashRegister

            });
        }

        /// <summary>
        /// Signs the buyer's invoice XML in Data.Hash at SignNodePath and posts it with the
        /// certificate's display details. The access signature from GetAccessApiInfo is reused as
        /// is, because it already targets the wrap URL. The Certificate copy carries only text
        /// fields, not the X509Certificate2 object.
        /// </summary>
        public async Task<ResponseModel> SignAndSendInvoiceByBuyer()
        {
            var accessApiInfo = GetAccessApiInfo();
            // ExecSignBase64Xml takes the Base64 XML and the node path; its signed XML result is
            // Base64-encoded again for SignedXmlBase64.
            var base64Xml =
                XmlHelper.ConvertToBase64String(SignXmlDataHelper.ExecSignBase64Xml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey,_cert,
                    _requestAccessApi.Data.Hash, _requestAccessApi.Data.SignNodePath));


            var wrapEInvoiceByBuyerModel = new WrapEInvoiceByBuyerModel()
            {
                Certification= accessApiInfo.Certification,
                SignAccessInfo = accessApiInfo.SignAccessInfo,
                EntityId = _requestAccessApi.Data.EntityId,
                EntityName = accessApiInfo.EntityName,
                SignedXmlBase64 = base64Xml,
                Token= accessApiInfo.Token,
                IsCashRegister = accessApiInfo.IsCashRegister,
                Certificate = new CertificateInfo()
                {
                    Base64= _certificateInfo.Base64,
                    CN = _certificateInfo.CN,
                    IssuedBy= _certificateInfo.IssuedBy,
                    Serial = _certificateInfo.Serial,
                    ValidFrom = _certificateInfo.ValidFrom,
                    ValidTo = _certificateInfo.ValidTo
                }
            };

            return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, wrapEInvoiceByBuyerModel, accessApiInfo.Token);
        }

      
        /// <summary>
        /// Same flow as the buyer path but without certificate details: it signs Data.Hash at
        /// SignNodePath, wraps it in a WrapEntityModel and posts it to the wrap URL.
        /// </summary>
        public async Task<ResponseModel> SignAndSendXml()
        {
            var accessApiInfo = GetAccessApiInfo();
            var base64Xml =
                XmlHelper.ConvertToBase64String(SignXmlDataHelper.ExecSignBase64Xml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert,
                    _requestAccessApi.Data.Hash, _requestAccessApi.Data.SignNodePath));


            var wrapModel = new WrapEntityModel()
            {
                Certification = accessApiInfo.Certification,
                SignAccessInfo = accessApiInfo.SignAccessInfo,
                EntityId = _requestAccessApi.Data.EntityId,
                EntityName = accessApiInfo.EntityName,
                SignedXmlBase64 = base64Xml,
                Token=accessApiInfo.Token,
                IsCashRegister= accessApiInfo.IsCashRegister
            };

            return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, wrapModel, accessApiInfo.Token);
        }

        /// <summary>
        /// Bulk path: fetches hashes for Data.EntityIds, signs each one, then posts them all in one
        /// wrap call. GetAccessApiInfo(false) signs over the get URL, because the first request is
        /// the fetch. Example: ids A and B return two entries; each Hash is replaced by its signed,
        /// Base64-encoded XML, while EntityId and EntityName carry over, giving two entries in
        /// SignedEInvoices.
        /// </summary>
        public async Task<ResponseModel> SignAndSendInvoices()
        {
            var accessApiInfo = GetAccessApiInfo(false);
          
            var hashEInvoices = await EInvoiceApiHelper.GetEntityData<IList<HashEInvoice>>(
                new RequestSignEInvoiceModel
                {
                    Token = accessApiInfo.Token,
                    GetEntitiesApiUrl =_requestAccessApi.Data.GetEntitiesApiUrl,
                    Certification = accessApiInfo.Certification,
                    SignAccessInfo = accessApiInfo.SignAccessInfo,
                    EInvoiceIds =  _requestAccessApi.Data.EntityIds,
                    EntityName = accessApiInfo.EntityName,
                    IsCashRegister = accessApiInfo.IsCashRegister
                });

            // A null or empty list returns Status false (the default) with a message blaming the
            // API connection, and nothing is signed.
            if (hashEInvoices == null || hashEInvoices.Count == 0)
            {
                return new ResponseModel
                {
                    Message = "Có lỗi xảy ra. Kết nối api có vấn đề."
                };
            }


            var signedEInvoices = new List<HashEInvoice>();
            // One SignNodePath serves every entry, so every fetched XML must have the node at that
            // path.
            foreach (var item in hashEInvoices)
            {
                var hashReSigned = XmlHelper.ConvertToBase64String(SignXmlDataHelper.ExecSignBase64Xml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert, item.Hash, _requestAccessApi.Data.SignNodePath));
                signedEInvoices.Add(new HashEInvoice
                {
                    EntityId = item.EntityId,
                    Hash = hashReSigned,
                    EntityName = item.EntityName
                });
            }


            if (signedEInvoices.Count == 0)
            {
                return new ResponseModel();
            }

            //ký lại đảm bảo token là chữ mình ký
            var xmlWrapDataRaw = XmlHelper.BuildXml(accessApiInfo.EntityName, _requestAccessApi.Data.WrapEntitiesApiUrl, accessApiInfo.Token);
            // This wrap access signature is over WrapEntitiesApiUrl and is turned into UTF-8
            // bytes, then Base64, for SignAccessInfo.
            var xmlWrapDataRawSigned = SignXmlDataHelper.ExecSignRawXml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert, xmlWrapDataRaw);
            var xmlWrapSignedBase64 = Encoding.UTF8.GetBytes(xmlWrapDataRawSigned);
            var wrapEInvoicesModel = new WrapEInvoicesModel()
            {
                Token=accessApiInfo.Token,
                SignedEInvoices = signedEInvoices,
                SignAccessInfo =Convert.ToBase64String(xmlWrapSignedBase64) ,
                Certification=accessApiInfo.Certification,
                WrapEntitiesApiUrl =_requestAccessApi.Data.WrapEntitiesApiUrl,
                EntityName =accessApiInfo.EntityName,
                IsCashRegister =accessApiInfo.IsCashRegister
            };


          return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, wrapEInvoicesModel, accessApiInfo.Token);

        }

        /// <summary>
        /// Signs an error notice's XML in Data.Hash at SignNodePath and posts it as a
        /// WrapErrorInformModel, with the same steps as SignAndSendXml.
        /// </summary>
        public async Task<ResponseModel> SignAndSendErrorInform()
        {
            var accessApiInfo = GetAccessApiInfo();
            var base64Xml =
                XmlHelper.ConvertToBase64String(SignXmlDataHelper.ExecSignBase64Xml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert,
                    _requestAccessApi.Data.Hash, _requestAccessApi.Data.SignNodePath));


            var wrapModel = new WrapErrorInformModel()
            {
                Certification = accessApiInfo.Certification,
                SignAccessInfo = accessApiInfo.SignAccessInfo,
                EntityId = _requestAccessApi.Data.EntityId,
                EntityName = accessApiInfo.EntityName,
                SignedXmlBase64 = base64Xml,
                Token = accessApiInfo.Token,
                IsCashRegister = accessApiInfo.IsCashRegister
            };

            return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, wrapModel, accessApiInfo.Token);
        }

        /// <summary>
        /// Same steps as SignAndSendXml, sent as a WrapSummaryTableModel.
        /// </summary>
        public async Task<ResponseModel> SignAndSendSummaryTable()
        {
            var accessApiInfo = GetAccessApiInfo();
            var base64Xml =
                XmlHelper.ConvertToBase64String(SignXmlDataHelper.ExecSignBase64Xml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert,
                    _requestAccessApi.Data.Hash, _requestAccessApi.Data.SignNodePath));


            var wrapModel = new WrapSummaryTableModel()
            {
                Certification = accessApiInfo.Certification,
                SignAccessInfo = accessApiInfo.SignAccessInfo,
                EntityId = _requestAccessApi.Data.EntityId,
                EntityName = accessApiInfo.EntityName,
                SignedXmlBase64 = base64Xml,
                Token = accessApiInfo.Token,
                IsCashRegister = accessApiInfo.IsCashRegister
            };

            return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, wrapModel, accessApiInfo.Token);
        }

        /// <summary>
        /// Same steps again, sent as a WrapDeclarationFormModel.
        /// </summary>
        public async Task<ResponseModel> SignAndSendDeclarationForm()
        {
            var accessApiInfo = GetAccessApiInfo();
            var base64Xml =
                XmlHelper.ConvertToBase64String(SignXmlDataHelper.ExecSignBase64Xml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert,
                    _requestAccessApi.Data.Hash, _requestAccessApi.Data.SignNodePath));


            var wrapModel = new WrapDeclarationFormModel()
            {
                Certification = accessApiInfo.Certification,
                SignAccessInfo = accessApiInfo.SignAccessInfo,
                EntityId = _requestAccessApi.Data.EntityId,
                EntityName = accessApiInfo.EntityName,
                SignedXmlBase64 = base64Xml,
                Token = accessApiInfo.Token,
                IsCashRegister = accessApiInfo.IsCashRegister
            };

            return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, wrapModel, accessApiInfo.Token);
        }


        /// <summary>
        /// Posts only the access block (signed access XML, Base64 certificate and token) and signs
        /// no entity data.
        /// </summary>
        public async Task<ResponseModel> SendDigitalSignature()
        {
            var accessApiInfo = GetAccessApiInfo();

            return await EInvoiceApiHelper.WrapEntityData(_requestAccessApi.Data.WrapEntitiesApiUrl, accessApiInfo, accessApiInfo.Token);
        }
        /// <summary>
        /// Builds the shared access block. isWrapEntity picks which URL goes into the signed XML:
        /// true, the default, for the wrap URL, and false for the get URL, so the signature matches
        /// the endpoint called first. The signed XML string becomes UTF-8 bytes and then Base64 for
        /// SignAccessInfo.
        /// </summary>
        private AccessApiInfo GetAccessApiInfo(bool isWrapEntity =true)
        {
            var apiUrl = isWrapEntity ? _requestAccessApi.Data.WrapEntitiesApiUrl : _requestAccessApi.Data.GetEntitiesApiUrl;
           
            // X509ContentType.Cert exports only the public certificate in DER form, without the
            // private key; its Base64 goes out as Certification.
            var base64Certification = Convert.ToBase64String(_cert.Export(X509ContentType.Cert));
            var xmlRawData = XmlHelper.BuildXml(_requestAccessApi.Data.EntityName, apiUrl, _requestAccessApi.AccessToken);
            var signedXmlData = SignXmlDataHelper.ExecSignRawXml((System.Security.Cryptography.RSACryptoServiceProvider)_cert.PrivateKey, _cert, xmlRawData);

            byte[] signedXmlBytes = Encoding.UTF8.GetBytes(signedXmlData);

            // URLs and the cash-register flag come straight from the request, whichever URL was
            // signed.
            var entityData = _requestAccessApi.Data;
            return new AccessApiInfo
            {
                SignAccessInfo = Convert.ToBase64String(signedXmlBytes),
                Token = _requestAccessApi.AccessToken,
                Certification = base64Certification,
                EntityName =entityData.EntityName,
                GetEntitiesApiUrl = entityData.GetEntitiesApiUrl,
                WrapEntitiesApiUrl = entityData.WrapEntitiesApiUrl,
                IsCashRegister = entityData.IsCashRegister
            };
        }
    }
}
