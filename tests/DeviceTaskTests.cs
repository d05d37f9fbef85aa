using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CloudStandIn;
using ConfigurationUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PixDefault;
using PrinterInformation;
using ServerCommunication;
using TorrarioService;
using UploadDrivers;
using WSConfigurationInfo;
using WSManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The device jobs as cloud tasks through the started service (CommProcess.Start against the
    /// cloud stand-in): printer status against snmpd, discovery, the device relay to an HTTP
    /// listener and driver upload (the queues and driver files of a host come from its driver
    /// store: here the test's).
    /// </summary>
    public class DeviceTaskTests : IClassFixture<CloudFixture>, IClassFixture<SnmpdFixture>, IDisposable
    {
        private const string UserName = "devuser";

        private readonly CloudFixture fixture;
        private readonly SnmpdFixture snmpd;
        private CloudStandIn.CloudStandIn cloud { get { return fixture.Cloud; } }
        private CommProcess service;

        /// <summary>
        /// The queues and the driver store of a host (WinPlatformSupport's PrinterInfoUtilsWin on Windows): one
        /// queue whose driver is a folder this test makes.
        /// </summary>
        private class TestDriverStore : IPrinterInfoUtilsImpl
        {
            public DriverInfo Driver;

            public List<QueueInfo> getInstalledQueuesImpl() { return new List<QueueInfo>(); }
            public List<QueueInfo> getAllQueuesImpl(bool includeShared = false) { return new List<QueueInfo> { new QueueInfo { name = "Driver queue", resId = "q-drv", driverInfo = Driver } }; }
            public void AddQueueToIgnoreListImpl(string printQueueName) { }
            public void RemoveQueueFromIgnoreListImpl(string printQueueName) { }
            public List<DriverInfo> getDriverInfoALLImpl(string driverName) { return driverName == Driver.name ? new List<DriverInfo> { Driver } : new List<DriverInfo>(); }
            public DriverInfo getDriverInfoOSImpl(string driverName) { return driverName == Driver.name ? Driver : null; }
            public void getPrintersCountImpl(out int conf, out int total, out int torrario) { conf = 0; total = 1; torrario = 0; }
            public List<string> getSharesImpl() { return new List<string>(); }
        }

        public DeviceTaskTests(CloudFixture fixture, SnmpdFixture snmpd)
        {
            this.fixture = fixture;
            this.snmpd = snmpd;
            fixture.PrepareService();
            lock (cloud.Sync)
            {
                if (!cloud.Workstations.Exists(w => w.Id == "ws-dev"))
                {
                    fixture.AddOfficeWorkstation("ws-dev", "nw-dev");
                    // The snmpd printer, in the workstation's network
                    cloud.Printers.Add(new Printer() { Id = "p-snmp", Name = "p-snmp", SignId = "SNMP1", IpAddress = "127.0.0.1", NetworkId = "nw-dev", Type = "PORT" });
                }
            }
            fixture.SignIn(new User() { Id = "u-" + UserName, Name = UserName, Email = UserName + "@example.com" });
            fixture.SignInWorkstation("ws-dev");
            PrinterInfoUtils.setCurrentPrinterEtag(string.Empty);

            service = new CommProcess();
            Assert.True(service.Start(new string[0]));
            Assert.NotNull(cloud.WaitForProxyLogin(TimeSpan.FromSeconds(60)));
        }

        public void Dispose()
        {
            service?.Stop(StopAction.StopNormal);
            WSManager.PlatformSpecificImplementation = null;
            PrinterInfoUtils.Implementation = null;
        }

        #region Helpers
        /// <summary>The results the service sent for a payload id, in order (progress and final).</summary>
        private List<JObject> results(string payloadId)
        {
            lock (cloud.Sync)
            {
                return cloud.ProxySessions.SelectMany(s => s.Results).Where(r => r.PayloadId == payloadId).Select(r => JObject.Parse(r.Json)).ToList();
            }
        }

        /// <summary>A task frame answered with ACK; its result of the task's own type.</summary>
        private JObject task(string payloadType, JToken payload)
        {
            string id = cloud.SendProxyTask(payloadType, payload);
            Assert.Equal("ACK", cloud.WaitForProxyAnswer(id));
            JObject result = null;
            Assert.True(CloudFixture.Until(() => (result = results(id).FirstOrDefault(r => (string)r["payloadType"] == payloadType)) != null, 60000), payloadType + ": no result");
            return result;
        }

        private static JObject printer(printerType type)
        {
            return JObject.FromObject(new PrinterInfo() { name = "p-snmp", signId = "SNMP1", ipAddress = "127.0.0.1", type = type });
        }
        #endregion

        [Fact]
        public void DeviceStatusTaskReadsAnIPv6PrinterOverSnmp()
        {
            // A PORT printer's IPv4 address is pinged first, which this host cannot (the Pinger
            // has ICMP sockets on Windows and macOS only); an IPv6 one is asked at once
            JObject status = task("DEVICE_STATUS", new JObject
            {
                ["printer"] = printer(printerType.PORT),
                ["method"] = "USAGE",
                ["ipAddress"] = "::1",
                ["snmpPort"] = snmpd.Port,
                ["timeout"] = 2000,
                ["retry"] = 2
            });

            Assert.Equal("OK", (string)status["errorCode"]);
            JObject data = (JObject)status["result"];
            Assert.Equal("3", (string)data["PRINTER_STATUS"]);
            Assert.Equal("80", (string)data["MARKER_BLACK"]);
            Assert.Equal("12345", (string)data["TOTAL_SHEETS"]);
        }

        [Fact]
        public void ProbeTaskPingsTheRangesButFindsNoDeviceHere()
        {
            int logStart = CloudFixture.ServiceLog().Length;
            string id = cloud.SendProxyTask("PROBE", new JObject());
            Assert.Equal("ACK", cloud.WaitForProxyAnswer(id));
            JObject done = null;
            Assert.True(CloudFixture.Until(() => (done = results(id).FirstOrDefault(r => (string)r["payloadType"] == "PROBE")) != null, 60000));

            // Progress per range to ping (the adapters' and the printers' of the workstation's
            // networks, here the snmpd printer's 127.0.0.0/24), then the result
            JObject last = results(id).Last(r => (string)r["payloadType"] == "PROBE_PROGRESS");
            Assert.Equal("DISCOVERY_NETWORK", (string)last["result"]["text"]);
            Assert.Equal((int)last["result"]["total"], (int)last["result"]["done"]);
            string log = CloudFixture.ServiceLog().Substring(logStart);
            Assert.Contains("Probe: Pinging IpAddresses: 127.0.0.0 - 255", log);
            // No ICMP socket here: no address answers, so no device is asked over SNMP, nothing
            // is found and nothing goes to the cloud's printer list
            Assert.Contains("Probe: TestingDevices for SNMP: 0", log);
            Assert.Equal("OK", (string)done["errorCode"]);
            Assert.Empty(JObject.Parse((string)done["result"])["prts"]);
            Assert.Empty(cloud.RequestsTo("/printers?list", "POST"));
        }

        [Fact]
        public void DeviceRelayRequestsGoToTheDeviceAndItsAnswerBackOverTheWebSocket()
        {
            int port = SlapdFixture.FreePort();
            List<string> seen = new List<string>();
            using (HttpListener device = new HttpListener())
            {
                device.Prefixes.Add("http://127.0.0.1:" + port + "/dev/");
                device.Start();
                Task serve = Task.Run(() =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        HttpListenerContext ctx = device.GetContext();
                        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        lock (seen)
                        {
                            seen.Add(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " " + ctx.Request.Headers["X-Dev"] + " " + ctx.Request.ContentType + " " + body);
                        }
                        byte[] answer = Encoding.UTF8.GetBytes("<status>ready " + i + "</status>");
                        ctx.Response.StatusCode = 200;
                        ctx.Response.ContentType = "text/xml";
                        ctx.Response.Headers["X-Answer"] = "42";
                        ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                        ctx.Response.Close();
                    }
                });
                JObject args = new JObject
                {
                    ["url"] = "http://127.0.0.1:" + port + "/dev/status",
                    ["method"] = "POST",
                    ["headers"] = new JObject { ["X-Dev"] = "1" },
                    ["contentType"] = "text/plain",
                    ["body"] = "hello device"
                };

                // The cloud's control frame C|id|{server context}|[{cmd, args}] (Proxy cmdDevCommand)
                string frameId = Guid.NewGuid().ToString();
                string context = "{\"txId\":\"tx-" + frameId + "\"}";
                JObject cmd = new JObject { ["cmd"] = "DEVCOMM", ["args"] = args.ToString(Formatting.None) };
                cloud.SendProxyFrame("C|" + frameId + "|" + context + "|[" + cmd.ToString(Formatting.None) + "]");
                Assert.Equal("ACK", cloud.WaitForProxyAnswer(frameId));
                // The answer comes back as C|guid|{server context}|{answer}
                JObject relayed = cloud.WaitForProxyResult(context, TimeSpan.FromSeconds(30));
                Assert.NotNull(relayed);
                Assert.Equal("tx-" + frameId, (string)relayed["txId"]);
                Assert.Equal(200, (int)relayed["status"]);
                Assert.Equal("<status>ready 0</status>", (string)relayed["data"]);
                Assert.Equal("42", (string)relayed["headers"]["X-Answer"][0]);

                // The same request as a DEVCOMM task: the answer is the task's result
                JObject result = task("DEVCOMM", args);
                Assert.Equal("OK", (string)result["errorCode"]);
                JObject answered = JObject.Parse((string)result["result"]);
                Assert.Equal(200, (int)answered["status"]);
                Assert.Equal("<status>ready 1</status>", (string)answered["data"]);

                // A DEVCOMM task whose answer is a file: the device's answer goes to the upload link
                args["isFileUploadResponse"] = true;
                args["uploadLink"] = "http://127.0.0.1:" + port + "/dev/upload";
                result = task("DEVCOMM", args);
                Assert.Equal("OK", (string)result["errorCode"]);
                Assert.Equal(200, (int)JObject.Parse((string)result["result"])["status"]);

                Assert.True(serve.Wait(TimeSpan.FromSeconds(10)));
                Assert.All(seen.Take(3), r => Assert.Equal("POST /dev/status 1 text/plain hello device", r));
                Assert.StartsWith("PUT /dev/upload", seen[3]);
                Assert.EndsWith("<status>ready 2</status>", seen[3]);
            }
        }

        [Fact]
        public void DriverUploadTaskNeedsTheHostsDriverStore()
        {
            // The driver folder of an installed queue, as the host's driver store gives it
            string folder = Directory.CreateTempSubdirectory("driver-").FullName;
            File.WriteAllText(Path.Combine(folder, "standin.inf"), "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\n");
            Directory.CreateDirectory(Path.Combine(folder, "x64"));
            File.WriteAllBytes(Path.Combine(folder, "x64", "standin.dll"), new byte[] { 0x4D, 0x5A, 1, 2, 3 });
            TestDriverStore store = new TestDriverStore { Driver = new DriverInfo("Stand-in Driver", "1.2.3.4", Path.Combine(folder, "standin.inf")) { operatingSystem = "Windows x64" } };
            JObject key = new JObject { ["os"] = "Windows x64", ["driverpath"] = "standin.inf", ["version"] = "1.2.3.4", ["sha256Hash"] = UploadDriverWinNew.getHash(store.Driver.driverpath) };

            // The cloud's upload slot for the key the client reported (config.driverUpload)
            ServerComm.srvResponse slot = ServerComm.srvComm(ConfigInfoUtils.getConfiguration().driverUpload, false, false, string.Empty, new JObject { ["driverkeys"] = new JArray(key) }.ToString(Formatting.None));
            Assert.Equal(HttpStatusCode.OK, slot.StatusCode);
            JObject wanted = (JObject)JObject.Parse(slot.JSON)["driverkeys"][0];
            JObject payload = new JObject
            {
                ["driverKey"] = key,
                ["uploadUrl"] = wanted["uploadUrl"],
                ["finishDriverUpload"] = wanted["finishDriverUpload"],
                ["uploadHeaders"] = wanted["uploadHeaders"]
            };

            // This host has no driver store (WinPlatformSupport's PrinterInfoUtilsWin is the Windows one): the
            // queue list throws and the frame is refused
            Assert.Equal("NACK", cloud.WaitForProxyAnswer(cloud.SendProxyTask("DRIVER_UPLOAD", payload)));
            Assert.Empty(cloud.RequestsTo("/storage/drivers/", "PUT"));

            // With the host's part standing in: the folder is zipped, put to the upload slot and
            // finished. The driver description comes from DISM (Windows), so here it has only
            // the key's os.
            PrinterInfoUtils.Implementation = store;
            JObject uploaded = task("DRIVER_UPLOAD", payload);
            Assert.Equal("OK", (string)uploaded["errorCode"]);
            DriverPackage package;
            lock (cloud.Sync)
            {
                package = cloud.DriverPackages.Single(p => p.DriverPath == "standin.inf");
            }
            Assert.Equal("Windows x64", (string)package.Info["os"]);
            Assert.Equal(JTokenType.Null, package.Info["driverpath"].Type);
            using (ZipArchive zip = new ZipArchive(new MemoryStream(package.Data)))
            {
                Assert.Equal(new[] { "standin.inf", "x64/standin.dll" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                Assert.Equal(new byte[] { 0x4D, 0x5A, 1, 2, 3 }, new BinaryReader(zip.GetEntry("x64/standin.dll").Open()).ReadBytes(10));
            }
            Directory.Delete(folder, true);
        }
    }
}
