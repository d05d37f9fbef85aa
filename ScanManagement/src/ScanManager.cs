/*
 * Accepts scan jobs from the web server, pushes each through validation, upload, finalisation and
 * local cleanup, and reports failures to a backend error URL. AddScanJob runs on the web server's
 * caller and only queues an AddScanJob event. A dedicated thread started by Start drains EvtQ and
 * dispatches each event to an SM handler. Handlers pass a job on by queueing the next event with
 * the same ScanJobData, so that object carries state, error code and links between steps. The slow
 * file upload runs on a pool worker, and a two-minute timer queues Timeout events so jobs stuck in
 * a state are turned into errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using HalClient.Net.Parser;
using Newtonsoft.Json;
using SimpleLog;
using Torrario.Utilities;
using System.Security.Cryptography;
using InstallerUtils;
using PixStreamCrypt;
using ScanInformation;
using ServerCommunication;
using WebServerService;
using System.Timers;
using StatisticalManager;
using PixDefault;

namespace ScanManagement
{
    public class ScanManager
    {
        /// <summary>
        /// Chooses whether action adds the job to AllJobs or removes it; addJob starts at 1, so
        /// removeJob is 2.
        /// </summary>
        public enum actionType { addJob = 1, removeJob };
        /// <summary>
        /// One queued unit of work: ID selects the handler in ScanManagerRun, and sd is the job it
        /// acts on. Handlers either reuse an event or create a new one to move a job to its next
        /// step.
        /// </summary>
        public class ScanEvent
        {
            public enum ScanEventID { AddScanJob = 1, DeleteScanJob, ScanJobUpload, ScanJobUploaded, ScanJobError, Timeout };
            public ScanEventID ID { get; set; }
            public ScanJobData sd { get; set; }

            public ScanEvent(ScanEventID _ID, ScanJobData _sd)
            {
                ID = _ID;
                sd = _sd;
            }

            /// <summary>
            /// Only Timeout is built this way, since the timeout check walks all tracked jobs
            /// rather than one.
            /// </summary>
            public ScanEvent(ScanEventID _ID)
            {
                ID = _ID;
                sd = null;
            }
        }

        /// <summary>
        /// JSON body that sendScanError posts to ScanErrorURL; every instance gets a fresh GUID as
        /// its id.
        /// </summary>
        public class ErrorContent
        {
            public string id { get; set; }
            public string scanSecret { get; set; }
            public HttpStatusCode statusCode { get; set; }
            public DefaultValues.ErrorCodes errorCode{ get; set; }
            public string errorText { get; set; }

            public ErrorContent(string _secret, HttpStatusCode _statusCode, DefaultValues.ErrorCodes _errorCode, string _errorText)
            {
                id = Guid.NewGuid().ToString();
                scanSecret = _secret;
                statusCode = _statusCode;
                errorCode = _errorCode;
                errorText = _errorText;
                Log.Debug("ScanManager: Creating Error Content, status: {0} Text: {1}, ID: {2}", errorCode, errorText, id);
            }
        }
        /// <summary>
        /// Producers are AddScanJob, the timer thread, upload workers and the handlers themselves;
        /// the only consumer is the ScanManagerRun loop.
        /// </summary>
        EventQueue<ScanEvent> EvtQ = new EventQueue<ScanEvent>(EventComparer);

        /// <summary>
        /// Upload workers run here so a long file transfer does not hold up the event loop.
        /// </summary>
        PixThreadPool scanMgrThreadPool = new PixThreadPool("ScanMgrWrk");

        Thread ScanManagerThread;
        /// <summary>
        /// Cleared by Stop; the loop tests it only after each dequeue returns.
        /// </summary>
        bool running;
        private const string internalPrefix = "Internal-";
        /// <summary>
        /// Jobs from SMAddJob until SMJobDelete; the timer scan reads this list, and it is changed
        /// only through action.
        /// </summary>
        private List<ScanJobData> AllJobs = new List<ScanJobData>();

        /// <summary>
        /// Two events count as equal when their IDs match, whatever job they carry; for example,
        /// any two Timeout events compare equal.
        /// </summary>
        private static bool EventComparer(ScanEvent newEvent, ScanEvent oldEvent)
        {
            if (newEvent.ID == oldEvent.ID)
                return true;
            return false;
        }

        private void ScanManagerRun()
        {
            Log.Info("ScanManager running");

            running = true;

            /* setup timer */
            System.Timers.Timer ScanTimer = new System.Timers.Timer();
            // The timer fires on a thread-pool thread; TimeEvent only queues an event, so the job
            // checks themselves run on this loop's thread.
            ScanTimer.Elapsed += new ElapsedEventHandler(TimeEvent);
            ScanTimer.Interval = 2 * 60 * 1000; /* every 2 Min */
            ScanTimer.Start();

            // Registered before the loop starts, so incoming scan results are routed to AddScanJob
            // and become queued events.
            WebServerService.WebSrv.addURLReference("scan", AddScanJob);
            do
            {
                try
                {
                    // A null event is skipped, a Timeout event runs the job scan, and any other
                    // event without job data is skipped. Timeout events are built without job data.
                    ScanEvent e = EvtQ.DeqEvent();
                    if (e is null)
                        continue;
                    if (e.ID == ScanEvent.ScanEventID.Timeout)
                    {
                        SMTestScanItems();
                        continue;
                    }
                    if (e.sd is null)
                    {
                        Log.Info("ScanManager[{0}]: Event {1}, SD missing", EvtQ.EventCount(), e.ID);
                        continue;
                    }

                    Log.Info("ScanManager[{0}]: Event {1} on [id, job]: [{2} {3}]", EvtQ.EventCount(), e.ID, e.sd.scanID, DefaultValues.getResourceID(e.sd.ScanJobID));

                    switch (e.ID)
                    {
                        case ScanEvent.ScanEventID.AddScanJob:
                            SMAddJob(e);
                            break;
                        case ScanEvent.ScanEventID.ScanJobUpload:
                            SMJobUpload(e);
                            break;
                        case ScanEvent.ScanEventID.DeleteScanJob:
                            SMJobDelete(e);
                            break;
                        case ScanEvent.ScanEventID.ScanJobError:
                            SMJobError(e);
                            break;
                        case ScanEvent.ScanEventID.ScanJobUploaded:
                            SMJobTransferred(e);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Catching per event keeps one failing handler from ending the loop; the event
                    // that threw is dropped.
                    Log.Error("ScanManager: Exception in Run", ex);
                }
            } while (running);
            try
            {
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method.
                ScanTimer.Elapsed -= new ElapsedEventHandler(TimeEvent);
                ScanTimer.Stop();
                Log.Info("ScanManager stopped");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The only place AllJobs changes, and the lock keeps add and remove from overlapping; a
        /// null job is ignored.
        /// </summary>
        private void action(ScanJobData sd, actionType action)
        {
            lock (AllJobs)
            {
                if (sd != null)
                {
                    if (action == actionType.addJob)
                        AllJobs.Add(sd);
                    if (action == actionType.removeJob)
                        AllJobs.Remove(sd);
                }
            }
        }

        /// <summary>
        /// Reports a failed job from its status, error and errorText. If serialisation throws, md
        /// stays empty and the empty body is still posted. A reply other than 200, 201 or 202 is
        /// only logged, and callers delete the job either way.
        /// </summary>
        private void sendScanError(ScanJobData sd)
        {
            ErrorContent errorContent = new ErrorContent(sd.scanSecret, sd.status, sd.error, sd.errorText);
            string md = String.Empty;

            try
            {
                md = JsonConvert.SerializeObject(errorContent);
            }
            catch (Exception ex)
            {
                Log.Debug("ScanManager: Error serializing Content: {0} ", ex.Message);
            }

            if (!string.IsNullOrEmpty(DefaultValues.ScanErrorURL))
            {
                var resp = ServerComm.srvComm(DefaultValues.ScanErrorURL, false, false, null, md, true);
                if (resp.StatusCode != HttpStatusCode.OK &&
                    resp.StatusCode != HttpStatusCode.Created &&
                    resp.StatusCode != HttpStatusCode.Accepted )
                {
                    Log.Debug("ScanManager: Error sending error: {0}", resp.StatusCode);
                }
            }
            else
            {
                // With no URL configured the error is not sent at all, but the caller still queues
                // the job's deletion.
                Log.Error("ScanManager: Missing scan error URL");
            }
        }

        /// <summary>
        /// Returns the absolute URI of the first link stored under name, or an empty string when
        /// the resource has no such link.
        /// </summary>
        private static string getLink(ResourceObjectBase res, string name)
        {
            if (res.Links.ContainsKey(name))
            {
                return res.Links[name].First().Href.AbsoluteUri;
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the state value stored under name, or an empty string when it is absent.
        /// </summary>
        private static string getString(ResourceObjectBase res, string name)
        {
            if (res.State.ContainsKey(name))
            {
                return res.State[name].Value;
            }
            return String.Empty;
        }

        /// <summary>
        /// Posts the job's secret to ScanURL. Any non-empty JSON reply counts as success, whatever
        /// its status code, and its HAL links and state fill in the server job ID, upload target,
        /// storage type and finish link. An empty reply records the status and error text on the
        /// job and returns false.
        /// </summary>
        private bool doValidateScanJob(ScanJobData sd)
        {
            ServerComm.srvResponse srvResp = null;
            bool rc = false;
            string JsonPayload = String.Empty;
            String location = string.Empty;

            Log.Debug("ScanManager: Validate Scan job on ID: {0}", sd.scanID);

            ScanInfoValidateReq valreq = new ScanInfoValidateReq();
            valreq.scanSecret = sd.scanSecret;
            JsonPayload = JsonConvert.SerializeObject(valreq);

            sd.scanState = ScanJobState.Validating;
            srvResp = ServerComm.srvComm(DefaultValues.ScanURL, false, false, null, JsonPayload, true);
            if (!String.IsNullOrEmpty(srvResp.JSON))
            {
                var parser = new HalJsonParser();
                var res = parser.ParseResource(srvResp.JSON);

                // Replaces the internal placeholder ID set in SMAddJob with the server's self
                // link.
                sd.ScanJobID = getLink(res, "self");
                sd.JobCloudUploadID = getString(res, "uploadLink");
                sd.JobStorageType = getString(res, "storeType");
                sd.scanJobDone = getLink(res, "px:finishUploads");

                // The header set arrives as a JSON object inside a string and is decoded into the
                // dictionary the upload calls send.
                if (res.State.ContainsKey("uploadHeaders"))
                    sd.uploadHeaders = JsonConvert.DeserializeObject<Dictionary<string, string>>(res.State["uploadHeaders"].Value);

                sd.scanState = ScanJobState.Validated;
                Log.Debug("ScanManager: Scan job validated id: {0}, job Id: {1}", sd.scanID, DefaultValues.getResourceID(sd.ScanJobID));
                rc = true;
            }
            else
            {
                switch (srvResp.StatusCode)
                {
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.Forbidden:
                    case HttpStatusCode.NotFound:
                        sd.scanState = ScanJobState.SendingErrorToBackend;
                        break;
                    default:
                        sd.scanState = ScanJobState.SendingErrorToBackend;
                        break;
                }

                // These fields are what sendScanError later reports through SMJobError.
                sd.error = DefaultValues.ErrorCodes.GeneralServerError;
                sd.status = srvResp.StatusCode;
                sd.errorText = string.Format("Failure validating scan job: Status: {0}", srvResp.StatusCode);

                rc = false;
                Log.Debug("ScanManager: Error sending / validating scan job, cc: {0}, ID: {1}", srvResp.StatusCode, sd.scanID);
            }
            return rc;
        }

        /// <summary>
        /// Posts file size, MIME type and page count to the finish link taken from validation. Only
        /// 200 or 202 counts as success, so a 201 reply is treated as a failure here, unlike in the
        /// upload step. On failure the error fields are set for sendScanError.
        /// </summary>
        private bool doFinalizeScanJob(ScanJobData sd)
        {
            ServerComm.srvResponse srvResp = null;

            ScanFinishUploadData scanFinish = new ScanFinishUploadData();

            scanFinish.fileSize = sd.originalContentLength;
            scanFinish.mimeType = sd.mimeType;
            scanFinish.pageCount = sd.pageCount;
            String JsonFinish = JsonConvert.SerializeObject(scanFinish);


            Log.Debug("ScanManager: Finalize Scan Job: {0}, fs: {1}, mime: {2}", DefaultValues.getResourceID(sd.ScanJobID), scanFinish.fileSize, scanFinish.mimeType);

            srvResp = ServerComm.srvComm(sd.scanJobDone, false, false, null, JsonFinish, true);
            Log.Debug("ScanManager: Finalize Scan Job: {0}, result: {1}", DefaultValues.getResourceID(sd.ScanJobID), srvResp.StatusCode);

            if (srvResp.StatusCode != HttpStatusCode.OK && srvResp.StatusCode != HttpStatusCode.Accepted)
            {
                sd.error = DefaultValues.ErrorCodes.GeneralServerError;
                sd.errorText = string.Format("Scan job done failed: {0}", srvResp.StatusCode);
                sd.status = srvResp.StatusCode;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects jobs that arrived with an error or without a secret by re-queueing the same
        /// event as ScanJobError. These jobs never enter AllJobs, so the later delete only removes
        /// their file.
        /// </summary>
        private void SMAddJob(ScanEvent evt)
        {
            ScanJobData sd = evt.sd;

            if(sd.error != DefaultValues.ErrorCodes.NoError)
            {
                Log.Error("ScanManager: AddJob, the scan was received with error");
                evt.ID = ScanEvent.ScanEventID.ScanJobError;
                EvtQ.EnqEvent(evt, false);
                return;
            }

            if(string.IsNullOrEmpty(sd.scanSecret))
            {
                Log.Error("ScanManager: AddJob, secret is empty or null");
                evt.ID = ScanEvent.ScanEventID.ScanJobError;
                EvtQ.EnqEvent(evt, false);
                return;
            }

            // Gives the job an ID for logging before validation; the prefix marks it as local, and
            // validation replaces it.
            sd.ScanJobID = internalPrefix + Guid.NewGuid().ToString();

            sd.scanState = ScanJobState.PendingValidationFromScanner;

            // Tracking starts before validation, which runs synchronously on this thread, so no
            // other event is handled until the server replies.
            action(sd, actionType.addJob);

            if (!doValidateScanJob(sd))
            {
                Log.Debug("ScanManager: Validate job, ERROR");
                sd.scanState = ScanJobState.SendingErrorToBackend;
                EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.ScanJobError, sd), false);
                return;
            }

            // The upload is its own event so it can be handed to a pool worker; only validated
            // jobs count in the added statistic.
            EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.ScanJobUpload, sd), false);

            StatisticalManager.StatMgr.setScanJobsAdded(1);
        }

        /// <summary>
        /// Runs on each Timeout event and iterates a copy, so queueing and list changes cannot
        /// break the enumeration. Validated and uploading jobs time out when more than ten minutes
        /// have passed since uploadStartTime. For example, an upload that started eleven minutes
        /// before the tick becomes a ScanJobError. Jobs still pending or validating are left alone.
        /// </summary>
        private void SMTestScanItems()
        {
            TimeSpan MaxTime = new TimeSpan(0,10,0);
            foreach (ScanJobData sd in AllJobs.ToList())
            {
                bool TimedOut = (DateTime.Now - sd.uploadStartTime) > MaxTime;
                switch (sd.scanState)
                {
                    case ScanJobState.Validated:
                        if (TimedOut)
                        {
                            Log.Error("ScanManager: TestScan, Scan job timeout, job: {0}", DefaultValues.getResourceID(sd.ScanJobID));

                            sd.errorText = String.Format("ScanManager: Waiting for scan job data timed out, deleting job");
                            sd.error = DefaultValues.ErrorCodes.BadCommunication5;
                            EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.ScanJobError, sd), false);
                        }
                        break;
                    case ScanJobState.UploadingFromScanner:
                        if (TimedOut)
                        {
                            Log.Error("ScanManager: TestScan, Scan job timeout, job: {0}", DefaultValues.getResourceID(sd.ScanJobID));

                            sd.errorText = String.Format("ScanManager: Waiting for scan job data timed out, deleting job");
                            sd.error = DefaultValues.ErrorCodes.ScannerFailedToUpload;
                            EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.ScanJobError, sd), false);
                        }
                        break;
                    // A job found still in the error state is queued for deletion on every tick
                    // that sees it.
                    case ScanJobState.SendingErrorToBackend:
                        EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.DeleteScanJob, sd), false);
                        break;
                    case ScanJobState.PendingValidationFromScanner:
                        break;
                    case ScanJobState.Validating:
                        break;
                }
            }
        }

        /// <summary>
        /// Stops tracking the job first, then deletes its local file unless the keep-documents
        /// setting is on. The deleted statistic is counted even when the file is kept, and file
        /// errors are only logged.
        /// </summary>
        private void SMJobDelete(ScanEvent evt)
        {
            ScanJobData sd = evt.sd;
            if (sd != null)
            {
                action(sd, actionType.removeJob);

                if(!String.IsNullOrEmpty(sd.encryptedScanJobLocation))
                {
                    if (File.Exists(sd.encryptedScanJobLocation))
                    {
                        try
                        {
                            if(DefaultValues.getKeepScannedDocumentsAfterUpload())
                            {
                                Log.Debug("ScanManager: Should remove job {0}, but keeping it for debug purposes.", sd.encryptedScanJobLocation);
                            }
                            else
                            {
                                Log.Debug("ScanManager: Removing job {0}", sd.encryptedScanJobLocation);
                                File.Delete(sd.encryptedScanJobLocation);
                            }
                            StatisticalManager.StatMgr.setScanJobsDeleted(1);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("ScanManager: Remove Exception", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The worker streams the stored file through a decryptor, so the decrypted bytes are
        /// uploaded, and records the result in sd.error. Every return passes through finally, which
        /// turns that result into the next event: UploadComplete gives ScanJobUploaded and anything
        /// else gives ScanJobError.
        /// </summary>
        private void SMJobUpload(ScanEvent evt)
        {
            PixBackgroundWorker worker = new PixBackgroundWorker(scanMgrThreadPool);

            worker.DoWork += (sender, eventArgs) =>
            {
                ServerComm.srvResponse srvResp = null;
                ScanJobData sd = evt.sd;

                try
                {
                    if (sd == null)
                    {
                        Log.Debug("ScanManager: Upload, ScanJobData = null");
                        return;
                    }

                    // Reset so the finally block judges only this attempt, not an error left from
                    // earlier.
                    sd.error = DefaultValues.ErrorCodes.NoError;

                    if (String.IsNullOrEmpty(sd.JobCloudUploadID))
                    {
                        sd.error = DefaultValues.ErrorCodes.GeneralServerError;
                        sd.errorText = "Missing upload URL";
                        return;
                    }

                    try
                    {
                        // The state and start time set here are what SMTestScanItems uses to time
                        // out a stalled upload.
                        sd.scanState = ScanJobState.UploadingFromScanner;
                        sd.uploadStartTime = DateTime.Now;
                        StatisticalManager.StatMgr.setScanJobsBytes(sd.originalContentLength);
                        // Must match how the file was written: plain when encryption of scanned
                        // documents is disabled, AES otherwise.
                        PixEncryptionType encType = DefaultValues.getDisableScannedDocumentEncryption() ? PixEncryptionType.None : PixEncryptionType.Aes;

                        using (FileStream fs = new FileStream(sd.encryptedScanJobLocation, FileMode.Open, FileAccess.Read))
                        {
                            using (PixDecryptorStream ds = new PixDecryptorStream(fs,sd.encryptionKey, encType))
                            {
                                // An empty storage type or AZURE_BLOB_STORAGE uses the Azure
                                // uploader; any other value uses the AWS/Google one.
                                if (String.IsNullOrEmpty(sd.JobStorageType) || (sd.JobStorageType == "AZURE_BLOB_STORAGE"))
                                    srvResp = ServerComm.srvUploadFileAzure(sd.JobCloudUploadID, sd.uploadHeaders, ds, sd.originalContentLength, "PUT");
                                else
                                    srvResp = ServerComm.srvUploadFileAWSorGoogle(sd.JobCloudUploadID, sd.uploadHeaders, ds, sd.originalContentLength, "PUT");
                            }
                        }

                        // Only 200 or 201 marks the upload complete; any other status becomes
                        // ScannerFailedToUpload.
                        switch (srvResp.StatusCode)
                        {
                            case HttpStatusCode.OK:
                            case HttpStatusCode.Created:
                                sd.error = DefaultValues.ErrorCodes.UploadComplete;
                                break;
                            default:
                                sd.errorText = string.Format("Upload error: status = {0}", srvResp.StatusCode);
                                sd.error = DefaultValues.ErrorCodes.ScannerFailedToUpload;
                                break;
                        }
                        return;

                    }
                    catch (Exception ex)
                    {
                        Log.Debug("ScanManager: job upload, ex: {0}", ex.Message);

                        sd.error = DefaultValues.ErrorCodes.ScannerUploadException;
                        sd.errorText = string.Format("Exception: {0}", ex.Message);
                        return;
                    }
                }
                finally
                {
                    if (sd.error == DefaultValues.ErrorCodes.UploadComplete)
                        EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.ScanJobUploaded, sd), false);
                    else
                        EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.ScanJobError, sd), false);
                }
            };

            worker.RunWorkerAsync();
        }


        /// <summary>
        /// Sends the finish call; on failure the error is reported, and in both cases the job is
        /// queued for deletion.
        /// </summary>
        private void SMJobTransferred(ScanEvent evt)
        {
            ScanJobData sd = evt.sd;

            if (sd != null)
            {
                sd.scanState = ScanJobState.TransferedFromScanner;
                if (!doFinalizeScanJob(sd))
                {
                    sd.scanState = ScanJobState.SendingErrorToBackend;
                    sendScanError(sd);
                }

                EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.DeleteScanJob, sd), false);
            }
        }

        /// <summary>
        /// Reports the recorded error to the backend and then queues the job's deletion, which ends
        /// its life.
        /// </summary>
        private void SMJobError(ScanEvent evt)
        {
            ScanJobData sd = evt.sd;

            if (sd != null)
            {
                Log.Debug("ScanManager: job failed, cc: {0}", sd.error);
                sd.scanState = ScanJobState.SendingErrorToBackend;
                sendScanError(sd);

                EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.DeleteScanJob, sd), false);
            }
        }

        /// <summary>
        /// Runs on the timer's thread and only queues work, so all job checks stay on the event
        /// loop.
        /// </summary>
        public void TimeEvent(Object source, ElapsedEventArgs e)
        {
            EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.Timeout), true);
        }
        /// <summary>
        /// Copies the scan result into a new job, queues AddScanJob and returns true at once;
        /// validation and upload happen later on the event thread.
        /// </summary>
        public bool AddScanJob(scanResultData srd)
        {
            ScanJobData sd = new ScanJobData();

            Log.Info("ScanManager: add job, id: {0}", sd.scanID);

            sd.scanSecret = srd.scanSecret;
            sd.mimeType = srd.mimeType;
            sd.originalContentLength = srd.originalContentLength;
            sd.encryptedScanJobLocation = srd.encryptedScanDataFileName;
            sd.encryptionKey = srd.encryptionKey;
            sd.errorText = srd.errorText;
            sd.error = srd.error;
            sd.status = srd.status;
            sd.pageCount = srd.pageCount;

            EvtQ.EnqEvent(new ScanEvent(ScanEvent.ScanEventID.AddScanJob, sd), false);
            return true;
        }

        /// <summary>
        /// Starts the thread that runs the event loop; call once before scans arrive, since the
        /// loop registers the scan handler.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting Scan Manager");
            ScanManagerThread = new Thread(ScanManagerRun);
            ScanManagerThread.Name = "ScanManager Thread";
            ScanManagerThread.Start();
         }

        /// <summary>
        /// Clears running before disposing the queue, so when the loop next wakes it leaves the
        /// do-while and stops the timer.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping Scan Manager");
            running = false;
            EvtQ.Dispose(true, ScanManagerThread);
            Log.Info("Scan Manager stopped");
        }
    }
}
