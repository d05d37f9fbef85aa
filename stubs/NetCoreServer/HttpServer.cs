// Small replacement of the NetCoreServer library (HTTP/HTTPS server), written from its callers in
// this repository (WebSrv and the WebServerServiceUtils wrappers); only what they call is here.
// It is a thin layer over Kestrel from the shared framework (Microsoft.AspNetCore.App): Kestrel
// does keep-alive, chunked request bodies, "Expect: 100-continue" (the 100 goes out when the body
// is first read) and TLS.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AspNetHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace NetCoreServer
{
    /// <summary>
    /// An HTTP/1.1 server on one address and port. Each request gets a session from
    /// CreateSession() on a thread of its own, so a handler may block for long (it reads the body
    /// synchronously while the client sends it). Stop() closes the listener before it returns, so
    /// a new server can start on the same port at once.
    /// </summary>
    public class HttpServer : IDisposable
    {
        private readonly IPAddress address;
        private readonly int port;
        private readonly SslContext context;
        private readonly object hostLock = new object();
        private IHost host;

        public HttpServer(IPAddress address, int port) : this(null, address, port)
        {
        }

        protected HttpServer(SslContext context, IPAddress address, int port)
        {
            this.context = context;
            this.address = address;
            this.port = port;
        }

        protected virtual HttpSession CreateSession()
        {
            return new HttpSession();
        }

        /// <summary>Binds and starts listening; throws if the port can not be bound.</summary>
        public void Start()
        {
            lock (hostLock)
            {
                if (host != null)
                {
                    return;
                }

                IHost newHost = new HostBuilder()
                    .ConfigureServices(services => services.AddSingleton<IHostLifetime, ServerLifetime>())
                    .ConfigureWebHost(webHost => webHost
                        .UseKestrel(options =>
                        {
                            /* Handlers read the request body and write the response synchronously */
                            options.AllowSynchronousIO = true;
                            /* Print jobs and scans have no size limit */
                            options.Limits.MaxRequestBodySize = null;
                            options.Listen(address, port, listen =>
                            {
                                listen.Protocols = HttpProtocols.Http1;
                                if (context != null)
                                {
                                    listen.UseHttps(new HttpsConnectionAdapterOptions
                                    {
                                        ServerCertificate = context.Certificate,
                                        SslProtocols = context.Protocols,
                                        ClientCertificateMode = ClientCertificateMode.NoCertificate,
                                        CheckCertificateRevocation = false,
                                    });
                                }
                            });
                        })
                        .Configure(app => app.Run(Serve)),
                        options => options.SuppressEnvironmentConfiguration = true)
                    .Build();

                try
                {
                    newHost.Start();
                }
                catch
                {
                    newHost.Dispose();
                    throw;
                }
                host = newHost;
            }
        }

        /// <summary>
        /// Stops listening at once, lets running requests finish (Kestrel aborts them after the
        /// host's shutdown timeout) and closes all connections.
        /// </summary>
        public void Stop()
        {
            lock (hostLock)
            {
                if (host == null)
                {
                    return;
                }

                try
                {
                    host.StopAsync().GetAwaiter().GetResult();
                }
                finally
                {
                    host.Dispose();
                    host = null;
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private Task Serve(AspNetHttpContext httpContext)
        {
            return Task.Factory.StartNew(() => CreateSession().Process(httpContext),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /* The host's lifetime is the server's: no console or signal handling, which belongs to the process */
        private class ServerLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }
    }

    /// <summary>An HttpServer that speaks TLS with the certificate and protocols of its SslContext.</summary>
    public class HttpsServer : HttpServer
    {
        public HttpsServer(SslContext context, IPAddress address, int port) : base(context, address, port)
        {
        }

        protected override HttpSession CreateSession()
        {
            return new HttpsSession();
        }
    }
}
