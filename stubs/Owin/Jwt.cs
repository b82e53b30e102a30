// Stand-in for the package Microsoft.Owin.Security.Jwt (bearer JWT authentication), written for
// this project: the NuGet feed used here does not serve it. Validates with System.IdentityModel.Tokens.Jwt.
using System;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.Owin.Security.Jwt
{
    /// <summary>
    /// Holds only TokenValidationParameters; the package class also has audience and issuer key
    /// options.
    /// </summary>
    public class JwtBearerAuthenticationOptions
    {
        public TokenValidationParameters TokenValidationParameters { get; set; }
    }

    internal static class JwtBearer
    {
        public static bool Authenticate(IOwinContext context, TokenValidationParameters parameters)
        {
            string authorization = context.Request.Headers.Get("Authorization");
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    SecurityToken token;
                    context.Request.User = new JwtSecurityTokenHandler().ValidateToken(authorization.Substring(7).Trim(), parameters, out token);
                }
                catch (Exception)
                {
                    // An invalid token leaves the request as it was.
                }
            }
            return false;
        }
    }
}
