/*
 * Sets Cache-Control to public with max-age 0 on each action response, so clients and proxies must
 * revalidate rather than reuse a stored copy.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace MdcWebApi.Filters
{
    public class CacheExpiredAttribute : ActionFilterAttribute
    {
        public CacheExpiredAttribute()
        {
        }


        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            // A null Response, as when the action threw, is left untouched.
            if (context.Response != null)
            {
                context.Response.Headers.CacheControl = new CacheControlHeaderValue
                {
                    Public = true,
                    MaxAge = TimeSpan.FromSeconds(0)
                };
            }

            base.OnActionExecuted(context);
        }
    } 
}
