/*
 * Lists the MDC database's users to callers holding the view-user permission, under the shared
 * error and cache filters.
 */
using System.Collections.Generic;
using System.Web.Http;
using MdcWebApi.Data;
using MdcWebApi.Filters;
using MdcWebApi.Models;

namespace MdcWebApi.Controllers
{
    [ServerErrorFilter]
    [CacheExpired]
    public class UsersController : ApiController
    {
        [HttpGet, Route("api/users")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_USER)]
        public IEnumerable<User> GetAllUsers()
        {
            return MdcDatabase.GetAllUsers();
        }
    }
}
