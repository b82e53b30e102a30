using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MdcWebApi.Utilities;
using MdcWebApi.Data;

namespace MdcWebApi.Filters
{
    public class PredatorAuthorizationAttribute : AuthorizationFilterAttribute
    {
		public int Permission { get; set; }

		public string OnlyUser { get; set; }

		public PredatorAuthorizationAttribute() : base() { }


       	private bool IsAuthorized(int perm)
        {
			return perm == this.Permission;
        }
    }
}
