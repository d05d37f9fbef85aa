/*
 * Keeps one websocket connection to a configured server endpoint and passes everything that
 * happens to it through a single event queue, which a table-driven state machine works through on
 * a dedicated thread. Websocket callbacks, the two timers and the public entry points do little
 * more than log and enqueue ProxyEvent objects. proxyManagerRun dequeues them one at a time, looks
 * up the next state and action in stateEvent, and runs the matching proxy function, so connection
 * handling and the websocket are driven from that thread. A connection goes through connect, open
 * and a login line, then heartbeats, data exchange with ACK or NACK replies, and optional
 * migration to another instance over a fresh socket. Failures dispose the socket and retry through
 * a one-shot timer with a growing delay. Start must run before any event is processed, and Stop
 * ends the loop.
 */
namespace ProxyConnection
{
    using SimpleLog;
    using WSConfigurationInfo;
    using PixAuthenticationComm;
    using PixAuthenticationHandler;
    using HttpProxyInformation;
    using Newtonsoft.Json;
    using PixDefault;
    using proxyCommunication;
    using StatisticalManager;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using ConfigurationUtils;
    using Websocket.Client;
    using AuditEventManager;
    using StateController;
    using NetworkUtils;
    using InstallerUtils;

    public class Proxy
    {
        #region Public Interface

        /// <summary>
        /// One-shot timer, because proxyManagerRun sets AutoReset to false. Each elapse enqueues a
        /// single Timeout event. The same timer serves connect timeouts, login timeouts and retry
        /// delays, so arming it for one purpose cancels a countdown that has not yet elapsed for
        /// another.
        /// </summary>
        private System.Timers.Timer proxyTimer = new System.Timers.Timer();
        /// <summary>
        /// Repeats every proxyHeartBeatInterval once proxyManagerRun starts it. Per the table, its
        /// HBTimeout events lead to a heartbeat only in S3, the state that loginOK reaches from S2,
        /// and are ignored in every other state.
        /// </summary>
        private System.Timers.Timer proxyHBTimer = new System.Timers.Timer();

        /// <summary>
        /// Delay before the Timeout that follows a missing endpoint URL. That Timeout, arriving in
        /// S1, then goes through proxyConnectFailed and the normal backoff.
        /// </summary>
        private const int    proxyRetryInterval = 1000;

        /// <summary>
        /// The backoff after failed connects, failed logins and disconnects starts here. After each
        /// use it grows by proxyIncrInterval while it is below proxyMaxInterval minus one
        /// increment. Trace: 100, 1100, 2100, … 28100, 29100; at 29100 the check 29100 &lt; 29000
        /// fails, so the delay settles at 29100 ms. A successful login resets it to 100, and so
        /// does a server reconnect without a usable delay.
        /// </summary>
        private const int    proxyStartInterval = 100;
        private const int    proxyMaxInterval = 30000;
        private const int    proxyIncrInterval = 1000;
        private int    proxyInterval = proxyStartInterval;

        /// <summary>
        /// Both the connect wait and the login wait use the one-shot timer. If no ConnectedOK or
        /// loginOK arrives first, the resulting Timeout in S1 or S2 leads to proxyConnectFailed.
        /// </summary>
        private const int    proxyConnectTimeout = 30000;
        private const int    proxyLoginTimeout = 30000;
        private const int    proxyHeartBeatInterval = 30000;

        /// <summary>
        /// Set and cleared by OnSleepModeStart and OnSleepModeEnd, which can be called from another
        /// thread. While it is set, proxyConnect only rearms the timer and proxyHeartBeat sends
        /// nothing.
        /// </summary>
        private   bool                      isComputerInSleepMode = false;
        /// <summary>
        /// Holds the third field of the last accepted login response and is appended as the final
        /// field of every later login line. It stays empty until the first successful login.
        /// </summary>
        private   string                    lastConnectionId    = string.Empty;
        /// <summary>
        /// Refreshed on login and on each heartbeat sent, and read by proxySetState. It keeps its
        /// default DateTime.MinValue until the first login, so a failure before any connection
        /// reports the error state at once.
        /// </summary>
        private   DateTime                  lastConnectionTime;
        /// <summary>
        /// proxySetState reports LAST_PROXY_ERROR only when more than this span, 5 minutes, has
        /// passed since lastConnectionTime.
        /// </summary>
        private   TimeSpan                  lastConnectionTS    = new TimeSpan(0, 5, 0);
        /// <summary>
        /// IDs in proxyEvents older than this span, 2 minutes, are dropped after each data message,
        /// so only a repeat within that window is recognised as already seen.
        /// </summary>
        private   TimeSpan                  deleteTm            = new TimeSpan(0, 2, 0);

        /// <summary>
        /// Holds the server message IDs that proxyData has already taken. A later message with the
        /// same ID is acknowledged again but not dispatched.
        /// </summary>
        private List<proxyEventState>       proxyEvents = new List<proxyEventState>();

        private string proxyUrl = string.Empty;
        private Thread ProxyManagerThread;

        private bool running = false;

        /// <summary>
        /// Holds the last token passed in through a wsStateToken event. It goes out inside the
        /// login data, or alone as an "NC|" line when it changes in S3 or when it differs from the
        /// token carried by the login just accepted.
        /// </summary>
        private string wsStateToken;
        // The token the last login message carried.
        private string loginWsStateToken;

        /// <summary>
        /// Events from every thread go through this queue, and proxyManagerRun handles them in
        /// order. The comparer passed in reports a match when two events share an ID.
        /// </summary>
        private EventQueue<ProxyEvent> EvtQ = new EventQueue<ProxyEvent>(EventComparer);

        // callback function when a proxy message from server has been received
        private Func<proxyComm.proxyDataType, string, bool> proxyMessage = null;

        /// <summary>
        /// The callback receives a data type and a payload for every message forwarded to the
        /// owner. It is invoked from the state-machine actions, and its bool result is not used.
        /// </summary>
        public Proxy (Func<proxyComm.proxyDataType, string, bool> _proxyMessage)
        {
            proxyMessage = _proxyMessage; ;
        }

