// Small replacement of the NetCoreServer library (HTTP/HTTPS server), written from its callers in
// this repository (WebSrv and the WebServerServiceUtils wrappers); only what they call is here.
using System;
using System.Collections.Generic;
using System.Text;

namespace NetCoreServer
{
    /// <summary>
    /// A response put together by the handler and sent by HttpSession.SendResponse: status,
    /// headers and body (Content-Length follows the body).
    /// </summary>
    public class HttpResponse
    {
        internal List<Tuple<string, string>> HeaderList { get; } = new List<Tuple<string, string>>();
        internal byte[] Body { get; private set; } = Array.Empty<byte>();

        public int Status { get; private set; }

        public HttpResponse()
        {
        }

        /// <summary>The protocol is the one Kestrel speaks on the connection (HTTP/1.1).</summary>
        public HttpResponse(int status, string protocol)
        {
            Status = status;
        }

        public void SetHeader(string key, string value)
        {
            HeaderList.Add(Tuple.Create(key, value));
        }

        public void SetBody(string body)
        {
            SetBody(Encoding.UTF8.GetBytes(body ?? string.Empty));
        }

        public void SetBody(byte[] body)
        {
            Body = body ?? Array.Empty<byte>();
        }

        /// <summary>The status with an empty body.</summary>
        public HttpResponse MakeOkResponse(int status = 200)
        {
            Clear(status);
            return this;
        }

        /// <summary>The status with the given body and, if not empty, its Content-Type.</summary>
        public HttpResponse MakeErrorResponse(int status, string content, string contentType)
        {
            Clear(status);
            if (!string.IsNullOrEmpty(contentType))
            {
                SetHeader("Content-Type", contentType);
            }
            SetBody(content);
            return this;
        }

        private void Clear(int status)
        {
            HeaderList.Clear();
            Body = Array.Empty<byte>();
            Status = status;
        }
    }
}
