// Small replacement of the NetCoreServer library (HTTP/HTTPS server), written from its callers in
// this repository (WebSrv and the WebServerServiceUtils wrappers); only what they call is here.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using AspNetHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace NetCoreServer
{
    /// <summary>
    /// A received request. The body is not buffered: BodyStream delivers it (de-chunked) while the
    /// client sends it, and is read once, front to back.
    /// </summary>
    public class HttpRequest
    {
        private readonly List<Tuple<string, string>> headers = new List<Tuple<string, string>>();

        public string Method { get; }

        /// <summary>The request target as sent: path and query, not decoded.</summary>
        public string Url { get; }

        /// <summary>The number of header lines; a header sent several times counts each time.</summary>
        public int Headers
        {
            get { return headers.Count; }
        }

        /// <summary>Content-Length; -1 for a chunked body, whose length is known only once read.</summary>
        public long BodyLength { get; }

        public Stream BodyStream { get; }

        internal HttpRequest(AspNetHttpContext context)
        {
            Method = context.Request.Method;
            Url = context.Features.Get<IHttpRequestFeature>().RawTarget;

            foreach (KeyValuePair<string, StringValues> header in context.Request.Headers)
            {
                foreach (string value in header.Value)
                {
                    headers.Add(Tuple.Create(header.Key, value));
                }
            }

            if (context.Request.ContentLength.HasValue)
            {
                BodyLength = context.Request.ContentLength.Value;
            }
            else
            {
                BodyLength = context.Features.Get<IHttpRequestBodyDetectionFeature>().CanHaveBody ? -1 : 0;
            }
            BodyStream = context.Request.Body;
        }

        /// <summary>Header line i as (name, value).</summary>
        public Tuple<string, string> Header(int i)
        {
            return headers[i];
        }
    }
}