        private static bool EventComparer (ProxyEvent newEvent, ProxyEvent oldEvent)
        {
            if (newEvent.ID == oldEvent.ID)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stopping before setting Interval restarts the countdown from zero, so the latest call
        /// decides when the next Timeout arrives.
        /// </summary>
        private void startTimer (int timeout)
        {
            proxyTimer.Stop();
            proxyTimer.Interval = timeout;
            proxyTimer.Start();
        }

        private void stopTimer ()
        {
            proxyTimer.Stop();
        }

        /// <summary>
        /// Send event data to the registered callback
        /// </summary>
        private void sendToMaster (proxyComm.proxyDataType dataType, string payload)
        {
            // The callback is optional; without one, forwarded data and status notices go nowhere.
            if (proxyMessage != null)
            {
                proxyMessage(dataType, payload);
            }
        }
        #endregion
        #region Connection Manager State Machine

        //------------------------------------------------------------
        proxyMigrateMsg migrateMsg = new proxyMigrateMsg();

        /// <summary>
        /// Holds the fields of a MIGRATE message. The migrateMsg field starts as an empty instance,
        /// so the first connect uses the standard headers. Once getMigrateCommand fills it,
        /// proxyConnect sends targetInstance as a header, and proxySendMigrate sends the other
        /// three values and then sets the field to null.
        /// </summary>
        public class proxyMigrateMsg
        {
            public string      targetInstance                   { get; set; }
            public string      migrationId                      { get; set; }
            public string      iv                               { get; set; }
            public string      sessiondata                      { get; set; }
        }

        //------------------------------------------------------------
        protected class ErrorReceivedEventArgs
        {
            public ErrorReceivedEventArgs ()
            {
                Exception = null;
            }

            public ErrorReceivedEventArgs (Exception exception)
            {
                Exception = exception;
            }

            public Exception Exception { get; set; }
        }

        //------------------------------------------------------------
        private enum  eAction { A1 = 0, A2, A3, A4, A5, A6, A7, A8, A9, A10, A11, A12, A13, A14, A15, A16, __ = 99 }

        /// <summary>
        /// These are the columns of stateEvent, in the same order. Which events each state reacts
        /// to is defined only by the table.
        /// </summary>
        private enum  eState {S0 = 0, S1, S2, S3, S4, S5 }

        /// <summary>
        /// One table cell holds the state to enter and the action to run when an event arrives in a
        /// given state. eAction.__ means the state changes, if at all, without running anything.
        /// </summary>
        private class StateTransition {
            public eState nextState;
            public eAction action;

            public StateTransition(eState _st, eAction _act)
            {
                nextState = _st;
                action = _act;
            }
        }

        /// <summary>
        /// Rows are indexed by the numeric ProxyEventID and columns by eState, so row order must
        /// match the enum values 0 to 13, and a new event or state needs a full row or column.
        /// Trace: migrate in S3 gives S4 with A8. proxyMigrate re-enqueues it as Connect, which in
        /// S4 gives S5 with A1. ConnectedOK in S5 then gives S3 with A6, so a migrated connection
        /// returns to S3 without another login.
        /// </summary>
        private static StateTransition[,] stateEvent = new StateTransition[,]
        {
        //                    S0                              S1                               S2                               S3                               S4                               S5
        /*Connect*/      {new StateTransition(eState.S1, eAction.A1), new StateTransition(eState.S1, eAction.__), new StateTransition(eState.S2, eAction.__), new StateTransition(eState.S3, eAction.__), new StateTransition(eState.S5, eAction.A1), new StateTransition(eState.S5, eAction.__)},
        /*ConnectedOK*/  {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S2, eAction.A2), new StateTransition(eState.S2, eAction.__), new StateTransition(eState.S3, eAction.__), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S3, eAction.A6)},
        /*loginOK*/      {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S2, eAction.__), new StateTransition(eState.S3, eAction.A3), new StateTransition(eState.S3, eAction.__), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S5, eAction.__)},
        /*loginNotOK*/   {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S1, eAction.__), new StateTransition(eState.S0, eAction.A10), new StateTransition(eState.S3, eAction.__), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S5, eAction.__)},
        /*Disconnect*/   {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S0, eAction.A11), new StateTransition(eState.S0, eAction.A11), new StateTransition(eState.S0, eAction.A11), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S0, eAction.A11)},
        /*Data*/         {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S1, eAction.__), new StateTransition(eState.S2, eAction.A4), new StateTransition(eState.S3, eAction.A4), new StateTransition(eState.S4, eAction.A4), new StateTransition(eState.S5, eAction.A4)},
        /*Error*/        {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S0, eAction.A13), new StateTransition(eState.S0, eAction.A13), new StateTransition(eState.S0, eAction.A13), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S0, eAction.A13)},
        /*Timeout*/      {new StateTransition(eState.S1, eAction.A1), new StateTransition(eState.S0, eAction.A13), new StateTransition(eState.S0, eAction.A13), new StateTransition(eState.S3, eAction.__), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S5, eAction.__)},
        /*HBTimeout*/    {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S1, eAction.__), new StateTransition(eState.S2, eAction.__), new StateTransition(eState.S3, eAction.A5), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S5, eAction.__)},
        /*Reconnect*/    {new StateTransition(eState.S0, eAction.A7), new StateTransition(eState.S0, eAction.A7), new StateTransition(eState.S0, eAction.A7), new StateTransition(eState.S0, eAction.A7), new StateTransition(eState.S0, eAction.A7), new StateTransition(eState.S0, eAction.A7)},
        /*sendData*/     {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S1, eAction.__), new StateTransition(eState.S2, eAction.__), new StateTransition(eState.S3, eAction.A14), new StateTransition(eState.S4, eAction.A14), new StateTransition(eState.S5, eAction.A14)},
        /*duplicateWS*/  {new StateTransition(eState.S0, eAction.A9), new StateTransition(eState.S1, eAction.A9), new StateTransition(eState.S2, eAction.A9), new StateTransition(eState.S3, eAction.A9), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S5, eAction.__)},
        /*migrate*/      {new StateTransition(eState.S0, eAction.__), new StateTransition(eState.S1, eAction.__), new StateTransition(eState.S2, eAction.__), new StateTransition(eState.S4, eAction.A8), new StateTransition(eState.S4, eAction.__), new StateTransition(eState.S5, eAction.__)},
        /*wsStateToken*/ {new StateTransition(eState.S0, eAction.A15), new StateTransition(eState.S1, eAction.A15), new StateTransition(eState.S2, eAction.A15), new StateTransition(eState.S3, eAction.A16), new StateTransition(eState.S4, eAction.A15), new StateTransition(eState.S5, eAction.A15)} };

        // Initial State is Connect
        private eState currentState = eState.S0;

        //------------------------------------------------------------
        private void proxyManagerRun ()
        {
            // Runs on ProxyManagerThread until running is cleared. The timer handlers are attached
            // here and removed after the loop, so each run adds them exactly once.
            Log.Info("ProxyManager running");
            Log.SetLogExtended(false);
            StatMgr.setProxy(false, string.Empty);
            
            proxyTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimeEvent);
            proxyTimer.AutoReset = false;

            proxyHBTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimeHBEvent);
            proxyHBTimer.Interval = proxyHeartBeatInterval;
            proxyHBTimer.AutoReset = true;

            proxyHBTimer.Start();

            running = true;
            // running is checked only after each dequeue, so a Stop takes effect once DeqEvent
            // returns.
            do
            {
                try
                {
                    // A null from DeqEvent is skipped; in a do-while, continue jumps straight to
                    // the running check.
                    ProxyEvent e = EvtQ.DeqEvent();
                    if (e == null)
                    {
                        continue;
                    }
                    eState prevState = currentState;
                    // The action and the next state come from the same cell, and currentState is
                    // updated before the action runs. An event that the action enqueues is
                    // therefore handled in the new state. Example: Connect in S0 sets S1 and then
                    // runs proxyConnect.
                    eAction nextAction = stateEvent[(int)e.ID, (int)currentState].action;
                    currentState = stateEvent[(int)e.ID, (int)currentState].nextState;

                    Log.Info($"ProxyManager[{EvtQ.EventCount()}]: Ev, St, act, next = [{e.ID}, {prevState}, {nextAction} => {currentState}]");

                    switch (nextAction)
                    {
                        case eAction.A1: proxyConnect(); break;
                        case eAction.A2: proxyConnected(); break;
                        case eAction.A3: proxyLoginOK(e); break;
                        case eAction.A4: proxyData(e); break;
                        case eAction.A5: proxyHeartBeat(); break;
                        case eAction.A6: proxySendMigrate(); break;
                        case eAction.A7: proxyReconnect(e); break;
                        case eAction.A8: proxyMigrate(e); break;
                        case eAction.A9: proxyDuplicateWS(e); break;
                        case eAction.A10: proxyLoginNotOK(e); break;
                        case eAction.A11: proxyDisconnect(); break;
                        case eAction.A12: proxyTimeout(); break;
                        case eAction.A13: proxyConnectFailed(e); break;
                        case eAction.A14: proxySendData(e); break;
                        // A token that arrives outside S3 is only stored. It reaches the server
                        // inside proxyAuthData on the next login, or after the login under way.
                        case eAction.A15: wsStateToken = e.data; break;
                        // In S3 the token is sent at once, but only when it differs from the
                        // stored one, so receiving the same token again causes no traffic.
                        case eAction.A16: 
                            if (wsStateToken != e.data)
                            {
                                wsStateToken = e.data;
                                proxySendWsTokenToServer();
                            }
                            break;
                        // Cells marked __ only move to their next state; the event itself is
                        // discarded.
                        case eAction.__: break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from an action is logged and the loop continues with the next
                    // event. currentState keeps the value already set for that event.
                    Log.Error("ProxyManager: ERROR, exeption: ", ex);
                }
            }
            while (running);

            // Removing a new delegate instance works because delegates compare equal by target and
            // method.
            proxyTimer.Elapsed -= new System.Timers.ElapsedEventHandler(TimeEvent);
            proxyTimer.Stop();

            proxyHBTimer.Elapsed -= new System.Timers.ElapsedEventHandler(TimeHBEvent);
            proxyHBTimer.Stop();

            // The socket is disposed on the thread that used it. Clearing ProxyManagerThread lets
            // a later Start create a new thread.
            cleanupWebSocket();
            
            ProxyManagerThread = null;
            Log.Info("ProxyManager stopped");
        }

        #endregion
        #region Proxy functions
        //------------------------------------------------------
        private IPEndPoint localProxy = null;
        /// <summary>
        /// Recreated on every connect attempt, and disposed on failure, disconnect, reconnect,
        /// login rejection and migration.
        /// </summary>
        private WebsocketClient webSocketClient = null;

        /// <summary>
        /// Setting the field to null after Dispose makes a second call do nothing.
        /// </summary>
        private void cleanupWebSocket()
        {
            if( webSocketClient != null )
            {
                webSocketClient.Dispose();
                webSocketClient = null;
            }
        }

        private void createWebSocket(string url, List<KeyValuePair<string, string>> headers)
        {
            // create or recreate
            if (webSocketClient != null)
                cleanupWebSocket();

            // The factory builds a ClientWebSocket carrying the given headers and the configured
            // proxy settings.
            Func<ClientWebSocket> factory = () =>
            {
                var ws = new ClientWebSocket
                {
                    Options =
                    {
                        RemoteCertificateValidationCallback = (sender, certificate, chain, policyErrors) => { return policyErrors == SslPolicyErrors.None; }
                    }
                };
                // Configure proxy
                HttpProxyInfoUtils.ConfigureClientWebSocketOptions(ws.Options);

                foreach ( var header in headers )
                    ws.Options.SetRequestHeader(header.Key, header.Value);
                return ws;
            };
            webSocketClient = new WebsocketClient(new Uri(url), factory);
            webSocketClient.Name = "Torrario Client";
            // Library reconnection and its timeouts are off, so every retry comes from the state
            // machine through proxyTimer and the Timeout or Reconnect events.
            webSocketClient.IsReconnectionEnabled = false;
            webSocketClient.ReconnectTimeout = null;
            webSocketClient.ErrorReconnectTimeout = null;

            // In this library ReconnectionHappened also fires for the first connection, which is
            // how a successful start reaches the queue as ConnectedOK.
            webSocketClient.ReconnectionHappened.Subscribe(info => proxyOpened(webSocketClient, new EventArgs()));
            webSocketClient.DisconnectionHappened.Subscribe(info => {
                // A disconnect that carries an exception is logged through proxyError first. Every
                // disconnect then becomes an Error event, which in S1, S2, S3 and S5 leads to
                // proxyConnectFailed and a retry.
                if( info.Exception != null )
                    proxyError(webSocketClient, new ErrorReceivedEventArgs(info.Exception));
                proxyClosed(webSocketClient, new EventArgs());
            });
            // Only the text form is passed on; a frame without text arrives as null, and
            // proxyMessageReceived turns it into an Error event.
            webSocketClient.MessageReceived.Subscribe(msg => proxyMessageReceived(webSocketClient, msg.Text));
            webSocketClient.Start();
        }

        private void proxyConnect ()
        {
            // Reached from Connect or Timeout in S0, giving S1, and from Connect in S4, giving S5.
            // In S1 the Timeout armed here leads to proxyConnectFailed and the backoff; in S5 a
            // Timeout is ignored.
            if (isComputerInSleepMode)
            {
                Log.Debug("Proxy: Won't connect to Proxy2 as computer is in sleep mode.");
                startTimer(proxyConnectTimeout);
                proxySetState();
                return;
            }

            // The URL is read from configuration on every attempt, so a changed endpoint takes
            // effect at the next connect.
            proxyUrl  = ConfigInfoUtils.getConfiguration().wsEndpoint;
            if (string.IsNullOrEmpty(proxyUrl))
            {
                Log.Error("Proxy: no proxy URL");
                startTimer(proxyRetryInterval);
                proxySetState();
                return;
            }

            Log.Info("Proxy: Trying to connect to: {0}", proxyUrl);

            try
            {
                List<KeyValuePair<string, string>> headers;

                // After a MIGRATE only the target-instance header is sent, and the identity
                // headers are left out. proxySendMigrate clears migrateMsg once the migrated
                // connection opens, so later connects use the standard headers again.
                if (migrateMsg != null && !string.IsNullOrEmpty(migrateMsg.targetInstance))
                {
                    // reconnect with target instance
                    KeyValuePair<string, string> reconH = new KeyValuePair<string, string>("torrario-target-instance", migrateMsg.targetInstance);
                    headers = new List<KeyValuePair<string, string>> {reconH};
                }
                else
                {
                    // standard connect
                    KeyValuePair<string, string> H1 = new KeyValuePair<string, string>("X-Torrario-Tenant-ID", DefaultValues.TenantID);
                    KeyValuePair<string, string> H2 = new KeyValuePair<string, string>("X-Torrario-WS-ID", WSConfigInfo.WSUId);
                    KeyValuePair<string, string> H3 = new KeyValuePair<string, string>("X-Torrario-WS-Name", WSConfigInfo.WSNameInLatin1);
                    KeyValuePair<string, string> H4 = new KeyValuePair<string, string>("X-Torrario-WS-Name*", WSConfigInfo.WSNameInRFC8187);
                    KeyValuePair<string, string> H5 = new KeyValuePair<string, string>("User-Agent", "Torrario Client (" + Win32Utils.getClientVersion() + ")");

                    headers = new List<KeyValuePair<string, string>> {H1, H2, H3, H4, H5 };
                }

                // create a new websocket in each connect, because it can't be reused
                createWebSocket(proxyUrl, headers);
            }
            catch (Exception e)
            {
                Log.Error("Proxy: Connection setup failed, ex: {0}, {1}", e.Message, e);

                proxySetState();
            }
            // The connect timeout is armed even when setup threw, so the failure still ends in a
            // Timeout and a retry.
            startTimer(proxyConnectTimeout);
        }

        //------------------------------------------------------------
        private void proxyConnected ()
        {
            // Runs on ConnectedOK in S1, with the state already S2. Stopping the timer cancels the
            // connect timeout before the login timeout is armed.
            stopTimer();

            // If the client is no longer running, an Error event is queued; in S2 it leads to
            // proxyConnectFailed and its backoff timer.
            if (!webSocketClient.IsRunning)
            {
                string msg = "Proxy: Connection state not correct, endpoint: " + proxyUrl;

                if (localProxy != null)
                {
                    string auditStr = string.Format("Proxy: Connection failed endpoint: {0}, proxy: {1}:{2}", proxyUrl, localProxy.Address.ToString(), localProxy.Port);
                    AuditManager.AddAuditEvent(AuditErrorType.NETWORK_CONNECTION_ERROR, 0, auditStr);
                }
                Log.Debug(msg);

                cleanupWebSocket();
                proxySetState();

                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Error, msg));
                return;
            }
            string urn = DefaultValues.getResourceID(WSConfigInfo.WSId);
            Log.Info("Proxy: Connection ready, now login, ws: {0}, last: {1}", urn, lastConnectionId);

            // Credentials are checked before the login is sent. A non-OK status queues loginNotOK,
            // which in S2 runs proxyLoginNotOK.
            AuthenticationComm.authResponse authResp = AuthenticationComm.TestAndGetCredentials(PixAuthHandler.Auth.AUTO, "");
            if (authResp.StatusCode == HttpStatusCode.OK)
            {
                // remove characters which are not allowed in json
                string name = ConfigInfoUtils.getConfiguration().name;
                // The login is a '|'-separated line, so each '|' in the configured name is
                // replaced with '-' to keep the field count. Example: a name "A|B" is sent as
                // "A-B".
                if (name.Contains("|"))
                {
                    name = name.Replace("|", "-");
                }

                proxyAuthData authData = new proxyAuthData(DefaultValues.TenantID, name, PixAuthHandler.GetAT(PixAuthHandler.Auth.AUTO, null, true), wsStateToken);
                // Records which token went out with this login. proxyLoginOK compares it with
                // wsStateToken and sends any token that arrived in the meantime.
                loginWsStateToken = wsStateToken;

                string msg;  
                // The line has the form A|json auth data|resource id|last connection id. The
                // server's reply starts with "A|", and proxyMessageReceived sorts it into loginOK
                // or loginNotOK.
                msg = "A|" + JsonConvert.SerializeObject(authData) + "|" + urn + "|" + lastConnectionId;

                webSocketClient.Send(msg);
              
                // If the reply is late, the Timeout in S2 leads to proxyConnectFailed. After
                // loginOK the state is S3, where a Timeout is ignored.
                startTimer(proxyLoginTimeout);  //shall get response
            }
            else
            {
                Log.Debug("Proxy: Connection login failed, cc: {0}", authResp.StatusCode);
                if (!string.IsNullOrEmpty(authResp.localProxy) && (authResp.StatusCode == HttpStatusCode.Forbidden))
                {
                    AuditManager.AddAuditEvent(AuditErrorType.NETWORK_LOGIN_ERROR, 0, "Proxy: Connection login failed");
                }
                proxySetState();
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.loginNotOK));
            }
        }

        //------------------------------------------------------------
        private void proxyLoginOK (ProxyEvent evt)
        {
            // Runs on loginOK in S2, with the state now S3. Resetting the interval means the next
            // failure retries after 100 ms again.
            proxyInterval = proxyStartInterval;
            Log.Info("Proxy: Login response: {0}", evt.data);

            // Example: "A|A+|xyz" splits into "A", "A+" and "xyz", and "xyz" becomes
            // lastConnectionId. With the limit of 3, any further '|' stays inside the third part.
            // A reply with fewer parts keeps the previous ID.
            string[] lst = evt.data.Split('|', 3);
            if (lst.Count() == 3)
            {
                lastConnectionId = lst[2];
            }

            Log.SetLogExtended(true);
            StatMgr.setProxy(true, proxyUrl);

            lastConnectionTime = DateTime.Now;
            stateManager.setState("ProxyManager", stateManager.stateValue.NO_PIX_ERROR);
            
            sendToMaster(proxyComm.proxyDataType.cmdConnect, null);

            // A token stored while the login was under way did not go with it.
            if (wsStateToken != loginWsStateToken)
            {
                proxySendWsTokenToServer();
            }

            Log.Info("Proxy: Connection ready, endPoint: {0}", proxyUrl);
        }
        private void proxyLoginNotOK (ProxyEvent evt)
        {
            // Runs on loginNotOK in S2, with the state already S0. The timer then produces a
            // Timeout in S0, which starts a new connect. The delay is the current backoff, taken
            // before it grows.
            Log.Info("Proxy: Login negatve response: {0}", evt.data);
            cleanupWebSocket();

            Log.SetLogExtended(false);
            StatMgr.setProxy(false, string.Empty);

            sendToMaster(proxyComm.proxyDataType.cmdError, null);

            proxySetState();
            startTimer(proxyInterval);
            if( proxyInterval < (proxyMaxInterval - proxyIncrInterval))
                proxyInterval += proxyIncrInterval;
        }

        //------------------------------------------------------------
        private void proxyMigrate (ProxyEvent evt)
        {
            // Runs on migrate in S3, with the state now S4. The same event object is re-enqueued
            // as Connect, so Connect in S4 moves to S5 and connects with the target-instance
            // header. The one-second sleep blocks the state-machine thread, which delays every
            // queued event.
            Log.Debug("Proxy: Migrate connection");
            cleanupWebSocket();

            Thread.Sleep(1000);
            evt.ID = ProxyEvent.ProxyEventID.Connect;
            EvtQ.EnqEvent(evt);
        }

        //------------------------------------------------------------
        private void proxySendMigrate ()
        {
            // Runs on ConnectedOK in S5, with the state now S3. It sends a fresh GUID as event ID,
            // followed by the migration ID, iv and session data; no login line goes out on this
            // connection. Clearing migrateMsg afterwards makes later connects use the standard
            // headers.
            if (migrateMsg != null)
            {
                Log.Debug("Proxy: Send Migrate connection");
                string msg;
                msg = "MIGRATE|" + Guid.NewGuid().ToString() + "|" + migrateMsg.migrationId + "|" + migrateMsg.iv + "|" + migrateMsg.sessiondata;

                webSocketClient.Send(msg);
            }
            migrateMsg = null;
        }
        //------------------------------------------------------------
        private void proxySendWsTokenToServer()
        {
            // Called from action A16 in S3 and from proxyLoginOK. The line is "NC|" followed by
            // the current token.
            Log.Debug("Proxy: Send WS Token on existing connection");
            string msg;
            msg = "NC|" + wsStateToken;

            webSocketClient.Send(msg);
        }
        //------------------------------------------------------------
        private void proxyReconnect (ProxyEvent evt)
        {
            // Runs on Reconnect, which in any state moves to S0; the timer's Timeout in S0 then
            // starts a new connect. A server delay of 1 to 999 seconds is used as given; for
            // example "RECONN|id|15" arms 15000 ms. A zero, negative, unparsed or larger value
            // falls back to 100 ms and resets the backoff.
            Log.Debug("Proxy: reConnect, timeout: {0}", evt.reconnTimeout);
            cleanupWebSocket();

            if (evt.reconnTimeout > 0 && evt.reconnTimeout < 1000)
            {
                // use  interval from server 
                startTimer(evt.reconnTimeout * 1000);
            }
            else
            {
                // use start interval 
                proxyInterval = proxyStartInterval;
                startTimer(proxyInterval);
            }
        }
        //------------------------------------------------------------
        private void proxySetState ()
        {
            // This only informs the state manager. Example: a failure 3 minutes after the last
            // heartbeat reports nothing, while one 6 minutes after reports LAST_PROXY_ERROR.
            if (DateTime.Now - lastConnectionTime > lastConnectionTS)
            {
                Log.Info("Proxy: NO Proxy Connections, inform StateManager");
                stateManager.setState("ProxyManager", stateManager.stateValue.LAST_PROXY_ERROR);
            }
        }

        //------------------------------------------------------------
        private void proxyHeartBeat ()
        {
            // Runs on HBTimeout in S3. Refreshing lastConnectionTime here means every sent
            // heartbeat counts as a connection for proxySetState, whether or not the server
            // answers.
            if (isComputerInSleepMode)
            {
                Log.Debug("Proxy: Won't send HeartBeat to Proxy2 as computer is in sleep mode.");
                return;
            }

            lastConnectionTime = DateTime.Now;
            webSocketClient.Send("HB");
        }

        
        //------------------------------------------------------------
        private void proxyDuplicateWS (ProxyEvent evt)
        {
            // Runs on duplicateWS in S0 to S3. Stop(true) only clears running, so the loop ends
            // after this event and shuts down the timers and socket itself; the queue is not
            // disposed on this path.
            Log.Debug("Proxy: Received a DPL comand, stopping Proxy.");
            Stop(true);

            sendToMaster(proxyComm.proxyDataType.duplicateWS, null);
        }

        //------------------------------------------------------------
        private void proxyDisconnect ()
        {
            // Runs on Disconnect in S1, S2, S3 or S5, each moving to S0. The timer then produces a
            // Timeout in S0 and a new connect, so a Disconnect leads to reconnecting after the
            // backoff delay.
            Log.Debug("Proxy: Disconnect");
            cleanupWebSocket();

            Log.SetLogExtended(false);
            StatMgr.setProxy(false, string.Empty);

            sendToMaster(proxyComm.proxyDataType.cmdDisconnect, null);

            proxySetState();
            startTimer(proxyInterval);
            if( proxyInterval < (proxyMaxInterval - proxyIncrInterval))
                proxyInterval += proxyIncrInterval;
        }

        #region process data from server
        //------------------------------------------------------------

        public class proxyCommandData      
        {
            public string cmd;
        }

        /// <summary>
        /// Serialized with Json.NET into the second field of the login line; the property names
        /// become the JSON keys.
        /// </summary>
        public class proxyAuthData
        {
            public string tenantId { get; set; }
            public string tenantName { get; set; }
            public string token { get; set; }
            public string wsStateToken { get; set; }

            public proxyAuthData(string _tenantId, string _tenantName, string _token, string _wsStateToken)
            {
                tenantId = _tenantId;
                tenantName = _tenantName;
                token = _token;
                wsStateToken = _wsStateToken;
            }
        }

        private proxyComm.proxyDataType getInternalCommand (string data)
        {
            // Expects the command JSON to follow the first "}|[{" and be followed by exactly one
            // final character. Example: for {"x":1}|[{"cmd":"MONITOR"}], pos points at the "}"
            // before "|". Substring(pos + 3) starts at the command's "{", and dropping the last
            // character removes "]", leaving {"cmd":"MONITOR"}, which maps to cmdMonitor. A marker
            // that is missing or at index 0 gives cmdUnknown.
            int pos = data.IndexOf("}|[{");
            if (pos <= 0)
            {
                return proxyComm.proxyDataType.cmdUnknown;
            }

            string res = data.Substring(pos + 3);
            res = res.Substring(0, res.Length-1);

            proxyCommandData cmds = JsonConvert.DeserializeObject<proxyCommandData>(res);

            // A cmd value not listed here maps to cmdUnknown, which proxyData answers with NACK.
            switch (cmds.cmd) {
                case "MONITOR":
                case "MONITOR_STOP":
                case "MONITOR_INFO":
                case "MONITOR_POLL":
                    return proxyComm.proxyDataType.cmdMonitor;
                case "DEVCOMM":
                    return proxyComm.proxyDataType.cmdDevCommand;
                case "DEVCOMM_RICOH":
                    return proxyComm.proxyDataType.cmdDevCommand;
                case "DEVCOMM_FF_INST":
                    return proxyComm.proxyDataType.cmdDevCommand;
                case "DEVCOMM_BR_INST":
                    return proxyComm.proxyDataType.cmdDevCommand;
                case "DEVCOMM_RETRIEVE_FILE":
                    return proxyComm.proxyDataType.cmdDevCommand;
                default:
                    return proxyComm.proxyDataType.cmdUnknown;
            }
        }

        private proxyMigrateMsg getMigrateCommand (string data)
        {
            // Example: "MIGRATE|e1|inst|m1|iv1|data" splits into six parts. The event ID in part 1
            // is skipped and parts 2 to 5 fill the fields. Session data may contain '|' because
            // the split stops at six parts. Fewer than six parts returns null.
            proxyMigrateMsg migr = new proxyMigrateMsg();
            //   MIGRATE | eventId | instanceID | migrationId | iv | sessiondata
            string[] lst = data.Split('|', 6);
            if (lst.Count() != 6)
            {
                return null;
            }

            migr.targetInstance = lst[2];
            migr.migrationId = lst[3];
            migr.iv = lst[4];
            migr.sessiondata = lst[5];

            return migr;
        }

        //------------------------------------------------------------

        public class proxyDataMsg
        {
            [JsonProperty(PropertyName = "payloadId", Required = Required.Always)]
            public string payloadId { get; set; }
            [JsonProperty(PropertyName = "payloadType", Required = Required.Always)]
            public string payloadType { get; set; }
            [JsonProperty(PropertyName = "payload", Required = Required.Always)]
            public string payload { get; set; }
        }

        /// <summary>
        /// deleteTime holds the moment the ID was first seen. proxyData keeps the entry while less
        /// than deleteTm has passed since then.
        /// </summary>
        public class proxyEventState
        {
            public DateTime deleteTime { get; set; }
            public string   eventID { get; set; }
            public proxyEventState(string _eventId)
            {
                deleteTime = DateTime.Now;
                eventID = _eventId;
            }
        }

        public void  proxyData (ProxyEvent evt)
        {
            // Runs on Data in S2 to S5. Every path replies through the finally block with "NACK|"
            // or "ACK|" plus the event ID, or "---" when no ID was parsed. The exceptions are an
            // "ACK" line and an "E" message, which set response to null.
            string response = "NACK|";      //  response on event data
            string eventId  = string.Empty; // to be tracked
            int    reconIn = -1;
            try
            {
                // A one-character type, a '|' and a 36-character ID already make 38 characters, so
                // anything shorter is rejected; the finally block answers it with "NACK|---".
                if (evt.data.Length < 38)
                {
                    Log.Error("Proxy: proxyData, Message is to short, {0}", evt.data);
                    return;
                }
                // data value:  type|guid|payload
                // Type T = API, D = Data, L = Log, C = control command

                string[] lst = evt.data.Split('|', 3);
                // The split limit of 3 keeps any '|' inside the payload. Example: "ACK|id" gives
                // two parts with "ACK" first, so no reply is sent. Any other one- or two-part
                // message is NACKed, with the ID when a second part exists.
                if (lst.Count() > 1)
                {
                    eventId = lst[1];
                }
                if (lst.Count() != 3)
                {
                    if (lst.Count() > 0)
                    {
                        if (lst[0] != "ACK")
                        {
                            Log.Debug("Proxy: proxyData, Wrong format (Count), {0}", evt.data);
                        }
                        else
                        {
                            response = null;
                        }
                    }
                    return;
                }
                // A GUID in its default text form is 36 characters long.
                if(eventId.Length != 36)
                {
                    Log.Debug("Proxy: proxyData, Wrong format (ID), {0}", evt.data);
                    return;
                }

                // A repeated ID is acknowledged again and returns before dispatch, so a resent
                // message is not dispatched twice.
                if (proxyEvents.Exists( p => p.eventID.Equals(eventId) ))
                {
                    Log.Debug("Proxy: proxyData, Event already seen, ID {0}, count: {1}", eventId, proxyEvents.Count());
                    response = "ACK|";
                    return;
                }
                // The ID is recorded before dispatch. A message that is then NACKed for an unknown
                // command is still treated as seen, and if resent within deleteTm it is only
                // ACKed.
                proxyEventState pes = new proxyEventState(eventId);
                proxyEvents.Add(pes);

                response = "ACK|";  // change to Acknoledge when successfully decoded

                // T, D and L payloads go to the owner as API, DATA and LOG. RECONN, DPL and
                // MIGRATE enqueue events instead of acting directly, so their effects run after
                // this reply is sent.
                switch (lst[0])
                {
                    case "T":
                    {
                        sendToMaster(proxyComm.proxyDataType.API, lst[2]);
                    }
                    break;

                    case "D":
                    {
                        sendToMaster(proxyComm.proxyDataType.DATA, lst[2]);
                    }
                    break;

                    case "L": 
                    {
                        sendToMaster(proxyComm.proxyDataType.LOG, lst[2]);
                    }
                    break;

                    case "C": 
                    {
                        proxyComm.proxyDataType commandType = getInternalCommand(lst[2]);
                        if (commandType != proxyComm.proxyDataType.cmdUnknown)
                        {
                            sendToMaster(commandType, lst[2]);
                        }
                        else
                        {
                            Log.Debug("Proxy: Unknown data type found in C command: {0}", lst[2]);
                            response = "NACK|";
                        }
                    }
                    break;

                    case "E":
                    {
                        Log.Debug("Proxy: proxyData, ERROR, id: {0}, data: {1}", eventId, lst[2]);
                        response = null;
                    }
                    break;

                    case "RECONN":
                        {
                        // A payload that does not parse leaves reconIn at 0, which proxyReconnect
                        // treats as no server delay.
                        int.TryParse(lst[2], out reconIn);
                        EvtQ.EnqEvent(new ProxyEvent (ProxyEvent.ProxyEventID.Reconnect, reconIn));
                        }
                    break;

                    case "DPL":
                        {
                            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.duplicateWS, string.Empty));
                        }
                        break;

                    case "MIGRATE":
                        {
                            // The parsed result replaces migrateMsg even when it is null, so a
                            // malformed MIGRATE also clears an earlier pending one. The migrate
                            // event acts only in S3.
                            migrateMsg = getMigrateCommand(evt.data);
                            if (migrateMsg == null)
                            {
                                response = "NACK|";
                            }
                            else
                            {
                                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.migrate));
                            }
                        }
                        break;

        
                    default :
                    {
                        Log.Debug("Proxy: proxyData, CommandCode invalid, cmd: {0}", lst[0]);
                        response = "NACK|";
                    }
                    break;

                }
            }
            catch (Exception e)
            {
                Log.Debug("Proxy: proxyData, Exception, {0}", e.Message);
                response = "NACK|";
            }
            finally
            {
                // The finally block also runs on each early return above, so the reply and the
                // pruning happen on every path. Example: "D|id|payload" with a 36-character id
                // sends "ACK|id".
                if (response != null)
                {
                    string sendStr = response + ((string.IsNullOrEmpty(eventId))?"---":eventId);
                    Log.Debug("Proxy: proxyResponse, sending: {0}", sendStr);
                    webSocketClient.Send(sendStr);
                }

                // Rebuilds the list with only the entries younger than deleteTm.
                proxyEvents = proxyEvents.FindAll( p => (DateTime.Now - p.deleteTime) < deleteTm);
            }
        }

        //------------------------------------------------------------
        private void proxyConnectFailed(ProxyEvent evt)
        {
            // Runs on Error in S1, S2, S3 or S5 and on Timeout in S1 or S2, each leaving the state
            // at S0. The next Timeout in S0 restarts connecting after the current backoff, which
            // then grows.
            Log.Debug("Proxy: Connection error: {0}", string.IsNullOrEmpty(evt.data) ? "" : evt.data);
            cleanupWebSocket();
            
            Log.SetLogExtended(false);
            StatMgr.setProxy(false, string.Empty);

            sendToMaster(proxyComm.proxyDataType.cmdDisconnect, null);

            proxySetState();
            startTimer(proxyInterval);
            if( proxyInterval < (proxyMaxInterval - proxyIncrInterval))
                proxyInterval += proxyIncrInterval;
        }

        //------------------------------------------------------------
        private void proxySendData(ProxyEvent evt)
        {
            // Runs on sendData in S3, S4 or S5; in S0 to S2 the data is dropped. Each '|' in the
            // data becomes '-' because the outgoing line C|new GUID|srvContext|data is
            // '|'-separated.
            Log.Debug("Proxy: Sending data to Server: {0}", evt.data == null ? 0 : evt.data.Length);
            if (evt.data != null && evt.data.Contains("|"))
            {
                Log.Error("Proxy: Senddata contains '|', data: {0}", evt.data);
                evt.data = evt.data.Replace("|", "-");
            }
            string msg;
            msg = "C|" + Guid.NewGuid().ToString() + "|" + evt.srvContext + "|" + evt.data;
            
            webSocketClient.Send(msg);
        }

        //------------------------------------------------------------
        private void proxyTimeout()
        {
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Disconnect));
        }

        #endregion --------------------------------------------------------

        #region WebSocket events
        //------------------------------------------------------------
        protected void proxyMessageReceived(object sender, string message)
        {
            // Runs from a library callback and only classifies the message. A line starting "A|A+"
            // is loginOK, any other "A|" line is loginNotOK, and everything else is Data. The
            // state table decides whether the event matters in the current state.
            Log.Info("Proxy: data received");
            if (message == null)
            {
                Log.Debug("Proxy: proxyData, but message is empty");
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Error, message));
                return;
            }
            if (message.StartsWith("A|"))
            {
                // auth response
                if (message.StartsWith("A|A+"))
                {
                    EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.loginOK, message));
                    return;
                }
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.loginNotOK, message));
                return;
            }
            // other data or response
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Data, message));
        }

        protected void proxyClosed(object sender, EventArgs e)
        {
            // Every close, whether or not an error came first, becomes an Error event.
            Log.Info("Proxy: Connection Closed");
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Error));
        }

        protected void proxyError(object sender, ErrorReceivedEventArgs e)
        {
            Log.Debug("Proxy: Error event, Exception: {0}, {1}", e.Exception.Message, e.Exception);

            // check for error codes
            SocketException se = null;
            // Looks for a SocketException as the exception itself or as its direct inner
            // exception, only to log its codes.
            if (e.Exception != null && e.Exception as SocketException != null)
            {
                se = e.Exception as SocketException;
            }
            else if (e.Exception != null && e.Exception.InnerException != null && e.Exception.InnerException as SocketException != null)
            {
                se = (SocketException)e.Exception.InnerException;
            }
            if (se != null)
            {
                Log.Debug("Proxy: Error event, SocketException error codes: {0}, {1}, {2}", se.ErrorCode, se.NativeErrorCode, se.SocketErrorCode);
            }
        }

        protected void proxyOpened(object sender, EventArgs e)
        {
            Log.Info("Proxy: Connection Open");
            // ConnectedOK has an effect only in S1, where it leads to the login, and in S5, where
            // it sends the migration line.
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.ConnectedOK));
        }

        #endregion
        #endregion
        #region Event Managment --------------------------------

        /// <summary>
        /// The three constructors fill different fields: plain data, a reconnect delay in seconds,
        /// or a server context with JSON; unused fields stay null or -1. ID is settable, which
        /// proxyMigrate uses to re-enqueue an event as Connect.
        /// </summary>
        public class ProxyEvent
        {
            /// <summary>
            /// These numeric values index the rows of stateEvent, so they must stay in table order.
            /// </summary>
            public enum ProxyEventID
            {
                Connect = 0,
                ConnectedOK = 1,
                loginOK = 2,
                loginNotOK = 3,
                Disconnect = 4,
                Data = 5,
                Error = 6,
                Timeout = 7,
                HBTimeout = 8,
                Reconnect = 9,
                sendData = 10,
                duplicateWS = 11,
                migrate = 12,
                wsStateToken = 13
            };

            public ProxyEventID  ID {
                get;
                set;
            }

            public string srvContext {
                get;
                set;
            }
            public string data {
                get;
                set;
            }
            public int reconnTimeout {
                get;
                set;
            }
            public ProxyEvent (ProxyEventID _event, string _data = null)
            {
                ID = _event;
                srvContext = null;
                data = _data;
                reconnTimeout = -1;
            }

            public ProxyEvent(ProxyEventID _event, int _reconnTimout)
            {
                ID = _event;
                srvContext = null;
                data = null;
                reconnTimeout = _reconnTimout;
            }

            public ProxyEvent (ProxyEventID _event, string _srvContext, string JSON) {
                ID = _event;
                srvContext = _srvContext;
                data = JSON;
                reconnTimeout = -1;
            }
        };
        #region Event Timeout

        public void TimeEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Raised on a thread-pool thread when the one-shot timer elapses; only the queue is
            // touched here.
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Timeout));
        }

        public void TimeHBEvent (Object source, System.Timers.ElapsedEventArgs e)
        {
            
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.HBTimeout), true);
        }

        #endregion
        #region External Events from CommProcess

        public void startProxy()
        {
            // Connect has an effect only in S0 and S4; in any other state it is ignored.
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Connect));
        }

        public void stopProxy ()
        {
            // In S1, S2, S3 or S5, Disconnect runs proxyDisconnect, which also arms the retry
            // timer, so the connection is set up again after the backoff delay.
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Disconnect));
        }

        public void setWSStateToken(string token)
        {
            // Before Start has set running, the token is dropped rather than queued.
            if (!running)
                return;

            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.wsStateToken, token));
        }

        public void sendData (string srvContext, string JSON)
        {
            // Data enqueued here is sent only in S3, S4 or S5, and dropped while the loop is not
            // running.
            if (!running)
                return;

            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.sendData, srvContext, JSON));
        }

        #endregion
        #endregion
        #region Thread Control
        public void Start ()
        {
            Log.Info("Starting Proxy Manager");
            // Only one manager thread exists at a time. proxyManagerRun clears the field when it
            // ends, so a Start after a finished run creates a new thread.
            if(ProxyManagerThread == null )
            {
                ProxyManagerThread = new Thread(proxyManagerRun);
                ProxyManagerThread.Name = "ProxyManager Thread";
                ProxyManagerThread.Start();
            }
            else
            {
                Log.Info("Proxy Manager already running");
            }
        }

        public void Stop (bool insideThread = false)
        {
            Log.Info("Stopping Proxy Manager (insideThread={0})", insideThread);
            // Clearing running lets the loop end after its current event. Called from outside, the
            // queue is also disposed together with the thread handle; from inside the thread, as
            // in proxyDuplicateWS, only the flag changes.
            running = false;

            if( !insideThread)
            {
                EvtQ.Dispose(true, ProxyManagerThread);
                Log.Info("Proxy Manager stopped");
            }
        }

        public void OnSleepModeStart()
        {
            Log.Info("Proxy: Computer enters sleep mode");
            // Only connect attempts and heartbeats check this flag; an open connection is left as
            // it is.
            isComputerInSleepMode = true;
        }

        public void OnSleepModeEnd()
        {
            Log.Info("Proxy: Computer wakes up from sleep mode");
            isComputerInSleepMode = false;
        }

        #endregion
    }
}
