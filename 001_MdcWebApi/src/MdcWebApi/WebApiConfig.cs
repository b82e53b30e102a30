using System.Web.Http;

namespace MdcWebApi
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Web API configuration of the IIS host: the attribute routes of the controllers,
        /// as Startup.ConfigureWebApi maps them for the self-host.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
