// Small replacement of Novell.Directory.Ldap, written from its callers in this repository
// (LDAPManager) over System.DirectoryServices.Protocols; only what they call is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Sdsp = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    /// <summary>How a connection is made: TLS right after connect, and who judges the server's certificate.</summary>
    public class LdapConnectionOptions
    {
        internal RemoteCertificateValidationCallback CertificateValidationCallback { get; private set; }

        internal bool Ssl { get; private set; }

        public LdapConnectionOptions ConfigureRemoteCertificateValidationCallback(RemoteCertificateValidationCallback callback)
        {
            CertificateValidationCallback = callback;
            return this;
        }

        public LdapConnectionOptions UseSsl()
        {
            Ssl = true;
            return this;
        }
    }

    /// <summary>An LDAPv3 connection: connect, simple bind, search, disconnect.</summary>
    public class LdapConnection
    {
        public const int ScopeBase = 0;
        public const int ScopeSub = 2;

        // Result code for a failed connect or TLS handshake.
        private const int ConnectError = 91;

        private readonly LdapConnectionOptions options;
        private Sdsp.LdapConnection connection;

        public LdapConnection(LdapConnectionOptions options)
        {
            this.options = options;
            SecureSocketLayer = options.Ssl;
        }

        /// <summary>LDAPS: TLS right after the TCP connect.</summary>
        public bool SecureSocketLayer { get; set; }

        /// <summary>
        /// Prepares the connection to host:port. The LDAP session itself opens on Bind, so an
        /// unreachable server is reported there (ServerDown). With SecureSocketLayer the server's
        /// certificate is judged here by the options' callback (without one, only a certificate
        /// with no policy error passes).
        /// </summary>
        public void Connect(string host, int port)
        {
            try
            {
                connection = new Sdsp.LdapConnection(new Sdsp.LdapDirectoryIdentifier(host, port), null, Sdsp.AuthType.Basic);
                connection.SessionOptions.ProtocolVersion = 3;
                // Search references come back to the caller instead of being followed.
                connection.SessionOptions.ReferralChasing = Sdsp.ReferralChasingOptions.None;
                if (!SecureSocketLayer)
                {
                    return;
                }

                connection.SessionOptions.SecureSocketLayer = true;
                // The native library does not hand the certificate, chain and policy errors to
                // a callback everywhere, so a first TLS handshake here runs the callback. The
                // LDAP session then accepts only the certificates the callback accepted.
                List<X509Certificate2> accepted = CheckServerCertificate(host, port);
                if (OperatingSystem.IsWindows())
                {
                    string acceptedHash = accepted[0].GetCertHashString();
                    connection.SessionOptions.VerifyServerCertificate = (ldapConnection, certificate) =>
                        certificate.GetCertHashString() == acceptedHash;
                }
                else
                {
                    // libldap reads its trusted certificates when the TLS context is made, so
                    // the folder is needed only until then.
                    string trustDir = System.IO.Directory.CreateTempSubdirectory("ldap-trust-").FullName;
                    try
                    {
                        for (int index = 0; index < accepted.Count; index++)
                        {
                            File.WriteAllText(Path.Combine(trustDir, index.ToString() + ".pem"), accepted[index].ExportCertificatePem());
                        }
                        connection.SessionOptions.TrustedCertificatesDirectory = trustDir;
                        connection.SessionOptions.StartNewTlsSessionContext();
                    }
                    finally
                    {
                        System.IO.Directory.Delete(trustDir, true);
                    }
                }
            }
            catch (Sdsp.LdapException e)
            {
                throw LdapException.From(e);
            }
        }

        /// <summary>Simple bind, sent as given; the server's result code comes back in LdapException.</summary>
        public void Bind(string dn, string passwd)
        {
            try
            {
                connection.Bind(new NetworkCredential(dn, passwd));
            }
            catch (Sdsp.LdapException e)
            {
                throw LdapException.From(e);
            }
        }

        public ILdapSearchResults Search(string @base, int scope, string filter, string[] attrs, bool typesOnly)
        {
            Sdsp.SearchRequest request = new Sdsp.SearchRequest(@base, filter, (Sdsp.SearchScope)scope, attrs);
            request.TypesOnly = typesOnly;
            try
            {
                return new LdapSearchResults((Sdsp.SearchResponse)connection.SendRequest(request), null);
            }
            catch (Sdsp.DirectoryOperationException e)
            {
                // A non-zero result: the entries that came before it, then the result itself.
                return new LdapSearchResults(e.Response as Sdsp.SearchResponse, e.Response);
            }
            catch (Sdsp.LdapException e)
            {
                throw LdapException.From(e);
            }
        }

        /// <summary>Closes the connection; does nothing when there is none.</summary>
        public void Disconnect()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        /// <summary>
        /// Does a TLS handshake with host:port, judged by the options' callback, and returns the
        /// accepted certificate followed by the rest of its chain.
        /// </summary>
        private List<X509Certificate2> CheckServerCertificate(string host, int port)
        {
            List<X509Certificate2> accepted = new List<X509Certificate2>();
            RemoteCertificateValidationCallback callback = options.CertificateValidationCallback;
            RemoteCertificateValidationCallback judge = (sender, certificate, chain, errors) =>
            {
                bool ok = callback != null ? callback(sender, certificate, chain, errors) : errors == SslPolicyErrors.None;
                if (ok && certificate != null)
                {
                    accepted.Add(X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()));
                    if (chain != null)
                    {
                        for (int index = 1; index < chain.ChainElements.Count; index++)
                        {
                            accepted.Add(X509CertificateLoader.LoadCertificate(chain.ChainElements[index].Certificate.RawData));
                        }
                    }
                }
                return ok;
            };

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(host, port);
                    using (SslStream ssl = new SslStream(client.GetStream(), false, judge))
                    {
                        ssl.AuthenticateAsClient(host);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is IOException || e is AuthenticationException)
            {
                throw new LdapException(ConnectError, "Connect Error: " + e.Message, null, e);
            }

            if (accepted.Count == 0)
            {
                throw new LdapException(ConnectError, "Connect Error: the server sent no certificate", null);
            }
            return accepted;
        }
    }
}
