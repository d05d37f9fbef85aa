/*
 * Runs the UI client: it handles startup, talks to the local service, and turns messages from the
 * service into UI actions. PlatformIndependentMain parses Windows arguments, sets up logging and
 * exits early for duplicate instances. Otherwise it calls StartWorkers, runs the GUI and, on
 * Windows, calls StopWorkers when the GUI closes. The service thread (ServiceComm) creates
 * _CompCommClient, reads each message and wraps it as a UIEvent on EvtQ. The UI task thread
 * (UITasks) dequeues those events, calls PlatformSpecificCalls handlers and replies through
 * sendMessage, which locks the shared client. A timer and the sleep-mode helpers also post events
 * to EvtQ, so all handling runs on the UI task thread.
 */
using System;
using System.Threading;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.Net;
using System.Diagnostics;

using Newtonsoft.Json;

using ServerCommunication;
using PrinterInformation;
using CaptionInformation;
using ConfigurationUtils;
using InstallerUtils;
using JobInformation;
using SpoolerInformation;
using NetworkUtils;
using SimpleLog;
using PixDefault;
using UICommunication;
using static UICommunication.UIComm;
using CompCommunication;
using NotifyPrinting;
using UserInformation;
using System.Linq;
using DriverConfigurationInfo;
using StateController;
using System.Text;
using System.Collections.Generic;
using StatisticalManager;
using UnixPrint;

namespace BelneZa
{
    public static class BelneZaUIApp
    {
        /// <summary>
        /// Set to true only when a "-LaunchApp" argument reaches the app-server check in
        /// PlatformIndependentMain; it stays false otherwise.
        /// </summary>
        public static bool runningOnAppServer = false;

        /// <summary>
        /// Assigned first thing in PlatformIndependentMain; nearly every method below dereferences
        /// it, so nothing else here may run before that call.
        /// </summary>
        public static IClientUIPlatformSpecificCalls PlatformSpecificCalls = null;
        private static Object SyncObj = new Object();

        /// <summary>
        /// Last client state taken from a ClientSetState event and passed on to the platform UI
        /// together with stateValues.
        /// </summary>
        public static stateManager.stateValue state = default;
        /// <summary>
        /// Bit mask of states from the last ClientSetState event; a negative value from the service
        /// is replaced by the single bit for state.
        /// </summary>
        public static int stateValues = 0;
        /// <summary>
        /// Written only by testAzurePrt during StartWorkers; it starts false and is only ever set
        /// to true there, except when dsregcmd fails to start.
        /// </summary>
        public static bool azurePrtAvailable = false;
        /// <summary>
        /// Replaced whenever a GetUserSettingsRsp or SetUserSettingsRsp arrives; it is serialized
        /// to JSON for GetUserSettings and utSaveUserInformation.
        /// </summary>
        public static UserInfo Userinfo = new UserInfo();

        /// <summary>
        /// Created by ServiceComm on the service thread and used by the UI task thread through
        /// sendMessage and Connected(), so the service thread has to start first.
        /// </summary>
        private static CompCommClient _CompCommClient = null;

        #region Initialize the thread that will talk to our service
        /// <summary>
        /// True from a successful Connect until the read loop ends on a failed Read; it is reset
        /// before the disconnect event is queued.
        /// </summary>
        public static bool _isConnected = false;
        /// <summary>
        /// The one queue between the service thread, the server-certificate timer, the sleep-mode
        /// helpers and the UI task thread. EventComparer is the function the queue uses to match a
        /// new event against queued ones.
        /// </summary>
        public static EventQueue<UIEvent> EvtQ = new InstallerUtils.EventQueue<UIEvent>(EventComparer);
        #endregion

        #region Static Data

        #region Communications with Windows service thread
        /// <summary>
        /// Recreated by StartServiceThread and cleared to null by StopServiceThread, even when the
        /// join times out.
        /// </summary>
        private static Thread _ServiceThread = null;
        /// <summary>
        /// Manual-reset stop signal. ServiceComm polls it with zero timeout at the loop end and
        /// waits on it between reconnect attempts; Start resets it and Stop sets it.
        /// </summary>
        private static ManualResetEvent _ServiceThreadStopRequest = new ManualResetEvent(false);
        #endregion

        #region Message/Task thread info
        /// <summary>
        /// Same life cycle as _ServiceThread, managed by StartUITaskThread and StopUITaskThread.
        /// </summary>
        private static Thread _UITaskThread = null;
        /// <summary>
        /// Checked with a zero timeout after each dequeued event; it is set by StopUITaskThread or
        /// by UITasks itself when the thread is interrupted.
        /// </summary>
        private static ManualResetEvent _UITaskThreadStopRequest = new ManualResetEvent(false);
        #endregion

        #endregion

        /// <summary>
        /// Returns 0 on normal exit and on every early exit for unregistering, a duplicate process
        /// or a session restart. It returns -1 only when EnsureOnlyOneInstanceIsRunning reports
        /// another instance. Argument handling, the early exits and the session checks happen only
        /// on Windows.
        /// </summary>
        public static int PlatformIndependentMain(string[] args, IClientUIPlatformSpecificCalls platformSpecificCalls)
        {
            PlatformSpecificCalls = platformSpecificCalls;
            var isConsoleMode = Environment.UserInteractive;

            bool registerInRegistry = false;

            if (OperatingSystem.IsWindows())
            {
                // In the argument loop, "-console" and any unknown argument are skipped.
                // "-register" only sets a flag, and "-unregister" exits at once. Only "-LaunchApp"
                // and "-LaunchUI" go on to the app-server and instance-count checks below.
                if (args.Length > 0)
                {
                    foreach (var arg in args)
                    {
                        if (arg.Equals("-console"))
                        {
                            continue;
                        }
                        else if (arg.Equals("-register"))
                        {
                            // Acted on after logging is set up, where StartInAllSessions runs for
                            // every session.
                            registerInRegistry = true;
                            continue;
                        }
                        else if (arg.Equals("-unregister"))
                        {
                            //
                            // only unregister it from the registry and return
                            //
                            // This is used when using "msiexec" for uninstalling the client, otherwise we migth
                            // have errors in uninstalling
                            //
                            PlatformSpecificCalls.alwaysUnregisterInRegistry();
                            // Exits before logging or any DefaultValues setup, so this path writes
                            // no log file.
                            return 0;
                        }
                        else if (arg.Equals("-LaunchApp"))
                        {
                            // parameter -LaunchApp from serverfarm UI
                        }
                        else if (arg.Equals("-LaunchUI"))
                        {
                            // parameter -LaunchUI from service, means the client is started from service
                        }
                        else
                        {
                            continue;
                        }

                        // Of the two arguments that reach here, "-LaunchApp" ends with "App" and
                        // "-LaunchUI" does not, so only "-LaunchApp" marks the app-server case.
                        if (arg.EndsWith("App"))
                        {
                            // parameter -LaunchApp from serverfarm UI, means we are running on AppServer
                            runningOnAppServer = true;
                        }
                        // Check number of instances
                        if (Process.GetProcesses().Where(p => p.ProcessName.Equals(Process.GetCurrentProcess().ProcessName)).Count() > 1)
                        {
                            // More than one process with this process's name means another copy is
                            // already running. The platform code sets the registry, and this copy
                            // exits with 0.
                            platformSpecificCalls.doSetRegistry();

                            // process exists, terminate
                            return 0;
                        }
                    }
                }
            }

            // Sets the root data directory, read from RegPath, before the log file is opened under
            // DefaultValues.LogPath on the next lines.
            DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));
            // One log file per user name, for example user name X gives "BelneZa-X.log".
            string logFilename = string.Format("BelneZa-{0}.log", DefaultValues.UserName());

