/*
 * Runs an embedded web server on its own thread and routes each request to one of three paths: IPP
 * printing, an authorization callback, or scan uploads for callbacks registered at runtime. WebRun
 * chooses a certificate, publishes the authorization callback URL to client processes, starts
 * HTTPS and/or HTTP listeners, and then blocks on stopRequestEvent until doStop sets it. Both
 * listeners pass every request to doProcessIncomingRequest, which splits the path into segments
 * and dispatches to DoPrint, DoAuthentication or DoCaptureCallback. Print data goes through
 * doHandlePrintJob, which writes an encrypted spool file, decides the job mode and hands the job
 * to the JobManager. Scan data is written to encrypted temp files and passed to the registered
 * callback. The static dynRef, scanResultXerox, _CompServer and AuthEvent are shared by every
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using AuditEventManager;
using CertManagement;
using CompCommunication;
using ConfigInformation;
using ConfigurationUtils;
using ExternalJobMonitorManagement;
using HttpMultipartParser;
using IPPSharp;
using JobInformation;
using JobManagement;
using NetCoreServer;
using Newtonsoft.Json;
using NotifyPrinting;
using PixAuthenticationHandler;
using PixDefault;
using PixParser;
using PixStreamCrypt;
using PrinterInformation;
using ScanInformation;
using SecureTempManagement;
using SimpleLog;
using UpgradeManager;
using UserInformation;
using WebServerServiceUtils;
using WSConfigurationInfo;

namespace WebServerService
{
    /// <summary>
    /// One instance owns one listener thread; Start and Stop may be called repeatedly, and
    /// certificate or setting changes restart the listeners by calling doStop and then doStart.
    /// </summary>
    public class WebSrv
    {
        /// <summary>
        /// Carries either a successful authorization result (token, state, user, isHub) or an error
        /// pair; each constructor sets the other half to null or false, so a handler can test error
        /// for null to tell the two kinds apart.
        /// </summary>
        public class AuthEventArgs : EventArgs
        {
            public string token { get; set; }
            public string state { get; set; }
            public string user { get; set; }
            public bool isHub { get; set; }
            public string error { get; set; }
            public string errorMessage { get; set; }

            public AuthEventArgs()
            {
                token = null;
                state = null;
                user = null;
                isHub = false;
                error = null;
                errorMessage = null;
            }
            public AuthEventArgs(string _token, string _state, string _user, bool _isHub)
            {
                token = _token;
                state = _state;
                user = _user;
                isHub = _isHub;
                error = null;
                errorMessage = null;
            }
            public AuthEventArgs(string _error, string _errorMessage)
            {
                error = _error;
                errorMessage = _errorMessage;
                token = null;
                state = null;
                user = null;
                isHub = false;
            }
        }
        /// <summary>
        /// Signature of the handlers that DoAuthentication invokes with an AuthEventArgs after it
        /// reads the callback query.
        /// </summary>
        public delegate void AuthEventHandler(object sender, AuthEventArgs e);
        /// <summary>
        /// Static, so every subscriber receives callbacks from any WebSrv instance;
        /// DoAuthentication raises it only when the invocation list is non-empty.
        /// </summary>
        public static event AuthEventHandler AuthEvent = null;

        /// <summary>
        /// Suffix of spool files written by doHandlePrintJob into DefaultValues.JobPath;
        /// CleanUpJobsFolder deletes any such files left behind when the thread starts.
        /// </summary>
        private const string extIPPS2JM = ".ipps2jm";

        /// <summary>
        /// Null whenever no listener thread exists; doStart checks it so a second start does
        /// nothing, and doStop resets it only after Join returns.
        /// </summary>
        private System.Threading.Thread WebThread;
        /// <summary>
        /// Recomputed on every WebRun; doProcessIncomingRequest reads it to allow authorization
        /// requests over plain HTTP.
        /// </summary>
        public bool IsUsingSelfSignedCertificate;

        /// <summary>
        /// Base instant for the tick count that DoPrint turns into an IPP job id.
        /// </summary>
        private static System.DateTime Genesis = new System.DateTime(1970, 1, 1, 0, 0, 0);

        private static System.TimeSpan deleteTm = new System.TimeSpan(00, 10, 00); /* 10 minutes */

        /// <summary>
        /// Static and overwritten by every constructor, so the most recently constructed instance
        /// decides which server gets client messages.
        /// </summary>
        public static CompCommServer _CompServer = null;
        public JobManager _JobManager;

        /// <summary>
        /// Native converter, Windows only, called by ConvertPSToPDF with color on, version string
        /// "1.7" and 300 DPI; its return value is only logged.
        /// </summary>
        [DllImport(dllName: "PS2PDF.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "PrintPSToPDF")]
        [SupportedOSPlatform("windows")]
        public static extern int PrintPSToPDF([MarshalAs(UnmanagedType.LPWStr)] string str_input, [MarshalAs(UnmanagedType.LPWStr)] string str_output, bool bColor, [MarshalAs(UnmanagedType.LPWStr)] string str_pdfversion, int nDPI);

        /// <summary>
        /// Holds the first half of a two-request scan upload, keyed by scanSecret, until the
        /// request carrying the image count arrives; DoCaptureCallback purges entries older than
        /// one day before each capture.
        /// </summary>
        private static ConcurrentDictionary<string, scanResultData> scanResultXerox = new ConcurrentDictionary<string, scanResultData>();
        /// <summary>
        /// Maps a lower-cased first path segment to the scan callback for that route;
        /// addURLReference writes it under a lock.
        /// </summary>
        private static Dictionary<string, Func<scanResultData, bool>> dynRef = new Dictionary<string, Func<scanResultData, bool>>();

        /// <summary>
        /// Registers or replaces a scan route. The path is lower-cased, and
        /// doProcessIncomingRequest lower-cases the incoming segment too, so matching ignores case;
        /// registering "Scan" and then "scan" leaves one entry "scan" holding the second callback.
        /// </summary>
        public static void addURLReference(string path, Func<scanResultData, bool> callBack)
        {
            path = path.ToLower();

            lock (dynRef)
            {
                // Removing the old entry first avoids the ArgumentException that Dictionary.Add
                // throws on a duplicate key.
                if (dynRef.ContainsKey(path))
                {
                    dynRef.Remove(path);
                }
                dynRef.Add(path, callBack);
            }
        }

        /// <summary>
        /// Only stores the dependencies; nothing listens until Start spawns the thread.
        /// </summary>
        public WebSrv(JobManager JManager, CompCommServer CompServer)
        {
            _JobManager = JManager;
            _CompServer = CompServer;
        }

        /// <summary>
        /// WebRun blocks on this event and doStop sets it. Because it resets automatically after
        /// releasing the one waiter, the next WebRun blocks again without any manual reset.
        /// </summary>
        private AutoResetEvent stopRequestEvent = new AutoResetEvent(initialState: false);

        /// <summary>
        /// Restarts the listeners only when the event carries a non-empty hash, so the next WebRun
        /// reloads the certificate and recomputes the callback URL and the HTTP/HTTPS choice.
        /// </summary>
        private void CertEvent(object sender, CertManager.certEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.hash))
            {
                SimpleLog.Log.Info("WebService: Restarting listeners as the certificate has changed");
                doStop();
                doStart();
            }
        }

        /// <summary>
        /// Removes every spool file still carrying the temporary suffix. An exception on one file
        /// is swallowed, so a locked file does not stop the rest from being deleted or abort
        /// startup.
        /// </summary>
        private void CleanUpJobsFolder()
        {
            var orphanFiles = System.IO.Directory.GetFiles(DefaultValues.JobPath, "*" + extIPPS2JM);
            foreach (var orphanFile in orphanFiles)
            {
                try
                {
                    SimpleLog.Log.Debug("WebService: Deleting orphan file: {0}", orphanFile);
                    System.IO.File.Delete(orphanFile);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Thread body started by doStart. It stays inside the try until stopRequestEvent is set or
        /// startup throws; both routes fall through to the same teardown, which unsubscribes the
        /// certificate handler and stops whichever listeners were created.
        /// </summary>
        private void WebRun(object _port)
        {
            // These start out unset so the teardown after the try only touches what startup
            // actually reached; an exception halfway through still stops a listener that was
            // already started.
            bool hasDelegate = false;
            PixHttpServer httpServer = null;
            PixHttpsServer httpsServer = null;

            try
            {
                /* Clean up the jobs folder before FileWatcher */
                CleanUpJobsFolder();

                /* Subscribe to certificate events before event generation */
                CertManager.CertEventH += CertEvent;
                // Set right after subscribing, so the teardown never unsubscribes a handler that
                // was never added.
                hasDelegate = true;

                IsUsingSelfSignedCertificate = false;
                X509Certificate2 serverCertificate;

                /* If running on macOS with EnableSecureMode set to 0, no TLS certificate will be used, everything is HTTP, no sessions */
                if (OperatingSystem.IsMacOS() && DefaultValues.getEnableSecureMode() == false)
                {
                    // With macOS and secure mode off, no certificate is loaded, so only the HTTP
                    // listener can run and the callback URL points at the IPP print port over
                    // HTTP.
                    serverCertificate = null;
                    DefaultValues.BelneZaAuthCbURL = string.Format("http://localhost:{0}/oauth/authorize", DefaultValues.IppPrintPort);
                }
                else
                {
                    // A null result falls back to a freshly generated 2048-bit RSA certificate for
                    // the machine name, which marks the run as self-signed.
                    serverCertificate = CertManager.GetServerCertificate();
                    if (serverCertificate == null)
                    {
                        SimpleLog.Log.Info("WebService: Server certificate is not available, generating a self-signed certificate");
                        serverCertificate = CertManager.Create2048RsaCertificate(DefaultValues.MachineName());
                        IsUsingSelfSignedCertificate = true;
                    }
                    else
                    {
                        IsUsingSelfSignedCertificate = false;
                        SimpleLog.Log.Info("WebService: Using a server certificate that is {0}", WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted ? "trusted" : "untrusted");
                    }

                    // Callback URL choice: a self-signed or untrusted certificate gives HTTP on
                    // IppPrintPort; a trusted one gives HTTPS on WebServerSecurePort. The chosen
                    // URL is pushed to client processes before any listener starts, on every start
                    // and restart.
                    if ((IsUsingSelfSignedCertificate == true) || (WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted == false))
                    {
                        /* We are forced to use HTTP for authentication */
                        DefaultValues.BelneZaAuthCbURL = string.Format("http://localhost:{0}/oauth/authorize", DefaultValues.IppPrintPort);
                    }
                    else
                    {
                        DefaultValues.BelneZaAuthCbURL = string.Format("https://localhost:{0}/oauth/authorize", DefaultValues.WebServerSecurePort);
                    }
                }

                /* Notify client windows process about the authentication callback URL */
                _CompServer.SendMessage(-1, (int)ServiceCompMessages.Message.AUTHCBURLCHANGE, Encoding.UTF8.GetBytes(DefaultValues.BelneZaAuthCbURL));

                /* If an server certificate is available, start an HTTPS listener */
                if (serverCertificate != null)
                {
                    SimpleLog.Log.Info("WebService: Starting HTTPS listener");
                    // Binds to every interface on the secure port with the configured TLS
                    // protocols. Each request runs doProcessIncomingRequest with isSecureChannel
                    // true, and a reply is sent only when a non-null response comes back.
                    httpsServer = new PixHttpsServer(new SslContext(DefaultValues.EnabledSslProtocols, serverCertificate), IPAddress.Any, DefaultValues.WebServerSecurePort);
                    httpsServer.OnHttpsRequestArrived = (session, request) =>
                    {
                        HttpResponse response = doProcessIncomingRequest(request, true);
                        if (response != null)
                            session.SendResponse(response);
                    };
                    httpsServer.Start();
                }
                else if (OperatingSystem.IsMacOS() == false || DefaultValues.getEnableSecureMode() == true)
                {
                    // Logged only when a certificate was expected, which excludes macOS with
                    // secure mode off.
                    SimpleLog.Log.Error("WebService: Can not start HTTPS listener, as there is no server certificate");
                }

                /* If HTTP print is enabled via the registry, or we are using a self-signed certificate, start an HTTP listener */
                if ((DefaultValues.getHTTPPrintEnabled() == true) || (IsUsingSelfSignedCertificate == true) || (WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted == false))
                {
                    // The HTTP listener starts when HTTP printing is enabled, the certificate is
                    // self-signed or it is untrusted. The last two are the cases where the
                    // callback URL uses HTTP, so that URL's port is then always served.
                    SimpleLog.Log.Info("WebService: Starting HTTP listener");
                    httpServer = new PixHttpServer(IPAddress.Any, DefaultValues.IppPrintPort);
                    httpServer.OnHttpRequestArrived = (session, request) =>
                    {
                        HttpResponse response = doProcessIncomingRequest(request, false);
                        if (response != null)
                            session.SendResponse(response);
                    };
                    // Requests arriving here run doProcessIncomingRequest with isSecureChannel
                    // false, which limits the routes they can reach.
                    httpServer.Start();
                }

                SimpleLog.Log.Info("WebService: running");

                /* Wait forever until trigger */
                stopRequestEvent.WaitOne();
            }
            catch (Exception e)
            {
                // A startup exception is logged and execution continues to the teardown below, so
                // the thread ends instead of waiting.
                SimpleLog.Log.Error("WebService: run, exception:", e);
            }

            /* Unsubscribe from certificate events after event generation */
            if (hasDelegate == true)
            {
                // Must happen on every exit path, or a later certificate change would call doStop
                // and doStart on an instance whose thread has already ended.
                SimpleLog.Log.Info("WebService: Unsubscribing from certificate events");
                CertManager.CertEventH -= CertEvent;
            }

            if (httpServer != null)
            {
                try
                {
                    SimpleLog.Log.Info("WebService: Stopping http server");
                    // Each listener is stopped and disposed in its own try, so a failure on the
                    // HTTP side does not leave the HTTPS listener running.
                    httpServer.Stop();
                    httpServer.Dispose();
                    httpServer = null;
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("WebService: run/cleanup/http, exception:", e);
                }
            }

            if (httpsServer != null)
            {
                try
                {
                    SimpleLog.Log.Info("WebService: Stopping https server");
                    httpsServer.Stop();
                    httpsServer.Dispose();
                    httpsServer = null;
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("WebService: run/cleanup/https, exception:", e);
                }
            }
        }

        /// <summary>
        /// Spawns the listener thread only when none exists, so calling Start twice does not bind
        /// the ports twice.
        /// </summary>
        private void doStart()
        {
            if (WebThread == null)
            {
                SimpleLog.Log.Info("Starting Web Service");
                WebThread = new Thread(new ParameterizedThreadStart(WebRun));
                WebThread.Name = "WebService Thread";
                WebThread.Start();
            }
        }

        /// <summary>
        /// Signals the thread and joins it, so on return both listeners are stopped and the
        /// certificate handler is removed. If no thread exists, it only logs; any exception is
        /// swallowed.
        /// </summary>
        private void doStop()
        {
            try
            {
                SimpleLog.Log.Info("Stopping Webserver");
                if (WebThread != null)
                {
                    // Setting the event before Join is required: WebRun sits in WaitOne, and Join
                    // alone would never return.
                    stopRequestEvent.Set();
                    SimpleLog.Log.Debug("Waiting for Webserver to stop");
                    WebThread.Join();
                    WebThread = null;
                }
                SimpleLog.Log.Info("Webserver stopped");
            }
            catch
            {
                /* I've seen unexplained exceptions from static variables coming out of doStop */
            }
        }

        /// <summary>
        /// Codes below 400 become an OK-style reply carrying that code and codes from 400 up become
        /// an empty text/plain error; for example Created (201) gives MakeOkResponse(201) and
        /// NotFound gives a 404 with an empty body.
        /// </summary>
        private HttpResponse CreateSimpleHttpResponse(HttpStatusCode statusCode)
        {
            int code = (int)statusCode;

            if (code < 400)
            {
                return new HttpResponse().MakeOkResponse(code);
            }
            else
            {
                return new HttpResponse().MakeErrorResponse(code, "", "text/plain; charset=UTF-8");
            }
        }

        /* ------------------------------------------------- */

        private HttpResponse doProcessIncomingRequest(PixHttpRequest request, bool isSecureChannel)
        {
            // Any exception thrown by routing or by a handler lands in the catch below and becomes
            // a 500, so the listener callbacks always get a response object.
            try
            {
                /* Construct the full URL and split it into segments */
                string[] requestSegments = new Uri(string.Format("{0}://localhost{1}", isSecureChannel ? "https" : "http", request.Url)).Segments;

                /* Remove slashes from the path segments */
                for (int i = 0; i < requestSegments.Length; i++)
                {
                    // Uri.Segments keeps trailing slashes and leaves out the query: "/ipp/s1/q1?x"
                    // yields "/", "ipp/", "s1/", "q1", which become "", "ipp", "s1", "q1", so
                    // index 1 is the first path component. The scheme chosen above does not affect
                    // the segments.
                    requestSegments[i] = requestSegments[i].Replace("/", "");
                }

                // A request for the root path alone has only the "" segment and gets a 404.
                if (requestSegments.Length < 2)
                {
                    SimpleLog.Log.Debug("WebService: Uri not found: {0}", request.Url);
                    return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                }

                /* If we are running on macOS, with EnableSecureMode set to 0, we allow everything on HTTP */
                if (OperatingSystem.IsMacOS() && DefaultValues.getEnableSecureMode() == false)
                {
                    // Marking the channel secure makes every route below reachable over HTTP in
                    // this mode, including the scan callbacks that otherwise require HTTPS.
                    isSecureChannel = true;
                }

                // Print URLs have the form /ipp/{signID}/{resId}; segment 2 is passed as the sign
                // id and segment 3 as the queue resource id, so fewer than four segments is a 400.
                if (requestSegments[1].Equals("ipp"))
                {
                    if (requestSegments.Length > 3)
                    {
                        /* Print requests are allowed over HTTP when a self-signed certificate is used */
                        if (isSecureChannel || DefaultValues.getHTTPPrintEnabled() || WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted == false)
                        {
                            // Plain HTTP is accepted here when HTTP printing is enabled or the
                            // certificate is untrusted, the same conditions under which the HTTP
                            // listener was started.
                            return DoPrint(request, requestSegments[2], requestSegments[3]);
                        }
                        else
                        {
                            SimpleLog.Log.Info("WebService: Rejecting incoming HTTP print request as HTTP printing is not enabled.");
                            return CreateSimpleHttpResponse(HttpStatusCode.BadRequest);
                        }
                    }
                    else
                    {
                        return CreateSimpleHttpResponse(HttpStatusCode.BadRequest);
                    }
                }
                else if ((requestSegments.Length > 2) && ((requestSegments[1].Equals("oauth")) || (requestSegments[2].Equals("authorize"))))
                {
                    /* Authentication requests are allowed over HTTP when a self-signed certificate is used */
                    if (isSecureChannel || IsUsingSelfSignedCertificate || WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted == false)
                    {
                        if (requestSegments.Length > 3)
                        {
                            // A fourth segment, such as "tenantA" in "/oauth/authorize/tenantA",
                            // becomes the tenant name and selects the refresh-token flow; without
                            // it DoAuthentication uses the code flow.
                            return DoAuthentication(request, requestSegments[3]);
                        }
                        else
                        {
                            return DoAuthentication(request, null);
                        }
                    }
                    else
                    {
                        // An authorization request over HTTP with a trusted, non-self-signed
                        // certificate is answered as if the route did not exist.
                        return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                    }
                }
                else
                {
                    // Registered scan routes are matched on the lower-cased first segment, and
                    // segment 2 is the vendor key. A path with only the route segment makes the
                    // index throw, and the outer catch turns that into a 500.
                    foreach (KeyValuePair<string, Func<scanResultData, bool>> req in dynRef)
                    {
                        if (req.Key == requestSegments[1].ToLower())
                        {
                            // Scan callbacks are only served on a secure channel, which includes
                            // HTTP when the macOS branch above marked it secure.
                            if (!isSecureChannel)
                            {
                                return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                            }
                            else
                            {
                                return DoCaptureCallback(request, req.Key, requestSegments[2], req.Value);
                            }
                        }
                    }
                }

                // Reached both by unknown first segments and by an "ipp"-like miss in the dynRef
                // scan, so unmatched paths consistently get a 404.
                SimpleLog.Log.Debug("WebService: Uri not known: {0}", request.Url);
                return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WebService: doProcessIncomingRequest: Caught exception, returning InternalServerError.", e);
                return CreateSimpleHttpResponse(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Iterates over a ToList snapshot so entries can be removed during the loop; an entry
        /// whose created time is more than one day before now is dropped together with its
        /// reference to the temp file name.
        /// </summary>
        private void cleanupScanResultXerox()
        {
            foreach (KeyValuePair<string, scanResultData> srd in scanResultXerox.ToList())
            {
                if (srd.Value.created < DateTime.Now.AddDays(-1))
                {
                    scanResultData temp;

                    scanResultXerox.TryRemove(srd.Key, out temp);
                }
            }
        }

        /// <summary>
        /// Picks a parser by vendor key, then calls the registered callback if the result is
        /// flagged sendToScanManager, and finally returns the vendor-specific HTTP reply. The
        /// callback runs on the request thread before the reply is sent, and its return value is
        /// ignored.
        /// </summary>
        private HttpResponse DoCaptureCallback(PixHttpRequest request, string path, string vendor, Func<scanResultData, bool> cb)
        {
            scanResultData srd = null;
            cleanupScanResultXerox();
            HttpResponse response = null;

            try
            {
                // The vendor segment is unescaped first, so "hewlett%20packard" matches the
                // "hewlett packard" case.
                vendor = Uri.UnescapeDataString(vendor);
                switch (vendor.ToLower())
                {
                    case "hp":
                    case "hewlett packard":
                    case "kyocera":
                    case "brother":
                        // These keys share the generic multipart path and get a plain status reply
                        // built from the parse status.
                        srd = DoCaptureFromMultipartRequest(request, vendor.ToLower());
                        response = CreateSimpleHttpResponse(srd.status);
                        break;
                    // Two-request flow: the first upload stores the file in scanResultXerox with
                    // sendToScanManager false, and a later upload carrying the image count sets it
                    // true. The image details are then copied from the pending entry and the entry
                    // is removed, so the callback receives one merged result.
                    case "xrx_vrs":
                        srd = DoCaptureFromMultipartRequest(request, "xeroxVersaLink");
                        response = CreateXeroxHttpResponse(srd);
                        if (srd.sendToScanManager == true)
                        {
                            scanResultData pendingScanResult = null;
                            if (scanResultXerox.TryGetValue(srd.scanSecret, out pendingScanResult))
                            {
                                srd.copyImageReleatedParameters(pendingScanResult);
                                scanResultXerox.Remove(srd.scanSecret, out pendingScanResult);
                                SimpleLog.Log.Info("Xerox VersaLink srdXerox of scanResultXerox is {0}.", srd);
                            }
                            else
                            {
                                // When the count arrives with no pending entry, the result still
                                // goes to the callback, but without the image parameters.
                                SimpleLog.Log.Error("Xerox srdXerox of scanResultXerox is null. ImageCount may come before image.");
                            }
                        }
                        break;
                    case "xrx_alt":
                        srd = DoCaptureFromMultipartRequest(request, "xeroxAltaLink");
                        response = CreateXeroxHttpResponse(srd);
                        if (srd.sendToScanManager == true)
                        {
                            scanResultData pendingScanResult = null;
                            if (scanResultXerox.TryGetValue(srd.scanSecret, out pendingScanResult))
                            {
                                srd.copyImageReleatedParameters(pendingScanResult);
                                scanResultXerox.Remove(srd.scanSecret, out pendingScanResult);
                                SimpleLog.Log.Info("Xerox AltaLink srdXerox of scanResultXerox is {0}.", srd);
                            }
                            else
                            {
                                SimpleLog.Log.Error("Xerox AltaLink srdXerox of scanResultXerox is null. ImageCount may come before image.");
                            }
                        }
                        break;
                    // This key gets a SOAP acknowledgement instead of a bare status reply.
                    case "fujifilm":
                        srd = DoCaptureFromMultipartRequest(request, vendor.ToLower());
                        response = CreateFujfilmHttpResponse(srd.status);
                        break;
                    case "km":
                    case "konicaminolta":
                        // This path handles several HTTP methods itself and produces its own
                        // response through the out parameter.
                        srd = DoKMCapture(request, out response);
                        break;
                    // Unknown vendor keys return before any parsing and before the callback.
                    default:
                        return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WebService: DoCaptureCallback: Caught exception.", e);
                srd = null;
            }

            /* Handle errors during any do capture functions */
            if (srd == null)
            {
                // srd is null only when a parser threw out of this method, since every parser
                // returns a non-null result object.
                SimpleLog.Log.Debug("WebService: DoCaptureCallback: srd is null, returning InternalServerError.");
                return CreateSimpleHttpResponse(HttpStatusCode.InternalServerError);
            }

            // The callback is skipped for partial uploads and for protocol-only requests such as
            // OPTIONS or PROPFIND, because those leave sendToScanManager false.
            if ((cb != null) && (srd.sendToScanManager == true))
            {
                SimpleLog.Log.Debug("WebService: DoCaptureCallback: Calling into ScanManager");
                cb(srd);
            }

            // Defensive fallback so the listener always has something to send.
            if (response == null)
            {
                SimpleLog.Log.Debug("WebService: DoCaptureCallback: response is null, returning InternalServerError.");
                response = CreateSimpleHttpResponse(HttpStatusCode.InternalServerError);
            }

            return response;
        }

        /// <summary>
        /// Produces a new random key on every call; a request scanSecret of "abc" gives "abc"
        /// followed by a fresh GUID string, and a missing secret gives the GUID alone.
        /// </summary>
        private string generateEncryptionKey(scanResultData res)
        {
            /* backward compatibility if no scanSecret received then key generated */
            if (string.IsNullOrEmpty(res.scanSecret))
            {
                return Guid.NewGuid().ToString();
            }
            else
            {
                return res.scanSecret + Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Linear scan with a case-insensitive name comparison; the first matching header wins and
        /// null is returned when none match.
        /// </summary>
        private String GetRequestHeaderValueByName(PixHttpRequest request, string headerName)
        {
            for (int i = 0; i < request.Headers; i++)
            {
                var header = request.Header(i);
                if (header.Item1.ToLower() == headerName.ToLower())
                {
                    return header.Item2;
                }
            }
            return null;
        }

        /// <summary>
        /// Shared multipart reader: it checks the content type, takes scanSecret from the URL
        /// query, parses the body, lets the vendor helper choose the file part and set any error,
        /// and then streams that part into a temp file. Failures are reported through res.status
        /// and res.error instead of exceptions.
        /// </summary>
        private scanResultData DoCaptureFromMultipartRequest(PixHttpRequest request, string vendor)
        {
            scanResultData res = new scanResultData();

            try
            {
                SimpleLog.Log.Info("WebService(multipart) {0}: Received Capture request", vendor);

                /* Get content-type header */
                String ct = GetRequestHeaderValueByName(request, "content-type");
                // A missing or non-multipart content type returns at once, before the body is
                // read.
                if (string.IsNullOrEmpty(ct) || !ct.StartsWith("multipart", StringComparison.OrdinalIgnoreCase))
                {
                    res.status = HttpStatusCode.BadRequest;
                    res.errorText = "Not multipart";
                    res.error = DefaultValues.ErrorCodes.HTTPERR_NOT_MULTIPART;
                    return res;
                }

                /* Parse uri query parameters */
                Uri absoluteUri = new Uri("http://localhost" + request.Url);
                // request.Url holds the path and query, so the localhost prefix is only there to
                // build an absolute Uri; Get returns null when the query has no scanSecret, and
                // some vendor helpers then read the secret from the body.
                NameValueCollection query = HttpUtility.ParseQueryString(absoluteUri.Query);

                /* setup scanSecret */
                res.scanSecret = query.Get("scanSecret");

                /* Extract boundary from content-type header */
                var b = ct.Split(';').Select(param =>
                {
                    // Boundary extraction: for "multipart/form-data; boundary=\"xyz\"" the first
                    // piece has no '=' and maps to null, and the second gives Name "boundary" and
                    // Value "\"xyz\"". The first piece whose name is boundary, in any case, is
                    // chosen.
                    int idx = param.IndexOf('=');
                    if (idx != -1)
                    {
                        return new { Name = param.Substring(0, idx).Trim(), Value = param.Substring(idx + 1).Trim() };
                    }
                    else
                    {
                        return null;
                    }
                }).FirstOrDefault(x => x != null && string.Equals(x.Name, "boundary", StringComparison.OrdinalIgnoreCase));

                string boundary = b == null ? null : b.Value;
                // Surrounding quotes are stripped, so the example above ends up with the boundary
                // xyz.
                boundary = boundary?.Trim('\"');

                if (boundary == null)
                {
                    SimpleLog.Log.Error("WebService(multipart): There's no boundary for multipart/form-data");
                    res.status = HttpStatusCode.BadRequest;
                    res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                    res.errorText = "There's no boundary for multipart/form-data";
                    return res;
                }

                /* Read entire bodystream & parse all contents */
                SimpleLog.Log.Debug("WebService(multipart): Reading request stream and feeding to MultipartFormDataParser");
                // The whole body is parsed here, before any vendor rule is checked, so even a
                // rejected upload is read completely.
                var parser = MultipartFormDataParser.Parse(request.BodyStream, boundary, Encoding.UTF8);

                FilePart fp = null;

                SimpleLog.Log.Debug("WebService(multipart {0}): Find data section", vendor);

                /* Treat by vendor */
                switch (vendor)
                {
                    // vendor here is the internal key chosen by DoCaptureCallback, not URL text,
                    // which is why the two paired keys are camel-cased.
                    case "hp":
                    case "hewlett packard":
                    case "kyocera":
                        DoHPKyoceraCapture(parser, ref res, ref fp);
                        break;
                    case "xeroxVersaLink":
                    case "xeroxAltaLink":
                        // A non-zero image count means this is the second request of a pair: it
                        // returns OK with sendToScanManager set and writes no file, because the
                        // image was stored by the earlier request.
                        long imageCount = DoXeroxCapture(parser, ref res, ref fp, vendor);
                        if (imageCount != 0)
                        {
                            res.sendToScanManager = true;
                            res.pageCount = imageCount;
                            res.status = HttpStatusCode.OK;
                            return res;
                        }
                        res.sendToScanManager = false;
                        /* Waiting to Imagecount after image */
                        SimpleLog.Log.Debug("WebService(multipart): XeroxVersaLink. Waiting to image count in the next request.");
                        // With no count and no file part there is nothing to store, so the result
                        // returns as the helper left it.
                        if (fp == null)
                            return res;
                        break;
                    case "brother":
                        DoBrotherCapture(parser, ref res, ref fp);
                        break;
                    case "fujifilm":
                        DoFujifilmCapture(parser, ref res, ref fp);
                        break;

                    default:
                        SimpleLog.Log.Error("WebService(multipart {0}): Cannot find vendor specific do capture function", vendor);
                        break;
                }

                /* return if error in processing the request */
                if (res.status != HttpStatusCode.OK)
                {
                    return res;
                }

                // Only results whose status is OK at this point reach the file write.
                res.mimeType = fp.ContentType;
                res.encryptedScanDataFileName = SecureTempManager.GetTempFileName();
                // Every stored scan gets its own key from generateEncryptionKey, and the key
                // travels with the result to the callback.
                res.encryptionKey = generateEncryptionKey(res);

                // When encryption of scans is disabled, the data still passes through
                // PixEncryptorStream, with the None type, so the write path stays the same.
                PixEncryptionType encType = (DefaultValues.getDisableScannedDocumentEncryption() == true) ? PixEncryptionType.None : PixEncryptionType.Stream;
                if (encType == PixEncryptionType.None) {
                    SimpleLog.Log.Debug("WebService(multipart) {0}: Make plain text tmp file for scan: {1}", vendor, res.encryptedScanDataFileName);
                } else {
                    SimpleLog.Log.Debug("WebService(multipart) {0}: Make encrypted tmp file for scan: {1}", vendor, res.encryptedScanDataFileName);
                }

                
                using (FileStream fileStream = new FileStream(res.encryptedScanDataFileName, FileMode.OpenOrCreate))
                {
                    using (PixEncryptorStream encryptor = new PixEncryptorStream(fileStream, res.encryptionKey, encType))
                    {
                        // The part is copied in 1 MiB chunks, and the returned count is the length
                        // of the original, unencrypted data.
                        res.originalContentLength = encryptor.EncryptStream(fp.Data, 1048576);
                    }
                }
                res.status = HttpStatusCode.OK;
                SimpleLog.Log.Debug("WebService(multipart) {0}: Original input stream length: {1}", vendor, res.originalContentLength);

                // A stored paired-vendor image waits in scanResultXerox for its count request. Its
                // secret cannot be null here, because DoXeroxCapture rejects a missing secret
                // before a file part is chosen.
                if (vendor.Equals("xeroxVersaLink") || vendor.Equals("xeroxAltaLink"))
                {
                    res.created = DateTime.Now;
                    // TryAdd fails when an entry with the same scanSecret is already pending; the
                    // earlier entry is kept and the failure is only logged.
                    if (scanResultXerox.TryAdd(res.scanSecret, res))
                    {
                        SimpleLog.Log.Info("scanresult {0} added to dictionary scanResultXerox because not all information received yet. Waiting to ImageCount.", res);
                    }
                    else
                    {
                        SimpleLog.Log.Error("Scanresult {0} not added to dictionary scanResultXerox.", res);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during parsing or writing is reported as a 400 with the
                // internal-error code instead of escaping to DoCaptureCallback.
                SimpleLog.Log.Error("WebService(multipart): User exception, ex: {0}", e.Message);
                res.errorText = "Exception: " + e.Message;
                res.error = DefaultValues.ErrorCodes.HTTPERR_INTERNAL_ERROR;
                res.status = HttpStatusCode.BadRequest;
            }

            return res;
        }
        /// <summary>
        /// Takes the text between the first opening and closing UserString tags;
        /// "&lt;ls:UserString&gt;s1&lt;/ls:UserString&gt;" gives "s1". When the closing tag is
        /// missing, scanSecret keeps whatever the URL query supplied.
        /// </summary>
        private void GetScanSecretFujifilm(string soap, ref scanResultData res)
        {
            string findString = "<ls:UserString>";
            int startIndex = soap.IndexOf(findString) + findString.Length;
            int endIndex = soap.IndexOf("</ls:UserString>");
            if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
            {
                SimpleLog.Log.Error("UserString not found in {0} ", soap);
                return;
            }
            res.scanSecret = soap.Substring(startIndex, endIndex - startIndex);
            return;
        }

        /// <summary>
        /// Same tag extraction for ImageCount; "&lt;ls:ImageCount&gt;3&lt;/ls:ImageCount&gt;" sets
        /// pageCount to 3, and non-numeric text sets it to 0 because TryParse writes 0 on failure.
        /// </summary>
        private void GetImageCountFujifilm(string soap, ref scanResultData res)
        {
            string findString = "<ls:ImageCount>";
            int startIndex = soap.IndexOf(findString) + findString.Length;
            int endIndex = soap.IndexOf("</ls:ImageCount>");
            if (startIndex == -1 || endIndex == -1 || endIndex <= startIndex)
            {
                SimpleLog.Log.Error("ImageCount not found in {0} ", soap);
                return;
            }
            long tmpParseResult;
            // The parse result is only logged; pageCount takes whatever value TryParse produced.
            bool isParsable = long.TryParse(soap.Substring(startIndex, endIndex - startIndex), out tmpParseResult);
            SimpleLog.Log.Info("ImageCount parsed {0} to number: {1} ", isParsable, tmpParseResult);
            res.pageCount = tmpParseResult;
            return;
        }
        /// <summary>
        /// The first file part is read as SOAP metadata, up to 1,000,000 characters, for the secret
        /// and the image count; the second part is the scan data itself.
        /// </summary>
        private void DoFujifilmCapture(MultipartFormDataParser parser, ref scanResultData res, ref FilePart fp)
        {
            /* Fetch the scanSecret from the main body */
            string soap = StreamUtil.ReadToEnd(new StreamReader(parser.Files[0].Data, Encoding.UTF8), 1000000);
            GetScanSecretFujifilm(soap, ref res);
            GetImageCountFujifilm(soap, ref res);
            // Checks accumulate rather than return early, so a later failing check overwrites
            // errorText from an earlier one.
            if (res.scanSecret == null)
            {
                SimpleLog.Log.Error("WebService(multipart fujifilm): No scan secret");
                res.status = HttpStatusCode.BadRequest;
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                res.errorText = "No scan secret";
            }
            SimpleLog.Log.Info("WebService(multipart) Fujifilm ScanSecret: {0}", (res.scanSecret == null) ? "NO" : "YES");

            if (parser.Files.Count() < 2)
            {
                res.status = HttpStatusCode.BadRequest;
                res.errorText = "No scan data file";
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
            }
            fp = parser.Files[1];
        }
        /// <summary>
        /// A success code gets an XML SOAP envelope with an empty response element.
        /// MakeErrorResponse is used even for success because it takes a body and a content type,
        /// while codes from 400 up get an empty text/plain body.
        /// </summary>
        private HttpResponse CreateFujfilmHttpResponse(HttpStatusCode statusCode)
        {
            int code = (int)statusCode;

            if (code < 400)
            {
                string contenttype = "text/xml;charset=UTF-8";
                string responsebody = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                    " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                    " xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" >" +
                        "<soap:Body>" +
                            "<LinkSwAResponse xmlns=\"http://www.fujifilm.com/fb/2021/04/aip/library/linkageService\"/>" +
                        "</soap:Body>" +
                    "</soap:Envelope>";
                return new HttpResponse().MakeErrorResponse(code, responsebody, contenttype);
            }
            else
            {
                return new HttpResponse().MakeErrorResponse(code, "", "text/plain; charset=UTF-8");
            }
        }

        /// <summary>
        /// Requires the URL query secret and a first file part named scanData000, compared
        /// case-insensitively. Failures set status, error and errorText without returning, so the
        /// caller decides based on the final status.
        /// </summary>
        private void DoHPKyoceraCapture(MultipartFormDataParser parser, ref scanResultData res, ref FilePart fp)
        {
            if (res.scanSecret == null)
            {
                SimpleLog.Log.Error("WebService(multipart): No scan secret");
                res.status = HttpStatusCode.BadRequest;
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                res.errorText = "No scan secret";
            }

            if (parser.Files.Count() < 1)
            {
                res.status = HttpStatusCode.BadRequest;
                res.errorText = "No scan data file";
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
            }
            fp = parser.Files[0];

            SimpleLog.Log.Debug("WebService(multipart): Test file content");

            // Part names such as "SCANDATA000" pass; any other name is rejected with the actual
            // name in errorText.
            if (!fp.Name.Equals("scanData000", StringComparison.OrdinalIgnoreCase))
            {
                res.status = HttpStatusCode.BadRequest;
                res.errorText = "Wrong name of scan file: " + fp.Name;
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
            }
        }

        /// <summary>
        /// True when any non-file form field contains the substring "GetFile" (case-sensitive);
        /// DoXeroxCapture then stores nothing and the reply body becomes XRXNOTFOUND.
        /// </summary>
        private bool IsXeroxGetFileOperation(MultipartFormDataParser parser)
        {
            bool res = false;
            for (int i = 0; i < parser.Parameters.Count(); i++)
            {
                if (parser.Parameters[i].Data.Contains("GetFile"))
                {
                    SimpleLog.Log.Info("Xerox GetFile operation found in parameter {0}", i);
                    return true;
                }
            }
            return res;
        } 
        /// <summary>
        /// Looks through text or octet file parts for "NumberImagesScanned = N;" and returns the
        /// first N found. For "... NumberImagesScanned = 4; ..." the ';' is searched for within the
        /// 10 characters after the prefix, and "4" parses to 4. It returns 0 when nothing is found
        /// or parsed.
        /// </summary>
        private long GetXeroxImageCount(MultipartFormDataParser parser)
        {
            FilePart fp = null;
            long imageCount = 0;
            SimpleLog.Log.Debug("Xerox ImageCount count:{0} ", parser.Files.Count());
            for (int i = 0; i < parser.Files.Count(); i++)
            {
                fp = parser.Files[i];
                SimpleLog.Log.Debug("Xerox ImageCount count:{0} i:{1} {2}", parser.Files.Count(), i, fp.ContentType);
                if (fp.ContentType.Contains("text") || fp.ContentType.Contains("octet"))
                {
                    StreamReader fileReader = new StreamReader(fp.Data, Encoding.UTF8);
                    string sr = StreamUtil.ReadToEnd(fileReader, 1000000);
                    string prefix = "NumberImagesScanned = ";
                    int startIndex = sr.IndexOf(prefix);

                    SimpleLog.Log.Debug("Xerox ImageCount file:{0} startIdx {1} ", i, startIndex);
                    if (startIndex > 0)
                    {
                        startIndex += prefix.Length;
                        SimpleLog.Log.Debug("Xerox ImageCount startIdx {0} ", startIndex);
                        // Math.Min keeps the search window inside the string when the prefix sits
                        // near the end of the text.
                        int endIndex = sr.IndexOf(";", startIndex, Math.Min(10, sr.Length - startIndex));
                        SimpleLog.Log.Debug("Xerox ImageCount endIdx {0} ", endIndex);
                        if ((startIndex > 0 && endIndex > 0) || endIndex > startIndex)
                        {
                            string tmpimageCount = sr.Substring(startIndex, endIndex - startIndex);
                            SimpleLog.Log.Info("Xerox ImageCount imageCount {0}:  ", tmpimageCount);
                            // TryParse leaves imageCount at 0 for non-numeric text, so a malformed
                            // count is treated like a missing one.
                            bool isParsable = long.TryParse(tmpimageCount, out imageCount);
                            SimpleLog.Log.Info("Xerox ImageCount found in file {0}:{1} parsed {2} to number: {3} ", i, tmpimageCount, isParsable, imageCount);
                            fileReader.Close();
                            return imageCount;
                        }
                        else
                        {
                            SimpleLog.Log.Info("Xerox ImageCount not found in file {0}: {1} ", i, sr);
                        }
                    }
                    fileReader.Close();
                }
            }
            return imageCount;
        }

        /// <summary>
        /// Returns the image count, which is non-zero only on the count request. It leaves fp set
        /// only when the first part is an image named sendfile, and returns 0 with fp null for
        /// GetFile probes, requests with no file and unrecognised parts.
        /// </summary>
        private long DoXeroxCapture(MultipartFormDataParser parser, ref scanResultData res, ref FilePart fp, string vendor)
        {
            // A missing secret ends processing with a 400, which also stops anything from reaching
            // scanResultXerox.
            if (res.scanSecret == null)
            {
                SimpleLog.Log.Error("WebService(multipart) {0}: No scan secret", vendor);
                res.status = HttpStatusCode.BadRequest;
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                res.errorText = "No scan secret";
                return 0;
            }

            long imageCount = 0;
            res.getFileOperation = IsXeroxGetFileOperation(parser);
            SimpleLog.Log.Debug("WebService(multipart) {0} IsXeroxGetFileOperation {1} ", vendor, res.getFileOperation);

            // GetFile probes are answered without storing anything; CreateXeroxHttpResponse sends
            // back XRXNOTFOUND for them.
            if (res.getFileOperation)
            {
                SimpleLog.Log.Debug("WebService(multipart) {0}: getFile operation found. Waiting to the next requests.", vendor);
                return 0;
            }

            if (parser.Files.Count() > 0)
            {
                fp = parser.Files[0];
            }
            if (fp == null)
            {
                SimpleLog.Log.Debug("WebService(multipart) {0} : No file at the moment. Waiting to the next request.", vendor);
                return imageCount;
            }
            /* We have NOT a getFile operation and we have a file part - we can upload the file */
            SimpleLog.Log.Debug("WebService(multipart) {0}: file part found filename: {1} name: {2} mime type: {3} ", vendor, fp.FileName, fp.Name, fp.ContentType);

            // Classification examples: "image/tiff" is an image; "application/octet-stream" with
            // file name "scan.tif" is an image; "text/plain" with file name "job.txt" is read for
            // the image count.
            if (fp.ContentType.Contains("tiff") || (fp.ContentType.Contains("octet") && fp.FileName.Contains("tif")))
            {
                SimpleLog.Log.Debug("WebService(multipart) {0} : Upload file part found. ", vendor);
            }
            else if ((fp.ContentType.Contains("octet") || fp.ContentType.Contains("text")) && fp.FileName.Contains("tif") == false)
            {
                // Clearing fp afterwards keeps the count part from being stored as scan data.
                imageCount = GetXeroxImageCount(parser);
                SimpleLog.Log.Debug("WebService(multipart) {0} : ImageCount may found {1}", vendor, imageCount);
                fp = null;
            }
            else
            {
                SimpleLog.Log.Debug("WebService(multipart) {0}: file part found without image or imageCount mime type: {1}", vendor, fp.ContentType);
                fp = null;
            }

            // An image part must be named sendfile, compared case-insensitively; any other name
            // rejects the upload.
            if (fp != null && !fp.Name.Equals("sendfile", StringComparison.OrdinalIgnoreCase))
            {
                SimpleLog.Log.Warning("WebService(multipart) {0}: Wrong name of scan file: {1} ", vendor, fp.Name);
                res.status = HttpStatusCode.BadRequest;
                res.errorText = "Wrong name of scan file: " + fp.Name;
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                fp = null;
            }
            return imageCount;
        }

        /// <summary>
        /// A successful GetFile probe gets the body XRXNOTFOUND as text/plain; every other outcome,
        /// success or failure, gets an empty text/plain body with the status code.
        /// </summary>
        private HttpResponse CreateXeroxHttpResponse(scanResultData srd)
        {
            int code = (int)srd.status;

            if (srd.getFileOperation && (code < 400))
            {
                string contenttype = "text/plain;charset=UTF-8";
                string responsebody = "XRXNOTFOUND";
                return new HttpResponse().MakeErrorResponse(code, responsebody, contenttype);
            }
            else
            {
                return new HttpResponse().MakeErrorResponse(code, "", "text/plain; charset=UTF-8");
            }
        }
        /// <summary>
        /// The secret comes from the body: exactly one file part is required, and the first form
        /// field must be named scanSecret (case-sensitive). Its value replaces anything taken from
        /// the URL query.
        /// </summary>
        private void DoBrotherCapture(MultipartFormDataParser parser, ref scanResultData res, ref FilePart fp)
        {
            /* Fetch the scanSecret */
            if ((parser.Files.Count() == 1) && (parser.Parameters[0].Name.Equals("scanSecret")))
            {
                res.scanSecret = parser.Parameters[0].Data;
            }
            else
            {
                SimpleLog.Log.Error("WebService(multipart): No scan secret");
                res.status = HttpStatusCode.BadRequest;
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                res.errorText = "No scan secret";
            }

            if (parser.Files.Count() < 1)
            {
                res.status = HttpStatusCode.BadRequest;
                res.errorText = "No scan data file";
                res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
            }
            fp = parser.Files[0];
        }

        /// <summary>
        /// Serves a WebDAV-style uploader. OPTIONS, PROPFIND, DELETE and empty PUT requests are
        /// answered directly with sendToScanManager false, and only a PUT with a body is stored.
        /// The response goes out through the out parameter while the result carries the status and
        /// the file details.
        /// </summary>
        private scanResultData DoKMCapture(PixHttpRequest request, out HttpResponse response)
        {
            scanResultData res = new scanResultData();

            try
            {
                SimpleLog.Log.Info("WebService(KM): Received Capture request, method: {0} url: {1} ", request.Method, request.Url);

                /* Handle little extra HTTP WebDAV methods around the PUT request */
                switch (request.Method)
                {
                    case "OPTIONS":
                        /* Client will test for PUT availability with an OPTIONS method request, reply with OK. */
                        response = new HttpResponse(200, "HTTP/1.1");
                        // Advertises DAV class 1,2 and the full method list so the client goes on
                        // to attempt its PUT.
                        response.SetHeader("DAV", "1.2");
                        response.SetHeader("Allow", "OPTIONS, GET, POST, HEAD, DELETE, PUT, LOCK, UNLOCK, PROPPATCH, COPY, MOVE, PROPFIND, MKCOL");
                        response.SetHeader("MS-Author-Via", "DAV");
                        response.SetBody("");
                        res.status = (HttpStatusCode)response.Status;
                        res.sendToScanManager = false;
                        return res; 
                    case "PROPFIND":
                        /* Client might check if folders are writeable with a PROPFIND Depth:0 request, check if the requested uri contains a trailing slash, return instanly, otherwise reply with not found */
                        if (request.Url.EndsWith("/"))
                        {
                            // A trailing-slash URL is answered with a fixed 207 Multi-Status body
                            // that describes a collection, so a writability probe on a folder
                            // succeeds; any other PROPFIND target gets a 404.
                            string contenttype = "text/xml;charset=UTF-8";
                            string responsebody = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                      "<D:multistatus xmlns:D=\"DAV:\">" +
                                      "<D:response><D:href>/kmupload/ten111/print111/scan111/</D:href><D:propstat><D:prop><D:resourcetype><D:collection/></D:resourcetype></D:prop><D:status>HTTP/1.1 200 </D:status></D:propstat></D:response>" +
                                      "</D:multistatus>";
                            response = new HttpResponse();
                            // The Make methods configure the same response object, so the returned
                            // value is not needed.
                            response.MakeErrorResponse(207, responsebody, contenttype);
                            res.status = (HttpStatusCode)response.Status;
                            res.sendToScanManager = false;
                            return res;
                        }
                        response = CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                        res.status = (HttpStatusCode)response.Status;
                        res.sendToScanManager = false;
                        return res;
                    // Deletion is acknowledged with 200 and nothing is removed.
                    case "DELETE":
                        /* Client might try to delete a session or temporary file that it created, just return OK */
                        response = CreateSimpleHttpResponse(HttpStatusCode.OK);
                        res.status = (HttpStatusCode)response.Status;
                        res.sendToScanManager = false;
                        return res;
                    case "PUT":
                        /* If this is not a delete request then fall through to handle the actual PUT request below */
                        if (request.BodyLength == 0)
                        {
                            /* Empty PUT request, just reply with 200 OK */
                            response = CreateSimpleHttpResponse(HttpStatusCode.OK);
                            // An empty PUT is acknowledged without writing a temp file or calling
                            // the callback.
                            res.status = (HttpStatusCode)response.Status;
                            res.sendToScanManager = false;
                            return res;
                        }
                        break;
                    // Methods outside these four, GET for example, get a 500 and an error code.
                    default:
                        response = CreateSimpleHttpResponse(HttpStatusCode.InternalServerError);
                        res.status = (HttpStatusCode)response.Status;
                        res.sendToScanManager = false;
                        res.errorText = "Wrong HTTP method: " + request.Method;
                        res.error = DefaultValues.ErrorCodes.HTTPERR_NOT_MULTIPART;
                        return res;
                }

                /* Handle the actual PUT request */

                if ((res.scanSecret = GetKMScanSecret(Uri.UnescapeDataString(request.Url))) == null)
                {
                    // The secret comes from the URL path; see GetKMScanSecret for which piece is
                    // taken.
                    SimpleLog.Log.Error("WebService(KM): No Secret");
                    response = CreateSimpleHttpResponse(HttpStatusCode.BadRequest);
                    res.status = (HttpStatusCode)response.Status;
                    res.errorText = "No secret";
                    res.error = DefaultValues.ErrorCodes.HTTPERR_BAD_MULTIPART;
                    return res;
                }

                /* The content-type is probably octet-stream, just copy it to srd so we may determine if its a tiff or pdf or whatever */
                res.mimeType = GetRequestHeaderValueByName(request, "content-type") ?? "";

                // From here on the flow matches the multipart path: a temp file name, a per-scan
                // key, and the encryption type taken from the disable setting.
                res.encryptedScanDataFileName = SecureTempManager.GetTempFileName();
                res.encryptionKey = generateEncryptionKey(res);

                PixEncryptionType encType = (DefaultValues.getDisableScannedDocumentEncryption() == true) ? PixEncryptionType.None : PixEncryptionType.Stream;

                if (encType == PixEncryptionType.None) {
                    SimpleLog.Log.Debug("WebService(KM): Make plain text tmp file for scan, file: {0}", res.encryptedScanDataFileName);
                } else {
                    SimpleLog.Log.Debug("WebService(KM): Make encrypted tmp file for scan, file: {0}", res.encryptedScanDataFileName);
                }

                using (FileStream fileStream = new FileStream(res.encryptedScanDataFileName, FileMode.OpenOrCreate))
                {
                    using (PixEncryptorStream encryptor = new PixEncryptorStream(fileStream, res.encryptionKey, encType))
                    {
                        // The request body is streamed straight into the encrypted temp file in 1
                        // MiB chunks; originalContentLength is the plain byte count.
                        res.originalContentLength = encryptor.EncryptStream(request.BodyStream, 1048576);
                    }
                }
                SimpleLog.Log.Debug("WebService(KM): Original content length: {0}", res.originalContentLength);

                // Only URLs ending in ".tif" (case-sensitive) are kept. Any other upload is still
                // written and then deleted, and its key and length are cleared so the callback is
                // not called, while the client still gets 201 Created.
                if (request.Url.EndsWith(".tif") == false)
                {
                    SimpleLog.Log.Info("Upload skipped. File deleted. Url was: {0}.", request.Url);
                    File.Delete(res.encryptedScanDataFileName);
                    res.encryptedScanDataFileName = null;
                    res.encryptionKey = String.Empty;
                    res.originalContentLength = 0;
                    res.sendToScanManager = false;
                }

                response = CreateSimpleHttpResponse(HttpStatusCode.Created);
                res.status = (HttpStatusCode)response.Status;
            }
            catch (Exception e)
            {
                // Exceptions become a 500 reply with the internal-error code and the callback
                // disabled.
                SimpleLog.Log.Error("WebService(KM): User exception, ex: {0}", e.Message);
                response = CreateSimpleHttpResponse(HttpStatusCode.InternalServerError);
                res.status = (HttpStatusCode)response.Status;
                res.errorText = "Exception: " + e.Message;
                res.sendToScanManager = false;
                res.error = DefaultValues.ErrorCodes.HTTPERR_INTERNAL_ERROR;
                return res;
            }

            return res;
        }

        /// <summary>
        /// Splits on '/', so "/scan/km/t1/s1/page.tif" gives "", "scan", "km", "t1", "s1",
        /// "page.tif" and returns "s1"; a URL with fewer than five pieces returns null.
        /// </summary>
        private string GetKMScanSecret(string absoluteUri)
        {
            string[] scanSecrets = absoluteUri.Split('/');

            return (scanSecrets.Length < 5) ? null : scanSecrets[4];
        }

        /// <summary>
        /// Answers an IPP request for the queue named by resId. The body is parsed into an IPP
        /// response; print data is stored by doHandlePrintJob; and the HTTP reply carries that
        /// method's status together with the encoded IPP response.
        /// </summary>
        private HttpResponse DoPrint(PixHttpRequest request, string signID, string resId)
        {
            byte[] bytes = null;

            QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId(resId);

            string url = request.Url;

            HttpStatusCode statusCode = HttpStatusCode.OK;

            IPPServerResponse ippResponse = null;
            IPPPrinter ippPrinter = null;

            Stream requestStream = null;

            HttpResponse response = null;

            try
            {
                // Unknown queues are rejected with a 404 before any of the body is read.
                if (queue == null)
                {
                    SimpleLog.Log.Error("WebService: IPP request from unknown printer: {0}:{1}", signID, resId);
                    return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                }

                requestStream = request.BodyStream;

                ippPrinter = IPPPrinter.getOrCreateIPPPrinter(queue.printer, url);

                // Job id taken from ticks since the epoch modulo int.MaxValue, which keeps it in
                // the int range; ticks of 2147483648 give 1. The zero case is then moved to 1, so
                // ids run from 1 to 2147483646.
                var jobId = Convert.ToInt32((DateTime.Now - Genesis).Ticks % 2147483647);
                jobId = (jobId == 0) ? 1 : jobId;

                // The parser reads the IPP header from the request stream, and doHandlePrintJob
                // then copies the same stream from the point where the parser stopped.
                ippResponse = new IPPReqParser(ippPrinter, jobId).ParseRequest(requestStream);

                if (ippResponse.ippRequest != null)
                {
                    SimpleLog.Log.Info("WebService: Received IPP request {0} for printer: {1}:{2}", ippResponse.ippRequest.Operation, signID, resId);

                    switch (ippResponse.ippRequest.Operation)
                    {
                        // These operations need no extra work; the parsed IPP response is returned
                        // with HTTP 200.
                        case IPPOperation.GetPrinterAttributes:
                            break;
                        case IPPOperation.PrintURI:
                            break;
                        case IPPOperation.CreateJob:
                            break;
                        case IPPOperation.PrintJob:
                        case IPPOperation.SendDocument:
                            if (_JobManager != null)
                            {
                                // doHandlePrintJob returns NotFound for refused jobs and OK
                                // otherwise, and that becomes the HTTP status of the reply.
                                if ((statusCode = doHandlePrintJob(requestStream, ippResponse, queue, signID, resId)) == HttpStatusCode.OK)
                                {
                                    SimpleLog.Log.Info("Request parsed successfully, copying print job (id: {0}) to spool folder", ippResponse.jobId);
                                }
                                // The IPP job is marked completed whatever doHandlePrintJob
                                // returned.
                                ippPrinter.updateJob(ippResponse.jobId, IPPJobState.Completed);
                            }
                            break;

                        case IPPOperation.ValidateJob:
                            // A ValidateJob that the parser did not answer with successful-ok gets
                            // a bare 401 with no IPP body.
                            if (ippResponse.ippResponse.Status != IPPStatus.SuccessfulOk)
                            {
                                response = CreateSimpleHttpResponse(HttpStatusCode.Unauthorized);
                                return response;
                            }
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    SimpleLog.Log.Error("WebService: Received IPP request (null) for printer: {0}:{1}", signID, resId);
                }
            }
            catch (Exception e)
            {
                // Exceptions from parsing or job handling are logged, and the reply is then built
                // from whatever state had been reached.
                SimpleLog.Log.Error("IPPServer Unknown Error Ocurred: ", e);
            }

            response = new HttpResponse((int)statusCode, "HTTP/1.1");

            // Without a parsed response there is no IPP body to send, so an empty body goes with
            // the status.
            if (ippResponse == null)
            {
                response.SetBody("");
            }
            else
            {
                if (bytes == null)
                {
                    bytes = ippResponse.ippResponse.ToBytes();
                }

                // The IPP reply goes back as the HTTP body with the application/ipp content type.
                response.SetHeader("Content-Type", "application/ipp");
                response.SetBody(bytes);
            }

            return response;
        }

        /// <summary>
        /// Turns one IPP print request into a spooled job. It builds JobInfo, checks queue groups
        /// and the user, drains refused jobs, decompresses and encrypts the data into a temporary
        /// spool file, optionally converts PostScript, picks the job mode and calls AddJob. Storage
        /// failures still return OK; only refused jobs return NotFound.
        /// </summary>
        private HttpStatusCode doHandlePrintJob(Stream requestStream, IPPServerResponse response, QueueInfo queue, string signId, string resId)
        {
            // Reprint jobs skip the user lookup, so this empty UserInfo is what the later checks
            // see for them.
            UserInfo ui = new UserInfo();
            SimpleLog.Log.Info("WebService: Request parsed, print job id: {0}", response.jobId);

            ConfigInfo config = ConfigurationUtils.ConfigInfoUtils.getConfiguration();

            // getForceOfflineNoWait to online mode if set. We read this setting again because the print file will awaiting the true settings.
            bool offlineMode = PixDefault.DefaultValues.GetForceOfflineNoWait();
            SimpleLog.Log.Info($"offlineMode={offlineMode}");

            /* Convert IPPRequest into JobInfo */
            JobInfo jobinfo = ToJobInfo(response.ippRequest);
            // The copy count comes only from the parser's response, and only when it is above 1;
            // ToJobInfo deliberately ignores the request's copies attribute.
            if (response.copies > 1)
            {
                jobinfo.requestedCopies = response.copies;
            }
            // Job name fallback order: the request attribute, then the parser's job name, then "No
            // jobName" further down.
            if (string.IsNullOrEmpty(jobinfo.jobName))
            {
                jobinfo.jobName = response.jobName;
            }

            var name = PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, signId);

            var uniqueID = Guid.NewGuid().ToString();

            // For user "u1" and job id 42 the path is JobPath/u1-42-{guid}; while the user is
            // still null it interpolates as empty, giving "-42-{guid}". AddJob later gets the same
            // base with .json for the metadata.
            var jobLocation = Path.Combine(DefaultValues.JobPath, $"{jobinfo.tenantUserId}-{response.jobId}-{uniqueID}");

            // Data is written under the temporary suffix, so CleanUpJobsFolder removes any copy
            // that never reached AddJob when the listeners next start.
            var tempJobLocation = $"{jobLocation}{extIPPS2JM}";

            jobinfo.submitTime = DateTime.Now;
            jobinfo.restoreTime = DateTime.Now;

            if (string.IsNullOrEmpty(jobinfo.jobName))
            {
                jobinfo.jobName = "No jobName";
            }
            if (string.IsNullOrEmpty(jobinfo.documentName))
            {
                jobinfo.documentName = "No documentName";
            }

            // Reprints are detected by job name. They skip the user lookup, the group and user
            // checks and the mode decision, and always end in mode O.
            var reprintJob = _JobManager.isReprintJob(jobinfo.jobName);

            // The handle is compared with -1 throughout to decide whether a client process can be
            // messaged and whether getUserInfoFromJobInfo is told one is present.
            var compId = _CompServer.getHandle(jobinfo.tenantUserId);

            if (!reprintJob)
            {
                ui = _JobManager.getUserInfoFromJobInfo(jobinfo, (compId != -1));

            }

            if (jobinfo.tenantUserId == null)
            {
                jobinfo.tenantUserId = string.Empty;
            }

            SimpleLog.Log.Debug("WebService: User: {0}, groups: {1}, user uri: {2}", jobinfo.tenantUserId, ui.groups.Count(), ui.Uri);

            Stream jobOutputStream = null;
            bool outputStreamNeedsDisposing = false;

            if (!reprintJob)
            {
                // Examine receives jobinfo by reference and returns the ids used in every later
                // OnPrintModeSet and OnPrintJobDeleted call for this job.
                jobinfo.extJobIDs = ExternalJobMonitorManager.Examine(ref jobinfo, queue.name);

                /* No queues defined for this job are accessible to the user */
                bool cantAccessQueue = false;
                // A queue with no groups is open to everyone. Otherwise the user needs at least
                // one group in common: queue {A, B} with user {B} is allowed, and user {C} is
                // refused.
                if (queue.groups != null && queue.groups.Count > 0)
                {
                    SimpleLog.Log.Debug("WebService: Queue: {0}, groups: {1}", queue.name, queue.groups.Count());
                    cantAccessQueue = !queue.groups.Any(grp => ui.groups.Contains(grp));
                }

                if (cantAccessQueue)
                {
                    SimpleLog.Log.Debug("WebService: Print to {0} not allowed because of user group membership", resId);
                    foreach (string grp in queue.groups)
                    {
                        SimpleLog.Log.Debug("WebService: Print to {0}, Queue group: {1}", resId, grp);
                    }
                    foreach (string grp in ui.groups)
                    {
                        SimpleLog.Log.Debug("WebService: Print to {0}, User group: {1}", resId, grp);
                    }
                    string text = string.Format("User: {0}", jobinfo.tenantUserId);
                    AuditManager.AddAuditEvent(AuditErrorType.AE_SECURITYOPERATION, 0, text, queue.printer, queue, queue.driverInfo);
                    ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, string.Format("Print to {0} not allowed because of user group membership", resId));
                }


                bool unknownUser = false;

                // In some rare cases, the uri cannot be found in the userinfo and the print job shouldn't be handled
                if (string.IsNullOrEmpty(ui.Uri) ||
                    string.IsNullOrEmpty(PixAuthHandler.GetRT(PixAuthHandler.Auth.Default, jobinfo.tenantUserId)))
                {
                    // A user is treated as unknown when the user info has no Uri or
                    // PixAuthHandler.GetRT gives an empty value for the user; both refusal reasons
                    // are audited and reported, and the first does not skip the second check.
                    unknownUser = true;

                    SimpleLog.Log.Debug("WebService: Print to {0} not allowed because user {1} is not known", resId, jobinfo.tenantUserId);

                    var text = string.Format("User {0} is not known, deleting job", jobinfo.tenantUserId);

                    AuditManager.AddAuditEvent(
                        AuditErrorType.AE_UNKNOWNUSERRESPONSE,
                        0,
                        text,
                        jobinfo.printerId,
                        jobinfo.queueId);

                    ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, string.Format("Print to {0} not allowed because user {1} is not known", resId, jobinfo.tenantUserId));
                }

                // For a refused job the connected client is told with PRINTFAILED, then the rest
                // of the body is read and discarded so the sender's upload can finish, and
                // NotFound is returned for DoPrint to use as the HTTP status.
                if (cantAccessQueue || unknownUser)
                {
                    if (compId != -1)
                    {
                        NotifyPrint notifyPrintObj = null;
                        notifyPrintObj = new NotifyPrint
                        {
                            printer = name,
                            printLater = (ConfigurationUtils.ConfigInfoUtils.getConfiguration().enablePrintLater && ui.printLater),
                            jobName = jobinfo.jobName
                        };
                        _CompServer.SendMessage(compId, (int)ServiceCompMessages.Message.PRINTFAILED, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(notifyPrintObj)));
                    }
                    drainJob(requestStream);
                    return HttpStatusCode.NotFound;
                }
            }
            else
            {
                /* It's a reprint job */
                jobinfo.mode = JobInformation.ModeType.O;
            }

            // Decompression follows the compression attribute. Both decompressors are created with
            // leaveOpen true, so disposing them in finally leaves the request stream open; any
            // other value is copied as is.
            jobOutputStream = requestStream;

            try
            {
                switch (jobinfo.compression)
                {
                    case "gzip":
                        SimpleLog.Log.Debug("WebService: Using decompression: GZip");
                        jobOutputStream = new GZipStream(requestStream, CompressionMode.Decompress, true);
                        outputStreamNeedsDisposing = true;
                        break;

                    case "deflate":
                        SimpleLog.Log.Debug("WebService: Using decompression: Deflate");
                        jobOutputStream = new DeflateStream(requestStream, CompressionMode.Decompress, true);
                        outputStreamNeedsDisposing = true;
                        break;

                    default:
                        SimpleLog.Log.Debug("WebService: Input stream is not compressed");
                        break;
                }

                // FileMode.Create truncates any existing file. The spool file is always encrypted
                // with the tenant id as key, unlike scans, whose encryption can be switched off.
                using (FileStream fileStream = new FileStream(tempJobLocation, FileMode.Create))
                {
                    SimpleLog.Log.Debug("WebService: Encrypting and parsing input stream, into file: {0}", tempJobLocation);

                    using (PixEncryptorStream encryptor = new PixEncryptorStream(fileStream, DefaultValues.TenantID, PixEncryptionType.Stream))
                    {
                        // The same bytes are written to the encryptor and fed to DSParser, which
                        // receives jobinfo when it stops; the recorded size is the decompressed
                        // byte count.
                        long ioutput = CopyStreamAndParse(jobOutputStream, encryptor, jobinfo);
                        SimpleLog.Log.Debug("WebService: Received {0} bytes", ioutput);
                        jobinfo.printJobSize = ioutput;
                    }
                }

                // Zero bytes also covers a copy that failed, since CopyStreamAndParse returns 0
                // after an exception. The file is deleted, the event is audited and reported, and
                // OK is returned so the sender sees success.
                if (jobinfo.printJobSize <= 0)
                {
                    SimpleLog.Log.Debug("WebService: Input stream is ZERO bytes, forget print job");
                    System.IO.File.Delete(tempJobLocation);
                    {
                        string text = string.Format("User: {0}, PrintMode: {1}", jobinfo.tenantUserId, jobinfo.mode);
                        AuditManager.AddAuditEvent(AuditErrorType.AE_SECURITYOPERATION, 0, text, queue.printer, queue, queue.driverInfo);
                    }
                    ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, "Input stream is ZERO bytes");
                    return HttpStatusCode.OK;
                }

                /* if enabled on printer or EnableAutomaticConversionToPDF registry key enabled, convert postscript to pdf on Windows */
                if (OperatingSystem.IsWindows())
                {
                    // Conversion runs only on Windows, only for PostScript jobs, and only when the
                    // registry setting or the convertAnywherePS option is on. If doPS2PDF reports
                    // failure, the job is dropped but OK is still returned.
                    if ((DefaultValues.getEnableAutomaticConversionToPdf() || config.convertAnywherePS) && (jobinfo.pdl == JobInformation.JobPDL.POSTSCRIPT))
                    {
                        if (UpgradeManager.UpgradeMgr.doPS2PDF() == false)
                        {
                            SimpleLog.Log.Error("Webservice: getting / loading ps2pdf failed");
                            ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, "Loading ps2pdf failed");
                            return HttpStatusCode.OK;
                        }
                        else
                        {
                            ConvertPSToPDF(tempJobLocation, jobinfo);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // A failure while writing the spool file drops the job but still returns OK; any
                // partial file left with the temporary suffix is removed by the next
                // CleanUpJobsFolder.
                SimpleLog.Log.Error("WebService: Failed to copy print job (id: {0}) to spool folder: {1}\n{2}", response.jobId, e.Message, e.StackTrace);
                ExternalJobMonitorManager.OnPrintJobDeleted(jobinfo.extJobIDs, "Failed to copy print job to spool folder");
                return HttpStatusCode.OK;
            }
            finally
            {
                // Only the decompressor created above is disposed; the request stream itself
                // belongs to the listener.
                if (outputStreamNeedsDisposing)
                {
                    jobOutputStream.Dispose();
                    jobOutputStream = null;
                }
            }

            SimpleLog.Log.Debug("WebService: Initial job mode: {0}", jobinfo.mode.ToString());

            // These are passed by reference to getPrintMode and then to AddJob; when either is
            // set, the print notification at the end is suppressed.
            bool getPrintModeAsked = false;
            bool notifiedForOffline = false;
            /* if not reprint job modify the job type (h -> o, s) */
            if (!reprintJob)
            {
                /* Printer Called Out Externally
                 * Required which means that all jobs must be shown as "To Be Released" regardless if the client is installed or not.
                 * Because no client will be installed and all jobs must be displayed as "To be released", we set the Job Mode to "O".
                 */
                if ((queue.printerCalledOutExternally == true) && (jobinfo.pdl != JobInformation.JobPDL.PDF) && (jobinfo.pdl != JobInformation.JobPDL.XPS))
                {
                    // Jobs on a printer with printerCalledOutExternally set, other than PDF or
                    // XPS, are forced to mode O and added at once, skipping getPrintMode and the
                    // final client notification.
                    jobinfo.mode = ModeType.O;

                    ExternalJobMonitorManager.OnPrintModeSet(jobinfo.extJobIDs, jobinfo.mode);

                    SimpleLog.Log.Info("WebService_doHandlePrintJob: Job to spool folder. PrintCalledOutExternally, Mode: {0}, size: {1}, job: {2}, user: {3}, jobName: '{4}', docName: '{5}'",
                        jobinfo.mode, jobinfo.printJobSize, tempJobLocation, jobinfo.tenantUserId, jobinfo.jobName, jobinfo.documentName);

                    _JobManager.AddJob(resId, tempJobLocation, $"{jobLocation}.json", jobinfo, getPrintModeAsked, notifiedForOffline);

                    SimpleLog.Log.Debug("WebService: Printer called out externally. Job info written successfully.");
                    
                    return HttpStatusCode.OK;
                }
                else
                {
                    // The mode is decided by the JobManager when a client is connected or the user
                    // has a Uri; otherwise local printers get S and other printers get O.
                    if (compId != -1 || !string.IsNullOrEmpty(ui.Uri))
                    {
                        /* user has alternate queues that are apllicable */
                        jobinfo.queueId = resId;
                        // getPrintMode can move the job to another queue by changing queueId,
                        // which is why queueId is seeded with the current resId just before.
                        jobinfo.mode = _JobManager.getPrintMode(jobinfo, ui, queue, compId, signId, false, ref getPrintModeAsked, ref notifiedForOffline);

                        // After a move, resId, queue, signId and the display name are reloaded
                        // from the new queue, so AddJob and the notification refer to the queue
                        // the job now belongs to.
                        if (resId != jobinfo.queueId)
                        {
                            SimpleLog.Log.Debug("WebService: Job moved from queue {0} to {1}", resId, jobinfo.queueId);

                            /* change From queue */
                            resId = jobinfo.queueId;
                            queue = PrinterInfoUtils.GetQueueInfoByResId(resId);
                            signId = queue.printer.signId;
                            name = PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, signId);
                        }
                    }
                    else
                    {
                        if (queue.printer.type == printerType.Local)
                        {
                            /* this is case ladmin exclusive queue */
                            jobinfo.mode = ModeType.S;
                        }
                        else
                        {
                            jobinfo.mode = ModeType.O;
                        }
                    }
                }
            }
            else
            {
                jobinfo.mode = ModeType.O;
            }

            SimpleLog.Log.Debug("WebService: Final job mode: {0} ({1} / {2})", jobinfo.mode.ToString(), getPrintModeAsked ? "Asked print mode" : "Not asked print mode", notifiedForOffline ? "Notified offline" : "Not notified offline");

            // The external monitor learns the final mode before the job is handed to the
            // JobManager.
            ExternalJobMonitorManager.OnPrintModeSet(jobinfo.extJobIDs, jobinfo.mode);

            SimpleLog.Log.Info("WebService: Job to spool folder. Mode: {0}, size: {1}, job: {2}, user: {3}, jobName: '{4}', docName: '{5}', ejmJobId: '{6}'",
                jobinfo.mode, jobinfo.printJobSize, tempJobLocation, jobinfo.tenantUserId, jobinfo.jobName, jobinfo.documentName,
                (jobinfo.extJobIDs != null) ? string.Join(' ', jobinfo.extJobIDs) : "N/A");

            // The job is registered under the possibly updated resId, with the temp data path and
            // the .json metadata path built from the same base.
            _JobManager.AddJob(resId, tempJobLocation, $"{jobLocation}.json", jobinfo, getPrintModeAsked, notifiedForOffline);

            // A PRINTJOB notice is sent only for a non-reprint job whose user wants notifications,
            // when no mode question or offline notice was already shown and a client is connected.
            if (!reprintJob && ui.showPrintNotification && !getPrintModeAsked && !notifiedForOffline && compId != -1)
            {
                // For local printers the notice also depends on localPrintNotify. Where it is
                // sent, the printer name is empty, and printLater is true only for mode H.
                if ((queue.printer.type == printerType.Local) && (ConfigInfoUtils.getConfiguration().localPrintNotify == false))
                {
                    SimpleLog.Log.Info("WebService: Print notification disabled for local printers");
                }
                else
                {
                    SimpleLog.Log.Debug("WebService: Sending print notification to comp {0}", compId);

                    NotifyPrint notifyPrintObj = null;
                    notifyPrintObj = new NotifyPrint
                    {
                        printer = queue.printer.type == printerType.Local ? string.Empty : name,
                        printLater = jobinfo.mode == ModeType.H,
                        jobName = jobinfo.jobName,
                    };
                    _CompServer.SendMessage(compId, (int)ServiceCompMessages.Message.PRINTJOB, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(notifyPrintObj)));
                }
            }

            SimpleLog.Log.Debug("WebService: Job info written succesfully.");
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Rewrites the encrypted spool file as PDF in place. The job is decrypted to a temp
        /// PostScript file and converted to a temp PDF file; if that file exists, it is
        /// re-encrypted over the job file and pdl and printJobSize are updated. Both temp files are
        /// deleted in finally, whatever the outcome.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void ConvertPSToPDF(string jobLocation, JobInfo jobinfo)
        {
            SimpleLog.Log.Info("Webservice: Converting PS stream to PDF format using ps2pdf");

            string psFile = SecureTempManager.GetTempFileName();
            string pdfFile = SecureTempManager.GetTempFileName();

            try
            {
                SimpleLog.Log.Debug("Webservice: Decrypting stream to temporary file: {0} -> {1}", jobLocation, psFile);

                using (FileStream psFileStream = new FileStream(psFile, FileMode.Create))
                {
                    using (FileStream jobFileStream = new FileStream(jobLocation, FileMode.Open))
                    {
                        using (PixDecryptorStream jobFileDecryptor = new PixDecryptorStream(jobFileStream, DefaultValues.TenantID, PixEncryptionType.Stream))
                        {
                            // Decryption uses the same tenant-id key and stream type as the spool
                            // write in doHandlePrintJob, in 1 MiB chunks.
                            jobFileDecryptor.DecryptStream(psFileStream, 1048576);
                        }
                    }
                }

                SimpleLog.Log.Debug("Webservice: Running ps2pdf to get PDF file: {0} -> {1}", psFile, pdfFile);

                int returnVal;
                try
                {
                    // The native converter's exceptions are caught here so the file-existence
                    // check below still decides the outcome.
                    returnVal = PrintPSToPDF(psFile, pdfFile, true, "1.7", 300);
                    SimpleLog.Log.Debug("Webservice: ps2pdf returned {0}", returnVal);
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("Webservice: ps2pdf exception: {0}\n{1}", e.Message, e);
                }

                // Success is judged by whether the output file exists, not by the return value;
                // with no file, the job stays as the original PostScript.
                if (System.IO.File.Exists(pdfFile) == true)
                {
                    SimpleLog.Log.Debug("Webservice: Encrypting converted PDF stream to job file");

                    using (FileStream pdfFileStream = new FileStream(pdfFile, FileMode.Open))
                    {
                        using (FileStream jobFileStream = new FileStream(jobLocation, FileMode.Create))
                        {
                            using (PixEncryptorStream jobFileEncryptor = new PixEncryptorStream(jobFileStream, DefaultValues.TenantID, PixEncryptionType.Stream))
                            {
                                jobFileEncryptor.EncryptStream(pdfFileStream, 1048576);
                            }
                        }
                    }

                    System.IO.FileInfo pdfInfo = new System.IO.FileInfo(pdfFile);

                    jobinfo.pdl = JobInformation.JobPDL.PDF;
                    // The new size is the unencrypted PDF length, which matches how printJobSize
                    // counts the bytes received.
                    jobinfo.printJobSize = pdfInfo.Length;
                    SimpleLog.Log.Debug("WebService: New PDF job size: {0} bytes", jobinfo.printJobSize);
                }
                else
                {
                    SimpleLog.Log.Warning("Webservice: Failed to convert PS stream to PDF format.");
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("Webservice: Caught exception while trying to convert PS stream to PDF format.", e);
            }
            finally
            {
                try
                {
                    // Each temp file is deleted in its own try, so a failure on the first does not
                    // keep the second.
                    System.IO.File.Delete(psFile);
                }
                catch (Exception) { }
                try
                {
                    System.IO.File.Delete(pdfFile);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Copies src to dest in 64 KiB chunks and feeds every chunk to DSParser, which receives
        /// jobinfo only after the last read. Any exception is logged and reported as 0 bytes
        /// copied, which doHandlePrintJob treats as an empty job.
        /// </summary>
        public static long CopyStreamAndParse(Stream src, Stream dest, JobInfo jobinfo)
        {
            long copied = 0;
            DSParser parser = new DSParser();
            // The parser obtains its temporary files from SecureTempManager.
            parser.GetTempFileNameCallback = SecureTempManager.GetTempFileName;

            parser.Start();
            try
            {
                int read;
                byte[] buffer = new byte[65536];
                // Read returning 0 marks the end of the stream; Stop is reached only after all of
                // the data has been written and parsed.
                while ((read = src.Read(buffer, 0, buffer.Length)) != 0)
                {
                    copied += read;
                    dest.Write(buffer, 0, read);
                    parser.Data(buffer, read);
                }
                parser.Stop(jobinfo);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WebService: CopyStreamAndParse, Failed to copy print job, ex: {0}\n{1}", e.Message, e);
                copied = 0;
            }
            return copied;
        }

        /// <summary>
        /// Keeps reading until ten consecutive reads return nothing, sleeping 50 ms after each, so
        /// it returns at least about 500 ms after the last data; any non-empty read resets the run.
        /// Exceptions are logged and rethrown.
        /// </summary>
        public static void CopyStream(Stream src, Stream dest)
        {
            try
            {
                long copied = 0;
                int read;
                int zeroReadTimes = 0;
                int zeroReadOperationTime = 0;
                byte[] buffer = new byte[1048576];
                while (zeroReadTimes < 10)
                {
                    read = src.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        zeroReadTimes++;
                        zeroReadOperationTime++;
                        System.Threading.Thread.Sleep(50);
                    }
                    else
                    {
                        dest.Write(buffer, 0, read);
                        copied += read;
                        zeroReadTimes = 0;
                    }
                }
                // The two counters differ only when empty reads happened before later data. For
                // example, 3 empty reads, then data, then the final 10 give 13 against 10, and the
                // debug line is logged.
                if (zeroReadOperationTime != zeroReadTimes)
                {
                    SimpleLog.Log.Debug("WebService: CopyStream, {0}, retry: [{1}, {2}]", copied, zeroReadOperationTime, zeroReadTimes);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WebService: CopyStream, Failed to copy print job, ex: {0}\n{1}", e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Reads and discards the rest of a refused job so the client's upload completes; read
        /// errors are logged and not thrown.
        /// </summary>
        private void drainJob(Stream src)
        {
            SimpleLog.Log.Debug("WebService: Draining not allowed job");
            try
            {
                byte[] buffer = new byte[65536];
                do
                {
                }
                while (src.Read(buffer, 0, buffer.Length) != 0);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WebService: Unknown Error Ocurred: ", e);
            }
        }

        /// <summary>
        /// Walks every attribute in every group. A later attribute with the same name overwrites an
        /// earlier one, and unlisted names are ignored. A non-string value makes its cast throw,
        /// which reaches DoPrint's catch.
        /// </summary>
        private JobInfo ToJobInfo(IPPRequest req)
        {
            JobInfo jobInfo = new JobInfo();

            foreach (IPPGroup grp in req.Groups)
            {
                foreach (IPPAttribute att in grp.Attributes)
                {
                    if (att.Name != null)
                    {
                        if (att.Name.Equals("printer-uri"))
                        {
                            jobInfo.Printer = (string)att.DecodeValue();
                        }
                        else if (att.Name.Equals("requesting-user-name"))
                        {
                            jobInfo.tenantUserId = (string)att.DecodeValue();
                        }
                        else if (att.Name.Equals("document-name"))
                        {
                            jobInfo.documentName = (string)att.DecodeValue();
                        }
                        else if (att.Name.Equals("job-name"))
                        {
                            jobInfo.jobName = (string)att.DecodeValue();
                        }
                        else if (att.Name.Equals("compression"))
                        {
                            jobInfo.compression = (string)att.DecodeValue();
                        }
                        else if (att.Name.Equals("copies"))
                        {
                            // requestedCopies is set from the ippresponse.copies field
                            // Do not overwrite with value from request
                        }
                        else if (att.Name.Equals("orientation-requested"))
                        {
                            jobInfo.orientation = (string)att.DecodeValue();
                        }
                    }
                }
            }

            return jobInfo;
        }

        /// <summary>
        /// Returns the raw text after the first "state=" up to the next '&amp;', still URL-encoded.
        /// For "/oauth/authorize?code=x&amp;state=a%20b&amp;y=1" it returns "a%20b", and it returns
        /// null when the tag is absent.
        /// </summary>
        private string getState(string url)
        {
            string stateTag = "state=";

            int i = url.IndexOf(stateTag);
            if (i > 0)
            {
                string state = url.Substring(i + stateTag.Length);
                i = state.IndexOf("&");
                if (i > 0)
                {
                    state = state.Substring(0, i);
                }
                return state;
            }

            return null;
        }

        /// <summary>
        /// Handles both authorization callbacks. With a tenant segment it expects refreshToken;
        /// without one it expects code. Either way it raises AuthEvent and redirects to
        /// DefaultValues.AuthSucces. A missing token or code gives 404, and an INVALID_CREDENTIALS
        /// error raises AuthEvent with the error pair before a 404.
        /// </summary>
        private HttpResponse DoAuthentication(PixHttpRequest request, string TenantName = null)
        {
            /* Parse uri query parameters */
            Uri absoluteUri = new Uri("http://localhost" + request.Url);
            NameValueCollection query = HttpUtility.ParseQueryString(absoluteUri.Query);

            string RT = string.Empty;
            string state = string.Empty;

            string error;

            // Error values other than INVALID_CREDENTIALS are ignored, and processing continues as
            // if no error were present.
            if ((error = query.Get("error")) != null)
            {
                if (error == "INVALID_CREDENTIALS")
                {
                    string errorCode = error;
                    string errorMessage = string.Empty;
                    if ((error = query.Get("errorMessage")) != null)
                    {
                        errorMessage = error;
                    }

                    if ((AuthEvent != null) && (AuthEvent.GetInvocationList().Length > 0))
                    {
                        AuthEventArgs eArgs = new AuthEventArgs(errorCode, errorMessage);
                        AuthEvent(this, eArgs);
                    }

                    return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                }
            }

            /*
             * Extract refresh token and other parameters
             */
            if (TenantName != null)
            {
                SimpleLog.Log.Debug("WebService: Auth, tenant, {0}", TenantName);

                // error is reused as a temporary holder for each query value below.
                if ((error = query.Get("refreshToken")) == null)
                {
                    return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                }
                RT = error;

                /* Get state value */
                if (!string.IsNullOrEmpty((error = getState(request.Url))))
                {
                    // The state read from the raw URL is decoded here; the query collection's
                    // value is only a fallback for when getState finds nothing.
                    state = HttpUtility.UrlDecode(error, Encoding.UTF8);
                }
                else if ((error = query.Get("state")) != null)
                {
                    byte[] bytes = System.Text.Encoding.Default.GetBytes(error);
                    state = System.Text.Encoding.UTF8.GetString(bytes);
                }
                SimpleLog.Log.Debug("WebService: Auth, State, {0}", state);

                /* Save new rt to client */
                if ((AuthEvent != null) && (AuthEvent.GetInvocationList().Length > 0))
                {
                    // Tenant flow: token is the refresh token, the state field carries the tenant
                    // name, user is the state text or the current user name when state is empty,
                    // and isHub is true.
                    AuthEventArgs eArgs = new AuthEventArgs(RT, TenantName, string.IsNullOrEmpty(state) ? DefaultValues.UserName() : state, true);
                    AuthEvent(this, eArgs);
                }
            }
            else
            {
                SimpleLog.Log.Debug("WebService: Auth, tenant, notPresent");

                /* Get code from Auth from Kerberos */
                RT = query.Get("code");
                // Code flow: the code goes out as the token, state fills both the state and the
                // user, with the same fallback to the current user name, and isHub is false.
                if (RT == null)
                {
                    return CreateSimpleHttpResponse(HttpStatusCode.NotFound);
                }

                /* Get state value */
                if (!string.IsNullOrEmpty((error = getState(request.Url))))
                {
                    state = HttpUtility.UrlDecode(error, Encoding.UTF8);
                }
                else if ((error = query.Get("state")) != null)
                {
                    byte[] bytes = System.Text.Encoding.Default.GetBytes(error);
                    state = System.Text.Encoding.UTF8.GetString(bytes);
                }

                SimpleLog.Log.Debug("WebService: Auth1, State, {0}", state);
                /* Save new rt to client */
                if ((AuthEvent != null) && (AuthEvent.GetInvocationList().Length > 0))
                {
                    AuthEventArgs eArgs = new AuthEventArgs(RT, state, string.IsNullOrEmpty(state) ? DefaultValues.UserName() : state, false);
                    AuthEvent(this, eArgs);
                }

                // The code flow has no tenant segment, so the redirect uses the configured tenant
                // id.
                TenantName = DefaultValues.TenantID;
            }

            // AuthSucces is a format string whose {0} receives the tenant name, so the client is
            // sent to that tenant's success page.
            string returnUrl = string.Format(DefaultValues.AuthSucces, TenantName);

            /* Redirect UI thin client */
            HttpResponse response = new HttpResponse(302, "HTTP/1.1");
            response.SetHeader("Location", returnUrl);
            response.SetBody("");

            return response;
        }

        /// <summary>
        /// Returns as soon as the thread is spawned, before the listeners are bound; startup errors
        /// appear only in the log.
        /// </summary>
        public bool Start()
        {
            doStart();
            return true;
        }

        /// <summary>
        /// Blocks until the listener thread has stopped both listeners and exited.
        /// </summary>
        public bool Stop()
        {
            doStop();
            return true;
        }

        /// <summary>
        /// The listener set is decided in WebRun, so a full stop and start is needed for the
        /// changed HTTP print setting to take effect.
        /// </summary>
        public void OnHttpPrintEnabledSettingChanged()
        {
            SimpleLog.Log.Info("WebService: Restarting listeners as the registry setting EnableHTTPPrint has changed");
            doStop();
            doStart();
        }
    }
}
