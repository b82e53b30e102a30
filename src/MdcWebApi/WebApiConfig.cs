using System.Configuration;
using System.Web.Http;
using MdcWebApi.Data;

namespace MdcWebApi
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Web API configuration of the IIS host: the database of the web application's first
        /// connection string and the attribute routes of the controllers, as Startup.StartServer
        /// and Startup.ConfigureWebApi set them up for the self-host.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            // Index 0 counts connection strings merged in from machine-level configuration too, so
            // the first entry need not be one declared in this application's file.
            MdcDatabase.Initialize(ConfigurationManager.ConnectionStrings[0]);
            config.MapHttpAttributeRoutes();
        }
    }
}
