/*
 * Passes chart statistics requests straight to MdcDatabase. Start and end arrive from the query
 * string as text and are not parsed here; excludeShiftless and machineId are optional.
 */
using System.Collections.Generic;
using System.Web.Http;
using MdcWebApi.Data;
using MdcWebApi.Filters;
using MdcWebApi.Models;

namespace MdcWebApi.Controllers
{
    /// <summary>
    /// The charts' statistics over the dates from start to end, of one machine when machineId is given.
    /// </summary>
    [ServerErrorFilter]
    [CacheExpired]
    public class StatsController : ApiController
    {
        /// <summary>
        /// machineId defaults to 0, which the Oracle text treats as no machine filter.
        /// excludeShiftless true makes that text add a SHIFT_ID IS NOT NULL condition.
        /// </summary>
        [HttpGet, Route("api/stats/productivity")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_PRODUCTIVITY_SUMMARY_CHART)]
        public IEnumerable<ProductivityStats> GetStatsProductivity(string start, string end, bool excludeShiftless = false, int machineId = 0)
        {
            return MdcDatabase.GetStatsProductivity(start, end, excludeShiftless, machineId);
        }

        /// <summary>
        /// Takes the same parameters and defaults as the productivity route, under the downtime
        /// chart permission.
        /// </summary>
        [HttpGet, Route("api/stats/machinedowntime")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_MACHINE_DOWNTIME_CHART)]
        public IEnumerable<MachineDowntimeStats> GetStatsMachineDowntime(string start, string end, bool excludeShiftless = false, int machineId = 0)
        {
            return MdcDatabase.GetStatsMachineDowntime(start, end, excludeShiftless, machineId);
        }
    }
}
