/*
 * Connects the service's managers with the UI apps on the local UI socket. Each incoming UI
 * message arrives in dataReceived, which either answers the sending handle with sendToUI or hands
 * the request to a manager. ConfigSync pushes its changes through msgToUI, which fans them out by
 * user name to every handle that user has open. Running printer installs are kept per handle in
 * the installers map, which the socket callbacks and the installers' completion handlers share, so
 * every access holds its lock. Login goes out through doLogin and comes back through authEvent
 * when the OAuth callback delivers a code or a token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using AdsInformation;
using CaptionInformation;
using ConfigurationUtils;
using DriverConfigurationInfo;
using DriverProfile;
using LookupUser;
using Newtonsoft.Json;
using NetworkUtils;
using PixAuthenticationHandler;
using PixDefault;
using PrinterInformation;
using PrinterInstaller;
using ServerCommunication;
using SimpleLog;
using Spooler;
using StateController;
using UserInformation;
using WebServerService;
using WSConfigurationInfo;
using static UICommunication.UIComm;

namespace TorrarioService
{
    /// <summary>
    /// The UI side of the core: the users' UI apps on the UI socket, what ConfigSync has for
    /// them, the login through the browser and the OAuth callback.
    /// </summary>
    public partial class CommProcess
    {
        /// <summary>How long a login waits for the user's token to come in.</summary>
        public static int LoginTimeoutMs = 5 * 60 * 1000;

        /// <summary>
        /// Holds one running printer install per UI handle. An entry lives from installPrinters
        /// until its installer reports something other than progress, or until that UI disconnects,
        /// whichever comes first.
        /// </summary>
        private readonly Dictionary<int, Installer> installers = new Dictionary<int, Installer>();

        /// <summary>
        /// Accepts a UI connection only from a local address. On Windows the connection must also
        /// map to a process through the TCP table; on other platforms any local peer is accepted.
        /// The process ID that is found is not used.
        /// </summary>
        private bool incomingConnectionFilter(IPEndPoint local, IPEndPoint remote)
        {
            if (!NetworkHelpers.IsLocalIpAddress(remote.Address))
            {
                return false;
            }
            int processId;
            return !OperatingSystem.IsWindows() || NetworkHelpers.QueryProcessIDByLocalTcpConnection(local, remote, out processId);
        }

        /// <summary>
        /// The UI socket calls this on connect and disconnect. A new UI first gets ClientConnected,
        /// then the current state with a mask holding only that state's bit, e.g. state 3 goes out
        /// with mask 1 &lt;&lt; 3 = 8. On disconnect only the handle's map entry is removed; the
        /// installer itself is not cancelled.
        /// </summary>
        private bool clientConnection(int handle, string userName, bool connected)
        {
            Log.Info("Service: UI {0} of {1} {2}", handle, userName, connected ? "connected" : "disconnected");
            if (connected)
            {
                sendToUI(handle, UItasks.ClientConnected, null);
                compServer.SendMessage(handle, (int)UItasks.ClientSetState, stateBytes(stateManager.getState(), 1 << (int)stateManager.getState()));
            }
            else
            {
                lock (installers)
                {
                    installers.Remove(handle);
                }
            }
            return true;
        }

        /// <summary>
        /// Null data goes out as a null payload rather than zero bytes, and text is sent as UTF-8.
        /// Returns whatever the socket reports for the send.
        /// </summary>
        private bool sendToUI(int handle, UItasks task, string data)
        {
            return compServer.SendMessage(handle, (int)task, data == null ? null : Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// A user may have several UIs connected; each of their handles gets the same message, and
        /// failed sends are ignored.
        /// </summary>
        private void sendToUser(string userName, UItasks task, string data)
        {
            foreach (int handle in compServer.getHandles(userName))
            {
                sendToUI(handle, task, data);
            }
        }

        /// <summary>
        /// Builds eight bytes: the state as a four-byte int, then the four-byte mask, each in the
        /// machine's byte order. State 2 with mask 4 gives the bytes of 2 followed by the bytes of
        /// 4.
        /// </summary>
        private static byte[] stateBytes(stateManager.stateValue state, int values)
        {
            return BitConverter.GetBytes((int)state).Concat(BitConverter.GetBytes(values)).ToArray();
        }

        /// <summary>
        /// The state callback handed to stateManager broadcasts the new state and mask to all UIs
        /// and ignores the old values. compServer is null until Start creates it, so state changes
        /// made before then reach no UI.
        /// </summary>
        private bool setClientState(int oldState, int newState, int oldValues, int newValues)
        {
            compServer?.SendMessage(CompCommunication.CompCommServer.ALLClients, (int)UItasks.ClientSetState, stateBytes((stateManager.stateValue)newState, newValues));
            return true;
        }

        /// <summary>
        /// The user's settings from the cloud (or the cache when the cloud is away).
        /// </summary>
        private UserInfo userInfo(string userName)
        {
            // Tries the cloud lookup first, then the cache, then falls back to an empty UserInfo,
            // so callers never get null.
            return findUser.getUserInfo(userName) ?? UserInfoUtil.getUserInfo(userName) ?? new UserInfo();
        }

        /// <summary>
        /// The queues of this workstation's networks the user may print to.
        /// </summary>
        private List<string> userQueues(string userName)
        {
            // Unlike userInfo, this reads only the cached settings, so the group check uses the
            // last saved groups. A queue without groups is open to everyone; otherwise the user's
            // groups or this workstation's groups must match. Only the resIds are returned.
            UserInfo ui = UserInfoUtil.getUserInfo(userName) ?? new UserInfo();
            return PrinterInfoUtils.getNWFilteredQueues()
                .FindAll(q => q.groups == null || q.groups.Count == 0 || PrinterInfoUtils.isUserOrWSInGroupList(q.groups, ui.groups, WSConfigInfo.WSGroups))
                .ConvertAll(q => q.resId);
        }

        /// <summary>
        /// Every message from a UI lands here with the sender's handle. The user name comes from
        /// the socket, not from the message. A failing case is only logged, and true is returned in
        /// every case.
        /// </summary>
        private bool dataReceived(int handle, int cmd, byte[] data)
        {
            string userName = compServer.getUserName(handle);
            // A message without a payload is treated as empty text.
            string text = data == null ? string.Empty : Encoding.UTF8.GetString(data);
            UItasks task = (UItasks)cmd;
            Log.Debug("Service: UI {0} ({1}): {2}", handle, userName, task);
            try
            {
                switch (task)
                {
                    case UItasks.ClientConnected:
                        // The UI named its user when it connected: its print shares, for the migration
                        sendToUI(handle, UItasks.GetSharesReq, null);
                        break;

                    case UItasks.SetAdsInformationInd:
                        // The file is written before LoadAds so the reload reads the new content;
                        // the previous file is replaced completely.
                        File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "Ads.json"), text);
                        AdsInfoUtils.LoadAds();
                        break;

                    case UItasks.GetTopStats:
                        // The reply to GetTopStats carries only the tenant ID.
                        sendToUI(handle, UItasks.GetTopStatsRsp, DefaultValues.TenantID);
                        break;

                    case UItasks.GetFullUser:
                        // Answered as GetUserSettingsRsp, the same message that msgToUI and
                        // authEvent push.
                        sendToUI(handle, UItasks.GetUserSettingsRsp, JsonConvert.SerializeObject(userInfo(userName)));
                        break;

                    case UItasks.ClientSetVersion:
                        Log.Info("Service: UI {0} version {1}", handle, text);
                        break;

                    case UItasks.ClientGetConfig:
                        // Sends three replies in this order: configuration, captions, then the
                        // callback URL that authEvent also passes when it exchanges an
                        // authorization code.
                        sendToUI(handle, UItasks.GetConfigurationRsp, ConfigInfoUtils.ReadConfigInfo());
                        sendToUI(handle, UItasks.GetCaptionsInfoRsp, CaptionInfoUtils.ReadCaptionInfo());
                        sendToUI(handle, UItasks.GetAzureAuthCallbackURL, DefaultValues.BelneZaAuthCbURL);
                        break;

                    case UItasks.GetPrinterInfo:
                    case UItasks.GetQueues:
                        // Both requests get the same filtered list of queue resIds.
                        sendToUI(handle, UItasks.GetQueuesRsp, JsonConvert.SerializeObject(userQueues(userName)));
                        break;

                    case UItasks.SetUserSettingsRsp:
                    case UItasks.utSaveUserInformation:
                        // The UI's copy of the settings replaces the cached one for the socket's
                        // user.
                        UserInfoUtil.setUserInfo(userName, JsonConvert.DeserializeObject<UserInfo>(text));
                        break;

                    case UItasks.utClosePrinterDialog:
                        // The user is done with the printers: the workstation's queues go to the cloud
                        wsManager.usersQueuesUpdate();
                        break;

                    case UItasks.LoginRsp:
                        // Only logged here; the wait for the token runs in doLogin.
                        Log.Info("Service: UI {0} started the login of {1}", handle, userName);
                        break;

                    case UItasks.GetSharesRsp:
                        // This is the answer to the GetSharesReq sent on ClientConnected.
                        configSync.recvShareRsp(userName, JsonConvert.DeserializeObject<List<string>>(text));
                        break;

                    case UItasks.StatusReq:
                        // Sends the state's name as text.
                        sendToUI(handle, UItasks.StatusRsp, stateManager.getState().ToString());
                        break;

                    case UItasks.utInstallPrinters:
                        installPrinters(handle, JsonConvert.DeserializeObject<PrinterDetails[]>(text));
                        break;

                    case UItasks.utCancelIntall:
                        // The lock is needed because installPrinters, its completion handler and
                        // clientConnection also change the map. Nothing happens when this handle
                        // has no install running.
                        lock (installers)
                        {
                            if (installers.ContainsKey(handle))
                            {
                                installers[handle].Cancel();
                            }
                        }
                        break;

                    case UItasks.DoneInstalling:
                    case UItasks.InstallProgress:
                    case UItasks.InstallUIErrorWarning:
                        // These install messages from the UI are only logged.
                        Log.Info("Service: UI {0}: {1} {2}", handle, task, text);
                        break;

                    case UItasks.AskforPrintMethodRsp:
                    case UItasks.AskForDirectPrintAtOfflinePrintAnywhereRsp:
                        // The raw bytes, not the decoded text, go to the job manager together with
                        // the handle and the task.
                        jobManager.setUIResponse(handle, task, data);
                        break;

                    case UItasks.GetJobServerState:
                        // The user's job list goes back as JobManagerJobListReq.
                        sendToUI(handle, UItasks.JobManagerJobListReq, JsonConvert.SerializeObject(jobManager.getJobsForUI(userName)));
                        break;

                    case UItasks.DriverConfiguration_Start:
                        DriverProfiler.PrinterProfileDone(JsonConvert.DeserializeObject<DriverConfigurationUIDone>(text));
                        break;

                    case UItasks.State2_ClientEnterSleepMode:
                        // Sleep and wake set the "Computer" state first and then tell the proxy.
                        stateManager.setState("Computer", stateManager.stateValue.Sleep);
                        proxy.OnSleepModeStart();
                        break;

                    case UItasks.State2_ClientLeaveSleepMode:
                        stateManager.setState("Computer", stateManager.stateValue.stateOK);
                        proxy.OnSleepModeEnd();
                        break;

                    case UItasks.SetServerCertificateTrustRsp:
                        // The UI's answer on certificate trust makes the certificate manager
                        // validate the server certificate again.
                        certManager.RevalidateServerCertificate();
                        break;

                    default:
                        Log.Debug("Service: UI {0}: {1} not handled", handle, task);
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the UI gets no reply for a request that
                // failed.
                Log.Error("Service: UI {0}: {1} failed: {2}", handle, task, e.Message);
            }
            return true;
        }

        /// <summary>
        /// The installer is registered under the handle before it starts so utCancelIntall can
        /// reach it, and the completion handler is attached before BeginInstall so no report is
        /// missed. A second install from the same handle replaces the map entry.
        /// </summary>
        private void installPrinters(int handle, PrinterDetails[] printers)
        {
            Installer installer = new Installer(handle);
            lock (installers)
            {
                installers[handle] = installer;
            }
            installer.DoneMessage += (int h, Installer.instAction action, string json) =>
            {
                // Progress reports are passed on and keep the entry; any other action counts as
                // the end of the install.
                if (action == Installer.instAction.progress)
                {
                    sendToUI(h, UItasks.InstallUIProgress, json);
                    return;
                }
                // The UI hears that the install is done first; then the entry is removed and the
                // workstation's queues are updated.
                sendToUI(h, UItasks.InstallUIDone, json);
                lock (installers)
                {
                    installers.Remove(h);
                }
                wsManager.usersQueuesUpdate();
            };
            installer.BeginInstall(printers, false);
        }

        /// <summary>
        /// What ConfigSync has for the UIs.
        /// </summary>
        private bool msgToUI(UItasks task, string userName, string data)
        {
            Log.Debug("Service: ConfigSync {0} for {1}", task, string.IsNullOrEmpty(userName) ? "all" : userName);
            // An empty user name means every user with a UI connected. For example,
            // ReCheck_printerlist with no name recomputes the queues once for each connected user.
            List<string> users = string.IsNullOrEmpty(userName) ? compServer.getUserNames() : new List<string>() { userName };
            switch (task)
            {
                case UItasks.ReCheck_printerlist:
                case UItasks.PRT_CONVERT_DONE:
                    // Queues are recomputed for each user from their groups; the data ConfigSync
                    // sent is not used.
                    foreach (string user in users)
                    {
                        sendToUser(user, UItasks.GetQueuesRsp, JsonConvert.SerializeObject(userQueues(user)));
                    }
                    break;

                case UItasks.ReCheck_user:
                    foreach (string user in users)
                    {
                        // The settings JSON from ConfigSync goes out unchanged.
                        sendToUser(user, UItasks.GetUserSettingsRsp, data);
                    }
                    break;

                case UItasks.ReBind_Tenant:
                    foreach (string user in users)
                    {
                        // A tenant rebind resends both the tenant ID and the configuration.
                        sendToUser(user, UItasks.GetTopStatsRsp, DefaultValues.TenantID);
                        sendToUser(user, UItasks.GetConfigurationRsp, ConfigInfoUtils.ReadConfigInfo());
                    }
                    break;

                case UItasks.NEW_Captions:
                    foreach (string user in users)
                    {
                        sendToUser(user, UItasks.GetCaptionsInfoRsp, CaptionInfoUtils.ReadCaptionInfo());
                    }
                    break;

                case UItasks.DefaultQueue:
                    foreach (string user in users)
                    {
                        // DefaultQueue reaches the UI as SetDefaultPrinter, carrying the same
                        // data.
                        sendToUser(user, UItasks.SetDefaultPrinter, data);
                    }
                    break;

                default:
                    foreach (string user in users)
                    {
                        // Any other task is forwarded under its own code, with its data unchanged.
                        sendToUser(user, task, data);
                    }
                    break;
            }
            return true;
        }

        private bool startDriverUpload()
        {
            // Picks the uploader by platform. Only HTTP 200 counts as success; any other status
            // returns false.
            HttpStatusCode status = OperatingSystem.IsMacOS() ? UploadDrivers.UploadDriverMacNew.getUploadDrivers() : UploadDrivers.UploadDriverWinNew.getUploadDrivers();
            Log.Info("Service: Driver upload: {0}", status);
            return status == HttpStatusCode.OK;
        }

        private bool updatePrinters()
        {
            // The ConfigSync callback for printer changes runs the same queue update as the end of
            // an install.
            wsManager.usersQueuesUpdate();
            return true;
        }

        /// <summary>
        /// AuthenticationComm's login: asks the user's UI to log in through the browser and waits
        /// until the OAuth callback brought the user's token.
        /// </summary>
        private bool doLogin(string userName)
        {
            List<int> handles = compServer.getHandles(userName);
            // With no UI connected for the user there is no one to ask, so the login fails at
            // once.
            if (handles.Count == 0)
            {
                Log.Info("Service: Login of {0}, no UI connected", userName);
                return false;
            }
            // Only the user's first handle is asked, even when several are open.
            sendToUI(handles[0], UItasks.LoginReq, null);
            // Blocks the calling thread, polling until a non-empty user token for this user exists
            // or LoginTimeoutMs passes (5 * 60 * 1000 = 300000 ms unless changed). The result is
            // whether the token arrived in time.
            return SpinWait.SpinUntil(() => !string.IsNullOrEmpty(PixAuthHandler.GetAT(PixAuthHandler.Auth.USER_TOKEN, userName)), LoginTimeoutMs);
        }

        /// <summary>
        /// The OAuth callback: an authorization code, or the hub's refresh token, for a user.
        /// </summary>
        private void authEvent(object sender, WebSrv.AuthEventArgs e)
        {
            // A callback error is only logged, and nothing is stored for the user.
            if (!string.IsNullOrEmpty(e.error))
            {
                Log.Error("Service: Login failed: {0} {1}", e.error, e.errorMessage);
                return;
            }
            HttpStatusCode status;
            if (e.isHub)
            {
                // A hub hands over a refresh token. It is stored for the user first and then
                // tested against the server, and the test's status decides the outcome.
                PixAuthHandler.SetRT(PixAuthHandler.Auth.USER_TOKEN, e.token, e.user);
                status = PixAuthenticationComm.AuthenticationComm.TestCredentials(PixAuthHandler.Auth.USER_TOKEN, e.user).StatusCode;
            }
            else
            {
                // Otherwise e.token is an authorization code, exchanged together with the same
                // callback URL that is sent to the UIs.
                status = ServerComm.srvGetToken(e.token, DefaultValues.BelneZaAuthCbURL, false, PixAuthHandler.Auth.USER_TOKEN, e.user);
            }
            Log.Info("Service: Login of {0}: {1}", e.user, status);
            if (status == HttpStatusCode.OK)
            {
                // On success that user's UIs get fresh settings and LoginContinue, and the whole
                // configuration is synced again.
                UserInfo ui = userInfo(e.user);
                sendToUser(e.user, UItasks.GetUserSettingsRsp, JsonConvert.SerializeObject(ui));
                sendToUser(e.user, UItasks.LoginContinue, null);
                configSync.reInitializeConfiguration();
            }
        }

        private void spoolerEvent(object sender, SpoolerEventArgs e)
        {
            // Any spooler event resends the complete job list to all UIs; a null list is sent as
            // an empty JSON array.
            string jobs = spool.getCurrentJobs(null);
            compServer.SendMessage(CompCommunication.CompCommServer.ALLClients, (int)UItasks.SpoolJobListReq, Encoding.UTF8.GetBytes(jobs ?? "[]"));
        }
    }
}
