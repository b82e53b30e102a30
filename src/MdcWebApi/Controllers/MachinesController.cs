/*
 * Serves machines and their statuses from MdcDatabase, with each action behind its own view
 * permission. The single-status action turns an unknown machine id into 404 instead of an empty
 * body.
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
    public class MachinesController : ApiController
    {
        /// <summary>
        /// All machines, or those of one device (PC name) when it is given.
        /// </summary>
        [HttpGet, Route("api/machines")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_MACHINE)]
        public IEnumerable<Machine> GetAllMachines(string device = null)
        {
            return MdcDatabase.GetAllMachines(device);
        }

        [HttpGet, Route("api/machines/status")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_MACHINE_STATUS)]
        public IEnumerable<MachineStatus> GetAllMachineStatuses()
        {
            return MdcDatabase.GetAllMachineStatuses();
        }

        /// <summary>
        /// The int constraint keeps a non-numeric id from matching this route.
        /// </summary>
        [HttpGet, Route("api/machines/{id:int}/status")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_VIEW_MACHINE_STATUS)]
        public IHttpActionResult GetMachineStatus(int id)
        {
            MachineStatus status = MdcDatabase.GetMachineStatus(id);
            // Null means the database has no status for this id, so the caller gets 404 Not Found;
            // otherwise it gets 200 with the status.
            if (status == null)
                return NotFound();
            return Ok(status);
        }
    }
}
