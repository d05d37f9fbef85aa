using System;
using System.IO;
using NetCoreServer;

namespace WebServerServiceUtils
{
    /// <summary>
    /// A request as the web service handles it. BodyStream is the body as it arrives (not
    /// buffered): read it once, in sequence; print jobs are streamed through it.
    /// </summary>
    public class PixHttpRequest
    {
        private readonly HttpRequest request;

        public PixHttpRequest(HttpRequest request)
        {
            this.request = request;
        }

        /// <summary>Path and query as sent, not decoded.</summary>
        public string Url
        {
            get { return request.Url; }
        }

        public string Method
        {
            get { return request.Method; }
        }

        /// <summary>The number of headers, for Header(i).</summary>
        public int Headers
        {
            get { return request.Headers; }
        }

        /// <summary>Content-Length; -1 for a chunked body.</summary>
        public long BodyLength
        {
            get { return request.BodyLength; }
        }

        public Stream BodyStream
        {
            get { return request.BodyStream; }
        }

        /// <summary>Header i as (name, value).</summary>
        public Tuple<string, string> Header(int i)
        {
            return request.Header(i);
        }
    }
}
