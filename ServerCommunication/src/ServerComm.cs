/*
 * Wraps HTTPS calls to the backend server and to cloud storage upload URLs, and returns each
 * outcome as an srvResponse holding the body, status, ETag, proxy list or throttle backoff.
 * srvComm is the main path. It checks the shared isServerRunning flag and the force-offline
 * policy, gets credentials, builds the URL and headers, and sends one request. It then maps the
 * status, retries once after a 401 and, in its finally block, either marks the server up or starts
 * an availability check whose callback later sets the flag. srvGetToken and srvGetClientRF refuse
 * to contact the auth service while that flag is false, but the multipart, string-plus-stream and
 * storage upload senders never consult it and only record send and receive statistics. srvComm,
 * srvCommMultiPart and srvCommStringAndStream can opt into a named HTTP client configuration that
 * accepts every server certificate and is registered the first time it is needed.
 */
using PixAuthenticationComm;
using PixDefault;
using PixHttpClientLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using static PixDefault.DefaultValues;

namespace ServerCommunication
{
    //
    // This namespace is responsible for most external communication to the Torrario server over HTTPS
    //
    // ServerComm defines functions for communicationg with the server, and abstracts away all http details
    // In the class ServerComm, the functions srvGetToken and srvGetClientRF are used to get the
    // neccesary tokens to authenticate the client. The tokens will be renewed in GetToken as needed.
    // The function srvComm is used to perform the main http communications.

    public class ServerComm
    {
        /// <summary>
        /// Shared offline flag. It starts true, is changed only through setServerAvailable, and is
        /// read by srvGetToken, srvGetClientRF and srvComm; the multipart, string-and-stream and
        /// upload senders ignore it.
        /// </summary>
        private static bool isServerRunning = true;

        /// <summary>
        /// Result of every send method here. JSON holds the response body or null, ETag comes from
        /// the response, localProxy lists the proxies named in Via headers (filled only on some
        /// non-success paths), and backoffMs stays -1 unless a throttled 503 supplied a delay.
        /// </summary>
        public class srvResponse
        {
            public String JSON;
            public HttpStatusCode StatusCode;
            public string ETag;
            public string localProxy;
            public int backoffMs;

            /// <summary>
            /// Used for all ordinary results; backoffMs is fixed at -1, which marks a response that
            /// carries no server backoff.
            /// </summary>
            public srvResponse(string _JSON, HttpStatusCode _status, string _ETag = null, string _localProxy = null)
            {
                JSON = _JSON;
                StatusCode = _status;
                ETag = _ETag;
                backoffMs = -1;
                localProxy = _localProxy;
            }

            /// <summary>
            /// Used only for a 503 whose body has errorCode API_THROTTLED, carrying the server's
            /// backoffMs; ETag and localProxy stay null here.
            /// </summary>
            public srvResponse(string _JSON, HttpStatusCode _status, int _backoffMs)
            {
                JSON = _JSON;
                StatusCode = _status;
                ETag = null;
                backoffMs = _backoffMs;
                localProxy = null;
            }
        }

        // Use AuthenticationComm, to read the access token (AT) and refresh token (RT)
        // Ask Auth Server for new tokens if needed

        public static HttpStatusCode srvGetToken(string token, string URI, bool isAT, PixAuthenticationHandler.PixAuthHandler.Auth ID, string userName = null, bool storeRF = true)
        {
            // InternalServerError is returned without contacting anything while the server is
            // flagged offline. Otherwise the status of AuthenticationComm.GetToken is passed
            // through and its body is ignored, and an authException becomes its own StatusCode
            // after logging; any other exception type is not caught here and reaches the caller.
            HttpStatusCode retCode = HttpStatusCode.InternalServerError;

            if (!isServerRunning)
                return retCode;

            try
            {
                AuthenticationComm.authResponse rsp = AuthenticationComm.GetToken(token, URI, isAT, ID, userName, storeRF);
                retCode = rsp.StatusCode;
            }
            catch (AuthenticationComm.authException ex)
            {
                SimpleLog.Log.Error("srvGetToken: Exception, cc = {0}", ex.StatusCode);
                retCode = ex.StatusCode;
            }

            return retCode;
        }

        public static HttpStatusCode srvGetClientRF()
        {
            // Fetches the client refresh token from the auth service, using the access token of
            // whichever user getAnyUserAT names. If GetAT yields nothing for that user,
            // Unauthorized is returned before any request is made. As in srvGetToken, an offline
            // flag gives InternalServerError and an authException maps to its StatusCode.
            HttpStatusCode retCode = HttpStatusCode.InternalServerError;

            if (!isServerRunning)
                return retCode;

            // Need any user AT to get the RF
            string userName = PixAuthenticationHandler.PixAuthHandler.getAnyUserAT();

            string userAT = PixAuthenticationHandler.PixAuthHandler.GetAT(PixAuthenticationHandler.PixAuthHandler.Auth.user, userName, true);

            if (String.IsNullOrEmpty(userAT))
                return HttpStatusCode.Unauthorized;

            try
            {
                // The second argument is passed as an empty string, and only the status of the
                // auth response is returned.
                AuthenticationComm.authResponse rsp = AuthenticationComm.getClientRT(userAT, "");
                retCode = rsp.StatusCode;
            }
            catch (AuthenticationComm.authException ex)
            {
                SimpleLog.Log.Error("srvGetClientRF: Exception, cc = {0}", ex.StatusCode);
                retCode = ex.StatusCode;
            }

            return retCode;
        }

        /// <summary>
        /// Only writer of isServerRunning. It also publishes STATE_READY or STATE_DISCONNECTD under
        /// the name ServerComm, so the shared state manager reflects the change. It is reached
        /// through serverAvailableCB from every srvComm finally block and from availability checks.
        /// </summary>
        public static void setServerAvailable(bool serverUp)
        {
            isServerRunning = serverUp;
            if (serverUp)
            {
                StateController.stateManager.setState("ServerComm", StateController.stateManager.stateValue.STATE_READY);
            }
            else
            {
                StateController.stateManager.setState("ServerComm", StateController.stateManager.stateValue.STATE_DISCONNECTD);
            }
        }

        /// <summary>
        /// Callback handed to waitForServerAvailability, and also called directly with true after a
        /// srvComm call that did not end in InternalServerError. While the workstation is
        /// configured for forced offline, any reported "up" is overridden to false, so the flag
        /// cannot become true under that policy. It always returns true.
        /// </summary>
        private static bool serverAvailableCB(bool serverUp)
        {
            if (DefaultValues.getForceOfflineConfiguredForWorkstation())
            {
                serverUp = false;
            }

            setServerAvailable(serverUp);
            return true;
        }

        /// <summary>
        /// Key under which the accept-all configuration is registered with PixHttpClient and later
        /// requested through Create.
        /// </summary>
        const string HTTPCONFIG_ACCEPT_ALL_CERTS = "AcceptAllCertificates";

        /// <summary>
        /// Registers the configurator the first time it is needed and returns its name for
        /// PixHttpClient.Create. Later calls find it already registered and only return the name.
        /// </summary>
        private static string GetAcceptAllCertificatesHttpConfigurationName()
        {
            if (!PixHttpClient.IsHttpHandlerConfiguratorRegistered(HTTPCONFIG_ACCEPT_ALL_CERTS))
            {
                SimpleLog.Log.Debug("SrvComm: Setting HTTP connection parameters for {0}", HTTPCONFIG_ACCEPT_ALL_CERTS);

                PixHttpClient.RegisterHttpHandlerConfigurator(HTTPCONFIG_ACCEPT_ALL_CERTS, (h) =>
                {
                    // Handlers built from this configuration decompress gzip or deflate bodies,
                    // matching the Accept-Encoding header srvComm sends, and put no limit on
                    // connections per server. Their SSL protocols come from
                    // DefaultValues.EnabledSslProtocols.
                    h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    h.MaxConnectionsPerServer = Int32.MaxValue;
                    h.SslOptions.EnabledSslProtocols = DefaultValues.EnabledSslProtocols;
                    // The following code should make it possible to bypass all certificate errors
                    // Ref. https://www.zabbix.com/documentation/2.2/manual/web_monitoring/using_https
                    h.SslOptions.RemoteCertificateValidationCallback = (x, y, z, a) => { return true; };

                    // Handlers from this configuration neither store nor send cookies, and their
                    // proxy settings are applied by HttpProxyInfoUtils.
                    h.UseCookies = false;
                    HttpProxyInformation.HttpProxyInfoUtils.ConfigureHttpHandler(h);
                });
            }

            return HTTPCONFIG_ACCEPT_ALL_CERTS;
        }

