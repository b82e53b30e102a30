// Stand-in for the package Owin (IAppBuilder) and for the Use... extensions of Microsoft.Owin.Cors,
// Microsoft.Owin.StaticFiles, Microsoft.Owin.Security.OAuth, Microsoft.Owin.Security.Jwt and
// Microsoft.AspNet.WebApi.Owin, written for this project: the NuGet feed used here does not serve them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.Jwt;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.StaticFiles;

using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Owin
{
    /// <summary>
    /// Lacks the Build and New members of the Owin package's IAppBuilder.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);

        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) => app.UseStep(context => Cors.ApplyAsync(context, options));

        public static IAppBuilder UseFileServer(this IAppBuilder app, FileServerOptions options) => app.UseStep(context => FileServer.TryAnswerAsync(context, options));

        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
            => app.UseStep(context => TokenEndpoint.TryAnswerAsync(context, options));

        public static IAppBuilder UseJwtBearerAuthentication(this IAppBuilder app, JwtBearerAuthenticationOptions options)
            => app.UseStep(context => Task.FromResult(JwtBearer.Authenticate(context, options.TokenValidationParameters)));

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration) => app.UseStep(WebApiBridge.Create(configuration));

        // A step answers the request itself (answer returns true) or passes it on.
        private static IAppBuilder UseStep(this IAppBuilder app, Func<IOwinContext, Task<bool>> answer)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                if (!await answer(new OwinContext(env)).ConfigureAwait(false))
                {
                    await next(env).ConfigureAwait(false);
                }
            }));
        }
    }

    internal sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<AppFunc, AppFunc>> _steps = new List<Func<AppFunc, AppFunc>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// Takes only a Func&lt;AppFunc, AppFunc&gt;, or a type whose constructor takes the next
        /// AppFunc and whose Invoke(IDictionary) returns Task. Katana's AppBuilder also takes
        /// OwinMiddleware subclasses and middleware instances, where this stub throws
        /// NotSupportedException.
        /// </summary>
        public IAppBuilder Use(object middleware, params object[] args)
        {
            var type = middleware as Type;
            MethodInfo invoke = type?.GetMethod("Invoke", new[] { typeof(IDictionary<string, object>) });
            if (middleware is Func<AppFunc, AppFunc>)
            {
                _steps.Add((Func<AppFunc, AppFunc>)middleware);
            }
            else if (invoke != null && invoke.ReturnType == typeof(Task))
            {
                _steps.Add(next => (AppFunc)Delegate.CreateDelegate(typeof(AppFunc),
                    Activator.CreateInstance(type, new object[] { next }.Concat(args ?? new object[0]).ToArray()), invoke));
            }
            else
            {
                throw new NotSupportedException("Not a middleware: " + middleware);
            }
            return this;
        }

        public AppFunc Build()
        {
            AppFunc app = env =>
            {
                env["owin.ResponseStatusCode"] = 404;
                return Task.FromResult(0);
            };
            for (int i = _steps.Count - 1; i >= 0; i--)
            {
                app = _steps[i](app);
            }
            return app;
        }
    }
}
