// Small replacement of the NetCoreServer library (HTTP/HTTPS server), written from its callers in
// this repository (WebSrv and the WebServerServiceUtils wrappers); only what they call is here.
using System;
using Microsoft.AspNetCore.Http;
using AspNetHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace NetCoreServer
{
    /// <summary>
    /// Serves one request of a connection (Kestrel keeps the connection alive between requests):
    /// OnReceivedRequest gets the request, SendResponse answers it.
    /// </summary>
    public class HttpSession
    {
        private AspNetHttpContext httpContext;

        internal void Process(AspNetHttpContext context)
        {
            httpContext = context;
            OnReceivedRequest(new HttpRequest(context));
        }

        protected virtual void OnReceivedRequest(HttpRequest request)
        {
        }

        /// <summary>Writes status, headers and body; Content-Length is the body's length.</summary>
        public void SendResponse(HttpResponse response)
        {
            Microsoft.AspNetCore.Http.HttpResponse target = httpContext.Response;

            target.StatusCode = response.Status;
            foreach (Tuple<string, string> header in response.HeaderList)
            {
                target.Headers.Append(header.Item1, header.Item2);
            }
            target.ContentLength = response.Body.Length;
            target.Body.Write(response.Body, 0, response.Body.Length);
            target.Body.Flush();
        }
    }

    /// <summary>A session of an HttpsServer.</summary>
    public class HttpsSession : HttpSession
    {
    }
}
