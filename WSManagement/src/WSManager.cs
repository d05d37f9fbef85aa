/*
 * Keeps this machine's workstation resource on the server in step with local state. It builds
 * snapshots of OS, client version, power state, adapters with their gateways, users and print
 * queues, then creates or tests the resource and PATCHes it when a snapshot differs from the
 * stored copy in currentWSData. All of this work runs on one thread that takes events from EvtQ,
 * looks up the next state and action in stateEvent, and runs that action; timers, OS address and
 * power callbacks, PDP packets and the public methods only enqueue events. Server replies become
 * further events, and when the server cannot be reached a cached reply matching the current
 * adapters is applied instead. setExternalRefs has to be called before Start.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Timers;
using System.Net.Sockets;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using Microsoft.Win32;

using Newtonsoft.Json;

using WSConfigurationInfo;
using ServerCommunication;
using SimpleLog;
using ConfigurationUtils;
using PixAuthenticationHandler;
using PixDefault;
using InstallerUtils;
using UserInformation;
using PixConfigSynchronization;
using JobManagement;
using TorrarioDiscover;
using ZalnoNix;

using HalClient.Net.Parser;
using PrinterInstaller;
using static PixDefault.DefaultValues;
using static ServerCommunication.ServerComm;
using UploadDrivers;
using System.Runtime.InteropServices;
using CompCommunication;
using DeviceManagement;
using StateController;
using StatisticalManager;
using PrinterInformation;


namespace WSManagement
{

    /// <summary>
    /// Apart from the constructor, currentWSData, currentState and PDPwss are written only by code
    /// reached from the action switch in WSManagerRun, so every change to them happens on the
    /// manager thread.
    /// </summary>
    public class WSManager
    {
        /// <summary>
        /// Static and shared by all instances; getWSSetup asks it for the workstation type and
        /// power state on every snapshot, so it has to be assigned before an instance is
        /// constructed.
        /// </summary>
        public static IWSManagerPlatformSpecific PlatformSpecificImplementation = null;

        /// <summary>
        /// Column index of stateEvent. currentState is never assigned before the loop starts, so it
        /// begins at S0, and each dequeued event moves it to the nextState of the matching table
        /// entry.
        /// </summary>
        private enum State
        {
            S0,
            S1,
            S2,
            S3,
            S4,
            S5
        };

        /// <summary>
        /// Chosen per event from stateEvent and dispatched by the switch in WSManagerRun. __ (value
        /// 99), A14 and A15 run nothing there, and A15 appears nowhere in the table.
        /// </summary>
        private enum Action
        {
            A1,
            A2,
            A3,
            A4,
            A5,
            A6,
            A7,
            A8,
            A9,
            A10,
            A11,
            A12,
            A13,
            A14,
            A15,
            A16,
            A17,
            A18,
            A19,
            A20,
            A21,
            A22,
            __ = 99,
        };

        /// <summary>
        /// One gateway ping outcome. Its public fields are what JsonConvert writes for each list
        /// entry in the JSON that checkNetwork returns.
        /// </summary>
        private class networkTestResult
        {
            public networkTestResult(string _ip, string _mac, ErrorCodes _result)
            {
                ip = _ip;
                mac = _mac;
                result = _result;
            }

            public string ip;
            public string mac;
            public ErrorCodes result;
        }

        /// <summary>
        /// One cell of stateEvent: the state to move to and the action to run when a given event
        /// arrives in a given state. The loop applies the move before it runs the action.
        /// </summary>
        private class StateTransition
        {
            public StateTransition(State _st, Action _act)
            {
                nextState = _st;
                action = _act;
            }
            public State nextState;
            public Action action;
        }

        /// <summary>
        /// Embed lists appended to workstation URLs. The create POST uses the shortest list, PATCH
        /// and GET add wsStateToken, and only testWS adds workstationPrintjobs, whose ids are then
        /// handed to the job manager.
        /// </summary>
        static string queryCreateString = "?embed=adapters,networks,queues";
        static string queryString = "?embed=adapters,networks,queues,wsStateToken";
        static string queryStringExt = queryString + ",workstationPrintjobs";
        /// <summary>
        /// Other workstations heard through PDP presence messages, one entry per workstation id.
        /// PDPHandleEvent adds and refreshes entries, but nothing in this class removes them.
        /// </summary>
        List<wsNetwork> PDPwss = new List<wsNetwork>();

        /// <summary>
        /// Set by Start before the thread begins and cleared by Stop. Every event source checks it
        /// before enqueuing, and the loop ends once it is false after finishing the current event.
        /// </summary>
        private bool running = false;
        private Thread WSManagerThread;
        private PixConfigSynchronization.ConfigSync cfg = null;

        private CompCommunication.CompCommServer srv = null;
        private Func<string, bool> proxyNetworkToken = null;
        private JobManagement.JobManager jm = null;
        private DeviceManagement.DeviceManager dm = null;
        /// <summary>
        /// Left at the default AutoReset of true, so it fires every PDPTimeout (120 000 ms) and
        /// enqueues PDPTimeout for as long as the manager runs.
        /// </summary>
        private System.Timers.Timer PDPTimer = new System.Timers.Timer();
        private int PDPTimeout = 120 * 1000;

        /// <summary>
        /// One-shot delay of 30 s, after which hystTimeoutEvent enqueues TestWS. testWSforUpdates
        /// and SendUpdateWS stop this timer, and hystRestart starts it again.
        /// </summary>
        private const int hystTimeout = 30 * 1000;

        /// <summary>
        /// Interval of the repeating macOS adapter poll, 30 000 ms. It is a double because
        /// Timer.Interval is a double.
        /// </summary>
        private double TestMacTimeout = 30 * 1000;
        /// <summary>
        /// Retry delays in ms handed to updateTimer. A5 always uses TestWSRetry (5 s); A4 uses
        /// CreateWSRetry (5 s) and A8 uses UpdateWSRetry (3 s) only when the failure event carries
        /// no positive backoff.
        /// </summary>
        private int TestWSRetry = 5 * 1000;
        private int CreateWSRetry = 5 * 1000;
        private int UpdateWSRetry = 3 * 1000;

        /// <summary>
        /// One-shot timer shared by every retry action. Whichever action calls startTimer last
        /// decides when the single Timeout event arrives.
        /// </summary>
        private System.Timers.Timer updateTimer = new System.Timers.Timer();
        private System.Timers.Timer hystTimer = new System.Timers.Timer();
        private System.Timers.Timer TestMacTimer = new System.Timers.Timer();
        /// <summary>
        /// Last adapter list that TestMacAdapters reported. It starts empty, so the first poll that
        /// finds any adapter sees a count change and queues UpdateWS.
        /// </summary>
        private List<NetworkUtils.AdapterParams> adapters = new List<NetworkUtils.AdapterParams>();

        State currentState;
        /// <summary>
        /// Reference copy that fresh snapshots are compared with. It is replaced by the
        /// constructor's local snapshot, by create and test replies, and by server or cached
        /// replies in handleWSResource.
        /// </summary>
        WSData currentWSData = new WSData();
        /// <summary>
        /// The only channel from other threads into the manager thread. EventComparer is handed to
        /// the queue to decide which two events count as the same.
        /// </summary>
        EventQueue<WSEvent> EvtQ = new EventQueue<WSEvent>(EventComparer);
        /// <summary>
        /// Holds earlier successful update replies keyed by adapter data. handleWSResponse and
        /// testWS look up a reply here by the current adapters when the server cannot be reached.
        /// </summary>
        WSProperties.NetworkCache networkCache;

        /// <summary>
        /// Builds an initial snapshot so the first comparison in testWSforUpdates has something to
        /// compare with. srv is still null at this point, so fillOutUsersAndQueues asks
        /// UserInfoUtil with an empty name list.
        /// </summary>
        public WSManager()
        {
            try
            {
                networkCache = new WSProperties.NetworkCache();
                currentWSData = getWSSetup();
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Constuctor, ex: {0}", e);
            }
        }

        /// <summary>
        /// Must run before Start. proxyNetworkToken is invoked without a null check after creates,
        /// tests and server updates, and cfg.testPrinters is called unguarded when the active
        /// adapter count changes. srv, jm and cfg are null-checked at their other uses.
        /// </summary>
        public void setExternalRefs(PixConfigSynchronization.ConfigSync _cfg, CompCommunication.CompCommServer _srv, 
            Func<string, bool> _proxySetToken, JobManagement.JobManager _jm, DeviceManagement.DeviceManager _dm)
        {
            cfg = _cfg;
            srv = _srv;
            proxyNetworkToken = _proxySetToken;
            jm = _jm;
            dm = _dm;
        }

        /// <summary>
        /// Stopping first resets the countdown, so a second call restarts the full interval instead
        /// of keeping the earlier deadline. AutoReset is false, so the timer fires once, and
        /// TimeEvent turns that into a Timeout event.
        /// </summary>
        private void startTimer(int timeout)
        {
            updateTimer.Stop();
            updateTimer.Interval = timeout;
            updateTimer.Start();
        }

        /// <summary>
        /// Returns true when two events count as the same: equal ids, or a TestWS and an UpdateWS
        /// in either order, so a pending test and a pending update match each other. What the queue
        /// does on a match is decided inside EventQueue.
        /// </summary>
        private static bool EventComparer(WSEvent newEvent, WSEvent oldEvent)
        {
            if (newEvent.ID == oldEvent.ID) return true;
            if (newEvent.ID == WSEvent.WSEventID.TestWS && oldEvent.ID == WSEvent.WSEventID.UpdateWS) return true;
            if (newEvent.ID == WSEvent.WSEventID.UpdateWS && oldEvent.ID == WSEvent.WSEventID.TestWS) return true;
            return false;
        }

        private void TestMacAdapters()
        {
            // Test if adaptaters has changed since last test
            if (OperatingSystem.IsMacOS())
            {
                // Starts as true, so every early return inside the try reaches the finally with a
                // send pending. Only getting through all the checks clears it.
                bool doSend = true;
                List<NetworkUtils.AdapterParams> final = NetworkUtils.NetworkInterfaces.getAdapters(false);
                SimpleLog.Log.Debug("WSManager: Test MAC adapter, old: {0}, new {1}", adapters.Count(), final.Count());
                try
                {
                    if (final.Count() != adapters.Count())
                    {
                        SimpleLog.Log.Debug("WSManager: Test MAC adapter, count, send event");
                        return;
                    }

                    // Now: All are equal
                    foreach (NetworkUtils.AdapterParams newAdap in final)
                    {
                        // MACs are compared with Equals, so a MAC that changes only in letter case
                        // counts as a new adapter.
                        NetworkUtils.AdapterParams oldAdap = adapters.Find(a => a.mac.Equals(newAdap.mac));
                        if (oldAdap == null)
                        {
                            SimpleLog.Log.Debug("WSManager: Test MAC adapter, mac, send event");
                            return;
                        }
                        foreach (System.Net.IPAddress addr in newAdap.ipV4)
                        {
                            // Find it...
                            bool found = false;
                            foreach (System.Net.IPAddress oldAddr in oldAdap.ipV4)
                            {
                                if (oldAddr.Equals(addr))
                                {
                                    found = true;
                                }
                            }
                            if (!found)
                            {
                                SimpleLog.Log.Debug("WSManager: Test MAC adapter, ip, {0}, {1}, send event", oldAdap.ipV4.Count(), newAdap.ipV4.Count());
                                return;
                            }
                        }
                    }
                    // It's all there - no send event
                    doSend = false;
                }
                finally
                {
                    if (doSend)
                    {
                        // The stored list changes only when an event is sent. A later poll is
                        // therefore compared with the last reported list, not with the last polled
                        // one.
                        adapters = final;
                        EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWS));
                    }
                }
            }
        }

        /// <summary>
        /// Thread body started by Start. It wires timers and callbacks, queues the first event, and
        /// then loops taking one event at a time: it moves currentState through stateEvent and runs
        /// the chosen action until running turns false, then unhooks. An exception from an action
        /// is logged, and the loop goes on with the next event.
        /// </summary>
        private void WSManagerRun()
        {
            SimpleLog.Log.Info("WSManager running");
            int pdp = 0;
            State oldState;
            Action action;

            // updateTimer and hystTimer are one-shot, so each retry or test delay fires once.
            // Their handlers run on thread-pool threads and only enqueue events.
            updateTimer.Elapsed += new ElapsedEventHandler(TimeEvent);
            updateTimer.AutoReset = false;
            hystTimer.AutoReset = false;
            hystTimer.Interval = hystTimeout;
            hystTimer.Elapsed += new ElapsedEventHandler(hystTimeoutEvent);
            PDPTimer.Elapsed += new ElapsedEventHandler(PDPTimeEvent);
            PDPTimer.Interval = PDPTimeout;
            PDPTimer.Start();
            SimpleLog.Log.Info("WSManager: Listening for IP address / Powermode changes.");

            // running is checked again before each group of subscriptions, so if Stop clears it
            // while the thread is starting, the remaining sources are not attached. The do-while
            // body still runs once.
            if (running)
            {
                if (OperatingSystem.IsMacOS())
                {
                    TestMacTimer.Elapsed += new ElapsedEventHandler(TestMacTimeEvent);
                    TestMacTimer.Interval = TestMacTimeout;
                    TestMacTimer.Start();
                }
            }
            if (running)
            {
                if (OperatingSystem.IsWindows())
                {
                    SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(PowerModeCallback);
                    NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);
                }
            }
            if (running)
                PDP.Register(PDPmessageReceived);
            if (running)
            {
                ConfigSync.tnWSEvent += tenantUpdate;
                ConfigSync.userDeletedEvent += userDeleted;
            }

            // An empty WSId means no resource is known, so the machine begins by creating one;
            // otherwise it first tests the stored id.
            if (String.IsNullOrEmpty(WSConfigInfo.WSId))
            {
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.CreateWS));
            }
            else
            {
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestWS));
            }

            do
            {
                try
                {
                    WSEvent evt = EvtQ.DeqEvent();
                    if (evt != null)
                    {
                        // Manage state
                        oldState = currentState;

                        // The row is the event id and the column is the current state. The state
                        // moves before the action runs, so any follow-up event an action queues is
                        // looked up against the new state. An id beyond the table's 22 rows throws
                        // IndexOutOfRangeException, which the catch below logs.
                        action = stateEvent[(int)evt.ID, (int)currentState].action;
                        currentState = stateEvent[(int)evt.ID, (int)currentState].nextState;
                        if (evt.ID == WSEvent.WSEventID.PDPDataRecieved)
                        {
                            // PDP traffic is logged once per 100 packets. pdp++ yields 0 on the
                            // first packet, so that packet is logged with pdpRX 1, and the next
                            // log comes on the 101st.
                            if (pdp++ % 100 == 0) SimpleLog.Log.Info("WSManager[{0}]: Event {1}, pdpRX: {2}, pdpWS: {3}", EvtQ.EventCount(), evt.ID, pdp, PDPwss.Count());
                        }
                        else
                        {
                            SimpleLog.Log.Info("WSManager[{0}]: Ev, St, act, next = [{1}, {2}, {3} => {4}]", EvtQ.EventCount(), evt.ID, oldState, action, currentState);
                        }
                        switch (action)
                        {
                            case Action.A1:
                                createWorkStation();
                                break;
                            case Action.A2:
                                testWS();
                                break;
                            case Action.A3:
                                testRF();
                                break;
                            case Action.A4:
                                // A positive backoffMs carried by the failure event takes
                                // precedence over the fixed CreateWSRetry of 5 s.
                                if (evt.backoffMs > 0)
                                    startTimer(evt.backoffMs);
                                else
                                    startTimer(CreateWSRetry);
                                break;
                            case Action.A5:
                                startTimer(TestWSRetry);
                                break;
                            case Action.A6:
                                // updateTimer is armed with WSManagerRetry before the test runs,
                                // so a Timeout follows even when testWSforUpdates returns early or
                                // throws.
                                startTimer(PixDefault.DefaultValues.WSManagerRetry);
                                testWSforUpdates();
                                break;
                            case Action.A7:
                                SendUpdateWS(evt);
                                break;
                            case Action.A8:
                                if (evt.backoffMs > 0)
                                    startTimer(evt.backoffMs);
                                else
                                    startTimer(UpdateWSRetry);
                                break;
                            case Action.A9:
                                // The stored id and network mapping are cleared before creating,
                                // so the new resource does not start from the old network
                                // assignments.
                                WSConfigInfo.WSId = String.Empty;
                                WSConfigInfo.nwClear();
                                createWorkStation();
                                break;
                            case Action.A10:
                                // Same as A7, except that updateTimer is first armed with
                                // WSManagerRetry.
                                startTimer(PixDefault.DefaultValues.WSManagerRetry);
                                SendUpdateWS(evt);
                                break;
                           case Action.A11:
                                testWSforUpdates();
                                break;
                            case Action.A12:
                                PDP.Send(PDP.discoverCommands.presence, null);
                                break;
                            case Action.A13:
                                PDPHandleEvent(evt);
                                break;
                            case Action.__:
                                break;
                            case Action.A14:
                                break;
                            case Action.A15:
                                break;
                            case Action.A16: // New network setting - Stat
                                WSManagerNewNetwork(evt);
                                break;
                            case Action.A17: // returns ErrorCodes CheckNetwork(string Id)
                                // checkNetwork is evaluated only as a callback argument, so
                                // without a callback the gateway pings are skipped entirely.
                                if (evt.taskCB != null)
                                    evt.taskCB(evt.taskId, checkNetwork(currentWSData), ErrorCodes.OK);
                                break;
                            case Action.A18: // returns ErrorCodes CheckNetwork(WS not found)
                                if (evt.taskCB != null)
                                {
                                    evt.taskCB(evt.taskId, null, ErrorCodes.NoWS);
                                }
                                break;
                            case Action.A19: // Update from server
                                handleWSResource(evt.JSON, false);
                                break;
                            case Action.A20: // Check for mac adapter change
                                TestMacAdapters();
                                break;
                            case Action.A21:
                                startTimer(PixDefault.DefaultValues.WSManagerRetry);
                                break;
                            case Action.A22: // configuration tenant changed
                                tenantChanged();
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("WSManager: ERROR, exeption: ", e); ;
                }
            } while (running);

            // Removing handlers through new delegate objects works because delegate removal
            // matches on target and method, not on the delegate instance.
            try
            {
                SimpleLog.Log.Info("WSManager: Stop timer, remove Listening for IP address / Powermode changes.");
                if (OperatingSystem.IsWindows())
                {
                    SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerModeCallback);
                    NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(AddressChangedCallback);
                }
                PDP.DeRegister(PDPmessageReceived);
                updateTimer.Elapsed -= new ElapsedEventHandler(TimeEvent);
                updateTimer.Stop();
                hystTimer.Elapsed -= new ElapsedEventHandler(hystTimeoutEvent);
                hystTimer.Stop();
                SimpleLog.Log.Info("WSManager stopped");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a fresh snapshot of this machine without calling ServerComm itself: OS and
        /// framework strings, client version, kiosk flag, machine name, type and power state,
        /// networks, users and queues. The constructor, createWorkStation, testWSforUpdates and
        /// SendUpdateWS call it, and each call also sets WSConfigInfo.WSName.
        /// </summary>
        public WSConfigurationInfo.WSData getWSSetup()
        {
            WSData data = new WSData();

            // Le me look for the OS string and the rest
            SimpleLog.Log.Info("WSManager: ProcessArchitecture: {0}", RuntimeInformation.ProcessArchitecture.ToString());
            SimpleLog.Log.Info("WSManager: OSArchitecture: {0}", RuntimeInformation.OSArchitecture.ToString());
            SimpleLog.Log.Info("WSManager: OSDescription: {0}", RuntimeInformation.OSDescription);

            data.operatingSystem = NetworkUtils.Win32Utils.GetOSVersion();

            SimpleLog.Log.Info("WSManager: .NET version = {0}", NetworkUtils.Win32Utils.GetDotNetVersion());
            if (OperatingSystem.IsWindows())
            {
                // The .NET Framework version is read only on Windows; other platforms send an
                // empty string.
                data.mostRecentDotNetFrameworkVersion = NetworkUtils.Win32Utils.GetInstalledDotNetFrameworkVersion().ToString();
                SimpleLog.Log.Info("WSManager: .NET Framework version = {0}", data.mostRecentDotNetFrameworkVersion);
            }
            else
            {
                data.mostRecentDotNetFrameworkVersion = String.Empty;
            }

            data.clientVersion = NetworkUtils.Win32Utils.getClientVersion();
            data.kiosk = PixDefault.DefaultValues.getKioskMode(false);
            SimpleLog.Log.Info("WSManager: using OS string: {0}", data.operatingSystem);
            if (DefaultValues.getKioskMode(false))
                SimpleLog.Log.Info("WSManager: Running Kiosk Client version: {0} on {1}", data.clientVersion, DefaultValues.MachineName());
            else
                SimpleLog.Log.Info("WSManager: Running Client version: {0} on {1}", data.clientVersion, DefaultValues.MachineName());

            // 'name': name that will be displayed later in Torrario Manager
            WSConfigInfo.WSName = DefaultValues.MachineName();
            data.name = DefaultValues.MachineName();

            WSData.WSType type;
            WSData.PowerState powerState;
            // Throws NullReferenceException if PlatformSpecificImplementation was not assigned; in
            // the constructor that is caught and logged, leaving currentWSData as an empty WSData.
            PlatformSpecificImplementation.GetWorkstationInfo(out type, out powerState);
            data.type = type;
            data.powerState = powerState;
            // getNetworks starts ping, arp and ipconfig work for each gateway it resolves, so the
            // time a snapshot takes grows with the number of adapters.
            getNetworks(data);
            fillOutUsersAndQueues(data);

            return data;
        }

        /// <summary>
        /// Runs a command without a shell and returns its whole standard output, or null if the
        /// process cannot be started or read. Standard error is not captured.
        /// </summary>
        private string runProcess(string cmd, string args)
        {
            string result = null;
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = cmd;
                    process.StartInfo.Arguments = args;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = false;
                    process.Start();
                    // Output is read to the end before WaitForExit, which keeps a child that fills
                    // the output pipe from blocking while it waits for a reader.
                    result = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Exception in runProcess({0}, {1}) {2}", cmd, args, e.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the SSID of the connected wireless network, read from the airport tool on macOS
        /// or from netsh on Windows, or an empty string when none is reported or the command fails.
        /// On any other platform it throws PlatformNotSupportedException before the try, so the
        /// exception reaches the caller.
        /// </summary>
        private string getWirelessSSID()
        {
            string cmd, args;
            string nw = String.Empty;

            if (OperatingSystem.IsMacOS())
            {
                cmd = "/System/Library/PrivateFrameworks/Apple80211.framework/Versions/Current/Resources/airport";
                args = "-I";
            }
            else if (OperatingSystem.IsWindows())
            {
                cmd = "netsh";
                args = "wlan show interfaces";
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            try
            {
                string result = runProcess(cmd, args);
                if (!string.IsNullOrEmpty(result))
                {
                    string[] output = result.Split('\n');
                    foreach (string line in output)
                    {
                        if (!String.IsNullOrEmpty(line) && line.Contains("SSID"))
                        {
                            SimpleLog.Log.Debug("WSManager: Wireless: {0}", line.TrimEnd(' ', '\r', '\n', '\t'));
                            // A space must sit directly before SSID, so BSSID lines are passed
                            // over. Example: '    SSID                   : Lab' matches, and the
                            // text after the first colon, trimmed, gives 'Lab'.
                            Regex r = new Regex(@"( *? SSID)( *?:)");
                            var m = r.Match(line);
                            if (m.Success)
                            {
                                nw = line.Substring(line.IndexOf(':') + 1);
                                nw = nw.TrimStart(' ').TrimEnd(' ', '\r', '\n', '\t');
                                break;
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Internal error in process(SSID) {0}", e.Message);
            }
            return nw;
        }

        private string checkNetwork(WSData data)
        {
            Dictionary<string, List<networkTestResult>> results = new Dictionary<string, List<networkTestResult>>();
            Pinger p = new Pinger();
            foreach (srvNetwork network in data.networks)
            {
                string nwId = PixDefault.DefaultValues.getResourceID(network.URL);
                List<networkTestResult> tests = new List<networkTestResult>();
                foreach (networkValues gateway in network.gateways)
                {
                    if (IPAddress.TryParse(gateway.ip, out IPAddress ip))
                    {
                        PixDefault.DefaultValues.ErrorCodes result = p.doPing(ip, 2000);
                        networkTestResult ntr = new networkTestResult(gateway.ip, gateway.mac, result);
                        tests.Add(ntr);
                    }
                }
                // When two networks share a resource id, the first one's results are kept and the
                // later list is dropped.
                if (!results.ContainsKey(nwId))
                {
                    results.Add(nwId, tests);
                }
            }
            return JsonConvert.SerializeObject(results);
        }

        /// <summary>
        /// Normalises an arp MAC. Each group split on sep is uppercased, a one-character group gets
        /// a leading zero, and the groups are joined with no separator. Example with ':':
        /// 'a:1b:c:2d:e:f' becomes '0A1B0C2D0E0F'. An empty group between two separators becomes
        /// '0'.
        /// </summary>
        private string makeMac(string mac, char sep)
        {
            string macAddress = String.Empty;
            foreach (string grp in mac.Split(sep))
            {
                if (grp.Length < 2)
                    macAddress += "0" + grp.ToUpper();
                else
                    macAddress += grp.ToUpper();
            }
            return macAddress;
        }

        /// <summary>
        /// Resolves an IPv4 address to a MAC through the system ARP table. It returns an empty
        /// string when arp gives no output, no line matches, or no word on the line contains the
        /// separator. Other platforms throw PlatformNotSupportedException before the try.
        /// </summary>
        private string getMACofIPAddress(string ip, List<IPAddress> ipv4s)
        {
            string arguments;
            string macAddress = String.Empty;
            string matchString;
            char sep;

            // The ping makes the OS resolve the address first, so arp has an entry to report even
            // for a host not contacted recently.
            List<string> ips = new List<string>() { ip };
            Pinger p = new Pinger();
            p.doPing(ips, false, 1000, 32);

            if (OperatingSystem.IsMacOS())
            {
                arguments = "-na";
                matchString = "(" + ip + ")";
                sep = ':';
            }
            else if (OperatingSystem.IsWindows())
            {
                if (ipv4s.Count > 1)
                {
                    arguments = String.Format("-a {0}", ip);
                }
                else
                {
                    arguments = String.Format("-a {0} -N {1}", ip, ipv4s.First().ToString());
                }
                // Windows arp follows the address with spaces, hence the trailing space. Unless
                // ipv4s holds more than one address, -N pins the query to the interface of its
                // first entry.
                matchString = ip + " ";
                sep = '-';
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
            try
            {
                string result = runProcess("arp", arguments);
                if (!string.IsNullOrEmpty(result))
                {
                    SimpleLog.Log.Debug("WSManager: Arp response: {0}", result);
                    string[] lines = result.Split('\n');
                    string matchLine = null;
                    if (lines != null && lines.Count() > 0)
                        matchLine = lines.FirstOrDefault(l => l.Contains(matchString));
                    SimpleLog.Log.Debug("WSManager: Found {0} lines. Line: {1}", lines != null ? lines.Count() : -1, matchLine);
                    if (!String.IsNullOrEmpty(matchLine))
                    {
                        // Split it by space, find "-" / ":" - for now take the first
                        string[] words = matchLine.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words != null && words.Count() > 0)
                        {
                            // On macOS the '(ip)' word of an IPv4 entry has no colon, and on
                            // Windows the address has no dash, so the first word holding the
                            // separator is the MAC.
                            foreach (string words1 in words)
                            {
                                if (words1.Contains(sep))
                                {
                                    // Found it, format: xx:xx:xx:xx:xx:xx (No matter of OS), xx-xx-xx-xx-xx-xx  
                                    macAddress = makeMac(words1, sep);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    SimpleLog.Log.Error("WSManager: No data received from arp");
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Internal error in process(MAC) {0}", e.Message);
            }
            return macAddress;
        }

        /// <summary>
        /// Asks macOS ipconfig getoption for one DHCP option of an adapter (getNetworks asks for
        /// 'router') and parses the trimmed output into a NetworkAddress. Empty output or an
        /// exception leaves the empty NetworkAddress created first, and the caller checks getIPs on
        /// it.
        /// </summary>
        private NetworkUtils.NetworkAddress getMacNetworkIP(string adapter, string type)
        {
            NetworkUtils.NetworkAddress addr = new NetworkUtils.NetworkAddress();

            string arguments = String.Format("getoption {0} {1}", adapter, type);
            SimpleLog.Log.Debug("WSManager: getting Network IP");
            try
            {
                string result = runProcess("ipconfig", arguments);
                SimpleLog.Log.Debug("WSManager: getting Network process exit");
                if (!String.IsNullOrEmpty(result))
                {
                    result = result.TrimStart(' ').TrimEnd(' ', '\n');
                    addr = new NetworkUtils.NetworkAddress(result);
                    return addr;
                }
                SimpleLog.Log.Debug("WSManager: getting Network Address, Empty response");
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Internal error in process(MacIp) {0}", e.Message);
            }
            return addr;
        }

        /// <summary>
        /// Reduces an address collection to one networkValues entry. The exact runtime type picks
        /// how addresses are read, and any other type leaves both lists empty, so nw comes back
        /// untouched. ipv4s is passed on only to steer the arp lookup.
        /// </summary>
        private networkValues doMakeNetworkSetting(object coll, List<IPAddress> ipv4s)
        {
            NetworkUtils.NetworkAddress network = new NetworkUtils.NetworkAddress();
            networkValues nw = new networkValues();
            List<IPAddress> ipv4 = new List<IPAddress>();
            List<IPAddress> ipv6 = new List<IPAddress>();

            // A GetType comparison matches only that exact class, not a subclass.
            if (coll.GetType() == typeof(IPAddressCollection))
            {
                IEnumerable<IPAddress> res = ((IPAddressCollection)coll).Where(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (res != null)
                    ipv4 = res.ToList();
                res = ((IPAddressCollection)coll).Where(a => a.AddressFamily == AddressFamily.InterNetworkV6);
                if (res != null)
                    ipv6 = res.ToList();
            }

            if (coll.GetType() == typeof(GatewayIPAddressInformationCollection))
            {
                IEnumerable<GatewayIPAddressInformation> res = ((GatewayIPAddressInformationCollection)coll).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (res != null)
                {
                    foreach (GatewayIPAddressInformation address in res)
                        ipv4.Add(address.Address);
                }
                res = ((GatewayIPAddressInformationCollection)coll).Where(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
                if (res != null)
                {
                    foreach (GatewayIPAddressInformation address in res)
                        ipv6.Add(address.Address);
                }
            }

            // IPv4 wins over IPv6. Each IPv4 address is tried until arp yields a MAC; if none
            // does, nw.ip keeps the last address tried and no MAC is set.
            if (ipv4 != null && ipv4.Count() > 0)
            {
                foreach (IPAddress address in ipv4)
                {
                    SimpleLog.Log.Debug("WSManager: Checking IPv4 gateway {0}", address.ToString());
                    network = new NetworkUtils.NetworkAddress(address);   // Makes from what - to what numbers from the bits
                    nw.ip = network.getIPs()[0].ToString();
                    if (!string.IsNullOrEmpty(nw.ip))
                    {
                        // Look up IP to get the "arp information"
                        string mac = getMACofIPAddress(nw.ip, ipv4s);
                        if (!String.IsNullOrEmpty(mac))
                        {
                            SimpleLog.Log.Debug("WSManager: Found MAC of {0} : {1} ", address.ToString(), mac);
                            nw.mac = mac;
                            break;  // All done
                        }
                    }
                }
            }
            else if (ipv6 != null && ipv6.Count() > 0)
            {
                foreach (IPAddress address in ipv6)
                {
                    SimpleLog.Log.Debug("WSManager: Checking IPv6 gateway {0}", address.ToString());
                    network = new NetworkUtils.NetworkAddress(address);   // Makes from what - to what numbers from the bits
                    nw.ip = network.getIPs()[0].ToString();
                    // IPv6 is used only when there is no IPv4 at all, and it gets no MAC lookup;
                    // the unspecified address '::' counts as no address, so the loop moves on to
                    // the next one.
                    if (nw.ip.Equals("::"))
                    {
                        // Replace with empty address
                        nw.ip = String.Empty;
                    }
                    if (!string.IsNullOrEmpty(nw.ip))
                    {
                        SimpleLog.Log.Debug("WSManager: Found IP of {0} : {1} ", address.ToString(), nw.ip);
                        break;  // All done
                    }
                }
            }
            return nw;
        }

        /// <summary>
        /// Fills data's SSID, adapter list with gateways, active adapter count, local MACs, address
        /// list and DNS suffixes. An adapter is reported only if it has a MAC and a gateway ip is
        /// found for it: from its gateway list, from ipconfig on macOS, or from the fixed values
        /// given to Windows Wwanpp adapters.
        /// </summary>
        private void getNetworks(WSData data)
        {
            List<IPAddress> ipV4 = new List<IPAddress>();
            List<IPAddress> ipV6 = new List<IPAddress>();
            List<string> DNSsuffixes = new List<string>();
            network nw = new network();

            nw.ssid = getWirelessSSID();
            // This local list hides the adapters field, so taking a snapshot does not change what
            // TestMacAdapters compares with.
            List<NetworkUtils.AdapterParams> adapters = NetworkUtils.NetworkInterfaces.getAdapters(true);
            data.noActiveAdapters = NetworkUtils.NetworkInterfaces.getActiveAdaptersCount();
            data.localMacAddresses = NetworkUtils.NetworkInterfaces.getLocalMacAddresses();
            SimpleLog.Log.Debug("WSManager: localMacAddresses={0}", string.Join(",", data.localMacAddresses));

            // Loop all adapters.
            foreach (NetworkUtils.AdapterParams adap in adapters)
            {
                if (String.IsNullOrEmpty(adap.mac))
                {
                    SimpleLog.Log.Error("WSManager: No MAC on interface. Skipping adapter: {0}", adap.adapter.Name);
                    continue; // Shouldn't be a problem - No mac - no way of finding the systems
                }
                // ipV4 grows as the loop goes, so the gateway lookup for an adapter sees the
                // addresses of this adapter and the earlier ones. While only one address has been
                // collected, Windows arp is pinned to that interface.
                ipV4.AddRange(adap.ipV4);
                ipV6.AddRange(adap.ipV6);
                IPInterfaceProperties prop = adap.adapter.GetIPProperties();
                if (!String.IsNullOrEmpty(prop.DnsSuffix))
                {
                    DNSsuffixes.Add(prop.DnsSuffix);
                }
                NetworkUtils.NetworkAddress network = new NetworkUtils.NetworkAddress();

                networkInterface nwInterface = new networkInterface();
                nwInterface.mac = adap.mac;
                if (adap.ipV4.Count() > 0)
                    nwInterface.ipv4Address = adap.ipV4.First().ToString();
                if (adap.ipV6.Count() > 0)
                    nwInterface.ipv6Address = adap.ipV6.First().ToString();
                if (!String.IsNullOrEmpty(adap.adapter.Id))
                    nwInterface.id = adap.adapter.Id;

                // Gateways come from the adapter's IP properties first; macOS asks ipconfig only
                // when that list is empty.
                GatewayIPAddressInformationCollection gateWayIps = prop.GatewayAddresses;
                if (gateWayIps != null && gateWayIps.Count() > 0)
                {
                    SimpleLog.Log.Debug("WSManager: getting Network");
                    nwInterface.gateway = doMakeNetworkSetting(gateWayIps, ipV4);
                    SimpleLog.Log.Debug("WSManager: getting Network done ");
                }
                else
                {
                    if (OperatingSystem.IsMacOS())
                    {
                        // Not found via crawling - do the system call on MAC OS X
                        SimpleLog.Log.Debug("WSManager: getting NetworkIP MAC");

                        NetworkUtils.NetworkAddress ip = getMacNetworkIP(adap.adapter.Name, "router");
                        SimpleLog.Log.Debug("WSManager: getting NetworkIP MAC done");

                        if (ip.getIPs().Count() > 0)
                        {
                            nwInterface.gateway.ip = ip.getIPs()[0].ToString();
                            nwInterface.gateway.mac = getMACofIPAddress(nwInterface.gateway.ip, ipV4);
                        }
                    }
                    // Without a gateway ip, a Wwanpp adapter would be dropped by the check below,
                    // so fixed ip and MAC values are assigned to keep it in the adapter list.
                    if (OperatingSystem.IsWindows() && adap.adapter.NetworkInterfaceType == NetworkInterfaceType.Wwanpp)
                    {
                        // Lie to the server
                        SimpleLog.Log.Debug("WSManager: Assigning default gateway to Wwanpp interface");
                        // Assign something
                        nwInterface.gateway.ip = "1.2.3.4";
                        nwInterface.gateway.mac = "000000000000";
                    }
                }
                // An adapter with no gateway ip is left out of networking.adapters, which is the
                // list that createNetwork, testWSforUpdates and the network cache work from.
                if (!String.IsNullOrEmpty(nwInterface.gateway.ip))
                    nw.adapters.Add(nwInterface);
            }
            // Move it into the list of data
            List<string> ips = new List<string>();
            // ips holds the host name first when one is found, then every IPv4 address, then every
            // IPv6 address of the adapters that had a MAC. It stays empty when those adapters have
            // no addresses, and SendUpdateWS then skips the PATCH.
            if (ipV4.Count > 0 || ipV6.Count > 0)
            {
                try
                {
                    string host_name = string.Empty;

                    if (OperatingSystem.IsMacOS())
                    {
                        SimpleLog.Log.Debug("WSManager: getting hostname");
                        host_name = NetworkUtils.MacDNS.MACGetHostName();
                        SimpleLog.Log.Debug("WSManager: getting hostname, name = {0}", host_name);
                    }

                    if (OperatingSystem.IsWindows())
                    {
                        IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
                        if (entry != null)
                        {
                            host_name = entry.HostName;
                        }
                    }

                    if (!string.IsNullOrEmpty(host_name))
                    {
                        ips.Add(host_name);
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("WSManager: Getting hostname failed", e);
                }
                foreach (IPAddress adress in ipV4)
                {
                    ips.Add(adress.ToString());
                }
                foreach (IPAddress adress in ipV6)
                {
                    ips.Add(adress.ToString());
                }
            }
            data.ipAddresses = ips;
            data.DNSSuffixes = DNSsuffixes;
            data.networking = nw;

            SimpleLog.Log.Debug("WSManager: Exit getNetworks");
            return;
        }

        /// <summary>
        /// Adds one wsQueues for each queue that has driverInfo, tagged with the managed flag;
        /// queues without driverInfo are skipped. A queue without a printer is logged but still
        /// added, without a printerId. The driver hash is empty on macOS; on Windows it is getHash
        /// of the driver path, or empty when there is no path.
        /// </summary>
        private void fillQueues(WSData data, List<QueueInfo> queues, bool managed)
        {
            SimpleLog.Log.Debug("WSManager: fillQueues, qC: {0}", queues.Count());
            foreach (QueueInfo queue in queues)
            {
                if (queue.printer == null)
                {
                    SimpleLog.Log.Error("WSManager: fillQueues, q: {0}, no Printer", queue.name);
                }
                if (queue.driverInfo != null)
                {
                    wsQueues q = new wsQueues();
                    q.managed = managed;
                    q.name = queue.name;
                    if (queue.printer != null)
                        q.printerId = DefaultValues.getResourceID(queue.printer.ID);
                    q.queueId = queue.resId;
                    if (queue.driverInfo != null)
                    {
                        q.driverInfo.name = queue.driverInfo.name;
                        q.driverInfo.version = queue.driverInfo.version;
                        q.driverInfo.path = queue.driverInfo.driverpath;
                        if (OperatingSystem.IsMacOS())
                        {
                            q.driverInfo.hash = String.Empty;
                        }
                        if (OperatingSystem.IsWindows())
                        {
                            if (!String.IsNullOrEmpty(queue.driverInfo.driverpath))
                                q.driverInfo.hash = UploadDriverWinNew.getHash(queue.driverInfo.driverpath);
                            else
                                q.driverInfo.hash = String.Empty;
                        }
                    }
                    data.queues.Add(q);
                }
            }
        }

        /// <summary>
        /// Replaces data's user ids and queues. User names come from srv (none while srv is null),
        /// and only users with a Uri are kept, as resource ids. Queues are the installed managed
        /// ones followed by the unmanaged ones from the platform's migrate helper, and other
        /// platforms throw PlatformNotSupportedException. Clearing first keeps repeated calls on
        /// the same object from duplicating entries.
        /// </summary>
        private void fillOutUsersAndQueues(WSConfigurationInfo.WSData data)
        {
            List<string> userNames = new List<string>();

            // Users on this computer
            if (srv != null)
                userNames = srv.getUserNames();

            Dictionary<string, UserInfo> allUsers = UserInfoUtil.getAllUsers(userNames);

            data.userIds.Clear();
            foreach (var user in allUsers)
            {
                if (!String.IsNullOrEmpty(user.Value.Uri))
                    data.userIds.Add(DefaultValues.getResourceID(user.Value.Uri));
            }

            List<QueueInfo> queuesM = PrinterInfoUtils.getInstalledQueues();

            List<QueueInfo> queuesU;
            if (OperatingSystem.IsMacOS())
            {
                queuesU = MacMigrate.doGetUnmanagedQueues();
            }
            else if (OperatingSystem.IsWindows())
            {
                queuesU = WindowsMigrate.doGetUnmanagedQueues();
            }
            else
            {
                throw new PlatformNotSupportedException();
            }

            data.queues.Clear();
            fillQueues(data, queuesM, true);
            fillQueues(data, queuesU, false);

            SimpleLog.Log.Info("WSManager: Fill user / printers. [{0}, ({1}, {2})]", data.userIds.Count(), queuesM.Count(), queuesU.Count());
        }

        /// <summary>
        /// Queues ClientRFOK at once when GetRT already returns a value. Otherwise it asks the
        /// server for a client RF, queuing ClientRFOK on HTTP 200 and ClientRFNotOK on any other
        /// status.
        /// </summary>
        private void testRF()
        {
            if (!String.IsNullOrEmpty(PixAuthHandler.GetRT()))
            {
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.ClientRFOK));
            }
            else
            {
                if (ServerComm.srvGetClientRF() != System.Net.HttpStatusCode.OK)
                {
                    SimpleLog.Log.Error("WSManager: Not able to create client RF");
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.ClientRFNotOK));
                }
                else
                {
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.ClientRFOK));
                }
            }
        }

        /// <summary>
        /// True when any configured homeOfficeGroup is among this workstation's groups; an empty
        /// configured list gives false. Example: workstation groups [g1, g2] with configured [g2]
        /// gives true.
        /// </summary>
        private bool homeOfficeEnabled()
        {
            List<string> wsGroups = WSConfigInfo.WSGroups;
            List<string> cfgGroups = ConfigInfoUtils.getConfiguration().homeOfficeGroup;

            foreach (string group in cfgGroups)
            {
                if (wsGroups.Contains(group))
                {
                    return true;
                }
            }
            return false;
        }

        private void testAndCreateNetworkAndPrinters(WSData data)
        {
            if (homeOfficeEnabled())
            {
                string nwId = null;

                // Create network ?
                if (!WSConfigInfo.nwExist())
                {
                    SimpleLog.Log.Info("WSManager: HomeOffice, Test and Create network / printers");
                    string name = String.Format("{0}@home", data.name);
                    srvNetwork network = createNetwork(name, data);
                    if (network == null)
                    {
                        SimpleLog.Log.Info("WSManager: HomeOffice, Test and Create network / printers, No Network");
                        return;
                    }
                    nwId = DefaultValues.getResourceID(network.URL);
                }
                else
                {
                    // nwHomeOffice can give null or empty, and in that case no printers are
                    // probed.
                    nwId = WSConfigInfo.nwHomeOffice();
                }

                if (!String.IsNullOrEmpty(nwId))
                {
                    Probe probe = new Probe();
                    Probe.resultProbe probePrinters = probe.probeMainWS(dm, null);
                    if (probePrinters.prts.Count() > 0)
                    {
                        foreach (Probe.probePrinter prt in probePrinters.prts)
                        {
                            string org = ConfigInfoUtils.getTenantName();
                            // Example: printer 'Hall' with model 'X1' in tenant 'T1' becomes
                            // 'HallX1 (T1)', and each of its queues, such as 'q', becomes 'q
                            // (T1)'.
                            prt.printerName = prt.printerName + prt.model + " (" + org + ")";
                            prt.networkUid = DefaultValues.getResourceID(nwId);
                            prt.homeOffice = true;
                            foreach (Probe.probeQueue queue in prt.queues)
                            {
                                queue.name = queue.name + " (" + org + ")";
                            }
                        }
                        string postData = JsonConvert.SerializeObject(probePrinters.prts);
                        ServerComm.srvResponse response = ServerComm.srvComm(
                            ConfigInfoUtils.getConfiguration().Printers + "?list",
                            false, false, null, postData, true, "POST", null, patchContent.patch);

                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            SimpleLog.Log.Info("WSManager: HomeOffice, Test and Create network / printers, printers failed, cc: {0}", response.StatusCode);
                        }
                    }

                    // Then add the USB-printers
                    if (OperatingSystem.IsWindows())
                    {
                        Probe.resultProbe probePrintersUsb = probe.probeGetUSB();
                        if (probePrintersUsb.prts.Count() > 0)
                        {
                            foreach (Probe.probePrinter prt in probePrintersUsb.prts)
                            {
                                prt.networkUid = DefaultValues.getResourceID(nwId);
                                prt.address = new NetworkUtils.NetworkAddress();
                                // The address is built before the tenant suffix is added, so it
                                // uses the plain printer name, for example \\localhost\P1 for
                                // printer P1.
                                prt.address.addHost(String.Format("\\\\localhost\\{0}", prt.printerName));
                                prt.homeOffice = true;
                                string org = ConfigInfoUtils.getTenantName();
                                prt.printerName = prt.printerName + " (" + org + ")";
                                foreach (Probe.probeQueue queue in prt.queues)
                                {
                                    queue.name = queue.name + " (" + org + ")";
                                }

                            }
                            string postDataUsb = JsonConvert.SerializeObject(probePrintersUsb.prts);
                            ServerComm.srvResponse responseUsb = ServerComm.srvComm(
                                ConfigInfoUtils.getConfiguration().Printers + "?list",
                                false, false, null, postDataUsb, true, "POST", null, patchContent.patch);

                            if (responseUsb.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                SimpleLog.Log.Info("WSManager: HomeOffice, Test and Create network / printers(USB), printers failed, cc: {0}", responseUsb.StatusCode);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the printer lists through cfg when it is set. It then reports outsideNetwork
        /// under the 'WSManager' key if no network uids are stored, and online otherwise.
        /// </summary>
        private void updateOthers()
        {
            if (cfg != null)
            {
                cfg.updatePrinterList();
                cfg.updatePrinterListUI();
            }
            if (WSConfigInfo.nwGetUids().Count() == 0)
            {
                StateController.stateManager.setState("WSManager", StateController.stateManager.stateValue.outsideNetwork);
            }
            else
            {
                StateController.stateManager.setState("WSManager", StateController.stateManager.stateValue.online);

            }
        }

        /// <summary>
        /// POSTs a fresh snapshot to the workstation collection, using any user's access token. OK,
        /// Created and Conflict are all read as a resource body. Any other status, a null parse or
        /// an exception ends in CreateNotOK carrying the server's backoff, which A4 uses as the
        /// retry delay.
        /// </summary>
        private void createWorkStation()
        {
            ServerComm.srvResponse rsp;

            // Create the WS from the system
            SimpleLog.Log.Info("WSManager: Create WS resource");

            WSData wsetup = getWSSetup();

            string at = PixAuthHandler.getAnyUserAT();
            string JSON = JsonConvert.SerializeObject(wsetup);
            rsp = ServerComm.srvComm(DefaultValues.WSURL + queryCreateString, false, true, at, JSON, true, "POST");
            if (rsp.StatusCode == System.Net.HttpStatusCode.OK || rsp.StatusCode == System.Net.HttpStatusCode.Created || rsp.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                try
                {
                    wsetup = WSData.getWSProperties(rsp.JSON);
                    if (wsetup != null)
                    {
                        currentWSData = wsetup;
                        testAndCreateNetworkAndPrinters(currentWSData);
                        // The success event is queued before updateOthers and the token hand-off,
                        // but it is only taken after this action returns, because the same thread
                        // runs both.
                        EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.CreateOrTestOK));
                        updateOthers();
                        if (!string.IsNullOrEmpty(currentWSData.wsStateToken))
                            proxyNetworkToken(currentWSData.wsStateToken);
                        return;
                    }
                    else
                    {
                        SimpleLog.Log.Error("WSManager: Create WS, Error parsing WS resource from Server: {0}", rsp.JSON);
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("WSManager: Error parsing WS resource from Server: {0} \n {1}", e.Message, rsp.JSON);
                }
            }
            else
            {
                SimpleLog.Log.Error("WSManager: Create WS, Error from Server: {0}", rsp.StatusCode);
            }
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.CreateNotOK, rsp.backoffMs));

        }

        /// <summary>
        /// Compares a fresh snapshot with currentWSData and stops at the first difference. A difference
        /// queues UpdateWS at once; when the snapshot matches, the state is set and the hyst timer
        /// is left stopped; an early return without an update restarts it.
        /// </summary>
        void testWSforUpdates()
        {
            bool doUpdate = false;
            bool restartHyst = true;
            // Stopped so the hyst test cannot fire while this comparison runs; the finally decides
            // whether to restart it.
            hystTimer.Stop();

            WSData data = getWSSetup(); // Active
            try
            {
                // Each check returns at the first difference, with doUpdate set; the finally turns
                // that into an UpdateWS event placed on the queue.
                if (currentWSData.operatingSystem != data.operatingSystem)
                {
                    doUpdate = true;
                    SimpleLog.Log.Debug("WSManager: Test for updates, new OS detected, {0} -> {1}", currentWSData.operatingSystem, data.operatingSystem);
                    return;
                }
                if (currentWSData.clientVersion != data.clientVersion)
                {
                    doUpdate = true;
                    SimpleLog.Log.Debug("WSManager: Test for updates, new client version, {0} -> {1}", currentWSData.clientVersion, data.clientVersion);
                    return;
                }
                if (currentWSData.powerState != data.powerState)
                {
                    doUpdate = true;
                    SimpleLog.Log.Debug("WSManager: Test for updates, new power State, {0} -> {1}", currentWSData.powerState, data.powerState);
                    return;
                }
                if (currentWSData.queues.Count() != data.queues.Count())
                {
                    doUpdate = true;
                    SimpleLog.Log.Debug("WSManager: Test for updates, queue count changed, {0} -> {1}", currentWSData.queues.Count(), data.queues.Count());
                    return;
                }
                foreach (wsQueues queue in data.queues)
                {
                    // A queue must match on both queueId and managed, so the same queue moving
                    // between managed and unmanaged counts as a change.
                    if (!currentWSData.queues.Exists(q => q.queueId == queue.queueId && q.managed == queue.managed))
                    {
                        doUpdate = true;
                        SimpleLog.Log.Debug("WSManager: Test for updates, different queues, {0}", queue.queueId);
                        return;
                    }
                    wsDriverInfo driver = queue.driverInfo;
                    wsQueues oldQueue = currentWSData.queues.Find(q => q.queueId == queue.queueId && q.managed == queue.managed);
                    if (oldQueue != null)
                    {
                        if (oldQueue.driverInfo != null)
                        {
                            // driver is the fresh one. A difference in hash or name triggers an
                            // update, while a stored queue without driverInfo is not compared at
                            // all.
                            if (oldQueue.driverInfo.hash != driver.hash)
                            {
                                doUpdate = true;
                                SimpleLog.Log.Debug("WSManager: Test for updates, different drivers, {0}, drvHash: {1}", queue.queueId, queue.driverInfo.hash);
                                return;
                            }
                            if (oldQueue.driverInfo.name != driver.name)
                            {
                                doUpdate = true;
                                SimpleLog.Log.Debug("WSManager: Test for updates, same driver, different model, {0}, drvHash: {1}", queue.queueId, queue.driverInfo.hash);
                                return;
                            }
                        }
                    }
                }

                if (currentWSData.userIds.Count() != data.userIds.Count())
                {
                    doUpdate = true;
                    SimpleLog.Log.Debug("WSManager: Test for updates, user count changed, {0} -> {1}", currentWSData.userIds.Count(), data.userIds.Count());
                    return;
                }
                // With equal counts, checking that each fresh id is stored catches a swap.
                // Example: stored [a, b] and fresh [a, c] fails at c.
                foreach (string user in data.userIds)
                {
                    if (!currentWSData.userIds.Exists(u => u == user))
                    {
                        doUpdate = true;
                        SimpleLog.Log.Debug("WSManager: Test for updates, different users, {0}", user);
                        return;
                    }
                }
                if (currentWSData.ipAddresses.Count() != data.ipAddresses.Count())
                {
                    SimpleLog.Log.Debug("WSManager: Test for updates, IP count changed, {0} -> {1}", currentWSData.ipAddresses.Count(), data.ipAddresses.Count());
                    doUpdate = true;
                    return;
                }
                foreach (string address in currentWSData.ipAddresses)
                {
                    if (!data.ipAddresses.Contains(address))
                    {
                        SimpleLog.Log.Debug("WSManager: Test for updates, IP address not found, {0}", address);
                        doUpdate = true;
                        return;
                    }
                }
                // Counting virtual network adapters
                int cntVirtual = 0;
                // Virtual adapters are filtered only from the stored list, since getNetworks never
                // sets virtualAdapter. Example: 3 stored adapters, 1 of them virtual, against 2
                // fresh adapters counts as equal.
                if ((cntVirtual = currentWSData.networking.adapters.Count(a => a.virtualAdapter)) > 0)
                {
                    SimpleLog.Log.Debug("WSManager: Test for updates, virtual adapter count, {0}", cntVirtual);
                }
                if (currentWSData.networking.adapters.Count() - cntVirtual != data.networking.adapters.Count())
                {
                    SimpleLog.Log.Debug("WSManager: Test for updates, new adapter count, {0} -> {1}", currentWSData.networking.adapters.Count() - cntVirtual, data.networking.adapters.Count());
                    // If it's 0 = it will be removed soon by timeout
                    if (data.networking.adapters.Count() > 0)
                        doUpdate = true;
                    // Returning here leaves restartHyst true, so a drop to zero fresh adapters
                    // only schedules another test through the hyst timer.
                    return;
                }
                foreach (networkInterface adapt in currentWSData.networking.adapters)
                {
                    if (adapt.virtualAdapter) continue; // Ignore 'tun' adapters

                    // MACs compare case-insensitively. A stored gateway counts as present only if
                    // some fresh adapter has both the same gateway MAC and the same gateway ip.
                    if (!data.networking.adapters.Exists(a => a.mac != null && a.mac.Equals(adapt.mac, StringComparison.OrdinalIgnoreCase)))
                    {
                        // A MAC address disappered
                        doUpdate = true;
                        SimpleLog.Log.Debug("WSManager: Test for updates, adapter gone, mac: {0}", adapt.mac);
                        return;
                    }
                    if (!data.networking.adapters.Exists(a => a.gateway.mac != null && a.gateway.mac.Equals(adapt.gateway.mac, StringComparison.OrdinalIgnoreCase)
                        && a.gateway.ip != null && a.gateway.ip.Equals(adapt.gateway.ip, StringComparison.OrdinalIgnoreCase)))
                    {
                        // A gateway disappered
                        doUpdate = true;
                        SimpleLog.Log.Debug("WSManager: Test for updates, gateway gone, mac: {0}", adapt.gateway.mac);
                        return;
                    }
                }
                // Test for adapter changes
                if (data.noActiveAdapters != currentWSData.noActiveAdapters)
                {
                    // A change in the active adapter count does not trigger UpdateWS. Instead
                    // printers are retested and the new count is stored, so the same change is not
                    // acted on twice.
                    SimpleLog.Log.Debug("WSManager: Test for updates, Active adapters changed {0} -> {1}", currentWSData.noActiveAdapters, data.noActiveAdapters);
                    // Next time - dont resend
                    cfg.testPrinters();
                    currentWSData.noActiveAdapters = data.noActiveAdapters;
                }
                SimpleLog.Log.Debug("WSManager: Test for updates, no changes");
                // From here on the hyst timer stays stopped, because the finally restarts it only
                // after an early return without an update.
                restartHyst = false;
                // Send event "no network"
                if (!WSConfigInfo.nwExist())
                {
                    StateController.stateManager.setState("WSManager", StateController.stateManager.stateValue.outsideNetwork);
                }
                else
                {
                    StateController.stateManager.setState("WSManager", StateController.stateManager.stateValue.online);
                }
            }
            finally
            {
                // running is checked so that a comparison finishing after Stop queues no further
                // work.
                if (doUpdate && running)
                {
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWS), true);
                }
                else if (restartHyst)
                {
                    hystRestart();  // Restart the timer to ping server
                }
            }
        }

        /// <summary>
        /// True when the two uid lists differ as sets; order and duplicates do not matter. Example:
        /// [a, b] against [b, a] gives false, and [a, b] against [b, c] gives true at c.
        /// </summary>
        private bool testNetworks(List<string> oldNws, List<string> newNws)
        {
            foreach (string newNw in newNws)
            {
                if (!oldNws.Contains(newNw))
                {
                    return true;
                }
            }

            foreach (string oldNw in oldNws)
            {
                if (!newNws.Contains(oldNw))
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Collects every network whose name matches, in pages of 100, and stops when a page yields
        /// fewer than 100 entries. Example: 230 matches take pages 0, 1 and 2 (100, 100, 30). Any
        /// non-OK page returns null and discards the pages already read. A page without the
        /// embedded key returns what was gathered so far, which is how an exact multiple of 100
        /// ends.
        /// </summary>
        private List<srvNetwork> getAllNetworksMatch(string nwName)
        {
            string nwUrl = ConfigInfoUtils.getConfiguration().Networks;
            List<srvNetwork> nwDefs = new List<srvNetwork>();

            int page = 0;
            int pageSize = 100;
            int thisSize;
            do
            {
                thisSize = 0;
                ServerComm.srvResponse rsp = ServerComm.srvComm(nwUrl + string.Format("?page={0}&pageSize={1}&networkTypeFilter=NONE&match={2}", page, pageSize, nwName), false, false, null, null, true);
                if (rsp.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return null;
                }
                RootResourceObject nwRsp = new HalJsonParser().ParseResource(rsp.JSON);
                if (!nwRsp.Embedded.ContainsKey("px:networkResources"))
                {
                    return nwDefs; // No networks - return empty list(no set)
                }
                foreach (var nws in nwRsp.Embedded["px:networkResources"])
                {
                    srvNetwork nwDef = WSData.getNetwork(nws);
                    thisSize++;
                    nwDefs.Add(nwDef);
                }
                // page advances only after a full pass, and the loop condition compares that
                // page's count with pageSize.
                page++;
            } while (thisSize == pageSize);
            return nwDefs;
        }

        /// <summary>
        /// Returns the highest number used after nwName among matching networks: -1 when there are
        /// none or the lookup failed, 0 when only the bare name exists. Example: 'PC@home',
        /// 'PC@home2' and 'PC@home7' give 7. Names whose suffix is not an integer are ignored.
        /// </summary>
        private int getNetworkIncarnation(string nwName)
        {
            int incMax = -1;
            List<srvNetwork> nwDefs = getAllNetworksMatch(nwName);
            if (nwDefs == null || nwDefs.Count() == 0) return incMax;
            foreach (srvNetwork network in nwDefs)
            {
                if (network.name.Contains(nwName))
                {
                    string add = network.name.Substring(nwName.Length);
                    if (!string.IsNullOrEmpty(add))
                    {
                        int inc = 0;
                        if (int.TryParse(add, out inc) && inc > incMax)
                        {
                            incMax = inc;
                        }
                    }
                    else
                    {
                        incMax = 0;
                    }
                }
            }
            return incMax;
        }

        /// <summary>
        /// Creates a home-office network and binds this machine's IPv4 gateways to it. It returns
        /// the created network, or null when there is no usable gateway, the POST gives no body, or
        /// a gateway PATCH fails. An exception is logged, and the network as far as it got is
        /// returned.
        /// </summary>
        private srvNetwork createNetwork(string nwName, WSData data)
        {
            ServerComm.srvResponse rsp = null;
            srvNetwork network = null;

            // Create the network
            // Find list of networks with original name
            List<networkInterface> gateways = new List<networkInterface>();
            foreach (networkInterface adapter in data.networking.adapters)
            {
                // no gateway
                if (string.IsNullOrEmpty(adapter.gateway.ip) || string.IsNullOrEmpty(adapter.gateway.mac)) continue;
                var ips = NetworkUtils.NetworkAddress.Parse(adapter.gateway.ip, false).getIPs();
                foreach (IPAddress ip in ips)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        gateways.Add(adapter);
                        break;
                    }
                }
            }
            // Only adapters with both a gateway ip and MAC, whose ip parses to IPv4, qualify.
            if (gateways.Count() == 0)
            {
                SimpleLog.Log.Error("WSManager: Create Network {0} failed, no gateways found", nwName);
                return null;
            }

            // Find maximum incarnation of the network name
            int inc = getNetworkIncarnation(nwName);
            try
            {
                if (inc >= 0)
                {
                    // Example: with 'PC@home' and 'PC@home2' taken, inc is 2 and the new name is
                    // 'PC@home3'; with only 'PC@home' taken it becomes 'PC@home1'; with neither
                    // taken the name stays as given.
                    nwName += (++inc).ToString();
                }
                string name = "{\"name\": \"" + nwName + "\", \"homeOffice\":true}";
                rsp = ServerComm.srvComm(ConfigInfoUtils.getConfiguration().Networks, false, false, null, name, true, "POST");
                if (string.IsNullOrEmpty(rsp.JSON))
                {
                    return null;
                }
                network = WSData.getNetwork(new HalJsonParser().ParseResource(rsp.JSON));
                if (network == null)
                {
                    return network;
                }

                // Update network gateway
                foreach (networkInterface adapter in gateways)
                {
                    name = JsonConvert.SerializeObject(adapter.gateway);
                    // Each qualifying gateway is PATCHed on its own, and the local mapping from
                    // the adapter's MAC to this network is recorded only after its PATCH returns a
                    // body.
                    rsp = ServerComm.srvComm(network.URL + "?updateOthers=true", false, false, null, name, true, "PATCH", null, patchContent.nogzip);
                    if (string.IsNullOrEmpty(rsp.JSON))
                    {
                        SimpleLog.Log.Error("WSManager: Update Network {0} failed", nwName);
                        network = null;
                        break;
                    }
                    WSConfigInfo.nwAdd(adapter.mac, network.URL, network.clientMigratePrintQueues, network.airPrint, network.homeOffice);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Create Network {0} failed, ex: {1}", nwName, e.Message);
            }
            return network;
        }


        /// <summary>
        /// Turns an update reply into the next event. OK applies the resource and queues UpdateWSOK
        /// or UpdateWSNotOK. 404 forgets the workstation and queues WSRemoved. 403 renews the
        /// client RF and retries once. Every other status queues UpdateWSNotOK and then tries the
        /// cached reply for the current adapters.
        /// </summary>
        private void handleWSResponse(ServerComm.srvResponse rsp, string JSON, patchContent type)
        {
            string cachedWS = null;
            switch (rsp.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    if (handleWSResource(rsp.JSON, false))
                    {
                        // Only replies that were applied successfully are cached, stored together
                        // with currentWSData for later lookup by adapter list.
                        networkCache.CacheWSResponse(currentWSData, rsp.JSON);
                        EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSOK));
                    }
                    else
                    {
                        EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSNotOK));
                    }
                    break;
                case System.Net.HttpStatusCode.NotFound:                    // WS signature not found, create a new WS
                    SimpleLog.Log.Error("WSManager: WS resource NOT found, clear registry");
                    // Clearing WSId and the networks makes the next create start from scratch, and
                    // the statistics manager gets the new ids before WSRemoved is queued.
                    WSConfigInfo.WSId = String.Empty;
                    WSConfigInfo.nwClear();
                    StatisticalManager.StatMgr.setWSId(WSConfigInfo.WSUId);
                    StatisticalManager.StatMgr.setNetworkId(string.Empty);


                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSRemoved));
                    break;
                case System.Net.HttpStatusCode.Forbidden:                   // WS wrong access token, get new WS at
                    SimpleLog.Log.Debug("WSManager: WS access forbidden, get new RF");
                    ServerComm.srvResponse rsp1;
                    // The PATCH is retried once with the renewed client RF. Only an OK reply
                    // recurses, so the nested call takes the OK branch and cannot loop back here.
                    if (ServerComm.srvGetClientRF() == System.Net.HttpStatusCode.OK)
                    {
                        rsp1 = ServerComm.srvComm(WSConfigInfo.WSId + queryString, false, false, String.Empty, JSON, true, "PATCH", null, type);
                        if (rsp1.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            handleWSResponse(rsp1, JSON, type);
                            break;
                        }
                    }
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSNotOK));
                    break;
                case System.Net.HttpStatusCode.ServiceUnavailable:          // Backoff
                    SimpleLog.Log.Debug("WSManager: Service unavailable, backoff = {0}", rsp.backoffMs);
                    // The server's backoff travels on the failure event, so A8 can use it as the
                    // retry delay.
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSNotOK, rsp.backoffMs));
                    // Since we can't communicate with torrario cloud we try to us cached torrario configuration
                    // This need to be placed after since otherwise the backoff time is overwritten
                    SimpleLog.Log.Debug("WSManager: Getting adapter info for checking network cache");
                    WSData data = new WSData();
                    getNetworks(data); // Gets the current network adapter information
                    cachedWS = networkCache.GetCachedWSResponse(data.networking.adapters);
                    if (cachedWS != null)
                    {
                        SimpleLog.Log.Info("WSManager: Using cached network configuration");
                        if (!handleWSResource(cachedWS, true))
                            SimpleLog.Log.Warning("WSManager: Failed to use the cached network configuration");
                    }
                    break;
                case System.Net.HttpStatusCode.InternalServerError:          // Service down
                    SimpleLog.Log.Debug("WSManager: Service down");
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSNotOK));
                    // Since we can't communicate with torrario cloud we try to us cached torrario configuration
                    // This need to be placed after since otherwise the backoff time is overwritten
                    SimpleLog.Log.Debug("WSManager: Getting adapter info for checking network cache");
                    WSData data1 = new WSData();
                    getNetworks(data1); // Gets the current network adapter information
                    cachedWS = networkCache.GetCachedWSResponse(data1.networking.adapters);
                    if (cachedWS != null)
                    {
                        SimpleLog.Log.Info("WSManager: Using cached network configuration");
                        if (!handleWSResource(cachedWS, true))
                            SimpleLog.Log.Warning("WSManager: Failed to use the cached network configuration");
                    }
                    break;
                default:
                    SimpleLog.Log.Debug("WSManager: response error: cc = {0}", rsp.StatusCode);
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSNotOK));
                    // Since we can't communicate with torrario cloud we try to us cached torrario configuration
                    // This need to be placed after since otherwise the backoff time is overwritten
                    SimpleLog.Log.Debug("WSManager: Getting adapter info for checking network cache");
                    WSData data2 = new WSData();
                    getNetworks(data2); // Gets the current network adapter information
                    cachedWS = networkCache.GetCachedWSResponse(data2.networking.adapters);
                    if (cachedWS != null)
                    {
                        SimpleLog.Log.Info("WSManager: Using cached network configuration");
                        if (!handleWSResource(cachedWS, true))
                            SimpleLog.Log.Warning("WSManager: Failed to use the cached network configuration");
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies a workstation resource. Returns false on parse failure. Cached data always
        /// replaces currentWSData; server data only when its version is newer.
        /// </summary>
        bool handleWSResource(string JSON, bool isCached)
        {
            try
            {
                // Network uids are read before parsing and compared with the uids read after
                // parsing, so testNetworks sees any change in between.
                List<string> NwUidsOld = WSConfigInfo.nwGetUids();
                string nwOld = WSConfigInfo.nwToString(false);
                WSData data = WSData.getWSProperties(JSON);
                if (data != null)
                {
                    // Always use the latest information + Cached work stations are always old (should(!) work)
                    if (data.version > currentWSData.version || isCached)
                        currentWSData = data;

                    List<string> NwUidsNew = WSConfigInfo.nwGetUids();
                    // Home-office setup runs when a home-office network is stored or when no
                    // network is stored at all.
                    if (WSConfigInfo.nwHomeOffice() != null || NwUidsNew.Count() == 0)
                    {
                        testAndCreateNetworkAndPrinters(currentWSData);
                    }

                    bool networksChanged = testNetworks(NwUidsOld, NwUidsNew);
                    if (NwUidsNew.Count() == 0)
                    {
                        SimpleLog.Log.Info("WSManager: NO Network found, reporting stateOutsideNetwork");
                        StateController.stateManager.setState("WSManager", StateController.stateManager.stateValue.outsideNetwork);
                    }
                    // A change in networks refreshes printers and the online state through
                    // updateOthers; without one, printers are only retested.
                    if (networksChanged)
                    {
                        string nwNew = WSConfigInfo.nwToString(false);
                        SimpleLog.Log.Info("WSManager: Network has changed. old: {0}, new: {1}", nwOld, nwNew);
                        updateOthers();
                    }
                    else
                    {
                        if (cfg != null) cfg.testPrinters();
                    }
                    // Not from the cached response - token valid - otherwise it will log to wong network
                    if (!isCached && !string.IsNullOrEmpty(data.wsStateToken))
                        proxyNetworkToken(data.wsStateToken);
                    return true;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Error parsing WS resource from Server: {0} \n {1}", e.Message, JSON);
            }
            return false;
        }

        /// <summary>
        /// Re-runs home-office setup against currentWSData after a tenant change and logs any
        /// exception. It always returns false, and A22 ignores the result.
        /// </summary>
        bool tenantChanged()
        {
            try
            {
                SimpleLog.Log.Info("WSManager: Tenant changed, check for homeOffice");
                // Always run update - to see that homeoffice is correct
                testAndCreateNetworkAndPrinters(currentWSData);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager: Tenant changed, check for homeOffice: ex: {0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// PATCHes the workstation resource and leaves it to handleWSResponse to queue the outcome.
        /// After an OK reply, user info is fetched for each user id in the snapshot, using the id
        /// derived from its URI and skipping URIs that yield none.
        /// </summary>
        void SendUpdateWS(WSEvent evt)
        {
            ServerComm.srvResponse rsp = null;
            string JSON = string.Empty;

            // A fresh snapshot is sent, not currentWSData; the hyst timer is stopped because the response
            // decides what runs next.
            WSData data = getWSSetup();
            hystTimer.Stop();

            foreach (networkInterface adapt in data.networking.adapters)
            {
                SimpleLog.Log.Debug("WSManager: Update WS, GW: [{0} : {1}]", adapt.gateway.ip, adapt.gateway.mac);
            }

            // Do not notify the server of empty information - reduce noise
            if (data.ipAddresses.Count == 0)
            {
                SimpleLog.Log.Info("WSManager: UpdateWS, No IP addresses, skip notification, name: {0}", data.name);
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWSNotOK));
                return;
            }

            // Only the patch form of the snapshot is sent, and the same JSON is reused if a 403
            // leads handleWSResponse to retry.
            JSON = WSData.WSDataPatchJSON(data);
            SimpleLog.Log.Info("WSManager: Update WS resource, name: {0}", data.name);
            rsp = ServerComm.srvComm(WSConfigInfo.WSId + queryString, false, false, String.Empty, JSON, true, "PATCH");
            handleWSResponse(rsp, JSON, patchContent.patch);

            // Synchronize all users associated - to find they authenticationMethod
            if (rsp.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // User ids here come from the snapshot that was just sent, not from the server's
                // reply.
                foreach (var userX in data.userIds)
                {
                    var userId = UserInfoUtil.getUserIdByUserUri(userX);
                    if (!String.IsNullOrEmpty(userId))
                    {
                        SimpleLog.Log.Debug("WSManager: Sync user info for user: {0}", userId);
                        LookupUser.findUser.getUserInfo(userId);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the resource after a network change. Only an OK reply is applied through
        /// handleWSResponse, which is why a null body is passed; the network string then goes to
        /// the statistics manager. A non-OK reply queues nothing.
        /// </summary>
        void WSManagerNewNetwork(WSEvent evt)
        {
            SimpleLog.Log.Info("WSManager: Network changed");
            ServerComm.srvResponse rsp = ServerComm.srvComm(WSConfigInfo.WSId + queryString, false, false, String.Empty, String.Empty, true, "GET");
            if (rsp.StatusCode == System.Net.HttpStatusCode.OK)
            {
                handleWSResponse(rsp, null, patchContent.nogzip);
                // try therefore to set new network first
                StatisticalManager.StatMgr.setNetworkId(WSConfigInfo.nwToString(true));
            }
        }

        /// <summary>
        /// GETs the stored resource together with print job ids. OK with a parsable body replaces
        /// currentWSData without the version check that handleWSResource uses, hands job ids to jm,
        /// runs home-office setup, passes on the token and queues CreateOrTestOK. Any other status
        /// falls back to the cached reply after queuing TestNotOK.
        /// </summary>
        void testWS()
        {
            ServerComm.srvResponse rsp = null;

            SimpleLog.Log.Info("WSManager: test WS resource");
            rsp = ServerComm.srvComm(WSConfigInfo.WSId + queryStringExt, false, false, null, String.Empty, true, "GET");
            SimpleLog.Log.Info("WSManager: test WS resource rsp: {0}", rsp.StatusCode);
            switch (rsp.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    // Check returned WS - is it alright?
                    {
                        WSData data = WSData.getWSProperties(rsp.JSON);
                        if (data == null)
                        {
                            SimpleLog.Log.Error("WSManager: testWS, Error parsing WS resource from Server: {0}", rsp.JSON);
                            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestNotOK));
                            break;
                        }
                        if (jm != null)
                        {
                            jm.setLocalPrintJobs(data.printJobIds);
                        }
                        // The server copy replaces the reference copy here, so the next
                        // testWSforUpdates compares fresh snapshots with what the server holds.
                        currentWSData = data;
                        testAndCreateNetworkAndPrinters(currentWSData);
                        if (!string.IsNullOrEmpty(data.wsStateToken))
                            proxyNetworkToken(data.wsStateToken);
                        EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.CreateOrTestOK));
                    }
                    break;
                case System.Net.HttpStatusCode.NotFound:                    // WS signature not found, create a new WS
                    SimpleLog.Log.Error("WSManager: WS resource NOT found, try create a new WS");
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSRemoved));
                    break;
                case System.Net.HttpStatusCode.Forbidden:                   // WS wrong access token, get new WS at
                    // Unlike the update path, a 403 here does not renew the client RF; it is
                    // handled like a missing workstation.
                    SimpleLog.Log.Error("WSManager: WS resource access not allowed.");
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSRemoved));
                    break;
                case System.Net.HttpStatusCode.ServiceUnavailable:
                case System.Net.HttpStatusCode.InternalServerError:
                default: // All other strage states
                    EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestNotOK));
                    // Since we can't communicate with torrario cloud we try to us cached torrario configuration
                    // This need to be placed after since otherwise the backoff time is overwritten
                    SimpleLog.Log.Debug("WSManager: testWS, Getting adapter info for checking network cache");
                    WSData adapterData = new WSData();
                    getNetworks(adapterData); // Gets the current network adapter information
                    string cachedWS = networkCache.GetCachedWSResponse(adapterData.networking.adapters);
                    if (cachedWS != null)
                    {
                        SimpleLog.Log.Info("WSManager: testWS, Using cached network configuration");
                        if (!handleWSResource(cachedWS, true))
                            SimpleLog.Log.Warning("WSManager: testWS, Failed to use the cached network configuration");
                    }
                    break;

            }
        }

        /// <summary>
        /// NetworkChange raises this on a system thread; it only queues TestWS, so the check itself
        /// runs on the manager thread.
        /// </summary>
        void AddressChangedCallback(object sender, EventArgs e)
        {
            if (!running) return;
            // We are monitering if the network address changes, and trigger a workstation test
            SimpleLog.Log.Debug("WSManager: Address changed");
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestWS), true);
        }

        /// <summary>
        /// Only StatusChange queues a test; Suspend and Resume are ignored here.
        /// </summary>
        [SupportedOSPlatform("windows")]
        void PowerModeCallback(object sender, PowerModeChangedEventArgs e)
        {
            if (!running) return;
            if (e.Mode == PowerModes.StatusChange)
            {
                SimpleLog.Log.Debug("WSManager: Power state changed");
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestWS), true);
            }
        }

        /// <summary>
        /// Handles a PDP packet on the manager thread. Packets with no message, from another
        /// tenant, with no workstation id or from this workstation's own id are dropped, in that
        /// order. Presence creates or refreshes an entry in PDPwss, ping is answered with ack to
        /// the sender's endpoint, and ack needs no action.
        /// </summary>
        private void PDPHandleEvent(WSEvent evt)
        {
            if (evt.pkt.msg == null)
            {
                SimpleLog.Log.Error("WSManager PDP: Data received, but no msg attached");
                return;
            }

            // Only track our own tenants
            if (String.IsNullOrEmpty(evt.pkt.msg.tenantUID) || !evt.pkt.msg.tenantUID.Equals(DefaultValues.TenantID))
            {
                SimpleLog.Log.Debug("WSManager PDP: Wrong tenant: {0}, ws: {1}", evt.pkt.msg.tenantUID == null ? "null" : evt.pkt.msg.tenantUID, evt.pkt.msg.wsName);
                return;
            }

            if (String.IsNullOrEmpty(evt.pkt.msg.wsUID))
            {
                SimpleLog.Log.Debug("WSManager PDP: Empty WS");
                return;
            }

            if (evt.pkt.msg.wsUID.Equals(WSConfigInfo.WSId))
            {
                // Never test self - we are active
                return;
            }
            // Only presence touches PDPwss, so lastAccess records the last presence packet, not
            // the last ping.
            switch (evt.pkt.msg.cmd)
            {
                case PDP.discoverCommands.presence:
                    {
                        wsNetwork ws = PDPwss.Find(w => w.workstationId.Equals(evt.pkt.msg.wsUID));
                        if (ws == null)
                        {
                            SimpleLog.Log.Info("WSManager PDP: New WS, Name {0}, network {1}, from {2}", evt.pkt.msg.wsName, evt.pkt.msg.wsNetworkUID, evt.pkt.ep.ToString());
                            ws = new wsNetwork();
                            PDPwss.Add(ws);
                        }
                        ws.lastAccess = DateTime.UtcNow;
                        ws.workstationId = evt.pkt.msg.wsUID;
                        ws.workstationName = evt.pkt.msg.wsName;
                        ws.networkId = evt.pkt.msg.wsNetworkUID;
                    }
                    break;
                case PDP.discoverCommands.ping:
                    PDP.Send(PDP.discoverCommands.ack, evt.pkt.ep);
                    break;
                case PDP.discoverCommands.ack:
                    // Nothing for now
                    break;
                default:
                    SimpleLog.Log.Error("WSManager PDP: Data received, unknown msg type: {0}", evt.pkt.msg.cmd);
                    break;
            }
        }

        bool PDPmessageReceived(PDP.discoverPkt pkt)
        {
            // At this stage we are in the PDP thread - do not analyse - pass to WSManager thread
            if (!running) return true;
            // The packet is queued unchanged. The method returns true in every case, including
            // after Stop.
            try
            {
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.PDPDataRecieved, pkt));
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WSManager PDP: Msg Exception, {0}", e.Message);
            }

            return true;
        }
        /// <summary>
        /// Restarts the one-shot countdown from zero at hystTimeout (30 s).
        /// </summary>
        void hystRestart()
        {
            hystTimer.Stop();
            hystTimer.Interval = hystTimeout;
            hystTimer.Start();
            SimpleLog.Log.Debug("WSManager: Restart hyst timer");
        }

        /// <summary>
        /// Runs on a timer thread and only queues TestWS, which may match a pending update through
        /// EventComparer.
        /// </summary>
        void hystTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            if (!running) return;
            SimpleLog.Log.Debug("WSManager: Hyst Timeout");
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestWS), true);
        }

        /// <summary>
        /// The single Timeout event for whatever retry startTimer last armed.
        /// </summary>
        void TimeEvent(Object source, ElapsedEventArgs e)
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.Timeout), true);
        }

        /// <summary>
        /// Fires every PDPTimeout because PDPTimer repeats.
        /// </summary>
        void PDPTimeEvent(Object source, ElapsedEventArgs e)
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.PDPTimeout), true);
        }

        void PDPEventTimeEvent(Object source, ElapsedEventArgs e)
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.PDPEvent));
        }

        /// <summary>
        /// Fires every TestMacTimeout; the table maps the resulting event to A20 only where that
        /// row says so.
        /// </summary>
        void TestMacTimeEvent(Object source, ElapsedEventArgs e)
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TimeoutMacAdapter), true);
        }

        /// <summary>
        /// Each public trigger below only queues an event and returns at once; while stopped it
        /// does nothing.
        /// </summary>
        public void forceWSUpdate()
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.UpdateWS));
        }
        /// <summary>
        /// Returns OK whether or not the event was queued.
        /// </summary>
        public ErrorCodes setNetwork()
        {
            if (!running) return ErrorCodes.OK;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.NewNetwork));
            return ErrorCodes.OK;
        }

        /// <summary>
        /// The callback runs later on the manager thread: with the ping JSON when the table picks
        /// A17, or with null and NoWS when it picks A18.
        /// </summary>
        public void checkNetwork(string taskId, Func<string, string, ErrorCodes, bool> wsMgrCheckNetwork)
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.CheckNetwork, taskId, wsMgrCheckNetwork));
        }

        /// <summary>
        /// The table decides which states react; from S2 to S5 a WSRemoved-style row resets through
        /// A9.
        /// </summary>
        public void wsNotFound()
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSRemoved));
        }

        /// <summary>
        /// Queues a test rather than an update, so testWSforUpdates decides whether anything is
        /// sent.
        /// </summary>
        public void usersQueuesUpdate()
        {
            if (!running) return;
            SimpleLog.Log.Debug("WSManager: Users/Queues changed");
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.TestWS), true);
        }

        /// <summary>
        /// Queues ConnectivityRestored; what it triggers depends on the current state's table
        /// entry.
        /// </summary>
        public void cloudConnectionRestored()
        {
            if (!running) return;
            SimpleLog.Log.Debug("WSManager: Cloud connection restored");
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.ConnectivityRestored), true);
        }

        /// <summary>
        /// Queues DuplicateWS; any work it causes comes from the table entry for the current state.
        /// </summary>
        public void proxyDuplicateWS()
        {
            if (!running) return;
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.DuplicateWS));
        }

        /// <summary>
        /// The JSON rides on the event. A19 is the action that reads evt.JSON and applies it as
        /// server data through handleWSResource.
        /// </summary>
        public void proxyWSChanged(string JSON)
        {
            if (!running) return;
            SimpleLog.Log.Debug("WSManager: WS changed, (groups)");
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.ForceUpdate, JSON));
        }

        /// <summary>
        /// Subscribed to ConfigSync.tnWSEvent in WSManagerRun.
        /// </summary>
        public void tenantUpdate(Object Sender)
        {
            if (!running) return;
            SimpleLog.Log.Debug("WSManager: Tenant changed (groups)");
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.tenantChanged));
        }

        /// <summary>
        /// Subscribed to ConfigSync.userDeletedEvent; it reuses the users-and-queues path, which
        /// queues TestWS.
        /// </summary>
        public void userDeleted(Object Sender)
        {
            if (!running) return;
            SimpleLog.Log.Debug("WSManager: User deleted");
            usersQueuesUpdate();
        }

        /// <summary>
        /// running is set before the thread starts, so the subscription checks in WSManagerRun pass
        /// and the first event gets processed.
        /// </summary>
        public void Start()
        {
            SimpleLog.Log.Info("Starting WS Manager");
            running = true;

            WSManagerThread = new Thread(WSManagerRun);
            WSManagerThread.Name = "WSManager Thread";
            WSManagerThread.Start();
        }

        /// <summary>
        /// Clearing running first makes every handler and public trigger drop new events while the
        /// queue is being disposed.
        /// </summary>
        public void Stop()
        {
            SimpleLog.Log.Info("Stopping WS Manager");
            running = false;

            // Quit will dispose messages from purging, then send null and join with timeout
            EvtQ.Dispose(true, WSManagerThread);

            SimpleLog.Log.Info("WS Manager stopped");
        }

        /// <summary>
        /// Transition table indexed [(int)event id, state], with 22 rows and 6 columns for S0 to
        /// S5; a __ cell moves the state without any work. From S0 only the first row (A1 to S1),
        /// the second (A2 to S2) and the nineteenth (A18, staying in S0) act. The eleventh row
        /// sends S2 to S5 back to S1 with A9, and the eighteenth sends S4 and S5 to S1 with A1.
        /// Example: in S3 the sixth row runs A6 and moves to S4.
        /// </summary>
        static StateTransition[,] stateEvent = new StateTransition[,]
        { // S0                     S1                  S2                  S3              S4                      S5
            { new StateTransition(State.S1, Action.A1),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S2, Action.A2),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A11),new StateTransition(State.S5, Action.A11)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S3, Action.A3), new StateTransition(State.S3, Action.A3), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.A4), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.A5), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S4, Action.A6), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.A5), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S5, Action.A7), new StateTransition(State.S5, Action.A7) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.__), new StateTransition(State.S4, Action.A21)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.__), new StateTransition(State.S5, Action.A8) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S1, Action.A9), new StateTransition(State.S1, Action.A9), new StateTransition(State.S1, Action.A9), new StateTransition(State.S1, Action.A9) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A12), new StateTransition(State.S5, Action.A12)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A13), new StateTransition(State.S5, Action.A13)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A14), new StateTransition(State.S5, Action.A14)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A16), new StateTransition(State.S5, Action.A16)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.A1), new StateTransition(State.S2, Action.A2), new StateTransition(State.S3, Action.A3), new StateTransition(State.S4, Action.A10), new StateTransition(State.S5, Action.A7) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A20), new StateTransition(State.S5, Action.A20)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.A1), new StateTransition(State.S2, Action.A2), new StateTransition(State.S3, Action.__), new StateTransition(State.S1, Action.A1), new StateTransition(State.S1, Action.A1) },
            { new StateTransition(State.S0, Action.A18),  new StateTransition(State.S1, Action.A18),new StateTransition(State.S2, Action.A17),new StateTransition(State.S3, Action.A17),new StateTransition(State.S4, Action.A17),new StateTransition(State.S5, Action.A17)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A19), new StateTransition(State.S5, Action.A19)},
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A22), new StateTransition(State.S5, Action.__) },
            { new StateTransition(State.S0, Action.__),   new StateTransition(State.S1, Action.__), new StateTransition(State.S2, Action.__), new StateTransition(State.S3, Action.__), new StateTransition(State.S4, Action.A2), new StateTransition(State.S5, Action.A2) }
        };
    }
}
