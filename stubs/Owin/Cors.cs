// Stand-in for the packages Microsoft.Owin.Cors and Microsoft.AspNet.Cors (System.Web.Cors.CorsPolicy),
// written for this project: the NuGet feed used here does not serve them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using System.Web.Cors;

namespace System.Web.Cors
{
    /// <summary>
    /// This stub holds only these members. The Microsoft.AspNet.Cors class also has AllowAnyOrigin,
    /// AllowAnyHeader, Methods and PreflightMaxAge.
    /// </summary>
    public class CorsPolicy
    {
        public bool AllowAnyMethod { get; set; }
        public bool SupportsCredentials { get; set; }
        public IList<string> Headers { get; } = new List<string>();
        public IList<string> Origins { get; } = new List<string>();
        public IList<string> ExposedHeaders { get; } = new List<string>();
    }
}

namespace Microsoft.Owin.Cors
{
    public interface ICorsPolicyProvider
    {
        Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request);
    }

    public class CorsOptions
    {
        public ICorsPolicyProvider PolicyProvider { get; set; }
    }

    internal static class Cors
    {
        public static async Task<bool> ApplyAsync(IOwinContext context, CorsOptions options)
        {
            IOwinRequest request = context.Request;
            IHeaderDictionary headers = context.Response.Headers;
            string origin = request.Headers.Get("Origin");
            CorsPolicy policy = origin == null || options.PolicyProvider == null
                ? null : await options.PolicyProvider.GetCorsPolicyAsync(request).ConfigureAwait(false);
            if (policy == null)
            {
                return false;
            }
            bool allowed = policy.Origins.Contains(origin, StringComparer.OrdinalIgnoreCase);
            if (allowed)
            {
                headers.Set("Access-Control-Allow-Origin", origin);
                headers.Set("Access-Control-Allow-Credentials", policy.SupportsCredentials ? "true" : null);
            }
            string method = request.Headers.Get("Access-Control-Request-Method");
            if (request.Method != "OPTIONS" || method == null)
            {
                headers.Set("Access-Control-Expose-Headers", allowed && policy.ExposedHeaders.Count > 0 ? string.Join(",", policy.ExposedHeaders) : null);
                return false;
            }
            context.Response.StatusCode = 200;
            if (allowed)
            {
                // When AllowAnyMethod is false, this stub sends no Allow-Methods header at all.
                // The library instead checks the requested method against the policy's Methods
                // list.
                headers.Set("Access-Control-Allow-Methods", policy.AllowAnyMethod ? method : null);
                string allowHeaders = string.Join(",", (request.Headers.Get("Access-Control-Request-Headers") ?? "").Split(',')
                    .Select(h => h.Trim())
                    .Where(h => policy.Headers.Contains(h, StringComparer.OrdinalIgnoreCase)));
                headers.Set("Access-Control-Allow-Headers", allowHeaders.Length > 0 ? allowHeaders : null);
            }
            return true;
        }
    }
}