        /// <summary>
        /// Joins the ReceivedBy part of every Via header with ';'. For example, Via values "1.1
        /// proxyA" and "1.1 proxyB" give "proxyA;proxyB". A response without Via gives an empty
        /// string, not null.
        /// </summary>
        private static string getProxiesUsed(HttpResponseMessage response)
        {
            if (response.Headers.Via.Count <= 0)
            {
                return String.Empty;
            }

            return String.Join(';', response.Headers.Via.Select(via => via.ReceivedBy).ToArray());
        }

        //
        // This the core communication function to the Torrario server
        //
        public static srvResponse srvComm(string resourceURL, bool isRelativeURL, bool isUser, string userName, string resourceContent, bool doAuth = true, string method = "POST", string Etag = null, patchContent patchType = patchContent.jsonPatch, bool secondTime = false, bool acceptAllCertificates = false)
        {
            // Sends one request and returns an srvResponse for every outcome; failures come back
            // as a status code with a null JSON. The caller chooses an absolute or relative URL, a
            // user or client token, the HTTP method, the body, an ETag for conditional requests
            // and how a PATCH body is typed. Under the force-offline policy the call fails at once
            // with InternalServerError.
            if (DefaultValues.getForceOfflineConfiguredForWorkstation())
            {
                // Force offline, we need to make sure we still have a flag ServerComm ready or not ready
                if (isServerRunning)
                {
                    SimpleLog.Log.Debug("SrvComm: ForceOfflineMode policy is enabled, setting offline flag");
                    // The flag is still true, so an availability check is started with
                    // serverAvailableCB, which forces the value to false while the policy holds
                    // and so moves the state to disconnected. Once the flag is false, this branch
                    // only logs and returns.
                    NetworkUtils.serverAvailable.waitForServerAvailability(serverAvailableCB);
                }

                SimpleLog.Log.Debug("SrvComm: Returning communication error, by ForceOfflineMode policy");
                return new srvResponse(null, HttpStatusCode.InternalServerError, null, null);
            }

            // The flag is false, whatever the cause, and no check is running, so a new
            // availability check is started. This call still returns InternalServerError below
            // unless the flag is already true again when it is read.
            if (!isServerRunning && !NetworkUtils.serverAvailable.isTestingForServerAvailabilityInProgress())
            {
                SimpleLog.Log.Debug("SrvComm: ForceOfflineMode policy got disabled, restoring functionality");
                NetworkUtils.serverAvailable.waitForServerAvailability(serverAvailableCB);
            }

            // These early exits happen before the try, so neither statistics nor the finally block
            // see them.
            if (!isServerRunning)
                return new srvResponse(null, HttpStatusCode.InternalServerError, null, null);

            srvResponse retVal = null;
            // status is what the finally block inspects, and it can differ from the returned
            // StatusCode. For example, a non-throttled 503 is returned as 503 while status is
            // changed to InternalServerError so that an availability check starts.
            HttpStatusCode status = HttpStatusCode.OK;
            String localProxyUsed = null;
            Int32 requestSize = 0;
            string url = null;

            Stopwatch dataTimeSent = new Stopwatch();
            serviceUnavailable outError = null;

            // An absolute URL must be non-empty, and this NotImplemented return skips the finally
            // logic. A relative path may be empty; it then resolves to the base URL plus "/".
            if ((!isRelativeURL) && String.IsNullOrEmpty(resourceURL))
            {
                SimpleLog.Log.Debug("SrvComm: ERROR, Empty URL");
                status = HttpStatusCode.NotImplemented;
                return new srvResponse(null, HttpStatusCode.NotImplemented, null, null);
            }

            // A null body is sent as an empty one, so every method except GET gets a body
            // attached, even if it has zero length.
            if (resourceContent == null)
            {
                resourceContent = string.Empty;
            }

            try
            {
                // The same Auth value is used for the credential check, the Bearer header and
                // clearing the token after a 401.
                PixAuthenticationHandler.PixAuthHandler.Auth whoToAuth = isUser ? PixAuthenticationHandler.PixAuthHandler.Auth.user : PixAuthenticationHandler.PixAuthHandler.Auth.client;

                if (doAuth)
                {
                    // TestAndGetCredentials must report OK before anything is sent. Any other
                    // status is returned as is, with the proxy list from the auth response.
                    // Because this return is inside the try, the finally block still runs and,
                    // unless that status is InternalServerError, marks the server available.
                    AuthenticationComm.authResponse rsp = AuthenticationComm.TestAndGetCredentials(whoToAuth, userName);
                    if (rsp.StatusCode != HttpStatusCode.OK)
                    {
                        SimpleLog.Log.Debug("SrvComm: no Credentails available, skipping send, Status: {0}", rsp.StatusCode);
                        status = rsp.StatusCode;
                        return new srvResponse(null, rsp.StatusCode, null, rsp.localProxy);
                    }

                    // For a user call with no name, the user found here is then used for the
                    // Bearer header, for clearing the token on 401 and for the retry.
                    if (whoToAuth == PixAuthenticationHandler.PixAuthHandler.Auth.user && String.IsNullOrEmpty(userName))
                    {
                        // Current user was unspecified, replace with a found user
                        userName = PixAuthenticationHandler.PixAuthHandler.getAnyUserAT();
                        SimpleLog.Log.Debug("SrvComm: userName was unspecified, find user with AT: {0}", userName);
                    }
                }

                if (isRelativeURL)
                {
                    // ServerURL is a format string filled with port and tenant ID. A "/" is
                    // inserted only when the path does not start with one, so "jobs" and "/jobs"
                    // both become the base followed by "/jobs".
                    url = string.Format(PixDefault.DefaultValues.ServerURL, DefaultValues.ServerPort, DefaultValues.TenantID);
                    if (resourceURL.StartsWith("/"))
                    {
                        url += resourceURL;
                    }
                    else
                    {
                        url = url + "/" + resourceURL;
                    }
                }
                else
                {
                    url = resourceURL;
                }

                try
                {
                    // A malformed URL throws UriFormatException here, which the inner catch does
                    // not handle; the outer catch turns it into InternalServerError.
                    Uri site = new Uri(url);
                    // "Default" names the ordinary client configuration; acceptAllCertificates
                    // swaps in the one registered by
                    // GetAcceptAllCertificatesHttpConfigurationName.
                    string httpClient = "Default";

                    if (acceptAllCertificates)
                    {
                        httpClient = GetAcceptAllCertificatesHttpConfigurationName();
                        SimpleLog.Log.Debug("SrvComm: Will accept all certificates for {0}", url);
                    }

                    // A client is created and disposed for each call; certificates are accepted
                    // without checks only when the accept-all configuration was chosen above.
                    using (PixHttpClient myHttpClientWithSSlUntrusted = PixHttpClientLib.PixHttpClient.Create(httpClient))
                    {
                        using (HttpRequestMessage message = new HttpRequestMessage())
                        {
                            // Add needed headers
                            message.Method = new HttpMethod(method);
                            message.RequestUri = site;
                            // Every request names the client version in User-Agent, announces
                            // printer-list throttling support and cache permission in custom
                            // headers, and accepts gzip or deflate bodies.
                            message.Headers.Add("User-Agent", "Torrario Client (" + NetworkUtils.Win32Utils.getClientVersion() + ")");
                            message.Headers.Add("X-Torrario-Supported-Features", "PRINTER_LIST_THROTTLING");
                            message.Headers.Add("X-Torrario-Allow-Cache", "true");
                            message.Headers.Add("Accept-Encoding", "gzip,deflate");
                            if (!String.IsNullOrEmpty(Etag))
                            {
                                // The ETag string skips header validation and is sent exactly as
                                // the caller stored it, such as the quoted Tag from an earlier
                                // response; a matching server answer then arrives as 304 and goes
                                // through the NotModified case.
                                message.Headers.TryAddWithoutValidation("If-None-Match", Etag);
                            }

                            if (doAuth)
                            {
                                // GetAT is called with false here, while the multipart and
                                // string-and-stream senders pass true.
                                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PixAuthenticationHandler.PixAuthHandler.GetAT(whoToAuth, userName, false));
                            }
                            // A GET carries no body. Only an octetStream patchType changes it, by
                            // asking for application/octet-stream.
                            if (method.Equals("GET"))
                            {
                                if (patchType == patchContent.octetStream)
                                {
                                    message.Headers.Add("Accept", "application/octet-stream");
                                }
                            }
                            else
                            {
                                string conType = null;
                                // The content type depends on the method. PATCH takes it from
                                // patchType (mergePatch, jsonPatch or json), and octetStream, None
                                // and Brief leave it unset. DELETE gets none, and any other method
                                // such as POST or PUT gets application/json.
                                if (method.Equals("PATCH"))
                                {
                                    if (patchType == patchContent.mergePatch)
                                    {
                                        conType = "application/merge-patch+json";
                                    }

                                    if (patchType == patchContent.jsonPatch)
                                    {
                                        conType = "application/json-patch+json";
                                    }

                                    if (patchType == patchContent.json)
                                    {
                                        conType = "application/json";
                                    }
                                }
                                else if (!method.Equals("DELETE"))
                                {
                                    conType = "application/json";
                                }

                                if (resourceContent != null)
                                {
                                    // The body is encoded as UTF-8, and requestSize records its
                                    // byte count for statistics; for example, "é" counts as 2
                                    // bytes.
                                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(resourceContent);
                                    requestSize = bytes.Length;
                                    message.Content = new ByteArrayContent(bytes);
                                    if (!String.IsNullOrEmpty(conType))
                                    {
                                        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(conType);
                                    }
                                }
                            }

                            // prepare for sending...
                            dataTimeSent.Start();
                            // Send is synchronous; the stopwatch is stopped right after it returns
                            // and before the body is read into a string below.
                            using (HttpResponseMessage response = myHttpClientWithSSlUntrusted.Send(message))
                            {
                                status = response.StatusCode;
                                // The proxy list is collected for every response but returned only
                                // from the default case of the switch.
                                localProxyUsed = getProxiesUsed(response);

                                dataTimeSent.Stop();
                                // Send time, size and status are recorded before the response is
                                // examined, so every answer is counted, including a 401 that is
                                // then retried.
                                StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, requestSize);
                                StatisticalManager.StatMgr.serverError(status);

                                // The body is read completely and blocking. Its UTF-8 byte length
                                // is recorded as received data, and some cases below call
                                // setDataRecv(0) again.
                                string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                StatisticalManager.StatMgr.setDataRecv(Encoding.UTF8.GetBytes(responseText).Length);

                                // Failures other than 304 are logged with the request ID. If the
                                // ID header is missing, status is rewritten to InternalServerError
                                // and handled by the 500 case and the availability check in
                                // finally. For example, a 404 without the header is returned as
                                // 500.
                                if (!response.IsSuccessStatusCode && status != HttpStatusCode.NotModified)
                                {
                                    string reqId = getRequestID(response);

                                    if (String.IsNullOrEmpty(reqId))
                                    {
                                        SimpleLog.Log.Debug("SvrComm: Rsp: {0}, reqId: (missing!), URL: {1}, Content:\n{2}", status, url, responseText);
                                        status = HttpStatusCode.InternalServerError;
                                    }
                                    else
                                    {
                                        SimpleLog.Log.Debug("SvrComm: Rsp: {0}, reqId: {1}, URL: {2}, Content:\n{3}", status, reqId, url, responseText);
                                    }
                                }

                                string respEtag = null;            // We got a new ETag

                                // An absent ETag header leaves respEtag null. Tag keeps its quoted
                                // form, which can be passed back as Etag on a later call.
                                if (response.Headers.ETag != null)
                                {
                                    respEtag = response.Headers.ETag.Tag;
                                }

                                switch (status)
                                {
                                    // These success codes return the body and the new ETag.
                                    case HttpStatusCode.OK:
                                    case HttpStatusCode.Accepted:
                                    case HttpStatusCode.Created:
                                        retVal = new srvResponse(responseText, status, respEtag);
                                        break;
                                    // 204 returns an empty string as JSON, not null.
                                    case HttpStatusCode.NoContent:
                                        retVal = new srvResponse(String.Empty, status);
                                        break;
                                    // 304 returns a null body with the response's ETag, which is
                                    // null when the server sent none.
                                    case HttpStatusCode.NotModified:
                                        Etag = respEtag;  // We got a new ETag
                                        retVal = new srvResponse(null, status, respEtag);
                                        break;
                                    // 401 clears the cached access token for this Auth and user
                                    // (empty value and -1), so the next credential check must
                                    // obtain a new one, and repeats the whole call once with
                                    // secondTime set. A second 401 is returned as is. The retry
                                    // runs inside this response's using blocks, and its own
                                    // finally block runs before this one.
                                    case HttpStatusCode.Unauthorized:
                                        PixAuthenticationHandler.PixAuthHandler.SetAT(whoToAuth, String.Empty, -1, userName);
                                        StatisticalManager.StatMgr.setDataRecv(0);
                                        if (!secondTime) // is this the second time we try?
                                        {
                                            // Now, after we reset the AT, we want to re-attempt the communication
                                            retVal = srvComm(resourceURL, isRelativeURL, isUser, userName, resourceContent, doAuth, method, Etag, patchType, true, acceptAllCertificates);
                                        }
                                        else
                                            retVal = new srvResponse(null, status);
                                        break;
                                    // 503: if the body parses into serviceUnavailable with
                                    // errorCode API_THROTTLED, the server's backoffMs is returned.
                                    // Otherwise 503 is returned with backoffMs -1, but status
                                    // becomes InternalServerError, so finally starts an
                                    // availability check for methods other than DELETE, PATCH and
                                    // PUT. An unparsable body is logged and treated as not
                                    // throttled.
                                    case HttpStatusCode.ServiceUnavailable:
                                        SimpleLog.Log.Debug("SrvComm: Got {0} for JSON {1}", status, resourceContent);

                                        // Check if the error response is according to Torrario' API specification
                                        if (!String.IsNullOrEmpty(responseText))
                                        {
                                            try
                                            {
                                                outError = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerComm.serviceUnavailable>(responseText);
                                                SimpleLog.Log.Debug("SrvComm: ServiceUnavail, id: {0}, error: {1}, backoff: {2}", outError.id, outError.errorCode, outError.backoffMs);
                                            }
                                            catch (Exception ex)
                                            {
                                                SimpleLog.Log.Debug("SrvComm: ServiceUnavail, deserialize ex: {0}, JSON: {1}", ex.Message, responseText);
                                            }
                                        }

                                        if (outError != null && outError.errorCode == "API_THROTTLED")
                                        {
                                            retVal = new srvResponse(null, status, outError.backoffMs);
                                        }
                                        else
                                        {
                                            retVal = new srvResponse(null, status, null);
                                            status = HttpStatusCode.InternalServerError;
                                        }

                                        break;
                                    // 400 keeps the response text as JSON, unlike the other
                                    // failures, which return null.
                                    case HttpStatusCode.BadRequest:
                                        SimpleLog.Log.Debug("SrvComm: Got {0} for JSON {1}", status, resourceContent);
                                        retVal = new srvResponse(responseText, status);
                                        break;
                                    // 410: when the body contains the configured TenantID,
                                    // Harakiri.endGame is called after logging that uninstall
                                    // starts. In either case the result has a null body.
                                    case HttpStatusCode.Gone:
                                        SimpleLog.Log.Debug("SrvComm: Got {0} for JSON {1}", status, resourceContent);

                                        if (!String.IsNullOrEmpty(responseText) && responseText.Contains(DefaultValues.TenantID))
                                        {
                                            SimpleLog.Log.Debug("SrvComm: Start uninstall");
                                            InstallerUtils.Harakiri.endGame();
                                        }

                                        retVal = new srvResponse(null, status);
                                        break;
                                    // Reached both for a real 500 and for any failure rewritten
                                    // above for lacking a request ID; in the rewritten case the
                                    // logged ID is empty.
                                    case HttpStatusCode.InternalServerError:
                                        SimpleLog.Log.Debug("SrvComm Exception: Status: {0}, reqId: {1}, URL: {2},\nContent {3}", status, getRequestID(response), url, responseText);
                                        retVal = new srvResponse(null, status);
                                        break;
                                    // Every other status, for example 403 or 404 with a request
                                    // ID, returns a null body plus the proxies seen in Via
                                    // headers.
                                    default:
                                        StatisticalManager.StatMgr.setDataRecv(0);
                                        retVal = new srvResponse(null, status, null, localProxyUsed);
                                        break;
                                }
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // For transport failures the final status depends only on the URL:
                    // InternalServerError when it contains DefaultValues.ApiServer and NotFound
                    // for any other host. So a failure reaching the API server starts an
                    // availability check in finally, while other hosts mark the server available.
                    if (ex.StatusCode != null)
                    {
                        status = (HttpStatusCode)ex.StatusCode;
                    }
                    else
                    {
                        status = HttpStatusCode.InternalServerError;
                    }

                    SimpleLog.Log.Debug("SvrComm Exception ({0}): exception {1}", url, ex.Message);

                    if (url.Contains(DefaultValues.ApiServer))
                    {
                        // This is an internal error on the server, like a 404 Not found page cause of bad
                        // URL. This is something strange, so we create a InternalServer error instead
                        status = HttpStatusCode.InternalServerError;
                    }
                    else
                    {
                        // This is an external server, likely some error in the customers DNS setup and not an internal server error
                        status = HttpStatusCode.NotFound;
                    }

                    Etag = null;    // We have no valid etag to give back

                    // Statistics are recorded here only when the failure happened while the
                    // stopwatch was running, that is during Send. They are not recorded again when
                    // the stopwatch was already stopped after Send returned.
                    if (dataTimeSent.IsRunning)
                    {
                        dataTimeSent.Stop();
                        StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, requestSize);
                        StatisticalManager.StatMgr.setDataRecv(0);
                        StatisticalManager.StatMgr.serverError(status);
                    }

                    retVal = new srvResponse(null, status);
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as a malformed URL or one thrown by the credential
                // calls, becomes InternalServerError, which finally treats like an unreachable
                // server.
                SimpleLog.Log.Error("SrvComm: Exception2: URL: {0}", url);
                SimpleLog.Log.Error("srvComm: Exception2 ", ex);
                status = HttpStatusCode.InternalServerError;
                retVal = new srvResponse(null, status);
            }
            finally
            {
                // Runs for every path inside the try. InternalServerError starts an availability
                // check unless the method is exactly "DELETE", "PATCH" or "PUT"; the comparison is
                // case-sensitive, so "delete" would start one. Any other status, including 4xx and
                // a throttled 503, calls serverAvailableCB(true), which marks the server up unless
                // force-offline holds.
                if (status == HttpStatusCode.InternalServerError)
                {
                    if (method != "DELETE" && method != "PATCH" && method != "PUT")
                    {
                        NetworkUtils.serverAvailable.waitForServerAvailability(serverAvailableCB);
                    }
                }
                else
                {
                    serverAvailableCB(true);
                }
            }

            // retVal is set on every path that reaches here, since each switch case, including
            // default, and both catches assign it.
            return retVal;
        }

        /// <summary>
        /// One file part for srvCommMultiPart. When Stream is null, the file at FilePath is opened
        /// and its length counted; otherwise Stream is sent and StreamLength is used as given for
        /// statistics. Name becomes the part's file name, and ContentType must parse as a media
        /// type or the whole call ends with InternalServerError.
        /// </summary>
        public class FormFile
        {
            public String Name { get; set; }
            public String ContentType { get; set; }
            public String FilePath { get; set; }
            public Stream Stream { get; set; }
            public long StreamLength { get; set; }
        }


        public static srvResponse srvCommMultiPart(string URL, bool isUser, Dictionary<String, Object> parameters, String method = "POST", bool acceptAllCertificates = false)
        {
            // Sends a multipart/form-data body built from parameters, always with a Bearer token
            // for user or client and an empty user name. Unlike srvComm, it neither checks nor
            // updates isServerRunning, never retries on 401, and maps transport failures to Gone;
            // other exceptions give InternalServerError.
            srvResponse retVal = null;
            String localProxy = null;
            Int64 requestSize = 0;

            Stopwatch dataTimeSent = new Stopwatch();

            try
            {
                HttpStatusCode status;

                // The boundary changes between calls only through DateTime.Now.Ticks written in
                // hexadecimal.
                string formDataBoundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                try
                {
                    Uri site = new Uri(URL);
                    string httpClient = "Default";

                    if (acceptAllCertificates)
                    {
                        httpClient = GetAcceptAllCertificatesHttpConfigurationName();
                        SimpleLog.Log.Debug("SrvCommMulti: Will accept all certificates for {0}", URL);
                    }

                    using (PixHttpClient myHttpClientWithSSlUntrusted = PixHttpClientLib.PixHttpClient.Create(httpClient))
                    {
                        using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), site))
                        {
                            message.Headers.Add("User-Agent", "Torrario Client (" + NetworkUtils.Win32Utils.getClientVersion() + ")");
                            // The client timeout is raised to ten minutes for this request.
                            myHttpClientWithSSlUntrusted.Timeout = TimeSpan.FromMinutes(10);

                            // Add needed headers
                            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PixAuthenticationHandler.PixAuthHandler.GetAT((isUser) ? PixAuthenticationHandler.PixAuthHandler.Auth.user : PixAuthenticationHandler.PixAuthHandler.Auth.client, "", true));

                            using (MultipartFormDataContent form = new MultipartFormDataContent(formDataBoundary))
                            {

                                // Each entry becomes one part named by its key. FormFile values
                                // become stream parts with their own content type and file name,
                                // and any other value is sent as a string part.
                                foreach (var param in parameters)
                                {
                                    if (param.Value is FormFile)
                                    {
                                        var file = param.Value as FormFile;

                                        if (file.Stream == null)
                                        {
                                            var stream = System.IO.File.OpenRead(file.FilePath);
                                            // requestSize adds only payload bytes (file lengths
                                            // and string content lengths), not boundaries or part
                                            // headers, and is cast to int when reported.
                                            requestSize += stream.Length;
                                            var fileContent = new StreamContent(stream);
                                            fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(file.ContentType);
                                            form.Add(fileContent, param.Key, file.Name);
                                        }
                                        else
                                        {
                                            requestSize += file.StreamLength;
                                            var fileContent = new StreamContent(file.Stream);
                                            fileContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(file.ContentType);
                                            form.Add(fileContent, param.Key, file.Name);
                                        }
                                    }
                                    else
                                    {
                                        // A value that is not a string becomes null through "as"
                                        // rather than being converted to text.
                                        StringContent stringContent = new StringContent(param.Value as string);
                                        // The string part's length is its encoded byte count; 0 is
                                        // added when no length is available.
                                        requestSize += stringContent.Headers.ContentLength ?? 0;
                                        form.Add(stringContent, param.Key);
                                    }
                                }

                                message.Content = form;

                                // prepare for sending...
                                dataTimeSent.Start();

                                using (HttpResponseMessage response = myHttpClientWithSSlUntrusted.Send(message))
                                {
                                    status = response.StatusCode;
                                    localProxy = getProxiesUsed(response);

                                    // On failure the body is read only to log it with the request
                                    // ID; the result below still carries no body.
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        string reqId = getRequestID(response);
                                        string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                        if (String.IsNullOrEmpty(reqId))
                                        {
                                            SimpleLog.Log.Debug("SvrCommMulti: Rsp: {0}, reqId: (missing!), URL: {1}, Content:\n{2}", status, URL, responseText);
                                        }
                                        else
                                        {
                                            SimpleLog.Log.Debug("SvrCommMulti: Rsp: {0}, reqId: {1}, URL: {2}, Content:\n{3}", status, reqId, URL, responseText);
                                        }
                                    }

                                    dataTimeSent.Stop();
                                    StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, (int)requestSize);
                                    StatisticalManager.StatMgr.serverError(status);

                                    // Only 200 and 201 return a body, and their received size here
                                    // is the character count. 202 and 204 return an empty string,
                                    // 403 adds the proxy list, and every other status returns
                                    // null.
                                    switch (status)
                                    {
                                        case HttpStatusCode.OK:
                                        case HttpStatusCode.Created:
                                            string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                            StatisticalManager.StatMgr.setDataRecv(responseText.Length);
                                            retVal = new srvResponse(responseText, status);
                                            break;
                                        case HttpStatusCode.Accepted:
                                        case HttpStatusCode.NoContent:
                                            string responseTextEmpty = string.Empty;
                                            StatisticalManager.StatMgr.setDataRecv(0);
                                            retVal = new srvResponse(responseTextEmpty, status);
                                            break;
                                        case HttpStatusCode.Forbidden:
                                            StatisticalManager.StatMgr.setDataRecv(0);
                                            retVal = new srvResponse(null, status, null, localProxy);
                                            break;
                                        default:
                                            StatisticalManager.StatMgr.setDataRecv(0);
                                            retVal = new srvResponse(null, status);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    SimpleLog.Log.Debug("SvrCommMulti: HttpRequestException: exception ", ex);
                    // Any transport failure is reported as Gone; send statistics are recorded only
                    // if Send had started.
                    status = HttpStatusCode.Gone;
                    if (dataTimeSent.IsRunning)
                    {
                        dataTimeSent.Stop();
                        StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, (int)requestSize);
                        StatisticalManager.StatMgr.setDataRecv(0);
                        StatisticalManager.StatMgr.serverError(status);
                    }

                    retVal = new srvResponse(null, status);
                }
            }
            catch (Exception ex)
            {
                // Covers errors such as a missing file, an unparsable ContentType or a malformed
                // URL, all reported as InternalServerError.
                SimpleLog.Log.Error("SrvCommMulti: Exception2: URL: {0}", URL);
                SimpleLog.Log.Error("srvCommMulti: Exception2 ", ex);
                retVal = new srvResponse(null, HttpStatusCode.InternalServerError);
            }