            // setup logging
            SimpleLog.Log.SetFileListener(Path.Combine(DefaultValues.LogPath, logFilename), 1024 * 1024, 5, true);
            // Info level with a file listener; the Debug calls elsewhere in this class are meant
            // for a lower level than this default.
            SimpleLog.Log.SetLogLevel(LogLevel.Info);
            SimpleLog.Log.SetUnhandledExceptionLogging(true);

            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            // Only the first argument is logged; any further arguments do not appear in the
            // banner.
            SimpleLog.Log.Info("                  BelneZa starting parm: {0}", (args.Length > 0) ? args[0] : "none");
            SimpleLog.Log.Info("-------------------------------------------------------------------------");

            DefaultValues.CurrentSessName = DefaultValues.UserName();

            // In kiosk mode the stored value is logged only as its length plus, when longer than
            // 10 characters, its first 6 characters followed by dots.
            if (DefaultValues.getKioskMode(false) == true)
            {
                String kioskPwCrypt = DefaultValues.getKioskModeValue(false);
                if (kioskPwCrypt.Length > 10)
                {
                    SimpleLog.Log.Info("BelneZa running as Kiosk, [{0}], {1}", kioskPwCrypt.Length, kioskPwCrypt.Substring(0, 6) + "....");
                }
                else
                {
                    SimpleLog.Log.Info("BelneZa running as Kiosk, [{0}], Length NOT correct, {1}", kioskPwCrypt.Length, "....");
                }
            }

            {
                // Set only by a "-register" argument, which is parsed only on Windows, so this
                // branch never runs on other platforms.
                if (registerInRegistry)
                {
                    if (OperatingSystem.IsWindows())
                    {
                        //
                        // Looping over all sessions in the system
                        //
                        // This is started when using "msiexec" for uninstalling
                        //
                        PlatformSpecificCalls.StartInAllSessions();
                    }
                }

                //
                // Check if already running in a different session...
                //
                if (OperatingSystem.IsWindows() && PlatformSpecificCalls.RestartIfNeededBySessionOrUserName())
                {
                    // process exists, terminate
                    // Restart triggered, nothing more to do!. Process started in each session by LogonUI.exe
                    return 0;
                }
            }

            // Loads the default URLs from RegCurrPath. They are loaded again when a GetEnvironment
            // event arrives, after macOS has saved the new environment value.
            DefaultValues.getAndSetDefaultURLs(DefaultValues.RegCurrPath);

            /* ensure only one instance is running. */
            if (OperatingSystem.IsWindows() && PlatformSpecificCalls.EnsureOnlyOneInstanceIsRunning())
            {
                // Unlike the other early exits, this one returns -1 so the caller can tell a
                // refused second instance from a normal exit.
                return -1;
            }

