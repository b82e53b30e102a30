using System;
using System.Linq;
using System.Web.Http;
using System.Configuration;
using System.Net;
using Microsoft.Owin.Cors;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security.OAuth;
using MdcWebApi.Data;
using Owin;
using MdcWebApi.Authorization;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Web.Cors;

namespace MdcWebApi
{
    /// <summary>
    /// This is the startup routine used by OWIN creates the HTTP pipeline for
    /// handling incoming HTTP requests.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// This is the entry point from the web service.  This needs to be up here
        /// to get the configuration values before we construct the HTTP pipeline.
        /// That way all the configurations are setup before we need to use them,
        /// even before OWIN gets invoked
        /// </summary>
        private static IDisposable webapp;
        /// <summary>
        /// Static because WebApp.Start builds its own Startup instance; StartServer must set this
        /// before the pipeline, and the CORS provider, read it.
        /// </summary>
        private static Configuration _apiConfig = null;
        private static bool _https;

        public static void StartServer(Configuration apiConfig)
        {
            _apiConfig = apiConfig; 
         
            //Decrypt the section if it's encrypted.
            ConfigurationSection csConfig = _apiConfig.GetSection("connectionStrings");
            // Decryption happens in memory and must come before the connection string is read
            // below.
            if (csConfig.SectionInformation.IsProtected)
            {
                csConfig.SectionInformation.UnprotectSection();
            }

            MdcDatabase.Initialize(_apiConfig.ConnectionStrings.ConnectionStrings[0]);

            //WebApiPort.  The port that the api responds on 
            string _port = _apiConfig.AppSettings.Settings["WebApiPort"].Value;
            // Only the exact lowercase "true" enables https.
            _https = _apiConfig.AppSettings.Settings["WebApiHttps"] != null && _apiConfig.AppSettings.Settings["WebApiHttps"].Value == "true";

            // make sure we are connected to the correct version of the database
            if (!MdcDatabase.IsValidVersion())
            {
                throw new DatabaseException("MDC Database Version does not match Web Service.");
            }

            try
            {
                webapp = WebApp.Start<Startup>(string.Format("{0}://*:{1}",(_https?"https":"http"),_port));
            }
            catch (System.Reflection.TargetInvocationException)
            {
                throw;
            }
        }

        public static void StopServer()
        {
            if (webapp != null)
                webapp.Dispose();
        }

        /// <summary>
        /// Retrieves the installation folder path and constructs the folder
        /// the static client files are served from.
        /// </summary>
        /// <returns></returns>
        private string GetAppFolderPath()
        {
            string appFolderPath = "";
            // Registry32 reads the 32-bit view even on 64-bit Windows.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey predatorKey = baseKey.OpenSubKey(@"SOFTWARE\Predator\Paths\", false))
            if (predatorKey != null)
            {
                // A null name reads the key's default value.
                var pathname = predatorKey.GetValue(null);
                if (pathname != null)
                    appFolderPath = pathname.ToString();
            }

            string sAppFolderPath = "";

            if (appFolderPath.Trim().Length == 0)
            {
                sAppFolderPath = @"C:\Predator Software\MDC Web Service\Apps\MDC Executive";
            }
            else
            {
                // No separator is inserted, so the registry value must end in a backslash, e.g.
                // "D:\Apps\" becomes "D:\Apps\MDC Web Service\Apps\MDC Executive".
                sAppFolderPath = appFolderPath + @"MDC Web Service\Apps\MDC Executive";
            }

            return sAppFolderPath;
        }

        public void Configuration(IAppBuilder app)
        {
            /*
            * ORDER IS CRITICAL FOR THIS.  DO NOT CHANGE OR REORDER THINGS PER
            * THE OWIN COMPONENT SPECS AND HOW IT RESOLVES HTTP REQUESTS
            */

            //Add catch-all exception handling.  This should be the FIRST thing added to the pipeline
            app.UseOwinExceptionHandler();

            //Next Add CORS.  Needed for self-hosted OWIN to complete security handshake before OAUTH to work.
            app.UseCors(new CorsOptions
            {
                PolicyProvider = new PredatorCorsPolicyProvider()
            });

            //Add Static File Handling
            string sAppFolderPath = GetAppFolderPath();

            try
            {
                // An empty RequestPath serves files from the site root. Requests that match no
                // file fall through to Web API.
                app.UseFileServer(new FileServerOptions
                {
                    RequestPath = Microsoft.Owin.PathString.Empty,
                    FileSystem = new PhysicalFileSystem(sAppFolderPath)
                });
            }
            catch (Exception)
            {
                throw;
            }

            // With no WebApiAuthMode setting, the mode is NONE, and the authorization attribute
            // then passes every request.
            string _authmode = PredatorAuthenticationMode.NONE;

            //Determine if Authentication is enabled.
            if (_apiConfig.AppSettings.Settings["WebApiAuthMode"] != null)
                _authmode = _apiConfig.AppSettings.Settings["WebApiAuthMode"].Value;            

            // add windows authentication to request pipeline if required
            if (_authmode.Equals(PredatorAuthenticationMode.WINDOWS))
            {
                // Preflight OPTIONS requests carry no credentials, so they stay anonymous instead
                // of being challenged. The cast assumes the host is HttpListener.
                HttpListener listener = (HttpListener)app.Properties["System.Net.HttpListener"];

                // set necessary authorization delegate scheme selector so OAuth provider can get a hold of 
                // windows username/password credentials
                listener.AuthenticationSchemeSelectorDelegate
                    = request =>
                        string.Compare(request.HttpMethod, "OPTIONS", true) != 0
                            ? AuthenticationSchemes.IntegratedWindowsAuthentication
                            : AuthenticationSchemes.Anonymous;
            }

            ConfigureAuth(app, _authmode);

            //Web API routes
            HttpConfiguration config = ConfigureWebApi();
            // PredatorAuthorizationAttribute reads this key to decide whether to enforce
            // permissions.
            config.Properties.TryAdd("PSI_AuthMode", _authmode); 
            app.UseWebApi(config);           
        }

