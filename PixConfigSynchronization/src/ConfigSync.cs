using Torrario.Utilities;
using DriverProfile;
using HttpProxyInformation;
using DeviceManagement;
using Newtonsoft.Json;
using NetworkUtils;
using UploadDrivers;
using PixAuthenticationHandler;
using PixDefault;
using PrinterInformation;
using ConfigurationUtils;
using ServerCommunication;
using PrinterInstaller;
using SimpleLog;
using StatisticalManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using UICommunication;
using PrintRuleInformation;
using UserInformation;
using AuditEventManager;
using CaptionInformation;
using ConfigInformation;
using InstallerUtils;
using WindowsPrintersUtils;
using AdsInformation;
using WSConfigurationInfo;


namespace PixConfigSynchronization
{
    public class ConfigSync
    {
        private static Func<UIComm.UItasks, string, string, bool> msgToUI;
        private static Func<bool> StartDriverUpload;
        private static Func<bool> updatePrinters;
        private static Func<bool> OnHttpPrintEnabledSettingChanged;

        private bool running;
        private Thread ConfigSyncThread;
        private ManualResetEvent shuttingDownEvent = new ManualResetEvent(false);
        private static bool haveWeReceivedPrinters = false;
        private static bool previousHttpPrintEnabledSettingValue = DefaultValues.getHTTPPrintEnabled();
        public delegate void tenantChangedEventHandler(object sender);
        public static event tenantChangedEventHandler tnWSEvent = null;
        public delegate void userDeletedEventHandler(object sender);
        public static event userDeletedEventHandler userDeletedEvent = null;
        private const int CaptionsAlways = 0;
        private const int CaptionsNormal = 24;
        private static int CaptionsCount = 0;

        static EventQueue<ConfigEvent> EvtQ = new EventQueue<ConfigEvent>(EventComparer);
        static System.Timers.Timer backoffTimer = new System.Timers.Timer();
        static string Etag = null;
        static string lastUserName = null; // Last user which was authenticated when configuration data was loaded


        public class ConfigEvent
        {
            public enum ConfigEventID
            {
                GetprinterList,
                UpdateUIprinterList,
                ConvertPrintQueues,
                TestPrinters,
                UpdateDetails,
                Initialize,
                ReInitialize,
                CopyUserProxySettings
            };

            public ConfigEventID ID { get; set; }
            public string JSON { get; set; }
            public string taskID { get; set; }
            public Func<string, bool> callBack;
            public Func<string, DefaultValues.ErrorCodes, string, bool> callBack1;
            public string state { get; set; }

            public ConfigEvent()
            {
                ID = ConfigEventID.Initialize;
                JSON = null;
                taskID = null;
                callBack = null;
                callBack1 = null;
                state = null;
            }
            public ConfigEvent(ConfigEventID _ID)
            {
                ID = _ID;
            }
            public ConfigEvent(ConfigEventID _ID, string _JSON)
            {
                ID = _ID;
                JSON = _JSON;
            }
            public ConfigEvent(ConfigEventID _ID, string _taskID, Func<string, bool> _callBack, string _state = null)
            {
                ID = _ID;
                taskID = _taskID;
                callBack = _callBack;
                state = _state;
            }
            public ConfigEvent(ConfigEventID _ID, string _taskID, Func<string, DefaultValues.ErrorCodes, string, bool> _callBack, string _state = null)
            {
                ID = _ID;
                taskID = _taskID;
                callBack1 = _callBack;
                state = _state;
            }
        }

        public ConfigSync(Func<UIComm.UItasks, string, string, bool> _UIComm, Func<bool> _StartDriverUpload, Func<bool> _updatePrinters, Func<bool> _onHttpPrintEnabledSettingChanged)
        {
            msgToUI = _UIComm;
            StartDriverUpload = _StartDriverUpload;
            updatePrinters = _updatePrinters;
            OnHttpPrintEnabledSettingChanged = _onHttpPrintEnabledSettingChanged;
        }
        // Return true when the events are equal
        static private bool EventComparer(ConfigEvent newEvent, ConfigEvent oldEvent)
        {
            // Two events count as equal when both ID and taskID match; with a null taskID, all
            // events of that ID match each other.
            if (newEvent.ID == oldEvent.ID && newEvent.taskID == oldEvent.taskID)
                return true;
            return false;
        }
        private class uiShares
        {
            public string userName;
            public List<string> prtShares;
            public uiShares(string user, List<string> shr)
            {
                userName = user;
                prtShares = shr;
            }
        }
        private static List<uiShares> t_allShares = new List<uiShares>();

        /// <summary>
        /// The UI has reported the print shares of a user, update our table of shares.
        /// </summary>
        /// <param name="userName">User the shares belong to</param>
        /// <param name="shares">Print share paths</param>
        public void    recvShareRsp(string userName, List<string> shares)
        {
            lock(t_allShares)
            {
                //
                // Remove any existing entry for this user and add a new one.
                //
                t_allShares = t_allShares.FindAll(s => { return !s.userName.Equals(userName); });

                uiShares tmp = new uiShares(userName, shares);
                t_allShares.Add(tmp);

                foreach (string entry in shares)
                {
                    Log.Info("ConfigManager: user: {0}, share: {1}", userName, entry);
                }
            }
        }

        void ConfigSyncRun()
        {
            Log.Info("Configuration Manager running");

            var myTimer = new System.Timers.Timer();
            myTimer.Elapsed += new ElapsedEventHandler(TimeEvent);
            myTimer.Interval = 10 * 60 * 1000;
            myTimer.Start();
            backoffTimer.Elapsed += new ElapsedEventHandler(backoffTimeEvent);
            backoffTimer.AutoReset = false;

            var copyUserProxySettingsTimer = new System.Timers.Timer();
            copyUserProxySettingsTimer.Elapsed += new ElapsedEventHandler(CopyUserProxySettingsTimerEvent);
            copyUserProxySettingsTimer.Interval = 10 * 60 * 1000;
            copyUserProxySettingsTimer.Start();

            // Load initial setup
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.Initialize), false);

            running = true;
            do
            {
                try
                {
                    // DeqEvent may return null, for example when the queue is disposed on Stop;
                    // the loop then checks running again.
                    ConfigEvent evt = EvtQ.DeqEvent();
                    if (evt == null)
                        continue;
                    Log.Info("ConfigManager[{0}]: Event {1}", EvtQ.EventCount(), evt.ID);
                    switch (evt.ID)
                    {
                        case ConfigEvent.ConfigEventID.CopyUserProxySettings:
                            if (OperatingSystem.IsWindows())
                            {
                                SystemProxySettingsUtils.CopyUserProxySettings();
                            }

                            break;
                        case ConfigEvent.ConfigEventID.GetprinterList:
                            {
                                // Queue checks run only after a load that worked, so a failed load
                                // never leads to installs or removals based on old data.
                                if (GetPrinters(true))
                                    TestPrinterSetup();
                                // The callback runs whether the load worked or not, so the caller
                                // always gets its taskID back.
                                if (evt.callBack != null)
                                    evt.callBack(evt.taskID);
                            }
                            break;
                        case ConfigEvent.ConfigEventID.UpdateUIprinterList:
                            {
                                string netIds = JsonConvert.SerializeObject(WSConfigInfo.nwGetUids());
                                if (msgToUI != null)
                                    msgToUI(UIComm.UItasks.ReCheck_printerlist, null, netIds);
                            }
                            break;
                        case ConfigEvent.ConfigEventID.ConvertPrintQueues:
                            {
                                DefaultValues.ErrorCodes err = doConvert();
                                if (evt.callBack1 != null)
                                    evt.callBack1(evt.taskID, err, string.Empty);
                            }
                            break;
                        case ConfigEvent.ConfigEventID.TestPrinters:
                            {
                                // If no server list has been received yet, printers are fetched
                                // first so the test does not run on an empty or stale list.
                                if (!haveWeReceivedPrinters)
                                    GetPrinters(true);
                                TestPrinterSetup();
                            }
                            break;
                        case ConfigEvent.ConfigEventID.UpdateDetails:
                            updateResource(evt);
                            break;
                        case ConfigEvent.ConfigEventID.Initialize:
                            // Initial GetSetup may fail if there is a login in progress and the auth will 
                            // come seconds after startup. We retry every 10 seconds while running.
                            if (GetSetup() == false)
                            {
                                int maxWaitSeconds = 10;
                                int i = 0;
                                do
                                {
                                    while (i++ < maxWaitSeconds)
                                    {
                                        Thread.Sleep(1000);
                                        if (!running)
                                            break;
                                    }
                                    Log.Debug("ConfigManager: Waiting for login / Token refresh");
                                    i = 0;
                                } while (running && GetSetup() == false);
                            }
                            // Skipped if Stop came during the wait, so ads and printers are never
                            // loaded on shutdown.
                            if (running)
                            {
                                GetAds();
                                if (GetPrinters(true))
                                    TestPrinterSetup();
                                Log.Info("ConfigManager: Loaded Initial setup");
                            }
                            break;
                        case ConfigEvent.ConfigEventID.ReInitialize:
                            if (GetSetup() == false)
                            {
                                Log.Info("ConfigManager: ReInitialize Tenant failed");
                            }
                            GetAds();
                            //
                            // Have to re-init the Etag for Printers because of cross tenant issue
                            //
                            PrinterInfoUtils.setCurrentPrinterEtag(string.Empty);
                            if (GetPrinters(true) == false)
                            {
                                Log.Info("ConfigManager: ReInitialize Printers failed");
                            }
                            else
                                TestPrinterSetup();
                            Log.Info("ConfigManager: Reinitialize");
                            break;
                    }
                }
                catch (Exception e1)
                {
                    Log.Error("ConfigManager: ERROR, exeption: ", e1);
                }
            } while (running);

