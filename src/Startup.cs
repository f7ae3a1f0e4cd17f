/*
 * Builds the Web API pipeline for each listener: attribute routes first, then CORS for the
 * configured origins with any header and method, then the conventional
 * api/{controller}/{action}/{id} route with an optional id.
 */
using Owin;
using renviNex.EInvoiceTools.Common;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Web.Http;
using System.Web.Http.Cors;

namespace renviNex
{
    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 
            HttpConfiguration config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            // CorsOrigins may list several origins separated by commas.
            config.EnableCors(new EnableCorsAttribute(AppConfig.Instance.CorsOrigins, "*", "*"));
            config.Routes.MapHttpRoute(
               name: "DefaultApi",
               routeTemplate: "api/{controller}/{action}/{id}",
               defaults: new { id = RouteParameter.Optional }
            );
            appBuilder.UseWebApi(config);
        }
    }
}
