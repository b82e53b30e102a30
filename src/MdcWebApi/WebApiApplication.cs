/*
 * On application start, registers the Web API configuration through WebApiConfig.Register and then
 * loads log4net settings from the XML configuration.
 */
using System.Web;
using System.Web.Http;

namespace MdcWebApi
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
			log4net.Config.XmlConfigurator.Configure();
        }
    }
}
