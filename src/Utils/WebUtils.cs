/*
 * Builds an HttpContext for code running outside a real request, backed by a SimpleWorkerRequest
 * whose output goes to TextWriter.Null.
 */
using System;
using System.Web;
using System.Web.Hosting;

namespace Sitecore.EngagementAutomation.LiveSessionAgent
{
    public static class WebUtils
    {
        public static HttpContext CreateHttpContextStub()
        {
            SimpleWorkerRequest request;

            try
            {
                request = new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, "/", string.Empty, System.IO.TextWriter.Null);
            }
            catch (HttpException)
            {
                // Fallback when the first constructor throws HttpException: the overload without a
                // physical path.
                request = new SimpleWorkerRequest("/", string.Empty, System.IO.TextWriter.Null);
            }

            return new HttpContext(request);
        }
    }
}