            return retVal;
        }

        public static srvResponse srvCommStringAndStream(string URL, string stringContent, Stream streamContent, bool acceptAllCertificates = false)
        {
            // Sends a POST with an application/octet-stream body made of the UTF-8 string, one
            // zero byte and then the stream, using the client access token. It ignores
            // isServerRunning. A transport failure maps to the exception's status, or to
            // InternalServerError when it has none.
            srvResponse retVal = null;
            String localProxy = null;
            HttpStatusCode status = HttpStatusCode.OK;
            int requestSize = 0;
            int stringContentAndSeparatorSize = 0;

            Stopwatch dataTimeSent = new Stopwatch();

            try
            {
                Uri site = new Uri(URL);
                string httpClient = "Default";

                if (acceptAllCertificates)
                {
                    httpClient = GetAcceptAllCertificatesHttpConfigurationName();
                    SimpleLog.Log.Debug("SrvCommStringAndStream: Will accept all certificates for {0}", URL);
                }

                using (PixHttpClient myHttpClientWithSSlUntrusted = PixHttpClientLib.PixHttpClient.Create(httpClient))
                {
                    using (HttpRequestMessage message = new HttpRequestMessage())
                    {
                        // Add needed headers
                        message.Method = new HttpMethod("POST");
                        message.RequestUri = site;
                        message.Headers.Add("User-Agent", "Torrario Client (" + NetworkUtils.Win32Utils.getClientVersion() + ")");
                        message.Headers.Add("Accept-Encoding", "gzip,deflate");
                        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PixAuthenticationHandler.PixAuthHandler.GetAT(PixAuthenticationHandler.PixAuthHandler.Auth.client, "", true));

                        // The combined stream is read only while Send runs, so the number of bytes
                        // actually sent is known only afterwards.
                        StringAndStreamCombined combinedStream = new StringAndStreamCombined(stringContent, streamContent);

                        // Size of the string part including its zero byte, kept so the final log
                        // can report the stream part separately.
                        stringContentAndSeparatorSize = combinedStream.GetStringContentAndSeparatorSize();
                        message.Content = new StreamContent(combinedStream);
                        message.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/octet-stream");

                        // prepare for sending...
                        dataTimeSent.Start();

                        using (HttpResponseMessage response = myHttpClientWithSSlUntrusted.Send(message))
                        {
                            // Bytes pulled from the combined stream during Send, clamped to
                            // Int32.MaxValue for the statistics call; for example, 3 221 225 472
                            // bytes are reported as 2 147 483 647.
                            long bytesSent = combinedStream.GetNumBytesProvided();
                            requestSize = (bytesSent > Int32.MaxValue) ? Int32.MaxValue : (Int32)bytesSent;

                            status = response.StatusCode;
                            localProxy = getProxiesUsed(response);

                            // Failure bodies are logged here; the same content is read again below
                            // for the received-bytes statistic.
                            if (!response.IsSuccessStatusCode && status != HttpStatusCode.NotModified)
                            {
                                string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                SimpleLog.Log.Debug("SvrCommStringAndStream: Rsp: {0}, URL: {1}, Content:\n{2}", status, URL, responseText);
                            }

                            dataTimeSent.Stop();
                            StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, requestSize);
                            StatisticalManager.StatMgr.serverError(status);

                            string responseText2 = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            StatisticalManager.StatMgr.setDataRecv(Encoding.UTF8.GetBytes(responseText2).Length);

                            // Unlike srvComm, 202 and 204 return the body text as read, possibly
                            // empty, while 400, 401 and 503 fall to the default with a null body.
                            switch (status)
                            {
                                case HttpStatusCode.OK:
                                case HttpStatusCode.NoContent:
                                case HttpStatusCode.Accepted:
                                case HttpStatusCode.Created:
                                    retVal = new srvResponse(responseText2, status);
                                    break;
                                case HttpStatusCode.Forbidden:
                                    StatisticalManager.StatMgr.setDataRecv(0);
                                    retVal = new srvResponse(null, status, null, localProxy);
                                    break;
                                default:
                                    StatisticalManager.StatMgr.setDataRecv(0);
                                    retVal = new srvResponse(null, status);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // The status comes from the exception when it carries one, and no URL-based
                // rewrite follows.
                if (ex.StatusCode != null)
                {
                    status = (HttpStatusCode)ex.StatusCode;
                }
                else
                {
                    status = HttpStatusCode.InternalServerError;
                }

                SimpleLog.Log.Debug("SvrCommStringAndStream Exception ({0}): exception {1}", URL, ex.Message);

                // requestSize is still 0 when Send itself threw, because it is set only after Send
                // returns.
                if (dataTimeSent.IsRunning)
                {
                    dataTimeSent.Stop();
                    StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, requestSize);
                    StatisticalManager.StatMgr.setDataRecv(0);
                    StatisticalManager.StatMgr.serverError(status);
                }

                retVal = new srvResponse(null, status);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("SvrCommStringAndStream: Exception2: URL: {0}", URL);
                SimpleLog.Log.Error("SvrCommStringAndStream: Exception2 ", ex);
                status = HttpStatusCode.InternalServerError;
                retVal = new srvResponse(null, status);
            }

            // The stream part is total bytes minus the string and zero byte. With string "abc" (4
            // bytes including the zero) and 1004 bytes sent, the stream part was 1000 bytes. Only
            // 200 is logged; 201, 202 and 204 are not.
            if (retVal.StatusCode == HttpStatusCode.OK)
            {
                SimpleLog.Log.Debug("srvCommStringAndStream: Successfully sent {0} bytes (stream part was {1} bytes)", requestSize, requestSize - stringContentAndSeparatorSize);
            }

            return retVal;
        }

        /// <summary>
        /// Forward-only read stream that yields the UTF-8 bytes of a string, then one zero byte,
        /// then the wrapped stream's bytes. CombinedPosition counts every byte handed out, so after
        /// sending it tells how much of the body was actually read. Seeking, Position, writing and
        /// SetLength all throw NotSupportedException.
        /// </summary>
        private class StringAndStreamCombined : Stream
        {
            private byte[] StringContentBytesAsUTF8PlusZero { get; set; }
            private Stream StreamContent { get; set; }

            private long CombinedPosition { get; set; }

            public override bool CanRead => true;

            public override bool CanSeek => false;

            public override bool CanWrite => false;

            /// <summary>
            /// Length needs the wrapped stream's Length, so it throws if that stream cannot report
            /// one; Read never uses Length.
            /// </summary>
            public override long Length => StringContentBytesAsUTF8PlusZero.Length + StreamContent.Length;

            public override long Position
            {
                get => throw new NotSupportedException();
                set => throw new NotSupportedException();
            }

            public StringAndStreamCombined(string stringContent, Stream streamContent)
            {
                // A null stringContent makes GetBytes throw here, which srvCommStringAndStream's
                // outer catch reports as InternalServerError.
                byte[] bytes = Encoding.UTF8.GetBytes(stringContent);
                // The zero terminator is appended once at construction; for "abc" the prefix is
                // the three bytes of "abc" followed by 0.
                StringContentBytesAsUTF8PlusZero = bytes.Append((byte)0).ToArray();
                StreamContent = streamContent;
                CombinedPosition = 0;
            }

            public int GetStringContentAndSeparatorSize()
            {
                return StringContentBytesAsUTF8PlusZero.Length;
            }

            /// <summary>
            /// The same counter that Read advances; after Send it equals the bytes read into the
            /// request body.
            /// </summary>
            public long GetNumBytesProvided()
            {
                return CombinedPosition;
            }

            public override void Flush()
            {
                // Only forwards to the wrapped stream, since this wrapper keeps no buffer of its
                // own.
                StreamContent.Flush();
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // The prefix is served first, then reading is delegated. Example: with a 4-byte
                // prefix, count 10 at position 0 copies 4 bytes, moves the position to 4 and
                // recursively asks for 6 more, which now go straight to the wrapped stream. If it
                // returns 6, the call returns 10; if that stream is at its end, the call returns
                // 4.
                if (CombinedPosition < StringContentBytesAsUTF8PlusZero.Length)
                {
                    // We are still reading the string content
                    int stringBytesRemaining = StringContentBytesAsUTF8PlusZero.Length - (int)CombinedPosition;

                    int numBytesToRead = count;
                    if (numBytesToRead > stringBytesRemaining)
                    {
                        numBytesToRead = stringBytesRemaining;
                    }

                    // Copy from the prebuilt string to read string bytes
                    // We didn't want to use Array.Copy that may have limits for max supported chunk size
                    for (int i = 0; i < numBytesToRead; i++)
                    {
                        buffer[offset + i] = StringContentBytesAsUTF8PlusZero[CombinedPosition + i];
                    }

                    offset += numBytesToRead;
                    CombinedPosition += numBytesToRead;
                    count -= numBytesToRead; // Reduce number of bytes to read

                    if (count <= 0) // No more stuff to read?
                    {
                        return numBytesToRead;
                    }

                    // Retrying to read directly from the stream instead
                    return numBytesToRead + Read(buffer, offset, count);
                }

                // When we come here the string and its terminating 0 have been provided, so read from the main stream

                int numStreamBytesRead = StreamContent.Read(buffer, offset, count);
                // Only bytes the wrapped stream actually returned advance the count, so a 0 at its
                // end leaves the count unchanged and ends the combined stream.
                CombinedPosition += numStreamBytesRead;
                return numStreamBytesRead;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }

        public static srvResponse srvUploadFileAzure(string URL, Dictionary<String, String> headers, Stream streamToUpload, long numBytesToUpload, String method = "PUT")
        {
            // Uploads numBytesToUpload bytes from the stream as a block blob: each chunk is sent
            // with comp=block and its own block id, then the ordered id list is committed with
            // comp=blocklist. The first failing block returns its status and proxy list, and the
            // list is then never committed. The caller's headers go on block requests only.
            srvResponse retVal = null;
            String localProxy = null;
            Stopwatch dataTimeSent = new Stopwatch();

            HttpStatusCode status;
            List<string> blockIds = new List<string>();
            Uri site = null;

            try
            {
                long bytesLeftToUpload = numBytesToUpload;

                // Let's have at least 1s timeout per MBytes but limit timeout to 30 minutes
                int uploadTimeoutInMS;
                // The timeout is numBytesToUpload/10 in milliseconds, clamped to between 100 000
                // and 1 800 000. For example, 1 000 000 bytes give 100 000 ms, 500 000 bytes are
                // raised to 100 000 ms, and 52 428 800 bytes give 5 242 880 ms, which is cut to 1
                // 800 000. It is derived from the whole upload but applied to each block request
                // separately.
                uploadTimeoutInMS = (int)(numBytesToUpload / 10);
                if (uploadTimeoutInMS < 1 * 100 * 1000)
                {
                    uploadTimeoutInMS = 1 * 100 * 1000;   // Min of 100 seconds per block
                }
                if (uploadTimeoutInMS > 1800 * 1000)
                {
                    uploadTimeoutInMS = 1800 * 1000;   // Max is 30 minutes
                }

                // Azure doc at https://learn.microsoft.com/en-us/rest/api/storageservices/put-block says
                // maximum supported block size is 100 MB (and min is 1 byte tho')
                do
                {
                    // Chunks are at most 50 MiB (52 428 800 bytes), so 120 MiB becomes blocks of
                    // 50, 50 and 20 MiB. A chunk size of 0, as when numBytesToUpload is 0, leaves
                    // the loop before any block is sent, and an empty list is then committed.
                    long bytesToCopy = bytesLeftToUpload > (50 * 1024 * 1024) ? 50 * 1024 * 1024 : bytesLeftToUpload;  // We want to "safe margin" size on the chunks a little
                    if (bytesToCopy == 0)
                        break;

                    // A whole chunk is held in memory, so each call buffers up to about 50 MiB at
                    // a time.
                    byte[] buffer = new byte[bytesToCopy];
                    int readCount = 0;
                    int lastRead;
                    // Read may return fewer bytes than asked for, so reading repeats until the
                    // chunk is full or the stream returns 0.
                    while (readCount < bytesToCopy && (lastRead = streamToUpload.Read(buffer, readCount, (int)bytesToCopy - readCount)) > 0)
                    {
                        readCount += lastRead;
                    }
                    // A short read is logged with both counts and does not stop the upload.
                    if (readCount != bytesToCopy)
                    {
                        SimpleLog.Log.Error("srvUploadFileAzure: Problem at reading the stream to upload: readCount = {0}, bytesToCopy = {1}", readCount, bytesToCopy);
                    }

                    bytesLeftToUpload -= bytesToCopy;

                    // A GUID string in this format is always 36 characters, so its UTF-8 Base64
                    // form is always 48 characters and all ids in one upload have the same length.
                    string blockId = Guid.NewGuid().ToString();
                    string base64BlockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(blockId));
                    blockIds.Add(base64BlockId);

                    SimpleLog.Log.Debug("srvUploadFileAzure: Uploading block: {0}, size: {1}", blockId, bytesToCopy);

                    // The block parameters are appended with "&", so URL must already contain a
                    // query string.
                    site = new Uri(URL + "&comp=block&blockid=" + base64BlockId);

                    try
                    {
                        // A new client is created for each block, with the timeout computed above.
                        using (PixHttpClient myHttpClientWithSSlUntrusted = PixHttpClientLib.PixHttpClient.Create("Default"))
                        {
                            myHttpClientWithSSlUntrusted.Timeout = TimeSpan.FromMilliseconds(uploadTimeoutInMS);

                            using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), site))
                            {
                                string contentType = null;
                                string userAgent = null;
                                if (headers != null)
                                {
                                    foreach (var header in headers)
                                    {
                                        // Content-Type and User-Agent are matched
                                        // case-insensitively and kept aside. Content-Type goes on
                                        // the content headers, and User-Agent replaces the default
                                        // value. Other headers are added to the request only when
                                        // both name and value are non-empty.
                                        if (header.Key.Equals("Content-Type", System.StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            contentType = header.Value;
                                        }
                                        else if (header.Key.Equals("User-Agent", System.StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            userAgent = header.Value;
                                        }
                                        else if (!String.IsNullOrEmpty(header.Key) && !String.IsNullOrEmpty(header.Value))
                                        {
                                            message.Headers.Add(header.Key, header.Value);
                                        }
                                    }
                                }

                                if (userAgent == null)
                                {
                                    userAgent = "Torrario Client (" + NetworkUtils.Win32Utils.getClientVersion() + ")";
                                }
                                message.Headers.Add("User-Agent", userAgent);

                                using (var streamContent = new ByteArrayContent(buffer))
                                {
                                    if (contentType != null)
                                    {
                                        streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                                    }

                                    message.Content = streamContent;

                                    // prepare for sending...
                                    dataTimeSent.Start();

                                    using (HttpResponseMessage response = myHttpClientWithSSlUntrusted.Send(message))
                                    {
                                        status = response.StatusCode;
                                        localProxy = getProxiesUsed(response);

                                        // The stopwatch is started again for each block without
                                        // Reset, so each reported time also includes all earlier
                                        // blocks.
                                        dataTimeSent.Stop();
                                        StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, (int)bytesToCopy);
                                        StatisticalManager.StatMgr.serverError(status);

                                        // Any of these four statuses moves on to the next chunk:
                                        // continue in a do-while jumps to the bytesLeftToUpload
                                        // test, and the using blocks are disposed on the way out.
                                        if (status == HttpStatusCode.OK ||
                                            status == HttpStatusCode.Accepted ||
                                            status == HttpStatusCode.Created ||
                                            status == HttpStatusCode.NoContent)
                                        {
                                            StatisticalManager.StatMgr.setDataRecv(response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Length);
                                            continue;
                                        }

                                        // Any other status stops the upload at once and returns it
                                        // with the proxy list.
                                        StatisticalManager.StatMgr.setDataRecv(0);
                                        retVal = new srvResponse(null, status, null, localProxy);
                                        return retVal;
                                    } // using HttpResponseMessage response
                                } // using StreamContent
                            } // using HttpRequestMessage message
                        } // using PixHttpClient myHttpClientWithSSlUntrusted
                    }
                    catch (HttpRequestException ex)
                    {
                        // A transport failure on a single block ends the whole upload with
                        // InternalServerError.
                        SimpleLog.Log.Error("srvUploadFileAzure: HttpRequestException: URL: {0}, Ex: {1}", site.AbsolutePath, ex);
                        if (dataTimeSent.IsRunning)
                        {
                            dataTimeSent.Stop();
                            StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, (int)bytesToCopy);
                            StatisticalManager.StatMgr.setDataRecv(0);
                            StatisticalManager.StatMgr.serverError(HttpStatusCode.InternalServerError);
                        }
                        retVal = new srvResponse(null, HttpStatusCode.InternalServerError);
                        return retVal;
                    }
                } while (bytesLeftToUpload > 0);

