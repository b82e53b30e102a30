// Stand-in for the packages Microsoft.AspNet.WebApi.Owin (UseWebApi) and Microsoft.AspNet.WebApi.Tracing
// (EnableSystemDiagnosticsTracing), written for this project: the NuGet feed used here does not serve them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using System.Web.Http.Tracing;

namespace Microsoft.Owin
{
    internal static class WebApiBridge
    {
        public static Func<IOwinContext, Task<bool>> Create(HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration), true);
            return context => SendAsync(invoker, configuration, context.Environment);
        }

        private static async Task<bool> SendAsync(HttpMessageInvoker invoker, HttpConfiguration configuration, IDictionary<string, object> env)
        {
            var requestHeaders = OwinContext.Get<IDictionary<string, string[]>>(env, "owin.RequestHeaders");
            string[] host;
            string path = string.Join("/", OwinContext.Get<string>(env, "owin.RequestPath").Split('/').Select(Uri.EscapeDataString));
            string query = OwinContext.Get<string>(env, "owin.RequestQueryString");
            var uri = new Uri(OwinContext.Get<string>(env, "owin.RequestScheme") + "://"
                + (requestHeaders.TryGetValue("Host", out host) ? host[0] : "localhost") + path
                + (string.IsNullOrEmpty(query) ? "" : "?" + query));
            using (var request = new HttpRequestMessage(new HttpMethod(OwinContext.Get<string>(env, "owin.RequestMethod")), uri))
            {
                request.Content = new StreamContent(OwinContext.Get<Stream>(env, "owin.RequestBody"));
                foreach (KeyValuePair<string, string[]> header in requestHeaders)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                bool local = OwinContext.Get<bool>(env, "server.IsLocal");
                IncludeErrorDetailPolicy policy = configuration.IncludeErrorDetailPolicy;
                request.Properties["MS_OwinEnvironment"] = env;
                // VirtualPathRoot is always "/" in this stub. The Web API OWIN adapter takes it
                // from owin.RequestPathBase.
                request.SetRequestContext(new HttpRequestContext
                {
                    Principal = OwinContext.Get<IPrincipal>(env, "server.User"),
                    Configuration = configuration,
                    IsLocal = local,
                    IncludeErrorDetail = policy == IncludeErrorDetailPolicy.Always || (policy != IncludeErrorDetailPolicy.Never && local),
                    VirtualPathRoot = "/",
                    Url = new UrlHelper(request)
                });
                using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                {
                    env["owin.ResponseStatusCode"] = (int)response.StatusCode;
                    var responseHeaders = OwinContext.Get<IDictionary<string, string[]>>(env, "owin.ResponseHeaders");
                    foreach (KeyValuePair<string, IEnumerable<string>> header in response.Content == null
                        ? response.Headers : response.Headers.Concat(response.Content.Headers))
                    {
                        responseHeaders[header.Key] = header.Value.ToArray();
                    }
                    if (response.Content != null)
                    {
                        await response.Content.CopyToAsync(OwinContext.Get<Stream>(env, "owin.ResponseBody")).ConfigureAwait(false);
                    }
                }
            }
            // The request is always reported as answered, even for a 404 when no route matched.
            // The Web API OWIN adapter hands such a route-miss 404 on to the next middleware.
            return true;
        }
    }
}

namespace System.Web.Http
{
    public static class SystemDiagnosticsTracingExtensions
    {
        public static SystemDiagnosticsTraceWriter EnableSystemDiagnosticsTracing(this HttpConfiguration configuration)
        {
            var writer = new SystemDiagnosticsTraceWriter();
            configuration.Services.Replace(typeof(ITraceWriter), writer);
            return writer;
        }
    }
}

namespace System.Web.Http.Tracing
{
    public class SystemDiagnosticsTraceWriter : ITraceWriter
    {
        public TraceLevel MinimumLevel { get; set; } = TraceLevel.Info;

        public void Trace(HttpRequestMessage request, string category, TraceLevel level, Action<TraceRecord> traceAction)
        {
            if (level == TraceLevel.Off || level < MinimumLevel || traceAction == null)
            {
                return;
            }
            var record = new TraceRecord(request, category, level);
            traceAction(record);
            System.Diagnostics.Trace.WriteLine(string.Format("{0} {1} {2} {3}.{4} {5} {6}", record.Level, record.Kind, request?.RequestUri,
                record.Operator, record.Operation, record.Message, record.Exception), category);
        }
    }
}
