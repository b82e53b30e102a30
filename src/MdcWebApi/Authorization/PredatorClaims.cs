using System.Security.Claims;

namespace MdcWebApi.Authorization
{
    /// <summary>
    /// The identity that a token holds: the user name and one claim per permission code.
    /// </summary>
    public static class PredatorClaims
    {
        public const string PERMISSION = "permission";

        public static ClaimsIdentity CreateIdentity(string userName, int[] permissions)
        {
            // A non-empty authentication type makes IsAuthenticated true. Without one, the
            // identity would count as anonymous.
            ClaimsIdentity identity = new ClaimsIdentity("Bearer");
            identity.AddClaim(new Claim(ClaimTypes.Name, userName));
            foreach (int permission in permissions)
            {
                // Codes are stored as decimal text, so readers must parse them back to int.
                identity.AddClaim(new Claim(PERMISSION, permission.ToString()));
            }
            return identity;
        }
    }
}
