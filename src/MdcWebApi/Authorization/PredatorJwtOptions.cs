using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security.Jwt;

namespace MdcWebApi.Authorization
{
    /// <summary>
    /// Bearer tokens accepted in "predator" mode: JWTs signed with the client secret or the secret key,
    /// checked for their lifetime, not for issuer or audience.
    /// </summary>
    public class PredatorJwtOptions : JwtBearerAuthenticationOptions
    {
        public PredatorJwtOptions(string clientSecret, string secretKey)
        {
            TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                ValidateLifetime = true,
                IssuerSigningKeys = new[] { PredatorJwtFormat.CreateKey(clientSecret), PredatorJwtFormat.CreateKey(secretKey) }
            };
        }
    }
}
