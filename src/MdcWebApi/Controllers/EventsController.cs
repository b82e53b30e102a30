/*
 * Records a custom event posted as JSON for callers holding the new-custom-event permission, and
 * returns the entry that the database gives back.
 */
using System.Web.Http;
using MdcWebApi.Data;
using MdcWebApi.Filters;
using MdcWebApi.Models;

namespace MdcWebApi.Controllers
{
    [ServerErrorFilter]
    [CacheExpired]
    public class EventsController : ApiController
    {
        [HttpPost, Route("api/events")]
        [PredatorAuthorization(Permission = (int)Permission.OBJECT_CODE_MDC_NEW_CUSTOM_EVENT)]
        public EventLogEntry AddEvent([FromBody] EventLogEntry entry)
        {
            return MdcDatabase.AddEvent(entry.machineId, entry.commandId, entry.commandTimeCode, entry.param1);
        }
    }
}
