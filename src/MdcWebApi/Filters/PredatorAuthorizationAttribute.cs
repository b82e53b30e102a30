/*
 * Checks Web API requests against permissions stored in the database. When the "PSI_AuthMode"
 * configuration property equals PredatorAuthenticationMode.NONE, the request passes. Otherwise the
 * principal must be authenticated, MdcDatabase.GetUser must find its user name, that user's
 * permissions must contain Permission, and when OnlyUser is set the name must equal it. Any failed
 * check sets a 401 response, which stops the action.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Claims;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MdcWebApi.Utilities;
using MdcWebApi.Data;
using MdcWebApi.Authorization;
using MdcWebApi.Models;

namespace MdcWebApi.Filters
{
    public class PredatorAuthorizationAttribute : AuthorizationFilterAttribute
    {
		public int Permission { get; set; }

		public string OnlyUser { get; set; }

		public PredatorAuthorizationAttribute() : base() { }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            object authmode;
            actionContext.ControllerContext.Configuration.Properties.TryGetValue("PSI_AuthMode", out authmode);
            // If the property is missing, authmode stays null, Equals returns false, and the
            // checks go ahead.
            if (PredatorAuthenticationMode.NONE.Equals(authmode))
                return;

            IPrincipal principal = actionContext.RequestContext.Principal;
            if (principal != null && principal.Identity.IsAuthenticated)
            {
                string userName = PrincipalUtilities.GetUserName(principal);
                UserAuthorizations user = MdcDatabase.GetUser(userName);
                // The OnlyUser comparison is exact and case-sensitive.
                if (user != null && user.permissions.Any(IsAuthorized) && (OnlyUser == null || OnlyUser == userName))
                    return;
            }

            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
        }

       	private bool IsAuthorized(int perm)
        {
			return perm == this.Permission;
        }
    }
}
