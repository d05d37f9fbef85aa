// Small replacement of the NetCoreServer library (HTTP/HTTPS server), written from its callers in
// this repository (WebSrv and the WebServerServiceUtils wrappers); only what they call is here.
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace NetCoreServer
{
    /// <summary>
    /// The TLS settings of an HttpsServer: the server certificate (with its private key) and the
    /// protocols offered. No client certificate is asked for.
    /// </summary>
    public class SslContext
    {
        public SslProtocols Protocols { get; }
        public X509Certificate2 Certificate { get; }

        public SslContext(SslProtocols protocols, X509Certificate2 certificate)
        {
            Protocols = protocols;
            Certificate = certificate;
        }
    }
}