                site = new Uri(URL + "&comp=blocklist");

                // Builds a BlockList element with one Latest child per id in upload order; for
                // blocks A then B it is
                // <BlockList><Latest>A</Latest><Latest>B</Latest></BlockList>.
                System.Xml.Linq.XElement blockList =
                    new System.Xml.Linq.XElement("BlockList",
                    from id in blockIds
                    select new System.Xml.Linq.XElement("Latest", id));

                byte[] bytes = Encoding.UTF8.GetBytes(blockList.ToString());

                SimpleLog.Log.Debug("srvUploadFileAzure: Uploading blockIds");

                try
                {
                    using (PixHttpClient myHttpClientWithSSlUntrusted = PixHttpClientLib.PixHttpClient.Create("Default"))
                    {
                        // The commit uses the same method as the blocks, the client's default
                        // timeout and no caller headers, only User-Agent and the XML content type.
                        using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), site))
                        {
                            message.Headers.Add("User-Agent", "Torrario Client (" + NetworkUtils.Win32Utils.getClientVersion() + ")");
                            using (var streamContent = new ByteArrayContent(bytes))
                            {
                                streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/xml");

                                message.Content = streamContent;

                                // prepare for sending...
                                dataTimeSent.Start();

                                using (HttpResponseMessage response = myHttpClientWithSSlUntrusted.Send(message))
                                {
                                    status = response.StatusCode;
                                    localProxy = getProxiesUsed(response);

                                    // Because the stopwatch was never reset, the time reported
                                    // here includes every block send as well as the commit.
                                    dataTimeSent.Stop();
                                    StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, bytes.Length);
                                    StatisticalManager.StatMgr.serverError(status);

                                    // Success returns the commit's response text; any other status
                                    // returns the status with the proxy list.
                                    if (status == HttpStatusCode.OK || status == HttpStatusCode.Accepted || status == HttpStatusCode.Created || status == HttpStatusCode.NoContent)
                                    {
                                        string responseText2 = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                        StatisticalManager.StatMgr.setDataRecv(responseText2.Length);
                                        retVal = new srvResponse(responseText2, status);
                                    }
                                    else
                                    {
                                        StatisticalManager.StatMgr.setDataRecv(0);
                                        retVal = new srvResponse(null, status, null, localProxy);
                                    }
                                } // using HttpResponseMessage response
                            } // using StreamContent
                        } // using HttpRequestMessage message
                    } // using PixHttpClient myHttpClientWithSSlUntrusted
                }
                catch (HttpRequestException ex)
                {
                    SimpleLog.Log.Error("srvUploadFileAzure: HttpRequestException: URL: {0}, Ex: {1}", site.AbsolutePath, ex);
                    if (dataTimeSent.IsRunning)
                    {
                        dataTimeSent.Stop();
                        StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, bytes.Length);
                        StatisticalManager.StatMgr.setDataRecv(0);
                        StatisticalManager.StatMgr.serverError(HttpStatusCode.InternalServerError);
                    }
                    retVal = new srvResponse(null, HttpStatusCode.InternalServerError);
                    return retVal;
                }
            }
            catch (Exception ex)
            {
                // Errors such as a malformed URL, an exception while reading the stream or an
                // unparsable Content-Type end the upload with InternalServerError; blocks already
                // sent are not committed.
                SimpleLog.Log.Error("srvUploadFileAzure: Exception: URL: {0}, Ex: {1}", URL, ex);
                retVal = new srvResponse(null, HttpStatusCode.InternalServerError);
            }

            return retVal;
        }

        public static srvResponse srvUploadFileAWSorGoogle(string URL, Dictionary<String, String> headers, Stream streamToUpload, long numBytesToUpload, String method = "PUT")
        {
            // Sends the whole stream in a single request with the caller's method and headers. It
            // returns the response text on success, or the status with the proxy list otherwise.
            // The timeout follows the same numBytesToUpload/10 ms rule, clamped to between 100 and
            // 1800 seconds.
            srvResponse retVal = null;
            String localProxy = null;
            HttpStatusCode status;
            Stopwatch dataTimeSent = new Stopwatch();
            Uri site = null;

            try
            {
                // Let's have at least 1s timeout per MBytes but limit timeout to 30 minutes
                int uploadTimeoutInMS;
                uploadTimeoutInMS = (int)(numBytesToUpload / 10);
                if (uploadTimeoutInMS < 1 * 100 * 1000)
                {
                    uploadTimeoutInMS = 1 * 100 * 1000;   // Min of 100 seconds 
                }
                if (uploadTimeoutInMS > 1800 * 1000)
                {
                    uploadTimeoutInMS = 1800 * 1000;   // Max is 30 minutes
                }

                site = new Uri(URL);

                using (PixHttpClient myHttpClientWithSSlUntrusted = PixHttpClientLib.PixHttpClient.Create("Default"))
                {
                    myHttpClientWithSSlUntrusted.Timeout = TimeSpan.FromMilliseconds(uploadTimeoutInMS);

                    using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), site))
                    {
                        string contentType = null;
                        if (headers != null)
                        {
                            foreach (var header in headers)
                            {
                                // Only the exact spelling "Content-Type" is moved to the content.
                                // Any other spelling goes to message.Headers.Add, which rejects
                                // content headers with an exception that ends the call as
                                // InternalServerError.
                                if (header.Key.Equals("Content-Type"))
                                {
                                    contentType = header.Value;
                                }
                                else if (!String.IsNullOrEmpty(header.Key) && !String.IsNullOrEmpty(header.Value))
                                {
                                    message.Headers.Add(header.Key, header.Value);
                                }
                            }
                        }

                        message.Headers.Add("User-Agent", "Torrario Client (" + NetworkUtils.Win32Utils.getClientVersion() + ")");

                        // The caller's stream is read during Send and is disposed together with
                        // this StreamContent when the using block ends.
                        using (var streamContent = new StreamContent(streamToUpload))
                        {
                            if (contentType != null)
                            {
                                streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                            }

                            // If the content reports no length of its own, numBytesToUpload is
                            // declared as Content-Length.
                            if (!streamContent.Headers.ContentLength.HasValue)
                            {
                                streamContent.Headers.ContentLength = numBytesToUpload;
                            }

                            message.Content = streamContent;

                            dataTimeSent.Start();

                            using (HttpResponseMessage response = myHttpClientWithSSlUntrusted.Send(message))
                            {
                                status = response.StatusCode;
                                localProxy = getProxiesUsed(response);

                                dataTimeSent.Stop();
                                StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, (int)numBytesToUpload);
                                StatisticalManager.StatMgr.serverError(status);

                                if (status == HttpStatusCode.OK || status == HttpStatusCode.Accepted || status == HttpStatusCode.Created || status == HttpStatusCode.NoContent)
                                {
                                    string responseText2 = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                    StatisticalManager.StatMgr.setDataRecv(responseText2.Length);
                                    retVal = new srvResponse(responseText2, status);
                                }
                                else
                                {
                                    StatisticalManager.StatMgr.setDataRecv(0);
                                    retVal = new srvResponse(null, status, null, localProxy);
                                    return retVal;
                                }
                            } // using HttpResponseMessage response
                        } // using StreamContent
                    } // using HttpRequestMessage message
                } // using PixHttpClient myHttpClientWithSSlUntrusted
            }
            catch (HttpRequestException ex)
            {
                // site is assigned before any network call, so it is set whenever a request
                // exception reaches this handler.
                SimpleLog.Log.Error("srvUploadFileAWS: HttpRequestException: URL: {0}, Ex: {1}", site.AbsolutePath, ex);
                if (dataTimeSent.IsRunning)
                {
                    dataTimeSent.Stop();
                    StatisticalManager.StatMgr.setDataSent(dataTimeSent.ElapsedMilliseconds, (int)numBytesToUpload);
                    StatisticalManager.StatMgr.setDataRecv(0);
                    StatisticalManager.StatMgr.serverError(HttpStatusCode.InternalServerError);
                }
                retVal = new srvResponse(null, HttpStatusCode.InternalServerError);
                return retVal;
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("srvUploadFileAWS: Exception {0}, {1}", URL, ex);
                retVal = new srvResponse(null, HttpStatusCode.InternalServerError);
            }

            return retVal;
        }

        /// <summary>
        /// Selects the PATCH body content type and the GET Accept header in srvComm. Only
        /// mergePatch, jsonPatch, json and octetStream have an effect there; None and Brief change
        /// nothing. The later names are aliases sharing those values, so for example nogzip and
        /// updLock_to_json act exactly like json, and PATCH_UNSPECIFIED acts like None.
        /// </summary>
        public enum patchContent
        {
            mergePatch,
            jsonPatch,
            json,
            octetStream,
            None,
            Brief,
            NO = None,
            NotPatched = None,
            PATCH_UNSPECIFIED = None,
            JSON = json,
            patch = jsonPatch,
            nogzip = json,
            updLock_to_json = json
        }

        /// <summary>
        /// Shape of a 503 body that srvComm deserializes. Only an errorCode of API_THROTTLED
        /// together with backoffMs changes the result; id and errorCode are also logged. JSON
        /// fields that are missing keep their defaults, so an absent backoffMs is 0.
        /// </summary>
        public class serviceUnavailable
        {
            public string id;
            public string errorCode;
            public string errorText;
            public int backoffMs;
        }
        /// <summary>
        /// Error report sent to the server. The constructor stamps a new GUID id and logs the
        /// report, and send posts it.
        /// </summary>
        public class ErrorContent
        {
            public String id { get; set; }

            public String originatingService { get; set; }

            public HttpStatusCode statusCode { get; set; }

            public PixDefault.DefaultValues.ErrorCodes errorCode { get; set; }

            public String errorText { get; set; }

            public ErrorContent(String _service, HttpStatusCode _statusCode, PixDefault.DefaultValues.ErrorCodes _errorCode, String _errorText)
            {
                id = Guid.NewGuid().ToString();

                originatingService = _service;
                statusCode = _statusCode;
                errorCode = _errorCode;
                errorText = _errorText;

                SimpleLog.Log.Debug("ServerComm: Creating Error Content, Service: {0}, Text: {1}, ID: {2}", originatingService, errorText, id);
            }

            public string send()
            {
                // Serializes this object with Newtonsoft, giving id, originatingService,
                // statusCode, errorCode and errorText (enums as numbers by default). It then posts
                // the JSON to the relative path ErrorURL with client credentials. The srvComm
                // result is discarded. The method returns the JSON, which is empty when
                // serialization failed, and that empty body is still posted.
                string jsonContent = String.Empty;
                try
                {
                    jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(this);
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Debug("ServerComm: Error serializing Content", ex);
                }

                ServerComm.srvComm(ErrorURL, true, false, String.Empty, jsonContent, true, "POST");
                return jsonContent;
            }
        }

        private static string getRequestID(HttpResponseMessage response)
        {
            // Scans response headers case-insensitively for the request-ID header and returns its
            // first value. An absent header gives an empty string, which srvComm treats as a
            // failure that came without an ID.
            foreach (var e in response.Headers)
            {
                if (e.Key.ToLower() == "x-torrario-request-id")
                    return e.Value.FirstOrDefault();
            }

            return String.Empty;
        }
    }
}
