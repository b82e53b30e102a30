/*
 * Turns OAuth authentication tickets into compact JWTs and back. Protect copies the ticket's
 * claims and its issue and expiry times into a token signed HMAC-SHA256 with a key hashed from the
 * secret. Unprotect checks a token's signature and lifetime with the same key and rebuilds the
 * ticket from it. CreateKey is shared with PredatorJwtOptions, so tokens written here verify there
 * when the secrets match.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;

namespace MdcWebApi.Authorization
{
    /// <summary>
    /// Writes the access tokens as JWTs signed HMAC-SHA256 with the client secret, and reads them back.
    /// </summary>
    public class PredatorJwtFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly SecurityKey _key;

        public PredatorJwtFormat(string secret)
        {
            // The key is derived once per instance, so a token round-trips only through instances
            // built from the same secret.
            _key = CreateKey(secret);
        }

        /// <summary>
        /// The signing key of a secret: HMAC-SHA256 needs a key of 256 bits, whatever the secret's length.
        /// </summary>
        public static SecurityKey CreateKey(string secret)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Hashing gives 32 bytes for a secret of any length: a 3-character secret and a
                // 100-character one both yield a 256-bit key.
                return new SymmetricSecurityKey(sha.ComputeHash(Encoding.UTF8.GetBytes(secret)));
            }
        }

        public string Protect(AuthenticationTicket data)
        {
            // Both IssuedUtc and ExpiresUtc must be set on the ticket, since .Value throws when
            // either is null.
            JwtSecurityToken token = new JwtSecurityToken(
                claims: data.Identity.Claims,
                notBefore: data.Properties.IssuedUtc.Value.UtcDateTime,
                expires: data.Properties.ExpiresUtc.Value.UtcDateTime,
                signingCredentials: new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            TokenValidationParameters parameters = new TokenValidationParameters
            {
                ValidateIssuer = false,
                ValidateAudience = false,
                IssuerSigningKey = _key
            };

            SecurityToken token;
            // ValidateToken throws when the format, the signature or the lifetime check fails, so
            // an invalid token leaves this method by an exception.
            ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(protectedText, parameters, out token);

            // The rebuilt ticket's times come from the token's nbf and exp claims, read back as
            // UTC.
            return new AuthenticationTicket((ClaimsIdentity)principal.Identity, new AuthenticationProperties
            {
                IssuedUtc = new DateTimeOffset(token.ValidFrom),
                ExpiresUtc = new DateTimeOffset(token.ValidTo)
            });
        }
    }
}
