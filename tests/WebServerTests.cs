/*
 * Runs WebSrv as the service starts it, with a Spool, a JobManager and the shared CloudStandIn,
 * and exercises it over HTTP and HTTPS. xUnit runs the constructor once per test. It clears stored
 * jobs, registers a printer with two queues, signs in a user and a workstation and saves the
 * printers. It then empties IPPPrinter.IPPPrts, starts spool, job manager and web server on fresh
 * ports and waits for both listeners; Dispose stops them in reverse. Tests send requests through
 * ipptool or by hand, read held jobs from JobManager, decrypt their files, check OAuth events and
 * the certificate swap, and call IPPReqParser directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using CertManagement;
using CloudStandIn;
using CompCommunication;
using ConfigurationUtils;
using IPPSharp;
using JobInformation;
using JobManagement;
using LookupUser;
using PixAuthenticationHandler;
using PixDefault;
using PixStreamCrypt;
using PrinterInformation;
using ServerCommunication;
using Spooler;
using WebServerService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The local web server (WebSrv) as the service builds it, with a JobManager and the cloud
    /// stand-in: the IPP print endpoint driven by Debian's ipptool and HttpClient, the OAuth
    /// callback and the listeners. Then the IPP answers of IPPReqParser that IppTests does not
    /// cover.
    /// </summary>
    public class WebServerTests : IClassFixture<CloudFixture>, IDisposable
    {
        /// <summary>
        /// Used as requesting-user-name, as the start of stored job file names, and in the user
        /// record's id and email.
        /// </summary>
        private const string UserName = "webuser";

        /// <summary>
        /// The class fixture, and with it the cloud state, is shared by every test of the class;
        /// changes to the cloud lists are made under cloud.Sync.
        /// </summary>
        private readonly CloudFixture fixture;
        private CloudStandIn.CloudStandIn cloud { get { return fixture.Cloud; } }
        private readonly Spool spool = new Spool();
        private readonly JobManager jm;
        private readonly WebSrv web;
        /// <summary>
        /// A new temporary folder for each test instance, holding documents and ipptool files;
        /// Dispose deletes it.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory("websrv-").FullName;

        public WebServerTests(CloudFixture fixture)
        {
            this.fixture = fixture;
            CloudFixture.PointAt(cloud);
            DefaultValues.SetRootPath(fixture.RootPath);
            // Job files left by an earlier test would change the file counts and job lists
            // asserted here.
            foreach (string file in Directory.GetFiles(DefaultValues.JobPath))
            {
                File.Delete(file);
            }

            // The user is signed in and known (user-cfg.json); its UI is not connected. The print
            // anywhere printer holds its jobs (mode O), q-sales is for group g-sales only.
            User user = new User() { Id = "u-" + UserName, Name = UserName, Email = UserName + "@example.com" };
            // The user is in g-staff and not g-sales, so the q-sales queue is closed to this user.
            user.Groups.Add("g-staff");
            lock (cloud.Sync)
            {
                // The cloud outlives each test instance, so only the first constructor to run adds
                // the printer.
                if (!cloud.Printers.Exists(p => p.Id == "p-web"))
                {
                    // Location is later expected by ipptool as printer-location.
                    Printer p = new Printer()
                    {
                        Id = "p-web", Name = "p-web", SignId = "WEB1", IpAddress = "127.0.0.1", Type = "Freedom", Protocol = "RAW", PrintPort = 9100,
                        ColorSupport = true, DuplexSupport = true, Location = "Floor 2, Room 201", Model = "HP LaserJet 4000"
                    };
                    p.Queues.Add(new CloudStandIn.Queue() { Id = "q-web", Name = "Queue web" });
                    CloudStandIn.Queue sales = new CloudStandIn.Queue() { Id = "q-sales", Name = "Queue sales" };
                    sales.Groups.Add("g-sales");
                    p.Queues.Add(sales);
                    cloud.Printers.Add(p);
                }
            }
            fixture.SignIn(user);
            fixture.SignInWorkstation("ws-1");
            Assert.NotNull(findUser.getUserInfo(UserName));
            // Printers are fetched with their groups embedded and saved, so the local printer data
            // carries the q-sales group restriction.
            ServerComm.srvResponse rsp = ServerComm.srvComm(DefaultValues.PrinterURL + "?embed=groups", false, false, null, string.Empty, true, "GET");
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            PrinterInfoUtils.SavePrinters(rsp.JSON, false);

            // As in a service that has just started: no IPP printer yet.
            lock (IPPPrinter.IPPPrts)
            {
                // IPPPrts is static and would otherwise keep IPP printers created by earlier
                // tests.
                IPPPrinter.IPPPrts.Clear();
            }

            // Fresh free ports for each instance keep tests from sharing listeners.
            DefaultValues.IppPrintPort = SlapdFixture.FreePort();
            DefaultValues.WebServerSecurePort = SlapdFixture.FreePort();
            // The start order follows the dependencies: JobManager takes the spool and the
            // CompCommServer, and WebSrv takes both of them.
            spool.Start();
            CompCommServer comp = new CompCommServer();
            jm = new JobManager(spool, comp);
            jm.Start();
            web = new WebSrv(jm, comp);
            web.Start();
            // A 404 for / on both the HTTP IPP port and the HTTPS port shows that both listeners
            // accept requests; Until repeats the check until it holds.
            Assert.True(CloudFixture.Until(() => send(HttpMethod.Get, "http://127.0.0.1:" + DefaultValues.IppPrintPort + "/") == HttpStatusCode.NotFound
                && send(HttpMethod.Get, "https://127.0.0.1:" + DefaultValues.WebServerSecurePort + "/") == HttpStatusCode.NotFound));
        }

        public void Dispose()
        {
            // Stopped in the reverse of the starting order, and then the work folder is removed.
            web.Stop();
            jm.Stop();
            spool.Stop();
            Directory.Delete(work, true);
        }

        #region Helpers
        private static string printerUri(string signId, string resId)
        {
            // The printer is named by SignId and the queue by its id, for example /ipp/WEB1/q-web.
            return "ipp://127.0.0.1:" + DefaultValues.IppPrintPort + "/ipp/" + signId + "/" + resId;
        }

        /// <summary>Runs ipptool with the tests; each must pass.</summary>
        private string ipptool(string uri, string tests)
        {
            // Every call rewrites the same file in the work folder.
            string file = Path.Combine(work, "websrv.test");
            File.WriteAllText(file, tests);
            return IppTests.runIpptool(uri, file);
        }

        private static string ippTest(string operation, string attributes, string expect)
        {
            // Every line in attributes and expect must end with a newline; ipptool replaces $uri
            // with the URI given on its command line.
            return "{\n OPERATION " + operation + "\n GROUP operation-attributes-tag\n ATTR charset attributes-charset utf-8\n" +
                " ATTR naturalLanguage attributes-natural-language en\n ATTR uri printer-uri $uri\n" + attributes + expect + "}\n";
        }

        /// <summary>
        /// A request with the operation attributes RFC 8011 asks for first. Requests and responses
        /// share the message layout (RFC 8010 3.1.1), the operation-id standing in the status-code.
        /// </summary>
        private static byte[] ippRequest(IPPOperation operation, int requestId, string user, Version version = null, params IPPAttribute[] more)
        {
            List<IPPAttribute> attributes = new List<IPPAttribute>()
            {
                new IPPAttribute(IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                new IPPAttribute(IPPAttributeType.NaturalLanguage, "attributes-natural-language", "de"),
                new IPPAttribute(IPPAttributeType.URI, "printer-uri", "ipp://127.0.0.1/ipp/WEB1/q-web"),
                new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "requesting-user-name", user)
            };
            attributes.AddRange(more);
            // The operation id is cast to IPPStatus so that IPPResponse writes it into bytes 2-3,
            // where a request carries it.
            IPPResponse message = new IPPResponse(requestId, (IPPStatus)operation, new List<IPPGroup>() { new IPPGroup(IPPGroupType.OperationAttributes, attributes) });
            // Defaults to 1.1; one test sends 2.0 to see it echoed.
            message.Version = version ?? new Version(1, 1);
            return message.ToBytes();
        }

        /// <summary>A request over a new connection; X509 gets the server's certificate on HTTPS.</summary>
        private static HttpResponseMessage request(HttpMethod method, string url, HttpContent content = null, Action<X509Certificate2> x509 = null, bool chunked = false)
        {
            // Redirects are not followed, so the OAuth callback's 302 and its Location can be
            // asserted.
            HttpClientHandler handler = new HttpClientHandler() { AllowAutoRedirect = false };
            // Any server certificate is accepted, which the self-signed one needs; it is wrapped
            // in a new X509Certificate2 and passed to x509 when given.
            handler.ServerCertificateCustomValidationCallback = (m, cert, chain, errors) =>
            {
                x509?.Invoke(new X509Certificate2(cert));
                return true;
            };
            // A new HttpClient per call opens a new connection, so a restarted listener is reached
            // afresh.
            using (HttpClient http = new HttpClient(handler))
            {
                HttpRequestMessage message = new HttpRequestMessage(method, url) { Content = content };
                message.Headers.TransferEncodingChunked = chunked;
                HttpResponseMessage response = http.Send(message);
                // The body is buffered before the client is disposed, so callers can still read it
                // afterwards.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        private static HttpStatusCode send(HttpMethod method, string url)
        {
            return request(method, url).StatusCode;
        }

        /// <summary>An IPP request with the document after it, sent chunked (no Content-Length).</summary>
        private static HttpResponseMessage postChunked(string url, byte[] ipp, byte[] document)
        {
            // IPP over HTTP carries the encoded request and the document in one body, the document
            // right after the end-of-attributes tag; with chunked transfer the body has no
            // Content-Length.
            StreamContent content = new StreamContent(new MemoryStream(ipp.Concat(document).ToArray()));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
            return request(HttpMethod.Post, url, content, null, true);
        }

        private JobDataForUI heldJob(string jobName)
        {
            JobDataForUI job = null;
            // The job shows up in JobManager only after the IPP answer, so the list is polled
            // until the named job appears or Until gives up.
            Assert.True(CloudFixture.Until(() => (job = jm.getJobsForUI(UserName).Find(j => j.jobinfo.jobName == jobName)) != null));
            return job;
        }

        private static byte[] decrypted(string jobFile)
        {
            using (FileStream file = File.OpenRead(jobFile))
            {
                // Job files are encrypted with the tenant id in stream mode; the whole file is
                // decrypted into memory.
                using (PixDecryptorStream decryptor = new PixDecryptorStream(file, DefaultValues.TenantID, PixEncryptionType.Stream))
                {
                    MemoryStream plain = new MemoryStream();
                    decryptor.DecryptStream(plain);
                    return plain.ToArray();
                }
            }
        }

        private X509Certificate2 served()
        {
            X509Certificate2 cert = null;
            // The certificate is captured during the TLS handshake; a code parameter makes the
            // callback answer with a redirect.
            HttpResponseMessage rsp = request(HttpMethod.Get, "https://127.0.0.1:" + DefaultValues.WebServerSecurePort + "/oauth/authorize?code=c1", null, c => cert = c);
            Assert.Equal(HttpStatusCode.Redirect, rsp.StatusCode);
            return cert;
        }

        /// <summary>
        /// CertManager raises CertEventH only after reading the certificate store, which it does on
        /// Windows and macOS only: here only reflection reaches the event. Only this WebSrv's
        /// handler is called, as others (CompCommServer's) look the hash up in that store.
        /// </summary>
        private void raiseCertEvent(string hash)
        {
            // Reads the private static CertEventH delegate. Single requires exactly one of its
            // handlers to have this WebSrv as target, and that handler alone is called with
            // certUpdated and the hash.
            CertManager.CertEventHandler handlers = (CertManager.CertEventHandler)typeof(CertManager)
                .GetField("CertEventH", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ((CertManager.CertEventHandler)handlers.GetInvocationList().Single(h => h.Target == web))(null, new CertManager.certEventArgs(CertManager.certEventType.certUpdated, hash));
        }

        /// <summary>A one-page PDF with a title, and two copies duplex in its viewer preferences.</summary>
        private static byte[] pdfDocument(string title)
        {
            // Objects 1 to 4 are the catalog with the viewer preferences, the page tree, one page
            // of 595 by 842 points (A4), and the info dictionary whose Title becomes the document
            // name.
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R /ViewerPreferences << /Duplex /DuplexFlipLongEdge /NumCopies 2 >> >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>",
                "<< /Title (" + title + ") >>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.7\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Offsets are taken before each object is written; in ASCII the character count
                // equals the byte offset, for example 9 for object 1 after the 9-byte header.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The table starts with the free entry for object 0, so it and /Size count
            // objects.Length + 1 = 5 entries. Each entry is exactly 20 bytes: a 10-digit offset, a
            // 5-digit generation and the type.
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            // startxref gives the offset of the xref keyword, recorded before that section was
            // appended.
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R /Info 4 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
        #endregion

        [Fact]
        public void PrintJobIsStoredEncryptedAndHandedToJobManager()
        {
            string document = Path.Combine(work, "report.ps");
            // The PostScript asks for 2 copies and duplex through setpagedevice while IPP asks for
            // 3 copies, so the asserts can tell which source each field comes from.
            File.WriteAllText(document, "%!PS-Adobe-3.0\n%%Title: My Report\n%%Pages: 2\n%%EndComments\n" +
                "<< /Duplex true /NumCopies 2 >> setpagedevice\n%%Page: 1 1\nshowpage\n%%Page: 2 2\nshowpage\n%%EOF\n");
            // The expected job-state 5 is processing; the job is then held, not printed.
            ipptool(printerUri("WEB1", "q-web"), ippTest("Print-Job",
                " ATTR name requesting-user-name " + UserName + "\n ATTR name job-name \"PS report\"\n GROUP job-attributes-tag\n ATTR integer copies 3\n FILE " + document + "\n",
                " STATUS successful-ok\n EXPECT job-id OF-TYPE integer\n EXPECT job-state OF-TYPE enum WITH-VALUE 5\n"));

            // Name and requested copies from IPP, document name, copies and duplex from the PostScript.
            JobDataForUI job = heldJob("PS report");
            Assert.Equal(UserName, job.jobinfo.tenantUserId);
            Assert.Equal("My Report", job.jobinfo.documentName);
            Assert.Equal(3, job.jobinfo.requestedCopies);
            Assert.Equal(2, job.jobinfo.copies);
            Assert.True(job.jobinfo.duplex);
            Assert.Equal(JobPDL.POSTSCRIPT, job.jobinfo.pdl);
            Assert.Equal(ModeType.O, job.jobinfo.mode);
            Assert.Equal("q-web", job.jobinfo.queueId);
            // Job files sit under JobPath, and the file name starts with the user name and a
            // hyphen.
            Assert.StartsWith(Path.Combine(DefaultValues.JobPath, UserName + "-"), job.jdJobLocation);
            Assert.Equal(File.ReadAllBytes(document), decrypted(job.jdJobLocation));
            // Decrypting gives the document back while the stored bytes differ from it, so the
            // file on disk is not plain text.
            Assert.NotEqual(File.ReadAllBytes(document), File.ReadAllBytes(job.jdJobLocation));

            // A user unknown here (no user record, no refresh token), and a queue of a group the user
            // is not in: the job is drained and refused.
            int files = Directory.GetFiles(DefaultValues.JobPath).Length;
            byte[] doc = File.ReadAllBytes(document);
            // Both refused requests are posted over plain HTTP to the IPP port; each gives 404 and
            // adds no job.
            Assert.Equal(HttpStatusCode.NotFound, postChunked(printerUri("WEB1", "q-web").Replace("ipp:", "http:"), ippRequest(IPPOperation.PrintJob, 7, "nobody"), doc).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, postChunked(printerUri("WEB1", "q-sales").Replace("ipp:", "http:"), ippRequest(IPPOperation.PrintJob, 8, UserName), doc).StatusCode);
            Assert.Single(jm.getJobsForUI(UserName));
            Assert.Equal(files, Directory.GetFiles(DefaultValues.JobPath).Length);

            // A gzip document whose decompression fails after its first blocks (a damaged checksum
            // at its end) is not kept as a job.
            byte[] large = Encoding.ASCII.GetBytes("%!PS\n" + string.Concat(Enumerable.Range(0, 8000).Select(i => "% " + Guid.NewGuid() + "\n")) + "showpage\n");
            MemoryStream zipped = new MemoryStream();
            // leaveOpen keeps zipped usable after disposal, and disposing the GZipStream writes
            // the gzip trailer.
            using (GZipStream gzip = new GZipStream(zipped, CompressionLevel.Optimal, true))
            {
                gzip.Write(large, 0, large.Length);
            }
            byte[] damaged = zipped.ToArray();
            // A gzip member ends with a CRC-32 and then the 4-byte input size, so byte Length - 8
            // is the first CRC byte: the data inflates, but the final check fails.
            damaged[damaged.Length - 8] ^= 0xFF;
            // The HTTP answer is not checked; only the absence of the job counts.
            postChunked(printerUri("WEB1", "q-web").Replace("ipp:", "http:"), ippRequest(IPPOperation.PrintJob, 9, UserName, null,
                new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "job-name", "gzip report"), new IPPAttribute(IPPAttributeType.Keyword, "compression", "gzip")), damaged);
            // Until must run out its 5000 ms without seeing the job, so a job that appears late
            // still fails the assert.
            Assert.False(CloudFixture.Until(() => jm.getJobsForUI(UserName).Exists(j => j.jobinfo.jobName == "gzip report"), 5000));
        }

        [Fact]
        public void IppOperationsAreAnsweredFromIppConfig()
        {
            string document = Path.Combine(work, "report.pdf");
            File.WriteAllBytes(document, pdfDocument("Quarterly PDF"));
            // Appended to the attributes of each job operation below.
            string user = " ATTR name requesting-user-name " + UserName + "\n";
            // Get-Printer-Attributes is sent with a list that includes bogus-attribute, then with
            // no list, then with all. Validate-Job, Create-Job, Send-Document and Get-Jobs follow.
            // ipptool takes $job-id from the Create-Job answer, whose job-state is 3, pending,
            // until the last document moves it to 5.
            string output = ipptool(printerUri("WEB1", "q-web"),
                ippTest("Get-Printer-Attributes",
                    " ATTR keyword requested-attributes printer-state,media-col-ready,media-col-default,operations-supported,copies-supported,sides-supported,printer-location,bogus-attribute\n",
                    " STATUS successful-ok\n EXPECT printer-state OF-TYPE enum WITH-VALUE 3\n EXPECT media-col-ready OF-TYPE collection\n" +
                    " EXPECT operations-supported OF-TYPE enum WITH-VALUE 11\n EXPECT copies-supported OF-TYPE rangeOfInteger\n" +
                    " EXPECT sides-supported OF-TYPE keyword WITH-VALUE two-sided-short-edge\n EXPECT printer-location OF-TYPE text WITH-VALUE \"Floor 2, Room 201\"\n" +
                    " EXPECT requested-attributes IN-GROUP unsupported-attributes-tag WITH-VALUE bogus-attribute\n") +
                ippTest("Get-Printer-Attributes", string.Empty,
                    " STATUS successful-ok\n EXPECT printer-uuid OF-TYPE uri\n EXPECT printer-make-and-model OF-TYPE text\n EXPECT document-format-supported WITH-VALUE application/pdf\n") +
                ippTest("Get-Printer-Attributes", " ATTR keyword requested-attributes all\n",
                    " STATUS successful-ok\n EXPECT printer-state OF-TYPE enum WITH-VALUE 3\n EXPECT !requested-attributes\n") +
                ippTest("Validate-Job", user, " STATUS successful-ok\n") +
                ippTest("Create-Job", user + " ATTR name job-name \"PDF report\"\n GROUP job-attributes-tag\n ATTR integer copies 4\n",
                    " STATUS successful-ok\n EXPECT job-id OF-TYPE integer\n EXPECT job-state OF-TYPE enum WITH-VALUE 3\n") +
                ippTest("Send-Document", " ATTR integer job-id $job-id\n" + user + " ATTR boolean last-document true\n FILE " + document + "\n",
                    " STATUS successful-ok\n EXPECT job-id OF-TYPE integer WITH-VALUE $job-id\n EXPECT job-state OF-TYPE enum WITH-VALUE 5\n") +
                ippTest("Get-Jobs", user, " STATUS successful-ok\n"));
            // The verbose output shows the collections in full: 21000 by 29700 hundredths of a
            // millimetre is A4, and the top margin is in the same unit.
            Assert.Contains("media-col-ready (collection) = {media-size={x-dimension=21000 y-dimension=29700} media-top-margin=423", output);
            Assert.Contains("media-col-default (collection) = {media-size={x-dimension=21000 y-dimension=29700} media-top-margin=423", output);

            // Create-Job's copies come with Send-Document's document; the PDF gives its title,
            // copies and duplex.
            JobDataForUI job = heldJob("PDF report");
            Assert.Equal(4, job.jobinfo.requestedCopies);
            Assert.Equal("Quarterly PDF", job.jobinfo.documentName);
            Assert.Equal(2, job.jobinfo.copies);
            Assert.True(job.jobinfo.duplex);
            Assert.Equal(JobPDL.PDF, job.jobinfo.pdl);
            // The stored file decrypts to the PDF that Send-Document sent.
            Assert.Equal(File.ReadAllBytes(document), decrypted(job.jdJobLocation));

            // An unknown printer is not found; /ipp/ without a queue is a bad request.
            string http = "http://127.0.0.1:" + DefaultValues.IppPrintPort;
            // The body's printer-uri names q-web, yet the unknown printer in the URL path gets
            // 404.
            Assert.Equal(HttpStatusCode.NotFound, postChunked(http + "/ipp/NOPE/q-nope", ippRequest(IPPOperation.GetPrinterAttributes, 9, UserName), new byte[0]).StatusCode);
            // A body that is not IPP, posted to a path with no queue part.
            Assert.Equal(HttpStatusCode.BadRequest, request(HttpMethod.Post, http + "/ipp/WEB1", new StringContent("not IPP")).StatusCode);
        }

        [Fact]
        public void OAuthCallbackRaisesTheAuthEventAndRedirects()
        {
            List<WebSrv.AuthEventArgs> events = new List<WebSrv.AuthEventArgs>();
            // The lock guards events, since the handler can run on a server thread while the test
            // reads the list.
            WebSrv.AuthEventHandler handler = (s, e) => { lock (events) { events.Add(e); } };
            WebSrv.AuthEvent += handler;
            try
            {
                // The callback is served on the plain HTTP IPP port.
                string url = "http://127.0.0.1:" + DefaultValues.IppPrintPort + "/oauth/authorize";
                // %2B decodes to + and %20 to a space; the state also fills the event's user.
                HttpResponseMessage rsp = request(HttpMethod.Get, url + "?code=c0de%2B1&state=al%20ice");
                Assert.Equal(HttpStatusCode.Redirect, rsp.StatusCode);
                // A successful callback redirects to AuthSucces formatted with the tenant id.
                Assert.Equal(string.Format(DefaultValues.AuthSucces, DefaultValues.TenantID), rsp.Headers.Location.ToString());

                // An error callback answers 404 but still raises an event, with error and message
                // decoded and no token.
                Assert.Equal(HttpStatusCode.NotFound, send(HttpMethod.Get, url + "?error=INVALID_CREDENTIALS&errorMessage=Wrong%20password"));
                lock (events)
                {
                    Assert.Equal(2, events.Count);
                    Assert.Equal(("c0de+1", "al ice", "al ice", false, (string)null), (events[0].token, events[0].state, events[0].user, events[0].isHub, events[0].error));
                    Assert.Equal(("INVALID_CREDENTIALS", "Wrong password", (string)null), (events[1].error, events[1].errorMessage, events[1].token));
                }
            }
            finally
            {
                // AuthEvent is static, so the handler is removed even after a failed assert and
                // cannot reach later tests.
                WebSrv.AuthEvent -= handler;
            }
        }

        [Fact]
        public void HttpsListenerServesTheSelfSignedCertificateAndRestartsWhenTheCertificateChanges()
        {
            // No certificate store here, so no CertManager certificate: a self-signed one for the
            // machine, and the OAuth callback goes to the HTTP listener.
            Assert.True(web.IsUsingSelfSignedCertificate);
            Assert.Equal(string.Format("http://localhost:{0}/oauth/authorize", DefaultValues.IppPrintPort), DefaultValues.BelneZaAuthCbURL);
            X509Certificate2 first = served();
            // Subject and issuer are the same CN, the machine name, which is what makes the
            // certificate self-signed.
            Assert.Equal("CN=" + DefaultValues.MachineName(), first.Subject);
            Assert.Equal(first.Subject, first.Issuer);

            // An event without a hash changes nothing; with one the listeners start again with a new
            // certificate.
            raiseCertEvent(string.Empty);
            Assert.Equal(first.Thumbprint, served().Thumbprint);
            // A non-empty hash restarts the listeners, which then serve a certificate with a new
            // thumbprint.
            raiseCertEvent("0123456789abcdef0123456789abcdef01234567");
            X509Certificate2 next = null;
            // Until retries while the HTTPS listener is restarting.
            Assert.True(CloudFixture.Until(() => (next = served()) != null));
            Assert.NotEqual(first.Thumbprint, next.Thumbprint);
            // The HTTP listener answers again after the restart.
            Assert.Equal(HttpStatusCode.NotFound, send(HttpMethod.Get, "http://127.0.0.1:" + DefaultValues.IppPrintPort + "/"));
        }

        [Fact]
        public void IppAnswersEchoTheRequestAndListUnsupportedAttributesFirst()
        {
            // A standalone IPPPrinter that is not in IPPPrts, named by SignId R1 and queue q-r.
            IPPPrinter printer = new IPPPrinter(new PrinterInfo() { name = "Rules" }, "ipp://127.0.0.1/ipp/R1/q-r");
            // A new parser for each request, each given 100, which Print-Job later returns as the
            // job id.
            Func<byte[], IPPResponse> answer = bytes => new IPPReqParser(printer, 100).ParseRequest(new MemoryStream(bytes)).ippResponse;

            // Version and request-id come back as sent, then the request's charset and language.
            IPPAttribute requested = new IPPAttribute(IPPAttributeType.Keyword, "requested-attributes", "printer-state",
                new IPPAttribute(IPPAttributeType.Keyword, null, "printer-alert"));
            // 0x01020304 gives each byte of the request-id a different value, so the echo also
            // proves their order.
            IPPResponse attributes = answer(ippRequest(IPPOperation.GetPrinterAttributes, 0x01020304, "bob", new Version(2, 0), requested));
            // Version 2.0, then status 0x0000, successful-ok, then the id big-endian as 1, 2, 3,
            // 4.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 1, 2, 3, 4 }, attributes.ToBytes().Take(8).ToArray());
            Assert.Equal(new[] { "utf-8", "de" }, attributes.Groups[0].Attributes.Select(a => (string)a.DecodeValue()));

            // Unsupported attributes group before the printer attributes group (RFC 8011 4.2.5.2);
            // printer-state is an enum.
            Assert.Equal(new[] { IPPGroupType.OperationAttributes, IPPGroupType.UnsupportedAttributes, IPPGroupType.PrinterAttributes, IPPGroupType.EndOfAttributes },
                attributes.Groups.Select(g => g.Type));
            // Only printer-alert is listed as unsupported; printer-state is answered in the next
            // group.
            Assert.Equal("printer-alert", attributes.Groups[1].Attributes.Single().DecodeValue());
            IPPAttribute state = attributes.Groups[2].Attributes.Single();
            Assert.Equal(IPPAttributeType.Enum, state.Type);
            // 3 is idle in the printer-state enum.
            Assert.Equal("3", state.DecodeValue());

            // An operation this printer does not know: server-error-operation-not-supported, for the
            // request's id.
            byte[] identify = ippRequest(IPPOperation.GetPrinterAttributes, 4711, "bob");
            // Byte 3 is the low byte of the operation id, so the request now names operation
            // 0x003C.
            identify[3] = 0x3C;
            // 0x0501 is server-error-operation-not-supported, and 0x00001267 is 4711 (18 * 256 +
            // 103).
            Assert.Equal(new byte[] { 1, 1, 0x05, 0x01, 0, 0, 0x12, 0x67 }, answer(identify).ToBytes().Take(8).ToArray());

            // A body shorter than the header has no request-id to echo: server-error-internal-error.
            Assert.Equal(new byte[] { 1, 1, 0x05, 0x00, 0, 0, 0, 0 }, answer(new byte[] { 1, 1, 0 }).ToBytes().Take(8).ToArray());

            // request-id 0 breaks RFC 8011 4.1.1: client-error-bad-request.
            Assert.Equal(new byte[] { 1, 1, 0x04, 0x00, 0, 0, 0, 0 }, answer(ippRequest(IPPOperation.GetJobs, 0, "bob")).ToBytes().Take(8).ToArray());

            // Print-Job's copies come from the job attributes group.
            List<byte> job = ippRequest(IPPOperation.PrintJob, 5, "bob").ToList();
            // The last byte of the encoded request is dropped, and a job-attributes group with
            // copies 6 and a new end tag is appended.
            job.RemoveAt(job.Count - 1);
            job.Add((byte)IPPGroupType.JobAttributes);
            job.AddRange(new IPPAttribute(IPPAttributeType.Integer, "copies", 6).ToBytes());
            job.Add((byte)IPPGroupType.EndOfAttributes);
            IPPServerResponse printed = new IPPReqParser(printer, 100).ParseRequest(new MemoryStream(job.ToArray()));
            // The job id is the 100 given to the parser; copies 6 shows both in the server
            // response and in the job the printer now holds under that id.
            Assert.Equal((100, 6, 6), (printed.jobId, printed.copies, printer.getJob(100).copies));
        }
    }
}
