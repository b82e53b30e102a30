using System.Security.Principal;

namespace MdcWebApi.Utilities
{
    public static class PrincipalUtilities
    {
        /// <summary>
        /// The user name of a principal without its Windows domain (DOMAIN\user gives user).
        /// </summary>
        public static string GetUserName(IPrincipal principal)
        {
            string name = principal.Identity.Name;
            // A name with no backslash gives LastIndexOf -1, so -1 + 1 = 0 and the whole name
            // comes back.
            return name.Substring(name.LastIndexOf('\\') + 1);
        }
    }
}
