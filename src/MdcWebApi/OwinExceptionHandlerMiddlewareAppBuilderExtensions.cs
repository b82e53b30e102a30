/*
 * Adds an IAppBuilder extension that registers OwinExceptionHandlerMiddleware at whatever point in
 * the pipeline it is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Owin;

using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace MdcWebApi
{
    public static class OwinExceptionHandlerMiddlewareAppBuilderExtensions
    {

        public static void UseOwinExceptionHandler(this Owin.IAppBuilder app)
        {
            app.Use<OwinExceptionHandlerMiddleware>();
        }
    }

}
