/*
 * Turns an unhandled action exception into a 500 response with no body, after writing the
 * exception message as an Error event to this trace source.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;

namespace MdcWebApi.Filters
{
    public class ServerErrorFilterAttribute : ExceptionFilterAttribute
    {
        public static readonly TraceSource Tracer = new TraceSource("Predator.MdcWebApi.Filters.ServerErrorFilterAttribute");

        public override void OnException(HttpActionExecutedContext context)
        {
            var exception = context.Exception;
            // A null exception logs a fixed text instead of throwing.
            var clientMessage = exception == null ? "Unknown Exception occurred." : exception.Message;

            Tracer.TraceEvent(TraceEventType.Error, 0, clientMessage);

            context.Response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
        }
    }
}
