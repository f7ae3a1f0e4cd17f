/*
 * Exposes three Web API actions: a liveness check that always answers success, a version string
 * giving the executing assembly's version and file path, and a signing endpoint that hands the
 * posted request to SignDocumentService.
 */
using renviNex.EInvoiceSign.Model;
using renviNex.EInvoiceTools.Business;
using renviNex.EInvoiceTools.Common;
using System;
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
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version} - {Assembly.GetExecutingAssembly().Location}";
        }

        [HttpPost]
        public IHttpActionResult SignDocument(SignatureRequestModel requestData)
        {
            // Whatever the service returns, including null, is sent back with HTTP 200.
            var response = new SignDocumentService().Execute(requestData);
            return Ok(response);
        }
    }
}
