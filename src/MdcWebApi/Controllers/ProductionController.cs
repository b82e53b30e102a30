/*
 * Lists jobs, operations and parts straight from MdcDatabase, with each route guarded by its own
 * view permission and run under the class's error and cache filters.
 */
using System.Collections.Generic;
using System.Web.Http;
using MdcWebApi.Data;
using MdcWebApi.Filters;
using MdcWebApi.Models;

namespace MdcWebApi.Controllers
{
    /// <summary>
    /// Jobs, operations and parts.
    /// </summary>
    [ServerErrorFilter]
    [CacheExpired]
    public class ProductionController : ApiController
    {
        /// <summary>
        /// There is no paging or filter: the whole list that MdcDatabase returns goes out as one
        /// response.
        /// </summary>
        [HttpGet, Route("api/jobs")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_JOB)]
        public IEnumerable<Job> GetAllJobs()
        {
            return MdcDatabase.GetAllJobs();
        }

        [HttpGet, Route("api/operations")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_OP)]
        public IEnumerable<Operation> GetAllOperations()
        {
            return MdcDatabase.GetAllOperations();
        }

        [HttpGet, Route("api/parts")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_PART)]
        public IEnumerable<Part> GetAllParts()
        {
            return MdcDatabase.GetAllParts();
        }
    }
}
