using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using MdcWebApi.Models;

namespace MdcWebApi.Authorization
{
    /// <summary>
    /// The "none" authentication mode: any client, any user name, no password check,
    /// and the token holds every permission.
    /// </summary>
    public class NoneAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        /// <summary>
        /// No client id or secret is checked; every client passes on to the grant.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
            return Task.FromResult(0);
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // The password is never read. The token carries the user name that was sent and every
            // permission.
            context.Validated(PredatorClaims.CreateIdentity(context.UserName, Permissions.GetFullPermissions()));
            return Task.FromResult(0);
        }
    }
}