            #region GUI startup code
            SimpleLog.Log.Warning("GUI mode is enabled");
            // StartWorkers creates the GUI and both threads. On Windows RunGUI blocks until the
            // GUI ends, then the threads are stopped. On other platforms the method returns 0 with
            // both worker threads still running.
            StartWorkers();
            if (OperatingSystem.IsWindows())
            {
                // Show the GUI
                PlatformSpecificCalls.RunGUI();
                SimpleLog.Log.Info("UI Client stopped");
                StopWorkers();
            }
            #endregion
            return 0;
        }

        /// <summary>
        /// Passes straight through to the platform code, which must already be set by
        /// PlatformIndependentMain.
        /// </summary>
        public static string GetAssemblyName()
        {
            return PlatformSpecificCalls.GetAssemblyName();
        }

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        public static bool ValidateServerCertificate(
              object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate with no policy errors. With chain errors it accepts only when
            // the subject text equals CompCommHeader.subject exactly. Because the flags value is
            // compared for equality, chain errors combined with a name mismatch fall into the
            // reject branch.
            SimpleLog.Log.Info("ValidateCertificate: Policy = {0}", sslPolicyErrors);

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                //
                // All OK
                //
                return true;
            }
            else if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                //
                // Check if the certificate subject is the expected one
                //
                if (certificate.Subject.Equals(CompCommHeader.subject))
                {
                    // OK
                    return true;
                }
                else
                {
                    // Not OK
                    return false;
                }
            }
            else
            {
                SimpleLog.Log.Error("ValidateCertificate: SSL validation failed");
                return false;
            }
        }

        /// <summary>
        /// Decides whether an Azure AD primary refresh token is present. A forced setting wins
        /// outright. On the listed Windows versions it runs "dsregcmd /status" and scans its
        /// output. On any other OS string the flag is left untouched.
        /// </summary>
        private static void testAzurePrt()
        {
            if (DefaultValues.getForceAzure())
            {
                azurePrtAvailable = true;
                SimpleLog.Log.Info("Azure: Token available (force) = true");
            }
            else
            {
                string osversion = Win32Utils.GetOSVersion();

                // Plain substring tests on the string from Win32Utils.GetOSVersion; any OS string
                // without one of these five markers skips the check.
                if (osversion.Contains("WIN_10") || osversion.Contains("WIN_11") || osversion.Contains("WIN_2016") || osversion.Contains("WIN_2019") || osversion.Contains("WIN_2022"))
                {
                    try
                    {
                        // Initialize our process settings
                        string _cmdexe = "cmd";
                        // "/C" makes cmd run dsregcmd and then exit, so reading standard output
                        // reaches end of stream when the tool finishes.
                        string _cmdargs = "/C dsregcmd /status";

                        // Launch the new instance
                        using (Process _process = new Process())
                        {
                            // Setup our process arguments
                            _process.StartInfo = new ProcessStartInfo(_cmdexe, _cmdargs);
                            // Redirecting standard output needs UseShellExecute set to false,
                            // which the next line does.
                            _process.StartInfo.RedirectStandardOutput = true;
                            _process.StartInfo.UseShellExecute = false;
                            _process.StartInfo.CreateNoWindow = true; // we dont want to see this!

                            // Stays false when Start throws, which routes to the "not running"
                            // branch and resets the flag to false.
                            bool b = false;
                            try
                            {
                                b = _process.Start();
                            }
                            catch (Exception ex)
                            {
                                SimpleLog.Log.Error("Azure: not able to start DSREGCMD, ex: {0}", ex.Message);
                            }

                            if (b)
                            {
                                SimpleLog.Log.Debug("Azure: program running, start reading the output");

                                string line;
                                int cnt = 0;
                                // Reads line by line until end of output or the first line
                                // mentioning AzureAdPrt; cnt counts lines read, including the
                                // matching one.
                                while ((line = _process.StandardOutput.ReadLine()) != null)
                                {
                                    cnt++;
                                    if (line.Contains("AzureAdPrt"))
                                    {
                                        // A line such as "AzureAdPrt : YES" sets the flag. A line
                                        // with "NO" leaves it unchanged, and the loop stops at the
                                        // first AzureAdPrt line either way.
                                        if (line.Contains("YES"))
                                        {
                                            azurePrtAvailable = true;
                                        }

                                        break;
                                    }
                                }


                                SimpleLog.Log.Debug("Azure: program running, read {0} lines", cnt);
                            }
                            else
                            {
                                SimpleLog.Log.Debug("Azure: program not running");
                                azurePrtAvailable = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SimpleLog.Log.Error("Azure (e): not able to start DSREGCMD, ex: {0}", ex.Message);
                    }
                    finally
                    {
                        // Runs whether or not an exception occurred, so the final flag value is
                        // always logged for the OS versions that were checked.
                        SimpleLog.Log.Info("Azure: Token available = {0}", azurePrtAvailable.ToString());
                    }
                }
            }
        }

        #region Code to setup and starts worker threads.
        /// <summary>
        /// Order matters here: GUI setup and creation come before the threads start. The service
        /// thread also starts before the UI task thread, whose loop reads _CompCommClient created
        /// by ServiceComm. If any step throws, the rest is skipped, for example no threads start if
        /// CreateGUI fails.
        /// </summary>
        public static void StartWorkers()
        {
            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            SimpleLog.Log.Info("                  BelneZa starting");
            SimpleLog.Log.Info("                  Client version: [{0}]", PlatformSpecificCalls.GetClientVersion());
            SimpleLog.Log.Info("-------------------------------------------------------------------------");

            // disable certificate revocation list
            // https://learn.microsoft.com/en-us/dotnet/api/system.net.servicepointmanager.checkcertificaterevocationlist
            ServicePointManager.CheckCertificateRevocationList = false;

            // Install a call back to validate server certificate
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(
                    ValidateServerCertificate);

            // Console logging is turned off here, after the startup banner has been written.
            SimpleLog.Log.SetConsoleListener(false);

            try
            {
                if (OperatingSystem.IsWindows())
                {
                    PlatformSpecificCalls.SetupWinForms();
                }

                // Runs synchronously before the GUI is created, so azurePrtAvailable is final by
                // the time the platform code builds the GUI.
                testAzurePrt();

                PlatformSpecificCalls.CreateGUI();

                StartServiceThread();
                StartUITaskThread();
            }
            catch (Exception ex)
            {
                // The exception is only logged. PlatformIndependentMain still goes on to RunGUI,
                // even if the worker threads were never started.
                SimpleLog.Log.Info("UI Client Exception", ex);
            }
        }

        /// <summary>
        /// Stops the UI task thread first so it no longer sends through the client, then stops the
        /// service thread that owns the connection. GUI cleanup is done only on Windows, matching
        /// where RunGUI is called.
        /// </summary>
        public static void StopWorkers()
        {
            StopUITaskThread();
            StopServiceThread();

            if (OperatingSystem.IsWindows())
            {
                PlatformSpecificCalls.CleanUpGUI();
            }
        }
        #endregion

        #region Message sending thread API
        /// <summary>
        /// The command number is logged as its UItasks name and the payload by length, with 0 for
        /// null. The lock serializes writes to _CompCommClient, which ServiceComm must have
        /// created; locking on a null reference throws.
        /// </summary>
        public static void sendMessage(int cmd, Byte[] data)
        {
            SimpleLog.Log.Info("UITask: Sending {0}, data = {1}", (UItasks)cmd, data != null ? data.Length : 0 );
            lock (_CompCommClient)
            {
                _CompCommClient.SendMessage(cmd, data);
            }
        }
        #endregion


        #region Thread code to communicate with our Windows service
        /// <summary>
        /// Stops any thread already running, then resets the stop event so the new ServiceComm loop
        /// does not see an old stop signal and quit at once.
        /// </summary>
        private static void StartServiceThread()
        {
            if (_ServiceThread != null)
            {
                StopServiceThread();
            }
            _ServiceThreadStopRequest.Reset();
            _ServiceThread = new Thread(ServiceComm);
            _ServiceThread.Name = "GUI Service Thread";
            _ServiceThread.Start();
        }

        /// <summary>
        /// Sets the stop event and interrupts the thread so a blocking wait ends right away. It
        /// waits up to 5000 ms for the thread and clears the field even if the join timed out.
        /// </summary>
        private static void StopServiceThread()
        {
            if (_ServiceThread != null)
            {
                SimpleLog.Log.Debug("Stopping service thread");
                _ServiceThreadStopRequest.Set();
                _ServiceThread.Interrupt();
                if (!_ServiceThread.Join(5000))
                {
                    SimpleLog.Log.Warning("Timed out waiting for the Service Thread to stop!");
                }
                else
                {
                    SimpleLog.Log.Debug("Service Thread Stopped");
                }
                _ServiceThread = null;
            }
        }

        /// <summary>
        /// Matching rule used by EvtQ: two events match only when both are GetQueuesRsp. Every
        /// other pair returns false, even identical types, so only queue-list responses can match
        /// an already queued event.
        /// </summary>
        private static bool EventComparer(UIEvent newEvent, UIEvent oldEvent)
        {
            if (newEvent.type == oldEvent.type)
            {
                if (newEvent.type == UItasks.GetQueuesRsp)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Runs the service thread, which connects to the local service and turns each message read
        /// into a UIEvent on EvtQ. After the connection ends or Connect fails, it waits 4 s, and a
        /// stop signal during that wait ends the thread. Otherwise it checks the service on Windows
        /// and retries.
        /// </summary>
        private static void ServiceComm()
        {
            _CompCommClient = new CompCommClient();

            try
            {

                do
                {
                    try
                    {
                        // this will block...
                        if (_CompCommClient.Connect("localhost", DefaultValues.pipePort, 10, 1000))
                        {
                            SimpleLog.Log.Debug("UIClient Intercommunication: Connected to service");

                            _isConnected = true;

                            int cmd = 0;
                            Byte[] data = null;
                            bool ok;

                            do
                            {
                                // this will block...
                                ok = _CompCommClient.Read(out cmd, out data);
                                if (ok == true)
                                {
                                    UIComm.UIEvent ev0 = new UIEvent((UItasks)cmd, data);
                                    // Queued with replace set to true, so a GetQueuesRsp can be
                                    // matched by EventComparer against one already waiting in the
                                    // queue.
                                    EvtQ.EnqEvent(ev0, true /*replace*/);
                                }

                            } while (ok == true);
                            //
                            // Error occured or connection lost...
                            //
                            _isConnected = false;
                            // Queued with replace set to false after _isConnected is cleared. The
                            // UI task thread shows this disconnect only if Connected() is false
                            // when it dequeues the event.
                            EvtQ.EnqEvent(new UIEvent(UItasks.ClientDisConnected, (byte[])null), false);
                        }

                        //
                        // Error occured or connection lost...
                        //
                        SimpleLog.Log.Debug("UIClient Intercommunication: Connection failed");
                        // Acts both as the 4-second pause before reconnecting and as the stop
                        // check; it returns true early as soon as StopServiceThread sets the
                        // event.
                        if (_ServiceThreadStopRequest.WaitOne(4000))

                        {
                            SimpleLog.Log.Debug("UIClient Intercommunication: Got signal to stop ServiceComm thread");
                            break;
                        }

                        if (OperatingSystem.IsWindows())
                        {
                            PlatformSpecificCalls.CheckIfTorrarioServiceIsRunning();
                        }
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        // Rethrown so the outer handler ends the thread; otherwise the generic
                        // catch below would treat the interrupt as a reconnect error and keep
                        // looping.
                        throw;
                    }
                    catch (Exception e)
                    {
                        //Sleep for a little while and try connecting again
                        SimpleLog.Log.Debug("UIClient Intercommunication: Caught exception. Waiting a bit and trying again.", e);
                        // After any other error it pauses 500 ms, or less if stop is signalled,
                        // and then the loop condition checks the stop event again.
                        _ServiceThreadStopRequest.WaitOne(500);
                    }
                } while (_ServiceThreadStopRequest.WaitOne(00) == false);

            }
            catch (System.Threading.ThreadInterruptedException)
            {
                SimpleLog.Log.Debug("UIClient Intercommunication: Got ThreadInterruptedException to stop ServiceComm thread");
            }

            SimpleLog.Log.Debug("UIClient Intercommunication: ServiceComm thread stopped");
        }

        #endregion


        #region UITasks thread stuff

        /// <summary>
        /// Same pattern as StartServiceThread: stop any old thread, reset the stop event, then
        /// start UITasks on a named thread.
        /// </summary>
        public static void StartUITaskThread()
        {
            if (_UITaskThread != null)
            {
                StopUITaskThread();
            }
            _UITaskThreadStopRequest.Reset();
            _UITaskThread = new Thread(UITasks);
            _UITaskThread.Name = "UI Tasks Thread";
            _UITaskThread.Start();
        }

        /// <summary>
        /// Sets the stop event and interrupts the thread, which ends its loop through the
        /// ThreadInterruptedException handler. It joins for up to 5000 ms and clears the field
        /// either way.
        /// </summary>
        public static void StopUITaskThread()
        {
            if (_UITaskThread != null)
            {
                SimpleLog.Log.Debug("Stopping UITasks thread");
                _UITaskThreadStopRequest.Set();
                _UITaskThread.Interrupt();
                if (!_UITaskThread.Join(5000))
                {
                    SimpleLog.Log.Warning("Timed out waiting for the UITasks Thread to stop!");
                }
                else
                {
                    SimpleLog.Log.Debug("UITasks Thread Stopped");
                }
                _UITaskThread = null;
            }
        }


        /// <summary>
        /// Runs the UI task thread. It takes one event from EvtQ at a time and, while the service
        /// is connected, handles it by its UItasks type. Events received while disconnected are
        /// logged and dropped. An interrupt or the stop event ends the loop, and the certificate
        /// timer is stopped afterwards.
        /// </summary>
        private static void UITasks(object parm)
        {
            bool runningVDI = false;
            // Set when a GetQueues event is handled and never cleared in this loop; it picks which
            // install branch runs for DeleteRegistry and InstallPrinters.
            bool installQueueFirstTime = false; // first time starting install queues
            // Set by LoginReq and LoginHubReq, cleared by ClientConnected and LoginContinue. While
            // set, an InstallPrinters event queues a new LoginReq instead of starting the install.
            bool loginPending = false;

            //
            // Allow platform code to do something on UITaskThread start
            //
            PlatformSpecificCalls.OnUITaskThreadStarted();

            // Fires every 60000 ms. System.Timers.Timer raises Elapsed on a thread-pool thread, so
            // the handler only queues a CheckServerCertificate event and the work happens on this
            // thread.
            System.Timers.Timer serverCertCheckTimer = new System.Timers.Timer();
            serverCertCheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(ServerCertCheckTimerEvent);
            serverCertCheckTimer.Interval = 60000;
            serverCertCheckTimer.Start();

            do
            {
                try
                {
                    // Handles one event per pass; after each pass the stop event is polled with
                    // zero timeout.
                    UIComm.UIEvent uiEvent = EvtQ.DeqEvent();

                    SimpleLog.Log.Debug("UITasks[{0}]: Received {1}, data = {2}", EvtQ.EventCount(), uiEvent.type, (uiEvent.data == null) ? 0 : uiEvent.data.Length);

                    // When the client reports no connection, every event is dropped, including
                    // timer and sleep-mode events. A ClientDisConnected event in this state also
                    // tells the platform UI.
                    if (_CompCommClient.Connected() == false)
                    {
                        if (uiEvent.type == UItasks.ClientDisConnected)
                        {
                            // Send signal to UI....

                            PlatformSpecificCalls.OnUICommEvent_ClientDisConnected();
                        }
                        SimpleLog.Log.Error("UITasks: No service connection, skipping event");
                    }
                    else
                    {
                        NotifyPrint notifyPrint;

                        switch (uiEvent.type)
                        {
                            // The payload is the environment as UTF-8 text. Only macOS saves it
                            // under "Environment" before the default URLs are reloaded from
                            // RegCurrPath; other platforms only reload.
                            case UItasks.GetEnvironment:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string envUrl = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    SimpleLog.Log.Info("UITasks: Environment: {0}", envUrl);
                                    if (OperatingSystem.IsMacOS())
                                    {
                                        DefaultValues.setCVRegistry("Environment", envUrl);
                                    }
                                    DefaultValues.getAndSetDefaultURLs(DefaultValues.RegCurrPath);
                                }
                                break;
                           // On connect, the UI is initialised and a fixed series of requests goes
                           // to the service in this order. Each answer comes back later as its own
                           // event, for example GetQueuesRsp for GetQueues. Any pending login is
                           // also cleared here.
                           case UItasks.ClientConnected:
                                {
                                    SimpleLog.Log.Info("UITasks: ClientConnected");

                                    // Send signal to UI....
                                    PlatformSpecificCalls.OnUICommEvent_Init();

                                    // signal UI....
                                    sendMessage((int)UItasks.GetTopStats, null);
                                    sendMessage((int)UItasks.ClientConnected, null);
                                    sendMessage((int)UItasks.GetFullUser, null);
                                    sendMessage((int)UItasks.ClientSetVersion, null);
                                    sendMessage((int)UItasks.ClientGetConfig, null);
                                    sendMessage((int)UItasks.GetPrinterInfo, null);
                                    sendMessage((int)UItasks.GetQueues, null);
                                    loginPending = false;
                                }
                                break;

                            // The tenant ID stored here decides the LoginReq path: while it is
                            // empty, a login request is sent to LoginHubReq instead of DoLogin.
                            case UItasks.GetTopStatsRsp:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    PixDefault.DefaultValues.TenantID = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                }
                                break;

                            case UItasks.GetAzureAuthCallbackURL:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    PixDefault.DefaultValues.BelneZaAuthCbURL = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    SimpleLog.Log.Info("UITasks: AuthCbUrl: {0}", PixDefault.DefaultValues.BelneZaAuthCbURL);
                                }
                                break;

                            // The raw payload is passed on unchecked, including a null or empty
                            // one.
                            case UItasks.CheckServerCertificateRsp:
                                InstallerUtils.PersistentRegistry.clientReceive(uiEvent.data);
                                break;

                            // Both response types replace Userinfo with the service's JSON. The
                            // selected language is applied before the platform callbacks run, so
                            // they see the new language.
                            case UItasks.GetUserSettingsRsp:
                            case UItasks.SetUserSettingsRsp:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string serializedResult = Encoding.UTF8.GetString(uiEvent.data);
                                    Userinfo = JsonConvert.DeserializeObject<UserInfo>(serializedResult);

                                    CaptionInformation.LanguageManager.SetSelectedLanguage(Userinfo.language);

                                    PlatformSpecificCalls.OnUICommEvent_GetUserSettingsRsp();

                                    PlatformSpecificCalls.GetAndSendAdsInfo();
                                }
                                break;

                            // Answers with the current Userinfo as JSON under SetUserSettingsRsp,
                            // not under GetUserSettingsRsp.
                            case UItasks.GetUserSettings:
                                {
                                    string serializedResult = JsonConvert.SerializeObject(Userinfo);
                                    sendMessage((int)UItasks.SetUserSettingsRsp, Encoding.UTF8.GetBytes(serializedResult));
                                    break;
                                }

                            case UItasks.GetConfigurationRsp:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string resultString = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    // Stores the JSON configuration text. A null clientHideSignId
                                    // is then set to false, so later reads of the stored
                                    // configuration get a value.
                                    ConfigurationUtils.ConfigInfoUtils.WriteConfigInfo(resultString, false);

                                    if (ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId == null)
                                    {
                                        ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId = false;
                                    }

                                    PlatformSpecificCalls.OnUICommEvent_GetConfigurationRsp();
                                }

                                break;

                            // Stores the caption data and then lets the platform UI refresh; an
                            // empty payload changes nothing.
                            case UItasks.GetCaptionsInfoRsp:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string serializedResult = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    CaptionInformation.CaptionInfoUtils.WriteCaptionInfo(serializedResult, false);

                                    PlatformSpecificCalls.OnUICommEvent_GetCaptionsInfoRsp();
                                }
                                break;

                            // The payload is a JSON array of queue resource IDs. The UI is told
                            // about a change only when LoadPrintersUI returns true.
                            case UItasks.GetQueuesRsp:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string resultString = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    List<string> resIds = JsonConvert.DeserializeObject<List<string>>(resultString);

                                    if (ConfigurationUtils.PrinterInfoUtils.LoadPrintersUI(resIds))
                                    {
                                        PlatformSpecificCalls.OnUICommEvent_QueuesChanged();
                                    }
                                }
                                break;

                            // Forwards a request for the client configuration to the service with
                            // no payload.
                            case UItasks.GetClientConfig:
                                sendMessage((int)UItasks.ClientGetConfig, (byte[])null);
                                break;
                            // A first payload byte of 0x01 turns off the web browser; any other
                            // byte or no payload keeps it on. Kiosk mode uses DoLoginKiosk, an
                            // empty TenantID goes to the hub login, and otherwise DoLogin runs. A
                            // non-empty result is sent as LoginRsp in UTF-8.
                            case UItasks.LoginReq:
                                {
                                    loginPending = true;

                                    bool showWebBrowser = true;
                                    if (uiEvent.data != null && uiEvent.data.Length > 0)
                                    {
                                        if (uiEvent.data[0] == 0x01)
                                        {
                                            showWebBrowser = false;
                                        }
                                    }

                                    SimpleLog.Log.Debug("LoginReq: ForceUI = {0}", showWebBrowser);

                                    if (DefaultValues.getKioskMode(false) == true)
                                    {
                                        SimpleLog.Log.Debug("LoginReq: KioskMode");

                                        string state = PlatformSpecificCalls.DoLoginKiosk();

                                        if (string.IsNullOrEmpty(state) == false)
                                        {
                                            sendMessage((int)UItasks.LoginRsp, Encoding.UTF8.GetBytes(state));
                                        }
                                    }
                                    else if (string.IsNullOrEmpty(DefaultValues.TenantID))
                                    {
                                        // Queued rather than handled inline, so the hub login runs
                                        // only after the events already waiting in EvtQ.
                                        EvtQ.EnqEvent(new UIEvent(UItasks.LoginHubReq, 0x00), false);
                                    }
                                    else
                                    {
                                        string state = PlatformSpecificCalls.DoLogin(showWebBrowser);
                                        if (string.IsNullOrEmpty(state) == false)
                                        {
                                            sendMessage((int)UItasks.LoginRsp, Encoding.UTF8.GetBytes(state));
                                        }
                                    }
                                }
                                break;

                            // Marks a login as pending and runs the hub login; only a non-empty
                            // state string is sent back as LoginRsp.
                            case UItasks.LoginHubReq:
                                {
                                    loginPending = true;

                                    string state = PlatformSpecificCalls.DoLoginHub();

                                    if (string.IsNullOrEmpty(state) == false)
                                    {
                                        sendMessage((int)UItasks.LoginRsp, Encoding.UTF8.GetBytes(state));
                                    }
                                }
                                break;

                            // Queues a fresh LoginReq, so the request goes through the full
                            // LoginReq branch above, including the kiosk and tenant checks.
                            case UItasks.LoginUpdateReq: // do the same as a LoginReq when we want new client secret....new scope
                                {
                                    EvtQ.EnqEvent(new UIEvent(UItasks.LoginReq, 0x00), false);
                                }
                                break;

                            case UItasks.LoginContinue:

                                // Ends the pending login, so a later InstallPrinters event goes
                                // ahead with the install instead of asking for login again.
                                PlatformSpecificCalls.DoLoginContinue();
                                loginPending = false;

                                break;

                            // Windows only: the share list from PrinterInfoUtils is sent back as
                            // JSON under GetSharesRsp.
                            case UItasks.GetSharesReq:
                                if (OperatingSystem.IsWindows())
                                {
                                    string str = Newtonsoft.Json.JsonConvert.SerializeObject(PrinterInfoUtils.getShares());
                                    sendMessage((int)UItasks.GetSharesRsp, System.Text.Encoding.UTF8.GetBytes(str));
                                }
                                break;

                            case UItasks.DeleteSharesReq:
                                if (OperatingSystem.IsWindows())
                                {
                                    // The payload is the printer name in UTF-8. A null payload
                                    // makes GetString throw, which the outer catch of the loop
                                    // logs before the next event.
                                    string printer = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    try
                                    {
                                        DeletePrinter(printer);
                                    }
                                    catch (Exception ex1)
                                    {
                                        SimpleLog.Log.Debug("UITasks: Delete printer, ex: {0}", ex1.Message);
                                    }
                                }
                                break;

                            // The payload is a queue resource ID. An unknown ID is only logged. On
                            // macOS the CUPS ID becomes the default after "use last printer" is
                            // turned off. On Windows a name with the sign ID is passed to
                            // Win32Utils.doCommand.
                            case UItasks.SetDefaultPrinter:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string tmpName = string.Empty;
                                    String resId = System.Text.Encoding.UTF8.GetString(uiEvent.data);

                                    QueueInfo qInfoTmp = PrinterInfoUtils.GetQueueInfoByResId(resId);
                                    if (qInfoTmp == null)
                                    {
                                        SimpleLog.Log.Error("SetDefaultPrinter: Queue not fornd, resId: {0}", resId);
                                    }
                                    else
                                    {
                                        if (OperatingSystem.IsMacOS())
                                        {
                                            tmpName = Cups.makeCupsID(qInfoTmp.printer.signId, qInfoTmp.resId);
                                            Cups.executeCmd("defaults", "write ~/Library/Preferences/org.cups.PrintingPrefs.plist UseLastPrinter -bool FALSE");
                                            Cups.executeCmd("lpoptions", string.Format("-d {0}", tmpName));
                                        }
                                        if (OperatingSystem.IsWindows())
                                        {
                                            tmpName = PrinterInfoUtils.makeNameWithSignId(qInfoTmp.printer.type, qInfoTmp.name, qInfoTmp.printer.signId);
                                            Win32Utils.doCommand(string.Format("/y /n\"{0}\"", tmpName));
                                        }

                                        SimpleLog.Log.Debug("SetDefaultPrinter: Default queue set to: {0}", tmpName);
                                    }
                                }
                                break;

                            // Only records that queues were requested. This changes how the later
                            // DeleteRegistry and InstallPrinters events are handled and sends
                            // nothing.
                            case UItasks.GetQueues:
                                installQueueFirstTime = true;
                                break;
                            // Both event types delete the registry entries first. Then
                            // InstallPrinters with a login pending queues LoginReq. Before any
                            // GetQueues event, the UI shows fetching data. After one,
                            // InstallPrinters starts the install and DeleteRegistry hides the
                            // window.
                            case UItasks.DeleteRegistry:
                            case UItasks.InstallPrinters:
                                PlatformSpecificCalls.doDelRegistry();
                                if (loginPending == true && uiEvent.type == UItasks.InstallPrinters)
                                {
                                    EvtQ.EnqEvent(new UIEvent(UItasks.LoginReq, 0x00), false);
                                    PlatformSpecificCalls.OnUICommEvent_StartInstallQueue_LoginPending();
                                }
                                else if (installQueueFirstTime == false)
                                {
                                    PlatformSpecificCalls.OnUICommEvent_StartInstallQueue_ShowFetchingData();
                                }
                                else
                                {
                                    if (uiEvent.type == UItasks.InstallPrinters)
                                    {
                                        SimpleLog.Log.Debug("Start1: runningVDI: {0}", runningVDI);

                                        PlatformSpecificCalls.OnUICommEvent_StartInstallQueue();
                                    }
                                    else
                                    {
                                        PlatformSpecificCalls.OnUICommEvent_StartInstallQueue_HideWindow();
                                    }
                                }
                                break;
                            case UItasks.GetQueuesRspQInfo:
                                //
                                // msg from service to test code
                                //
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string serializedResult = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    QueueInfo[] qInfo = JsonConvert.DeserializeObject<QueueInfo[]>(serializedResult);

                                    List<PrinterDetails> Printers = new List<PrinterDetails>();
                                    foreach (QueueInfo item in qInfo)
                                    {
                                        Printers.Add(new PrinterDetails(item, false));
                                    }
                                }
                                break;

                            // The UI is told first, then the same command is sent to the service
                            // with no payload.
                            case UItasks.DoneInstalling:
                                PlatformSpecificCalls.OnUICommEvent_DoneInstall();
                                sendMessage((int)UItasks.DoneInstalling, null);
                                break;

                            // These events come from the UI side and are sent to the service
                            // unchanged, with type and payload as received.
                            case UItasks.InstallProgress:
                            case UItasks.InstallUIErrorWarning:
                            case UItasks.GetJobServerState:
                            case UItasks.utClosePrinterDialog:
                                //
                                // Must be sent back to service
                                //
                                sendMessage((int)uiEvent.type, uiEvent.data);
                                break;

                            // Sends the current Userinfo as JSON, so the service gets whatever the
                            // last settings response or the UI put into it.
                            case UItasks.utSaveUserInformation:
                                sendMessage((int)uiEvent.type, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Userinfo)));
                                break;
                            // The payload is a JSON Progress object, which is handed straight to
                            // the platform UI.
                            case UItasks.InstallUIProgress:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    PrinterInformation.Progress p = JsonConvert.DeserializeObject<PrinterInformation.Progress>(System.Text.Encoding.UTF8.GetString(uiEvent.data));

                                    PlatformSpecificCalls.OnUICommEvent_InstallProgress(p);
                                }
                                break;

                            // The payload is a JSON array of PrinterDetails for the finished
                            // install; an empty payload skips the callback.
                            case UItasks.InstallUIDone:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    PrinterDetails[] Printers = JsonConvert.DeserializeObject<PrinterDetails[]>(Encoding.UTF8.GetString(uiEvent.data));

                                    PlatformSpecificCalls.OnUICommEvent_InstallDone(Printers);
                                }
                                break;

                            case UItasks.ActivateContext:
                                PlatformSpecificCalls.OnUICommEvent_OpenContextDlg();
                                break;

                            // The payload is the new version string, which is handed to the
                            // platform code; an empty payload is ignored.
                            case UItasks.KillYourSelf:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string newVersion = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                    PlatformSpecificCalls.OnUICommEvent_StartNewVersion(newVersion);
                                }
                                break;

                            case UItasks.PrintNotifyNewPrint:
                                // Unlike most cases, this one does no null check; a null or
                                // invalid payload throws, and the outer catch logs it.
                                notifyPrint = JsonConvert.DeserializeObject<NotifyPrint>(System.Text.Encoding.UTF8.GetString(uiEvent.data));
                                PlatformSpecificCalls.OnUICommEvent_NewPrintjobNotification(notifyPrint);
                                break;

                            case UItasks.PrintNotifyDenyPrint:
                                notifyPrint = JsonConvert.DeserializeObject<NotifyPrint>(System.Text.Encoding.UTF8.GetString(uiEvent.data));
                                PlatformSpecificCalls.OnUICommEvent_DenyPrintjobNotification(notifyPrint);
                                break;

                            // The UI is told only when printLater is false, viaTheCloud is true
                            // and stateNoNetwork is true; every other combination is ignored.
                            case UItasks.PrintNotifyCancelPrint:
                                NotifyPrintCancelled printCancelled = JsonConvert.DeserializeObject<NotifyPrinting.NotifyPrintCancelled>(System.Text.Encoding.UTF8.GetString(uiEvent.data));
                                if (printCancelled.printLater == false)
                                {
                                    if (printCancelled.viaTheCloud == true)
                                    {
                                        if (printCancelled.stateNoNetwork == true)
                                        {
                                            PlatformSpecificCalls.OnUICommEvent_DirectPrintViaCloudFailedByOfflineStateNotification(printCancelled);
                                        }
                                    }
                                }
                                break;

                            case UItasks.PrintNotifyOfflinePrintjob:
                                notifyPrint = JsonConvert.DeserializeObject<NotifyPrint>(System.Text.Encoding.UTF8.GetString(uiEvent.data));
                                PlatformSpecificCalls.OnUICommEvent_OfflinePrintjobNotification(notifyPrint);
                                break;

                            // A payload that fails to deserialize is logged and the callback is
                            // skipped by the break inside the catch. A good request is also logged
                            // at Error level before the UI is asked.
                            case UItasks.AskforPrintMethodReq:
                                printLaterReq printLater = new printLaterReq();
                                try
                                {
                                    printLater = JsonConvert.DeserializeObject<printLaterReq>(System.Text.Encoding.UTF8.GetString(uiEvent.data));
                                }
                                catch (Exception ex)
                                {
                                    SimpleLog.Log.Error("UI: AskforPrintMethod, ex: {0}", ex.Message);
                                    break;
                                }
                                SimpleLog.Log.Error("UI: AskforPrintMethod, sess: {0}, later: {1}", printLater.sess, printLater.printLater);
                                PlatformSpecificCalls.OnUICommEvent_AskForPrintMethod(printLater);
                                break;

                            // The answer from the UI is sent to the service unchanged.
                            case UItasks.AskforPrintMethodRsp:
                                sendMessage((int)uiEvent.type, uiEvent.data);
                                break;

                            // Same pattern as AskforPrintMethodReq: on a deserialization failure
                            // only the log happens, and otherwise the number of compatible queues
                            // is logged before the UI callback.
                            case UItasks.AskForDirectPrintAtOfflinePrintAnywhereReq:
                                directPrintAtOfflinePrintAnywhereReq directPrintAtOfflinePrintAnywhere = new directPrintAtOfflinePrintAnywhereReq();
                                try
                                {
                                    directPrintAtOfflinePrintAnywhere = JsonConvert.DeserializeObject<directPrintAtOfflinePrintAnywhereReq>(System.Text.Encoding.UTF8.GetString(uiEvent.data));
                                }
                                catch (Exception ex)
                                {
                                    SimpleLog.Log.Error("UI: AskForDirectPrintAtOfflinePrintAnywhere, ex: {0}", ex.Message);
                                    break;
                                }
                                SimpleLog.Log.Error("UI: AskForDirectPrintAtOfflinePrintAnywhere, sess: {0}, numQueues: {1}", directPrintAtOfflinePrintAnywhere.sess, directPrintAtOfflinePrintAnywhere.compatibleQueues.Count);
                                PlatformSpecificCalls.OnUICommEvent_AskForDirectPrintAtOfflinePrintAnywhere(directPrintAtOfflinePrintAnywhere);
                                break;

                            case UItasks.AskForDirectPrintAtOfflinePrintAnywhereRsp:
                                sendMessage((int)uiEvent.type, uiEvent.data);
                                break;

                            // Sends a status request to the service with no payload; the answer
                            // arrives later as StatusRsp.
                            case UItasks.StatusReq:
                                sendMessage((int)UItasks.StatusReq, null);
                                break;

                            // The status text is passed to the UI as UTF-8; an empty payload is
                            // ignored.
                            case UItasks.StatusRsp:

                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    PlatformSpecificCalls.OnUICommEvent_StatusRsp(Encoding.UTF8.GetString(uiEvent.data));
                                }
                                break;

                            // The payload is the suffix given to SimpleLog.Log.Rotate; without
                            // one, no rotation happens.
                            case UItasks.LogRotate:
                                if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                {
                                    string logSuffix = Encoding.UTF8.GetString(uiEvent.data);
                                    SimpleLog.Log.Rotate(logSuffix);
                                }
                                break;

                            // Windows only: JSON progress for driver configuration goes to the
                            // platform UI; on other platforms the event is dropped.
                            case UItasks.DriverConfiguration_Progress:
                                if (OperatingSystem.IsWindows())
                                {
                                    if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                    {
                                        string resultString = System.Text.Encoding.UTF8.GetString(uiEvent.data);
                                        DriverConfigurationProgress progress =
                                            JsonConvert.DeserializeObject<DriverConfigurationProgress>(resultString);

                                        PlatformSpecificCalls.OnUICommEvent_DriverConfigurationProgress(progress);
                                    }
                                }
                                break;

                            // Both values come from the raw payload through stateManager. For
                            // example, state 3 with stateValues -1 becomes the mask 1 << 3 = 8
                            // before the UI is told.
                            case UItasks.ClientSetState:
                                state = stateManager.getState(uiEvent.data);
                                stateValues = stateManager.getStateValues(uiEvent.data);
                                SimpleLog.Log.Debug("setClientState: state = {0}, stateValues = {1}", state, stateValues);

                                if (stateValues < 0)
                                {
                                    stateValues = 1 << (int)state;
                                }
                                PlatformSpecificCalls.OnUICommEvent_SetClientState(state, stateValues);
                                break;

                            // Forwarded to the service on Windows only; elsewhere the event is
                            // dropped.
                            case UItasks.SPT_GetProtocolVersion:
                                if (OperatingSystem.IsWindows())
                                {
                                    sendMessage((int)uiEvent.type, uiEvent.data);
                                }
                                break;

                            // Windows only: the JSON list of spooler entries goes to the platform
                            // UI.
                            case UItasks.SpoolJobListReq:
                                if (OperatingSystem.IsWindows())
                                {
                                    if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                    {
                                        string resultString = Encoding.UTF8.GetString(uiEvent.data);
                                        List<spoolInfo> spoolInfoForUI = JsonConvert.DeserializeObject<List<spoolInfo>>(resultString);
                                        PlatformSpecificCalls.OnUICommEvent_SpoolerJobListRsp(spoolInfoForUI);
                                    }
                                }
                                break;

                            // Forwarded to the service on Windows only, with the payload
                            // unchanged.
                            case UItasks.SPT_EnableProtocolReq:
                                if (OperatingSystem.IsWindows())
                                {
                                    sendMessage((int)uiEvent.type, uiEvent.data);
                                }
                                break;

                            // Windows only: the JSON list of job-manager entries goes to the
                            // platform UI.
                            case UItasks.JobManagerJobListReq:
                                if (OperatingSystem.IsWindows())
                                {
                                    if (uiEvent.data != null && uiEvent.data.Count() > 0)
                                    {
                                        string resultString = Encoding.UTF8.GetString(uiEvent.data);
                                        List<JobInformation.JobDataForUI> jobInfoForUI = JsonConvert.DeserializeObject<List<JobDataForUI>>(resultString);

                                        PlatformSpecificCalls.OnUICommEvent_JobManagerJobListRsp(jobInfoForUI);
                                    }
                                }
                                break;

                            // Sent to the service unchanged, on every platform.
                            case UItasks.DriverConfiguration_Start:
                                sendMessage((int)uiEvent.type, uiEvent.data);
                                break;

                            // Queued by SendMessageEnteringSleepMode and sent on from here, so it
                            // reaches the service only while connected.
                            case UItasks.State2_ClientEnterSleepMode:
                                SimpleLog.Log.Debug("UI: Computer is entering sleep mode, notifying service.");
                                sendMessage((int)uiEvent.type, uiEvent.data);
                                break;
                            // The leaving-sleep event takes the same path as the entering-sleep
                            // event above it.
                            case UItasks.State2_ClientLeaveSleepMode:
                                SimpleLog.Log.Debug("UI: Computer is leaving sleep mode, notifying service.");
                                sendMessage((int)uiEvent.type, uiEvent.data);
                                break;

                            // Accepted and ignored; ClientConnected already sends ClientSetVersion
                            // to the service.
                            case UItasks.ClientSetVersion:
                                break;

                            // Queued every minute by the timer; the platform code does the trust
                            // check on this thread.
                            case UItasks.CheckServerCertificate:
                                PlatformSpecificCalls.OnUICommEvent_CheckServerCertificateTrust();
                                break;

                            // The platform code records the trust, then an empty
                            // SetServerCertificateTrustRsp goes to the service.
                            case UItasks.SetServerCertificateTrust:
                                PlatformSpecificCalls.OnUICommEvent_SetServerCertificateTrust();
                                sendMessage((int)UItasks.SetServerCertificateTrustRsp, null);
                                break;


                            // Don't have a handler!
                            case UItasks.GetFullUser:
                            case UItasks.ClientGetConfig:
                            case UItasks.GetTopStats:
                            case UItasks.GetTopStatsRspQInfo:
                            case UItasks.GetFullUserReqSpooler:
                            case UItasks.GetQueuesRspPID:   // test API
                            case UItasks.GetPrinterInfo:
                            case UItasks.KillService:
                            // A ClientDisConnected event lands here only if Connected() was true
                            // again when it was dequeued, for example after a quick reconnect.
                            case UItasks.ClientDisConnected:
                            case UItasks.GetSharesRsp:
                            case UItasks.LoginRsp:
                                break;
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // Sets the stop event itself so the loop condition ends the thread even when
                    // the interrupt did not come from StopUITaskThread.
                    SimpleLog.Log.Error("UI: Caught signal to stop.");
                    _UITaskThreadStopRequest.Set();
                }
                catch (Exception ex)
                {
                    // Any other exception ends only the current event; the loop moves on to the
                    // next event.
                    SimpleLog.Log.Error("UI: Exception main pump", ex);
                }
            } while (_UITaskThreadStopRequest.WaitOne(0) == false);

            try
            {
                // A new delegate for the same static method compares equal to the one added, so
                // this removes the handler; the timer is then stopped and errors are ignored.
                serverCertCheckTimer.Elapsed -= new System.Timers.ElapsedEventHandler(ServerCertCheckTimerEvent);
                serverCertCheckTimer.Stop();
            }
            catch (Exception)
            {
            }

            SimpleLog.Log.Debug("UIClient: task messages stopped");
        }

        /// <summary>
        /// Runs on a thread-pool thread and only queues the event with replace set to false, so
        /// each tick queues its own check.
        /// </summary>
        public static void ServerCertCheckTimerEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            EvtQ.EnqEvent(new UIEvent(UItasks.CheckServerCertificate, null), false);
            return;
        }

        /// <summary>
        /// Deletes a printer through rundll32 and printui.dll's PrintUIEntry with /dn /q. Double
        /// quotes are removed so the name stays one quoted argument, for example a name with quotes
        /// around A becomes /n"My A". A process still running after 30000 ms is killed, and errors
        /// are only logged.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static void DeletePrinter(string name)
        {
            string exe = null;

            if (Win32Utils.Is64BitProcess)
            {
                exe = @"c:\Windows\sysWow64\rundll32.exe";
            }
            else
            {
                exe = @"c:\Windows\system32\rundll32.exe";
            }

            SimpleLog.Log.Error("UI: Delete printer {0}", name);
            try
            {
                string args = string.Format("printui.dll, PrintUIEntry /dn /q /n\"{0}\"", (name ?? string.Empty).Replace("\"", string.Empty));

                using (Process _proc = new Process())
                {
                    _proc.StartInfo = new ProcessStartInfo(exe, args);
                    _proc.StartInfo.RedirectStandardOutput = false;
                    _proc.StartInfo.UseShellExecute = false;
                    _proc.StartInfo.CreateNoWindow = true; // we dont want to see a window!
                    _proc.StartInfo.Verb = "runas";
                    _proc.Start();
                    _proc.WaitForExit(30000);
                    
                    if (_proc.HasExited == false) {
                        _proc.Kill();
                    }
                }
            }
            catch (Exception ex1)
            {
                SimpleLog.Log.Error("UI: Exception in deleting printer {0}", ex1.Message);
            }
        }
        #endregion


        #region Pipe communication from/to macOS service to/from UI
        /// <summary>
        /// Queues the event instead of sending it, so the message reaches the service through the
        /// UI task thread only while connected. It always returns true, whatever happens to the
        /// event.
        /// </summary>
        public static bool SendMessageEnteringSleepMode()
        {
            EvtQ.EnqEvent(new UIEvent(UItasks.State2_ClientEnterSleepMode, null), false);
            return true;
        }
        /// <summary>
        /// Same as SendMessageEnteringSleepMode, but for leaving sleep mode; it also always returns
        /// true.
        /// </summary>
        public static bool SendMessageLeavingSleepMode()
        {
            EvtQ.EnqEvent(new UIEvent(UItasks.State2_ClientLeaveSleepMode, null), false);
            return true;
        }
        #endregion
    }
}
