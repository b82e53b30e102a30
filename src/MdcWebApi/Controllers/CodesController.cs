using System.Collections.Generic;
using System.Web.Http;
using MdcWebApi.Data;
using MdcWebApi.Filters;
using MdcWebApi.Models;

namespace MdcWebApi.Controllers
{
    /// <summary>
    /// Downtime codes, scrap codes and custom commands.
    /// </summary>
    [ServerErrorFilter]
    [CacheExpired]
    public class CodesController : ApiController
    {
        /// <summary>
        /// The downtime codes of a type (DowntimeCode.CODE_TYPE_MACHINE or CODE_TYPE_USER),
        /// with the codes of both types.
        /// </summary>
        [HttpGet, Route("api/downtimecodes/{type:int}")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_DOWNTIME_CODE)]
        public IEnumerable<DowntimeCode> GetAllDowntimeCodes(int type)
        {
            // Any int is passed on unchecked. The query is also given CODE_TYPE_BOTH, so codes
            // valid for both types come back too.
            return MdcDatabase.GetAllDowntimeCodes(type);
        }

        /// <summary>
        /// Each kind of code needs its own view permission in the token.
        /// </summary>
        [HttpGet, Route("api/scrapcodes")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_SCRAP_CODE)]
        public IEnumerable<ScrapCode> GetAllScrapCodes()
        {
            return MdcDatabase.GetAllScrapCodes();
        }

        /// <summary>
        /// Lists are returned whole, with no paging. An empty table gives an empty array, not 404.
        /// </summary>
        [HttpGet, Route("api/customcommands")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_COMMAND)]
        public IEnumerable<CustomCommand> GetAllCustomCommands()
        {
            return MdcDatabase.GetAllCustomCommands();
        }
    }
}
