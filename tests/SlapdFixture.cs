// Test helper: Debian's slapd (apt-get install -y slapd) as the LDAP server for tests. It runs
// on 127.0.0.1 with its own config and database in a temp folder, on free ports for ldap://
// and ldaps:// (a self-signed certificate for 127.0.0.1), and holds one user shaped like an
// Active Directory account.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts slapd for a test class (xunit class fixture); Dispose stops it and deletes its
    /// folder. slapd takes only DNs for a simple bind, so the user logs in with its DN; LDAPmgr
    /// then searches sAMAccountName for the whole name, so the user's sAMAccountName is its DN.
    /// </summary>
    public class SlapdFixture : IDisposable
    {
        /// <summary>
        /// The database root. The rootDSE's defaultNamingContext points at it, and the user entry
        /// sits directly under it.
        /// </summary>
        public const string Suffix = "dc=example,dc=com";
        public const string UserDn = "cn=alice,dc=example,dc=com";
        public const string Password = "secret";
        public const string Mail = "alice@example.com";
        public const string GivenName = "Alice";

        /// <summary>The user's objectGUID: the bytes 0 to 15.</summary>
        public static readonly byte[] ObjectGuid = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

        // The AD names the code uses: the 'user' class, sAMAccountName, objectGUID, and the
        // RootDSE's defaultNamingContext (an ordinary attribute here, set by the rootDSE file).
        private const string Schema =
            "attributetype ( 1.2.840.113556.1.4.221 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )\n" +
            "attributetype ( 1.2.840.113556.1.4.2 NAME 'objectGUID' EQUALITY octetStringMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.40 SINGLE-VALUE )\n" +
            "attributetype ( 1.3.6.1.4.1.4203.666.11.99.1 NAME 'defaultNamingContext' EQUALITY distinguishedNameMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.12 SINGLE-VALUE )\n" +
            "objectclass ( 1.2.840.113556.1.5.9 NAME 'user' SUP inetOrgPerson STRUCTURAL MUST sAMAccountName MAY objectGUID )\n";

        /// <summary>
        /// The foreground slapd started by the constructor. Dispose kills it and waits for it
        /// before the folder is deleted.
        /// </summary>
        private readonly Process slapd;
        /// <summary>
        /// Collects stdout and stderr of both slapadd and slapd. The data handlers run on other
        /// threads, so every access locks on the builder, and error messages carry all output
        /// gathered so far.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();

        public string Folder { get; }

        /// <summary>Port of ldap://127.0.0.1.</summary>
        public int Port { get; }

        /// <summary>Port of ldaps://127.0.0.1.</summary>
        public int SslPort { get; }

        /// <summary>The server's self-signed certificate.</summary>
        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// The order matters: the folder must exist before the certificate and config files are
        /// written into it, and the database is loaded with slapadd before slapd opens it.
        /// </summary>
        public SlapdFixture()
        {
            if (!File.Exists("/usr/sbin/slapd"))
            {
                throw new InvalidOperationException("slapd is not installed: apt-get install -y slapd");
            }

            Folder = Directory.CreateTempSubdirectory("slapd-").FullName;
            Port = FreePort();
            SslPort = FreePort();
            // The certificate is written before slapd starts, because slapd.conf names cert.pem
            // and key.pem for ldaps.
            Certificate = WriteCertificate();

            string db = Path.Combine(Folder, "db");
            Directory.CreateDirectory(db);
            File.WriteAllText(Path.Combine(Folder, "ad.schema"), Schema);
            // The rootDSE file adds defaultNamingContext, with the value of Suffix, to the
            // server's root entry.
            File.WriteAllText(Path.Combine(Folder, "root.ldif"), "dn:\ndefaultNamingContext: " + Suffix + "\n");
            // The stock schemas come before ad.schema because the 'user' class derives from
            // inetOrgPerson. maxsize is the mdb map size in bytes: 10485760 = 10 × 1024 × 1024.
            // userPassword can only be used to bind; every other attribute is readable by anyone.
            File.WriteAllText(Path.Combine(Folder, "slapd.conf"),
                "include /etc/ldap/schema/core.schema\n" +
                "include /etc/ldap/schema/cosine.schema\n" +
                "include /etc/ldap/schema/inetorgperson.schema\n" +
                "include " + Path.Combine(Folder, "ad.schema") + "\n" +
                "modulepath /usr/lib/ldap\n" +
                "moduleload back_mdb\n" +
                "pidfile " + Path.Combine(Folder, "slapd.pid") + "\n" +
                "rootDSE " + Path.Combine(Folder, "root.ldif") + "\n" +
                "TLSCertificateFile " + Path.Combine(Folder, "cert.pem") + "\n" +
                "TLSCertificateKeyFile " + Path.Combine(Folder, "key.pem") + "\n" +
                "database mdb\n" +
                "suffix \"" + Suffix + "\"\n" +
                "directory " + db + "\n" +
                "maxsize 10485760\n" +
                "access to attrs=userPassword by anonymous auth by * none\n" +
                "access to * by * read\n");
            // In LDIF, "objectGUID::" marks a base64 value, which is how the binary bytes get in.
            File.WriteAllText(Path.Combine(Folder, "data.ldif"),
                "dn: " + Suffix + "\n" +
                "objectClass: dcObject\nobjectClass: organization\ndc: example\no: Example\n\n" +
                "dn: " + UserDn + "\n" +
                "objectClass: user\ncn: alice\nsn: Smith\n" +
                "givenName: " + GivenName + "\n" +
                "mail: " + Mail + "\n" +
                "sAMAccountName: " + UserDn + "\n" +
                "userPassword: " + Password + "\n" +
                "objectGUID:: " + Convert.ToBase64String(ObjectGuid) + "\n");

            // slapadd writes straight into the db directory while no slapd runs. The relative file
            // names resolve because Start sets Folder as the working directory.
            Run("/usr/sbin/slapadd", "-f slapd.conf -l data.ldif");

            // -d keeps slapd in the foreground, so it is this process's child.
            slapd = Start("/usr/sbin/slapd", "-f slapd.conf -h \"ldap://127.0.0.1:" + Port + "/ ldaps://127.0.0.1:" + SslPort + "/\" -d 0");
            // Polls both ports every 100 ms until each accepts a connection. It gives up as soon
            // as slapd exits, or once tries reaches 101, after about 10 seconds of sleeping.
            for (int tries = 0; !Listening(Port) || !Listening(SslPort); tries++)
            {
                if (slapd.HasExited || tries > 100)
                {
                    throw new InvalidOperationException("slapd did not start: " + Output());
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port. The port is read back and then
            // released for slapd to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill is skipped when slapd has already exited.
            if (!slapd.HasExited)
            {
                slapd.Kill();
            }
            slapd.WaitForExit();
            slapd.Dispose();
            // Deleting the folder recursively also removes the database, certificate and key
            // files.
            Directory.Delete(Folder, true);
        }

        private X509Certificate2 WriteCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                // The IP address in the subject alternative name is what lets a client that checks
                // the host name accept the certificate for 127.0.0.1.
                san.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(san.Build());
                // Valid from one day before to one day after creation, so the certificate is
                // current for the whole test run.
                X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllText(Path.Combine(Folder, "cert.pem"), certificate.ExportCertificatePem());
                // slapd reads the private key as PKCS#8 PEM from the file that slapd.conf names.
                File.WriteAllText(Path.Combine(Folder, "key.pem"), rsa.ExportPkcs8PrivateKeyPem());
                return certificate;
            }
        }

        private Process Start(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.WorkingDirectory = Folder;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = new Process();
            process.StartInfo = info;
            // At the end of a stream e.Data is null, and AppendLine then adds only an empty line.
            process.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.ErrorDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            process.Start();
            // Asynchronous reading can only begin after Start. Reading both streams keeps a chatty
            // child from blocking on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private void Run(string program, string arguments)
        {
            using (Process process = Start(program, arguments))
            {
                // WaitForExit without a timeout also waits for the redirected streams to finish,
                // so the output is complete before it is put into the exception.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " failed: " + Output());
                }
            }
        }

        private string Output()
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
