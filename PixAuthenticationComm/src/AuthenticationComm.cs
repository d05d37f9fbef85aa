/*
 * Gets OAuth-style access and refresh tokens over HTTP and stores them in PixAuthHandler, either
 * as the single client token or as per-user tokens. getClientRT trades a user's access token for
 * client tokens. GetToken trades a refresh token or an authorization code for new tokens.
 * GetTokenOnBehalf asks for user tokens, using the stored client refresh token as its assertion.
 * TestAndGetCredentials and TestCredentials run their checks under one static mutex: they reuse a
 * stored access token when there is one, and otherwise refresh it; TestAndGetCredentials can also
 * fall back to the login callback that initialize registered. Each request records its timing and
 * byte counts in StatMgr, and returns an authResponse holding the status and the proxies named in
 * the Via header.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Diagnostics;
using System.Linq;

using Newtonsoft.Json;

using SimpleLog;
using NetworkUtils;
using StatisticalManager;
using PixHttpClientLib;
using PixDefault;
using PixAuthenticationHandler;
using System.Net.Http;

namespace PixAuthenticationComm
{
    /// <summary>
    /// Static token client: all state is in static fields, and every call shares the token store in
    /// PixAuthHandler.
    /// </summary>
    public class AuthenticationComm
    {
        /// <summary>
        /// Shape of the JSON body from the token endpoint. Because access_token and refresh_token
        /// are Required.Always, Json.NET throws when either is missing or null; the callers catch
        /// that and turn the status into BadRequest.
        /// </summary>
        public class OAuthResponse
        {
            [JsonProperty("access_token", Required = Required.Always)]
            public string access_token { get; set; }
            [JsonProperty("refresh_token", Required = Required.Always)]
            public string refresh_token { get; set; }
            /// <summary>
            /// Lifetime passed on to PixAuthHandler.SetAT; it stays 0 when the server leaves the
            /// field out.
            /// </summary>
            public int expires_in { get; set; }
            public string error { get; set; }
            public string error_description { get; set; }
            public string error_uri { get; set; }
            public string state { get; set; }
        }

        /// <summary>
        /// One scope entry of an on-behalf response, pairing a tenant with a user.
        /// </summary>
        public class OAuthOnBehalfScopes
        {
            public string tenantId { get; set; }
            public string userId  { get; set; }
        }

        /// <summary>
        /// JSON body of the on-behalf grant. Both tokens are required, just as in OAuthResponse, so
        /// a reply without them ends up as BadRequest in GetTokenOnBehalf.
        /// </summary>
        public class OAuthOnBehalfResponse
        {
            [JsonProperty("access_token", Required = Required.Always)]
            public string access_token { get; set; }
            [JsonProperty("refresh_token", Required = Required.Always)]
            public string refresh_token { get; set; }
            public int expires_in { get; set; }

            /// <summary>
            /// Deserialized with the rest of the body; the tokens are stored without reading this
            /// list.
            /// </summary>
            public List<OAuthOnBehalfScopes> scopes { get; set; }
        }

        /// <summary>
        /// Result of every token call. StatusCode holds the status after this class has mapped it,
        /// not always the raw HTTP code.
        /// </summary>
        public class authResponse
        {
            /// <summary>
            /// Mapped status; for example, a 503 from the server arrives here as
            /// InternalServerError.
            /// </summary>
            public HttpStatusCode StatusCode;
            /// <summary>
            /// Via ReceivedBy values joined with ';', an empty string when there was no Via header,
            /// or null when no response was read.
            /// </summary>
            public String localProxy;

            public authResponse(HttpStatusCode _status, String _localProxy = null) 
            {
                StatusCode = _status;
                localProxy = _localProxy;
            }
        }

        /// <summary>
        /// Thrown by GetToken when its preconditions fail. TestAndGetCredentials and
        /// TestCredentials catch it and only log the status.
        /// </summary>
        public class authException : Exception
        {
            public HttpStatusCode StatusCode;

            public authException(HttpStatusCode _status)
            {
                StatusCode = _status;
            }
        }

        /// <summary>
        /// Login callback: it gets a user name and returns true on success. Callers read the user
        /// access token from PixAuthHandler afterwards, so a successful login has to leave that
        /// token stored there.
        /// </summary>
        private static Func<string, bool> loginUI = null;
        /// <summary>
        /// Called after the client token endpoint answers 404, once the WS data has been cleared.
        /// </summary>
        private static Func<bool> wsNotFound = null;

        /// <summary>
        /// Serializes the credential checks in TestAndGetCredentials and TestCredentials, so only
        /// one thread at a time refreshes tokens or opens a login. A Mutex belongs to the thread
        /// that acquired it, so the same thread has to release it in the finally blocks.
        /// </summary>
        private static Mutex credentials = new Mutex();
        /// <summary>
        /// Stops a second login dialog while one is open: doLoginDialog returns false when this is
        /// already set.
        /// </summary>
        private static bool loginInProgress = false;
        static private object sync = new object();
        
        /// <summary>
        /// Registers the UI callbacks. Either one may be null: without a login callback
        /// doLoginDialog always returns false, and without a not-found callback a 404 only clears
        /// state.
        /// </summary>
        public static void initialize(Func<string, bool> _login, Func<bool> _wsNotFoud)
        {
            loginUI = _login;
            wsNotFound = _wsNotFoud;
        }

        /// <summary>
        /// Opens the login callback for userName unless one is already open. It returns the
        /// callback's result, or false when no callback is registered or one is already open.
        /// </summary>
        public static bool doLoginDialog(string userName)
        {
            if (!loginInProgress)
            {
                if (loginUI != null)
                {
                    // Set before the callback and cleared after it, so a call made from inside the
                    // callback returns false at once.
                    loginInProgress = true;

                    bool ccl = loginUI(userName);

                    loginInProgress = false;

                    return ccl;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Returns the first value of the request ID header, matched without regard to case through
        /// ToLower. When the header is absent it returns the empty string, which the callers use to
        /// turn an error status into InternalServerError.
        /// </summary>
        static string getRequestID(HttpResponseMessage response)
        {
            foreach (var header in response.Headers)
            {
                if (header.Key.ToLower() == "x-torrario-request-id")
                {
                    return header.Value.FirstOrDefault();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins the ReceivedBy part of each Via entry with ';'. For example, the entries "1.1
        /// proxyA" and "1.1 proxyB" give "proxyA;proxyB".
        /// </summary>
        static string getProxiesUsed(HttpResponseMessage response)
        {
            if (response.Headers.Via.Count > 0)
                return (String.Join(';', response.Headers.Via.Select(via => via.ReceivedBy).ToArray()));

            return string.Empty;
        }

        /// <summary>
        /// Trades the user's access token (userToken), sent as a Bearer token, for a client refresh
        /// and access token pair stored under CLIENT_TOKEN. The returned status is OK after a
        /// stored pair, or the mapped error. On 401 it clears the user's access token; on 404 it
        /// wipes the WS configuration.
        /// </summary>
        public static authResponse getClientRT(string userToken, string userName)
        {
            // Without a WS ID there is nothing to register against, so it returns NotFound without
            // any network call.
            if (String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSId))
            {
                Log.Debug("AuthComm: getClientRT, No WS, skipping token request");
                return new authResponse(HttpStatusCode.NotFound);
            }

            // Starts as InternalServerError, so a failure before any response is read returns that
            // status.
            HttpStatusCode cc = HttpStatusCode.InternalServerError;
            Stopwatch clock = new Stopwatch();
            int outlen = 0;
            string localProxy = null;

            try
            {
                // The endpoint template from DefaultValues gets the auth port put into it.
                string tokenURL = String.Format(DefaultValues.ClientAuthURL, DefaultValues.authPort);

                // Form body of the client_token grant; the WS ID goes in as ws_resource_uri.
                string paramdata = "grant_type=client_token" +
                                    "&client_id=torrario.net" +
                                    "&client_secret=1234" +
                                    $"&ws_resource_uri={WSConfigurationInfo.WSConfigInfo.WSId}";
                
                Log.Debug($"AuthComm: getClientRT, WS: {WSConfigurationInfo.WSConfigInfo.WSId}");

                try
                {
                    Uri tokenEndpoint = new Uri(tokenURL);

                    using (PixHttpClient httpClient = PixHttpClient.Create("Default"))
                    using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint))
                    {
                        // The same client headers go on every request in this class: the user
                        // agent with the client version, then tenant and WS ID headers only when
                        // they are set.
                        httpRequestMessage.Headers.Add("User-Agent", "Torrario Client (" + Win32Utils.getClientVersion() + ")");

                        if (!String.IsNullOrEmpty(DefaultValues.TenantID))
                            httpRequestMessage.Headers.Add("X-Torrario-Tenant-ID", DefaultValues.TenantID);

                        if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSUId))
                            httpRequestMessage.Headers.Add("X-Torrario-WS-ID", WSConfigurationInfo.WSConfigInfo.WSUId);

                        // The name is sent twice: once plainly in Latin-1, and once in the starred
                        // header in RFC 8187 extended notation, so non-Latin names come through
                        // intact.
                        if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSName))
                        {
                            httpRequestMessage.Headers.Add("X-Torrario-WS-Name", WSConfigurationInfo.WSConfigInfo.WSNameInLatin1);
                            httpRequestMessage.Headers.Add("X-Torrario-WS-Name*", WSConfigurationInfo.WSConfigInfo.WSNameInRFC8187);
                        }

                        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);

                        // Counts UTF-8 bytes, not characters, for the sent-data statistic; "ä"
                        // counts as 2.
                        outlen = Encoding.UTF8.GetBytes(paramdata).Length;

                        httpRequestMessage.Content = new StringContent(paramdata, Encoding.UTF8, "application/x-www-form-urlencoded");

                        // Timing starts only now, so building the request is left out of the
                        // elapsed time.
                        clock.Start();

                        using (HttpResponseMessage response = httpClient.Send(httpRequestMessage))
                        {
                            cc = response.StatusCode;

                            localProxy = getProxiesUsed(response);

                            // 304 is left alone even though it does not count as a success status;
                            // every other non-success status is logged with its body.
                            if (!response.IsSuccessStatusCode && cc != HttpStatusCode.NotModified)
                            {
                                string reqId = getRequestID(response);
                                string resp = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                // An error without a request ID is turned into
                                // InternalServerError, which routes it to the retry branch below.
                                // For example, a 401 without the header leaves both tokens in
                                // place.
                                if (String.IsNullOrEmpty(reqId))
                                {
                                    Log.Debug("AuthComm: getClientRT Rsp: {0}, reqId: (missing!), URL: {1}, Content:\n{2}", cc, tokenURL, resp);
                                    cc = HttpStatusCode.InternalServerError;
                                }
                                else
                                    Log.Debug("AuthComm: getClientRT Rsp: {0}, reqId: {1}, URL: {2}, Content:\n{3}", cc, reqId, tokenURL, resp);
                            }

                            // Stopped after the error body has been read, so reading that body
                            // counts in the elapsed time.
                            clock.Stop();

                            StatMgr.setDataSent(clock.ElapsedMilliseconds, outlen);
                            StatMgr.serverError(cc);

                            switch (cc)
                            {
                                // Created is parsed just like OK, and cc is then set to OK, so
                                // callers only ever see OK for a stored pair.
                                case HttpStatusCode.OK:
                                case HttpStatusCode.Created:
                                    {
                                        string inData = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                        StatMgr.setDataRecv(inData.Length);

                                        bool ok = true;
                                        // rc starts as an object, so the null check below only
                                        // fires when the body itself deserializes to null, as a
                                        // JSON null does.
                                        AuthenticationComm.OAuthResponse rc = new AuthenticationComm.OAuthResponse();
                                        try
                                        {
                                            rc = JsonConvert.DeserializeObject<AuthenticationComm.OAuthResponse>(inData);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error("AuthComm: GetClientRT Data {0}, ex: {1}", inData, ex.Message);
                                            cc = HttpStatusCode.BadRequest;
                                            ok = false;
                                        }
                                        if (rc == null)
                                        {
                                            Log.Error("AuthComm: GetClientRT Data {0}", inData);
                                            cc = HttpStatusCode.BadRequest;
                                            ok = false;
                                        }
                                        if (ok)
                                        {
                                            // The refresh token is stored before the access token,
                                            // using the expires_in lifetime.
                                            PixAuthHandler.SetRT(PixAuthHandler.Auth.CLIENT_TOKEN, rc.refresh_token);
                                            PixAuthHandler.SetAT(PixAuthHandler.Auth.CLIENT_TOKEN, rc.access_token, rc.expires_in);
                                            cc = HttpStatusCode.OK;
                                        }
                                    }
                                    break;

                                // The user token was rejected, so the client refresh token and the
                                // user's access token are cleared; the -1 lifetime goes along with
                                // the empty token.
                                case HttpStatusCode.Unauthorized:
                                    {
                                        PixAuthHandler.SetRT(PixAuthHandler.Auth.CLIENT_TOKEN, string.Empty);
                                        PixAuthHandler.SetAT(PixAuthHandler.Auth.USER_TOKEN, string.Empty, -1, userName);
                                        
                                        StatMgr.setDataRecv(0);
                                    }
                                    break;

                                case HttpStatusCode.NotFound:    // WS is missing or non existing
                                    {
                                        // Afterwards WSId is empty, so further getClientRT calls
                                        // return NotFound at the start until the WS is configured
                                        // again.
                                        StatMgr.setDataRecv(0);

                                        PixAuthHandler.SetAT(PixAuthHandler.Auth.CLIENT_TOKEN, string.Empty, -1);
                                        PixAuthHandler.SetRT(PixAuthHandler.Auth.CLIENT_TOKEN, string.Empty);
                                        WSConfigurationInfo.WSConfigInfo.WSId = string.Empty;
                                        WSConfigurationInfo.WSConfigInfo.nwClear();

                                        if (wsNotFound != null)
                                        {
                                            wsNotFound();
                                        }
                                    }
                                    break;

                                // 503 is folded into InternalServerError, so callers have one
                                // status that means "try again later".
                                case HttpStatusCode.InternalServerError:
                                case HttpStatusCode.ServiceUnavailable:
                                    // AN error occured. Skip error handling..
                                    cc = HttpStatusCode.InternalServerError;
                                    StatMgr.setDataRecv(0);
                                    break;


                                // Any other status is returned as the server sent it, with no
                                // token changes.
                                default:
                                    StatMgr.setDataRecv(0);
                                    break;
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Uses the status carried by the exception when it has one, for example when
                    // the client raises errors for statuses; otherwise the send failed outright
                    // and counts as InternalServerError.
                    if (ex.StatusCode.HasValue)
                        cc = ex.StatusCode.Value;
                    else
                        cc = HttpStatusCode.InternalServerError;

                    Log.Error($"AuthComm: getClientRT Exception. Status: {cc}, ex: {ex.Message} ");

                    // The clock is still running only when Send itself threw, so the statistics
                    // are recorded once for a failed send and never twice.
                    if (clock.IsRunning)
                    {
                        clock.Stop();

                        StatMgr.setDataSent(clock.ElapsedMilliseconds, outlen);
                        StatMgr.setDataRecv(0);
                        StatMgr.serverError(cc);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other error, such as a malformed URL or a header the client rejects, clears
                // the client refresh token; cc keeps its last value, InternalServerError at the
                // start.
                Log.Debug($"AuthComm: getClientRT Exception2, ex: {ex.Message} ");

                PixAuthHandler.SetRT(PixAuthHandler.Auth.CLIENT_TOKEN, string.Empty);
            }

            return new authResponse(cc, localProxy);
        }

        /// <summary>
        /// Posts a token grant and stores the result under ID. With isAT true, token is a refresh
        /// token (refresh_token grant); otherwise it is an authorization code sent with URI as
        /// redirect_uri. storeRF false stores only the new access token. It throws authException
        /// for an empty token, or for USER_TOKEN without a userName; every other failure comes back
        /// as a status.
        /// </summary>
        public static authResponse GetToken(string token, string URI, bool isAT, PixAuthHandler.Auth ID, string userName = null, bool storeRF = true)
        {
            if (String.IsNullOrEmpty(token))
            {
                Log.Debug($"AuthComm: getToken, NO token, ID: {ID}, type: {(isAT ? "Refresh Token" : "Authorization Token")}");

                throw new authException(HttpStatusCode.InternalServerError);
            }

            // No starting value is needed: each path through the try blocks, and each catch,
            // assigns cc before the return.
            HttpStatusCode cc;
            int outlen = 0;
            string localProxy = null;
            string tokenURL = null;
            string paramdata = null;
            Uri tokenEndpoint = null;

            Stopwatch clock = new Stopwatch();

            // User tokens are stored per user name, so a USER_TOKEN request cannot go ahead
            // without one.
            if (ID == PixAuthHandler.Auth.USER_TOKEN && string.IsNullOrEmpty(userName))
            {
                Log.Error("AuthComm:getToken. No userName supplied");
                throw new authException(HttpStatusCode.InternalServerError);
            }

            try
            {
                // Uses TokenURL, not the ClientAuthURL that getClientRT uses, with the same port
                // put into it.
                tokenURL = String.Format(DefaultValues.TokenURL, DefaultValues.authPort);

                if (isAT)
                {
                    Log.Debug($"AuthComm: Refresh Token, ID: {ID}");

                    // The refresh token goes into the form body in place of {0}.
                    paramdata = String.Format("grant_type=refresh_token&refresh_token={0}&client_id=torrario.net&client_secret=1234", token);
                }
                else
                {
                    Log.Debug($"AuthComm: Authorization Token, ID: {ID}");

                    // Exchanges an authorization code, passing URI back as the redirect target the
                    // code was issued for.
                    paramdata = String.Format("grant_type=authorization_code&code={0}&redirect_uri={1}&client_id=torrario.net&client_secret=1234", token, URI);
                }

                try
                {
                    tokenEndpoint = new Uri(tokenURL);

                    using (PixHttpClient httpClient = PixHttpClient.Create("Default"))
                    using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint))
                    {
                        httpRequestMessage.Headers.Add("User-Agent", "Torrario Client (" + Win32Utils.getClientVersion() + ")");

                        if (!String.IsNullOrEmpty(DefaultValues.TenantID))
                            httpRequestMessage.Headers.Add("X-Torrario-Tenant-ID", DefaultValues.TenantID);

                        if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSUId))
                            httpRequestMessage.Headers.Add("X-Torrario-WS-ID", WSConfigurationInfo.WSConfigInfo.WSUId);

                        if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSName))
                        {
                            httpRequestMessage.Headers.Add("X-Torrario-WS-Name", WSConfigurationInfo.WSConfigInfo.WSNameInLatin1);
                            httpRequestMessage.Headers.Add("X-Torrario-WS-Name*", WSConfigurationInfo.WSConfigInfo.WSNameInRFC8187);
                        }

                        // UTF-8 byte count of the body, only for StatMgr.
                        outlen = Encoding.UTF8.GetBytes(paramdata).Length;

                        httpRequestMessage.Content = new StringContent(paramdata, Encoding.UTF8, "application/x-www-form-urlencoded");

                        clock.Start();

                        using (HttpResponseMessage response = httpClient.Send(httpRequestMessage))
                        {
                            cc = response.StatusCode;

                            localProxy = getProxiesUsed(response);

                            // Same error logging and request-ID rule as getClientRT: an error
                            // without the header becomes InternalServerError before the switch.
                            if (!response.IsSuccessStatusCode && cc != HttpStatusCode.NotModified)
                            {
                                string reqId = getRequestID(response);
                                string resp = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                if (String.IsNullOrEmpty(reqId))
                                {
                                    Log.Debug("AuthComm: getToken Rsp: {0}, reqId: (missing!), URL: {1}, Content:\n{2}", cc, tokenURL, resp);
                                    cc = HttpStatusCode.InternalServerError;
                                }
                                else
                                    Log.Debug("AuthComm: getToken Rsp: {0}, reqId: {1}, URL: {2}, Content:\n{3}", cc, reqId, tokenURL, resp);
                            }
                            clock.Stop();

                            StatMgr.setDataSent(clock.ElapsedMilliseconds, outlen);
                            StatMgr.serverError(cc);

                            // Only OK is parsed here. Created, unlike in getClientRT, falls to the
                            // default branch and becomes InternalServerError.
                            switch (cc)
                            {
                                case HttpStatusCode.OK:
                                    {
                                        string inData = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                        StatMgr.setDataRecv(inData.Length);

                                        bool ok = true;
                                        AuthenticationComm.OAuthResponse rc = null;
                                        try
                                        {
                                            rc = JsonConvert.DeserializeObject<AuthenticationComm.OAuthResponse>(inData);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error("AuthComm: GetToken Data {0}, ex: {1}", inData, ex.Message);
                                            cc = HttpStatusCode.BadRequest;
                                            ok = false;
                                        }
                                        if (rc == null)
                                        {
                                            Log.Error("AuthComm: GetToken Data {0}", inData);
                                            cc = HttpStatusCode.BadRequest;
                                            ok = false;
                                        }
                                        if (ok)
                                        {
                                            // With storeRF false the stored refresh token is kept,
                                            // and only the access token is replaced.
                                            if (storeRF)
                                                PixAuthHandler.SetRT(ID, rc.refresh_token, userName);

                                            PixAuthHandler.SetAT(ID, rc.access_token, rc.expires_in, userName);
                                        }
                                    }
                                    break;

                                // Only the access token is cleared; the refresh token stays, and
                                // the caller decides about it (TestAndGetCredentials clears it on
                                // 401).
                                case HttpStatusCode.Unauthorized:
                                case HttpStatusCode.Forbidden:
                                    Log.Debug($"AuthComm: Token not valid, status code: {cc}");

                                    PixAuthHandler.SetAT(ID, string.Empty, -1, userName);
                                    StatMgr.setDataRecv(0);
                                    break;

                                // Both server errors come back as InternalServerError, which
                                // TestAndGetCredentials and TestCredentials treat as a transient
                                // failure and return at once.
                                case HttpStatusCode.InternalServerError:
                                case HttpStatusCode.ServiceUnavailable:
                                    // AN error occured. Skip error handling..
                                    Log.Debug($"AuthComm: ERROR Status code: {cc}");
                                    cc = HttpStatusCode.InternalServerError;
                                    StatMgr.setDataRecv(0);
                                    break;
                                // Every other status, Gone included, is also mapped to
                                // InternalServerError. A response therefore leaves this switch as
                                // OK, BadRequest, Unauthorized, Forbidden or InternalServerError.
                                case HttpStatusCode.Gone:
                                default:
                                    Log.Debug($"AuthComm: ERROR Status code: {cc}");
                                    cc = HttpStatusCode.InternalServerError;
                                    StatMgr.setDataRecv(0);
                                    break;
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    // Unlike the response path, a status taken from the exception is returned
                    // without mapping, and no statistics are recorded here.
                    if (ex.StatusCode.HasValue)
                        cc = ex.StatusCode.Value;
                    else
                        cc = HttpStatusCode.InternalServerError;

                    Log.Error($"AuthComm: getToken Exception. Status: {cc}, ex: {ex.Message} ");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"AuthComm: GetToken Exception2, {ex.Message}");
                Log.Error($"AuthComm: GetToken Exception2, URL: {tokenURL}");
                Log.Error("AuthComm: GetToken Exception2, Exc: {0}", ex);
                cc = HttpStatusCode.InternalServerError;
            }

            return new authResponse(cc, localProxy);
        }

        /// <summary>
        /// Makes sure a token for ID is usable. It reuses the stored access token, then tries its
        /// refresh token, and finally rebuilds it. CLIENT_TOKEN is rebuilt from a user's access
        /// token, refreshing that token or prompting login as needed. USER_TOKEN is rebuilt through
        /// the login dialog, and only when a name was supplied. It blocks on the credentials mutex
        /// for the whole sequence.
        /// </summary>
        public static authResponse TestAndGetCredentials(PixAuthHandler.Auth ID, string userNameSupplied )
        {
            authResponse response = new authResponse(HttpStatusCode.OK);
            bool accept = false;
            string RT;
            
            string userName = string.Empty;

            // Works on a copy, because userName is overwritten below while userNameSupplied is
            // still needed for later checks.
            if (!string.IsNullOrEmpty(userNameSupplied))
                userName = (String) userNameSupplied.Clone();

            try
            {
                // WaitOne without a timeout waits for as long as it takes; accept records whether
                // the mutex must be released.
                if ((accept = credentials.WaitOne()) == true)
                {
                    if (ID == PixAuthHandler.Auth.USER_TOKEN)
                    {
                        // With no name given, a user token check is about whichever user has an
                        // access token.
                        if (string.IsNullOrEmpty(userName))
                            userName = PixAuthHandler.getAnyUserAT();  // Get any active user
                    }

                    // A stored access token means no network call and returns OK.
                    if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                    {
                        return new authResponse(HttpStatusCode.OK);
                    }

                    // No user has an access token, so any user with a refresh token is taken; the
                    // out parameter tells which user the refresh is for.
                    if (ID == PixAuthHandler.Auth.USER_TOKEN && string.IsNullOrEmpty(userName))
                    {
                        RT = PixAuthHandler.getAnyUserRT(out userName);
                    }
                    else
                        RT = PixAuthHandler.GetRT(ID, userName);

                    if (!string.IsNullOrEmpty(RT))
                    {
                        // Refresh token for any user detected, fetch Authorization token
                        response = GetToken(RT, null, true, ID, userName);

                        HttpStatusCode cc = response.StatusCode;
                        switch (cc)
                        {
                            // OK means the refreshed token is stored. InternalServerError means
                            // the server is failing, so this returns instead of prompting for
                            // login.
                            case HttpStatusCode.OK:
                            case HttpStatusCode.InternalServerError:
                                return response;   // Just try again latter if the server is on strike

                            // The server rejected the refresh token, so it is dropped before the
                            // token is rebuilt below.
                            case HttpStatusCode.Unauthorized:
                                // Invalid refresh token, forget it
                                PixAuthHandler.SetRT(ID, string.Empty, userName);
                                break;

                            default:
                                break;
                        }
                    }

                    // No valid RT or fetching new AT from RT failed, create a new.
                    if (ID == PixAuthHandler.Auth.CLIENT_TOKEN)
                    {
                        if (string.IsNullOrEmpty(userNameSupplied))
                            userName = PixAuthHandler.getAnyUserAT();  // Get any active user

                        // No user is known, so there is nothing to exchange and no login is
                        // offered.
                        if (string.IsNullOrEmpty(userName))
                        {
                            response = new authResponse(HttpStatusCode.Unauthorized);
                        }
                        else if ((RT = PixAuthHandler.GetAT(PixAuthHandler.Auth.USER_TOKEN, userName)) != string.Empty)
                        {
                            response = getClientRT(RT, userName);
                        }
                        else
                        {
                            bool recreateUserToken = false;

                            // The user has no access token, so a new one is tried from the user's
                            // refresh token first.
                            if ((RT = PixAuthHandler.GetRT(PixAuthHandler.Auth.USER_TOKEN, userName)) != string.Empty)
                            {
                                // First try to create a new AT from RT
                                response = GetToken(RT, null, true, PixAuthHandler.Auth.USER_TOKEN, userName);

                                HttpStatusCode cc = response.StatusCode;
                                switch (cc)
                                {
                                    // Server trouble: nothing is recreated and no login is shown;
                                    // the InternalServerError result is returned.
                                    case HttpStatusCode.InternalServerError:
                                        break;

                                    // The refreshed user access token is read back from the store
                                    // and exchanged for the client token.
                                    case HttpStatusCode.OK:
                                        RT = PixAuthHandler.GetAT(PixAuthHandler.Auth.USER_TOKEN, userName);

                                        response = getClientRT(RT, userName);   // And the client token for the drivers
                                        break;

                                    case HttpStatusCode.Unauthorized:
                                        PixAuthHandler.SetRT(PixAuthHandler.Auth.USER_TOKEN, string.Empty, userName);
                                        recreateUserToken = true;
                                        break;

                                    // Other failures, such as BadRequest or Forbidden, go to the
                                    // login dialog but keep the refresh token.
                                    default:
                                        recreateUserToken = true;
                                        break;
                                }
                            }

                            if (recreateUserToken)
                            {
                                // A login counts only if it leaves an access token for this user;
                                // otherwise the result is Unauthorized.
                                if (doLoginDialog(userName) && (RT = PixAuthHandler.GetAT(PixAuthHandler.Auth.USER_TOKEN, userName)) != string.Empty)
                                {
                                    response = getClientRT(RT, userName);
                                }
                                else
                                    response = new authResponse(HttpStatusCode.Unauthorized);
                            }
                        }
                    }
                    else if (ID == PixAuthHandler.Auth.USER_TOKEN)
                    {
                        // Unauthorized unless a supplied name leads to a login that succeeds.
                        response = new authResponse(HttpStatusCode.Unauthorized);

                        if (!string.IsNullOrEmpty(userNameSupplied))
                        {
                            // The dialog's return value is ignored; success is judged by whether
                            // an access token exists afterwards.
                            doLoginDialog(userNameSupplied);

                            // Takes any user with an access token, which need not be the name that
                            // was supplied.
                            userName = PixAuthHandler.getAnyUserAT();  // Get any active user

                            if (!string.IsNullOrEmpty(userName) && (RT = PixAuthHandler.GetAT(ID, userName)) != string.Empty)
                            {
                                // A successful user login also fetches the client token, so the
                                // result is the status of getClientRT.
                                response = getClientRT(RT, userName);
                            }
                        }
                    }
                }
            }
            catch (authException ex)
            {
                Log.Error("AuthComm: TestAndGetCredentials: Exception, cc = {0}", ex.StatusCode);
            }
            finally
            {
                // Releases only a mutex this call acquired, so a failed or skipped wait never
                // releases someone else's lock.
                if (accept)
                {
                    credentials.ReleaseMutex();
                }
            }

            return response;
        }

        /// <summary>
        /// Same reuse-or-refresh check as TestAndGetCredentials, but with no rebuild and no login.
        /// timeout is in milliseconds, and -1 waits for as long as it takes. It returns OK or
        /// InternalServerError from a refresh, OK for a stored access token, and Unauthorized for
        /// everything else, a timeout included.
        /// </summary>
        public static authResponse TestCredentials( PixAuthHandler.Auth ID, string userName = null, int timeout = -1 )
        {
            string RT;
            bool accept = false;
            authResponse response = new authResponse(HttpStatusCode.OK);
            
            try
            {
                if ((accept = credentials.WaitOne(timeout)) == true)
                {
                    if (ID == PixAuthHandler.Auth.USER_TOKEN && string.IsNullOrEmpty(userName) )
                    {
                        userName = PixAuthHandler.getAnyUserAT();  // Get any active user
                    }

                    if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                        return response;

                    if (ID == PixAuthHandler.Auth.USER_TOKEN && string.IsNullOrEmpty(userName))
                        RT = PixAuthHandler.getAnyUserRT(out userName);
                    else
                        RT = PixAuthHandler.GetRT(ID, userName);

                    if (RT != string.Empty)
                    {
                        response = GetToken(RT, null, true, ID, userName);
                        // Only these two refresh results are passed through; any other status, for
                        // example Forbidden, falls through to Unauthorized.
                        if(response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.InternalServerError)
                            return response;
                    }
                }
                else
                {
                    // The mutex was not acquired within timeout, so the method returns
                    // Unauthorized without releasing it.
                    Log.Debug("AuthComm: TestCredentials: Timeout");
                }
            }
            catch (authException ex)
            {
                Log.Error("AuthComm: TestCredentials: Exception, cc = {0}", ex.StatusCode);
            }
            finally
            {
                if (accept)
                {
                    credentials.ReleaseMutex();
                }
            }

            return new authResponse(HttpStatusCode.Unauthorized);
        }


        /// <summary>
        /// Requests user tokens on behalf of userName, with everything in the query string and an
        /// empty form body. The assertion is the stored client refresh token, and the scope is a
        /// '+'-joined list of URL-encoded key=value pairs. For example, userName "user1" and domain
        /// "D" give scope=userName%3duser1+domain%3dD. A stored pair goes under USER_TOKEN for
        /// userName.
        /// </summary>
        public static authResponse GetTokenOnBehalf(string userName, string domain, string regSAM, string regUser)
        {
            HttpStatusCode cc;
            string localProxy = null;
            int outlen = 0;
            Uri tokenEndpoint = null;
            string paramdata = null;
            string tokenURL = null;
            string logURL = null;
            
            Stopwatch clock = new Stopwatch();

            try
            {
                // The endpoint template takes the tenant ID, not the auth port.
                tokenURL = String.Format(DefaultValues.AuthOnBehalf, DefaultValues.TenantID);
                // The base URL is kept separately, so the logs never show the assertion or the
                // user details put in the query.
                logURL = tokenURL;

                // The client refresh token stored by getClientRT becomes the assertion; scope=
                // stays open so the pairs below complete it.
                String RT = String.Format("?grant_type=on_behalf_of&assertion={0}&scope=", PixAuthHandler.GetRT(PixAuthHandler.Auth.CLIENT_TOKEN, null));

                paramdata = $"userName={userName}";
                // UrlEncode encodes the whole pair, so '=' becomes %3d and a space becomes '+'.
                paramdata = System.Web.HttpUtility.UrlEncode(paramdata);
                tokenURL = tokenURL + RT + paramdata;

                paramdata = $"domain={domain}";
                paramdata = System.Web.HttpUtility.UrlEncode(paramdata);
                tokenURL = tokenURL + "+" + paramdata;

                // The logged-on SAM user and user are added to the scope only when they are given.
                if (!string.IsNullOrEmpty(regSAM))
                {
                    paramdata = $"LoggedOnSAMUser={regSAM}";
                    paramdata = System.Web.HttpUtility.UrlEncode(paramdata);
                    tokenURL = tokenURL + "+" + paramdata;
                }

                if (!string.IsNullOrEmpty(regUser))
                {
                    paramdata = $"LoggedOnUser={regUser}";
                    paramdata = System.Web.HttpUtility.UrlEncode(paramdata);
                    tokenURL = tokenURL + "+" + paramdata;
                }

                try
                {
                    tokenEndpoint = new Uri(tokenURL);

                    using (PixHttpClient httpClient = PixHttpClient.Create("Default"))
                    using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint))
                    {
                        httpRequestMessage.Headers.Add("User-Agent", "Torrario Client (" + Win32Utils.getClientVersion() + ")");

                        if (!String.IsNullOrEmpty(DefaultValues.TenantID))
                            httpRequestMessage.Headers.Add("X-Torrario-Tenant-ID", DefaultValues.TenantID);

                        if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSUId))
                            httpRequestMessage.Headers.Add("X-Torrario-WS-ID", WSConfigurationInfo.WSConfigInfo.WSUId);

                        if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSName))
                        {
                            httpRequestMessage.Headers.Add("X-Torrario-WS-Name", WSConfigurationInfo.WSConfigInfo.WSNameInLatin1);
                            httpRequestMessage.Headers.Add("X-Torrario-WS-Name*", WSConfigurationInfo.WSConfigInfo.WSNameInRFC8187);
                        }
                        // The request has no body, so nothing counts toward the sent-bytes
                        // statistic.
                        outlen = 0;

                        httpRequestMessage.Content = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");

                        clock.Start();

                        using (HttpResponseMessage response = httpClient.Send(httpRequestMessage))
                        {
                            cc = response.StatusCode;

                            localProxy = getProxiesUsed(response);

                            // Same error logging and request-ID rule as the other requests, but it
                            // logs logURL instead of the full query.
                            if (!response.IsSuccessStatusCode && cc != HttpStatusCode.NotModified)
                            {
                                string reqId = getRequestID(response);
                                string resp = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                if (String.IsNullOrEmpty(reqId))
                                {
                                    Log.Debug("AuthComm: getTokenOnBehalf Rsp: {0}, reqId: (missing!), URL: {1}, Content:\n{2}", cc, logURL, resp);
                                    cc = HttpStatusCode.InternalServerError;
                                }
                                else
                                    Log.Debug("AuthComm: getTokenOnBehalf Rsp: {0}, reqId: {1}, URL: {2}, Content:\n{3}", cc, reqId, logURL, resp);
                            }
                            clock.Stop();

                            StatMgr.setDataSent(clock.ElapsedMilliseconds, outlen);
                            StatMgr.serverError(cc);

                            switch (cc)
                            {
                                // Only OK is parsed; the response type is OAuthOnBehalfResponse,
                                // whose tokens are both required.
                                case HttpStatusCode.OK:
                                    {
                                        string inData = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                        StatMgr.setDataRecv(inData.Length);

                                        bool ok = true;
                                        AuthenticationComm.OAuthOnBehalfResponse rc = null;
                                        try
                                        {
                                            rc = JsonConvert.DeserializeObject<AuthenticationComm.OAuthOnBehalfResponse>(inData);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error("AuthComm: GetTokenOnBehalf Data {0}, ex: {1}", inData, ex.Message);
                                            cc = HttpStatusCode.BadRequest;
                                            ok = false;
                                        }
                                        if (rc == null)
                                        {
                                            Log.Error("AuthComm: GetTokenOnBehalf Data {0}", inData);
                                            cc = HttpStatusCode.BadRequest;
                                            ok = false;
                                        }
                                        if (ok)
                                        {
                                            // Both tokens are stored under the userName passed in,
                                            // so later USER_TOKEN lookups by that name find them.
                                            PixAuthHandler.SetRT(PixAuthHandler.Auth.USER_TOKEN, rc.refresh_token, userName);
                                            PixAuthHandler.SetAT(PixAuthHandler.Auth.USER_TOKEN, rc.access_token, rc.expires_in, userName);
                                        }
                                    }
                                    break;

                                // A rejected request clears only this user's access token; the
                                // user's refresh token stays.
                                case HttpStatusCode.Unauthorized:
                                case HttpStatusCode.Forbidden:
                                    Log.Debug($"AuthComm: getTokenOnBehalf not valid, status code: {cc}");

                                    PixAuthHandler.SetAT(PixAuthHandler.Auth.USER_TOKEN, string.Empty, -1, userName);
                                    StatMgr.setDataRecv(0);
                                    break;

                                // 503 is folded into InternalServerError, as in GetToken.
                                case HttpStatusCode.InternalServerError:
                                case HttpStatusCode.ServiceUnavailable:
                                    // AN error occured. Skip error handling..
                                    Log.Debug($"AuthComm: getTokenOnBehalf ERROR Status code: {cc}");
                                    cc = HttpStatusCode.InternalServerError;
                                    StatMgr.setDataRecv(0);
                                    break;
                                // Gone and any other status become InternalServerError.
                                case HttpStatusCode.Gone:
                                default:
                                    Log.Debug($"AuthComm: getTokenOnBehalf ERROR Status code: {cc}");
                                    cc = HttpStatusCode.InternalServerError;
                                    StatMgr.setDataRecv(0);
                                    break;
                            }
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    if (ex.StatusCode.HasValue)
                        cc = ex.StatusCode.Value;
                    else
                        cc = HttpStatusCode.InternalServerError;

                    Log.Error($"AuthComm: getTokenOnBehalf Exception. Status: {cc}, ex: {ex.Message} ");

                    // Records the statistics for a send that threw, with zero bytes sent and none
                    // received.
                    if (clock.IsRunning)
                    {
                        clock.Stop();

                        StatMgr.setDataSent(clock.ElapsedMilliseconds, outlen);
                        StatMgr.setDataRecv(0);
                        StatMgr.serverError(cc);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while building the URL or the request end here, and the log shows the
                // base URL only.
                Log.Error($"AuthComm: GetTokenOnBehalf Exception2, {ex.Message}");
                Log.Error($"AuthComm: GetTokenOnBehalf Exception2, URL: {logURL}");
                Log.Error("AuthComm: GetTokenOnBehalf Exception2, Exc: {0}", ex);
                cc = HttpStatusCode.InternalServerError;
            }

            return new authResponse(cc, localProxy);
        }
    }
}
