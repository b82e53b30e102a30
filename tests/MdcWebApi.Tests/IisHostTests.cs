using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MdcWebApi.Tests
{
    /// <summary>
    /// The IIS host: a site folder with the shipped Global.asax and Web.config (its connection string
    /// pointed at the SQL Server stand-in) and the build output in bin/, loaded in-process by Mono's
    /// System.Web as IIS loads it. WindowsUserModule does IIS Windows authentication's part.
    /// </summary>
    [Collection("Server")]
    public class IisHostTests
    {
        private readonly ServerFixture _server;

        public IisHostTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SiteAnswersTheMachinesToAWindowsUserWithThePermission()
        {
            string build = AppDomain.CurrentDomain.BaseDirectory;
            string site = Path.Combine(_server.Folder, "site");
            string bin = Path.Combine(site, "bin");
            Directory.CreateDirectory(bin);
            // ASP.NET loads the site's assemblies from bin. The whole build output therefore goes
            // there, including this test assembly for SiteHost and WindowsUserModule.
            foreach (string file in Directory.GetFiles(build))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.Copy(Path.Combine(build, "site", "Global.asax"), Path.Combine(site, "Global.asax"));
            XDocument config = XDocument.Load(Path.Combine(build, "site", "Web.config"));
            // Element("add") is the first entry. The shipped Web.config must hold
            // connectionStrings with an add under it, or this throws NullReferenceException.
            config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString", ServerFixture.Connection);
            // The module is registered by its assembly-qualified name, so the site's application
            // domain resolves it from bin.
            config.Root.Element("system.web").Add(new XElement("httpModules", new XElement("add",
                new XAttribute("name", "WindowsUser"), new XAttribute("type", typeof(WindowsUserModule).AssemblyQualifiedName))));
            config.Save(Path.Combine(site, "Web.config"));

            // The host lives in a new application domain and comes back as a proxy. That is why
            // SiteHost derives from MarshalByRefObject.
            SiteHost host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);

            string body;
            Assert.Equal(200, host.Get("api/machines", @"CORP\alice", out body));
            Assert.Equal(new[] { "M01", "M02" }, JArray.Parse(body).Select(machine => (string)machine["number"]));
            // Without a Windows user the module sets no principal, so the site answers 401.
            Assert.Equal(401, host.Get("api/machines", null, out body));
        }
    }

    /// <summary>
    /// Runs in the site's application domain and hands requests to ASP.NET as IIS does.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        public int Get(string path, string windowsUser, out string body)
        {
            StringWriter output = new StringWriter();
            SiteRequest request = new SiteRequest(path, windowsUser, output);
            HttpRuntime.ProcessRequest(request);
            // ProcessRequest can return before the request ends. After 30 seconds the wait gives
            // up silently, and the status may still be 0.
            request.Ended.WaitOne(TimeSpan.FromSeconds(30));
            body = output.ToString();
            return request.Status;
        }
    }

    /// <summary>
    /// A request with the Windows user IIS authenticated, if it has one; its status code, and when it ended.
    /// </summary>
    public class SiteRequest : SimpleWorkerRequest
    {
        public readonly string WindowsUser;
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);
        public int Status;

        public SiteRequest(string page, string windowsUser, TextWriter output) : base(page, "", output)
        {
            WindowsUser = windowsUser;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
        }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            Ended.Set();
        }
    }

    /// <summary>
    /// IIS Windows authentication's part: the request's user is the Windows user IIS authenticated.
    /// </summary>
    public class WindowsUserModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (sender, e) =>
            {
                // This assumes every request comes from SiteHost; any other worker request makes
                // the cast throw.
                SiteRequest request = (SiteRequest)((IServiceProvider)app.Context).GetService(typeof(HttpWorkerRequest));
                if (request.WindowsUser != null)
                    app.Context.User = new GenericPrincipal(new GenericIdentity(request.WindowsUser, "Negotiate"), new string[0]);
            };
        }

        public void Dispose()
        {
        }
    }
}
