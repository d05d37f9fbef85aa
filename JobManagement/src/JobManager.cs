/*
 * Keeps this workstation's print jobs in a list guarded by jobsLock and carries out their cloud
 * work on a single manager thread. Public methods check little themselves: they queue a JobEvent
 * on EvtQ, and JobManagerRun takes events one at a time, so handlers and retryAt are only ever
 * touched by that thread. A timer queues a Timeout every RetryIntervalMs, and retryPending then
 * retries registrations, tracking and printer errors that failed earlier. Spool results come in
 * through SpoolerEvt and are matched to release items kept by releaseItemManager. Start has to
 * come before any event is handled, and restoreJobs fills the list before the thread starts.
 * Questions to a UI block the thread that asks, one question per UI, for at most AskTimeoutMs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Timers;
using CompCommunication;
using ConfigInformation;
using ConfigurationUtils;
using ExternalJobMonitorManagement;
using HalClient.Net.Parser;
using InstallerUtils;
using JobInformation;
using LookupUser;
using Newtonsoft.Json;
using NotifyPrinting;
using PixDefault;
using PixHttpClientLib;
using PixStreamCrypt;
using PrinterInformation;
using ServerCommunication;
using SimpleLog;
using Spooler;
using StateController;
using UICommunication;
using UserInformation;
using WindowsPrintersUtils;
using WSConfigurationInfo;

namespace JobManagement
{
    /// <summary>
    /// The print jobs of this workstation. A job is an encrypted document (.ipps) in
    /// DefaultValues.JobPath with its JobData JSON beside it. Every job is registered at the cloud
    /// (CREATE_JOB: POST &lt;tenant&gt;/printjobs). A print-now job goes to the Spool at once; a held
    /// job (print later, or to be released) waits for the cloud's releaseJob. The Spool's results
    /// are tracked (TrackingInfo to the tracking URL) and a finished job's files are deleted.
    /// Cloud calls run on the manager thread.
    /// </summary>
    public class JobManager
    {
        /// <summary>
        /// One unit of work for the manager thread. Which fields are set depends on ID: CreateJob
        /// sets jd, DeleteJob sets jd and maybe deletedInCloud, SpoolerState sets spoolerArgs,
        /// ReleaseJob sets release, and Timeout sets nothing.
        /// </summary>
        public class JobEvent
        {
            /// <summary>
            /// CreateJob starts at 1, so the later IDs are numbered 2 to 5. EventComparer compares
            /// only these values.
            /// </summary>
            public enum JobEventID { CreateJob = 1, SpoolerState, ReleaseJob, DeleteJob, Timeout };
            public JobEventID ID;
            public JobData jd;
            public SpoolerEventArgs spoolerArgs;
            public releaseJob release;
            /// <summary>
            /// Set to true only by setLocalPrintJobs. deleteLocalJob then sends no DELETE to the
            /// cloud, because the cloud no longer has the job.
            /// </summary>
            public bool deletedInCloud;

            /// <summary>
            /// Only ID is set here. The fields the handler needs are set by whoever queues the
            /// event.
            /// </summary>
            public JobEvent(JobEventID _ID)
            {
                ID = _ID;
            }
        }

        /// <summary>
        /// A question to a UI (AskforPrintMethodReq, AskForDirectPrintAtOfflinePrintAnywhereReq)
        /// waiting for its answer.
        /// </summary>
        private class UIAnswer
        {
            /// <summary>
            /// setUIResponse accepts an answer only when its task equals this one, so a reply of
            /// another kind from the same UI is logged and not taken.
            /// </summary>
            public UIComm.UItasks rspTask;
            /// <summary>
            /// Set before answered is signalled, so the waiting askUI sees it as soon as Wait
            /// returns true.
            /// </summary>
            public byte[] data;
            public ManualResetEventSlim answered = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// What a reprint needs to carry on when the Windows rendering comes back: the item and
        /// queue to hand to the Spool, and the decrypted temporary copy to delete.
        /// </summary>
        private class ReprintJob
        {
            public releaseItem item;
            public QueueInfo queue;
            public string fileName;
        }

        /// <summary>
        /// Name of a stored job document. restoreJobs deletes any file with this extension that no
        /// restored job points to.
        /// </summary>
        private const string extIPPS = ".ipps";
        /// <summary>
        /// The name WebSrv gives a document it writes. AddJob renames such a file to extIPPS before
        /// the job is kept.
        /// </summary>
        private const string extIPPS2JM = ".ipps2jm";
        /// <summary>
        /// Marks ids made here rather than by the cloud: job ids in AddJob, and release ids in
        /// newLocalItem and in releaseToPrinter when the cloud sends none.
        /// </summary>
        private const string localPrefix = "local-";

        /// <summary>
        /// How often registrations and tracking that failed are retried, and how long a job waits
        /// after a printer error before it goes to the Spool again.
        /// </summary>
        public static int RetryIntervalMs = 60 * 1000;

        /// <summary>
        /// How long a print job waits for the user's answer to a question.
        /// </summary>
        public static int AskTimeoutMs = 60 * 1000;

        /// <summary>
        /// Prints release items and raises SpoolerEvt with their results, which OnSpoolerEvent
        /// turns into SpoolerState events.
        /// </summary>
        private Spool spool;
        /// <summary>
        /// Carries questions and notifications to a UI, addressed by its compId.
        /// </summary>
        private CompCommServer compServer;
        /// <summary>
        /// Holds the release items (a job on its way to a printer, with its tracking state and
        /// pending server actions). Jobs are matched to items by JSON file name or by release id.
        /// </summary>
        private ReleaseItemManager releaseItemManager = new ReleaseItemManager();

        /// <summary>
        /// Caller threads read jobs (findJob, getJobsForUI, setLocalPrintJobs) while AddJob and the
        /// manager thread change it, so every access takes this lock. Work that is slow or calls
        /// the cloud runs on a copy made under the lock.
        /// </summary>
        private object jobsLock = new object();
        private List<JobData> jobs = new List<JobData>();

        /// <summary>
        /// EventComparer decides what counts as a duplicate when an event is queued with
        /// dropDuplicates.
        /// </summary>
        private EventQueue<JobEvent> EvtQ = new EventQueue<JobEvent>(EventComparer);
        private Thread JobManagerThread = null;
        /// <summary>
        /// Cleared by Stop. The loop checks it after each event, so the thread ends after the event
        /// it is working on.
        /// </summary>
        private bool running = false;

        /// <summary>
        /// When a job the printer could not take goes to the Spool again, by release id; used on
        /// the manager thread only.
        /// </summary>
        private Dictionary<string, DateTime> retryAt = new Dictionary<string, DateTime>();

        /// <summary>
        /// The question each UI is waiting on, by compId. Because of askLocks there is never more
        /// than one per UI.
        /// </summary>
        private Dictionary<int, UIAnswer> answers = new Dictionary<int, UIAnswer>();
        /// <summary>
        /// One lock object per compId, created on first use. askUI takes it so that questions to
        /// one UI go out one after another.
        /// </summary>
        private Dictionary<int, object> askLocks = new Dictionary<int, object>();

        /// <summary>
        /// Released PDF/XPS jobs printed again through the Windows queue, by the name their
        /// reprint comes back with.
        /// </summary>
        private Dictionary<string, ReprintJob> reprints = new Dictionary<string, ReprintJob>();

        /// <summary>
        /// Only timeouts are queued with dropDuplicates, so one timeout waits at most.
        /// </summary>
        private static bool EventComparer(JobEvent newEvent, JobEvent oldEvent)
        {
            // Equality is by kind only: two events of the same ID count as equal even when they
            // carry different jobs.
            return newEvent.ID == oldEvent.ID;
        }

        /// <summary>
        /// Only stores the collaborators. No job is read and no thread runs until Start.
        /// </summary>
        public JobManager(Spool _spool, CompCommServer _compServer)
        {
            spool = _spool;
            compServer = _compServer;
        }

        #region Start and stop
        /// <summary>
        /// The order matters. restoreJobs runs first on the caller's thread, may already hand
        /// restored jobs to the Spool, and fills jobs before any event can look a job up.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting JobManager");
            restoreJobs();
            // Subscribed before the thread starts. Results that arrive in between wait in EvtQ.
            spool.SpoolerEvt += OnSpoolerEvent;
            // Set before the thread starts, because the do-while in JobManagerRun stops after its
            // first event when running is false.
            running = true;
            JobManagerThread = new Thread(JobManagerRun);
            JobManagerThread.Name = "JobManager Thread";
            JobManagerThread.Start();
        }

        /// <summary>
        /// Unsubscribes first so that no new Spool results are queued, then stops the loop. Events
        /// still queued are drained here on the caller's thread.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping JobManager");
            spool.SpoolerEvt -= OnSpoolerEvent;
            running = false;
            EvtQ.Dispose(false, JobManagerThread);
            // The Spool's results are kept, so a printed job is not printed again after a restart;
            // everything else is picked up again at the next start.
            while (EvtQ.EventCount() > 0)
            {
                // Only SpoolerState is handled. Queued CreateJob, ReleaseJob, DeleteJob and
                // Timeout events are dequeued and dropped.
                JobEvent evt = EvtQ.DeqEvent();
                if (evt != null && evt.ID == JobEvent.JobEventID.SpoolerState)
                {
                    spoolerState(evt.spoolerArgs);
                }
            }
            Log.Info("JobManager stopped");
        }

        /// <summary>
        /// Thread body. Every event is handled in its own try, so an exception from one handler is
        /// logged and the loop goes on with the next event.
        /// </summary>
        private void JobManagerRun()
        {
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(TimeEvent);
            // RetryIntervalMs is read once, when the thread starts. A later change takes effect
            // only at the next Start.
            timer.Interval = RetryIntervalMs;
            timer.Start();

            Log.Info("JobManager Started");
            // Registers and tracks what the restored jobs still owe the cloud.
            EvtQ.EnqEvent(new JobEvent(JobEvent.JobEventID.Timeout), true);

            do
            {
                try
                {
                    // A null event is skipped. continue in a do-while jumps to the running check,
                    // so a null after Stop ends the loop.
                    JobEvent evt = EvtQ.DeqEvent();
                    if (evt == null)
                        continue;

                    // Timeouts come every interval and are not logged, to keep the log readable.
                    if (evt.ID != JobEvent.JobEventID.Timeout)
                    {
                        // The number logged is how many events are still waiting behind this one.
                        Log.Info("JobManager[{0}]: Event {1}", EvtQ.EventCount(), evt.ID);
                    }

                    switch (evt.ID)
                    {
                        case JobEvent.JobEventID.CreateJob:
                            createJob(evt.jd);
                            break;
                        case JobEvent.JobEventID.SpoolerState:
                            spoolerState(evt.spoolerArgs);
                            break;
                        case JobEvent.JobEventID.ReleaseJob:
                            releaseToPrinter(evt.release);
                            break;
                        case JobEvent.JobEventID.DeleteJob:
                            deleteLocalJob(evt.jd, evt.deletedInCloud);
                            break;
                        case JobEvent.JobEventID.Timeout:
                            retryPending();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("JobManager: Exception in Run: {0}", ex);
                }
            } while (running);

            // The timer is stopped only after the loop ends. A Timeout it queues in the meantime
            // is never handled.
            try
            {
                // A new delegate for the same target and method compares equal, so this removes
                // the handler added above.
                timer.Elapsed -= new ElapsedEventHandler(TimeEvent);
                timer.Stop();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs on a timer thread and only queues the work, so retries stay on the manager thread.
        /// With dropDuplicates, a slow manager gets at most one waiting Timeout rather than a
        /// backlog.
        /// </summary>
        private void TimeEvent(Object source, ElapsedEventArgs e)
        {
            EvtQ.EnqEvent(new JobEvent(JobEvent.JobEventID.Timeout), true);
        }

        /// <summary>
        /// Reads the jobs kept in JobPath (a JSON that fails its checksum is deleted by
        /// ReadJobData) and the release items, and sends the jobs that were to be printed to the
        /// Spool again.
        /// </summary>
        private void restoreJobs()
        {
            // Collected locally and swapped into jobs in one step under the lock.
            List<JobData> restored = new List<JobData>();
            foreach (string file in Directory.GetFiles(DefaultValues.JobPath, "*.json"))
            {
                string error;
                // A file that ReadJobData cannot turn into a job is skipped here and left to
                // ReadJobData.
                JobData jd = JobInfoUtils.ReadJobData(file, out error);
                if (jd == null)
                    continue;

                // A job already DONE or Deleted, or whose document is gone, is not restored. Both
                // its files are removed so it does not come back at the next start.
                if (jd.serverState == JobServerState.DONE || jd.serverState == JobServerState.Deleted || !File.Exists(jd.jdJobLocation))
                {
                    Log.Debug("JobManager: Restore, removing job {0} ({1})", file, jd.serverState);
                    deleteFile(jd.jdJobLocation);
                    deleteFile(file);
                    continue;
                }
                // Marks the time of the restore in memory; it is not written back here.
                jd.jobinfo.restoreTime = DateTime.Now;
                restored.Add(jd);
            }

            // A document whose JSON was never written belongs to no job.
            foreach (string file in Directory.GetFiles(DefaultValues.JobPath, "*" + extIPPS))
            {
                // Paths are compared ignoring case, so a document whose path differs from
                // jdJobLocation only in case is kept.
                if (!restored.Exists(j => String.Compare(j.jdJobLocation, file, true) == 0))
                {
                    Log.Debug("JobManager: Restore, removing orphan file {0}", file);
                    deleteFile(file);
                }
            }

            lock (jobsLock)
            {
                jobs = restored;
            }
            // Release items are loaded against the restored jobs before the lookups by JSON name
            // below.
            releaseItemManager.readStatusFromDisk(restored);

            foreach (JobData jd in restored)
            {
                releaseItem item = releaseItemManager.findReleaseByJobJSON(jd.jdJSONfilename);
                // A job in mode NOW that has no release item gets a new local one on its queue's
                // printer. A job whose queue no longer exists stays without an item and is not
                // printed.
                if (item == null && jd.jobinfo.mode == ModeType.NOW)
                {
                    QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(jd.QueueResID);
                    if (queue != null && queue.printer != null)
                    {
                        item = newLocalItem(jd, queue);
                        releaseItemManager.addNewReleaseItemToPrinter(item, queue.printer.signId);
                    }
                }
                // Only items still AWAIT_PRINT with no pending server action go back to the Spool.
                // An item with TRACK_JOB or DONE queued already has its result, and the first
                // Timeout's processActions finishes it instead.
                if (item != null && item.trackinfo.printJobStatus == PrintJobStatus.AWAIT_PRINT && item.GetFirstAction() == JobServerActions.EOF)
                {
                    toSpool(item);
                }
            }
            Log.Info("JobManager: Restored {0} jobs", restored.Count);
        }
        #endregion

        #region Callers: WebSrv, WSManager, the service core
        /// <summary>
        /// Takes a job WebSrv has written: jobLocation is the encrypted document (".ipps2jm",
        /// renamed here to ".ipps" so the Spool decrypts it), jsonFile the JobData to write. A job
        /// in mode NOW (S) prints at once, any other mode holds it until the cloud releases it.
        /// </summary>
        public void AddJob(string resId, string jobLocation, string jsonFile, JobInfo jobinfo, bool askedPrintMode, bool notifiedForOffline)
        {
            // location starts as the name WebSrv gave. The catch deletes both names, because a
            // failure can happen before or after the rename.
            string location = jobLocation;
            try
            {
                // A reprint rendering is not a new job: it replaces the document of the released
                // job it belongs to.
                if (isReprintJob(jobinfo.jobName))
                {
                    addReprintJob(jobLocation, jobinfo);
                    return;
                }

                QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(resId);
                // Without a queue the job cannot print. The JSON is not written yet, so the
                // document is the only file to remove.
                if (queue == null || queue.printer == null)
                {
                    Log.Error("JobManager: AddJob, queue {0} not found, deleting job {1}", resId, jobLocation);
                    deleteFile(jobLocation);
                    ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, "Queue not found");
                    return;
                }

                if (location.EndsWith(extIPPS2JM))
                {
                    location = Path.ChangeExtension(location, extIPPS);
                    // The rename overwrites any existing file of the new name.
                    File.Move(jobLocation, location, true);
                }

                // These fields are serialized into the CREATE_JOB body by createJob, so they must
                // be set before the event is queued.
                jobinfo.queueId = resId;
                jobinfo.printerId = DefaultValues.getResourceID(queue.printer.ID);
                jobinfo.workstationIds = new List<string>();
                // With no workstation id the job is sent with an empty list, not null.
                if (!String.IsNullOrEmpty(WSConfigInfo.WSId))
                {
                    jobinfo.workstationIds.Add(DefaultValues.getResourceID(WSConfigInfo.WSId));
                }

                JobData jd = new JobData();
                jd.jobinfo = jobinfo;
                jd.jdJobLocation = location;
                jd.jdJSONfilename = jsonFile;
                jd.QueueID = queue.ID;
                jd.QueueResID = resId;
                jd.InternalJobID = Guid.NewGuid().ToString();
                // Until the cloud has the job it goes by its local id.
                jd.JobID = localPrefix + jd.InternalJobID;
                // CREATE_PENDING is what createJob and retryPending look for to register the job.
                jd.serverState = JobServerState.CREATE_PENDING;
                jd.printJobStatus = PrintJobStatus.AWAIT_PRINT;
                jd.AskedUserForPrintMethod = askedPrintMode;
                jd.NotifiedUserAboutOfflineMode = notifiedForOffline;

                // Added before spooling, so findJob and spoolerState can already find the job when
                // the Spool answers quickly.
                lock (jobsLock)
                {
                    jobs.Add(jd);
                }

                // The item is written and added to releaseItemManager before the Spool gets it.
                // spoolerState finds results only through releaseItemManager, so an early result
                // would otherwise count as an unknown job.
                if (jobinfo.mode == ModeType.NOW)
                {
                    releaseItem item = newLocalItem(jd, queue);
                    writeJob(jd, item);
                    releaseItemManager.addNewReleaseItemToPrinter(item, queue.printer.signId);
                    spool.PrintJob(item, queue);
                }
                else
                {
                    // A held job is written without an item. writeJob then builds a temporary one
                    // from the job's own status.
                    writeJob(jd, null);
                }
                Log.Info("JobManager: Job added, mode: {0}, queue: {1}, job: {2}", jobinfo.mode, resId, location);

                // Registration is queued even when printing has already started. Until createJob
                // changes the ids, the Spool prints under the local id.
                JobEvent evt = new JobEvent(JobEvent.JobEventID.CreateJob);
                evt.jd = jd;
                EvtQ.EnqEvent(evt);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: AddJob, ex: {0}", ex.Message);
                // Undoes everything AddJob may have done: removes the list entry by JSON name and
                // deletes all three possible files. deleteFile ignores files that do not exist.
                lock (jobsLock)
                {
                    jobs.RemoveAll(j => j.jdJSONfilename == jsonFile);
                }
                deleteFile(jobLocation);
                deleteFile(location);
                deleteFile(jsonFile);
                ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, "Failed to add the job");
            }
        }

        /// <summary>
        /// Decides how a job is printed. Offline (forced offline or the cloud not reachable) it
        /// prints directly and the user is notified; a job for a print-anywhere queue is then
        /// offered for a direct print at a compatible queue (the chosen queue's resId is put into
        /// jobinfo.queueId) or held. Online a print-anywhere job is to be released (O), and with
        /// print later enabled for the tenant the user's setting decides, asked at every print
        /// when the user wants that. silent: decide from the settings alone, without asking or
        /// notifying a UI.
        /// </summary>
        public ModeType getPrintMode(JobInfo jobinfo, UserInfo ui, QueueInfo queue, int compId, string signId, bool silent, ref bool asked, ref bool notifiedOffline)
        {
            // A null user becomes an empty UserInfo, so the user settings below come from its
            // defaults.
            if (ui == null)
            {
                ui = new UserInfo();
            }
            // compId -1 means no UI connection. Either that or silent turns off every question and
            // notification below, so the result comes from the settings alone.
            bool withUI = (compId != -1) && !silent;
            // A local printer is notified with an empty name. Any other printer is named with the
            // signId passed in.
            string printerName = (queue.printer.type == printerType.Local) ? String.Empty : PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, signId);

            if (isOffline())
            {
                if (isPrintAnywhere(queue))
                {
                    // Offered only when a UI can be asked and at least one compatible queue
                    // exists. askDirectPrint blocks this thread for up to AskTimeoutMs.
                    List<QueueInfo> compatible = getCompatibleQueues(queue, ui);
                    QueueInfo direct = null;
                    if (withUI && compatible.Count > 0)
                    {
                        asked = true;
                        direct = askDirectPrint(compId, compatible);
                    }
                    if (direct != null)
                    {
                        Log.Info("JobManager: Offline, printing directly on {0} instead of {1}", direct.resId, queue.resId);
                        // The returned mode does not say which queue was chosen: the caller has to
                        // read it from jobinfo.queueId.
                        jobinfo.queueId = direct.resId;
                        if (withUI)
                        {
                            // The notification names the direct queue's printer with that
                            // printer's own signId, not the signId passed in.
                            notifyUI(compId, UIComm.UItasks.PrintNotifyOfflinePrintjob, new NotifyPrint { printer = PrinterInfoUtils.makeNameWithSignId(direct.printer.type, direct.name, direct.printer.signId), printLater = false, jobName = jobinfo.jobName });
                            notifiedOffline = true;
                        }
                        return ModeType.S;
                    }
                    // Released once the cloud is back.
                    if (withUI)
                    {
                        notifyUI(compId, UIComm.UItasks.PrintNotifyCancelPrint, new NotifyPrintCancelled { printLater = false, viaTheCloud = true, stateNoNetwork = true });
                        notifiedOffline = true;
                    }
                    return ModeType.H;
                }

                // Offline, an ordinary queue prints directly without a question, and only a
                // notification goes to the UI.
                if (withUI)
                {
                    notifyUI(compId, UIComm.UItasks.PrintNotifyOfflinePrintjob, new NotifyPrint { printer = printerName, printLater = false, jobName = jobinfo.jobName });
                    notifiedOffline = true;
                }
                return ModeType.S;
            }

            // Online, a print-anywhere queue is answered with O at once, without asking and
            // without reading the configuration.
            if (isPrintAnywhere(queue))
            {
                return ModeType.O;
            }

            // Without configuration, or with print later disabled for the tenant, the user's
            // settings are not consulted.
            ConfigInfo config = ConfigInfoUtils.getConfiguration();
            if (config == null || !config.enablePrintLater)
            {
                return ModeType.S;
            }

            // Example: printLater true and askEveryPrint true, but the UI does not answer within
            // AskTimeoutMs. askPrintMethod falls back to true and the job is held (H).
            bool printLater = ui.printLater;
            if (ui.askEveryPrint && withUI)
            {
                asked = true;
                printLater = askPrintMethod(compId, ui.printLater);
            }
            return printLater ? ModeType.H : ModeType.S;
        }

        /// <summary>
        /// The user of a job by its local user name; with the user's UI connected (and the cloud
        /// reachable) it is looked up in the cloud, else the stored user is taken. Never null.
        /// </summary>
        public UserInfo getUserInfoFromJobInfo(JobInfo jobinfo, bool userConnected)
        {
            UserInfo ui = null;
            // With no tenantUserId there is nothing to look up, and the caller gets an empty
            // UserInfo.
            if (!String.IsNullOrEmpty(jobinfo.tenantUserId))
            {
                if (userConnected && !isOffline())
                {
                    // The cloud is asked only when the user's UI is connected and the workstation
                    // is online. A null result falls back to the stored user.
                    ui = findUser.getUserInfo(jobinfo.tenantUserId);
                }
                if (ui == null)
                {
                    ui = UserInfoUtil.getUserInfo(jobinfo.tenantUserId);
                }
            }
            return ui ?? new UserInfo();
        }

        /// <summary>
        /// True for a job that is the Windows queue's rendering of a released job this manager
        /// printed again (reprintPDF/reprintXPS name it after the file they were given).
        /// </summary>
        public bool isReprintJob(string jobName)
        {
            if (String.IsNullOrEmpty(jobName))
                return false;
            // Locked because reprint and addReprintJob change reprints from other threads. The job
            // name only has to contain a key, not equal it.
            lock (reprints)
            {
                return reprints.Keys.Any(k => jobName.Contains(k));
            }
        }

        /// <summary>
        /// The cloud's list of this workstation's jobs (resource ids): a registered held job that
        /// is not in it was deleted in the cloud and is deleted here.
        /// </summary>
        public void setLocalPrintJobs(List<string> printJobIds)
        {
            // Null is ignored. An empty list, by contrast, marks every job that meets the
            // conditions below as deleted in the cloud.
            if (printJobIds == null)
                return;

            List<JobData> deleted;
            lock (jobsLock)
            {
                // Only registered held jobs with no release item qualify. The cloud's list holds
                // resource ids, so each JobID (the job URL) is reduced with getResourceID before
                // the compare.
                deleted = jobs.FindAll(j => j.serverState == JobServerState.CREATED && j.jobinfo.mode != ModeType.NOW
                    && !printJobIds.Contains(DefaultValues.getResourceID(j.JobID))
                    && releaseItemManager.findReleaseByJobJSON(j.jdJSONfilename) == null);
            }
            foreach (JobData jd in deleted)
            {
                Log.Info("JobManager: Job {0} is no longer in the cloud", DefaultValues.getResourceID(jd.JobID));
                JobEvent evt = new JobEvent(JobEvent.JobEventID.DeleteJob);
                evt.jd = jd;
                // deletedInCloud makes deleteLocalJob skip the DELETE request, since the cloud
                // already dropped the job.
                evt.deletedInCloud = true;
                EvtQ.EnqEvent(evt);
            }
        }

        /// <summary>
        /// Deletes a job (by its job URL, resource id or internal id) in the cloud and here. False
        /// when no such job is kept.
        /// </summary>
        public bool deleteJob(string jobId)
        {
            // findJob accepts the job URL, its resource id or the internal id.
            JobData jd = findJob(jobId);
            if (jd == null)
                return false;

            JobEvent evt = new JobEvent(JobEvent.JobEventID.DeleteJob);
            evt.jd = jd;
            // True only means the deletion is queued. deleteLocalJob still keeps a job that is
            // printing, or whose cloud DELETE fails.
            EvtQ.EnqEvent(evt);
            return true;
        }

        /// <summary>
        /// The cloud's release of a job at a printer (the releaseJob JSON of its release frame):
        /// a LOCAL_JOB prints the local copy, a CLOUD_JOB is downloaded from downloadUrl first.
        /// False when the JSON is no releaseJob.
        /// </summary>
        public bool releasePrintJob(string releaseJobJSON)
        {
            releaseJob releaseJobData = null;
            try
            {
                // Invalid JSON is logged and, like a JSON null, answered with false. A valid
                // release runs later on the manager thread.
                releaseJobData = JsonConvert.DeserializeObject<releaseJob>(releaseJobJSON);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: releaseJob, ex: {0}, JSON: {1}", ex.Message, releaseJobJSON);
            }
            if (releaseJobData == null)
                return false;

            JobEvent evt = new JobEvent(JobEvent.JobEventID.ReleaseJob);
            evt.release = releaseJobData;
            EvtQ.EnqEvent(evt);
            return true;
        }

        /// <summary>
        /// The jobs of a user (all users for null or empty) for the UI's job list
        /// (JobManagerJobListReq, the answer to GetJobServerState).
        /// </summary>
        public List<JobDataForUI> getJobsForUI(string userName)
        {
            List<JobData> list;
            lock (jobsLock)
            {
                // tenantUserId is compared without regard to case. The loop below works on this
                // copy, outside the lock.
                list = jobs.FindAll(j => String.IsNullOrEmpty(userName) || String.Compare(j.jobinfo.tenantUserId, userName, true) == 0);
            }

            List<JobDataForUI> result = new List<JobDataForUI>();
            foreach (JobData jd in list)
            {
                JobDataForUI ui = new JobDataForUI(jd);
                releaseItem item = releaseItemManager.findReleaseByJobJSON(jd.jdJSONfilename);
                if (item != null)
                {
                    // When the job has a release item, the item's tracking status replaces the
                    // job's own status.
                    ui.printJobStatus = item.trackinfo.printJobStatus;
                }
                QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(jd.QueueResID);
                if (queue != null)
                {
                    ui.QueueName = queue.name;
                    if (queue.printer != null)
                    {
                        ui.PrinterName = queue.printer.name;
                        ui.PrinterSignID = queue.printer.signId;
                    }
                }
                result.Add(ui);
            }
            return result;
        }

        /// <summary>
        /// A UI's answer (AskforPrintMethodRsp: printLaterReq with the chosen printLater;
        /// AskForDirectPrintAtOfflinePrintAnywhereRsp: directPrintAtOfflinePrintAnywhereReq with
        /// the chosen queue, none for no direct print), handed over by the core from handle's
        /// connection.
        /// </summary>
        public void setUIResponse(int handle, UIComm.UItasks task, byte[] data)
        {
            // The answer is taken only when this handle has a question waiting for exactly this
            // task. An answer that comes after askUI gave up finds no entry and is only logged.
            lock (answers)
            {
                UIAnswer answer;
                if (answers.TryGetValue(handle, out answer) && answer.rspTask == task)
                {
                    // The data is stored before the event is set, so the waiting thread reads it
                    // after Wait returns.
                    answer.data = data;
                    answer.answered.Set();
                    return;
                }
            }
            Log.Debug("JobManager: Unexpected answer {0} from {1}", task, handle);
        }
        #endregion

        #region Print mode
        private static bool isOffline()
        {
            // A forced offline setting, either global or for this workstation, wins over the
            // connection state.
            if (DefaultValues.GetForceOfflineNoWait() || DefaultValues.getForceOfflineConfiguredForWorkstation())
                return true;

            stateManager.stateValue state = stateManager.getState();
            // Any other state, including ones still connecting, counts as online.
            return state == stateManager.stateValue.failedToConnect || state == stateManager.stateValue.stateNoNetwork;
        }

        /// <summary>
        /// Queues of printers that exist only in the cloud: their jobs can only be released.
        /// </summary>
        private static bool isPrintAnywhere(QueueInfo queue)
        {
            // A queue without a printer is never print-anywhere.
            return queue.printer != null && (queue.printer.type == printerType.Freedom || queue.printer.type == printerType.cc || queue.printer.type == printerType.nref);
        }

        /// <summary>
        /// The user's queues in this network on printers that can be printed to directly, with the
        /// same driver as the print-anywhere queue.
        /// </summary>
        private static List<QueueInfo> getCompatibleQueues(QueueInfo queue, UserInfo ui)
        {
            // Kept are the other active queues with a direct printer that has an IP address, that
            // the user may use (no groups, or at least one group in common with the user), and
            // that have the same driver name or no known driver on either side. Example: a queue
            // limited to group A, with a user only in group B, is left out.
            return PrinterInfoUtils.getNWFilteredQueues().FindAll(q => q.printer != null && q.resId != queue.resId && q.active
                && !isPrintAnywhere(q) && !String.IsNullOrEmpty(q.printer.ipAddress)
                && (q.groups == null || q.groups.Count == 0 || q.groups.Any(g => ui.groups.Contains(g)))
                && (queue.driverInfo == null || q.driverInfo == null || q.driverInfo.name == queue.driverInfo.name));
        }

        private bool askPrintMethod(int compId, bool printLater)
        {
            // The user's stored choice is sent with the question. The answered printLater is
            // returned; no answer, a null answer or an unreadable one gives back the stored
            // choice.
            byte[] data = askUI(compId, UIComm.UItasks.AskforPrintMethodReq, UIComm.UItasks.AskforPrintMethodRsp, new printLaterReq { sess = compId, printLater = printLater });
            if (data != null)
            {
                try
                {
                    printLaterReq rsp = JsonConvert.DeserializeObject<printLaterReq>(Encoding.UTF8.GetString(data));
                    if (rsp != null)
                        return rsp.printLater;
                }
                catch (Exception ex)
                {
                    Log.Error("JobManager: AskforPrintMethodRsp, ex: {0}", ex.Message);
                }
            }
            return printLater;
        }

        private QueueInfo askDirectPrint(int compId, List<QueueInfo> compatible)
        {
            byte[] data = askUI(compId, UIComm.UItasks.AskForDirectPrintAtOfflinePrintAnywhereReq, UIComm.UItasks.AskForDirectPrintAtOfflinePrintAnywhereRsp, new directPrintAtOfflinePrintAnywhereReq { sess = compId, compatibleQueues = compatible });
            if (data != null)
            {
                try
                {
                    directPrintAtOfflinePrintAnywhereReq rsp = JsonConvert.DeserializeObject<directPrintAtOfflinePrintAnywhereReq>(Encoding.UTF8.GetString(data));
                    // The first queue in the answer is the choice. It is matched by resId against
                    // the queues offered, so a queue that was not offered, or an empty answer,
                    // means no direct print.
                    QueueInfo chosen = (rsp == null || rsp.compatibleQueues == null) ? null : rsp.compatibleQueues.FirstOrDefault();
                    if (chosen != null)
                        return compatible.Find(q => q.resId == chosen.resId);
                }
                catch (Exception ex)
                {
                    Log.Error("JobManager: AskForDirectPrintAtOfflinePrintAnywhereRsp, ex: {0}", ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the question and waits at most AskTimeoutMs for the answer; one question per UI
        /// at a time. Null without an answer.
        /// </summary>
        private byte[] askUI(int compId, UIComm.UItasks reqTask, UIComm.UItasks rspTask, object req)
        {
            object askLock;
            // The per-UI lock is fetched or created under askLocks. Questions to different UIs
            // then run at the same time, while a second question to the same UI waits until the
            // first one ends.
            lock (askLocks)
            {
                if (!askLocks.TryGetValue(compId, out askLock))
                {
                    askLock = new object();
                    askLocks[compId] = askLock;
                }
            }

            lock (askLock)
            {
                // Registered before the message is sent, so an answer that arrives at once is not
                // missed.
                UIAnswer answer = new UIAnswer { rspTask = rspTask };
                lock (answers)
                {
                    answers[compId] = answer;
                }
                try
                {
                    if (!compServer.SendMessage(compId, (int)reqTask, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req))))
                    {
                        Log.Error("JobManager: {0} not sent to {1}", reqTask, compId);
                        return null;
                    }
                    // Wait returns false when AskTimeoutMs passes without setUIResponse setting
                    // the event.
                    if (!answer.answered.Wait(AskTimeoutMs))
                    {
                        Log.Info("JobManager: No answer to {0} from {1}", reqTask, compId);
                        return null;
                    }
                    return answer.data;
                }
                finally
                {
                    // Runs on every return path. Once the entry is gone, a late answer is rejected
                    // by setUIResponse.
                    lock (answers)
                    {
                        answers.Remove(compId);
                    }
                }
            }
        }

        private void notifyUI(int compId, UIComm.UItasks task, object msg)
        {
            // Notifications are not answered. When sending fails it is only logged, and the caller
            // goes on.
            if (!compServer.SendMessage(compId, (int)task, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg))))
            {
                Log.Error("JobManager: {0} not sent to {1}", task, compId);
            }
        }
        #endregion

        #region Cloud: registration, release, tracking, deletion
        /// <summary>
        /// CREATE_JOB: POST &lt;tenant&gt;/printjobs with the JobInfo (user token), answered 201
        /// with links self (JobID) and px:tracking (JobTrkID). A job printing already under its
        /// local id gets the cloud ids in the Spool too.
        /// </summary>
        private void createJob(JobData jd)
        {
            // Skipped unless the job is still pending and the workstation is online. retryPending
            // calls this again at every Timeout.
            if (jd.serverState != JobServerState.CREATE_PENDING || isOffline())
                return;
            lock (jobsLock)
            {
                // A job deleted while its event waited has left the list and is not registered.
                if (!jobs.Contains(jd))
                    return;
            }

            ServerComm.srvResponse rsp = ServerComm.srvComm("printjobs", true, true, jd.jobinfo.tenantUserId, JsonConvert.SerializeObject(jd.jobinfo), true, "POST");
            // 201 or 200 count as success. Any other code leaves the job CREATE_PENDING for the
            // next Timeout.
            if (rsp.StatusCode != HttpStatusCode.Created && rsp.StatusCode != HttpStatusCode.OK)
            {
                Log.Error("JobManager: Job {0} not registered, cc: {1}", jd.InternalJobID, rsp.StatusCode);
                return;
            }

            string jobUrl = null;
            string trackingUrl = null;
            try
            {
                RootResourceObject res = new HalJsonParser().ParseResource(rsp.JSON);
                jobUrl = getLink(res, "self");
                trackingUrl = getLink(res, "px:tracking");
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Job registration, ex: {0}, JSON: {1}", ex.Message, rsp.JSON);
            }
            // Without a self link the job stays pending, so the next Timeout posts it again.
            if (String.IsNullOrEmpty(jobUrl))
                return;

            releaseItem item = releaseItemManager.findReleaseByJobJSON(jd.jdJSONfilename);
            string oldJobId = jd.JobID;
            // Checked before JobID changes, while the Spool still knows the job by its old id.
            bool inSpool = (item != null) && spool.IsItemQueuedForPrinting(item);

            jd.JobID = jobUrl;
            jd.JobTrkID = trackingUrl;
            jd.serverState = JobServerState.CREATED;
            if (item != null)
            {
                // A release item from the cloud already has its own tracking URL. Only an item
                // without one gets the job's.
                if (String.IsNullOrEmpty(item.trackId))
                {
                    item.trackId = trackingUrl;
                }
                if (inSpool)
                {
                    // The old local id lets the Spool find the job it is printing and move it to
                    // the cloud ids.
                    spool.ChangePrintJobIDs(item.releaseId, oldJobId, item);
                }
                releaseItemManager.onReleaseItemModified();
            }
            // Written with the cloud ids, so a restart does not register the job a second time.
            writeJob(jd, item);
            Log.Info("JobManager: Job {0} registered as {1}", jd.InternalJobID, DefaultValues.getResourceID(jobUrl));
            ExternalJobMonitorManager.OnPrintJobAcceptedByTorrario(jd.jobinfo.extJobIDs, jobUrl);

            if (item != null)
            {
                // An item whose Spool result came in while the job was pending has TRACK_JOB
                // waiting, and it can run now.
                processActions(item);
            }
        }

        private void releaseToPrinter(releaseJob releaseJobData)
        {
            // A release without an id gets a local one, so the item can still be stored and found.
            string releaseId = String.IsNullOrEmpty(releaseJobData.releaseId) ? localPrefix + Guid.NewGuid().ToString() : releaseJobData.releaseId;
            // A second release of the same release and job is ignored while the first one is still
            // known.
            if (releaseItemManager.findReleaseById(DefaultValues.getResourceID(releaseId), DefaultValues.getResourceID(releaseJobData.jobUrl)) != null)
            {
                Log.Info("JobManager: Release {0} is already being printed", DefaultValues.getResourceID(releaseId));
                return;
            }

            QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(DefaultValues.getResourceID(releaseJobData.queue));
            if (queue == null || queue.printer == null)
            {
                Log.Error("JobManager: Release of {0}, queue {1} not found", DefaultValues.getResourceID(releaseJobData.jobUrl), releaseJobData.queue);
                // Reported as PRINT_FAILED once. The result of postTracking is not checked, and
                // nothing retries it.
                postTracking(releaseJobData.trackingUrl, new TrackingInfo { printJobStatus = PrintJobStatus.PRINT_FAILED, updateTime = DateTime.Now });
                return;
            }

            JobData jd = findJob(releaseJobData.jobUrl);
            // The cloud's copy is needed for a CLOUD_JOB, for a job not kept here, or when the
            // local document is gone.
            if (releaseJobData.jobType != jobReleaseType.LOCAL_JOB || jd == null || !File.Exists(jd.jdJobLocation))
            {
                jd = downloadJob(releaseJobData, jd, queue);
                if (jd == null)
                {
                    postTracking(releaseJobData.trackingUrl, new TrackingInfo { printerId = DefaultValues.getResourceID(queue.printer.ID), printJobStatus = PrintJobStatus.PRINT_FAILED, updateTime = DateTime.Now });
                    return;
                }
            }

            // The release's parameters are written into the job's JobInfo before the item is built
            // and the job is written.
            if (releaseJobData.printjobParameters != null)
                releaseItem.translatePrintParameters(jd.jobinfo, releaseJobData.printjobParameters);
            if (releaseJobData.upPrintjob != null)
                releaseItem.translateUPParameters(jd.jobinfo, releaseJobData.upPrintjob);

            releaseItem item = new releaseItem(releaseId, queue.resId, releaseJobData.trackingUrl, jd);
            item.releaseType = releaseJobData.jobType;
            item.printJobParms = releaseJobData.printjobParameters;
            item.upPrintjob = releaseJobData.upPrintjob;
            item.downloadParms = new jobDownloadParameters(releaseJobData.downloadUrl, releaseJobData.deleteUrl, releaseJobData.pdl, releaseJobData.enumPdl);
            // Written and added before printing, so a restart or an early Spool result finds the
            // item.
            writeJob(jd, item);
            releaseItemManager.addNewReleaseItemToPrinter(item, queue.printer.signId);
            Log.Info("JobManager: Job {0} released on {1}", DefaultValues.getResourceID(jd.JobID), queue.printer.signId);

            // On Windows, a PDF or XPS release with print parameters goes through reprint. When
            // reprint returns false, the original document is spooled instead.
            if (OperatingSystem.IsWindows() && releaseJobData.printjobParameters != null && (jd.jobinfo.pdl == JobPDL.PDF || jd.jobinfo.pdl == JobPDL.XPS))
            {
                if (reprint(item, queue))
                    return;
            }
            spool.PrintJob(item, queue);
        }

        /// <summary>
        /// Stores the cloud's copy of a job (encrypted, as WebSrv stores a job) and tells the cloud
        /// through deleteUrl that its copy is no longer needed.
        /// </summary>
        private JobData downloadJob(releaseJob releaseJobData, JobData jd, QueueInfo queue)
        {
            if (String.IsNullOrEmpty(releaseJobData.downloadUrl))
            {
                Log.Error("JobManager: Release of {0}, no local copy and no downloadUrl", DefaultValues.getResourceID(releaseJobData.jobUrl));
                return null;
            }

            // A job not kept here gets new files in JobPath, named from the tenant user and a
            // GUID; the document and the JSON share that base name. It counts as CREATED because
            // the cloud already has it.
            bool newJob = (jd == null);
            if (newJob)
            {
                jd = new JobData();
                jd.jobinfo = releaseJobData.jobInfo ?? new JobInfo();
                string jobLocation = Path.Combine(DefaultValues.JobPath, String.Format("{0}-{1}", jd.jobinfo.tenantUserId, Guid.NewGuid().ToString()));
                jd.jdJobLocation = jobLocation + extIPPS;
                jd.jdJSONfilename = jobLocation + ".json";
                jd.JobID = releaseJobData.jobUrl;
                jd.InternalJobID = Guid.NewGuid().ToString();
                jd.QueueID = queue.ID;
                jd.QueueResID = queue.resId;
                jd.serverState = JobServerState.CREATED;
            }

            try
            {
                byte[] data;
                using (PixHttpClient client = PixHttpClient.Create("Default"))
                {
                    // The whole document is held in memory before it is encrypted.
                    data = client.DownloadData(releaseJobData.downloadUrl);
                }
                using (FileStream fileStream = new FileStream(jd.jdJobLocation, FileMode.Create))
                {
                    using (PixEncryptorStream encryptor = new PixEncryptorStream(fileStream, DefaultValues.TenantID, PixEncryptionType.Stream))
                    {
                        // Stored encrypted with the tenant key, like a job WebSrv writes.
                        // printJobSize is the value EncryptStream returns.
                        jd.jobinfo.printJobSize = encryptor.EncryptStream(new MemoryStream(data));
                    }
                }
                jd.jobinfo.encryption = encryptionType.AES;
                jd.downloadTime = DateTime.Now;
                Log.Info("JobManager: Downloaded job {0}, {1} bytes", DefaultValues.getResourceID(releaseJobData.jobUrl), jd.jobinfo.printJobSize);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Download of {0} failed, ex: {1}", releaseJobData.downloadUrl, ex.Message);
                // A failed download removes the partial document. A new job is never added to the
                // list.
                deleteFile(jd.jdJobLocation);
                return null;
            }

            if (newJob)
            {
                lock (jobsLock)
                {
                    jobs.Add(jd);
                }
            }

            if (!String.IsNullOrEmpty(releaseJobData.deleteUrl))
            {
                // The result of the DELETE is only logged. The job prints either way.
                ServerComm.srvResponse rsp = ServerComm.srvComm(releaseJobData.deleteUrl, false, false, null, String.Empty, true, "DELETE");
                Log.Debug("JobManager: Delete of the cloud copy, cc: {0}", rsp.StatusCode);
            }
            return jd;
        }

        /// <summary>
        /// The results of the Spool: a printed job is released and a failed one ends; both are
        /// tracked and then deleted. A job the printer could not take goes to the Spool again after
        /// RetryIntervalMs.
        /// </summary>
        private void spoolerState(SpoolerEventArgs e)
        {
            // Results are matched by release id and job id, both reduced to resource ids. A result
            // for an item that no longer exists is ignored.
            releaseItem item = releaseItemManager.findReleaseById(DefaultValues.getResourceID(e.GetReleaseID), DefaultValues.getResourceID(e.GetJobID));
            if (item == null || item.jd == null)
            {
                Log.Debug("JobManager: Spooler state {0} for an unknown job {1}", e.GetState, DefaultValues.getResourceID(e.GetJobID));
                return;
            }
            Log.Info("JobManager: Spooler state {0}, job {1}", e.GetState, DefaultValues.getResourceID(item.jd.JobID));

            QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(item.queueId);
            switch (e.GetState)
            {
                case spoolJobState.JobDone:
                    setTracking(item, queue, PrintJobStatus.PRINT_OK, e);
                    releaseItemManager.setReleaseItemReleased(item);
                    // Reported as color only when the job is color and no black-and-white rule was
                    // applied. Example: color true with the BW rule applied is reported as not
                    // color. Duplex is reported when requested or forced by a rule.
                    ExternalJobMonitorManager.OnPrintJobReleased(item.jd.jobinfo.extJobIDs, (queue == null) ? String.Empty : queue.printer.ipAddress,
                        item.jd.jobinfo.color == true && !e.GetBWPrintRuleAppliedAtRelease, item.jd.jobinfo.duplex == true || e.GetDuplexPrintRuleAppliedAtRelease);
                    break;

                case spoolJobState.JobInError:
                    setTracking(item, queue, PrintJobStatus.PRINT_FAILED, e);
                    ExternalJobMonitorManager.OnPrintJobDeleted(item.jd.jobinfo.extJobIDs, "Print failed");
                    break;

                case spoolJobState.PrinterError:
                case spoolJobState.PrinterErrorRetry:
                    // A printer error keeps the item and only records when it may go to the Spool
                    // again. Nothing is written, and retryPending resends it once that time has
                    // passed.
                    retryAt[item.releaseId] = DateTime.Now.AddMilliseconds(RetryIntervalMs);
                    return;

                default:
                    // Other states are intermediate and change nothing here.
                    return;
            }

            retryAt.Remove(item.releaseId);
            // TRACK_JOB comes before DONE, so the result is reported before the job's files are
            // deleted. The actions are written to disk, so a restart keeps them and does not print
            // the job again.
            item.AddAction(JobServerActions.TRACK_JOB);
            item.AddAction(JobServerActions.DONE);
            releaseItemManager.onReleaseItemModified();
            writeJob(item.jd, item);
            processActions(item);
        }

        private void setTracking(releaseItem item, QueueInfo queue, PrintJobStatus status, SpoolerEventArgs e)
        {
            JobInfo ji = item.jd.jobinfo;
            TrackingInfo ti = item.trackinfo;
            // With the queue gone, the tracking carries no printer id.
            ti.printerId = (queue == null) ? null : DefaultValues.getResourceID(queue.printer.ID);
            ti.updateTime = DateTime.Now;
            ti.pageCount = ji.pageCount;
            // Copies are taken from requestedCopies of the JobInfo.
            ti.copies = ji.requestedCopies;
            ti.paperSize = ji.paperSize;
            ti.duplex = ji.duplex;
            ti.color = ji.color;
            ti.collate = ji.collate;
            ti.printJobStatus = status;
            ti.printRuleForcedBw = e.GetBWPrintRuleAppliedAtRelease;
            ti.printRuleForcedDuplex = e.GetDuplexPrintRuleAppliedAtRelease;
            // Kept on the item as well, and so written with it by writeJob.
            item.bwPrintRuleAppliedAtRelease = e.GetBWPrintRuleAppliedAtRelease;
            item.duplexPrintRuleAppliedAtRelease = e.GetDuplexPrintRuleAppliedAtRelease;
        }

        /// <summary>
        /// Runs the item's server actions in order (TRACK_JOB, then DONE); stops at one that
        /// cannot be done yet, the next timeout tries again.
        /// </summary>
        private void processActions(releaseItem item)
        {
            JobServerActions act;
            while ((act = item.GetFirstAction()) != JobServerActions.EOF)
            {
                switch (act)
                {
                    case JobServerActions.TRACK_JOB:
                        // A job is tracked once the cloud has it.
                        if (item.jd.serverState == JobServerState.CREATE_PENDING)
                            return;
                        // The item's own tracking URL wins over the job's. With no URL at all the
                        // step is dropped without posting.
                        string trackingUrl = String.IsNullOrEmpty(item.trackId) ? item.jd.JobTrkID : item.trackId;
                        if (!String.IsNullOrEmpty(trackingUrl) && !postTracking(trackingUrl, item.trackinfo))
                            return;
                        break;

                    case JobServerActions.DONE:
                        // Removed before finishJob, which removes the item, so this loop must not
                        // touch it again.
                        item.RemoveFirstAction();
                        finishJob(item);
                        return;

                    default:
                        break;
                }
                item.RemoveFirstAction();
                // Saved after each finished action, so a restart picks up from the first one still
                // pending.
                releaseItemManager.onReleaseItemModified();
            }
        }

        /// <summary>
        /// True when the cloud took the tracking, or no longer has the job (404/410).
        /// </summary>
        private bool postTracking(string trackingUrl, TrackingInfo ti)
        {
            // Offline or without a URL the tracking counts as not sent, and the caller keeps the
            // action.
            if (String.IsNullOrEmpty(trackingUrl) || isOffline())
                return false;

            ServerComm.srvResponse rsp = ServerComm.srvComm(trackingUrl, false, false, null, JsonConvert.SerializeObject(ti), true, "POST");
            switch (rsp.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.Accepted:
                case HttpStatusCode.NoContent:
                    Log.Debug("JobManager: Tracking {0} sent to {1}", ti.printJobStatus, trackingUrl);
                    return true;
                // A job the cloud no longer has cannot take tracking. Counting this as sent lets
                // the job finish rather than retry forever.
                case HttpStatusCode.NotFound:
                case HttpStatusCode.Gone:
                    Log.Info("JobManager: Tracking {0} deleted in the cloud, cc: {1}", trackingUrl, rsp.StatusCode);
                    return true;
                default:
                    Log.Error("JobManager: Tracking {0} not sent, cc: {1}", trackingUrl, rsp.StatusCode);
                    return false;
            }
        }

        /// <summary>
        /// Deletes a job here; one deleted by the user is deleted in the cloud first (kept when
        /// that fails). A job in the Spool is not deleted.
        /// </summary>
        private void deleteLocalJob(JobData jd, bool deletedInCloud)
        {
            releaseItem item = releaseItemManager.findReleaseByJobJSON(jd.jdJSONfilename);
            // A job in the Spool keeps all its files, and this deletion is dropped, not retried.
            if (item != null && spool.IsItemQueuedForPrinting(item))
            {
                Log.Info("JobManager: Job {0} is printing, not deleted", DefaultValues.getResourceID(jd.JobID));
                return;
            }

            // Only registered jobs have a cloud copy to delete. A pending job just leaves the
            // list, and createJob then skips it.
            if (!deletedInCloud && jd.serverState == JobServerState.CREATED)
            {
                ServerComm.srvResponse rsp = ServerComm.srvComm(jd.JobID, false, false, null, String.Empty, true, "DELETE");
                // Besides success, 404 and 410 are accepted because the job is already gone there.
                // Any other code keeps the job everywhere.
                if (rsp.StatusCode != HttpStatusCode.OK && rsp.StatusCode != HttpStatusCode.NoContent && rsp.StatusCode != HttpStatusCode.Accepted
                    && rsp.StatusCode != HttpStatusCode.NotFound && rsp.StatusCode != HttpStatusCode.Gone)
                {
                    Log.Error("JobManager: Job {0} not deleted in the cloud, cc: {1}", DefaultValues.getResourceID(jd.JobID), rsp.StatusCode);
                    return;
                }
            }

            if (item != null)
            {
                releaseItemManager.removeReleaseItem(item);
            }
            jd.serverState = JobServerState.Deleted;
            ExternalJobMonitorManager.OnPrintJobDeleted(jd.jobinfo.extJobIDs, deletedInCloud ? "Deleted in the cloud" : "Deleted");
            removeJob(jd);
            Log.Info("JobManager: Job {0} deleted", DefaultValues.getResourceID(jd.JobID));
        }

        private void retryPending()
        {
            List<JobData> pending;
            lock (jobsLock)
            {
                // Copied under the lock; createJob calls the cloud, so it runs outside the lock.
                pending = jobs.FindAll(j => j.serverState == JobServerState.CREATE_PENDING);
            }
            foreach (JobData jd in pending)
            {
                createJob(jd);
            }

            // Items with pending actions are processed. Items without any are sent to the Spool
            // again only when their retry time has passed and the Spool does not hold them.
            foreach (releaseItem item in releaseItemManager.getPendingReleaseItems())
            {
                if (item.GetFirstAction() != JobServerActions.EOF)
                {
                    processActions(item);
                }
                else if (retryAt.ContainsKey(item.releaseId) && retryAt[item.releaseId] <= DateTime.Now && !spool.IsItemQueuedForPrinting(item))
                {
                    Log.Info("JobManager: Printing job {0} again", DefaultValues.getResourceID(item.jd.JobID));
                    retryAt.Remove(item.releaseId);
                    toSpool(item);
                }
            }
        }
        #endregion

        #region Windows reprint
        /// <summary>
        /// A released PDF/XPS job with print parameters is printed again through the Windows
        /// queue, whose driver applies them; the rendering comes back to WebSrv and to AddJob,
        /// which sends it to the Spool in place of the document.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private bool reprint(releaseItem item, QueueInfo queue)
        {
            // The "reprint-" name with 32 hex digits is the key isReprintJob looks for in incoming
            // job names.
            string name = "reprint-" + Guid.NewGuid().ToString("N");
            // The decrypted document is written to TempPath with the extension that fits its
            // format.
            string fileName = Path.Combine(DefaultValues.TempPath, name + (item.jd.jobinfo.pdl == JobPDL.PDF ? ".pdf" : ".xps"));
            try
            {
                using (FileStream input = File.OpenRead(item.jd.jdJobLocation))
                {
                    // A job marked simple is decrypted as Simple; any other job is opened with
                    // Unknown.
                    using (PixDecryptorStream decryptor = new PixDecryptorStream(input, DefaultValues.TenantID, (item.jd.jobinfo.encryption == encryptionType.simple) ? PixEncryptionType.Simple : PixEncryptionType.Unknown))
                    {
                        using (FileStream output = new FileStream(fileName, FileMode.Create))
                        {
                            decryptor.DecryptStream(output);
                        }
                    }
                }

                // Registered before the document goes to the Windows queue, so the rendering is
                // recognised however soon it comes back.
                lock (reprints)
                {
                    reprints[name] = new ReprintJob { item = item, queue = queue, fileName = fileName };
                }
                Log.Info("JobManager: Reprinting job {0} as {1}", DefaultValues.getResourceID(item.jd.JobID), name);
                if (item.jd.jobinfo.pdl == JobPDL.PDF)
                    WindowsPrinters.reprintPDF(queue, item.jd, fileName, item.printJobParms);
                else
                    WindowsPrinters.reprintXPS(queue, fileName, item.printJobParms, item.upPrintjob);
                // The Spool is not called here. addReprintJob hands the item over once the
                // rendering arrives.
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Reprint failed, ex: {0}", ex.Message);
                lock (reprints)
                {
                    // On failure the entry and the temporary file are removed, and false makes the
                    // caller spool the original document.
                    reprints.Remove(name);
                }
                deleteFile(fileName);
                return false;
            }
        }

        private void addReprintJob(string jobLocation, JobInfo jobinfo)
        {
            ReprintJob reprintJob;
            lock (reprints)
            {
                // Called only from AddJob after isReprintJob found a key, so First finds one. The
                // entry is removed so the same rendering is not taken twice.
                string name = reprints.Keys.First(k => jobinfo.jobName.Contains(k));
                reprintJob = reprints[name];
                reprints.Remove(name);
            }
            deleteFile(reprintJob.fileName);

            JobData jd = reprintJob.item.jd;
            // The rendering overwrites the released job's document under the same name, so the
            // job's paths stay valid.
            File.Move(jobLocation, jd.jdJobLocation, true);
            // Format, size and encryption now describe the rendering, so the Spool reads the new
            // document correctly.
            jd.jobinfo.pdl = jobinfo.pdl;
            jd.jobinfo.printJobSize = jobinfo.printJobSize;
            jd.jobinfo.encryption = jobinfo.encryption;
            writeJob(jd, reprintJob.item);
            Log.Info("JobManager: Reprint of job {0} received", DefaultValues.getResourceID(jd.JobID));
            // Runs on AddJob's caller thread, not on the manager thread.
            spool.PrintJob(reprintJob.item, reprintJob.queue);
        }
        #endregion

        #region Helpers
        private void OnSpoolerEvent(object sender, SpoolerEventArgs e)
        {
            // Raised on the Spool's side. Queuing keeps the handling on the manager thread, in
            // order with the other events.
            JobEvent evt = new JobEvent(JobEvent.JobEventID.SpoolerState);
            evt.spoolerArgs = e;
            EvtQ.EnqEvent(evt);
        }

        private static releaseItem newLocalItem(JobData jd, QueueInfo queue)
        {
            // For a job not yet registered, JobTrkID is still null. createJob then fills in
            // trackId.
            releaseItem item = new releaseItem(localPrefix + Guid.NewGuid().ToString(), queue.resId, jd.JobTrkID, jd);
            item.releaseType = jobReleaseType.LOCAL_JOB;
            return item;
        }

        private void toSpool(releaseItem item)
        {
            // With its queue gone the item is only logged and stays where it is; nothing tracks a
            // failure.
            QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(item.queueId);
            if (queue == null || queue.printer == null)
            {
                Log.Error("JobManager: Queue {0} of job {1} not found", item.queueId, DefaultValues.getResourceID(item.jd.JobID));
                return;
            }
            spool.PrintJob(item, queue);
        }

        private JobData findJob(string jobId)
        {
            if (String.IsNullOrEmpty(jobId))
                return null;
            lock (jobsLock)
            {
                // The id is compared with the full JobID, with its resource id and with the
                // internal GUID. The first job that matches any of them is returned.
                return jobs.Find(j => j.JobID == jobId || DefaultValues.getResourceID(j.JobID) == jobId || j.InternalJobID == jobId);
            }
        }

        /// <summary>
        /// A job is written with the tracking state of its release item (none for a held job).
        /// </summary>
        private void writeJob(JobData jd, releaseItem item)
        {
            try
            {
                // A failed write is only logged. The job in memory goes on, but a restart finds
                // the older JSON or none.
                releaseItem ri = item;
                if (ri == null)
                {
                    // A held job has no item, so a temporary one with an empty release id carries
                    // the job's own status into the JSON.
                    ri = new releaseItem(String.Empty, jd.QueueResID, jd.JobTrkID, jd);
                    ri.trackinfo.printJobStatus = jd.printJobStatus;
                }
                JobInfoUtils.WriteJobData(ri);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Writing job {0} failed, ex: {1}", jd.jdJSONfilename, ex.Message);
            }
        }

        private void finishJob(releaseItem item)
        {
            // The item is removed first and the job marked DONE, then the job leaves the list and
            // its files are deleted.
            releaseItemManager.removeReleaseItem(item);
            item.jd.serverState = JobServerState.DONE;
            removeJob(item.jd);
            Log.Info("JobManager: Job {0} done, {1}", DefaultValues.getResourceID(item.jd.JobID), item.trackinfo.printJobStatus);
        }

        private void removeJob(JobData jd)
        {
            lock (jobsLock)
            {
                // The list changes under the lock; the files are deleted outside it.
                jobs.Remove(jd);
            }
            deleteFile(jd.jdJobLocation);
            deleteFile(jd.jdJSONfilename);
        }

        private static void deleteFile(string file)
        {
            try
            {
                // Null, empty or missing names are ignored, and errors are only logged, so cleanup
                // inside catch blocks cannot throw.
                if (!String.IsNullOrEmpty(file) && File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Deleting {0} failed, ex: {1}", file, ex.Message);
            }
        }

        private static string getLink(ResourceObjectBase res, string name)
        {
            if (res.Links.ContainsKey(name))
            {
                // The first link of the relation is taken. Null means the response has no link of
                // that name.
                return res.Links[name].First().Href.ToString();
            }
            return null;
        }
        #endregion
    }
}
