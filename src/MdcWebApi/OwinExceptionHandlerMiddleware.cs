/*
 * Wraps the rest of an OWIN pipeline so that any exception thrown downstream is written as an
 * error event to a TraceSource and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Owin;

using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace MdcWebApi
{
    public class OwinExceptionHandlerMiddleware
    {

        /// <summary>
        /// Trace listeners must be configured under this source name to receive these error events.
        /// </summary>
        public static readonly TraceSource Tracer =
            new TraceSource("Predator.MdcWebApi.Owin");

        private readonly AppFunc _next;

        public OwinExceptionHandlerMiddleware(AppFunc next)
        {

            if (next == null)
            {
                throw new ArgumentNullException("next");
            }

            _next = next;
        }

        public async Task Invoke(IDictionary<string, object> environment)
        {
            try
            {
                // Awaiting here lets faults from asynchronous downstream work reach the catch
                // block.
                await _next(environment);
            }
            catch (Exception ex)
            {
                // A failure while tracing is swallowed so that the original exception still
                // propagates.
                try
                {
                    Tracer.TraceEvent(
                        TraceEventType.Error, 
                        0, 
                        ex.Message
                        );
                }
                catch (Exception)
                {
                    //!!Ignore
                }

                // Rethrowing with throw; keeps the original stack trace, and no response is
                // written here.
                throw;
            }
        }
    }

}
