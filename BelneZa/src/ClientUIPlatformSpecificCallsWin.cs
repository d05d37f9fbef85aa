/*
 * Implements the Windows platform calls of the shared UI app: start-at-logon registry values, one
 * instance per session through a named mutex, relaunching into the users' sessions when started as
 * SYSTEM or as another user, and the WinForms tray window. Most OnUICommEvent members are called
 * on the UI task thread and post their GUI work to the main window's thread through onGUI. Answers
 * to the service go back as events on BelneZaUIApp.EvtQ or through sendMessage. The flags
 * waitingForQueues, installAfterLogin and serverCertTrusted carry state from one service message
 * to a later one that finishes the work. CreateGUI has to run before anything posts to the window,
 * and CleanUpGUI undoes what SetupWinForms, CreateGUI and EnsureOnlyOneInstanceIsRunning set up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ConfigurationUtils;
using DriverConfigurationInfo;
using JobInformation;
using Microsoft.Win32;
using NetworkUtils;
using Newtonsoft.Json;
using NotifyPrinting;
using PixDefault;
using PrinterInformation;
using SimpleLog;
using SpoolerInformation;
using StateController;
using UICommunication;
using WindowsSpool;

namespace BelneZa
{
    /// <summary>
    /// The Windows side of the UI app: start registration, one instance per session, the tray
    /// icon with MainForm, and the screens the service's messages drive. BelneZaUIApp calls the
    /// OnUICommEvent members on its UI task thread; they hand the work to the GUI thread.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class ClientUIPlatformSpecificCallsWin : IClientUIPlatformSpecificCalls
    {
        #region Win32 API
        /// <summary>
        /// The values are read straight from the native WTS_SESSION_INFO, so the members must keep
        /// the native order (0 to 9); StartInAllSessions only looks at WTSActive and
        /// WTSDisconnected.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Info class that makes WTSQuerySessionInformation return the session's user name as a
        /// Unicode string.
        /// </summary>
        private const int WTSUserName = 5;
        /// <summary>
        /// Tells CreateProcessAsUser that the environment block from CreateEnvironmentBlock is
        /// Unicode; without it the block would be read as ANSI.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        /// <summary>
        /// Show command handed to PrintUIEntryW.
        /// </summary>
        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Layout of one element of the array WTSEnumerateSessions returns; its marshalled size is
        /// the step used to walk that array, so the fields and their order must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Only cb and lpDesktop are set by startInSession; every other field stays zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled by CreateProcessAsUser; the caller owns both handles and has to close them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Version must be 1, and the returned array must be freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, out IntPtr ppSessionInfo, out int pCount);

        /// <summary>
        /// The returned buffer is allocated by the system and freed by the caller with
        /// WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int SessionId, int WTSInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Gives the primary token of the user logged on to a session; Windows only grants this to
        /// a caller running as the SYSTEM account.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int SessionId, out IntPtr phToken);

        /// <summary>
        /// Builds that user's environment variables from the token, so the started process gets the
        /// user's variables and not this process's.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        /// <summary>
        /// lpCommandLine is a StringBuilder because the Unicode variant may write to that buffer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        #endregion

        /// <summary>
        /// Where Windows starts programs at logon: HKLM's value for every user (the installer's),
        /// HKCU's for one user.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Only its state is logged, by CheckIfTorrarioServiceIsRunning.
        /// </summary>
        private const string TorrarioServiceName = "TorrarioService";

        /// <summary>
        /// Hidden tray window, made by CreateGUI on the GUI thread; onGUI posts to it and
        /// CleanUpGUI disposes it.
        /// </summary>
        private MainForm mainForm = null;
        /// <summary>
        /// Made on the first JobManagerJobListRsp and made again after the user has closed it.
        /// </summary>
        private JobManagerJobStatusDlg jobStatusDlg = null;
        /// <summary>
        /// RunGUI's message loop runs on this context; ExitThread on it ends RunGUI.
        /// </summary>
        private ApplicationContext appContext = null;
        /// <summary>
        /// Non-null only in the first instance of a session, from EnsureOnlyOneInstanceIsRunning
        /// until releaseInstanceMutex.
        /// </summary>
        private Mutex instanceMutex = null;
        /// <summary>
        /// Keeps one process from launching the UI app in the sessions twice.
        /// </summary>
        private bool startedInAllSessions = false;

        /// <summary>
        /// Set while the window shows "fetching" and the queues have not come yet; their arrival
        /// opens the printer list.
        /// </summary>
        private bool waitingForQueues = false;

        /// <summary>
        /// Set while adding printers waits for the user's sign-in.
        /// </summary>
        private bool installAfterLogin = false;

        /// <summary>
        /// The trust of the service's server certificate at the last check; null before the
        /// first check.
        /// </summary>
        private bool? serverCertTrusted = null;

        #region Start, registration and sessions
        /// <summary>
        /// This name is both the Run value's name and the session mutex's name, so renaming the
        /// assembly changes both.
        /// </summary>
        public string GetAssemblyName()
        {
            return typeof(ClientUIPlatformSpecificCallsWin).Assembly.GetName().Name;
        }

        public string GetClientVersion()
        {
            return Win32Utils.getClientVersion();
        }

        /// <summary>
        /// Removes the UI app's start at logon for every user and for this user (uninstall).
        /// </summary>
        public void alwaysUnregisterInRegistry()
        {
            // HKLM's Run key has a 64-bit and a 32-bit view and the value may sit in either, so
            // both views are cleaned.
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        deleteRunValue(hklm);
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one view is logged and the loop goes on with the other view and
                    // then with HKCU.
                    Log.Error("UI: Not able to open HKLM ({0}), ex: {1}", view, ex.Message);
                }
            }
            // HKCU is cleaned once, through its default view.
            deleteRunValue(Registry.CurrentUser);
        }

        /// <summary>
        /// Starts the UI app at this user's next logon; used when this start found another
        /// instance running.
        /// </summary>
        public void doSetRegistry()
        {
            try
            {
                // CreateSubKey opens the Run key with write access, or creates it when it is
                // missing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    // The path is quoted so Windows starts the right file even when the install
                    // folder has spaces; the value name is the one deleteRunValue looks for.
                    key.SetValue(GetAssemblyName(), "\"" + Environment.ProcessPath + "\"", RegistryValueKind.String);
                }
                Log.Info("UI: Start at logon registered for {0}", DefaultValues.UserName());
            }
            catch (Exception ex)
            {
                Log.Error("UI: Not able to register the start at logon, ex: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Removes the start at logon doSetRegistry made for this user, once the UI app runs.
        /// </summary>
        public void doDelRegistry()
        {
            deleteRunValue(Registry.CurrentUser);
        }

        /// <summary>
        /// Deletes this app's Run value under root. A missing key or value is no error, and any
        /// failure, such as no write access to HKLM, is only logged so the caller carries on.
        /// </summary>
        private void deleteRunValue(RegistryKey root)
        {
            try
            {
                // Opened writable, as DeleteValue needs; OpenSubKey returns null when the key does
                // not exist.
                using (RegistryKey key = root.OpenSubKey(RunKeyPath, true))
                {
                    if (key != null && key.GetValue(GetAssemblyName()) != null)
                    {
                        // throwOnMissingValue false keeps a value that vanished between the check
                        // and the delete from throwing.
                        key.DeleteValue(GetAssemblyName(), false);
                        Log.Info("UI: Start at logon removed from {0}", key.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("UI: Not able to remove the start at logon from {0}, ex: {1}", root.Name, ex.Message);
            }
        }

        /// <summary>
        /// A start outside a user's own session (as the installer's SYSTEM account, or as
        /// another user than the session's) starts the UI app in the users' sessions instead;
        /// true when this process has to end.
        /// </summary>
        public bool RestartIfNeededBySessionOrUserName()
        {
            // Session 0 is the services' session, which has no desktop user; a start there, such
            // as by the installer as SYSTEM, relaunches.
            int session = Process.GetCurrentProcess().SessionId;
            string sessionUser = getSessionUserName(session);
            // When the session's user cannot be read, this process goes on as it is.
            if (sessionUser == null)
            {
                return false;
            }
            // Staying needs both a user session and the same account as that session's user,
            // compared without case: a start as 'user1' in user1's session 2 stays, while session
            // 0, or a start as another account, relaunches.
            if (session != 0 && string.Equals(sessionUser, Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Log.Info("UI: Running as {0} in session {1} of '{2}', starting in the users' sessions", Environment.UserName, session, sessionUser);
            // A second call in the same process returns true without launching again.
            if (!startedInAllSessions)
            {
                StartInAllSessions();
            }
            // True even when no session got a new process, so the caller ends this instance in
            // every case.
            return true;
        }

        /// <summary>
        /// Starts the UI app (without arguments) as the user of every session a user is logged
        /// on to; sessions without a user get it from the start at logon. Needs the SYSTEM
        /// account (the installer's).
        /// </summary>
        public void StartInAllSessions()
        {
            IntPtr sessions;
            int count;
            // Server handle zero means this machine. On failure nothing is started and the flag
            // stays false, so a later call can try again.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out sessions, out count))
            {
                Log.Error("UI: Not able to list the sessions, error: {0}", Marshal.GetLastWin32Error());
                return;
            }
            // Set only once the enumeration has worked.
            startedInAllSessions = true;
            try
            {
                // The native array is contiguous, so element i starts i times the element size
                // after the first; with a 24-byte element, element 2 starts 48 bytes in.
                int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO info = Marshal.PtrToStructure<WTS_SESSION_INFO>(sessions + i * size);
                    // Skips session 0 and any session that is neither active nor disconnected,
                    // such as listeners; a disconnected session still has its user, so the app is
                    // already running when the user comes back.
                    if (info.SessionID == 0 || (info.State != WTS_CONNECTSTATE_CLASS.WTSActive && info.State != WTS_CONNECTSTATE_CLASS.WTSDisconnected))
                    {
                        continue;
                    }
                    // A null user (query failed) or an empty one (nobody logged on) gets no start,
                    // since WTSQueryUserToken needs a logged-on user.
                    if (string.IsNullOrEmpty(getSessionUserName(info.SessionID)))
                    {
                        continue;
                    }
                    startInSession(info.SessionID);
                }
            }
            finally
            {
                // Freed in finally so an exception while walking the array does not leak it;
                // PtrToStructure copied each element, station name included, so nothing read
                // refers to the buffer afterwards.
                WTSFreeMemory(sessions);
            }
        }

        /// <summary>
        /// Returns null when the query fails and an empty string for a session without a user;
        /// RestartIfNeededBySessionOrUserName treats the two differently.
        /// </summary>
        private static string getSessionUserName(int sessionId)
        {
            IntPtr buffer;
            int bytes;
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out buffer, out bytes))
            {
                Log.Error("UI: Not able to get the user of session {0}, error: {1}", sessionId, Marshal.GetLastWin32Error());
                return null;
            }
            try
            {
                // PtrToStringUni reads up to the terminating null; the ?? only covers a null
                // buffer.
                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Starts this executable again, without arguments, as the session's user on that session's
        /// interactive desktop, so it runs with the user's rights and environment and not SYSTEM's.
        /// </summary>
        private static void startInSession(int sessionId)
        {
            IntPtr token;
            if (!WTSQueryUserToken(sessionId, out token))
            {
                Log.Error("UI: No user token for session {0}, error: {1}", sessionId, Marshal.GetLastWin32Error());
                return;
            }
            IntPtr environment = IntPtr.Zero;
            try
            {
                // Without a block, IntPtr.Zero is passed on and the new process inherits this
                // process's environment.
                if (!CreateEnvironmentBlock(out environment, token, false))
                {
                    // Reset so finally does not destroy a block that was never made.
                    environment = IntPtr.Zero;
                }
                string exe = Environment.ProcessPath;
                STARTUPINFO startup = new STARTUPINFO();
                startup.cb = Marshal.SizeOf<STARTUPINFO>();
                // The interactive window station and desktop of the target session, where the user
                // sees the tray icon.
                startup.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION process;
                // The application name is given together with a quoted command line, so a path
                // with spaces is not split; the working directory is the executable's folder and
                // no handles are inherited.
                if (CreateProcessAsUser(token, exe, new StringBuilder("\"" + exe + "\""), IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, environment, Path.GetDirectoryName(exe), ref startup, out process))
                {
                    Log.Info("UI: Started in session {0}, pid {1}", sessionId, process.dwProcessId);
                    // The new process is not waited for; its handles are closed at once.
                    CloseHandle(process.hProcess);
                    CloseHandle(process.hThread);
                }
                else
                {
                    Log.Error("UI: Not able to start in session {0}, error: {1}", sessionId, Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                // The token is closed on every path, whether the start worked or not.
                CloseHandle(token);
            }
        }

        /// <summary>
        /// True when the UI app already runs in this session; the mutex is held until CleanUpGUI.
        /// </summary>
        public bool EnsureOnlyOneInstanceIsRunning()
        {
            bool createdNew;
            // Local\ limits the name to this session, so each user session can run one instance;
            // initiallyOwned true makes the first instance hold the mutex.
            instanceMutex = new Mutex(true, @"Local\" + GetAssemblyName(), out createdNew);
            if (!createdNew)
            {
                Log.Info("UI: Already running in this session");
                // The second instance keeps no handle, so only the owner's handle keeps the mutex
                // alive.
                instanceMutex.Dispose();
                instanceMutex = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A second call does nothing because of the null check; StartNewVersion and CleanUpGUI
        /// both call it.
        /// </summary>
        private void releaseInstanceMutex()
        {
            if (instanceMutex == null)
            {
                return;
            }
            try
            {
                // ReleaseMutex has to run on the thread that took the mutex or it throws; the
                // error is then logged and the handle is disposed anyway.
                instanceMutex.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Log.Error("UI: Not able to release the instance mutex, ex: {0}", ex.Message);
            }
            instanceMutex.Dispose();
            instanceMutex = null;
        }

        /// <summary>
        /// Only reports: the state goes to the log, and a missing service, for which the
        /// constructor or Status throws, is a warning.
        /// </summary>
        public void CheckIfTorrarioServiceIsRunning()
        {
            try
            {
                using (ServiceController service = new ServiceController(TorrarioServiceName))
                {
                    ServiceControllerStatus status = service.Status;
                    if (status == ServiceControllerStatus.Running)
                    {
                        Log.Debug("UI: {0} is running", TorrarioServiceName);
                    }
                    else
                    {
                        Log.Warning("UI: {0} is not running: {1}", TorrarioServiceName, status);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("UI: {0} not found: {1}", TorrarioServiceName, ex.Message);
            }
        }
        #endregion

        #region GUI life cycle
        public void SetupWinForms()
        {
            // Must run before the first window is made, since SetCompatibleTextRenderingDefault
            // throws after that.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Exceptions on the GUI thread are logged and do not end the app with the default
            // error dialog.
            Application.ThreadException += (sender, e) => Log.Error("UI: Exception in the GUI: {0}", e.Exception);

            // The Windows parts the UI tasks use: shares and installed queues (PrinterInfoUtils),
            // message boxes (UserNotification).
            WinPlatformSupport.WinPlatformSupport.Initialize();

            // A static event, so CleanUpGUI must unsubscribe or the handler keeps this object
            // alive.
            SystemEvents.PowerModeChanged += onPowerModeChanged;
        }

        /// <summary>
        /// Runs on the thread that runs the GUI (RunGUI).
        /// </summary>
        public void CreateGUI()
        {
            mainForm = new MainForm();
            // The UI task thread invokes on the window before it is first shown, which needs its
            // handle.
            IntPtr handle = mainForm.Handle;
            Log.Debug("UI: Main window {0}", handle);
        }

        /// <summary>
        /// Runs the GUI until the app is told to end (StartNewVersion); the window only hides.
        /// </summary>
        public void RunGUI()
        {
            // A context without a main form keeps the message loop running while the window is
            // hidden; ExitThread on it, as StartNewVersion calls, ends it.
            appContext = new ApplicationContext();
            Application.Run(appContext);
        }

        /// <summary>
        /// Unsubscribes from the power events, disposes the dialog and the window, and releases the
        /// instance mutex last, so the session's single-instance rule holds until the window is
        /// gone.
        /// </summary>
        public void CleanUpGUI()
        {
            SystemEvents.PowerModeChanged -= onPowerModeChanged;
            if (jobStatusDlg != null && !jobStatusDlg.IsDisposed)
            {
                jobStatusDlg.Dispose();
            }
            jobStatusDlg = null;
            if (mainForm != null)
            {
                // Without this the tray keeps the icon until the mouse passes over it.
                mainForm.notifyIcon.Visible = false;
                mainForm.Dispose();
                mainForm = null;
            }
            releaseInstanceMutex();
        }

        public void OnUITaskThreadStarted()
        {
            Log.Debug("UI: Task thread {0} started", Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Suspend and Resume are passed on to the service; other modes are only logged.
        /// </summary>
        private void onPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            Log.Info("UI: Power mode {0}", e.Mode);
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    BelneZaUIApp.SendMessageEnteringSleepMode();
                    break;
                case PowerModes.Resume:
                    BelneZaUIApp.SendMessageLeavingSleepMode();
                    break;
            }
        }

        /// <summary>
        /// Runs action on the GUI thread without waiting for it.
        /// </summary>
        private void onGUI(Action action)
        {
            // Read into a local so CleanUpGUI setting the field to null cannot strike between the
            // check and the call; the action itself reads mainForm when it runs.
            MainForm form = mainForm;
            if (form == null || form.IsDisposed)
            {
                Log.Error("UI: No main window");
                return;
            }
            try
            {
                // BeginInvoke queues action and returns at once, so the calling thread never waits
                // on the GUI.
                form.BeginInvoke(action);
            }
            catch (Exception ex)
            {
                // BeginInvoke throws when the window handle is gone, for example during shutdown;
                // the action is then dropped.
                Log.Error("UI: Not able to reach the GUI, ex: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Hands an answer for the service to the UI event queue as UTF-8 JSON of message, or with
        /// no data for null; this is how GUI-thread code gets results back to the UI task thread.
        /// </summary>
        private static void enqueue(UIComm.UItasks task, object message)
        {
            byte[] data = message == null ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(task, data), false);
        }

        /// <summary>
        /// Logs the text, then shows a balloon from the tray icon with the window title as its
        /// heading.
        /// </summary>
        private void notify(string text, ToolTipIcon icon)
        {
            Log.Info("UI: Notification: {0}", text);
            onGUI(() => mainForm.showNotification(mainForm.Text, text, icon));
        }
        #endregion

        #region Directory information
        /// <summary>
        /// Sends the directory record of a domain user to the service (SetAdsInformationInd, a
        /// JSON array of AdsInfo records).
        /// </summary>
        public void GetAndSendAdsInfo()
        {
            // Any failure, such as no reachable directory when reading the account, is only logged
            // and nothing is sent.
            try
            {
                // Current describes the account this process runs as; it is disposed after use.
                using (UserPrincipal user = UserPrincipal.Current)
                {
                    // Local and machine accounts send nothing.
                    if (user.ContextType != ContextType.Domain)
                    {
                        Log.Debug("UI: {0} is no domain user, no directory record", user.SamAccountName);
                        return;
                    }
                    // Values may be null, such as an account without an e-mail address, and are
                    // then sent as JSON null.
                    Dictionary<string, string> record = new Dictionary<string, string>()
                    {
                        { "samAccountName", user.SamAccountName },
                        { "userPrincipalName", user.UserPrincipalName },
                        { "distinguishedName", user.DistinguishedName },
                        { "displayName", user.DisplayName },
                        { "emailAddress", user.EmailAddress },
                        { "sid", user.Sid == null ? null : user.Sid.Value },
                        { "domain", user.Context.Name }
                    };
                    // A one-element array, since the message holds a list even for one user; on
                    // the reading side each key lands in AdsInfo.values.
                    string json = JsonConvert.SerializeObject(new List<Dictionary<string, string>>() { record });
                    BelneZaUIApp.sendMessage((int)UIComm.UItasks.SetAdsInformationInd, Encoding.UTF8.GetBytes(json));
                }
            }
            catch (Exception ex)
            {
                Log.Error("UI: No directory record, ex: {0}", ex.Message);
            }
        }
        #endregion

        #region Service connection and settings
        /// <summary>
        /// The connecting icon and status stay until the next state message.
        /// </summary>
        public void OnUICommEvent_ClientDisConnected()
        {
            onGUI(() =>
            {
                mainForm.setTrayState(Properties.Resources.TorrarioLogo_ConnectingToService, mainForm.Text);
                mainForm.setStatus("Connecting ...");
            });
        }

        /// <summary>
        /// Restores the plain logo; the state icons come with SetClientState.
        /// </summary>
        public void OnUICommEvent_Init()
        {
            onGUI(() => mainForm.setTrayState(Properties.Resources.TorrarioLogo, mainForm.Text));
        }

        /// <summary>
        /// Nothing to show: the settings are only logged here and read later from
        /// BelneZaUIApp.Userinfo, for example showPrintNotification.
        /// </summary>
        public void OnUICommEvent_GetUserSettingsRsp()
        {
            Log.Debug("UI: User settings of {0}, language: {1}, admin: {2}", BelneZaUIApp.Userinfo.name, BelneZaUIApp.Userinfo.language, BelneZaUIApp.Userinfo.isAdmin);
        }

        public void OnUICommEvent_GetConfigurationRsp()
        {
            Log.Debug("UI: Configuration {0}", ConfigInfoUtils.getConfiguration().name);
        }

        public void OnUICommEvent_GetCaptionsInfoRsp()
        {
            Log.Debug("UI: {0} captions", CaptionInformation.CaptionInfoUtils.getCaptionsCount());
        }

        /// <summary>
        /// stateValues is a bit set: bit n is set when stateManager.stateValue n applies.
        /// </summary>
        public void OnUICommEvent_SetClientState(stateManager.stateValue state, int stateValues)
        {
            MainForm form = mainForm;
            if (form != null)
            {
                form.installControl.setState(state, stateValues);
            }

            bool cloudOffline = (stateValues & (1 << (int)stateManager.stateValue.failedToConnect)) != 0;
            // No network and an outside network both count as an unknown network; together with
            // cloud offline this picks one of four icons.
            bool unknownNetwork = (stateValues & ((1 << (int)stateManager.stateValue.stateNoNetwork) | (1 << (int)stateManager.stateValue.stateOutsideNetwork))) != 0;
            onGUI(() =>
            {
                Icon icon;
                // failedToConnect together with stateNoNetwork picks
                // TorrarioLogo_CloudOffline_UnknownNetwork; failedToConnect alone picks
                // TorrarioLogo_CloudOffline.
                if (cloudOffline && unknownNetwork)
                {
                    icon = Properties.Resources.TorrarioLogo_CloudOffline_UnknownNetwork;
                }
                else if (cloudOffline)
                {
                    icon = Properties.Resources.TorrarioLogo_CloudOffline;
                }
                else if (unknownNetwork)
                {
                    icon = Properties.Resources.TorrarioLogo_UnknownNetwork;
                }
                else
                {
                    icon = Properties.Resources.TorrarioLogo;
                }
                // The tooltip is the window title followed by the state name in brackets.
                mainForm.setTrayState(icon, string.Format("{0} ({1})", mainForm.Text, state));
            });
        }

        /// <summary>
        /// json is shown as the status text just as it came.
        /// </summary>
        public void OnUICommEvent_StatusRsp(string json)
        {
            onGUI(() => mainForm.setStatus(json));
        }

        /// <summary>
        /// The tray icon's menu.
        /// </summary>
        public void OnUICommEvent_OpenContextDlg()
        {
            onGUI(() => mainForm.showTrayMenu());
        }

        /// <summary>
        /// The service has the new version: this instance ends and starts the program again.
        /// </summary>
        public void OnUICommEvent_StartNewVersion(string infoText)
        {
            Log.Info("UI: New version {0}, restarting", infoText);
            // Runs on the GUI thread so that releasing the mutex, starting the new process and
            // ending the loop happen in that order.
            onGUI(() =>
            {
                // The new instance takes the session's instance mutex.
                releaseInstanceMutex();
                try
                {
                    // Starts the same executable again directly as a child process, not through
                    // the shell.
                    Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false });
                }
                catch (Exception ex)
                {
                    Log.Error("UI: Not able to start the new version, ex: {0}", ex.Message);
                }
                // Ends RunGUI's loop; the ?. covers a call made before RunGUI created the context.
                appContext?.ExitThread();
            });
        }
        #endregion

        #region Adding printers
        /// <summary>
        /// The user's queues were (re)loaded: adding printers can show them now (GetQueues), and
        /// a window waiting for them shows them.
        /// </summary>
        public void OnUICommEvent_QueuesChanged()
        {
            // GetQueues is queued ahead of InstallPrinters, so the list the install uses is the
            // freshly loaded one.
            BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.GetQueues, null), false);
            // Only a window left on "fetching" by ShowFetchingData turns into the printer list;
            // otherwise a queue reload opens nothing.
            if (waitingForQueues)
            {
                // Cleared before queuing so a second reload does not open the list again.
                waitingForQueues = false;
                BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.InstallPrinters, null), false);
            }
        }

        public void OnUICommEvent_StartInstallQueue_LoginPending()
        {
            // DoLoginContinue reads this and starts adding printers once the sign-in is done.
            installAfterLogin = true;
            mainForm.loadingControl.showLoading(mainForm, "Waiting for your sign-in ...", true);
        }

        public void OnUICommEvent_StartInstallQueue_ShowFetchingData()
        {
            // QueuesChanged clears it and opens the printer list when the queues come.
            waitingForQueues = true;
            mainForm.loadingControl.showLoading(mainForm, "Fetching your printers ...", true);
        }

        public void OnUICommEvent_StartInstallQueue_HideWindow()
        {
            onGUI(() => mainForm.resetDlgs(false));
        }

        public void OnUICommEvent_StartInstallQueue()
        {
            // Cleared here as well, so a later queue reload does not open the list a second time.
            waitingForQueues = false;
            // The list is filled from the queues PrinterInfoUtils holds at this moment.
            mainForm.installControl.doPrinters(mainForm, PrinterInfoUtils.getQueues());
        }

        public void OnUICommEvent_InstallProgress(Progress prog)
        {
            // One step per queue installed.
            onGUI(() => mainForm.installControl.prbStatus.PerformStep());
        }

        public void OnUICommEvent_InstallDone(PrinterDetails[] details)
        {
            mainForm.installControl.InstallationDone(mainForm, details);
        }

        public void OnUICommEvent_DoneInstall()
        {
            onGUI(() => mainForm.resetDlgs(false));
        }

        /// <summary>
        /// The service's driver configuration waits (awaitUI) until the user has set up its
        /// temporary printer in the printer's properties; the answer is DriverConfiguration_Start
        /// with a DriverConfigurationUIDone.
        /// </summary>
        public void OnUICommEvent_DriverConfigurationProgress(DriverConfigurationProgress msg)
        {
            // Every progress message is logged; only one with awaitUI opens the printer
            // properties.
            Log.Info("UI: Driver configuration {0}: {1}, printer {2}, running: {3}, awaitUI: {4}", msg.profileID, msg.activity, msg.printerName, msg.running, msg.awaitUI);
            if (!msg.awaitUI)
            {
                return;
            }
            onGUI(() =>
            {
                // '/p /n "name"' opens the properties of that printer, e.g. printer Temp 1 gives
                // /p /n "Temp 1"; the call runs on the GUI thread and its result code is logged.
                int rc = Natives.PrintUIEntryW(mainForm.Handle, IntPtr.Zero, string.Format("/p /n \"{0}\"", msg.printerName), SW_SHOWNORMAL);
                Log.Info("UI: Driver configuration {0} edited, result: {1}", msg.profileID, rc);
                // A result of 0 counts as success; the profile id lets the service match the
                // answer to the configuration that waits for it.
                enqueue(UIComm.UItasks.DriverConfiguration_Start, new DriverConfigurationUIDone() { profileID = msg.profileID, result = rc == 0 });
            });
        }
        #endregion

        #region Print jobs
        public void OnUICommEvent_NewPrintjobNotification(NotifyPrint np)
        {
            // This setting only silences the notices about sent jobs; the deny, offline and cancel
            // notices below are shown regardless.
            if (!BelneZaUIApp.Userinfo.showPrintNotification)
            {
                return;
            }
            // A held job gets the print-later text whatever printer is named; otherwise the text
            // names the printer only when one is given.
            if (np.printLater)
            {
                notify(string.Format("{0} is held until you release it at a printer.", np.jobName), ToolTipIcon.Info);
            }
            else if (string.IsNullOrEmpty(np.printer))
            {
                notify(string.Format("{0} was sent to the printer.", np.jobName), ToolTipIcon.Info);
            }
            else
            {
                notify(string.Format("{0} was sent to {1}.", np.jobName, np.printer), ToolTipIcon.Info);
            }
        }

        public void OnUICommEvent_DenyPrintjobNotification(NotifyPrint np)
        {
            notify(string.Format("{0} was not printed: you may not print to {1}.", np.jobName, np.printer), ToolTipIcon.Warning);
        }

        public void OnUICommEvent_OfflinePrintjobNotification(NotifyPrint np)
        {
            notify(string.Format("The cloud cannot be reached: {0} was printed directly to {1}.", np.jobName, np.printer), ToolTipIcon.Warning);
        }

        public void OnUICommEvent_DirectPrintViaCloudFailedByOfflineStateNotification(NotifyPrintCancelled npc)
        {
            // The fields of npc are not used; the text is fixed.
            notify("The cloud cannot be reached: the print job was cancelled.", ToolTipIcon.Warning);
        }

        /// <summary>
        /// Asks the user to print now or later (the service's suggestion preselected) and answers
        /// with AskforPrintMethodRsp: the printLaterReq with the choice.
        /// </summary>
        public void OnUICommEvent_AskForPrintMethod(printLaterReq req)
        {
            onGUI(() =>
            {
                TaskDialogButton printNow = new TaskDialogButton("Print now");
                TaskDialogButton printLater = new TaskDialogButton("Print later");
                TaskDialogPage page = new TaskDialogPage()
                {
                    Caption = mainForm.Text,
                    Heading = "How do you want to print?",
                    Text = "Print later holds the job until you release it at a printer.",
                    Icon = TaskDialogIcon.Information,
                };
                page.Buttons.Add(printNow);
                page.Buttons.Add(printLater);
                // The service's suggestion only picks the default button; the user's choice
                // decides.
                page.DefaultButton = req.printLater ? printLater : printNow;

                // Modal on the GUI thread; closing the dialog without a button returns neither
                // button, which counts as print now.
                TaskDialogButton chosen = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
                // sess ties the answer to its request.
                printLaterReq rsp = new printLaterReq() { sess = req.sess, printLater = chosen == printLater };
                Log.Info("UI: Print method of session {0}: later: {1}", rsp.sess, rsp.printLater);
                enqueue(UIComm.UItasks.AskforPrintMethodRsp, rsp);
            });
        }

        /// <summary>
        /// Asks the user, while the cloud cannot be reached, on which compatible queue to print
        /// directly. Answers with AskForDirectPrintAtOfflinePrintAnywhereRsp: the chosen queue
        /// first in compatibleQueues, or none for no direct print.
        /// </summary>
        public void OnUICommEvent_AskForDirectPrintAtOfflinePrintAnywhere(directPrintAtOfflinePrintAnywhereReq req)
        {
            // A null list counts as empty.
            List<QueueInfo> offered = req.compatibleQueues ?? new List<QueueInfo>();
            // With nothing to offer, the answer goes at once without a dialog; an empty list means
            // no direct print.
            if (offered.Count == 0)
            {
                enqueue(UIComm.UItasks.AskForDirectPrintAtOfflinePrintAnywhereRsp, new directPrintAtOfflinePrintAnywhereReq() { sess = req.sess, compatibleQueues = new List<QueueInfo>() });
                return;
            }
            onGUI(() =>
            {
                TaskDialogButton print = new TaskDialogButton("Print");
                TaskDialogPage page = new TaskDialogPage()
                {
                    Caption = mainForm.Text,
                    Heading = "The cloud cannot be reached",
                    Text = "Print the job directly on one of these printers?",
                    Icon = TaskDialogIcon.Warning,
                };
                foreach (QueueInfo queue in offered)
                {
                    // Queues with a printer record show the name built with the printer's sign id,
                    // the others their plain name.
                    string name = queue.printer == null ? queue.name : PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, queue.printer.signId);
                    // Tag keeps the queue, so the checked radio button leads back to it.
                    page.RadioButtons.Add(new TaskDialogRadioButton(name) { Tag = queue });
                }
                // The first queue is preselected, so pressing Print without a change picks it.
                page.RadioButtons[0].Checked = true;
                page.Buttons.Add(print);
                page.Buttons.Add(TaskDialogButton.Cancel);
                page.DefaultButton = print;

                // Cancel or closing the dialog leaves queues empty, which means no direct print.
                TaskDialogButton chosenButton = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
                List<QueueInfo> queues = new List<QueueInfo>();
                if (chosenButton == print)
                {
                    TaskDialogRadioButton radio = page.RadioButtons.FirstOrDefault(r => r.Checked);
                    // Falls back to the first queue when no radio button is checked.
                    QueueInfo chosen = radio == null ? offered[0] : (QueueInfo)radio.Tag;
                    queues.Add(chosen);
                    // The other offered queues follow in their original order: offered A, B, C
                    // with B chosen gives B, A, C.
                    queues.AddRange(offered.Where(q => q != chosen));
                }
                Log.Info("UI: Direct print of session {0}: {1}", req.sess, queues.Count > 0 ? queues[0].name : "none");
                enqueue(UIComm.UItasks.AskForDirectPrintAtOfflinePrintAnywhereRsp, new directPrintAtOfflinePrintAnywhereReq() { sess = req.sess, compatibleQueues = queues });
            });
        }

        /// <summary>
        /// The spooler's jobs changed: an open job list asks the service again.
        /// </summary>
        public void OnUICommEvent_SpoolerJobListRsp(List<spoolInfo> info)
        {
            Log.Debug("UI: {0} spooler jobs", info == null ? 0 : info.Count);
            onGUI(() =>
            {
                // Only an open, visible list with a connected service asks again; otherwise the
                // change is ignored.
                if (jobStatusDlg != null && !jobStatusDlg.IsDisposed && jobStatusDlg.Visible && BelneZaUIApp._isConnected)
                {
                    // The answer comes back as JobManagerJobListRsp, which updates the dialog.
                    BelneZaUIApp.sendMessage((int)UIComm.UItasks.GetJobServerState, null);
                }
            });
        }

        /// <summary>
        /// The service's answer to GetJobServerState: shows the list (the dialog is made anew
        /// after the user closed it).
        /// </summary>
        public void OnUICommEvent_JobManagerJobListRsp(List<JobDataForUI> info)
        {
            onGUI(() =>
            {
                // A dialog the user closed is disposed, so a new one is made.
                if (jobStatusDlg == null || jobStatusDlg.IsDisposed)
                {
                    jobStatusDlg = new JobManagerJobStatusDlg();
                }
                jobStatusDlg.setValues(info);
            });
        }
        #endregion

        #region Server certificate
        /// <summary>
        /// Checks whether this user trusts the certificate of the service's local web server (the
        /// sign-in's callback); when that changed, SetServerCertificateTrust has the service check
        /// it again.
        /// </summary>
        public void OnUICommEvent_CheckServerCertificateTrust()
        {
            // null means the check could not run; the last known trust is kept and nothing is
            // sent.
            bool? trusted = isServerCertificateTrusted();
            if (trusted == null)
            {
                return;
            }
            // The first result only sets the baseline and only a later change is sent: null then
            // true sends nothing, while true then false queues SetServerCertificateTrust.
            bool changed = serverCertTrusted != null && serverCertTrusted != trusted;
            serverCertTrusted = trusted;
            if (changed)
            {
                BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.SetServerCertificateTrust, null), false);
            }
        }

        public void OnUICommEvent_SetServerCertificateTrust()
        {
            Log.Info("UI: Server certificate is {0} now", serverCertTrusted == true ? "trusted" : "not trusted");
        }

        /// <summary>
        /// Connects to the local HTTPS port and does a TLS handshake only to see whether this
        /// user's Windows builds a trusted chain for the server's certificate; null when the port
        /// does not answer within 5 seconds or the handshake fails.
        /// </summary>
        private static bool? isServerCertificateTrusted()
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // Wait returns false after 5000 ms without a connection; leaving the using
                    // block disposes the client.
                    if (!tcp.ConnectAsync("localhost", DefaultValues.WebServerSecurePort).Wait(5000))
                    {
                        return null;
                    }
                    tcp.ReceiveTimeout = 5000;
                    tcp.SendTimeout = 5000;
                    bool trusted = false;
                    using (SslStream ssl = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) =>
                    {
                        // Only chain errors count; a name mismatch or other policy errors do not
                        // change the result.
                        trusted = (errors & SslPolicyErrors.RemoteCertificateChainErrors) == 0;
                        // Every certificate is accepted so the handshake completes with trusted
                        // set; no data is sent over the stream.
                        return true;
                    }))
                    {
                        // "localhost" is the host name the certificate is checked against.
                        ssl.AuthenticateAsClient("localhost");
                    }
                    return trusted;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("UI: Server certificate not checked, ex: {0}", ex.Message);
                return null;
            }
        }
        #endregion

        #region Sign-in
        /// <summary>
        /// forceUI true shows the browser window; false starts it minimized.
        /// </summary>
        public string DoLogin(bool forceUI)
        {
            return openSignIn(DefaultValues.TenantID, forceUI);
        }

        public string DoLoginKiosk()
        {
            return openSignIn(DefaultValues.TenantID, true);
        }

        /// <summary>
        /// Without a tenant: the sign-in page lets the user pick it, and the callback comes with
        /// the tenant's name.
        /// </summary>
        public string DoLoginHub()
        {
            return openSignIn(null, true);
        }

        public void DoLoginContinue()
        {
            Log.Info("UI: {0} signed in", DefaultValues.CurrentSessName);
            // Set by StartInstallQueue_LoginPending; it is cleared before queuing so a later
            // sign-in does not start adding printers again.
            if (installAfterLogin)
            {
                installAfterLogin = false;
                BelneZaUIApp.EvtQ.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.InstallPrinters, null), false);
            }
        }

        /// <summary>
        /// Opens the browser on the OAuth sign-in; the redirect goes to the service's callback
        /// (BelneZaAuthCbURL) with state = the user, which is returned (null when no browser
        /// started). showBrowser false starts it minimized, for a sign-in that needs no input.
        /// </summary>
        private string openSignIn(string tenant, bool showBrowser)
        {
            // The session's user name is the OAuth state, which tells the callback who signed in
            // and is returned to the caller.
            string state = DefaultValues.CurrentSessName;
            // TokenURL is a format string that takes the auth port; its path is replaced by
            // /oauth/authorize.
            UriBuilder uri = new UriBuilder(string.Format(DefaultValues.TokenURL, DefaultValues.authPort));
            uri.Path = "/oauth/authorize";
            StringBuilder query = new StringBuilder("response_type=code");
            // A null or empty tenant leaves the parameter out.
            if (!string.IsNullOrEmpty(tenant))
            {
                query.Append("&tenant=").Append(Uri.EscapeDataString(tenant));
            }
            // Each value is escaped, e.g. a state "first last" is sent as first%20last.
            query.Append("&redirect_uri=").Append(Uri.EscapeDataString(DefaultValues.BelneZaAuthCbURL));
            query.Append("&state=").Append(Uri.EscapeDataString(state));
            // Setting Query replaces any query TokenURL had.
            uri.Query = query.ToString();

            Log.Info("UI: Sign-in of {0}: {1}", state, uri.Uri.AbsoluteUri);
            try
            {
                // UseShellExecute true opens the URL in the default browser; the window style is a
                // request the browser may not follow.
                Process.Start(new ProcessStartInfo(uri.Uri.AbsoluteUri)
                {
                    UseShellExecute = true,
                    WindowStyle = showBrowser ? ProcessWindowStyle.Normal : ProcessWindowStyle.Minimized
                });
            }
            catch (Exception ex)
            {
                Log.Error("UI: Not able to open the sign-in, ex: {0}", ex.Message);
                // null tells the caller that no sign-in was started.
                return null;
            }
            return state;
        }
        #endregion
    }
}
