using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AdsInformation;
using CertManagement;
using CloudStandIn;
using CompCommunication;
using ConfigurationUtils;
using IPPSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PixAuthenticationHandler;
using PixDefault;
using PrinterInformation;
using ServerCommunication;
using TorrarioService;
using WSConfigurationInfo;
using WSManagement;
using Xunit;
using static UICommunication.UIComm;

namespace Tests
{
    /// <summary>
    /// The service as its Main runs it (CommProcess.Start/Stop) against the cloud stand-in (HTTP
    /// and the proxy WebSocket), the printer stand-in and slapd: start and stop, configuration
    /// sync, workstation, cloud frames, an IPP job released by the cloud, and the frame routing.
    /// The UI socket (CompCommServer) listens only on Windows and macOS: one test hands the
    /// core a UI as that socket would.
    /// </summary>
    public class ServiceTests : IClassFixture<CloudFixture>, IClassFixture<SlapdFixture>, IDisposable
    {
        /// <summary>
        /// UserName is used for the cloud user "u-svcuser", the signed-in user and the UI client.
        /// SignId must match the cloud printer's SignId, the IPP path segment and the client-side
        /// lookups.
        /// </summary>
        private const string UserName = "svcuser";
        private const string SignId = "SVC1";

        /// <summary>
        /// These class fixtures outlive a single test, so cloud users, printers, jobs and tenant
        /// configuration left by earlier tests are still present.
        /// </summary>
        private readonly CloudFixture fixture;
        private readonly SlapdFixture slapd;
        private readonly PrinterStandIn.PrinterStandIn printer = new PrinterStandIn.PrinterStandIn();
        private CloudStandIn.CloudStandIn cloud { get { return fixture.Cloud; } }
        /// <summary>
        /// This field is set by start(). It stays null if a test never starts the service, and a
        /// test that stops the service itself sets it back to null so that Dispose does not stop it
        /// a second time.
        /// </summary>
        private CommProcess service;

        public ServiceTests(CloudFixture fixture, SlapdFixture slapd)
        {
            this.fixture = fixture;
            this.slapd = slapd;
            fixture.PrepareService();
            printer.Start();

            lock (cloud.Sync)
            {
                // The shared cloud keeps what the first test added, so later constructions skip
                // adding the user, workstation and printer again.
                if (!cloud.Users.Exists(u => u.Id == "u-" + UserName))
                {
                    cloud.Users.Add(new User() { Id = "u-" + UserName, Name = UserName, Email = UserName + "@example.com" });
                    fixture.AddOfficeWorkstation("ws-1", "nw-1");
                    Printer p = new Printer() { Id = "p-svc", Name = "p-svc", SignId = SignId, IpAddress = "127.0.0.1", Protocol = "RAW" };
                    p.Queues.Add(new CloudStandIn.Queue() { Id = "q-svc", Name = "Queue svc" });
                    cloud.Printers.Add(p);
                }
                // The port is written on every construction. synced() compares the client's
                // printer port with this RawPort, so a printer list left over from an earlier test
                // cannot pass the check.
                cloud.Printers.Find(p => p.Id == "p-svc").PrintPort = printer.RawPort;
            }
            fixture.SignIn(new User() { Id = "u-" + UserName, Name = UserName, Email = UserName + "@example.com" });
            fixture.SignInWorkstation("ws-1");
            // The first printer list of a test is a full one.
            PrinterInfoUtils.setCurrentPrinterEtag(string.Empty);
        }

        public void Dispose()
        {
            if (service != null)
            {
                service.Stop(StopAction.StopNormal);
            }
            WSManager.PlatformSpecificImplementation = null;
            printer.Stop();
        }

        #region Helpers
        private void start()
        {
            // Start receives an empty argument array. The test fails at once if Start returns
            // false.
            service = new CommProcess();
            Assert.True(service.Start(new string[0]));
        }

        /// <summary>The tenant configuration and this test's printer list are the client's.</summary>
        private bool synced()
        {
            PrinterInfo synced = PrinterInfoUtils.GetPrinterInfoBySignId(SignId);
            return synced != null && synced.port.printPort == printer.RawPort && PrinterInfoUtils.GetQueueInfoByResId("q-svc") != null
                && ConfigInfoUtils.getConfiguration().enablePrintLater;
        }

