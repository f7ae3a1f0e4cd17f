using renviNex.EInvoiceSign.Model;
using renviNex.EInvoiceTools.Business;
using renviNex.EInvoiceTools.Common;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Web.Http;

namespace renviNex.EInvoiceSign.Api
{
    public class EInvoiceSignController : ApiController
    {
        [HttpGet]
        public IHttpActionResult IsOnline()
        {
            var response = new ResponseMessages
            {
                Status = true,
                Message = "success",
            };

            return Ok(response);
        }

        [HttpGet]
        public string Version()
        {
            var version1 = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            var version2 = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            var version3 = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            var version4 = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version4} - {Assembly.GetExecutingAssembly().Location}";
        }

        [HttpPost]
        public IHttpActionResult SignDocument(SignatureRequestModel requestData)
        {
            var response = new SignDocumentService().Execute(requestData);
            return Ok(response);
        }
    }
}
