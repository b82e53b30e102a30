// Stand-in for the packages Microsoft.Owin.Hosting and Microsoft.Owin.Host.HttpListener, written
// for this project: the NuGet feed used here does not serve them. Runs the OWIN pipeline on an
// HttpListener; each response is buffered and written once the pipeline is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Owin;

using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            var app = new AppBuilder();
            app.Properties["System.Net.HttpListener"] = listener;
            try
            {
                typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                    .Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
                listener.Start();
            }
            catch
            {
                listener.Close();
                throw;
            }
            AppFunc pipeline = app.Build();
            Task.Run(() => AcceptLoop(listener, pipeline));
            return listener;
        }

        private static async Task AcceptLoop(HttpListener listener, AppFunc app)
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = await listener.GetContextAsync().ConfigureAwait(false);
                    _ = Task.Run(() => HandleAsync(context, app));
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception)
                {
                    // Closed, or a request the listener refused: the loop condition decides.
                }
            }
        }

        private static async Task HandleAsync(HttpListenerContext context, AppFunc app)
        {
            HttpListenerRequest request = context.Request;
            var requestHeaders = request.Headers.AllKeys.ToDictionary(key => key, key => new[] { request.Headers[key] }, StringComparer.OrdinalIgnoreCase);
            var body = new MemoryStream();
            var responseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // In this stub, PathBase is always empty and RequestPath holds the whole unescaped
            // path. The Katana HttpListener host splits the listener prefix's path off as
            // PathBase. Keys the OWIN spec requires, such as owin.CallCancelled, owin.Version and
            // owin.RequestProtocol, are also left out here.
            var env = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "owin.RequestMethod", request.HttpMethod },
                { "owin.RequestScheme", request.Url.Scheme },
                { "owin.RequestPathBase", string.Empty },
                { "owin.RequestPath", Uri.UnescapeDataString(request.Url.AbsolutePath) },
                { "owin.RequestQueryString", request.Url.Query.TrimStart('?') },
                { "owin.RequestHeaders", requestHeaders },
                { "owin.RequestBody", request.InputStream },
                { "owin.ResponseStatusCode", 200 },
                { "owin.ResponseHeaders", responseHeaders },
                { "owin.ResponseBody", body },
                { "server.User", context.User },
                { "server.IsLocal", request.IsLocal }
            };
            try
            {
                await app(env).ConfigureAwait(false);
            }
            catch (Exception)
            {
                env["owin.ResponseStatusCode"] = 500;
                responseHeaders.Clear();
                body.SetLength(0);
            }
            HttpListenerResponse response = context.Response;
            try
            {
                response.StatusCode = (int)env["owin.ResponseStatusCode"];
                long length = body.Length;
                foreach (KeyValuePair<string, string[]> header in responseHeaders)
                {
                    string name = header.Key.ToLowerInvariant();
                    if (name == "content-length" && request.HttpMethod == "HEAD" && length == 0)
                    {
                        long.TryParse(header.Value[0], out length);
                    }
                    else if (name == "content-type")
                    {
                        response.ContentType = string.Join(",", header.Value);
                    }
                    else if (name != "content-length" && name != "transfer-encoding" && name != "connection" && name != "keep-alive")
                    {
                        Array.ForEach(header.Value, value => response.AppendHeader(header.Key, value));
                    }
                }
                response.ContentLength64 = length;
                if (request.HttpMethod != "HEAD")
                {
                    body.Position = 0;
                    await body.CopyToAsync(response.OutputStream).ConfigureAwait(false);
                }
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }
    }
}