        private ProxySession loggedIn()
        {
            // This waits up to 60 seconds for the service's proxy WebSocket to log in to the
            // cloud, and the assertion fails the test if no login arrives.
            ProxySession session = cloud.WaitForProxyLogin(TimeSpan.FromSeconds(60));
            Assert.NotNull(session);
            return session;
        }

        private static bool listening(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // A successful connect means something is listening on the port. A
                    // SocketException, such as a refused connection, yields false, while any other
                    // exception propagates.
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>A task frame answered with ACK; the result it sends back.</summary>
        private JObject task(string payloadType, JToken payload)
        {
            // The frame must first be answered with ACK. The result frame carrying the same id is
            // then awaited for up to 60 seconds, and its payloadType must echo the one sent.
            string id = cloud.SendProxyTask(payloadType, payload);
            Assert.Equal("ACK", cloud.WaitForProxyAnswer(id));
            JObject result = cloud.WaitForProxyResult(id, TimeSpan.FromSeconds(60));
            Assert.NotNull(result);
            Assert.Equal(payloadType, (string)result["payloadType"]);
            return result;
        }

        private static JObject cloudGet(string url)
        {
            // The request goes through the service's own ServerComm. Any status other than 200
            // fails the test before the body is parsed as JSON.
            ServerComm.srvResponse rsp = ServerComm.srvComm(url, false, false, null, string.Empty, true, "GET");
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            return JObject.Parse(rsp.JSON);
        }

        /// <summary>An IPP Print-Job request (RFC 8010) for the queue, with the document after the attributes.</summary>
        private static byte[] printJob(string uri, string user, byte[] document)
        {
            // RFC 8010 requires attributes-charset and attributes-natural-language to come first
            // in the operation attributes group. The end-of-attributes tag closes the group list.
            List<IPPGroup> groups = new List<IPPGroup>()
            {
                new IPPGroup(IPPGroupType.OperationAttributes, new List<IPPAttribute>()
                {
                    new IPPAttribute(IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                    new IPPAttribute(IPPAttributeType.NaturalLanguage, "attributes-natural-language", "en-us"),
                    new IPPAttribute(IPPAttributeType.URI, "printer-uri", uri),
                    new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "requesting-user-name", user),
                    new IPPAttribute(IPPAttributeType.NameWithoutLanguage, "job-name", "service job"),
                    new IPPAttribute(IPPAttributeType.MimeMediaType, "document-format", "application/octet-stream")
                }),
                new IPPGroup(IPPGroupType.EndOfAttributes)
            };
            // A request has the layout of a response, with the operation in place of the status.
            byte[] request = new IPPResponse(1, (IPPStatus)IPPOperation.PrintJob, groups).ToBytes();
            // In IPP, the document data follows the end-of-attributes tag directly, so the
            // document bytes are simply appended.
            return request.Concat(document).ToArray();
        }
        #endregion

        [Fact]
        public void ServiceStartsEveryManagerAndStopsCleanly()
        {
            start();
            // Both the IPP port and the secure web server port must accept connections before the
            // log is read.
            Assert.True(CloudFixture.Until(() => listening(DefaultValues.IppPrintPort) && listening(DefaultValues.WebServerSecurePort)));
            string log = CloudFixture.ServiceLog();
            foreach (string running in new[] { "CloudStatusManager: Started", "Spooler Started", "JobManager Started", "WebService: running", "ScanManager running",
                "ProxyManager running", "Device Communication Manager running", "Configuration Manager running", "WSManager running", "CertManager running",
                "UpgradeManager: Starting background worker", "Service started" })
            {
                Assert.Contains(running, log);
            }
            // The UI socket listens only on Windows and macOS.
            Assert.False(listening(DefaultValues.pipePort));

            // Stop runs on another task and gets 30 seconds, so a hang fails the test instead of
            // blocking it. Setting service to null afterwards keeps Dispose from stopping it
            // again.
            Task stop = Task.Run(() => service.Stop(StopAction.StopNormal));
            Assert.True(stop.Wait(TimeSpan.FromSeconds(30)), "Stop hangs");
            service = null;
            Assert.Contains("Service stopped", CloudFixture.ServiceLog());
            // Both ports are closed once Stop returns.
            Assert.False(listening(DefaultValues.IppPrintPort));
            Assert.False(listening(DefaultValues.WebServerSecurePort));
        }

        [Fact]
        public void ConfigurationAndPrintersComeFromTheCloudAndPushedUpdatesApply()
        {
            lock (cloud.Sync)
            {
                // The value is set before start(), because synced() also waits for
                // enablePrintLater to reach the client's configuration.
                cloud.Tenant.Configuration["enablePrintLater"] = true;
            }
            start();
            // This test's printer port (the printer stand-in's) shows that the list is this start's.
            Assert.True(CloudFixture.Until(synced));
            Assert.Equal(cloud.WebSocketUrl, ConfigInfoUtils.getConfiguration().wsEndpoint);
            Assert.Equal("Queue svc", PrinterInfoUtils.GetQueueInfoByResId("q-svc").name);
            // The constructor cleared the stored ETag, so the latest printer-list GET must be a
            // full list answered with 200.
            ReceivedRequest full = cloud.RequestsTo("/printers?os=", "GET").Last();
            Assert.Equal(200, full.Status);
            loggedIn();

            // The cloud asks for the printer list again: same ETag, 304, nothing changes. (The
            // task's result would follow TestPrinterSetup, whose first step, the printer
            // statistics, has Windows and macOS branches only: here no result comes back.)
            Assert.True(CloudFixture.Until(() => PrinterInfoUtils.getCurrentPrinterEtag() != string.Empty));
            // This snapshot of Printers.json lets the test show later that the 304 answer left the
            // file unchanged.
            string printersFile = File.ReadAllText(Path.Combine(DefaultValues.ConfPath, "Printers.json"));
            int before = cloud.RequestsTo("/printers?os=", "GET").Count;
            Assert.Equal("ACK", cloud.WaitForProxyAnswer(cloud.SendProxyTask("PRINTER_LIST", new JObject())));
            // The test waits for a further printer-list GET that has a status other than 0
            // recorded.
            Assert.True(CloudFixture.Until(() => cloud.RequestsTo("/printers?os=", "GET").Count > before && cloud.RequestsTo("/printers?os=", "GET").Last().Status != 0));
            ReceivedRequest again = cloud.RequestsTo("/printers?os=", "GET").Last();
            Assert.Equal(304, again.Status);
            // The repeated GET sends the stored ETag as If-None-Match, and this is what produces
            // the 304 answer.
            Assert.False(string.IsNullOrEmpty(again.Headers["If-None-Match"]));
            Assert.Equal(PrinterInfoUtils.getCurrentPrinterEtag(), again.Headers["If-None-Match"]);
            Assert.Equal(printersFile, File.ReadAllText(Path.Combine(DefaultValues.ConfPath, "Printers.json")));

            // A pushed change of the printer (D frame RESOURCE_UPDATE) is applied and kept.
            JObject pushed = (JObject)cloudGet(DefaultValues.PrinterURL)["printers"].First(p => ((string)p["ID"]).EndsWith("/p-svc"));
            pushed["location"] = "Floor 2";
            JArray updates = new JArray(new JObject { ["operation"] = "UPDATE", ["resourceType"] = "V2_PRINTER", ["data"] = pushed });
            Assert.Equal("ACK", cloud.WaitForProxyAnswer(cloud.SendProxyData("D", "RESOURCE_UPDATE", updates.ToString(Formatting.None))));
            // The new location must appear both in the client's printer info and in the persisted
            // Printers.json.
            Assert.True(CloudFixture.Until(() => PrinterInfoUtils.GetPrinterInfoBySignId(SignId).location == "Floor 2"));
            Assert.Contains("Floor 2", File.ReadAllText(Path.Combine(DefaultValues.ConfPath, "Printers.json")));
        }

        [Fact]
        public void WorkstationIsTestedAtTheCloudAndItsNetworkChecked()
        {
            start();
            // Tested: read with the client token, its network and state token taken over.
            Assert.True(CloudFixture.Until(() => cloud.RequestsTo("/workstations/ws-1?embed=adapters,networks,queues,wsStateToken,workstationPrintjobs", "GET").Exists(r => r.Status == 200)));
            Assert.True(CloudFixture.Until(() => WSConfigInfo.nwGetUids().Contains("nw-1")));
            ProxySession session = loggedIn();
            Assert.Equal("ws-1", session.Urn);
            // The workstation's initial state token has to reach the proxy session.
            Assert.True(CloudFixture.Until(() => { lock (cloud.Sync) { return session.StateTokens.Contains("state-ws-1"); } }));

            // The workstation's networks: the gateway of nw-1 is pinged. Pinger opens its ICMP
            // socket only on Windows and macOS, so here the ping ends as CONNECTION_NOT_ACTIVE.
            JObject check = task("CHECK_NETWORK", new JObject());
            // The task's "result" is itself a JSON string. It maps each network id to an array of
            // gateways, and each gateway carries ip, mac and the ping result code.
            Assert.Equal("OK", (string)check["errorCode"]);
            JToken gateways = JObject.Parse((string)check["result"])["nw-1"];
            Assert.Equal("127.0.0.1", (string)gateways[0]["ip"]);
            Assert.Equal("001122334455", (string)gateways[0]["mac"]);
            Assert.Equal((int)DefaultValues.ErrorCodes.CONNECTION_NOT_ACTIVE, (int)gateways[0]["result"]);

            // The cloud pushes the changed workstation: its new state token goes to the cloud (NC).
            lock (cloud.Sync)
            {
                Workstation ws = cloud.Workstations.Find(w => w.Id == "ws-1");
                ws.StateToken = "state-2";
                ws.Version++;
            }
            // WSConfigInfo.WSId serves as the workstation URL. The JSON fetched from it, without
            // the print jobs embed, is pushed as a D frame of type WORKSTATION.
            string pushed = cloudGet(WSConfigInfo.WSId + "?embed=adapters,networks,queues,wsStateToken").ToString(Formatting.None);
            Assert.Equal("ACK", cloud.WaitForProxyAnswer(cloud.SendProxyData("D", "WORKSTATION", pushed)));
            // The service answers the push by sending the new token to the cloud in an
            // "NC|state-2" frame.
            Assert.True(CloudFixture.Until(() => { lock (cloud.Sync) { return session.Frames.Contains("NC|state-2"); } }));
        }

        [Fact]
        public void CloudLogsInOverTheProxyAndATaskResultComesBack()
        {
            start();
            ProxySession session = loggedIn();
            // The upgrade request carries the tenant and workstation ids as headers. The login
            // body repeats the tenant id, and on the first login the last connection id is empty.
            Assert.Equal(cloud.Tenant.Id, session.Headers["X-Torrario-Tenant-ID"]);
            Assert.Equal("ws-1", session.Headers["X-Torrario-WS-ID"]);
            Assert.Equal(cloud.Tenant.Id, (string)session.Login["tenantId"]);
            Assert.Equal(string.Empty, session.LastConnectionId);

            // The LDAP bind goes to slapd using the fixture's DN and password. The result carries
            // the attributes that were asked for, here mail and givenName.
            JObject ldap = task("LDAP_LOGIN", new JObject
            {
                ["method"] = "LDAP",
                ["server"] = "127.0.0.1",
                ["port"] = slapd.Port,
                ["userName"] = SlapdFixture.UserDn,
                ["password"] = SlapdFixture.Password,
                ["attributes"] = new JArray("mail", "givenName")
            });
            Assert.Equal("OK", (string)ldap["errorCode"]);
            Assert.Equal(SlapdFixture.Mail, (string)ldap["result"]["mail"]);
            Assert.Equal(SlapdFixture.GivenName, (string)ldap["result"]["givenName"]);

            JObject wrong = task("LDAP_LOGIN", new JObject
            {
                ["method"] = "LDAP",
                ["server"] = "127.0.0.1",
                ["port"] = slapd.Port,
                ["userName"] = SlapdFixture.UserDn,
                ["password"] = "wrong"
            });
            // With a wrong password, errorCode holds the enum member's name,
            // EC_BadUserNamePassword.
            Assert.Equal(DefaultValues.ErrorCodes.EC_BadUserNamePassword.ToString(), (string)wrong["errorCode"]);
        }

        [Fact]
        public void IppJobHeldByTheServiceIsPrintedWhenTheCloudReleasesIt()
        {
            const string ippUser = "ippuser";
            User user = new User() { Id = "u-" + ippUser, Name = ippUser, Email = ippUser + "@example.com" };
            // The printLater property on this user, together with the tenant's enablePrintLater,
            // is what should make the service hold the job instead of printing it.
            user.Properties["printLater"] = true;
            lock (cloud.Sync)
            {
                cloud.Tenant.Configuration["enablePrintLater"] = true;
                if (!cloud.Users.Exists(u => u.Id == user.Id))
                {
                    cloud.Users.Add(user);
                }
            }
            start();
            Assert.True(CloudFixture.Until(() => listening(DefaultValues.IppPrintPort) && synced()));
            loggedIn();

            using (HttpClient http = new HttpClient())
            {
                // The user signs in in the browser: the cloud's sign-in page sends it to the
                // service's OAuth callback, which trades the code for the user's tokens.
                string signIn = cloud.BaseUrl + "/oauth/authorize?redirect_uri=" + Uri.EscapeDataString(DefaultValues.BelneZaAuthCbURL) + "&user=" + ippUser + "&state=" + ippUser;
                HttpResponseMessage signedIn = http.Send(new HttpRequestMessage(HttpMethod.Get, signIn));
                Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
                Assert.EndsWith("/loginsuccess", signedIn.RequestMessage.RequestUri.AbsolutePath);
                // After sign-in, the service holds a user token for ippuser and user info whose
                // Uri is the cloud's URL for that user.
                Assert.False(string.IsNullOrEmpty(PixAuthHandler.GetRT(PixAuthHandler.Auth.USER_TOKEN, ippUser)));
                Assert.True(CloudFixture.Until(() => UserInfoUtil.getUserInfo(ippUser)?.Uri == cloud.UserUrl(user.Id)));

                // The job comes in over IPP and is held (print later).
                byte[] document = Encoding.ASCII.GetBytes("%!PS\n% service job " + Guid.NewGuid() + "\nshowpage\n");
                // The same URI is both the POST target and the printer-uri attribute. Its path is
                // /ipp/{SignId}/{queue id}.
                string uri = "http://127.0.0.1:" + DefaultValues.IppPrintPort + "/ipp/" + SignId + "/q-svc";
                ByteArrayContent body = new ByteArrayContent(printJob(uri, ippUser, document));
                body.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
                HttpResponseMessage answer = http.Send(new HttpRequestMessage(HttpMethod.Post, uri) { Content = body });
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal("application/ipp", answer.Content.Headers.ContentType.MediaType);
                MemoryStream ipp = new MemoryStream();
                answer.Content.ReadAsStream().CopyTo(ipp);
                // status-code successful-ok
                Assert.Equal(new byte[] { 0, 0 }, ipp.ToArray().Skip(2).Take(2).ToArray());

                PrintJob job = null;
                // The test waits for an undeleted cloud print job for this user, and the lambda
                // stores that job in job.
                Assert.True(CloudFixture.Until(() => { lock (cloud.Sync) { return (job = cloud.PrintJobs.Find(j => j.UserId == user.Id && !j.Deleted)) != null; } }));
                Thread.Sleep(1000);
                lock (printer.Jobs)
                {
                    Assert.DoesNotContain(printer.Jobs, j => j.Data.SequenceEqual(document));
                }

                // The cloud releases it at the queue.
                JObject release = task("PRINTJOB_RELEASE", cloud.ReleaseJobJson(job.Id, "q-svc"));
                Assert.Equal("OK", (string)release["errorCode"]);
                Assert.True(CloudFixture.Until(() => { lock (printer.Jobs) { return printer.Jobs.Exists(j => j.Data.SequenceEqual(document)); } }));
                Assert.True(CloudFixture.Until(() => { lock (cloud.Sync) { return job.Tracking.Exists(t => (string)t["printJobStatus"] == "PRINT_OK"); } }));
            }
        }

        [Fact]
        public void UnknownFrameIsNackedAndUnknownTaskAnsweredWithItsError()
        {
            start();
            loggedIn();
            string frameId = Guid.NewGuid().ToString();
            // The frame type X is not one the service knows. The NACK it gets back carries the
            // frame's id.
            cloud.SendProxyFrame("X|" + frameId + "|{}");
            Assert.Equal("NACK", cloud.WaitForProxyAnswer(frameId));

            // task() still requires an ACK here. The unknown task only fails in the result, with
            // INVALID_ARGUMENT.
            JObject unknown = task("NO_SUCH_TASK", new JObject());
            Assert.Equal("INVALID_ARGUMENT", (string)unknown["errorCode"]);
        }

        [Fact]
        public async Task UiGetsAskedForItsSharesAndItsDirectoryRecordIsKept()
        {
            start();
            // Ads.json is deleted first, so its existence later shows that this test's record was
            // written.
            File.Delete(Path.Combine(DefaultValues.ConfPath, "Ads.json"));
            // A UI as CompCommServer takes it in after its logon (the socket listens only on
            // Windows and macOS): a TLS connection in the server's list, then its callbacks.
            const int handle = 900;
            // Binding to port 0 lets the OS choose a free port. The listener only provides one TLS
            // connection pair and is stopped once the handshake is done.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient ui = new TcpClient();
            ui.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            ui.ReceiveTimeout = 10000;
            SslStream serverSide = new SslStream(listener.AcceptTcpClient().GetStream(), false);
            // The server side authenticates asynchronously with a new 2048-bit RSA certificate
            // whose subject is CompCommHeader.subject. It is awaited only after the blocking
            // client handshake, because each side needs the other to finish.
            Task accepted = serverSide.AuthenticateAsServerAsync(CertManager.Create2048RsaCertificate(CompCommHeader.subject), false, false);
            SslStream uiSide = new SslStream(ui.GetStream(), false, (sender, certificate, chain, errors) => true);
            uiSide.AuthenticateAsClient("localhost");
            await accepted;
            listener.Stop();
            // Reflection reaches the private compServer field and its clients list. The TLS server
            // stream is registered under handle 900 while holding the list's lock.
            CompCommServer compServer = (CompCommServer)typeof(CommProcess).GetField("compServer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            List<CompCommServer.Client> clients = (List<CompCommServer.Client>)typeof(CompCommServer).GetField("clients", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(compServer);
            lock (clients)
            {
                clients.Add(new CompCommServer.Client() { handle = handle, username = UserName, stream = serverSide });
            }
            // The private callbacks clientConnection and dataReceived are invoked on the service
            // just as the server would call them. The connection comes first, then
            // ClientConnected.
            Func<string, object[], object> callback = (name, args) => typeof(CommProcess).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
            callback("clientConnection", new object[] { handle, UserName, true });
            callback("dataReceived", new object[] { handle, (int)UItasks.ClientConnected, null });

            // The core's frames to the UI: size, UserData, the command, its data.
            List<UItasks> sent = new List<UItasks>();
            // Frames are read until a GetSharesReq appears. The loop takes the size field to count
            // UserData, command and data, so size−8 bytes follow the 12-byte header; for example,
            // a 10-byte payload has size 18 and leaves 10 bytes to read. ReceiveTimeout limits
            // each read to 10 seconds.
            while (!sent.Contains(UItasks.GetSharesReq))
            {
                byte[] header = new byte[12];
                uiSide.ReadExactly(header);
                uiSide.ReadExactly(new byte[BitConverter.ToInt32(header, 0) - 8]);
                sent.Add((UItasks)BitConverter.ToInt32(header, 8));
            }
            // The C# literal is the JSON ["\\\\srv\\Queue A"], which decodes to the single share
            // \\srv\Queue A. That decoded share is the text the log check expects.
            callback("dataReceived", new object[] { handle, (int)UItasks.GetSharesRsp, Encoding.UTF8.GetBytes("[\"\\\\\\\\srv\\\\Queue A\"]") });
            Assert.Contains("ConfigManager: user: " + UserName + ", share: \\\\srv\\Queue A", CloudFixture.ServiceLog());

            // The directory record as the Windows UI sends it is where AdsInfoUtils reads it.
            callback("dataReceived", new object[] { handle, (int)UItasks.SetAdsInformationInd, Encoding.UTF8.GetBytes("[{\"samAccountName\":\"" + UserName + "\",\"domain\":\"corp.example\"}]") });
            Assert.True(File.Exists(Path.Combine(DefaultValues.ConfPath, "Ads.json")));
            AdsInfo record = Assert.Single(AdsInfoUtils.getAds());
            Assert.Equal(UserName, (string)record.values["samAccountName"]);
            // Closing the client ends the UI side of the TLS connection.
            ui.Close();
        }
    }
}
