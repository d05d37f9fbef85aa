using System;
using System.Net;
using NetCoreServer;

namespace WebServerServiceUtils
{
    /// <summary>
    /// The HTTPS listener of the web service: every request goes to OnHttpsRequestArrived,
    /// which answers it through the session (session.SendResponse).
    /// </summary>
    public class PixHttpsServer : HttpsServer
    {
        public Action<HttpsSession, PixHttpRequest> OnHttpsRequestArrived { get; set; }

        public PixHttpsServer(SslContext context, IPAddress address, int port) : base(context, address, port)
        {
        }

        protected override HttpSession CreateSession()
        {
            return new PixHttpsSession(this);
        }

        private class PixHttpsSession : HttpsSession
        {
            private readonly PixHttpsServer server;

            public PixHttpsSession(PixHttpsServer server)
            {
                this.server = server;
            }

            protected override void OnReceivedRequest(HttpRequest request)
            {
                server.OnHttpsRequestArrived?.Invoke(this, new PixHttpRequest(request));
            }
        }
    }
}