            // The timers are stopped only after the loop ends; a late Elapsed event can still
            // enqueue into a queue that is being disposed, which is harmless.
            try
            {
                myTimer.Elapsed -= new ElapsedEventHandler(TimeEvent);
                myTimer.Stop();
            }
            catch (Exception) { }

            try
            {
                copyUserProxySettingsTimer.Elapsed -= new ElapsedEventHandler(CopyUserProxySettingsTimerEvent);
                copyUserProxySettingsTimer.Stop();
            }
            catch (Exception) { }

            Log.Info("Configuration Manager stopped");
        }
        /// <summary>
        /// This method is called by user host when fresh user information should be fetched
        /// </summary>
        /// <param name="userName"></param>
        static public bool GetSetup(string userName = null)
        {
            string authUser;

            // With no user name the last authenticated user is used again, so periodic reloads
            // keep the same identity.
            if (string.IsNullOrEmpty(userName))
            {
                authUser = lastUserName;
            }
            else
            {
                lastUserName = userName;
                authUser = userName;
            }

            // Tenant and ws configuration
            bool success = LoadSetup(authUser);
            // Captions load whether the setup load worked or not, and their result does not affect
            // the return value.
            LoadCaptions();
            return success;
        }
        /// <summary>
        /// Load the ads information
        /// </summary>
        /// <returns></returns>
        private static bool GetAds()
        {
            bool success = false;
            success = AdsInfoUtils.LoadAds();
            return success;
        }
        /// <summary>
        /// This method is called by user host when fresh user information should be fetched
        /// </summary>
        /// <param name="tryNetwork">Ok to get from network</param>
        /// <returns></returns>
        static public bool GetPrinters(bool tryNetwork)
        {
            bool success = false;
            // Try to load from internet
            if (tryNetwork)
                success = LoadPrinterSetup(true);
            if (!success)
                success = LoadPrinterSetup(false);  // Try to load local file
            return success;
        }
        /// <summary>
        /// This method is called by windows when new caption information should be fetched
        /// </summary>
        /// <returns></returns>
        static public bool getNewCaptions()
        {
            bool gotRemoteCaptions = false;
            string etag = CaptionInformation.CaptionInfoUtils.getCurrentCaptionEtag();
            // A fixed Etag stands in when none is stored, so the request is always sent with a
            // conditional header.
            if (string.IsNullOrEmpty(etag))
                etag = "1234";
            ServerComm.srvResponse rsp = ServerComm.srvComm("https://assets.torrario.example/captions/Caption_Client_ALL.json", false, true, string.Empty, string.Empty, false, "GET", etag, ServerComm.patchContent.Brief);

            if (rsp.StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(rsp.JSON))
            {
                CaptionInformation.CaptionInfoUtils.WriteCaptionInfo(rsp.JSON, true);
                if (msgToUI != null)
                    msgToUI(UIComm.UItasks.NEW_Captions, null, rsp.JSON);
                if (rsp.ETag != null)
                    CaptionInfoUtils.setCurrentCaptionEtag(rsp.ETag);

                // Since we got a new file there is no need to load the default on below
                gotRemoteCaptions = true;
            }
            Log.Info("ConfigManager: Loaded remote captionInfo file. Result: {0}, Etag: {1}", rsp.StatusCode, rsp.ETag);
            return gotRemoteCaptions;
        }

        static bool handleSetupRsp(string JSON)
        {
            PrintRuleUtils.UpdatePrintRulesFromTenantConfig(JSON);

            DefaultValues.ErrorCodes rc = ConfigInfoUtils.WriteConfigInfo(JSON, true);
            if (rc == DefaultValues.ErrorCodes.TenantChanged)
            {
                if (msgToUI != null)
                    msgToUI(UIComm.UItasks.ReBind_Tenant, null, null);
                if (tnWSEvent != null)
                    tnWSEvent(new object());
                // After the tenant-change notices, the code is set to NoError so the new tenant's
                // config counts as loaded.
                rc = DefaultValues.ErrorCodes.NoError;
            }

            if (rc != DefaultValues.ErrorCodes.NoError)
            {
                Log.Error("ConfigManager: Server config data Error: {0}", JSON);
                new ServerComm.ErrorContent("ConfigSync Service", HttpStatusCode.BadRequest, rc, "Not able to parse config content").send();
            }
            return rc == DefaultValues.ErrorCodes.NoError;
        }
        /// <summary>
        /// Load basic tenant and webserver setup
        /// </summary>
        /// <returns></returns>
        static bool LoadSetup(string userName = null)
        {
            ServerComm.srvResponse rsp = null;
            bool useLocal = true;

            // Get basic setup for Tenant and WS
            string URL = DefaultValues.ConfigURL;
            // With useLocal true the groups embed is asked for only when queue permissions are in
            // use.
            if (DefaultValues.getUseQueuePermission(useLocal))
            {
                URL += @"?embed=printLaterConfig,securePrintConfiguration,tenantIdentityProviders,printRuleConfiguration,groups";
            }
            else
            {
                URL += @"?embed=printLaterConfig,securePrintConfiguration,tenantIdentityProviders,printRuleConfiguration";
            }

            string authUser;
            if (!string.IsNullOrEmpty(userName))
            {
                authUser = userName;
                rsp = ServerComm.srvComm(URL, false, true, userName, string.Empty, useLocal);
            }
            else    // Try all users
            {
                string uName = string.Empty;
                // With no named user, any user holding a refresh token is used; with no token the
                // request is sent unauthenticated and logged as "N/A".
                string token = PixAuthHandler.getAnyUserRT(out uName);
                if (!string.IsNullOrEmpty(token))
                {
                    authUser = uName;
                    rsp = ServerComm.srvComm(URL, false, true, uName, string.Empty, useLocal);
                }
                else
                {
                    authUser = "N/A";
                    rsp = ServerComm.srvComm(URL, false, false, null, string.Empty, useLocal);
                }
            }

            if (!string.IsNullOrEmpty(rsp.JSON))
            {
                Log.Info("ConfigManager: Loaded remote setup file. Result: {0}, URL: {1}, auth: {2}", rsp.StatusCode, DefaultValues.ConfigURL, authUser);
                // Returns true whenever the body is non-empty, even if handleSetupRsp rejects it;
                // only an empty body falls back to the local file.
                handleSetupRsp(rsp.JSON);
                return true;
            }

            Log.Info(String.Format("ConfigManager: Failed to load remote setup file. Result: {0}, URL: {1}", rsp.StatusCode, DefaultValues.ConfigURL));

            string JSON = ConfigInfoUtils.ReadConfigInfo();
            Log.Info(String.Format("ConfigManager: Loaded local config file. Result: {0}", String.IsNullOrEmpty(JSON) ? "Failed" : "OK"));

            // Success here means only that a local config file could be read; its content is not
            // checked.
            return !String.IsNullOrEmpty(JSON);
        }
        /// <summary>
        /// Load global captions setup
        /// </summary>
        /// <returns></returns>
        static private bool LoadCaptions()
        {
            //try to load remote captions every 24th time
            bool usedLocalCaptions = false;
            bool status = true;

            // first try to load local captions
            status = string.IsNullOrEmpty(CaptionInformation.CaptionInfoUtils.ReadCaptionInfo()) == false;

            // The counter is decremented on every setup load; the server is asked once it reaches
            // zero. After success it is set to 24, so the next 23 loads use local captions, and on
            // the 24th load the server is asked again.
            if (--CaptionsCount <= 0)
            {
                if (getNewCaptions())
                {
                    status = true;
                }
                else
                {
                    usedLocalCaptions = true;
                }
                Log.Info("ConfigManager: Loaded captioninfo({0}). Result: {1}", usedLocalCaptions ? "Local" : "Remote", status ? "OK" : "Failed");
                // On failure the counter goes to 0, so the very next GetSetup tries the server
                // again.
                CaptionsCount = !status ? CaptionsAlways : CaptionsNormal;   // If load was not successfull, load them again next time
            }
            return status;
        }

        static DefaultValues.ErrorCodes handleResponse(ServerComm.srvResponse rsp, bool homeOfficePrinters)
        {
            DefaultValues.ErrorCodes status = DefaultValues.ErrorCodes.NoError;
            switch (rsp.StatusCode)
            {
                // A 304 means the cached list matching the sent Etag is still current, so it is
                // treated as success with nothing to save.
                case HttpStatusCode.NotModified:                    // 304
                    haveWeReceivedPrinters = true;                  // Do not try to load local configuration file later if we have already been successfully getting the server file.
                    break;
                case HttpStatusCode.ServiceUnavailable:             // 503
                    //
                    // When we have a backoff time, testPrinters EVT needs to be delayed until the GetPrinters EVT has been executed.
                    // We can do this by using a timer.
                    // When the timer expires a new GetPrinters EVT shall be added.
                    // 
                    if (rsp.backoffMs > 0)
                    {
                        // The timer runs once; backoffTimeEvent queues a GetprinterList and
                        // disables it, which reopens server loading in LoadPrinterSetup.
                        backoffTimer.Interval = rsp.backoffMs;
                        backoffTimer.AutoReset = false;
                        backoffTimer.Enabled = true;
                    }
                    // Returns early so haveWeReceivedPrinters is left unchanged and the caller
                    // does not count this as a success.
                    return DefaultValues.ErrorCodes.ServerFailure;  // Do not update setup from local files as we just backed off from the server.
                case HttpStatusCode.OK:                             // 200
                    if (!string.IsNullOrEmpty(rsp.JSON))
                    {
                        haveWeReceivedPrinters = true;              // Do not try to load local configuration file later if we have already been successfully getting the server file.
                        status = PrinterInfoUtils.SavePrinters(rsp.JSON, homeOfficePrinters);
                        // TenantChanged is not an error here; the caller resets it to success
                        // after telling the UI to recheck the printer list.
                        if (status != DefaultValues.ErrorCodes.NoError && status != DefaultValues.ErrorCodes.TenantChanged)
                        {
                            Log.Error("ConfigManager: Server data Error: {0}", rsp.JSON);
                            new ServerComm.ErrorContent("ConfigSync Service", HttpStatusCode.InternalServerError, status, "Not able to parse printer content").send();
                        }
                        else if (!homeOfficePrinters && rsp.ETag != null)
                            PrinterInfoUtils.setCurrentPrinterEtag(rsp.ETag);
                    }
                    else
                        status = DefaultValues.ErrorCodes.NoSetup;

                    break;
                default:
                    status = DefaultValues.ErrorCodes.ConnectionFailed;
                    break;
            }
            return status;
        }
        /// <summary>
        /// Load remote printer setup
        /// </summary>
        /// <param name="loadFromServer"></param>
        /// <returns></returns>
        static bool LoadPrinterSetup(Boolean loadFromServer)
        {
            ServerComm.srvResponse rsp = null;
            bool status = false;
            DefaultValues.ErrorCodes printerStatus = DefaultValues.ErrorCodes.NoError;
            DefaultValues.ErrorCodes homeOfficeStatus = DefaultValues.ErrorCodes.NoError;

            if (loadFromServer)
            {
                // While a 503 back-off is pending, the server is not asked again; returning false
                // makes GetPrinters fall back to the local file.
                if (backoffTimer.Enabled)
                {   // Backoff in progress
                    return false;
                }

                if (!string.IsNullOrEmpty(ConfigInfoUtils.getConfiguration().SNMPsettings))
                {
                    rsp = ServerComm.srvComm(ConfigInfoUtils.getConfiguration().SNMPsettings, false, false,
                        string.Empty, string.Empty, true);
                    if (!string.IsNullOrEmpty(rsp.JSON))
                        DeviceManager.StoreSNMP(rsp.JSON);
                }

                string URL = DefaultValues.PrinterURL + $"?os={Win32Utils.GetOSVersion()}&embed=groups,lockedDrivers,defaultDrivers,driverConfigurations";

                // The Etag from the last good load makes this a conditional GET; an empty Etag,
                // set after ReInitialize or an empty local list, forces a full download.
                Etag = PrinterInfoUtils.getCurrentPrinterEtag();
                rsp = ServerComm.srvComm(URL, false, false, string.Empty, string.Empty, true, "GET", Etag);
                Log.Info("ConfigManager: Loaded remote printer file({0}). Result: {1}, Etag: {2}, URL: {3}", 0, rsp.StatusCode, rsp.ETag, DefaultValues.PrinterURL);
                printerStatus = handleResponse(rsp, false);

                string hoffnet = WSConfigInfo.nwHomeOffice();
                if (hoffnet != null)
                {
                    // The home office request adds to the URL already built above and is sent
                    // without an Etag, so it always asks for the full list.
                    URL += String.Format("&homeOfficeNetwork={0}", hoffnet);
                    rsp = ServerComm.srvComm(URL, false, false, string.Empty, string.Empty, true);
                    Log.Info("ConfigManager: Loaded remote homeOffice printer file({0}). Result: {1}", 0, rsp.StatusCode);
                    homeOfficeStatus = handleResponse(rsp, true);
                }

                // A tenant change from either request refreshes the UI list, then both statuses
                // are cleared so the load counts as a success.
                if (printerStatus == DefaultValues.ErrorCodes.TenantChanged || homeOfficeStatus == DefaultValues.ErrorCodes.TenantChanged)
                {
                    string netIds = JsonConvert.SerializeObject(WSConfigInfo.nwGetUids());
                    if (msgToUI != null)
                        msgToUI(UIComm.UItasks.ReCheck_printerlist, null, netIds);
                    printerStatus = homeOfficeStatus = DefaultValues.ErrorCodes.NoError;
                }

                status = (printerStatus == DefaultValues.ErrorCodes.NoError && homeOfficeStatus == DefaultValues.ErrorCodes.NoError);
            }
            else
            {
                // load from file
                if (File.Exists(Path.Combine(DefaultValues.ConfPath, "Printers.json")))
                {
                    status = PrinterInfoUtils.LoadPrinters();
                    Log.Info("ConfigManager: Loaded local Printer file. Result: {0}", status ? "OK" : "Failed");
                }

                // Empty list will never cause oid updates, force one reload (file might have been updated from the client)
                if (PrinterInfoUtils.getPrinters().Count() == 0)
                {
                    Log.Info("ConfigManager: Local Printers not found, clear Etag");
                    PrinterInfoUtils.setCurrentPrinterEtag(string.Empty);
                    // Reports failure even if the file loaded, so callers skip TestPrinterSetup on
                    // an empty list.
                    status = false; // Try server next time
                }
            }
            return status;
        }

        /// <summary>
        /// Upload/Update/Remove one single resource. 
        /// </summary>
        /// <param name="evt">Event holding the header in JSON format</param>
        /// <returns></returns>
        private static void updateResource(ConfigEvent evt)
        {
            bool updated = false;
            bool tenant = false;
            bool user = false;
            bool printers = false;
            string userName = string.Empty;
            string userNames = string.Empty;

            // Each call is applied in order; updated holds only the last call's result, so the UI
            // notice and retest below depend on the last call.
            var calls = updateDetails.getUpdateDetails(evt.JSON);
            if (calls == null)
            {
                Log.Error("ConfigManager: No headers found, JSON = {0}", evt.JSON);
                return;
            }
            try
            {
                foreach (var call in calls)
                {
                    Log.Debug("ConfigManager: updateResource, cmd: {0}, type: {1}", call.operation, call.resourceType);
                    switch (call.resourceType)
                    {
                        case "TENANT":
                            {
                                PrintRuleUtils.UpdatePrintRulesFromTenantConfig(call.data);
                                tenant = true;
                                updated = ConfigInfoUtils.updateTenant(call.data);
                                if (updated && tnWSEvent != null)
                                    tnWSEvent(new object());
                            }
                            break;
                        case "USER":
                            {
                                // For a cloud user deletion every matching local user is signed
                                // out and their tokens dropped before the UI is told.
                                if (call.operation.Equals("DELETE"))
                                {
                                    Log.Debug("ConfigManager: updateResource, Cloud user deleted: '{0}'", call.data);
                                    var userNamesList = UserInfoUtil.getUserIdsByUserUri(call.data);
                                    updated = (userNamesList != null && userNamesList.Count > 0);
                                    if (updated)
                                    {
                                        // An empty UserInfo is sent to the UI as the signed-out
                                        // state of each deleted user.
                                        userNames = JsonConvert.SerializeObject(new UserInfo()); // Signed out
                                        foreach (var userDeleted in userNamesList)
                                        {
                                            Log.Debug("ConfigManager: updateResource, Forcing sign out of local user '{0}'", userDeleted);
                                            UserInfoUtil.forgetUserInfo(userDeleted);
                                            PixAuthHandler.forgetUserTokens(userDeleted);
                                            if (msgToUI != null)
                                                msgToUI(UIComm.UItasks.ReCheck_user, userDeleted, userNames);
                                        }
                                        if (userDeletedEvent != null)
                                            userDeletedEvent(new object());
                                    }
                                    break;
                                }
                                if (call.operation.Equals("UPDATE"))
                                {
                                    user = true;
                                    updated = UserInfoUtil.updateUser(call.data, out userName, out userNames);
                                    break;
                                }
                                Log.Warning("ConfigManager: updateResource, Unexpected operation for 'USER' : {0}", call.operation);
                                break;
                            }
                        case "V2_PRINTER":
                            {
                                printers = true;
                                updated = PrinterInfoUtils.updatePrinter(call.data, call.operation);
                                break;
                            }
                        case "V2_PRINT_QUEUE":
                            {
                                printers = true;
                                PrinterInformation.QueueInfo qInfo;
                                updated = PrinterInfoUtils.updateQueue(call.data, call.operation, out qInfo);
                                // qInfo can be null, for example when the update did not match a
                                // queue, so the audit entry is skipped.
                                if (qInfo != null)
                                {
                                    AuditManager.QueueChanged(qInfo.printer.ID, qInfo.ID);
                                }
                                break;
                            }
                        case "SNMP_CONFIGURATION":
                            {
                                DeviceManager.updateSNMP(call.data, call.operation);
                                break;
                            }
                        case "PRINTRULES":
                            {
                                PrintRuleUtils.UpdatePrintRules(call.data, call.operation);
                                break;
                            }
                    }
                }

                if (updated)
                {
                    if (msgToUI != null)
                    {
                        // Only one UI notice is sent, with tenant first, then user, then printers,
                        // even when one batch changed several kinds.
                        if (tenant)
                            msgToUI(UIComm.UItasks.ReBind_Tenant, null, null);
                        else if (user)
                            msgToUI(UIComm.UItasks.ReCheck_user, userName, userNames);
                        else if (printers)
                        {
                            string netIds = JsonConvert.SerializeObject(WSConfigInfo.nwGetUids());
                            msgToUI(UIComm.UItasks.ReCheck_printerlist, null, netIds);
                        }
                    }
                }
                // Any applied change queues TestPrinters so local queues are checked against the
                // new data.
                if (updated)
                {
                    EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.TestPrinters), true);
                }
            }
            catch (Exception e)
            {
                Log.Error("ConfigManager: updateResource, Exception: {0}", e.Message);
            }
        }
        /// <summary>
        /// Check that we have installed the queues in the the network we are in 
        /// and also that we remove queue we should not have installed
        /// also look to see that the default queue is the one specified by the network
        /// also see that we are not on a "PRINTER_" queue
        /// </summary>
        private void TestPrinterSetup()
        {
            // Each stage below checks running so Stop can cut the run short between steps that can
            // take a long time.
            updateStatistics();
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (1)");
                return;
            }

            // Only logs warnings; duplicate names are not changed.
            checkPrintQueueNames(); // Make sure there are no queue names which are identical when lover cased.
            // Test ports for existance in registry and add missing
            lock (PrinterInstaller.Installer.syncRoot)
            {
                // print queues may be changed by autoinstall or remove, test and add missing ports
                PrinterInfoUtils.testAndUpdateQueueRegistry();
            }

            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (1.1)");
                return;
            }

            // An empty home office value means the workstation is on a known network, the only
            // case where queues are created or migrated.
            if (String.IsNullOrEmpty(WSConfigInfo.nwHomeOffice())) // We only create queues when we are not in "Home office"
            {
                // Check for new/created queues that should be migrated
                createAndMigrateQueues();
            }

            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (2)");
                return;
            }

            var installedQueues = PrinterInfoUtils.getInstalledQueues();

            bool installedQueuesChanged = testAndRename(installedQueues);
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (3)");
                return;
            }

            // Renames, installs and removals change the installed set, so it is read again before
            // the next step uses it.
            if (installedQueuesChanged)
                installedQueues = PrinterInfoUtils.getInstalledQueues();    // We need the new ones in the next calls
            installedQueuesChanged = autoInstall(installedQueues);
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (4)");
                return;
            }

            if (installedQueuesChanged)
                installedQueues = PrinterInfoUtils.getInstalledQueues();    // We need the new ones in the next calls
            installedQueuesChanged = autoDelete(installedQueues);
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (5)");
                return;
            }

            if (installedQueuesChanged)
                installedQueues = PrinterInfoUtils.getInstalledQueues();    // We need the new ones in the next calls
            setDefaultQueues(installedQueues);
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (6)");
                return;
            }

            testAndSetAirprint();

            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (7)");
                return;
            }
            // Gets the list from before setDefaultQueues; that call does not change the installed
            // queues.
            testAndSetSecurePrintQueues(installedQueues);
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (8)");
                return;
            }
            if (OperatingSystem.IsMacOS())
            {
                MacMigrate.setPrinterStates();
            }
            if (OperatingSystem.IsWindows())
            {
                WindowsMigrate.setDefaultsAndState();
            }
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (9)");
                return;
            }
            if (OperatingSystem.IsWindows())
            {
                WindowsPrinters.SetQueuePermissions(installedQueues);
            }
            if (!running)
            {
                Log.Debug("ConfigManager: TestPrinterSetup, early exit because of stopping (10)");
                return;
            }
            // Runs only on Windows for one tenant ID: every unmanaged queue found is removed, one
            // queue at a time.
            if (OperatingSystem.IsWindows() && DefaultValues.TenantID == "YOUR_TENANT_ID")
            {
                Log.Debug("Contoso Rogue Printer Special Code");
                try
                {
                    List<QueueInfo> rogueQueues = WindowsMigrate.doGetUnmanagedQueues();
                    if (rogueQueues != null && rogueQueues.Count() > 0)
                    {
                        PrinterInstaller.Installer installer = new Installer(-1);

                        Log.Debug("Contoso Found {0} unmanaged printers", rogueQueues.Count());
                        foreach (QueueInfo q in rogueQueues)
                        {
                            // Queues without a name are skipped since the remover needs a name.
                            if (string.IsNullOrEmpty(q.name))
                            {
                                Log.Debug("Contoso Queue without name. ResID: {0}", q.resId);
                                continue;
                            }
                            Log.Debug("Contoso Unmanaged Queue {0}, Removing", q.name);
                            PrinterDetails[] details = new PrinterDetails[1];
                            details[0] = new PrinterDetails(q, false);
                            installer.RemovePrinters(details, true, null);
                            Log.Debug("Contoso Unmanaged Queue {0}, Removed", q.name);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Contoso Exception: {0}, {1}", e.Message, e);
                }
            }
        }

        private DefaultValues.ErrorCodes doConvert()
        {
            return migrateQueues(true);
        }
        private static void checkPrintQueueNames()
        {
            // Duplicates matter only when queues are named by printer name alone; the other
            // formats add the signId.
            if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == printerNameFormat.PrinterName)
            {
                var dups = from q in PrinterInfoUtils.getQueues()
                           group q by q.name.ToLower() into byQName
                           select byQName;

                foreach (var queuesByName in dups)
                {
                    if (queuesByName.Count() > 1)
                    {
                        Log.Warning("ConfigManager: checkPrintQueueNames, Found print queues with same name ({0})! Please change the name of the followings to resolve the conflict!", queuesByName.Key);
                        foreach (var queue in queuesByName)
                        {
                            Log.Warning("ConfigManager: checkPrintQueueNames,    Name: '{0}', PrinterID: '{1}', ResID: '{2}'", queue.name, queue.printer.signId, queue.resId);
                        }
                    }
                }
            }
        }
        private static void updateStatistics()
        {
            int count;      // number of printers in the system
            int installed;  // number of printers installed (managed)
            int nwCount;    // printers with network UID which is within our networks
            if (OperatingSystem.IsMacOS())
            {
                MacMigrate.getPrintersCount(out count, out installed, out nwCount);
            }
            else if (OperatingSystem.IsWindows())
            {
                PrinterInfoUtils.getPrintersCount(out count, out installed, out nwCount);
            }
            else
            {
                // Only macOS and Windows are handled; on other platforms TestPrinterSetup fails at
                // this first step.
                throw new PlatformNotSupportedException();
            }
            StatMgr.setPrinters(count, installed, nwCount); // "Installed" are not clientside...
        }
        /// <summary>
        /// This method is called to create queues in PMC if they are missing. It is also called 
        /// when the client is starting - because the driver upload needs to be completed before the queues are created.
        /// This method should only be called when this node is on the network.
        /// </summary>
        /// <param name="newQueues"></param>
        private bool createQueues(List<PrinterInformation.PrinterDetails> newQueues)
        {
            foreach (PrinterInformation.PrinterDetails queue in newQueues)
            {
                // Stops on Stop, and returns false so the caller does not refresh the printer list
                // after a partial run.
                if (!running)
                {
                    Log.Debug("ConfigManager: createQueues, early exit because of stopping");
                    return false;
                }
                var printer = PrinterInfoUtils.GetPrinterInfoBySignId(queue.signId);
                // A queue whose printer is missing is skipped, not treated as an error, so the
                // rest still get created.
                if (printer == null)
                {   // We should not have been called if a printer was missing
                    Log.Debug("ConfigManager: createQueues, Printer not found, {0}", queue.signId);
                    continue;
                }
                createQueueInfo info = null;
                if (OperatingSystem.IsMacOS())
                {
                    // PRINTERCONFIG --- note that we do not call driverpath, os, hash, sha256Hash or testpage that we have done for IPP-based Windows printing.
                    // getPrinterConfiguration is usually null, but we we'll call it just in case.
                    //
                    info = new createQueueInfo(queue.name, queue.driverInfo, null);
                    info.driverpath = null;
                    info.os = null;
                    info.configuration = DriverProfiler.getMacPrinterConfiguration(queue.name); // The unmodified queue.name - here is consistent with Windows code that doesn't care about the user-controlled Windows printer name
                }

                if (OperatingSystem.IsWindows())
                {
                    // Calculate SHA-256 hash of .ppd or .xml
                    string hash = null;

                    // The last path part decides the hash: files whose names start with "prn" get
                    // no hash, and others are hashed as a .ppd or .xml driver file.
                    string[] driverParts = queue.driverInfo.driverpath.Split(new string[] { "\\" }, StringSplitOptions.None);
                    if (!driverParts.Last().StartsWith("prn"))     // == It is a .ppd or .xml
                        hash = UploadDriverWinNew.getHash(queue.driverInfo.driverpath);
                    info = new createQueueInfo(queue.name, queue.driverInfo, hash);

                    if (info.configuration == null)
                    {   // Add .json data
                        info.configuration = DriverProfiler.getPrinterConfiguration(queue.name, queue.driverInfo.name, driverParts.Last(), queue.driverInfo.version);
                    }
                }

                //
                // Call web service
                //
                Log.Debug("ConfigManager: createQueues, QName: {0}, DName: {1}, vers: {2}, inf: {3}, hash: {4}, conf: {5}", queue.name, info.drivername, info.version, info.driverpath, info.sha256Hash, info.configuration == null ? -1 : info.configuration.Length);

                // OK, we have a config. Serialize to JSON and send to WS
                string JSON = JsonConvert.SerializeObject(info);
                // A POST to the printer's queues endpoint; an empty body is the failure sign and
                // stops the whole batch.
                ServerComm.srvResponse rsp = ServerComm.srvComm(printer.ID + "/queues", false, false, "", JSON, true, "POST");

                if (string.IsNullOrEmpty(rsp.JSON))
                {
                    Log.Error("ConfigManager: createQueues Error, name: {0}, driver: {1}", queue.name, queue.driverInfo.name);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Create direct printing queue pair and check for any queues for migration
        /// </summary>
        /// <param name="overrideNetwork"></param>
        /// <returns></returns>
        private DefaultValues.ErrorCodes migrateQueues(bool overrideNetwork)
        {
            // Do not create or modify queues on a server machine.
            if (Win32Utils.IsServer())
            {
                Log.Debug("ConfigManager: No migration, This is a server");
                return DefaultValues.ErrorCodes.ServerFailure;
            }

            var queues = new List<PrinterDetails>();
            foreach (var queue in PrinterInfoUtils.getQueues())
            {
                if (queue.printer == null)
                {
                    Log.Error("ConfigManager: migrateQueues, Print queue [{0}, {1}], does not have a printer", queue.name, queue.ID);
                    continue;
                }

                // Mobile queues and temporary "PRINTER_TMP" queues are never migrated.
                if (queue.printer.type == PrinterInformation.printerType.mobile || queue.name.StartsWith("PRINTER_TMP"))
                    continue;

                queues.Add(new PrinterDetails(queue));
            }

            Log.Debug("ConfigManager: migrateQueues, Have {0} queues", queues.Count);

            // Filter queues - only take the ones who is explicitly/env/original networkIDs still valid
            var result = new List<PrinterDetails>();
            foreach (var nwId in WSConfigInfo.nwGetUids())
            {
                // Contains matches one network ID against the queue's networkID string, so a queue
                // listed for several networks is picked for each matching network.
                List<PrinterDetails> plist = queues.FindAll(q => { return q.networkID != null && q.networkID.Contains(nwId); });
                // After a tenant switch, networks with no queues are skipped, so other tenants'
                // queues are not migrated.
                if (plist.Count() == 0)      // Cross tenant reinit, should be no migration of queues not belonging to the new tenant.
                    continue;

                // We are only allowed to do the actual conversion if we are home or if it is forced.
                // Use NwOverride value from network object, fallback to client migrate option
                if (!overrideNetwork)
                {
                    bool? networkOverride = WSConfigInfo.nwGetNetworkConvert(nwId);
                    // Per-network setting wins: false blocks migration, null falls back to the
                    // client option, and true allows it.
                    if (networkOverride == false || (networkOverride == null && !ConfigInfoUtils.getConfiguration().clientMigratePrintQueues))
                    {
                        continue;
                    }
                }

                foreach (var q in plist)
                {
                    result.Add(q);
                }
            }

            Log.Debug("ConfigManager: migrateQueues, After filtering, have {0} queues", result.Count);

            if (!running)
            {
                Log.Debug("ConfigManager: migrateQueues, early exit because of stopping");
                return DefaultValues.ErrorCodes.ServerFailure;
            }

            // if something to migrate
            if (result.Count() > 0)
            {
                bool updated = false;
                if (OperatingSystem.IsMacOS())
                {
                    updated = MacMigrate.doMigrate(
                        result,
                        ConfigInfoUtils.getConfiguration().clientChangePrintDriver);
                }
                if (OperatingSystem.IsWindows())
                {
                    // Compile our current list of all UI-specified share paths for all logged-in users
                    List<string> prtShares = new List<string>();
                    // Shares from all users are merged without duplicates so each share path is
                    // converted only once.
                    lock (t_allShares)
                    {
                        foreach (var share in t_allShares)
                        {
                            foreach (var prtShare in share.prtShares)
                            {
                                if (!prtShares.Contains(prtShare))
                                {
                                    prtShares.Add(prtShare);
                                }
                            }
                        }
                    }

                    // doMigrate gets the list by ref; after the call the list holds the shares
                    // that were converted.
                    updated = WindowsMigrate.doMigrate(
                        result,
                        ref prtShares,
                        ConfigInfoUtils.getConfiguration().clientChangePrintDriver,
                        shuttingDownEvent);

                    lock (t_allShares)
                    {
                        Log.Info("ConfigManager: Shares converted: {0}", prtShares.Count());
                        foreach (var share in t_allShares)
                        {
                            //
                            // Make a copy of the user list so that we can alter
                            // it while iterating through its iterator
                            //
                            List<string> tmpShares = new List<string>(share.prtShares);
                            // Iterates the original list while removing from the copy, so the loop
                            // is never changed while it runs.
                            foreach (var prtShare in share.prtShares)
                            {
                                if (prtShares.Contains(prtShare))
                                {
                                    //
                                    // Inform UI that this one prt share converted successfully since
                                    // the client may be able to perform additional actions that it
                                    // could not do before (like create a desktop icon, for example)
                                    //
                                    msgToUI(UIComm.UItasks.PRT_CONVERT_DONE, share.userName, prtShare);

                                    tmpShares.Remove(prtShare);
                                    updated = true;
                                }
                            }
                            //
                            // Copy possibly newly modified list back to original user list
                            //
                            share.prtShares = tmpShares;
                        }
                        //
                        // Flush out empty user entries
                        //
                        t_allShares = t_allShares.FindAll(s => { return s.prtShares != null && s.prtShares.Count() > 0; });
                    }
                }
                if (updated && updatePrinters != null)
                    updatePrinters();

                // NoError means there were queues to migrate, whether or not anything changed;
                // NoSetup means none matched.
                return DefaultValues.ErrorCodes.NoError;
            }

            return DefaultValues.ErrorCodes.NoSetup;
        }
        private void createAndMigrateQueues()
        {
            // Create queues
            List<PrinterInformation.PrinterDetails> queues = new List<PrinterDetails>();
            foreach (PrinterInformation.PrinterInfo q in PrinterInfoUtils.getPrinters())
            {
                // Only network printers on a network this machine is on are candidates for queue
                // creation.
                if (q.type == PrinterInformation.printerType.network && WSConfigInfo.nwFound(q.networkID))
                    queues.Add(new PrinterDetails(q));
            }

            if (queues.Count == 0)
                return;

            List<PrinterDetails> newQueues = null;
            if (OperatingSystem.IsMacOS())
            {
                newQueues = MacMigrate.doGetNewQueues(queues);
            }
            if (OperatingSystem.IsWindows())
            {
                //
                // On windows we create new queues as part of the print service startup, since it is the only place where we upload drivers.
                // Once this upload process is completed we will get a new evt which should trigger this method anyway, since the logged on user
                // might have changed as part of the upload process by uploading the driver in the context of that specific user.
                //
                newQueues = WindowsMigrate.doGetNewQueues(queues);
            }
            if (newQueues != null && newQueues.Count() > 0)
            {
                // The driver upload is started before queues are created, because new queues need
                // their drivers on the server.
                if (StartDriverUpload != null)
                    StartDriverUpload();
                if (createQueues(newQueues))   // Create new queues
                {
                    // After creation the printer list is fetched again so the new queues appear;
                    // migration waits for that later run.
                    EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.GetprinterList), true);
                    if (updatePrinters != null)
                        updatePrinters();
                }
            }
            else
                migrateQueues(false);
        }

        /// <summary>
        /// Check that the current network is registered as Airprint domain or not
        /// </summary>
        private static void testAndSetAirprint()
        {
            if (ConfigInfoUtils.getConfiguration().mobilePrint == true)
            {
                // Publishing needs mobile print on in the config, AirPrint not disabled, and a
                // network that allows publishing.
                if (WSConfigInfo.disableAirPrint == false && WSConfigInfo.nwPublish())
                {
                    if (Bonjour.IsBonjourAvailable())
                    {
                        // We should have bonjour publish for every visible mobile printer
                        List<QueueInfo> queues = PrinterInfoUtils.getNWFilteredQueues().FindAll(q => { return q.mobilePrint; });

                        // Get list of services already registered.
                        List<string> services = Bonjour.GetRegisteredBonjourServiceUIDs();

                        foreach (QueueInfo q in queues)
                        {
                            if (services.Exists(id => { return id.Equals(q.resId); }))
                            {   // It is already registered, we want to keep it so remove from list of unwanted services
                                // Services still wanted are removed from the list, so what remains
                                // at the end is what gets unregistered.
                                services.Remove(q.resId);
                            }
                            else
                            {   // It is not registered, we need to register it
                                Bonjour.RegisterBonjourService(q.name, q.resId, q.printer.location, DefaultValues.TenantID, DefaultValues.getResourceID(q.printer.ID), q.printer.colorSupport, q.printer.duplexSupport, ConfigInfoUtils.getConfiguration().airPrintHost, ConfigInfoUtils.getConfiguration().airPrintPort);
                            }
                        }

                        // Remove any remaining printers/services that are not wanted, since they do not belong to this tenant.
                        foreach (string unmatched_service in services)
                        {
                            Bonjour.UnregisterBonjourService(unmatched_service);
                        }
                    }
                }
                else
                {
                    // Make sure that we do not have AirPrint publishes
                    Bonjour.UnregisterAllBonjourServices();
                    // Unregisters everything without first checking, unlike the branch below.
                    return;
                }
            }
            else
            {
                // Make sure that we do not have AirPrint publishes (of any kind) if it is not activated in config.
                if (Bonjour.GetRegisteredBonjourServiceUIDs().Count() > 0)
                    Bonjour.UnregisterAllBonjourServices();
            }
        }
        /// <summary>
        /// Check that the installed print queues have the names given by the configuration, rename them otherwise
        /// </summary>
        /// <param name="installedQueues">Currently installed print queues</param>
        private bool testAndRename(List<QueueInfo> installedQueues)
        {
            Dictionary<string, string> rename = new Dictionary<string, string>(); // Old name / New name
            bool updated = false;

            foreach (QueueInfo queue in installedQueues)
            {
                if (!running)
                {
                    Log.Debug("ConfigManager: testAndRename, early exit because of stopping");
                    return false;
                }

                string signid = queue.printer.signId;
                string name = string.Empty;

                // Get queue info from manage
                QueueInfo q = PrinterInfoUtils.getQueues().Find(q1 => q1.resId.Equals(queue.resId));
                // Installed queues not in the tenant list are not renamed; autoDelete handles them
                // later.
                if (q == null)  // Queue possible removed ? or in another tennant ?
                {
                    Log.Info($"ConfigManager: Queue not found in configuration {queue.name}");
                    continue;
                }

                // Set new name
                if (queue.printer.type == printerType.workstation)
                {
                    // Listen to changes to host names
                    if (!q.name.Equals(queue.name))
                    {
                        rename[queue.name] = q.name;
                        Log.Info($"ConfigManager: change printer name(F) {queue.name}");
                    }
                }
                else
                {
                    switch (ConfigInfoUtils.getConfiguration().printqueueNameFormat)
                    {
                        case printerNameFormat.NetworkPrinterName:
                            name = signid + " " + q.name;
                            break;
                        case printerNameFormat.PrinterNameNetwork:
                            name = q.name + " " + signid;
                            break;
                        case printerNameFormat.PrinterName:
                            name = q.name;
                            break;
                    }
                    // Do not saturate
                    if (q.name.StartsWith(signid + " ") || q.name.EndsWith(" " + signid))
                        name = q.name;

                    // Compare with installed name
                    if (!name.Equals(queue.name))
                    {
                        rename[queue.name] = name;
                        Log.Info($"ConfigManager: change printer name(Q) {queue.name}, {name}");

                    }
                }
            }

            if (rename.Count() > 0)
            {
                updated = true;
                // Renames run under the installer lock so they do not overlap an install, removal
                // or registry check.
                lock (PrinterInstaller.Installer.syncRoot)
                {
                    // Rename printers
                    if (OperatingSystem.IsMacOS())
                    {
                        MacMigrate.doRenamePrinters(rename);
                    }
                    if (OperatingSystem.IsWindows())
                    {
                        WindowsMigrate.doRenameQueues(rename);
                    }
                }
            }

            return updated;
        }
        /// <summary>
        /// Check if we have queues configured on the server that we need to auto install
        /// </summary>
        /// <param name="installedQueues">Currently installed print queues</param>
        private bool autoInstall(List<QueueInfo> installedQueues)
        {
            bool updated = false;
            List<PrinterInformation.PrinterDetails> install = new List<PrinterDetails>();
            List<string> tenantGroups = UserInfoUtil.getAllUserGroups();
            List<string> localGroups = WSConfigInfo.WSGroups;
            bool networksExist = WSConfigInfo.nwExist();
            List<QueueInfo> autoInstallTmpList = new List<QueueInfo>();

            foreach (PrinterInformation.QueueInfo q in PrinterInfoUtils.getQueues())
            {
                //
                // If no group is specified every user use this queue, otherwise we check only groups (a queue may only be auto-installed by one method)
                //
                if (q.groups == null || q.groups.Count <= 0 || PrinterInfoUtils.isUserOrWSInGroupList(q.groups, tenantGroups, localGroups))
                {
                    // Group-based auto install comes first; the autoInstall flag is checked only
                    // if no install group matches.
                    if (q.autoInstallGroups != null && q.autoInstallGroups.Count > 0 
                        && PrinterInfoUtils.isUserOrWSInGroupList(q.autoInstallGroups, tenantGroups, localGroups))
                    {
                        autoInstallTmpList.Add(q);
                    }
                    else if (q.autoInstall == true)        /* auto install configured ? */
                    {
                        if (PrinterInfoUtils.isQueueGlobal(q))
                        {   // Global queues are always installed
                            autoInstallTmpList.Add(q);
                        }
                        else if (q.printer != null)
                        {   // We now know that this is not global queue, means queue is filtered per network id, test it
                            // A non-global queue with no networkID is installed anywhere;
                            // otherwise only on its own network.
                            if (string.IsNullOrEmpty(q.printer.networkID))
                                autoInstallTmpList.Add(q);
                            else if (networksExist && WSConfigInfo.nwFound(q.printer.networkID))
                                autoInstallTmpList.Add(q);
                        }
                    }
                }
            }

            //
            // We make a full copy of the queue array because we may not be able to update the local
            // array directly since it may be so large that it slows down the server processing thread significantly.
            //
            // This switch from local array to tmp array means we cannot rely on finding an order in which print queue
            // install was processed when the install was complete, but this "auto" thing is considered a secondary feature
            // which may be slower anyway, so the change is done.
            //

            Log.Debug("ConfigManager: autoInstall, Found {0} queues", autoInstallTmpList.Count());
            if (autoInstallTmpList.Count() == 0)
                return false;

            foreach (var queue in autoInstallTmpList)
            {
                // Without a known network, only global queues, queues with no printer, and
                // workstation queues pass.
                if (WSConfigInfo.nwExist() || queue.global == true || queue.printer == null || queue.printer.type == printerType.workstation)
                {
                    // In kiosk mode workstation queues are never installed; autoDelete also
                    // removes any already present.
                    if (DefaultValues.getKioskMode(false) && queue.printer != null && (queue.printer.type == printerType.workstation))
                    {
                        //
                        // This is a workstation printer, do not install in Kiosk mode
                        //
                        continue;
                    }
                    // Matched by resId, so a renamed queue that is already installed is not
                    // installed again.
                    if (!installedQueues.Exists(q => q.resId.Equals(queue.resId)))
                    {
                        PrinterInformation.PrinterDetails pq = new PrinterDetails(queue);
                        pq.selected = true;
                        pq.status = PrinterInformation.PrinterStatus.Success;
                        Log.Info($"ConfigManager: Install queue {queue.name} automatically");
                        install.Add(pq);
                    }
                }
            }

            if (install.Count > 0)
            {
                updated = true;
                PrinterInstaller.Installer workQ = new PrinterInstaller.Installer(-1);
                bool taskResult_HasSuccessfulInstall = false;
                ManualResetEvent taskFinishedEvent = new ManualResetEvent(false);

                // Done event is signalled in another thread and goes into the installer task
                workQ.DoneMessage += new PrinterInstaller.Installer.InstallMsgHandler(
                    (int handle, PrinterInstaller.Installer.instAction action, string JSON) =>
                    {
                        Log.Info($"ConfigManager: Done with the installations");

                        //
                        // Did any of these queues get installed successfully?
                        //
                        // We determine this by parsing the full JSON content which is being passed
                        // into this from the "Done" event coming from workQ.BeginInstall() below.
                        //
                        if (!string.IsNullOrEmpty(JSON))
                        {
                            try
                            {
                                var workRes = JsonConvert.DeserializeObject<PrinterDetails[]>(JSON);
                                foreach (var status in workRes)
                                {
                                    //
                                    // It is vitally important that we focus on successful installs here,
                                    // since other types of operations need the database to be up to date
                                    // in order to succeed.
                                    //
                                    if (status.status == PrinterInformation.PrinterStatus.Installed || status.status == PrinterInformation.PrinterStatus.Updated)
                                    {
                                        taskResult_HasSuccessfulInstall = true;
                                    }
                                }
                            }
                            catch (Exception)
                            { }
                        }
                        taskFinishedEvent.Set();
                    }
                );

                Log.Info($"ConfigManager: Starting installation of {install.Count} queues");
                workQ.BeginInstall(install.ToArray(), false);

                Log.Info($"ConfigManager: Waiting for installations to finish");
                // Waits on the shutdown event and the installer's done event together, so Stop
                // does not have to wait for a long install; index 0 means shutdown was signalled
                // first.
                if (WaitHandle.WaitAny(new WaitHandle[] { shuttingDownEvent, taskFinishedEvent }) == 0)
                {
                    Log.Debug("ConfigManager: autoInstall, Got signal to stop, cancelling ongoing installations");
                    workQ.Cancel();
                    Log.Debug("ConfigManager: autoInstall, Waiting for ongoing installations to stop (max 10 secs)");
                    // After Cancel the installer still has to raise DoneMessage; this waits up to
                    // 10 seconds for it so the worker does not run on while the service stops.
                    if (taskFinishedEvent.WaitOne(TimeSpan.FromMilliseconds(10000)) == false)
                        Log.Warning("ConfigManager: autoInstall, Ongoing installations did not stop in time");
                }
                else
                {
                    Log.Info($"ConfigManager: Installations finished");
                }

                if (taskResult_HasSuccessfulInstall)
                {
                    Log.Info($"ConfigManager: New print queue got installed, updating printers");
                    if (updatePrinters != null)
                        updatePrinters();
                }
                else
                {
                    Log.Warning($"ConfigManager: No new print queue was installed!");
                }
            }
            return updated;
        }

        private bool autoDelete(List<QueueInfo> installedQueues)
        {
            bool updated = false;
            List<PrinterInformation.PrinterDetails> removal = new List<PrinterInformation.PrinterDetails>();
            List<string> tenantGroups = UserInfoUtil.getAllUserGroups();
            List<string> localGroups = WSConfigInfo.WSGroups;

            foreach (var localQueue in installedQueues)
            {
                // Installed queues missing from the tenant list by resId are always removed.
                if (!PrinterInfoUtils.getQueues().Exists(q => localQueue.resId.Equals(q.resId)))
                {
                    // If this queue do not exist in the tenant anymore we remove it
                    // Remove it ..
                    PrinterInformation.PrinterDetails pq = new PrinterInformation.PrinterDetails(localQueue);
                    pq.selected = true;
                    pq.status = PrinterInformation.PrinterStatus.Removed;
                    Log.Info($"ConfigManager: Remove printer {localQueue.name} automatically");
                    removal.Add(pq);
                }
                else if (DefaultValues.getKioskMode(false) && localQueue.printer.type == printerType.workstation)
                {
                    //
                    // We are on a kiosk server and this is a workstation queue. It must be removed
                    // because it may have been migrated from a local full client before the kiosk
                    // status has been engaged, since we only migrated local workstation queues when
                    // did not have kiosk mode configured.
                    //
                    PrinterInformation.PrinterDetails pq = new PrinterInformation.PrinterDetails(localQueue);
                    pq.selected = true;
                    pq.status = PrinterInformation.PrinterStatus.Removed;
                    Log.Info($"ConfigManager: Kiosk: autoRemove printer {localQueue.name}");
                    removal.Add(pq);
                }
                else if (localQueue.autoRemove)
                {
                    // If this queue do not have global flag (can be used outside the network) and 
                    // we are no longer within this local queues network uid, remove it
                    if (WSConfigInfo.nwExist()
                        && string.IsNullOrEmpty(localQueue.printer.networkID) == false
                        && WSConfigInfo.nwFound(localQueue.printer.networkID) == false
                        && PrinterInfoUtils.isQueueGlobal(localQueue) == false)
                    {
                        //
                        // We are currently checking the list of auto remove queues which should not
                        // be removed automatically if they were installed because they are in the list of
                        // user groups or server network WS Groups that are defined at install time using WSGroup
                        //
                        if (PrinterInfoUtils.isUserOrWSInGroupList(localQueue.autoInstallGroups, tenantGroups, localGroups))
                        {
                            Log.Info($"ConfigManager: autoRemove of printer {localQueue.name} is skipped as it was installed by groups");
                            continue;
                        }

                        // Remove it ..
                        PrinterInformation.PrinterDetails pq = new PrinterInformation.PrinterDetails(localQueue);
                        pq.selected = true;
                        pq.status = PrinterInformation.PrinterStatus.Removed;
                        Log.Info($"ConfigManager: autoRemove printer {localQueue.name}");
                        removal.Add(pq);
                    }
                }
            }

            if (removal.Count() > 0)
            {
                updated = true;
                PrinterInstaller.Installer workQ = new PrinterInstaller.Installer(-1);
                ManualResetEvent taskFinishedEvent = new ManualResetEvent(false);

                //
                // Done event is signalled in another thread and goes into the installer task, triggering the taskFinishedEvent,
                // making it end in a timely manner when it is triggered.
                //
                workQ.DoneMessage += new PrinterInstaller.Installer.InstallMsgHandler(
                    (int handle, PrinterInstaller.Installer.instAction action, string JSON) =>
                    {
                        Log.Info($"ConfigManager: Done with the uninstallations");
                        taskFinishedEvent.Set();
                    }
                );

                Log.Info($"ConfigManager: Starting uninstallation of {removal.Count} queues");
                workQ.BeginRemove(removal.ToArray(), true);

                Log.Info($"ConfigManager: Waiting for uninstallations to finish");
                // Same shutdown handling as in autoInstall: index 0 is the shutdown event, then
                // the removal is cancelled and given up to 10 seconds to report done.
                if (WaitHandle.WaitAny(new WaitHandle[] { shuttingDownEvent, taskFinishedEvent }) == 0)
                {
                    Log.Debug("ConfigManager: autoRemove, Got signal to stop, cancelling ongoing uninstallations");
                    workQ.Cancel();
                    Log.Debug("ConfigManager: autoRemove, Waiting for ongoing uninstallations to stop (max 10 secs)");
                    if (taskFinishedEvent.WaitOne(TimeSpan.FromMilliseconds(10000)) == false)
                        Log.Warning("ConfigManager: autoRemove, Ongoing uninstallations did not stop in time");
                }
                else
                {
                    Log.Info($"ConfigManager: Uninstallations finished");
                }

                // Called whenever a removal batch was started, whether it finished or was
                // cancelled, because some queues may already be gone.
                if (updatePrinters != null)
                {
                    updatePrinters();
                }
            }
            return updated;
        }

        private static void testAndSetSecurePrintQueues(List<QueueInfo> installedQueues)
        {
            bool enableHttpPrint = DefaultValues.getHTTPPrintEnabled();
            // The first run compares against the value read at class load, so the handler fires
            // only on a real change since then.
            if (previousHttpPrintEnabledSettingValue != enableHttpPrint)
            {
                Log.Info("ConfigManager: Detected change of registry setting EnableHTTPPrint");
                previousHttpPrintEnabledSettingValue = enableHttpPrint;
                if (OnHttpPrintEnabledSettingChanged != null)
                {
                    OnHttpPrintEnabledSettingChanged();
                }
            }

            // HTTP printing (plain http on IppPrintPort, which WebSrv accepts once it is on) is
            // used only when it is on and the server certificate is trusted.
            bool httpPrintGetsUsed = enableHttpPrint && WSConfigInfo.WSServerCertIsTrusted;
                                                        // We only support secure printing when the server is trusted, which
                                                        // it isn't e.g. if https port 631 is blocked, or if the server cert
                                                        // is self-signed or otherwise bogus for some other reason.
            bool httpPrintQueuesFound = installedQueues.Exists(q => q.portName != null && q.portName.StartsWith($"https://localhost:{DefaultValues.WebServerSecurePort}", StringComparison.OrdinalIgnoreCase));
            bool ippPrintQueuesFound = installedQueues.Exists(q => q.portName != null && q.portName.StartsWith($"http://localhost:{DefaultValues.IppPrintPort}", StringComparison.OrdinalIgnoreCase));

            // Convert calls run only when queues on the other kind of port exist, so nothing is
            // done when all queues already match.
            if (httpPrintGetsUsed)
            {
                if (!httpPrintQueuesFound)
                    return;
                PrinterInfoUtils.ConvertHTTPSPrintQueues();
            }
            else  
            {
                if (!ippPrintQueuesFound)
                    return;
                PrinterInfoUtils.ConvertHTTPPrintQueues();
            }
        }
        private static void setDefaultQueues(List<QueueInfo> installedQueues)
        {
            List<QueueInfo> defaultQueues = installedQueues.FindAll(q => q.defaultQueueGroups != null && q.defaultQueueGroups.Count() > 0);

            Dictionary<string, UserInfo> users = UserInfoUtil.getAllUsers();
            List<string> localGroups = WSConfigInfo.WSGroups;

            //
            // deliver the list of network identification UIDs to the user interface
            // so that it may know whether or not this user is at home -- if the list
            // is empty he is at home (since the user interface has no other way of
            // knowing that he is at home), and if list is non-empty, it means he is
            // away From home and the user interface may choose to hide some form of
            // info which is not interesting while away from home.
            //
            string netIds = JsonConvert.SerializeObject(WSConfigInfo.nwGetUids());
            // msgToUI is called without a null check here, unlike elsewhere; a null delegate would
            // throw.
            msgToUI(UIComm.UItasks.ReCheck_printerlist, null, netIds);

            //
            // First check the machine groups
            //
            foreach (QueueInfo q in defaultQueues)
            {
                // The first machine group match sets the machine-wide default and ends the method,
                // so user defaults are not set.
                foreach (string g in q.defaultQueueGroups)
                {
                    if (localGroups.Contains(g))
                    {
                        msgToUI(UIComm.UItasks.DefaultQueue, null, q.resId);
                        Log.Debug("ConfigManager: SetDefaultQueue(PC), queue: {0}", q.name);
                        return;
                    }
                }
            }
            //
            // We only check tenant (user) default queue groups if the *machine* isn't supposed to have a default.
            // The reason for this is that the temporal user being used for cross-tenant operations will
            // lead to typical execution of this code, with a queue being passed to the machine since its
            // group matches the temporal logon user group, even though the mchine does have an actual
            // defaultQueueGroup itself which is the strongest desire in the device.
            //
            foreach (QueueInfo q in defaultQueues)
            {
                foreach (KeyValuePair<string, UserInfo> u in users)
                {
                    // Users with no groups are skipped; each user gets at most one default per
                    // queue, and a later queue can send another default.
                    if (u.Value.groups.Count() == 0)
                        continue;
                    foreach (string g in q.defaultQueueGroups)
                    {
                        if (u.Value.groups.Contains(g))
                        {
                            msgToUI(UIComm.UItasks.DefaultQueue, u.Key, q.resId);
                            Log.Debug("ConfigManager: SetDefaultQueue({0}), queue: {1}", u.Key, q.name);
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Timer event that trigger TestPrinters to run in the context of the service
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        public void TimeEvent(Object source, ElapsedEventArgs e)
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.TestPrinters), true);
        }
        public void backoffTimeEvent(Object source, ElapsedEventArgs e)
        {
            Log.Info("ConfigManager: Backoff timer event");
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.GetprinterList), true);
            // The timer is disabled only after the event is queued, so server loading stays
            // blocked until the retry is in the queue.
            backoffTimer.Enabled = false;
        }
        public void CopyUserProxySettingsTimerEvent(Object source, ElapsedEventArgs e)
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.CopyUserProxySettings), true);
        }
        public bool reInitializeConfiguration()
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.ReInitialize), true);
            return true;
        }
        /// <summary>
        /// Server is saying that there are new printers, update our table of tenant printer printers.
        /// Called from a RESTServer thread
        /// </summary>
        /// <param name="taskID"></param>
        /// <param name="cb"></param>
        /// <returns></returns>
        public bool getPrinterList(string taskID, Func<string, bool> cb)
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.GetprinterList, taskID, cb), true);
            return true;
        }
        public bool convertPrintQueues(string taskID, Func<string, DefaultValues.ErrorCodes, string, bool> cb)
        {
            // Passes false, unlike most enqueues, so each convert request with its own taskID gets
            // its own callback.
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.ConvertPrintQueues, taskID, cb), false);
            return true;
        }
        public bool testPrinters()
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.TestPrinters), true);
            return true;
        }
        public bool updatePrinterList()
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.GetprinterList), true);
            return true;
        }
        public bool updatePrinterListUI()
        {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.UpdateUIprinterList), true);
            return true;
        }
        /// <summary>
        /// Server want to notify us that a rsource has changed
        /// </summary>
        /// <param name="JSON">Resource header</param>
        public void updateResourceDetails(string JSON)
        {
            // Passes false, so each resource notice is handled; with no taskID the comparer would
            // otherwise treat them all as equal.
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.UpdateDetails, JSON), false);
        }
        /// <summary>
        /// Start the configuration synchronization service thread
        /// </summary>
        public void Start()
        {
            Log.Info("Starting Configuration Manager");
            // Reset before the thread starts so waits from a previous Stop do not end at once.
            shuttingDownEvent.Reset();
            ConfigSyncThread = new Thread(new ThreadStart(ConfigSyncRun))
            {
                Name = "ConfigSync Thread"
            };
            ConfigSyncThread.Start();
        }
        /// <summary>
        /// Stop the configuration synchronization service thread
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping Configuration Manager");
            // running is cleared before the event is set and the queue disposed, so every loop
            // sees the stop on its next check.
            running = false;
            shuttingDownEvent.Set();
            EvtQ.Dispose(true, ConfigSyncThread);
            Log.Info("Configuration Manager stopped");
        }
    }
}
