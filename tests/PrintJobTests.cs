using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CloudStandIn;
using CompCommunication;
using ConfigurationUtils;
using JobInformation;
using JobManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PixAuthenticationHandler;
using PixDefault;
using PixStreamCrypt;
using PrinterInformation;
using ServerCommunication;
using Spooler;
using SpoolerInformation;
using UserInformation;
using WSConfigurationInfo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Print jobs from WebSrv's job files to the printers: JobManager with the Spool, the cloud
    /// stand-in (registration, locks, release, tracking), the printer stand-in (RAW, LPR) and
    /// ippeveprinter (IPP).
    /// </summary>
    public class PrintJobTests : IClassFixture<CloudFixture>, IDisposable
    {
        /// <summary>
        /// The user's cloud id, its e-mail and the prefix of every job file name are all built from
        /// this value.
        /// </summary>
        private const string UserName = "pjuser";

        private readonly CloudFixture fixture;
        private CloudStandIn.CloudStandIn cloud { get { return fixture.Cloud; } }
        private readonly PrinterStandIn.PrinterStandIn printer = new PrinterStandIn.PrinterStandIn();
        /// <summary>
        /// Every event the Spool raises is stored here; they are added on Spool threads, so all
        /// reads and writes take a lock on the list.
        /// </summary>
        private readonly List<SpoolerEventArgs> events = new List<SpoolerEventArgs>();
        /// <summary>
        /// spool, jm and ipp stay null until a test creates them, which is why Dispose checks each
        /// one.
        /// </summary>
        private Spool spool;
        private JobManager jm;
        private IppEvePrinter ipp;

        public PrintJobTests(CloudFixture fixture)
        {
            this.fixture = fixture;
            // This must come before DefaultValues.JobPath and ConfPath are read below, because
            // both are derived from the root set here.
            CloudFixture.PointAt(cloud);
            DefaultValues.SetRootPath(fixture.RootPath);
            // Job files left over from an earlier test would otherwise be picked up by this test's
            // JobManager.
            foreach (string file in Directory.GetFiles(DefaultValues.JobPath))
            {
                File.Delete(file);
            }
            File.Delete(Path.Combine(DefaultValues.ConfPath, "Releases.json"));
            // This is set through the class, so it applies to every JobManager in the process;
            // 2000 ms keeps the retry in UnreachablePrinterIsRetried within its wait.
            JobManager.RetryIntervalMs = 2000;

            fixture.SignIn(new User() { Id = "u-" + UserName, Name = UserName, Email = UserName + "@example.com" });
            fixture.SignInWorkstation("ws-1");

            printer.Start();
            setPrinter("p-raw", "RAW1", "RAW", printer.RawPort, null);
            setPrinter("p-lpr", "LPR1", "LPR", printer.LprPort, "lpq1");
        }

        /// <summary>
        /// The JobManager stops before the Spool it feeds, and the cloud status provider, which is
        /// process-wide, is cleared so that the Offline provider set in one test cannot leak into
        /// the next.
        /// </summary>
        public void Dispose()
        {
            if (jm != null)
            {
                jm.Stop();
            }
            if (spool != null)
            {
                spool.Stop();
            }
            printer.Stop();
            if (ipp != null)
            {
                ipp.Dispose();
            }
            DefaultValues.CloudStatusProvider = null;
        }

        #region Helpers
        /// <summary>A printer with queue q-&lt;id without "p-"&gt; at the cloud, and the client's printer list from it.</summary>
        private void setPrinter(string id, string signId, string protocol, int port, string lprQueue, string type = "network")
        {
            lock (cloud.Sync)
            {
                Printer p = cloud.Printers.Find(x => x.Id == id);
                if (p == null)
                {
                    p = new Printer() { Id = id, Name = id, SignId = signId, IpAddress = "127.0.0.1" };
                    // The queue id swaps the "p-" prefix for "q-", for example "p-raw" becomes
                    // queue "q-raw", which is the resId the tests pass to addJob.
                    p.Queues.Add(new CloudStandIn.Queue() { Id = "q-" + id.Substring(2), Name = "Queue " + id });
                    cloud.Printers.Add(p);
                }
                p.Protocol = protocol;
                p.PrintPort = port;
                p.LPRqueueName = lprQueue;
                p.Type = type;
            }
            // Fetches the printer list back from the cloud and saves it as the client's own, so
            // that queue lookups see the new protocol and port.
            ServerComm.srvResponse rsp = ServerComm.srvComm(DefaultValues.PrinterURL, false, false, null, string.Empty, true, "GET");
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            PrinterInfoUtils.SavePrinters(rsp.JSON, false);
        }

        private void startJobs()
        {
            // The event handler is attached before Start so that no early event is missed, and the
            // Spool is started before the JobManager that is built on it.
            spool = new Spool();
            spool.SpoolerEvt += (s, e) => { lock (events) { events.Add(e); } };
            spool.Start();
            jm = new JobManager(spool, new CompCommServer());
            jm.Start();
        }

        /// <summary>An IPP print job as WebSrv stores it (encrypted ".ipps2jm" file), given to AddJob.</summary>
        private string addJob(string resId, byte[] document, ModeType mode)
        {
            // The base name is "pjuser-4711-<guid>" with no extension; the job's files show up as
            // .ipps2jm, .ipps and .json, which registered and jobFilesGone check for.
            string jobLocation = Path.Combine(DefaultValues.JobPath, string.Format("{0}-{1}-{2}", UserName, 4711, Guid.NewGuid()));
            using (FileStream fileStream = new FileStream(jobLocation + ".ipps2jm", FileMode.Create))
            {
                // The document is encrypted under the tenant id, which is how the JobManager
                // expects to find a stored job.
                using (PixEncryptorStream encryptor = new PixEncryptorStream(fileStream, DefaultValues.TenantID, PixEncryptionType.Stream))
                {
                    encryptor.EncryptStream(new MemoryStream(document));
                }
            }
            JobInfo jobinfo = new JobInfo() { tenantUserId = UserName, jobName = "job " + resId, documentName = "doc", mode = mode, queueId = resId };
            jobinfo.submitTime = jobinfo.restoreTime = DateTime.Now;
            jobinfo.printJobSize = document.Length;
            jm.AddJob(resId, jobLocation + ".ipps2jm", jobLocation + ".json", jobinfo, false, false);
            return jobLocation;
        }

        private static byte[] document(string text)
        {
            // The GUID makes each document unique, so received and ippReceived can match a job by
            // its exact bytes.
            return System.Text.Encoding.ASCII.GetBytes("%!PS\n% " + text + " " + Guid.NewGuid() + "\nshowpage\n");
        }

        private JobDataForUI registered(string jobLocation)
        {
            JobDataForUI job = null;
            // Waits until the job is listed with its .ipps location and server state CREATED; the
            // assignment inside the predicate keeps the job that matched.
            Assert.True(CloudFixture.Until(() => (job = jm.getJobsForUI(UserName).Find(j => j.jdJobLocation == jobLocation + ".ipps" && j.serverState == JobServerState.CREATED)) != null));
            return job;
        }

        private List<JObject> tracking(string jobUrl)
        {
            lock (cloud.Sync)
            {
                // Returns a copy of the tracking list taken under the lock, so the caller can
                // iterate it freely; it is empty while the job isn't known at the cloud.
                PrintJob job = cloud.PrintJobs.Find(j => cloud.PrintJobUrl(j.Id) == jobUrl);
                return job == null ? new List<JObject>() : new List<JObject>(job.Tracking);
            }
        }

        private bool trackedOk(string jobUrl)
        {
            return tracking(jobUrl).Exists(t => (string)t["printJobStatus"] == "PRINT_OK");
        }

        private bool received(byte[] doc)
        {
            lock (printer.Jobs)
            {
                // Jobs whose Data is still null are skipped, so the byte comparison never sees
                // null.
                return printer.Jobs.Exists(j => j.Data != null && j.Data.SequenceEqual(doc));
            }
        }

        private List<spoolInfo> currentJobs()
        {
            return JsonConvert.DeserializeObject<List<spoolInfo>>(spool.getCurrentJobs(null));
        }

        private bool jobFilesGone(string jobLocation)
        {
            return !File.Exists(jobLocation + ".ipps") && !File.Exists(jobLocation + ".json") && !File.Exists(jobLocation + ".ipps2jm");
        }

        private bool ippReceived(byte[] doc)
        {
            // Every file under the spool folder, at any depth, is compared byte for byte with the
            // document.
            return Directory.GetFiles(ipp.SpoolDir, "*", SearchOption.AllDirectories).Any(f => File.ReadAllBytes(f).SequenceEqual(doc));
        }

        /// <summary>
        /// Both methods return true, so getPrintMode sees the cloud as offline.
        /// </summary>
        private class Offline : ICloudStatusProvider
        {
            public bool GetForceOfflineNoWait() { return true; }
            public bool GetForceOfflineWaitWhileStale() { return true; }
        }
        #endregion

        [Fact]
        public void PrintNowJobsGoOverRawLprAndIppUnderThePrinterLock()
        {
            // The IPP printer must exist before setPrinter, because its port is chosen when it
            // starts.
            ipp = new IppEvePrinter();
            setPrinter("p-ipp", "IPP1", "IPP", ipp.Port, null);
            startJobs();
            byte[] rawDoc = document("raw"), lprDoc = document("lpr"), ippDoc = document("ipp");
            // The NOW and S modes are both printed straight away here; only the held modes in the
            // other tests wait for a release.
            string[] jobs = { addJob("q-raw", rawDoc, ModeType.NOW), addJob("q-lpr", lprDoc, ModeType.S), addJob("q-ipp", ippDoc, ModeType.NOW) };

            Assert.True(CloudFixture.Until(() => received(rawDoc) && received(lprDoc)));
            lock (printer.Jobs)
            {
                Assert.Equal("RAW", printer.Jobs.Find(j => j.Data.SequenceEqual(rawDoc)).Protocol);
                Assert.Equal("lpq1", printer.Jobs.Find(j => j.Data.SequenceEqual(lprDoc)).Queue);
            }
            Assert.True(CloudFixture.Until(() => ippReceived(ippDoc)));

            // Exactly three JobDone events are expected, one for each printer.
            Assert.True(CloudFixture.Until(() => { lock (events) { return events.Count(e => e.GetState == spoolJobState.JobDone) == 3; } }));
            foreach (string id in new[] { "p-raw", "p-lpr", "p-ipp" })
            {
                // For each printer: a lock POST answered 201, a later release request, and a lock
                // left with no owner.
                Assert.True(CloudFixture.Until(() => cloud.RequestsTo("/printers/" + id + "/lock/release", "POST").Count > 0));
                Assert.Contains(cloud.RequestsTo("/printers/" + id + "/lock", "POST"), r => r.PathAndQuery.EndsWith("/lock") && r.Status == 201);
                lock (cloud.Sync)
                {
                    Assert.Null(cloud.Locks[id].OwnerWorkstationId);
                }
            }

            // Registered, tracked as printed, and gone from JobPath.
            Assert.True(CloudFixture.Until(() => cloud.PrintJobs.Count(j => j.Tracking.Exists(t => (string)t["printJobStatus"] == "PRINT_OK")) >= 3));
            // At least three rather than exactly three, because the shared cloud may still hold
            // jobs printed by earlier tests.
            Assert.True(CloudFixture.Until(() => jobs.All(jobFilesGone)));
            Assert.Empty(jm.getJobsForUI(UserName));

            // A printer with no protocol the Spool sends over: the job fails and the printer's
            // queue ends, its lock released.
            setPrinter("p-wsd", "WSD1", "WSD", printer.RawPort, null);
            addJob("q-wsd", document("wsd"), ModeType.NOW);
            Assert.True(CloudFixture.Until(() => { lock (events) { return events.Exists(e => e.GetState == spoolJobState.PrinterError); } }));
            Assert.True(CloudFixture.Until(() => cloud.RequestsTo("/printers/p-wsd/lock/release", "POST").Count > 0));
        }

        [Fact]
        public void HeldJobsWaitForTheirReleaseAndAreDeleted()
        {
            startJobs();
            byte[] doc = document("held");
            // Mode H is registered at the cloud but not printed; after one second the printer must
            // still have received nothing.
            string held = addJob("q-raw", doc, ModeType.H);
            JobDataForUI job = registered(held);
            Assert.Equal("Queue p-raw", job.QueueName);
            Assert.Equal("RAW1", job.PrinterSignID);
            Assert.True(File.Exists(held + ".ipps"));
            Assert.True(File.Exists(held + ".json"));
            Thread.Sleep(1000);
            Assert.False(received(doc));

            // Kept over a restart
            DateTime restoreTime = job.jobinfo.restoreTime;
            // A new JobManager on the same Spool has to find the held job in the job folder again,
            // with a later restoreTime than before.
            jm.Stop();
            jm = new JobManager(spool, new CompCommServer());
            jm.Start();
            job = registered(held);
            Assert.True(job.jobinfo.restoreTime > restoreTime);

            // Released at the LPR printer
            Assert.True(jm.releasePrintJob(cloud.ReleaseJobJson(DefaultValues.getResourceID(job.JobID), "q-lpr").ToString()));
            Assert.True(CloudFixture.Until(() => received(doc)));
            Assert.True(CloudFixture.Until(() => trackedOk(job.JobID) && jobFilesGone(held)));
            Assert.Empty(jm.getJobsForUI(UserName));

            // Deleted by the user, and in the cloud
            string deleted = addJob("q-raw", document("deleted"), ModeType.H);
            string gone = addJob("q-raw", document("gone"), ModeType.O);
            string deletedUrl = registered(deleted).JobID;
            string goneId = DefaultValues.getResourceID(registered(gone).JobID);
            // deleteJob takes the job's URL, and the cloud's copy must then be marked Deleted too.
            Assert.True(jm.deleteJob(deletedUrl));
            Assert.True(CloudFixture.Until(() => jobFilesGone(deleted)));
            lock (cloud.Sync)
            {
                Assert.True(cloud.PrintJobs.Find(j => cloud.PrintJobUrl(j.Id) == deletedUrl).Deleted);
                // The deletion of the second job is made at the cloud side only: it is marked
                // deleted and dropped from the workstation's job ids.
                cloud.PrintJobs.Find(j => j.Id == goneId).Deleted = true;
                cloud.Workstations.Find(w => w.Id == "ws-1").PrintJobIds.Remove(goneId);
            }
            ServerComm.srvResponse ws = ServerComm.srvComm(WSConfigInfo.WSId + "?embed=workstationPrintjobs", false, false, null, string.Empty, true, "GET");
            // The workstation's current job id list is handed to the JobManager, which must then
            // remove the local files of the job that is no longer in it.
            jm.setLocalPrintJobs(WSData.getWSProperties(ws.JSON).printJobIds);
            Assert.True(CloudFixture.Until(() => jobFilesGone(gone)));
            Assert.Empty(jm.getJobsForUI(UserName));
        }

        [Fact]
        public void CloudJobIsDownloadedAndPrinted()
        {
            startJobs();
            byte[] doc = document("cloud");
            PrintJob cloudJob = new PrintJob() { Id = "cj-" + Guid.NewGuid().ToString("N"), UserId = "u-" + UserName, Data = doc, Sig = "sig1" };
            cloudJob.JobInfo["jobName"] = "from the cloud";
            cloudJob.JobInfo["tenantUserId"] = UserName;
            lock (cloud.Sync)
            {
                cloud.PrintJobs.Add(cloudJob);
            }

            Assert.True(jm.releasePrintJob(cloud.ReleaseJobJson(cloudJob.Id, "q-raw", "CLOUD_JOB").ToString()));
            Assert.True(CloudFixture.Until(() => received(doc)));
            Assert.True(CloudFixture.Until(() => trackedOk(cloud.PrintJobUrl(cloudJob.Id))));
            lock (cloud.Sync)
            {
                Assert.Null(cloudJob.Data);
            }
            // The job folder must end up empty, so no downloaded file is left behind.
            Assert.True(CloudFixture.Until(() => Directory.GetFiles(DefaultValues.JobPath).Length == 0));
        }

        [Fact]
        public void JobWaitsForALockHeldElsewhereAndIsListedWhilePrinting()
        {
            // A printer that takes the job but ends the connection only when told.
            TcpListener slow = new TcpListener(IPAddress.Loopback, 0);
            slow.Start();
            ManualResetEventSlim finish = new ManualResetEventSlim(false);
            MemoryStream got = new MemoryStream();
            // This printer reads until the client closes its side, then keeps the connection open
            // until finish is set or 30 s pass, so the job stays in the printing state.
            Thread slowThread = new Thread(() =>
            {
                using (TcpClient c = slow.AcceptTcpClient())
                {
                    c.GetStream().CopyTo(got);
                    finish.Wait(30000);
                }
            }) { IsBackground = true };
            slowThread.Start();
            setPrinter("p-slow", "SLOW1", "RAW", ((IPEndPoint)slow.LocalEndpoint).Port, null);
            lock (cloud.Sync)
            {
                // Another workstation holds the lock for an hour, so this workstation's job can
                // only queue for it.
                cloud.Locks["p-slow"] = new PrinterLock() { PrinterId = "p-slow", OwnerWorkstationId = "ws-other", ExpiresUtc = DateTime.UtcNow.AddHours(1) };
            }

            startJobs();
            byte[] doc = document("slow");
            string job = addJob("q-slow", doc, ModeType.NOW);
            Assert.True(CloudFixture.Until(() => currentJobs().Exists(j => j.printerName == "p-slow" && j.state == spoolState.locking)));
            // Two seconds with no bytes received show that the job really waits for the lock and
            // is not sent without it.
            Thread.Sleep(2000);
            Assert.Equal(0, got.Length);
            lock (cloud.Sync)
            {
                Assert.Contains("ws-1", cloud.Locks["p-slow"].QueuedWorkstationIds);
                // Clearing the owner alone isn't enough; the test then calls testLocks so the
                // Spool asks for the lock again.
                cloud.Locks["p-slow"].OwnerWorkstationId = null;
            }

            // The other workstation is done: the lock passes to this one.
            spool.testLocks();
            Assert.True(CloudFixture.Until(() => currentJobs().Exists(j => j.printerName == "p-slow" && j.state == spoolState.printing)));
            Assert.True(CloudFixture.Until(() => got.Length == doc.Length));
            // The connection is only let go once every byte has arrived, and only then must the
            // job leave the current list and its files be removed.
            finish.Set();
            Assert.True(CloudFixture.Until(() => currentJobs().Count == 0 && jobFilesGone(job)));
            Assert.Equal(doc, got.ToArray());
            lock (events)
            {
                Assert.Contains(events, e => e.GetState == spoolJobState.JobDone);
            }
            slow.Stop();
        }

        [Fact]
        public void UnreachablePrinterIsRetried()
        {
            // The port is taken and then freed at once, so nothing listens on it and each
            // connection attempt is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            setPrinter("p-down", "DOWN1", "RAW", port, null);

            startJobs();
            byte[] doc = document("down");
            string job = addJob("q-down", doc, ModeType.NOW);
            Assert.True(CloudFixture.Until(() => currentJobs().Exists(j => j.printerName == "p-down" && j.state == spoolState.connecting)));

            // The Spool gives up after its retries; the job is kept for the next try.
            Assert.True(CloudFixture.Until(() => { lock (events) { return events.Exists(e => e.GetState == spoolJobState.PrinterErrorRetry); } }, 90000));
            Assert.True(File.Exists(job + ".ipps"));

            setPrinter("p-down", "DOWN1", "RAW", printer.RawPort, null);
            Assert.True(CloudFixture.Until(() => received(doc)));
            Assert.True(CloudFixture.Until(() => jobFilesGone(job)));
        }

        [Fact]
        public void PrintModeFollowsTheSettingsAndTheCloudState()
        {
            // The type "Freedom" gives queue q-any, which in the print mode checks below behaves
            // differently from an ordinary network queue.
            setPrinter("p-any", "ANY1", "RAW", printer.RawPort, null, "Freedom");
            // The JobManager is never started; only getPrintMode is called, and jm is reset to
            // null at the end so Dispose does not stop it.
            jm = new JobManager(new Spool(), new CompCommServer());
            QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId("q-raw");
            QueueInfo anywhere = PrinterInfoUtils.GetQueueInfoByResId("q-any");
            UserInfo later = new UserInfo() { printLater = true };
            UserInfo now = new UserInfo() { printLater = false };
            bool asked = false, notified = false;
            Func<QueueInfo, UserInfo, ModeType> mode = (q, u) => jm.getPrintMode(new JobInfo() { jobName = "m" }, u, q, -1, q.printer.signId, false, ref asked, ref notified);

            // With print later disabled, a user who wants to print later still gets S; once it is
            // enabled, the user's preference chooses between H and S.
            ConfigInfoUtils.WriteConfigInfo("{\"enablePrintLater\": false}", false);
            Assert.Equal(ModeType.S, mode(queue, later));

            ConfigInfoUtils.WriteConfigInfo("{\"enablePrintLater\": true}", false);
            Assert.Equal(ModeType.H, mode(queue, later));
            Assert.Equal(ModeType.S, mode(queue, now));
            // Asking needs the user's UI; without one the setting decides.
            Assert.Equal(ModeType.H, mode(queue, new UserInfo() { printLater = true, askEveryPrint = true }));
            // The Freedom queue gives O when the cloud is online and H when it is offline.
            Assert.Equal(ModeType.O, mode(anywhere, now));

            // With the cloud offline, the ordinary queue gives S even for a print later user.
            DefaultValues.CloudStatusProvider = new Offline();
            Assert.Equal(ModeType.S, mode(queue, later));
            Assert.Equal(ModeType.H, mode(anywhere, now));
            // No path here asks or notifies the user, so both ref flags must still be false.
            Assert.False(asked);
            Assert.False(notified);
            DefaultValues.CloudStatusProvider = null;
            jm = null;
        }
    }
}
