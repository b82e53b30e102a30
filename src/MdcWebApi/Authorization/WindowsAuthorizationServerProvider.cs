/*
 * Issues tokens only to Windows users known to the MDC database. Every client is accepted, and the
 * password grant does not use the posted user name or password. It takes the name from the
 * request's authenticated Windows principal, drops the domain, and fills the token with that
 * user's stored permission codes.
 */
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using MdcWebApi.Data;
using MdcWebApi.Models;
using MdcWebApi.Utilities;

namespace MdcWebApi.Authorization
{
    /// <summary>
    /// Grants a token to the Windows user that HttpListener authenticated on the token request,
    /// holding that user's permissions in the MDC database.
    /// </summary>
    public class WindowsAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
            return Task.FromResult(0);
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            IPrincipal windowsUser = context.Request.User;
            UserAuthorizations user = null;

            // A request with no principal, or an anonymous one, leaves user null and so gets
            // invalid_grant.
            if (windowsUser != null && windowsUser.Identity.IsAuthenticated)
                user = MdcDatabase.GetUser(PrincipalUtilities.GetUserName(windowsUser));

            if (user == null)
                context.SetError("invalid_grant", "The Windows user is not a user of the MDC database.");
            else
                context.Validated(PredatorClaims.CreateIdentity(user.name, user.permissions));

            return Task.FromResult(0);
        }
    }
}
