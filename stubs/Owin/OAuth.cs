// Stand-in for the packages Microsoft.Owin.Security and Microsoft.Owin.Security.OAuth (a token
// endpoint for the resource owner password grant), written for this project: the NuGet feed used
// here does not serve them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security
{
    /// <summary>
    /// This stub keeps only the issue and expiry times. The Microsoft.Owin.Security class also
    /// carries a Dictionary of properties, IsPersistent, RedirectUri and AllowRefresh.
    /// </summary>
    public class AuthenticationProperties
    {
        public DateTimeOffset? IssuedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public PathString TokenEndpointPath { get; set; }
        /// <summary>
        /// This stub sets no default, and TryAnswerAsync calls Protect on it directly, so it has to
        /// be assigned. The Katana middleware fills a null value with a TicketDataFormat over data
        /// protection.
        /// </summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public IOAuthAuthorizationServerProvider Provider { get; set; }
    }

    public interface IOAuthAuthorizationServerProvider
    {
        Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context);
        Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context);
    }

    public class OAuthAuthorizationServerProvider : IOAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.FromResult(0);
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) => Task.FromResult(0);
    }

    public abstract class BaseValidatingContext
    {
        protected BaseValidatingContext(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        protected bool MarkValidated()
        {
            return IsValidated = true;
        }

        public void SetError(string error) => SetError(error, null);

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            IsValidated = false;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context) : base(context)
        {
        }

        public bool Validated() => MarkValidated();
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, string userName, string password) : base(context)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(ClaimsIdentity identity) => Validated(new AuthenticationTicket(identity, new AuthenticationProperties()));

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return ticket != null && MarkValidated();
        }
    }

    internal static class TokenEndpoint
    {
        public static async Task<bool> TryAnswerAsync(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            IOwinRequest request = context.Request;
            if (!options.TokenEndpointPath.HasValue || request.Path != options.TokenEndpointPath || request.Method != "POST"
                || (!options.AllowInsecureHttp && request.Scheme != "https"))
            {
                return false;
            }
            string text = await new StreamReader(request.Body).ReadToEndAsync().ConfigureAwait(false);
            Dictionary<string, string> form = text.Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair[0].Length > 0)
                .GroupBy(pair => WebUtility.UrlDecode(pair[0]))
                .ToDictionary(g => g.Key, g => WebUtility.UrlDecode(g.Last().Length > 1 ? g.Last()[1] : ""));
            Func<string, string> field = key => form.TryGetValue(key, out string value) ? value : null;
            var client = new OAuthValidateClientAuthenticationContext(context);
            var grant = new OAuthGrantResourceOwnerCredentialsContext(context, field("username"), field("password"));
            await options.Provider.ValidateClientAuthentication(client).ConfigureAwait(false);
            if (client.IsValidated && field("grant_type") == "password")
            {
                await options.Provider.GrantResourceOwnerCredentials(grant).ConfigureAwait(false);
            }
            object answer = !client.IsValidated ? new { error = client.Error ?? "invalid_client", error_description = client.ErrorDescription }
                : field("grant_type") != "password" ? new { error = "unsupported_grant_type", error_description = (string)null }
                : !grant.IsValidated ? new { error = grant.Error ?? "invalid_grant", error_description = grant.ErrorDescription }
                : null;
            if (answer == null)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                grant.Ticket.Properties.IssuedUtc = now;
                grant.Ticket.Properties.ExpiresUtc = now + options.AccessTokenExpireTimeSpan;
                string token = options.AccessTokenFormat.Protect(grant.Ticket);
                // Only access_token, token_type and expires_in are written here. Katana's token
                // response also carries the ticket's property entries, such as .issued and
                // .expires.
                answer = new { access_token = token, token_type = "bearer", expires_in = (long)options.AccessTokenExpireTimeSpan.TotalSeconds };
            }
            context.Response.StatusCode = grant.IsValidated ? 200 : 400;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers.Set("Cache-Control", "no-cache");
            await context.Response.WriteAsync(JsonConvert.SerializeObject(answer, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
            return true;
        }
    }
}
