using System;
using System.Net;
using NetCoreServer;

namespace WebServerServiceUtils
{
    /// <summary>
    /// The plain HTTP listener of the web service: every request goes to OnHttpRequestArrived,
    /// which answers it through the session (session.SendResponse).
    /// </summary>
    public class PixHttpServer : HttpServer
    {
        public Action<HttpSession, PixHttpRequest> OnHttpRequestArrived { get; set; }

        public PixHttpServer(IPAddress address, int port) : base(address, port)
        {
        }

        protected override HttpSession CreateSession()
        {
            return new PixHttpSession(this);
        }

        private class PixHttpSession : HttpSession
        {
            private readonly PixHttpServer server;

            public PixHttpSession(PixHttpServer server)
            {
                this.server = server;
            }

            protected override void OnReceivedRequest(HttpRequest request)
            {
                server.OnHttpRequestArrived?.Invoke(this, new PixHttpRequest(request));
            }
        }
    }
}
