using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using CloudStandIn;
using CompCommunication;
using JobManagement;
using Newtonsoft.Json.Linq;
using PixAuthenticationHandler;
using PixDefault;
using ScanManagement;
using SecureTempManagement;
using ServerCommunication;
using Spooler;
using WebServerService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Scan to cloud as the service runs it: a device posts to WebSrv's HTTPS listener
    /// (/scan/&lt;vendor&gt;/...; self-signed certificate, as this machine has no registry to name a
    /// server certificate), WebSrv keeps the scan encrypted in the temp folder, and ScanManager
    /// validates its secret at the cloud stand-in, uploads it and finishes the job.
    /// </summary>
    public class ScanTests : IClassFixture<CloudFixture>, IDisposable
    {
        private const string UserName = "scanuser";

        private readonly CloudFixture fixture;
        private CloudStandIn.CloudStandIn cloud { get { return fixture.Cloud; } }
        /// <summary>
        /// One instance per test; it is started in the constructor and stopped in Dispose.
        /// </summary>
        private readonly ScanManager scanManager = new ScanManager();
        private readonly WebSrv webSrv;
        /// <summary>
        /// Any server certificate is accepted, because the listener uses a self-signed certificate
        /// that no chain would validate.
        /// </summary>
        private readonly HttpClient device = new HttpClient(new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (s, c, ch, e) => true } });

        public ScanTests(CloudFixture fixture)
        {
            this.fixture = fixture;
            CloudFixture.PointAt(cloud);
            DefaultValues.SetRootPath(fixture.RootPath);

            // A signed-in user and workstation give the client token the scan calls use
            lock (cloud.Sync)
            {
                // The cloud is shared, so the block upload store type is set again for every test;
                // the single PUT test switches it for itself.
                cloud.ScanStoreType = "AZURE_BLOB_STORAGE";
            }
            fixture.SignIn(new User() { Id = "u-" + UserName, Name = UserName, Email = UserName + "@example.com" });
            fixture.SignInWorkstation("ws-scan");

            // Both ports are set before WebSrv is created and started, so it binds to free ports.
            DefaultValues.WebServerSecurePort = SlapdFixture.FreePort();
            DefaultValues.IppPrintPort = SlapdFixture.FreePort();
            scanManager.Start();
            // The JobManager passed in is never started here; only the scan paths are exercised.
            webSrv = new WebSrv(new JobManager(new Spool(), new CompCommServer()), new CompCommServer());
            webSrv.Start();
            // Up once the HTTPS listener answers and ScanManager has registered "scan"
            Assert.True(CloudFixture.Until(() => send(HttpMethod.Options, "/scan/km/ready/").StatusCode == HttpStatusCode.OK));
            Assert.True(webSrv.IsUsingSelfSignedCertificate);
        }

        public void Dispose()
        {
            webSrv.Stop();
            scanManager.Stop();
            device.Dispose();
        }

        #region Helpers
        private string newSecret()
        {
            string secret = "sec-" + Guid.NewGuid().ToString("N");
            lock (cloud.Sync)
            {
                cloud.ScanSecrets.Add(secret);
            }
            return secret;
        }

        private static byte[] document(string text)
        {
            // 70000 random bytes with an ASCII header at the front; the random body means the
            // header text can only show up in a file that holds the scan unencrypted.
            byte[] doc = new byte[70000];
            new Random().NextBytes(doc);
            Encoding.ASCII.GetBytes("%PDF-1.4 " + text).CopyTo(doc, 0);
            return doc;
        }

        private HttpResponseMessage send(HttpMethod method, string path, HttpContent content = null)
        {
            // The port is read on each call, so it always matches the one set in the constructor.
            HttpRequestMessage msg = new HttpRequestMessage(method, "https://127.0.0.1:" + DefaultValues.WebServerSecurePort + path) { Content = content };
            return device.Send(msg);
        }

        private static string body(HttpResponseMessage rsp)
        {
            return rsp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        private static ByteArrayContent part(byte[] data, string contentType)
        {
            ByteArrayContent content = new ByteArrayContent(data);
            // Parse accepts parameters, such as the charset of the SOAP part.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            return content;
        }

        /// <summary>The job of this secret once finished at the stand-in, with its upload and finish body checked.</summary>
        private ScanJob finished(string secret, byte[] doc, string mimeType, long? pageCount)
        {
            ScanJob scan = null;
            // Waits for a scan with this secret and a finish body, then checks the uploaded bytes,
            // fileSize, mimeType and pageCount; pageCount is null when the device sent no count.
            Assert.True(CloudFixture.Until(() => { lock (cloud.Sync) { return (scan = cloud.Scans.Find(s => s.Secret == secret && s.Finish != null)) != null; } }));
            Assert.Equal(doc, scan.Data);
            Assert.Equal(doc.Length, (long)scan.Finish["fileSize"]);
            Assert.Equal(mimeType, (string)scan.Finish["mimeType"]);
            Assert.Equal(pageCount, (long?)scan.Finish["pageCount"]);
            return scan;
        }

        private string[] tempFiles()
        {
            return Directory.GetFiles(SecureTempManager.GetTempPath());
        }
        #endregion

        [Fact]
        public void HpAndKyoceraPostScanData000WithTheSecretInTheQuery()
        {
            // Both device families send the file as scanData000 with the secret in the query.
            foreach (string vendor in new[] { "hewlett%20packard", "kyocera" })
            {
                byte[] doc = document(vendor);
                string secret = newSecret();
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(part(doc, "application/pdf"), "scanData000", "scan.pdf");
                Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, "/scan/" + vendor + "/job?scanSecret=" + secret, form).StatusCode);

                ScanJob scan = finished(secret, doc, "application/pdf", null);
                // Azure: the blocks, then the block list that commits them
                Assert.Contains(cloud.RequestsTo("/storage/scans/" + scan.Id, "PUT"), r => r.PathAndQuery.Contains("comp=block&"));
                Assert.Contains(cloud.RequestsTo("/storage/scans/" + scan.Id, "PUT"), r => r.PathAndQuery.Contains("comp=blocklist"));
            }
        }

        [Fact]
        public void BrotherSendsTheSecretAsAFormFieldAndUploadsInOnePut()
        {
            lock (cloud.Sync)
            {
                cloud.ScanStoreType = "AMAZON_S3";
            }
            byte[] doc = document("brother");
            string secret = newSecret();
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(new StringContent(secret), "scanSecret");
            form.Add(part(doc, "application/pdf"), "file", "scan.pdf");
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, "/scan/brother/job", form).StatusCode);

            ScanJob scan = finished(secret, doc, "application/pdf", null);
            // With this store type, the whole file goes up in exactly one PUT.
            Assert.Single(cloud.RequestsTo("/storage/scans/" + scan.Id, "PUT"));
        }

        [Fact]
        public void XeroxPairsTheImageWithTheImageCountThatFollows()
        {
            byte[] doc = document("xerox");
            string secret = newSecret();
            string url = "/scan/xrx_vrs/job?scanSecret=" + secret;

            MultipartFormDataContent getFile = new MultipartFormDataContent();
            getFile.Add(new StringContent("GetFile"), "theOperation");
            HttpResponseMessage rsp = send(HttpMethod.Post, url, getFile);
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            // A GetFile request before any image is answered with XRXNOTFOUND and status 200.
            Assert.Equal("XRXNOTFOUND", body(rsp));

            MultipartFormDataContent image = new MultipartFormDataContent();
            image.Add(part(doc, "image/tiff"), "sendfile", "scan.tif");
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, url, image).StatusCode);
            Thread.Sleep(500);
            lock (cloud.Sync)
            {
                Assert.DoesNotContain(cloud.Scans, s => s.Secret == secret);
            }

            MultipartFormDataContent count = new MultipartFormDataContent();
            // The job file with NumberImagesScanned = 3 completes the job, and 3 becomes its
            // pageCount.
            count.Add(part(Encoding.UTF8.GetBytes("[job]\nJobName = scan;\nNumberImagesScanned = 3;\n"), "text/plain"), "sendfile", "job.xst");
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, url, count).StatusCode);

            finished(secret, doc, "image/tiff", 3);
        }

        [Fact]
        public void FujifilmSendsSoapWithUserStringAndImageCountBeforeTheImage()
        {
            byte[] doc = document("fujifilm");
            string secret = newSecret();
            // The secret travels in UserString and the count in ImageCount; the count of 2 becomes
            // the pageCount that finished checks.
            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<ls:LinkSwA xmlns:ls=\"http://www.fujifilm.com/fb/2021/04/aip/library/linkageService\"><ls:UserString>" + secret + "</ls:UserString>"
                + "<ls:ImageCount>2</ls:ImageCount></ls:LinkSwA></soap:Body></soap:Envelope>";
            // A multipart/related body, with the SOAP part first and the document after it.
            MultipartContent related = new MultipartContent("related");
            related.Add(part(Encoding.UTF8.GetBytes(soap), "text/xml; charset=utf-8"));
            related.Add(part(doc, "application/pdf"));
            HttpResponseMessage rsp = send(HttpMethod.Post, "/scan/fujifilm/job", related);
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            Assert.Contains("LinkSwAResponse", body(rsp));

            finished(secret, doc, "application/pdf", 2);
        }

        [Fact]
        public void KonicaMinoltaPutsOverWebDavAndOnlyTheTifIsKept()
        {
            byte[] doc = document("km");
            string secret = newSecret();
            string dir = "/scan/km/dav/" + secret + "/";

            // OPTIONS must report DAV "1.2", and PROPFIND on the folder must answer 207 while a
            // file that isn't there yet gives 404.
            HttpResponseMessage rsp = send(HttpMethod.Options, dir);
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            Assert.Equal("1.2", rsp.Headers.GetValues("DAV").Single());
            Assert.Equal(207, (int)send(new HttpMethod("PROPFIND"), dir).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, send(new HttpMethod("PROPFIND"), dir + "scan0001.tif").StatusCode);
            // A zero-length probe file can be put and deleted with status 200, whereas the real
            // files below get 201.
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Put, dir + "probe.tmp", new ByteArrayContent(new byte[0])).StatusCode);
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Delete, dir + "probe.tmp").StatusCode);
            Assert.Equal(HttpStatusCode.Created, send(HttpMethod.Put, dir + "scan0001.xml", part(Encoding.UTF8.GetBytes("<meta/>"), "text/xml")).StatusCode);
            // Only the .tif is uploaded; the .xml sent before it must not create a second scan
            // job.
            Assert.Equal(HttpStatusCode.Created, send(HttpMethod.Put, dir + "scan0001.tif", part(doc, "application/octet-stream")).StatusCode);

            finished(secret, doc, "application/octet-stream", null);
            lock (cloud.Sync)
            {
                Assert.Single(cloud.Scans, s => s.Secret == secret);
            }
        }

        [Fact]
        public void AnUnknownSecretEndsInTheScanErrorReport()
        {
            string secret = "unknown-" + Guid.NewGuid().ToString("N");
            MultipartFormDataContent form = new MultipartFormDataContent();
            form.Add(part(document("unknown"), "application/pdf"), "scanData000", "scan.pdf");
            // The device still gets 200 for an unknown secret; the failure only shows up in the
            // error report sent to the cloud.
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, "/scan/hp/job?scanSecret=" + secret, form).StatusCode);

            JObject report = null;
            Assert.True(CloudFixture.Until(() => { lock (cloud.Sync) { return (report = cloud.ScanErrors.Find(e => (string)e["scanSecret"] == secret)) != null; } }));
            // The report carries the 404 from the secret check and GeneralServerError as its error
            // code, and no scan job is created.
            Assert.Equal(404, (int)report["statusCode"]);
            Assert.Equal((int)DefaultValues.ErrorCodes.GeneralServerError, (int)report["errorCode"]);
            lock (cloud.Sync)
            {
                Assert.DoesNotContain(cloud.Scans, s => s.Secret == secret);
            }
        }

        [Fact]
        public void TheEncryptedScanFileIsDeletedAfterUpload()
        {
            // KeepScannedDocumentsAfterUpload is a registry setting, which this machine lacks: false
            Assert.False(DefaultValues.getKeepScannedDocumentsAfterUpload());
            byte[] doc = document("deleted");
            string secret = newSecret();
            // Only files that are new since this snapshot are counted, so temp files left by other
            // tests don't matter.
            string[] before = tempFiles();
            string kept;
            // The stand-in answers nothing while its lock is held, so the scan waits in the temp folder
            lock (cloud.Sync)
            {
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(part(doc, "application/pdf"), "scanData000", "scan.pdf");
                Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Post, "/scan/kyocera/job?scanSecret=" + secret, form).StatusCode);
                // Exactly one new file must appear while the upload is held up.
                kept = Assert.Single(tempFiles().Except(before));
                byte[] stored = File.ReadAllBytes(kept);
                // The stored file is larger than the document and its header text can't be found
                // in it, which shows it isn't kept as plain bytes.
                Assert.True(stored.Length > doc.Length);
                Assert.DoesNotContain("%PDF-1.4 deleted", Encoding.ASCII.GetString(stored));
            }

            finished(secret, doc, "application/pdf", null);
            // Once the upload has finished, the encrypted file must be removed.
            Assert.True(CloudFixture.Until(() => !File.Exists(kept)));
        }
    }
}
