/*
 * Runs one worker thread that drains a static event queue and turns each event into an HTTP call
 * to a device or a vendor installer run. Proxy messages arrive through DevCommRequest(string);
 * tasks with a callback arrive through the other public entry points. HTTP requests are stored in
 * the shared requests list under a numeric reqId and sent synchronously. The outcome comes back as
 * a CommResponse event, which handleCommResponse matches by reqId and forwards. Ricoh, FujiFilm
 * and Brother installs run on background workers and reply through their own send methods. Start
 * must run before any event is handled, and Stop ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using System.Text;
using ProxyConnection;
using InstallerUtils;
using ServerCommunication;
using WSConfigurationInfo;
using PixDefault;
using SimpleLog;
using System.Net.Http.Headers;
using System.Net.Security;
using Newtonsoft.Json;
using UpgradeManager;
using System.ComponentModel;
using Torrario.Utilities;
using PixHttpClientLib;
using PixStreamCrypt;
using System.Diagnostics;
using SecureTempManagement;
using DeviceCommManager.Brother;
using System.Runtime.Versioning;

namespace DeviceCommManager
{
    /// <summary>
    /// Keeps one Proxy for replies to proxy requests. The event queue and the list of pending
    /// requests are static, so every instance shares them.
    /// </summary>
    public class DevCommManager
    {
        #region CommEventQ


        /// <summary>
        /// Static so that the static devRequest and devRequestMulti can queue CommResponse events
        /// without an instance. Producers are the public entry points, the timer and the request
        /// methods; the only consumer shown is the loop in DevCommManagerRun.
        /// </summary>
        private static InstallerUtils.EventQueue<DevCommEvent> EvtQ = new InstallerUtils.EventQueue<DevCommEvent>();

        /// <summary>
        /// One unit of work for the DevComm loop. Which fields are filled depends on ID: proxy
        /// requests carry JSON, task requests also carry taskId and cb, and CommResponse events
        /// carry rsp.
        /// </summary>
        public class DevCommEvent
        {
            /// <summary>
            /// Timeout comes from the 60-second timer and needs no work. Initialize is only the
            /// default of the parameterless constructor and has no case in the loop, so such an
            /// event is logged and then dropped.
            /// </summary>
            public enum DevStatEventID
            {
                CommRequest,
                CommRequestTask,
                CommRequestTaskRicoh,
                CommResponse,
                Timeout,
                Initialize
            }

            public DevCommEvent.DevStatEventID ID { get; set; }

            /// <summary>
            /// For CommRequest this is the whole proxy message, context included; for the task
            /// events it is only the argument JSON for the request.
            /// </summary>
            public string JSON { get; set; }

            /// <summary>
            /// Set only by the task constructor; the send methods decide between callback and proxy
            /// by whether it is empty.
            /// </summary>
            public string taskId { get; set; }

            /// <summary>
            /// Completion callback taking the task id, a result code and the JSON result. Its bool
            /// return value is not read by any caller in this class.
            /// </summary>
            public Func<string, DefaultValues.ErrorCodes, string, bool> cb;

            /// <summary>
            /// Only set on CommResponse events; handleCommResponse ignores events where it is null.
            /// </summary>
            public devResponse rsp { get; set; }

            public DevCommEvent()
            {
                ID = DevStatEventID.Initialize;
                JSON = null;
                taskId = null;
                cb = null;
                rsp = null;
            }

            /// <summary>
            /// Used for proxy requests (rsp null) and for CommResponse and Timeout events (JSON
            /// null); taskId and cb stay null.
            /// </summary>
            public DevCommEvent(DevCommEvent.DevStatEventID _ID, string _JSON, devResponse _rsp)
            {
                ID = _ID;
                JSON = _JSON;
                taskId = null;
                cb = null;
                rsp = _rsp;
            }

            /// <summary>
            /// Used for task requests; the callback later receives the JSON result together with
            /// _taskId.
            /// </summary>
            public DevCommEvent(DevCommEvent.DevStatEventID _ID, string _taskId, string _JSON, Func<string, DefaultValues.ErrorCodes, string, bool> _cb)
            {
                ID = _ID;
                JSON = _JSON;
                taskId = _taskId;
                cb = _cb;
                rsp = null;
            }
        }
        #endregion

        /// <summary>
        /// Set true by the DevComm thread once its Brother pool exists, and cleared by Stop. The
        /// loop tests it only after each dequeue attempt, so a change takes effect when the current
        /// DeqEvent call returns.
        /// </summary>
        public bool running;
        public Thread DevCommThread;
        /// <summary>
        /// Never assigned elsewhere in this class, so every 'if (testing)' block, including the
        /// header and body dumps, is skipped.
        /// </summary>
        private static bool testing = false;
        private Proxy proxy;
        // To conclude Task quick, some import installation processes are done on this single thread.
        private PixThreadPool _brotherSingleThreadPool;

        /// <summary>
        /// Name under which EnsureDevCommHttpHandlerIsRegistered registers its handler setup;
        /// devRequest and devRequestMulti create their clients with this same name.
        /// </summary>
        private const string DevCommunication_HttpClientFactoryName = "DeviceCommunication";

        /// <summary>
        /// Recomputed on every read from the workstation id. It is used as the User-Agent whenever
        /// the caller's headers do not supply one.
        /// </summary>
        private static string UserAgentValueForSrv
        {
            get { return "Torrario Client (ws: " + DefaultValues.getResourceID(WSConfigInfo.WSId) + ")"; }
        }

        /// <summary>
        /// Only stores the proxy used for replies to non-task requests; nothing runs until Start.
        /// </summary>
        public DevCommManager(Proxy _proxy)
        {
            this.proxy = _proxy;
        }
        /// <summary>
        /// Creates the pool named "BrotherActionQ" with 1 passed as its second argument.
        /// DevCommManagerRun creates one per run of the loop and disposes it when the loop ends.
        /// </summary>
        internal static PixThreadPool CreateNewBrotherSingleThreadPool()
        {
            return new PixThreadPool("BrotherActionQ", 1);
        }

#region DeviceCommThread

        /// <summary>
        /// Body of the DevComm thread. It starts a 60-second timer that posts Timeout events and
        /// creates the Brother pool, then dequeues and dispatches events until running is false.
        /// All HTTP work runs synchronously inside this loop, so the requests list and the reqId
        /// lookups are handled from this thread. Installer workers reply from their own threads.
        /// </summary>
        private void DevCommManagerRun()
        {
            Log.Info("Device Communication Manager running");
            System.Timers.Timer aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(TimeEvent);
            // 60000 ms, so there is one Timeout event per minute.
            aTimer.Interval = 60000;
            aTimer.Start();

            // The pool is also stored in _brotherSingleThreadPool for parseAndStartRequestBrother.
            // It is disposed when the loop exits, so Brother work can only be queued while the
            // loop runs.
            using (PixThreadPool singleThreadPool = _brotherSingleThreadPool = CreateNewBrotherSingleThreadPool())
            {
                // Set only after the pool exists, so the manager reports itself running only once
                // Brother requests can be queued.
                running = true;

                do
                {
                    try
                    {
                        // Takes the next event. A null result is skipped, and 'continue' in a
                        // do-while jumps to the running test, so a null returned after Stop ends
                        // the loop.
                        DevCommEvent evt = EvtQ.DeqEvent();
                        if (evt == null) continue;

                        // The count logged is the number of events still queued after this one was
                        // taken.
                        Log.Info("DevCommManager[{0}]: Event {1}", EvtQ.EventCount(), evt.ID);

                        switch (evt.ID)
                        {
                            case DevCommEvent.DevStatEventID.CommRequest:
                                sendCommRequest(evt);
                                break;

                            case DevCommEvent.DevStatEventID.CommRequestTask:
                                sendCommRequestTask(evt);
                                break;

                            case DevCommEvent.DevStatEventID.CommRequestTaskRicoh:
                                // A Ricoh task needs Windows to start the installer process. On
                                // other platforms the event is only logged and the task callback
                                // is never called.
                                if (OperatingSystem.IsWindows())
                                    sendCommRequestTaskRicoh(evt);
                                else
                                    Log.Error("DevCommManager[{0}]: Event CommRequestTaskRicoh is not supported on this platform!", EvtQ.EventCount());
                                break;

                            case DevCommEvent.DevStatEventID.CommResponse:
                                handleCommResponse(evt);
                                break;

                            // Timer ticks need no work in this loop.
                            case DevCommEvent.DevStatEventID.Timeout:
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception from any handler is logged and the loop goes on to the next
                        // event, so one bad request does not end the thread.
                        Log.Error("DevCommManager: ERROR, exeption: ", e);
                    }
                }
                while (running);
            }

            // Runs after the pool is disposed; errors while unhooking or stopping the timer are
            // ignored.
            try
            {
                aTimer.Elapsed -= new ElapsedEventHandler(TimeEvent);
                aTimer.Stop();
                Log.Info("Device Communication Manager stopped");

            }
            catch (Exception) { }
        }

#endregion

        #region InternalFunctions

        /// <summary>
        /// Inner command of a proxy message. cmd selects the case in sendCommRequest, and args is a
        /// further JSON string that each case deserializes into its own type.
        /// </summary>
        private class proxyCmd
        {
            public string cmd;
            public string args;
        }

        private class prtTxIds
        {
            public string id;
            public string txId;
        }
        /// <summary>
        /// One multipart part as sent by the proxy. The data comes from bodyUrl if set, otherwise
        /// from body, which is base64 when isBinaryBody is true and UTF-8 text when it is false.
        /// parseAndSendRequest reads only headers, bodyUrl, body and isBinaryBody from a part.
        /// </summary>
        internal class proxyBodyParts
        {
            public string name;
            public string disposition;
            public string filename;
            public Dictionary<string, string> headers;

            public Boolean isBinaryBody;
            public string body;
            public string bodyUrl;

            /// <summary>
            /// Headers start as an empty dictionary, so a part whose JSON has no headers entry can
            /// still be iterated.
            /// </summary>
            public proxyBodyParts()
            {
                isBinaryBody = false;
                headers = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// HTTP request description deserialized for DEVCOMM, DEVCOMM_RETRIEVE_FILE and task
        /// requests. The body is taken from bodyUrl, then from body, otherwise there is none. A
        /// non-empty bodyParts list switches the request to multipart. uploadLink, uploadHeaders
        /// and storeType are read only when isFileUploadResponse is set.
        /// </summary>
        internal class proxyArgs
        {
            public string url;
            public string method;
            public Dictionary<string, string> headers;
            public Dictionary<string, string> uploadHeaders;
            public string contentType;
            public string uploadLink;
            public string storeType;

            /// <summary>
            /// When true, a 200 or 201 body is returned base64-encoded instead of as text.
            /// </summary>
            public Boolean isBinaryResponse;
            public Boolean isBinaryBody;

            /// <summary>
            /// When true, the response body is uploaded to uploadLink instead of returned;
            /// DEVCOMM_RETRIEVE_FILE forces it on.
            /// </summary>
            public Boolean isFileUploadResponse;
            public string body;
            public string bodyUrl;

            public List<proxyBodyParts> bodyParts;
            /// <summary>
            /// Milliseconds. sendCommRequest and sendCommRequestTask clamp it to 100..120000, and
            /// devRequest clamps it again to 100..1200000.
            /// </summary>
            public int timeoutMs;

            /// <summary>
            /// These defaults apply to fields absent from the JSON; for example, a request without
            /// timeoutMs keeps 60000 ms.
            /// </summary>
            public proxyArgs()
            {
                isBinaryResponse = false;
                isBinaryBody = false;
                isFileUploadResponse = false;
                headers = new Dictionary<string, string>();
                uploadHeaders = new Dictionary<string, string>();
                bodyParts = new List<proxyBodyParts>();
                timeoutMs = 60000;
            }
        }

        /// <summary>
        /// installerArgs go quoted to the Ricoh installer. An entry exactly equal to "{0}" becomes
        /// the downloaded content file and one equal to "{1}" becomes a temp output file. content
        /// is the URL to download.
        /// </summary>
        private class proxyRicohArgs
        {
            public List<string> installerArgs;
            public string content;

            public proxyRicohArgs()
            {
                installerArgs = new List<string>();
            }
        }

        /// <summary>
        /// content is the URL of a zip that contains the installer. An entry exactly equal to "{0}"
        /// in installerArgs becomes a temp log file.
        /// </summary>
        private class proxyFujiFilmArgs
        {
            public List<string> installerArgs;
            public string content;

            public proxyFujiFilmArgs()
            {
                installerArgs = new List<string>();
            }
        }

        /// <summary>
        /// One multipart part ready to send. fileName is set only for parts backed by a downloaded
        /// temp file, which parseAndSendRequest deletes after the request.
        /// </summary>
        public class FormFile
        {
            public Stream Stream { get; set; }
            public Dictionary<string, string> headers;
            public string fileName;
        }

        /// <summary>
        /// Reads only txId out of the server-context JSON; the full context text is kept separately
        /// in DevCommData.svrContext for the reply.
        /// </summary>
        private class srvCxt
        {
            public string txId;
        }

        /// <summary>
        /// JSON reply for HTTP requests. status is the HTTP status code, or -1 when no response was
        /// obtained. data is text, base64 when isBinaryResponse is set, or null for file uploads
        /// and for statuses other than 200 and 201.
        /// </summary>
        private class proxyRsp
        {
            public string txId;
            public int status;
            public Boolean isBinaryResponse;
            public string data;
            public errorDetails exceptionData;
            /// <summary>
            /// The URL the failure or non-success response relates to; it is null for successful
            /// responses.
            /// </summary>
            public string lastURL;
            public Dictionary<String, String[]> headers;

            public proxyRsp()
            {
                isBinaryResponse = false;
                headers = new Dictionary<string, string[]>();
            }
        }

        /// <summary>
        /// Reply for Ricoh installs. status is the installer exit code or -1, and txId holds the
        /// task id for task requests.
        /// </summary>
        private class proxyRspRicoh
        {
            public string txId;
            public int status;
            public string data;
        }


        /// <summary>
        /// errorCode is the number parsed from an '[error]' line of the installer's stdout, or -1
        /// when there is none.
        /// </summary>
        private class proxyRspFujifilm
        {
            public string txId;
            public int status;
            public int errorCode;
            public string data;
        }

        /// <summary>
        /// State of one request from dispatch until its reply. Proxy requests fill svrContext and
        /// txId; task requests fill taskId and cb. devRequest reads pArgs back through the requests
        /// list for file-upload responses.
        /// </summary>
        internal class DevCommData
        {
            public int reqId;
            /// <summary>
            /// The complete context JSON that came before the '|' separator, passed back unchanged
            /// to proxy.sendData.
            /// </summary>
            public string svrContext;
            public string txId;

            public string taskId;
            public Func<string, DefaultValues.ErrorCodes, string, bool> cb;

            public string cmd;
            public string args;

            /// <summary>
            /// Stored before the send, because devRequest looks it up by reqId when
            /// isFileUploadResponse is set.
            /// </summary>
            public proxyArgs pArgs;
            
            /// <summary>
            /// Static counter: ids start at 1 and grow by one for every DevCommData created,
            /// including installer requests that never enter the requests list.
            /// </summary>
            private static int requestID = 1;

            public DevCommData()
            {
                reqId = requestID++;
                cb = null;
                pArgs = null;
            }
        }
        /// <summary>
        /// Lets the static Brother path report its result without a manager instance; the instance
        /// overload binds sendCommResponseBrother to it.
        /// </summary>
        internal delegate void DelegateSendCommResponseBrother(DevCommManager.DevCommData data, DeviceCommManager.Brother.ProxyRspBrotherDto responseDto);

        /// <summary>
        /// HTTP requests waiting for their CommResponse event, looked up by reqId.
        /// handleCommResponse or sendCommResponse removes each entry when it replies.
        /// </summary>
        private static List<DevCommData> requests = new List<DevCommData>();

        /// <summary>
        /// Splits a proxy message of the form '{context}|[{command}]'. For example,
        /// '{"txId":"7"}|[{"cmd":"DEVCOMM","args":"{...}"}]' gives ss at the first '}', svrContext
        /// '{"txId":"7"}', txId "7", and the command JSON without its square brackets.
        /// </summary>
        private DevCommData getInternalCommand(string data)
        {
            DevCommData cmd = new DevCommData();
            
            // Extract Server context
            int ss = data.IndexOf("}|[{");

            // -1 (no separator) and 0 (no context before it) both mean the message cannot be
            // split, and the caller treats null as "no data".
            if (ss <= 0)
            {
                return null;
            }

            // ss + 1 keeps the closing brace of the context, so the substring is complete JSON.
            string s = data.Substring(0, ss + 1);
            cmd.svrContext = s;
            srvCxt? sc = JsonConvert.DeserializeObject<srvCxt>(s);
            cmd.txId = sc.txId;

            s = data.Substring(ss + 3);                 // Command after [
            s = s.Substring(0, s.Length - 1);           // Remove ] at end

            proxyCmd? pr = JsonConvert.DeserializeObject<proxyCmd>(s);
            cmd.cmd = pr.cmd;
            cmd.args = pr.args;
            return cmd;
        }

        /// <summary>
        /// Downloads url into a new temp file through the "Default" client and returns its path.
        /// The caller owns the file. Download errors propagate to the caller, which turns them into
        /// an errorDetails reply.
        /// </summary>
        private String getFile(String url)
        {
            String localFilePath = SecureTempManager.GetTempFileName();
            using (PixHttpClient httpClient = PixHttpClient.Create("Default"))
            {
               System.Uri bodyUri = new System.Uri(url);
                httpClient.DownloadFile(bodyUri, localFilePath);
            }
            return localFilePath;
        }

        // Performs a HTTP request
        private errorDetails parseAndSendRequest(int id, proxyArgs args)
        {
            // Stays null when the request reached devRequest or devRequestMulti, because those
            // report their own outcome as a CommResponse event. A non-null value means the failure
            // happened around the send, and the caller must reply itself.
            errorDetails status = null;

            // The last bodyUrl downloaded, reported in the error so the failing file can be
            // identified.
            string lastUrl = null;

            try
            {
            // Any non-empty bodyParts list selects multipart; args.body and args.bodyUrl are then
            // ignored.
            if ((args.bodyParts != null) && (args.bodyParts.Count > 0))
            {
                // Multipart Formdata request
                List<FormFile> dataParts = new List<FormFile>();

                    if (testing) Log.Debug("DevCommCB Multi parse parm: {0}, isBinRsp: {1}", args.method, args.isBinaryResponse);

                    foreach (proxyBodyParts p in args.bodyParts)
                    {
                        if (testing) foreach (KeyValuePair<string, string> kvp in p.headers)
                            {
                                Log.Debug("DevCommCB Multi parse parm: {0} = {1}", kvp.Key, kvp.Value);
                            }

                        FormFile fr = new FormFile();

                        // A part with bodyUrl is streamed from a downloaded temp file, and its
                        // body is ignored. A part with neither bodyUrl nor body is left out.
                        if (!string.IsNullOrEmpty(p.bodyUrl))
                        {
                            // Part data is a file (url)
                            lastUrl = p.bodyUrl;

                            String localFilePath = getFile(p.bodyUrl);

                            // Stays open for the whole request; it is closed and its file deleted
                            // after devRequestMulti returns.
                            FileStream fs = new FileStream(localFilePath, FileMode.Open);

                            fr.fileName = localFilePath;
                            fr.Stream = fs;
                            fr.headers = p.headers;

                            dataParts.Add(fr);
                        }
                        else
                        {
                            // Part data is sent as string (utf8/base64)
                            if (!string.IsNullOrEmpty(p.body))
                            {
                                byte[] content = null;

                                // isBinaryBody means body is base64. FromBase64String throws on
                                // invalid input, and the exception ends in the catch below.
                                if (p.isBinaryBody)
                                {
                                    content = Convert.FromBase64String(p.body);

                                    // Debug dumps are capped at the first 2048 bytes of the part.
                                    if (testing) Log.Dump("DevCommCB Multi parse Bin", content, 0,
                                        content.Length > 2048 ? 2048 : content.Length);
                                } 
                                else
                                {
                                    content = Encoding.UTF8.GetBytes(p.body);
                                    if (testing) Log.Dump("DevCommCB Multi parse", content, 0,
                                        content.Length > 2048 ? 2048 : content.Length);
                                }

                                MemoryStream ms = new MemoryStream(content);
                            
                                fr.fileName = null;
                                fr.Stream = ms;
                                fr.headers = p.headers;

                                dataParts.Add(fr);
                            }
                        }
                    }

                    // Reached when no part had data; the exception turns into an errorDetails
                    // reply.
                    if (dataParts.Count() == 0)
                        throw new Exception("Multipart without parameters");

                    // Runs synchronously and queues its own CommResponse event, so the streams
                    // below are closed only after the request has finished.
                    devRequestMulti(id, args.url, args.headers, dataParts, args.isBinaryResponse, args.timeoutMs, args.method);

                    // Temp files of downloaded parts are removed here. In-memory parts have
                    // fileName null and are only closed.
                    foreach (FormFile fr in dataParts)
                    {
                        fr.Stream.Close();
                        if (fr.fileName != null)
                            File.Delete(fr.fileName);
                    }
                }
                else
                {
                // Normal HTTP
                if (testing) Log.Debug("DevCommCB parse parm: {0}, isBinRsp: {1}", args.method, args.isBinaryResponse);

                if (testing) foreach (KeyValuePair<string, string> kvp in args.headers)
                    {
                        Log.Debug("DevComm parse parm: {0} = {1}", kvp.Key, kvp.Value);
                    }

                // Single-body request: bodyUrl takes priority over body, and with neither one the
                // request is sent without content.
                if (!string.IsNullOrEmpty(args.bodyUrl))
                {
                    // Body data is a file (url)
                    lastUrl = args.bodyUrl;

                    String localFilePath = getFile(args.bodyUrl);

                    // The stream goes to devRequest, which attaches it as content unless the
                    // method is GET.
                    FileStream fs = new FileStream(localFilePath, FileMode.Open);
                    devRequest(id, args.url, args.contentType, fs, args.method, args.headers, args.isBinaryResponse, args.isFileUploadResponse, args.timeoutMs);
                }
                else
                {
                    // Body data is sent as string (utf8/base64)
                        if (!string.IsNullOrEmpty(args.body))
                    {
                        byte[] data = null;

                        if (args.isBinaryBody)
                        {
                            data = Convert.FromBase64String(args.body);
                            if (testing) Log.Dump("DevCommCB parse Bin", data, 0,
                                data.Length > 2048 ? 2048 : data.Length);
                        }
                        else
                        {
                            data = Encoding.UTF8.GetBytes(args.body);
                            if (testing) Log.Debug("DevCommManager: **TEST** content: {0}", args.body);
                        }

                        // The decoded bytes are wrapped in a MemoryStream so devRequest gets the
                        // same Stream type for text, binary and file bodies.
                        MemoryStream ms = new MemoryStream(data);
                        devRequest(id, args.url, args.contentType, ms, args.method, args.headers, args.isBinaryResponse, args.isFileUploadResponse, args.timeoutMs);
                    }
                    else
                    {
                        // No body: devRequest sends headers only.
                        devRequest(id, args.url, args.contentType, null, args.method, args.headers, args.isBinaryResponse, args.isFileUploadResponse, args.timeoutMs);
                    }
                }
                }
            }
            catch (Exception ex)
            {
            Log.Error("DevCommManager: Parse and send, Ex, cmdID: {0},  ex: {1}", id, ex.Message);
                // exceptionStatus and deviceMessage stay null; lastURL shows which download, if
                // any, was tried last.
                status = new errorDetails(ex.Message, ex.GetType().ToString(), null, null, lastUrl);
            }
            return status;
        }

        /// <summary>
        /// Wraps an argument in double quotes so an argument with spaces stays one argument. For
        /// example, C:\a b becomes "C:\a b".
        /// </summary>
        static String doubleQuote(String inString)
        {
            return "\"" + inString + "\"";
        }
        /// <summary>
        /// Queues a Ricoh installer run on a PixBackgroundWorker built with a null pool and returns
        /// at once. The worker downloads the content, fills in the placeholders, runs the installer
        /// with up to 25 minutes' wait, and replies through sendCommResponseRicoh; a failed
        /// download replies early instead.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void parseAndStartRequestRicoh(DevCommData data, proxyRicohArgs args)
        {
            try
            {
                PixBackgroundWorker bw =
                    new PixBackgroundWorker(null);

                bw.DoWork +=
                delegate (object? sender, DoWorkEventArgs eventArgs)
                {
                    string localFile = null;
                    string outputFilename = null;
                    string rspdata = string.Empty;
                    // Stays -1 unless the installer exits within the wait, so timeouts and start
                    // failures reply with -1.
                    int rspStatus = -1;
                    if (!String.IsNullOrEmpty(args.content))
                    {
                        // Copy Content file to temp dir
                        localFile = SecureTempManager.GetTempFileName();
                        // Only HttpRequestException is caught here. The reply then carries status
                        // 1234 and the message, and the worker returns without running the
                        // installer.
                        try
                        {
                            using (PixHttpClient httpClient =
                                PixHttpClient.Create("Default"))
                            {
                                System.Uri bodyUri = new System.Uri(args.content);
                                httpClient.DownloadFile(bodyUri, localFile);
                            }
                        }
                        catch (HttpRequestException ex)
                        {
                            Log.Error("DevCommManager(Ricoh): Could not get file: {0}, ex: {1}", args.content, ex.Message);
                            sendCommResponseRicoh(data, 1234, String.Format("DevCommManager(Ricoh): Could not get file: {0}, ex: {1}", args.content, ex.Message));
                            return;
                        }

                        // replace {0} with content file
                        int i = args.installerArgs.FindIndex(x => x == "{0}");
                        // FindIndex matches whole entries equal to "{0}". A result of 0 or -1
                        // leaves the list unchanged, so only an entry after the first position is
                        // replaced.
                        if (i > 0)
                            args.installerArgs[i] = localFile;
                    }

                    // The same rule applies to "{1}". The entry becomes a fresh temp file, and if
                    // that file exists after the run, its text becomes the reply data.
                    int outIdx = args.installerArgs.FindIndex(x => x == "{1}");
                    if (outIdx > 0)
                    {
                        outputFilename = SecureTempManager.GetTempFileName();
                        args.installerArgs[outIdx] = outputFilename;
                    }

                    // For example, the arguments -x and C:\t\in.dat give '"-x" "C:\t\in.dat" ',
                    // with a trailing space.
                    String command = String.Empty;

                    foreach (String s in args.installerArgs)
                    {
                        command += doubleQuote(s) + " ";
                    }

                    try
                    {
                        using (Process process = new Process())
                        {
                            // The executable path comes from DefaultValues.getCVRegistry("riExe").
                            // With UseShellExecute true, no output is captured, so the result
                            // comes only from the {1} file and the exit code.
                            process.StartInfo.FileName = DefaultValues.getCVRegistry("riExe");
                            process.StartInfo.Arguments = command;
                            process.StartInfo.UseShellExecute = true;
                            process.StartInfo.CreateNoWindow = false;
                            process.StartInfo.RedirectStandardOutput = false;
                            process.StartInfo.RedirectStandardError = false;

                            Log.Debug("DevCommManager(Ricoh): Installer started, output: {0}", outputFilename);

                            process.Start();
                            // Waits at most 25 minutes (25 * 60 * 1000 ms).
                            process.WaitForExit(25 * 60 * 1000);
                            Log.Debug("DevCommManager(Ricoh): Installer stopped, HasExited: {0}", process.HasExited);

                            // On timeout the process is killed and given 10 seconds to exit.
                            bool timedOut = !process.HasExited;
                            if (timedOut)
                            {
                                process.Kill();
                                process.WaitForExit(10000);
                            }

                            // The output file is read before the timeout exception is thrown, so a
                            // partial result still reaches the reply.
                            if (!string.IsNullOrEmpty(outputFilename) && File.Exists(outputFilename))
                                rspdata = File.ReadAllText(outputFilename);

                            if (timedOut)
                            {
                                throw new Exception("Timed out waiting for Ricoh installer to return");
                            }

                            // ExitCode is read only when the process ended on its own.
                            rspStatus = process.ExitCode;

                            Log.Debug("DevCommManager(Ricoh): Installer exitCode: {0}, read {1} bytes, data:\n {2}", rspStatus, rspdata.Length, rspdata);

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("DevCommManager(Ricoh): Exception: {0}",ex.Message);
                        // The exception text is appended after any output already read, separated
                        // by CRLF.
                        rspdata += "\r\n" + ex.Message;
                    }

                    // clean up
                    try
                    {
                        // Cleanup errors are ignored, so the reply below is still sent.
                        if (localFile != null)
                            File.Delete(localFile);
                    }
                    catch { }
                    try
                    {
                        if (outputFilename != null)
                            File.Delete(outputFilename);
                    }
                    catch { }

                    sendCommResponseRicoh(data, rspStatus, rspdata);
                };

                // Called on the DevComm thread before the worker starts. An exception from it or
                // from starting the worker is caught below and replied with status -1.
                UpgradeMgr.doRicohInstaller();
                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager(Ricoh): Parse and Start, Ex, cmdID: {0},  ex: {1}", data.reqId, ex.Message);
                sendCommResponseRicoh(data, -1, ex.Message);
            }
        }

        /// <summary>
        /// Returns the first line that contains "Error" (case-sensitive), searching the log file,
        /// then stdout, then stderr, and otherwise an empty string. For example, with a log that
        /// has no such line and stdout 'Step 1 ok\nError: device busy', the result is 'Error:
        /// device busy'. A line containing only lowercase "error" does not match.
        /// </summary>
        String findFujiFilmInstallerFirstError(String logFileContents, String stdOut, String stdErr)
        {
            String line;
            using (StringReader reader = new StringReader(logFileContents))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("Error"))
                        return line;
                }
            }

            using (StringReader reader = new StringReader(stdOut))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("Error"))
                        return line;
                }
            }

            using (StringReader reader = new StringReader(stdErr))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("Error"))
                        return line;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Looks at the first stdout line that contains "[error]" and parses its last
        /// space-separated token. For example, '[error] install failed 42' gives 42. '[error]
        /// failed' gives -1 after a FormatException, and stdout without such a line also gives -1.
        /// Later "[error]" lines are not examined.
        /// </summary>
        int findFujiFilmInstallerErrorCode(String stdOut)
        {
            String line;
            using (StringReader reader = new StringReader(stdOut))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("[error]"))
                    {
                        String[] result = line.Split(' ');
                        String str = result.Last();
                         try
                        {
                            return int.Parse(str);
                        }   
                        catch (FormatException)
                        {
                            Log.Error("Parse Error on line: {0}", line);
                            return -1;
                        }
                    }
                        
                }
            }
            return -1;
        }

        /// <summary>
        /// Runs on a plain BackgroundWorker. It downloads the zip from args.content, extracts it
        /// into a random folder under the temp path, runs installer\lib\addonAppTool.exe from there
        /// with up to 5 minutes' wait, and replies through sendCommResponseFujiFilm. It needs
        /// args.content, and the caller in sendCommRequest checks that first.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void parseAndStartRequestFujiFilm(DevCommData data, proxyFujiFilmArgs args)
        {
            try
            {
                BackgroundWorker bw =
                    new BackgroundWorker { WorkerReportsProgress = false, WorkerSupportsCancellation = false };

                // This event handler defines the work for the background thread
                // to perform when the Run Worker Async is called.
                bw.DoWork +=
                    delegate (object? sender, DoWorkEventArgs eventArgs)
                    {
                        String localDownloadfile = null;
                        String outputFilename = null;
                        String extractPath = null;
                        String rspdata = string.Empty;
                        int rspStatus = -1;
                        // Stays -1 unless the installer exits non-zero and stdout has a parsable
                        // '[error]' line.
                        int errorCode = -1;
                        if (!String.IsNullOrEmpty(args.content))
                        {
                            // Copy Content file to temp dir
                            localDownloadfile = SecureTempManager.GetTempFileName();
                            // Any download failure deletes the partial file, replies with status
                            // 1234 and errorCode 1234, and ends the work.
                            try
                            {
                                using (PixHttpClient httpClient =
                                    PixHttpClient.Create("Default"))
                                {
                                    System.Uri bodyUri = new System.Uri(args.content);
                                    httpClient.DownloadFile(bodyUri, localDownloadfile);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error("DevCommManager(FujiFilm): Could not get file: {0}, ex: {1}", args.content,
                                    ex.Message);
                                try { File.Delete(localDownloadfile); } catch { }
                                sendCommResponseFujiFilm(data, 1234, 1234, String.Format("DevCommManager(FujiFilm): Could not get file: {0}, ex: {1}", args.content, ex.Message));
                                return;
                            }
                            
                            try
                            {
                                // GetRandomFileName gives a fresh folder name, so each run
                                // extracts into its own folder.
                                extractPath = Path.Combine(SecureTempManager.GetTempPath(), Path.GetRandomFileName());
                                Directory.CreateDirectory(extractPath);

                                // If extraction fails, the zip and the folder are removed and the
                                // reply is -1, -1 with the exception text.
                                ZipFile.ExtractToDirectory(localDownloadfile, extractPath);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("DevCommManager(FujiFilm): Could not extract file: {0}, ex: {1}", localDownloadfile, ex.Message);
                                try { File.Delete(localDownloadfile); } catch { }
                                try { if (extractPath != null) Directory.Delete(extractPath, true); } catch { }
                                sendCommResponseFujiFilm(data, -1, -1, ex.Message);
                                return;
                            }


                            File.Delete(localDownloadfile); //delete zip temp file
                        }

                        // Here only "{0}" is a placeholder. It becomes a temp file that is read as
                        // the installer log when the exit code is non-zero. As with Ricoh, an
                        // entry at index 0 is not replaced.
                        int outIdx = args.installerArgs.FindIndex(x => x == "{0}");
                        if (outIdx > 0)
                        {
                            outputFilename = SecureTempManager.GetTempFileName();
                            args.installerArgs[outIdx] = outputFilename;
                        }

                        String command = String.Empty;

                        foreach (String s in args.installerArgs)
                        {
                            command += doubleQuote(s) + " ";
                        }

                        try
                        {
                            bool timedOut = false;
                            using (Process process = new Process())
                            {
                                // The executable path is relative to the extraction folder, so
                                // extraction must succeed before this point.
                                process.StartInfo.FileName = Path.Combine(extractPath, "installer\\lib\\addonAppTool.exe");
                                process.StartInfo.Arguments = command;

                                // UseShellExecute must be false for the stdout and stderr
                                // redirection set below.
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.CreateNoWindow = false;
                                process.StartInfo.RedirectStandardOutput = true;
                                process.StartInfo.RedirectStandardError = true;
                                string processStdOut = "";
                                // Lines arrive on other threads and are appended with a newline
                                // each. The final event at the end of the stream has null Data and
                                // adds an empty line.
                                process.OutputDataReceived += (dataRecvSender, e) =>
                                {
                                    processStdOut += e.Data;
                                    processStdOut += Environment.NewLine;
                                    return;
                                };
                                string processStdErr = "";
                                process.ErrorDataReceived += (dataRecvSender, e) =>
                                {
                                    processStdErr += e.Data;
                                    processStdErr += Environment.NewLine;
                                    return;
                                };


                                Log.Debug("DevCommManager(FujiFilm): Installer started, output: {0}",
                                    outputFilename);

                                // BeginOutputReadLine and BeginErrorReadLine can only be called
                                // after Start. Reading both streams keeps full pipes from stalling
                                // the installer.
                                process.Start();
                                process.BeginOutputReadLine();
                                process.BeginErrorReadLine();

                                // Waits at most 5 minutes. After a kill, the process gets 10 more
                                // seconds and the run is reported as a timeout.
                                if (!process.WaitForExit(5 * 60 * 1000))
                                {
                                    Log.Debug("DevCommManager(FujiFilm): Installer did not stop, killing it");
                                    process.Kill();
                                    process.WaitForExit(10000);
                                    timedOut = true;
                                }
                                else
                                {
                                    Log.Debug("DevCommManager(FujiFilm): Installer stopped, HasExited: {0}",
                                        process.HasExited);
                                }

                                if (timedOut)
                                {
                                    throw new Exception("Timed out waiting for FujiFilm installer to return");
                                }

                                // Exit code 0 counts as success and leaves rspdata empty and
                                // errorCode -1.
                                rspStatus = process.ExitCode;

                                if (rspStatus == 0)
                                {
                                    // Log additional information in case the installer was requested with add-on downloads from web
                                    int index = command.IndexOf("-d");
                                    // IndexOf finds "-d" anywhere in the quoted command, and the
                                    // text from that point onward is logged. For example, '"a"
                                    // "-d" "u" ' gives index 5 and logs '-d" "u" '.
                                    if(index > 0)
                                        Log.Info("DevCommManager(FujiFilm): plugin installation succesful with args ... {0}", command.Substring(index));
                                    else
                                        Log.Info("DevCommManager(FujiFilm): plugin installation succesful ");
                                }
                                else
                                {
                                    Log.Debug("DevCommManager(FujiFilm): Installer returned error {0}", rspStatus);

                                    // The log file is read only when the installer created it; a
                                    // read error leaves the contents empty.
                                    string outputFileContents = string.Empty;
                                    if (!string.IsNullOrEmpty(outputFilename) && File.Exists(outputFilename))
                                    {
                                        try
                                        {
                                            outputFileContents = File.ReadAllText(outputFilename);
                                            Log.Debug(
                                                "DevCommManager(FujiFilm): Installer log file contents:\n{0}",
                                                outputFileContents);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    Log.Debug("DevCommManager(FujiFilm): Installer stdout:\n{0}", processStdOut);
                                    Log.Debug("DevCommManager(FujiFilm): Installer stderr:\n{0}", processStdErr);

                                    // rspdata becomes the first 'Error' line, which is empty when
                                    // none is found.
                                    rspdata = findFujiFilmInstallerFirstError(outputFileContents, processStdOut, processStdErr);
                                    errorCode = findFujiFilmInstallerErrorCode(processStdOut);

                                    Log.Debug("DevCommManager(FujiFilm): First error message: {0}", rspdata);
                                }
                                Log.Debug("DevCommManager(FujiFilm): Installer exitCode: {0}, errorCode: {1} response:\n{2}", rspStatus, errorCode, rspdata);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("DevCommManager(FujiFilm): Exception: ", ex);
                            // The timeout or start exception is appended to rspdata; for a
                            // timeout, rspStatus is still -1.
                            rspdata += "\r\n" + ex.Message;
                        }

                        // clean up
                        try
                        {
                            // Each of the three cleanups ignores its own errors, so the reply
                            // below is sent even when a delete fails.
                            if (localDownloadfile != null)
                                File.Delete(localDownloadfile);
                        }
                        catch {}
                        try
                        {
                            if (outputFilename != null)
                                File.Delete(outputFilename);
                        }
                        catch { }
                        try
                        {
                            // Removes the extracted installer tree recursively.
                            if (extractPath != null)
                                Directory.Delete(extractPath, true);
                        }
                        catch { }

                        sendCommResponseFujiFilm(data, rspStatus, errorCode, rspdata);
                    };
                // Returns at once; the reply comes from the worker thread.
                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager(FujiFilm): Parse and Start, Ex, cmdID: {0},  ex: {1}", data.reqId, ex.Message);
                sendCommResponseFujiFilm(data, -1, -1, ex.Message);
            }
        }

        /// <summary>
        /// Instance entry point. It uses the pool created by DevCommManagerRun and this manager's
        /// sendCommResponseBrother.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void parseAndStartRequestBrother(DevCommData data, ProxyBrotherArgsDto requestDto)
        {
            parseAndStartRequestBrother(data, requestDto, _brotherSingleThreadPool, this.sendCommResponseBrother);
        }

        /// <summary>
        /// Queues one Brother install on the given single-thread pool, so Brother requests run one
        /// after another and off the DevComm thread. If queueing fails, an error DTO carrying the
        /// request's txId is sent at once through sendCommResponse.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static void parseAndStartRequestBrother(DevCommData data, ProxyBrotherArgsDto requestDto, PixThreadPool singleThreadPool, DelegateSendCommResponseBrother sendCommResponse)
        {
            try
            {
                PixBackgroundWorker brotherBackgroundWorker = new PixBackgroundWorker(singleThreadPool);

                // Callback : This event handler defines the work for the background thread
                // to perform when the Run Worker Async is called.
                brotherBackgroundWorker.DoWork +=
                    delegate (object? sender, System.ComponentModel.DoWorkEventArgs eventArgs)
                    {
                        doRequestBrother(data, requestDto, sendCommResponse);
                    };

                brotherBackgroundWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                String msg = "Failed to enqueue Brother installation action, data.reqId=" + data.reqId.ToString() + ", exception=" + ex.Message;
                Log.Error(msg);

                ProxyRspBrotherDto responseDto = new ProxyRspBrotherDto(data.txId);
                responseDto.Error(msg,"parseAndStartRequestBrother");
                sendCommResponse(data, responseDto);
            }
        }

        /// <summary>
        /// Runs on the Brother pool thread. It creates a temp directory that is removed on dispose,
        /// has BrotherMdt obtain its installer and fill responseDto, and then sends responseDto
        /// whether the request succeeded or was marked as an error.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void doRequestBrother(DevCommData data, ProxyBrotherArgsDto requestDto, DelegateSendCommResponseBrother sendCommResponse)
        {
            ProxyRspBrotherDto responseDto = new ProxyRspBrotherDto(data.txId);

            try
            {
                // create a temporary folder automatically removed when disposing it
                using (TempDir tempDir = BrotherMdt.GetNewTempDirForInstallRequest()) 
                {
                    BrotherMdt brotherMdt = new BrotherMdt(tempDir, requestDto);

                    brotherMdt.ObtainBrotherMdtInstaller();

                    // ObtainBrotherMdtInstaller is called before DoRequest on the same BrotherMdt,
                    // while tempDir still exists.
                    brotherMdt.DoRequest(responseDto);
                }
            }
            catch (Exception ex)
            {
                String msg = "Failed with unexpected exception, data.reqId=" + data.reqId.ToString() + ", exception=" + ex.Message;
                Log.Error(msg);
                // The exception is recorded in the DTO instead of being rethrown, so the caller
                // still gets a response.
                responseDto.Error(msg, "doRequestBrother");
            }

            sendCommResponse(data, responseDto);
        }

        /// <summary>
        /// Serializes the DTO once. It goes to the callback with OK when the request has both a
        /// taskId and a callback, and otherwise to the proxy with the stored server context.
        /// Brother requests from sendCommRequest have no taskId, so they take the proxy path.
        /// Failures are only logged.
        /// </summary>
        private void sendCommResponseBrother(DevCommData data, ProxyRspBrotherDto responseDto)
        {
            try
            {
                String serializedResponseDto = SerializeObjectToJson(responseDto);
                if (!String.IsNullOrEmpty(data.taskId) && data.cb != null)
                {
                    Log.Info("DevCommManager(Brother): SendResult to callback, TaskId: " + data.taskId);

                    data.cb(data.taskId, DefaultValues.ErrorCodes.OK, serializedResponseDto);
                }
                else
                {
                    Log.Info("DevCommManager(Brother): SendResult to proxy, exitCode:" + responseDto.exitCode.ToString() + ", srvCtx: " + data.svrContext);
                    proxy.sendData(data.svrContext, serializedResponseDto);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager(Brother): SendResult, failure, exception=" + ex.Message);
            }

        }

        /// <summary>
        /// Thin wrappers over Newtonsoft.Json with default settings, used here for the Brother
        /// DTOs.
        /// </summary>
        internal static string SerializeObjectToJson<T>(T dto)
        {return JsonConvert.SerializeObject(dto);}
        internal static T? DeserializeObjectFromJson<T>(string json)
        {return JsonConvert.DeserializeObject<T>(json);}

        /// <summary>
        /// Handles a proxy message: splits it with getInternalCommand and dispatches on cmd.
        /// DEVCOMM and DEVCOMM_RETRIEVE_FILE take the synchronous HTTP path through the requests
        /// list; installer commands start background work and return. Returns false for empty JSON,
        /// an unsplittable message, missing args or an exception. Unknown commands and skipped
        /// installs still return true.
        /// </summary>
        private bool sendCommRequest(DevCommEvent evt)
        {
            DevCommData data = null;
            try
            {
                if (string.IsNullOrEmpty(evt.JSON))
                {
                    Log.Debug("DevCommManager: sendCommRequest, no JSON");
                    return false;
                }

                data = getInternalCommand(evt.JSON);

                // A null args covers a command JSON without an args field.
                if (data == null || data.args == null)
                {
                    Log.Debug("DevCommManager: sendCommRequst, no data");
                    return false;
                }
                switch (data.cmd)
                {
                    case "DEVCOMM":
                        proxyArgs? arg = JsonConvert.DeserializeObject<proxyArgs>(data.args);

                        // A DEVCOMM without url gets no reply at all.
                        data.pArgs = arg;

                        // Create a new request and send it to Device
                        if (!String.IsNullOrEmpty(arg.url))
                        {
                            // Out-of-range timeouts fall back to 60000 ms. For example, 50 and
                            // 150000 become 60000, while 90000 is kept. Since devRequest itself
                            // accepts up to 1200000, this case caps DEVCOMM at 120000.
                            if ((arg.timeoutMs < 100) || ( arg.timeoutMs > 120000))
                                arg.timeoutMs = 60000;


                            Log.Debug("DevCommManager(DEVCOMM): url: {0}, txId: {1}, timeout: {2}", arg.url, data.txId, arg.timeoutMs);

                            // Added before the send, so the CommResponse event that devRequest
                            // queues can find it by reqId.
                            requests.Add(data);
                            errorDetails status = parseAndSendRequest(data.reqId, arg);

                            // A non-null status means no CommResponse event will follow, so the
                            // error reply is sent here.
                            if (status != null)
                            {
                                sendCommResponse(data, status);
                            }
                        }
                        break;
                    case "DEVCOMM_RICOH":
                        proxyRicohArgs riArgs = JsonConvert.DeserializeObject<proxyRicohArgs>(data.args);

                        // content is a string, so Count() logs its length in characters.
                        if (riArgs.content != null)
                            Log.Debug("DevCommManager(DEVCOMM_RICOH): InstArgs {0}, Body: {1}, txId: {2}", riArgs.installerArgs.Count(), riArgs.content.Count(), data.txId);
                        else
                            Log.Debug("DevCommManager(DEVCOMM_RICOH): InstArgs {0}, txId: {1}", riArgs.installerArgs.Count(), data.txId);

                        if (OperatingSystem.IsWindows())
                            parseAndStartRequestRicoh(data, riArgs);
                        else
                            Log.Error("DevCommManager(DEVCOMM_RICOH): This command is not supported on this platform.");
                        break;
                    case "DEVCOMM_FF_INST":
                        proxyFujiFilmArgs ffInstArgs = JsonConvert.DeserializeObject<proxyFujiFilmArgs>(data.args);
                        // Without content there is no zip to install from, so the command is only
                        // logged and no reply is sent.
                        if (ffInstArgs.content != null)
                        {
                            Log.Debug("DevCommManager(DEVCOMM_FF_INST): InstArgs {0}, Body: {1}, txId: {2}",
                                ffInstArgs.installerArgs.Count(), ffInstArgs.content.Count(), data.txId);

                            if (OperatingSystem.IsWindows())
                                parseAndStartRequestFujiFilm(data, ffInstArgs);
                            else
                                Log.Error("DevCommManager(DEVCOMM_FF_INST): This command is not supported on this platform.");
                        }
                        else
                        {
                            Log.Warning("No  Action. DevCommManager(DEVCOMM_FF_INST) without argument. : InstArgs {0}, txId: {1}",
                                ffInstArgs.installerArgs.Count(), data.txId);
                        }
                        break;
                    case "DEVCOMM_BR_INST":
                        ProxyBrotherArgsDto proxyBrotherArgsDto = DeserializeObjectFromJson<ProxyBrotherArgsDto>(data.args);
                        // Both a downloadUrl and non-empty data are required; an incomplete DTO is
                        // logged as an error and gets no reply.
                        Boolean brDownloadUrlPresent = !String.IsNullOrEmpty(proxyBrotherArgsDto.downloadUrl);
                        Boolean brDataPresent = proxyBrotherArgsDto.data != null && proxyBrotherArgsDto.data.Length > 0;
                        String brLogLine = "txId=" + data.txId + ", installerArgs.Count=" + proxyBrotherArgsDto.installerArgs.Count 
                                                                             + ",  brDownloadUrlPresent=" + brDownloadUrlPresent.ToString() + ", brDataPresent=" + brDataPresent.ToString();
                        if (brDownloadUrlPresent && brDataPresent)
                        {
                            Log.Debug("DevCommManager(DEVCOMM_BR_INST): " + brLogLine);

                            if (OperatingSystem.IsWindows())
                                this.parseAndStartRequestBrother(data, proxyBrotherArgsDto);
                            else
                                Log.Error("DevCommManager(DEVCOMM_BR_INST): This command is not supported on this platform.");
                        }
                        else
                        {
                            Log.Error("No  Action. DevCommManager(DEVCOMM_BR_INST) incomplete ProxyBrotherArgsDto: " + brLogLine);
                        }
                        break;

                    case "DEVCOMM_RETRIEVE_FILE":
                        // Fetches a document from the device and uploads it to cloud storage
                        // instead of returning it. isFileUploadResponse is forced on, so
                        // devRequest writes the body to a temp file and uploads it to uploadLink.
                        proxyArgs? getFileArgs = JsonConvert.DeserializeObject<proxyArgs>(data.args);
                        
                        data.pArgs = getFileArgs;
                        // Only 0 is replaced here, with 60000. Other values go unchanged to
                        // devRequest, which turns values below 100 or above 1200000 into 1200000.
                        // For example, 300000 stays 300000 and -1 becomes 1200000.
                        if (getFileArgs.timeoutMs == 0) getFileArgs.timeoutMs = 60000;
                        getFileArgs.isFileUploadResponse = true;

                        Log.Debug("DevCommManager(DEVCOMM_RETRIEVE_FILE): url: {0}, txId: {1}, timeout: {2}", getFileArgs.url, data.txId, getFileArgs.timeoutMs);

                        requests.Add(data);
                        errorDetails getFileStatus = parseAndSendRequest(data.reqId, getFileArgs);

                        if (getFileStatus != null)
                        {
                            sendCommResponse(data, getFileStatus);
                        }
                        break;
                    default:
                        Log.Debug("DevCommManager({0}): UNKNOWN COMMAND", data.cmd);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager: Ex, cmd: {0},  ex: {1}", data.cmd, ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles a task queued by DevCommRequest(taskId, ...). The event JSON is the proxyArgs
        /// itself and there is no server context. cmd is set to "DEVCOMM_TASK" so that
        /// handleCommResponse and sendCommResponse answer through the callback.
        /// </summary>
        private bool sendCommRequestTask(DevCommEvent evt)
        {
            DevCommData data = new DevCommData();

            try
            {
                if (string.IsNullOrEmpty(evt.JSON))
                {
                    Log.Debug("DevCommManager: sendCommRequestTask, no JSON");
                    return false;
                }

                data.cmd = "DEVCOMM_TASK";
                data.args = evt.JSON;
                data.taskId = evt.taskId;
                data.cb = evt.cb;

                proxyArgs arg = JsonConvert.DeserializeObject<proxyArgs>(data.args);
                data.pArgs = arg;

                // Same 100..120000 range and 60000 fallback as DEVCOMM.
                if ((arg.timeoutMs < 100) || (arg.timeoutMs > 120000))
                    arg.timeoutMs = 60000;


                Log.Debug("DevCommManager(DEVCOMM): url: {0}, taskId: {1}, timeout: {2}", arg.url, evt.taskId, arg.timeoutMs);

                requests.Add(data);
                errorDetails status = parseAndSendRequest(data.reqId, arg);

                if (status != null)
                {
                    sendCommResponse(data, status);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManagerTask: ex: {0}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Task form of DEVCOMM_RICOH. The event JSON is the proxyRicohArgs, and the taskId plus
        /// callback make sendCommResponseRicoh reply through the callback, with the task id as
        /// txId.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private bool sendCommRequestTaskRicoh(DevCommEvent evt)
        {
            DevCommData data = new DevCommData();

            try
            {
                if (string.IsNullOrEmpty(evt.JSON))
                {
                    Log.Debug("DevCommManager: sendCommRequestRicohTask, no JSON");
                    return false;
                }

                data.cmd = "DEVCOMM_RICOH_TASK";
                data.args = evt.JSON;
                data.taskId = evt.taskId;
                data.cb = evt.cb;

                proxyRicohArgs riArgs = JsonConvert.DeserializeObject<proxyRicohArgs>(data.args);

                if (riArgs.content != null)
                {
                    Log.Debug("DevCommManager(DEVCOMM_RICOH): InstArgs {0}, Body: {1}, taskID: {2}",
                        riArgs.installerArgs.Count(), riArgs.content.Count(), data.taskId);

                }
                else
                {
                    Log.Debug("DevCommManager(DEVCOMM_RICOH): InstArgs {0}, taskId: {1}",
                        riArgs.installerArgs.Count(), data.taskId);

                }
                parseAndStartRequestRicoh(data, riArgs);
                }
            catch (Exception ex)
            {
                Log.Error("DevCommManagerRicohTask: ex: {0}", ex.Message);
                return false;
            }
            return true;
        }
        // Handles Response messages from HTTP requests done
        private void handleCommResponse(DevCommEvent evt)
        {
            // Events without a response object are ignored.
            if (evt.rsp == null) return;


            try
            {
                // The reqId match ties the response to its DevCommData. When no entry exists,
                // because it was already answered or never added, the event is logged and dropped.
                DevCommData data = requests.Find(r => r.reqId == evt.rsp.reqId);

                if (data == null)
                {
                    Log.Error("DevCommManager: SendResult, req not found: {0}", evt.rsp.reqId);
                    return;
                }

                // Removed before replying, so another response with the same reqId finds nothing
                // to forward.
                requests.Remove(data);

                // Copies the device response as it is; headers are null when devRequest failed
                // before a response arrived.
                proxyRsp rp = new proxyRsp();
                rp.txId = data.txId;
                rp.isBinaryResponse = evt.rsp.isBinaryResponse;
                rp.status = evt.rsp.StatusCode;
                rp.data = evt.rsp.response;
                rp.exceptionData = evt.rsp.exceptionData;
                rp.lastURL = evt.rsp.lastURL;
                rp.headers = evt.rsp.headers;

                string jsonResp = JsonConvert.SerializeObject(rp);

                if (testing)
                    Log.Debug("DevCommManager: Sendresult, data:\n {0}", jsonResp);

                if (data.cmd == "DEVCOMM_TASK")
                {
                    // Response for a Task, send with Callback
                    Log.Info("DevCommManager: Sendresult, sending, taskId: {0}", data.taskId);

                    // -1 is set only when devRequest or devRequestMulti caught an exception. Every
                    // HTTP status, including 401 or 500, is reported to the task as OK, with the
                    // status inside the JSON.
                    if (rp.status == -1)
                    {
                        data.cb(data.taskId, DefaultValues.ErrorCodes.REQUEST_NOT_EXECUTED, jsonResp);
                    }
                    else
                    {
                        data.cb(data.taskId, DefaultValues.ErrorCodes.OK, jsonResp);
                    }
                }
                else
                {
                    // Response for Proxy, send with Proxy, append server context
                    Log.Info("DevCommManager: Sendresult, sending, srvCtx: {0}", data.svrContext);

                    // svrContext is the original context JSON, sent back unchanged with the reply.
                    proxy.sendData(data.svrContext, jsonResp);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager: SendResult, ex: {0}", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Failure description embedded in replies. exceptionStatus holds an HTTP status name when
        /// one is known, and lastURL holds the URL involved.
        /// </summary>
        public class errorDetails
        {
            public string deviceMessage;
            public string exceptionMessage;
            public string exceptionType;
            public string exceptionStatus;
            public string lastURL;
            public errorDetails(string _exMsg, string _exType, string _exStatus, string _devMsg, string _lastURL)
            {
                this.exceptionMessage = _exMsg;
                this.exceptionType = _exType;
                this.exceptionStatus = _exStatus;
                this.deviceMessage = _devMsg;
                this.lastURL = _lastURL;
            }
        }
        /// <summary>
        /// Outcome of one devRequest or devRequestMulti call, carried back to the DevComm thread in
        /// a CommResponse event. StatusCode is the HTTP status, or -1 after an exception. wsId is
        /// filled from WSConfigInfo.WSUId when the object is built.
        /// </summary>
        public class devResponse
        {
            public int reqId;
            public Boolean isBinaryResponse;
            public string response;
            public errorDetails exceptionData;
            public int StatusCode;
            public string wsId;
            public string lastURL;
            public Dictionary<String, String[]> headers;
            public devResponse(int _reqId, Boolean _isBin, string _rsp, errorDetails _exData, int _status, Dictionary<String, String[]> _headers, string _lastURL)
            {
                this.reqId = _reqId;
                this.isBinaryResponse = _isBin;
                this.response = _rsp;
                this.exceptionData = _exData;
                this.StatusCode = _status;
                this.headers = _headers;
                this.lastURL = _lastURL;
                this.wsId = WSConfigInfo.WSUId;
            }
        }
        /// <summary>
        /// Error reply for requests whose parseAndSendRequest returned errorDetails. It has status
        /// -1, the exception message as data and no headers. Tasks receive SEND_FAILED through the
        /// callback, and proxy requests go to proxy.sendData.
        /// </summary>
        private void sendCommResponse(DevCommData data, errorDetails err)
        {
            try
            {
                // Removed first, so a later CommResponse with the same reqId finds no entry to
                // forward.
                requests.Remove(data);

                // Build a Result with error
                proxyRsp rp = new proxyRsp();
                rp.txId = data.txId;
                rp.status = -1;
                rp.data = err.exceptionMessage;
                rp.exceptionData = err;
                rp.lastURL = err.lastURL;
                rp.headers = null;

                string jsonResp = JsonConvert.SerializeObject(rp);

                if (data.cmd == "DEVCOMM_TASK")
                {
                    Log.Info("DevCommManager: Sendresult, failure, sending, taskId: {0}", data.taskId);
                    data.cb(data.taskId, DefaultValues.ErrorCodes.SEND_FAILED, jsonResp);
                }
                else
                {
                    Log.Info("DevCommManager: Sendresult, failure, sending, srvCtx: {0}", data.svrContext);
                    proxy.sendData(data.svrContext, jsonResp);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager: SendResult, failure, ex: {0}", ex.Message);
                return;
            }
        }

        /// <summary>
        /// cc is the installer exit code, -1, or 1234 after a failed download. The callback
        /// receives OK whatever cc is, so the task must read status inside the JSON.
        /// </summary>
        private void sendCommResponseRicoh(DevCommData data, int cc, string rspData)
        {
            try
            {
                string jsonResp = null;

                proxyRspRicoh? rp = new proxyRspRicoh();

                // Ricoh requests from sendCommRequest have no taskId and take the proxy path;
                // requests from sendCommRequestTaskRicoh carry both a taskId and a callback.
                if (!string.IsNullOrEmpty(data.taskId) && data.cb != null)
                {
                    // Response for a Task, send with Callback
                    rp.txId = data.taskId;
                    rp.status = cc;
                    rp.data = rspData;

                    jsonResp = JsonConvert.SerializeObject(rp);

                    Log.Info("DevCommManager(Ricoh): Sendresult, TaskId: {0}", data.taskId);

                    data.cb(data.taskId, DefaultValues.ErrorCodes.OK, jsonResp);
                }
                else
                {
                    // Response for Proxy, send with Proxy, append server context
                    rp.txId = data.txId;
                    rp.status = cc;
                    rp.data = rspData;

                    jsonResp = JsonConvert.SerializeObject(rp);

                    Log.Info("DevCommManager(Ricoh): Sendresult, srvCtx: {0}", data.svrContext);

                    proxy.sendData(data.svrContext, jsonResp);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager(Ricoh): SendResult, failure, ex: {0}", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Same routing as sendCommResponseRicoh, with errorCode added to the reply. rspStatus is
        /// the exit code or -1, and both values are 1234 after a failed download.
        /// </summary>
        private void sendCommResponseFujiFilm(DevCommData data, int rspStatus, int errorCode, string rspData)
        {

            try
            {
                string jsonResp = null;

                proxyRspFujifilm? rp = new proxyRspFujifilm();

                if (!string.IsNullOrEmpty(data.taskId) && data.cb != null)
                {
                    // Response for a Task, send with Callback
                    rp.txId = data.taskId;
                    rp.status = rspStatus;
                    rp.errorCode = errorCode;
                    rp.data = rspData;

                    jsonResp = JsonConvert.SerializeObject(rp);

                    Log.Info("DevCommManager(FujiFilm): SendResult, TaskId: {0}", data.taskId);

                    data.cb(data.taskId, DefaultValues.ErrorCodes.OK, jsonResp);
                }
                else
                {
                    // Response for Proxy, send with Proxy, append server context
                    rp.txId = data.txId;
                    rp.status = rspStatus;
                    rp.errorCode = errorCode;
                    rp.data = rspData;

                    jsonResp = JsonConvert.SerializeObject(rp);

                    Log.Info("DevCommManager(FujiFilm): SendResult, status:{0}, errorCode: {1}, srvCtx: {2}", rp.status, rp.errorCode, data.svrContext);

                    proxy.sendData(data.svrContext, jsonResp);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevCommManager(FujiFilm): SendResult, failure, ex: {0}", ex.Message);
                return;
            }
        }

        /// <summary>
        /// Registers the handler setup under DevCommunication_HttpClientFactoryName once; later
        /// calls find it registered and do nothing. The handler decompresses gzip and deflate, uses
        /// the SSL protocols from DefaultValues, keeps no cookies, and applies proxy settings
        /// through HttpProxyInfoUtils.
        /// </summary>
        private static void EnsureDevCommHttpHandlerIsRegistered()
        {
            if (! PixHttpClient.IsHttpHandlerConfiguratorRegistered(DevCommunication_HttpClientFactoryName))
            {
                    PixHttpClient.RegisterHttpHandlerConfigurator(
                        DevCommunication_HttpClientFactoryName, 
                        delegate (SocketsHttpHandler socketsHttpHandler)
                        {
                            socketsHttpHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
    
                            socketsHttpHandler.SslOptions.EnabledSslProtocols = DefaultValues.EnabledSslProtocols;
                            socketsHttpHandler.SslOptions.RemoteCertificateValidationCallback =
                                (sender /* the HttpRequestMessage */,
                                certificate  /* type is X509Certificate2 */,
                                chain /* type is X509Chain */,
                                sslPolicyErrors /* type is SslPolicyErrors */) =>
                                {
                                    return true;
                                };

                            socketsHttpHandler.UseCookies = false;
                            HttpProxyInformation.HttpProxyInfoUtils.ConfigureHttpHandler(socketsHttpHandler);
                        });
            }
        }

        // Performs HTTP request ( and place response to an event )
        // contentType specified correct mimeType for XPS and JPEG (upload pages from device)
        public static void devRequest(int reqID, String URL, String contentType, 
                                            Stream contentStream,
                                            String method,
                                            Dictionary<string, string> headers,
                                            Boolean isBinaryResponse,
                                            Boolean isFileUploadResponse,
                                            int timeoutMs)
        {
            // Sends one request synchronously and always ends by queueing a CommResponse event,
            // whether the device answered or an exception was caught. For file-upload responses,
            // the caller must already have added the DevCommData to requests, as sendCommRequest
            // does.
            Log.Debug("DevRequest: ReqID = {0}, URL = {1}, method = {2}", reqID, URL, method);

            devResponse response = null;

            try
            {
                EnsureDevCommHttpHandlerIsRegistered();

                try
                {
                    System.Uri devURI = new System.Uri(URL);
                    using (PixHttpClient httpClient = PixHttpClient.Create(DevCommunication_HttpClientFactoryName))
                    {
                        HttpStatusCode statusCode;

                        // Timeouts below 100 ms or above 1200000 ms (20 minutes) become 1200000.
                        // For example, 0 becomes 1200000 and 60000 is kept.
                        if ((timeoutMs < 100) || (timeoutMs > 1200000))
                            timeoutMs = 1200000;
                        httpClient.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                        
                        using (HttpRequestMessage requestMessage = new HttpRequestMessage(new HttpMethod(method), devURI))
                        {
                            // Content-Type, User-Agent and Accept from the caller's headers are
                            // held back and applied below rather than added directly; the name
                            // match ignores case.
                            string overrideContentType = null;
                            string overrideUserAgent = null;
                            string overrideAccept= null;
                            if (headers != null)
                            {
                                foreach (var h in headers)
                                {
                                    if (testing)
                                        Log.Debug("DevRequest: **TEST** Req hdr: {0} = {1}", h.Key, h.Value);
                                    if (h.Key.Equals("Content-Type", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        overrideContentType = h.Value;
                                        continue;
                                    }
                                    else if (h.Key.Equals("User-Agent", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        overrideUserAgent = h.Value;
                                        continue;
                                    }
                                    else if (h.Key.Equals("Accept", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        overrideAccept = h.Value;
                                        continue;
                                    }
                                    else if (!string.IsNullOrEmpty(h.Key) && !string.IsNullOrEmpty(h.Value))
                                    {
                                        // Other headers are added only when both the name and the
                                        // value are non-empty.
                                        requestMessage.Headers.Add(h.Key, h.Value);
                                    }
                                }
                            }
                            // Defaults: the User-Agent from UserAgentValueForSrv, and
                            // application/octet-stream for Accept.
                            if (overrideUserAgent == null)
                                overrideUserAgent = UserAgentValueForSrv;

                            requestMessage.Headers.Add("User-Agent", overrideUserAgent);


                            if (overrideAccept == null)
                                overrideAccept = "application/octet-stream";

                            requestMessage.Headers.Add("Accept", overrideAccept);

                            // A body is attached only when a stream exists and the method is not
                            // GET (compared case-insensitively); a stream passed with GET is not
                            // sent.
                            if (contentStream != null && string.Compare(method, "GET", true) != 0)
                            {
                                string curContentType = overrideContentType;
                                if (curContentType == null && !string.IsNullOrEmpty(contentType))
                                    curContentType = contentType; // use the contentType (argument of devRequest method) if there is a content to send and no override from header

                                StreamContent streamContent = new StreamContent(contentStream);
                                if(!string.IsNullOrEmpty(curContentType)) // StreamContent would use "application/octet-stream" if not otherwise specified
                                    streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(curContentType);
                                requestMessage.Content = streamContent;
                                // -1 is logged when the stream cannot report its length.
                                long contentLength = -1;
                                try
                                {
                                    contentLength = contentStream.Length;
                                }
                                catch { /* if the contentStream does not support the Length property e.g. MemoryStream or CryptoStream */ }
                                
                                Log.Debug("DevRequest: ReqID = {0}, {1}ing {2} bytes as content '{3}'", reqID, /* what is "being send" */ method, contentLength, (curContentType!=null) ? curContentType : "unknown");
                            }

                            // A blocking Send, so the DevComm thread waits here until the device
                            // answers or the timeout ends.
                            using (HttpResponseMessage responseMessage = httpClient.Send(requestMessage))
                            {
                                statusCode = responseMessage.StatusCode;

                                Log.Debug("DevRequest: ReqID = {0}, Response status = {1}", reqID, statusCode);

                                // Response, trailing and content headers are merged into one
                                // dictionary. Add throws on a name already present, and that
                                // exception is reported through the outer catch with status -1.
                                Dictionary<String, String[]> wsHeaders = new Dictionary<String, String[]>();

                                foreach (KeyValuePair<string, IEnumerable<string>> h in responseMessage.Headers)
                                {
                                    if (testing)
                                    {
                                        foreach (String hv in h.Value)
                                            Log.Debug("DevRequest: **TEST** Rsp hdr: {0} = {1}", h.Key, hv);
                                    }

                                    wsHeaders.Add(h.Key, h.Value.ToArray());
                                }

                                foreach (KeyValuePair<string, IEnumerable<string>> h in responseMessage.TrailingHeaders)
                                {
                                    if (testing)
                                    {
                                        foreach (String hv in h.Value)
                                            Log.Debug("DevRequest: **TEST** Rsp trailing-hdr: {0} = {1}", h.Key, hv);
                                    }

                                    wsHeaders.Add(h.Key, h.Value.ToArray());
                                }

                                if (responseMessage.Content != null)
                                {
                                    foreach (KeyValuePair<string, IEnumerable<string>> h in responseMessage.Content.Headers)
                                    {
                                        if (testing)
                                        {
                                            foreach (String hv in h.Value)
                                                Log.Debug("DevRequest: **TEST** Rsp content-hdr: {0} = {1}", h.Key, hv);
                                        }

                                        wsHeaders.Add(h.Key, h.Value.ToArray());
                                    }
                                }

                                string bodyContent = null;

                                switch (statusCode)
                                {
                                    case HttpStatusCode.OK:
                                    case HttpStatusCode.Created:
                                        // The body is not returned. It is written through
                                        // PixEncryptorStream into a temp file, read back through
                                        // PixDecryptorStream, and uploaded with PUT. The reply has
                                        // null data, the device status, and errorDetails only if
                                        // the upload failed.
                                        if (isFileUploadResponse)
                                        {

                                            errorDetails err = null;

                                            // Get content and upload it to designated destination ( cloud store )
                                            string localFilePath = SecureTempManager.GetTempFileName();

                                            // AES is used unless scanned-document encryption is
                                            // disabled in DefaultValues; in that case the same
                                            // streams are used with PixEncryptionType.None.
                                            PixEncryptionType encryptionType = DefaultValues.getDisableScannedDocumentEncryption() ? PixEncryptionType.None : PixEncryptionType.AES;

                                            // One-time passphrase for the temporary file
                                            string passphrase = Guid.NewGuid().ToString();

                                            if (encryptionType == PixEncryptionType.None)
                                            {
                                                Log.Debug("DevRequest: Downloadig scanned document from device into temp file: {0}",localFilePath);
                                            }
                                            else
                                            {
                                                Log.Debug("DevRequest: Downloadig scanned document from device into encrypted temp file: {0}", localFilePath);
                                            }

                                            // origSize is the value EncryptStream returns, and it
                                            // is passed as the upload length.
                                            long origSize = 0L;
                                            using(FileStream encryptedFileStreamIn = new FileStream(localFilePath, System.IO.FileMode.OpenOrCreate))
                                            {
                                                using(PixEncryptorStream encryptorStreamIn = new PixEncryptorStream(encryptedFileStreamIn, passphrase, encryptionType))
                                                {
                                                    origSize = encryptorStreamIn.EncryptStream(responseMessage.Content.ReadAsStream(), 1048576UL);
                                                }
                                            }

                                            Log.Debug("DevRequest: File downloaded, original size: {0}", origSize);
                                            
                                            ServerComm.srvResponse upResp = null;

                                            // The DevCommData must already be in requests; its
                                            // pArgs provide uploadLink, uploadHeaders and
                                            // storeType.
                                            DevCommData rec = requests.Find(r => r.reqId == reqID);


                                            // storeType "AZURE_BLOB_STORAGE" selects the Azure
                                            // upload; any other value, null included, uses the
                                            // AWS/Google upload.
                                            if (rec.pArgs.storeType == "AZURE_BLOB_STORAGE")
                                            {
                                                using (FileStream encryptedFileStreamOut = new FileStream(localFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                                {
                                                    using (PixDecryptorStream decryptorStreamOut = new PixDecryptorStream(encryptedFileStreamOut, passphrase, encryptionType))
                                                    {
                                                        upResp = ServerComm.srvUploadFileAzure(rec.pArgs.uploadLink, rec.pArgs.uploadHeaders, decryptorStreamOut, origSize, "PUT");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                using (FileStream encryptedFileStreamOut = new FileStream(localFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                                {
                                                    using (PixDecryptorStream decryptorStreamOut = new PixDecryptorStream(encryptedFileStreamOut, passphrase, encryptionType))
                                                    {
                                                        upResp = ServerComm.srvUploadFileAWSorGoogle(rec.pArgs.uploadLink, rec.pArgs.uploadHeaders, decryptorStreamOut, origSize, "PUT");
                                                    }
                                                }
                                            }

                                            // Any upload status other than 200 or 201 becomes an
                                            // "UPLOAD FAILED" error with the status name and the
                                            // upload link.
                                            if (upResp.StatusCode != HttpStatusCode.OK && upResp.StatusCode != HttpStatusCode.Created)
                                            {
                                                Log.Warning("DevRequest: File upload to cloud failed. StatusCode is {0}", upResp.StatusCode);

                                                err = new errorDetails("UPLOAD FAILED", null, upResp.StatusCode.ToString(), null, rec.pArgs.uploadLink);

                                            }
                                            else
                                            {
                                                Log.Debug("DevRequest: File uploaded to cloud.");
                                            }

                                            // Debug feature: keep all the scanned documents in the TEMP directory instead of removing them after they were sent to the cloud
                                            if (DefaultValues.getKeepScannedDocumentsAfterUpload())
                                            {
                                                Log.Debug("DevCommCB: Should remove temp file {0}, but keeping it for debug purposes.", localFilePath);
                                            }
                                            else
                                            {
                                                Log.Debug("DevCommCB: Removing temp file {0}", localFilePath);
                                                File.Delete(localFilePath);
                                            }

                                            response = new devResponse(reqID, isBinaryResponse, null, err, (int)statusCode, wsHeaders, null);
                                        }
                                        else
                                        {
                                            // Binary bodies are copied into memory and
                                            // base64-encoded for the JSON reply; text bodies are
                                            // read as a string.
                                            if (isBinaryResponse)
                                            {
                                                bodyContent = null;
                                                using (MemoryStream ms = new MemoryStream())
                                                {
                                                    // read binary data
                                                    System.IO.Stream httpResponseStream = responseMessage.Content.ReadAsStream();
                                                    httpResponseStream.CopyTo(ms);
                                                    ms.Seek(0, SeekOrigin.Begin);

                                                    byte[] resp = ms.ToArray();
                                                    if (testing) Log.Debug("DevRequest: **TEST** Rsp binary data len: {0}", resp.Length);

                                                    // convert to Base64 string
                                                    bodyContent = Convert.ToBase64String(resp, 0, resp.Length);
                                                }
                                            }
                                            else
                                            {
                                                // read any textual kind of content
                                                bodyContent = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                                if (testing)
                                                    Log.Debug("DevRequest: **TEST** Rsp data: {0}", bodyContent);
                                            }

                                            response = new devResponse(reqID, isBinaryResponse, bodyContent, null, (int)statusCode, wsHeaders, null);
                                        }
                                        break;
                                    case HttpStatusCode.NoContent:
                                    case HttpStatusCode.NotModified:
                                    case HttpStatusCode.Unauthorized:
                                    case HttpStatusCode.Forbidden:
                                    case HttpStatusCode.InternalServerError:
                                    case HttpStatusCode.ServiceUnavailable:
                                    // Every status other than 200 and 201 lands here. The body is
                                    // read only for logging, the reply carries no data, and
                                    // lastURL is the request URI.
                                    default:
                                        // read any textual kind of content
                                        bodyContent = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                        if (testing)
                                            Log.Debug("DevRequest: **TEST** NoOK Rsp data: {0}", bodyContent);
                                        response = new devResponse(reqID, false, null, null, (int)statusCode, wsHeaders, requestMessage.RequestUri.AbsoluteUri);
                                        break;
                                }

                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("DevRequest: ReqID = {0}, URL = {1}, HttpRequestException:", reqID, URL);
                    Log.Error(ex);
                    Exception? ie = null;

                    // Inner exceptions are only logged; the reply keeps the outer message.
                    for (ie = ex.InnerException; ie != null; ie = ie.InnerException)
                    {
                        Log.Debug("DevRequest:   InnerException: {0}", ie.Message);
                    }


                    // HttpRequestException has a StatusCode only when a status was received; its
                    // name then goes into exceptionStatus.
                    errorDetails err = new errorDetails(ex.Message, ex.GetType().ToString(), (ex.StatusCode != null) ? ex.StatusCode.ToString() : null, null, URL);

                    // Status -1 marks that no usable response exists; handleCommResponse maps it
                    // to REQUEST_NOT_EXECUTED for tasks.
                    response = new devResponse(reqID, false, ex.Message, err, -1, null, URL);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevRequest: ReqID = {0}, URL = {1}, Exception:", reqID, URL);
                Log.Error(ex);

                errorDetails err = new errorDetails(ex.Message, ex.GetType().ToString(), null, null, URL);
                response = new devResponse(reqID, false, ex.Message, err, -1, null, URL);

            }

            // The event goes to the static EvtQ, so the DevComm thread handles the response after
            // the current event finishes.
            if (response != null)
            {
                DevCommEvent evt = new DevCommEvent(DevCommEvent.DevStatEventID.CommResponse, null, response);
                EvtQ.EnqEvent(evt);
            }
        }

        // Performs HTTP request ( and place response to an event )
        public static void devRequestMulti(int reqID, String URL,
                                    Dictionary<string, string> headers,
                                    List<FormFile> parameters,
                                    Boolean isBinaryResponse,
                                    int timeoutMs,
                                    String method = "POST")
        {
            // Multipart form version of devRequest. It applies the same header and timeout rules,
            // builds one StreamContent per FormFile, and queues the result the same way. It has no
            // file-upload mode, so 200 and 201 always return the body.
            Log.Debug("DevRequestMulti: ReqID = {0}, URL = {1}", reqID, URL);

            devResponse response = null;

            // Set just before Send, so failures while building the request report a null lastURL.
            string lastUrl = null;

            try
            {
                // A fresh GUID per request serves as the multipart boundary.
                string formDataBoundary = Guid.NewGuid().ToString();

                EnsureDevCommHttpHandlerIsRegistered();
                try
                {
                    System.Uri devURI = new System.Uri(URL);
                    using (PixHttpClient httpClient = PixHttpClient.Create(DevCommunication_HttpClientFactoryName))
                    {
                        HttpStatusCode statusCode;

                        if ((timeoutMs < 100) || (timeoutMs > 1200000))
                            timeoutMs = 1200000;
                        httpClient.Timeout = TimeSpan.FromMilliseconds(timeoutMs);

                        using (HttpRequestMessage requestMessage = new HttpRequestMessage(new HttpMethod(method), devURI))
                        {
                            string overrideUserAgent = null;
                            string overrideAccept= null;
                            if (headers != null)
                            {
                                foreach (var h in headers)
                                {
                                    if (testing)
                                        Log.Debug("DevRequestMulti: **TEST** Req hdr: {0} = {1}", h.Key, h.Value);
                                    if (h.Key.Equals("Content-Type", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // We take the header from the multipart portion
                                        continue;
                                    }
                                    else if (h.Key.Equals("User-Agent", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        overrideUserAgent = h.Value;
                                        continue;
                                    }
                                    else if (h.Key.Equals("Accept", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        overrideAccept = h.Value;
                                        continue;
                                    }
                                    else if (!string.IsNullOrEmpty(h.Key) && !string.IsNullOrEmpty(h.Value))
                                    {
                                        requestMessage.Headers.Add(h.Key, h.Value);
                                    }
                                }
                            }
                            if (overrideUserAgent == null)
                                overrideUserAgent = UserAgentValueForSrv;

                            requestMessage.Headers.Add("User-Agent", overrideUserAgent);

                            if (overrideAccept == null)
                                overrideAccept = "application/octet-stream";

                            requestMessage.Headers.Add("Accept", overrideAccept);
                            {
                                // Disposing the multipart content also disposes the part contents;
                                // the caller still closes the FormFile streams afterwards, before
                                // deleting temp files.
                                using (MultipartFormDataContent mpfdContent = new MultipartFormDataContent(formDataBoundary))
                                {
                                    // Create the HttpContent for the form to be posted.
                                    foreach (FormFile m in parameters)
                                    {
                                        if (testing)
                                            Log.Debug("DevRequestMulti: **TEST** Req file: {0}", m.fileName);

                                        StreamContent streamContent = 
                                            new StreamContent(m.Stream);

                                        string partContentType = null;
                                        // Per-part headers are copied onto the part, except
                                        // Content-Type, which is parsed into a media type instead
                                        // of added as a raw header.
                                        foreach (var h in m.headers)
                                        {
                                            if (testing)
                                                Log.Debug("DevRequestMulti: **TEST** Req file hdr: {0} = {1}", h.Key, h.Value);
                                            if (h.Key.Equals("Content-Type", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                partContentType = h.Value;
                                            }
                                            else
                                            {
                                                streamContent.Headers.Add(h.Key, h.Value);
                                            }
                                        }
                                        if(partContentType != null)
                                            streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(partContentType);

                                        // Add the stream content to the multipart form data post context.
                                        mpfdContent.Add(streamContent);

                                    }

                                    requestMessage.Content = mpfdContent;

                                    lastUrl = requestMessage.RequestUri.AbsoluteUri;
                                    using (HttpResponseMessage responseMessage = httpClient.Send(requestMessage))
                                    {
                                        statusCode = responseMessage.StatusCode;

                                        Log.Debug("DevRequestMulti: ReqID = {0}, Response status = {1}", reqID, statusCode);

                                        Dictionary<String, String[]> wsHeaders = new Dictionary<String, String[]>();

                                        foreach (KeyValuePair<string, IEnumerable<string>> h in responseMessage.Headers)
                                        {
                                            if (testing)
                                            {
                                                foreach (String hv in h.Value)
                                                    Log.Debug("DevRequestMulti: **TEST** rsp hdr: {0} = {1}", h.Key, hv);
                                            }
                                            wsHeaders.Add(h.Key, h.Value.ToArray());
                                        }

                                        foreach (KeyValuePair<string, IEnumerable<string>> h in responseMessage.TrailingHeaders)
                                        {
                                            if (testing)
                                            {
                                                foreach (String hv in h.Value)
                                                    Log.Debug("DevRequestMulti: **TEST**  rsp trailing-hdr: {0} = {1}", h.Key, hv);
                                            }
                                            wsHeaders.Add(h.Key, h.Value.ToArray());
                                        }

                                        if (responseMessage.Content != null)
                                        {
                                            foreach (KeyValuePair<string, IEnumerable<string>> h in responseMessage.Content.Headers)
                                            {
                                                if (testing)
                                                {
                                                    foreach (String hv in h.Value)
                                                        Log.Debug("DevRequestMulti: **TEST** rsp content-hdr: {0} = {1}", h.Key, hv);
                                                }
                                                wsHeaders.Add(h.Key, h.Value.ToArray());
                                            }
                                        }

                                        string bodyContent = null;

                                        switch (statusCode)
                                        {
                                            case HttpStatusCode.OK:
                                            case HttpStatusCode.Created:
                                                if (isBinaryResponse)
                                                {
                                                    bodyContent = null;
                                                    using (MemoryStream ms = new MemoryStream())
                                                    {
                                                        System.IO.Stream httpResponseStream = responseMessage.Content.ReadAsStream();
                                                        httpResponseStream.CopyTo(ms);
                                                        ms.Seek(0, SeekOrigin.Begin);

                                                        byte[] resp = ms.ToArray();
                                                        if (testing) Log.Debug("DevRequestMulti: **TEST** Rsp binary data len: {0}", resp.Length);
                                                        bodyContent = Convert.ToBase64String(resp, 0, resp.Length);
                                                    }
                                                }
                                                else
                                                {
                                                    bodyContent = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                                    if (testing)
                                                        Log.Debug("DevRequestMulti: **TEST** Rsp data: {0}", bodyContent);

                                                }
                                                response = new devResponse(reqID, isBinaryResponse, bodyContent, null, (int)statusCode, wsHeaders, null);
                                                break;
                                            case HttpStatusCode.NoContent:
                                            case HttpStatusCode.NotModified:
                                            case HttpStatusCode.Unauthorized:
                                            case HttpStatusCode.Forbidden:
                                            case HttpStatusCode.InternalServerError:
                                            case HttpStatusCode.ServiceUnavailable:
                                            // Statuses other than 200 and 201 are handled as in
                                            // devRequest: no data, and the request URI as lastURL.
                                            default:
                                                bodyContent = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                                if (testing)
                                                    Log.Debug("DevRequestMulti: **TEST** NotOK Rsp data: {0}", bodyContent);

                                                response = new devResponse(reqID, false, null, null, (int)statusCode, wsHeaders, requestMessage.RequestUri.AbsoluteUri);
                                                break;
                                        }
                                    }

                                }
                            }

                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    Log.Error("DevRequestMulti: ReqID = {0}, URL = {1}, HttpRequestException:", reqID, URL);
                    Log.Error(ex);
                    Exception? ie = null;

                    for (ie = ex.InnerException; ie != null; ie = ie.InnerException)
                    {
                        Log.Debug("DevRequestMulti:   InnerException: {0}", ie.Message);
                    }

                    errorDetails err = new errorDetails(ex.Message, ex.GetType().ToString(), (ex.StatusCode != null) ? ex.StatusCode.ToString() : null, null, lastUrl);
                    response = new devResponse(reqID, false, ex.Message, err, -1, null, lastUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("DevRequestMulti: ReqID = {0}, URL = {1}, Exception:", reqID, URL);
                Log.Error(ex);

                errorDetails err = new errorDetails(ex.Message, ex.GetType().ToString(), null, null, lastUrl);
                response = new devResponse(reqID, false, ex.Message, err, -1, null, lastUrl);
            }

            if (response != null)
            {
                DevCommEvent evt = new DevCommEvent(DevCommEvent.DevStatEventID.CommResponse, null, response);
                EvtQ.EnqEvent(evt);
            }
        }

#endregion

#region PublicCommands

        // To do a request - send data
        public void DevCommRequest(string JSON)
        {
            // Entry point for proxy messages. No checks happen here; the DevComm thread parses the
            // JSON later in sendCommRequest.
            DevCommEvent e = new DevCommEvent(DevCommEvent.DevStatEventID.CommRequest, JSON, null);
            EvtQ.EnqEvent(e);
        }

        // To start a task
        public DefaultValues.ErrorCodes DevCommRequest(string taskId, string argsTask, Func<string,DefaultValues.ErrorCodes, string, Boolean> cb)
        {
            // Parsed on the caller's thread so bad input is rejected early; malformed JSON throws
            // to the caller. An accepted request is parsed again on the DevComm thread.
            proxyArgs arg = JsonConvert.DeserializeObject<proxyArgs>(argsTask);

            if (String.IsNullOrEmpty(arg.url)) return DefaultValues.ErrorCodes.INVALID_ARGUMENT;
            if (String.IsNullOrEmpty(arg.method)) return DefaultValues.ErrorCodes.INVALID_ARGUMENT;
            // A JSON without headers keeps the constructor's empty dictionary, so this check
            // rejects only an explicit null.
            if (arg.headers == null) return DefaultValues.ErrorCodes.INVALID_ARGUMENT;

            DevCommEvent e = new DevCommEvent(DevCommEvent.DevStatEventID.CommRequestTask,
                taskId,argsTask,cb);
            EvtQ.EnqEvent(e);

            return DefaultValues.ErrorCodes.OK;
        }
        /// <summary>
        /// As with headers above, an absent installerArgs keeps the constructor's empty list, so
        /// only an explicit null is rejected. Whether the host is Windows is checked only when the
        /// event is processed.
        /// </summary>
        public DefaultValues.ErrorCodes DevCommRequestRicoh(string taskId, string argsTask, Func<string, DefaultValues.ErrorCodes, string, Boolean> cb)
        {
            proxyRicohArgs arg = JsonConvert.DeserializeObject<proxyRicohArgs>(argsTask);

            if (arg.installerArgs == null) return DefaultValues.ErrorCodes.MISSING_ARGUMENT;

            DevCommEvent e = new DevCommEvent(DevCommEvent.DevStatEventID.CommRequestTaskRicoh,
                taskId, argsTask, cb);
            EvtQ.EnqEvent(e);

            return DefaultValues.ErrorCodes.OK;
        }
        // Timer for maintenance
        public void TimeEvent(Object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread every 60 seconds and only posts an event, which the DevComm
            // loop takes no action on.
            DevCommEvent evt = new DevCommEvent(DevCommEvent.DevStatEventID.Timeout, null, null);
            EvtQ.EnqEvent(evt, true);   // Can overflow
        }

#endregion


#region StartStop

        /// <summary>
        /// Starts the DevComm thread; running becomes true only after that thread has created its
        /// Brother pool.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting Device Communication Manager");

            // Start DevComm Thread
            DevCommThread = new Thread(new ThreadStart(this.DevCommManagerRun));
            DevCommThread.Name = "DevComm Thread";

            DevCommThread.Start();
        }

        public void Stop()
        {
            Log.Info("Stopping Device Communication Manager");

            // Clears the flag that the loop tests after each dequeue attempt.
            running = false;

            // Hands the DevComm thread to the queue's Dispose; the loop ends once DeqEvent returns
            // and running is seen as false.
            EvtQ.Dispose(true, DevCommThread);

            Log.Info("Device Communication Manager stopped");
        }

#endregion

    }
}