        /// <summary>
        /// Builds the initial web api using attribute routing and establishes the
        /// tracing mechanism for Katana
        /// </summary>
        /// <returns></returns>
        private HttpConfiguration ConfigureWebApi()
        {
            HttpConfiguration config = new HttpConfiguration();
            //turns on Attribute routes in controllers
            config.MapHttpAttributeRoutes();
            //enables injection of tracing mechanism TraceWriter
            config.EnableSystemDiagnosticsTracing();

            return config;
        }

        /// <summary>
        /// Builds the token based security mechanism used in the system using the requested
        /// authentication type.
        /// </summary>
        public void ConfigureAuth(IAppBuilder app, string authmode)
        {
            /*
             * Client secret used to sign and validate the issued tokens.
             */
            string PREDATOR_CLIENT_SECRET = "<client-secret>";

            IOAuthAuthorizationServerProvider provider;

            // select default authentication provider based on authmode
            if (authmode.Equals(PredatorAuthenticationMode.WINDOWS))
            {
                provider = new WindowsAuthorizationServerProvider();
            }
            else if (authmode.Equals(PredatorAuthenticationMode.NONE))
            {
                provider = new NoneAuthorizationServerProvider();
            }
            else
            {
                // NOTE : don't return NONE default. Forces users to explicitly
                // ask for the 'dangerous' option
                provider = new WindowsAuthorizationServerProvider();
            }

            OAuthAuthorizationServerOptions OAuthOptions 
                = new OAuthAuthorizationServerOptions
                {
                    //Plain http only where the service itself runs on http (WebApiHttps not true)
                    AllowInsecureHttp           = !_https,
                    AccessTokenExpireTimeSpan   = TimeSpan.FromHours(12),
                    TokenEndpointPath           = new Microsoft.Owin.PathString("/token"), 
                    AccessTokenFormat
                        = new PredatorJwtFormat(PREDATOR_CLIENT_SECRET),
                    Provider                    = provider
                };
                
            //Give the application the ability to use a token based approach to validating users.
            app.UseOAuthAuthorizationServer(OAuthOptions);

            // Bearer JWT validation is wired only in PREDATOR mode.
            if(authmode.Equals(PredatorAuthenticationMode.PREDATOR))
            {
                //Tell the application to use a Bearer token and what function to use to resolve whether the token is valid
                app.UseJwtBearerAuthentication(
                    new PredatorJwtOptions(
                            PREDATOR_CLIENT_SECRET, 
                            "<secret-key>"
                            )
                        );
            }
        }

        /// <summary>
        /// Merely provides the OWIN wireup code for CORS that this API responds to
        /// Since this is built inside own certain assemblies are not accessible
        /// like HttpContext, so we use the context information we have to construct
        /// the CORS rules here.
        /// </summary>
        public class PredatorCorsPolicyProvider : ICorsPolicyProvider
        {
            /// <summary>
            /// The caller's Origin is echoed only when listed in WebApiCorsOrigins, compared
            /// case-insensitively. With the setting absent, no origin is allowed.
            /// </summary>
            public Task<CorsPolicy> GetCorsPolicyAsync(Microsoft.Owin.IOwinRequest request)
            {
                var policy = new CorsPolicy
                {
                    AllowAnyMethod      = true,
                    SupportsCredentials = true
                };

                policy.Headers.Add("Accept");
                policy.Headers.Add("Content-Type");
                policy.Headers.Add("Origin");
                policy.Headers.Add("x-psi-token");
                policy.Headers.Add("x-psi-data");
                policy.ExposedHeaders.Add("Content-Disposition");
                // only the origins trusted in WebApiCorsOrigins (comma separated) may call with credentials
                string origin = request.Headers.Get("Origin");
                var trusted = _apiConfig.AppSettings.Settings["WebApiCorsOrigins"];
                if (trusted != null && trusted.Value.Split(',').Select(o => o.Trim()).Contains(origin, StringComparer.OrdinalIgnoreCase))
                    policy.Origins.Add(origin);
                return Task.FromResult<CorsPolicy>(policy);
            }
        }
    }
}
