using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace NetworkUtils
{
    /// <summary>
    /// Static OS helpers: OS and client versions, bitness, server and administrator checks,
    /// Authenticode check, console session and Wow64 file system redirection. Windows answers
    /// through the Win32 API, macOS through its command line tools; a call that cannot answer on
    /// the running OS gives a neutral value (empty string, false, 0).
    /// </summary>
    public static class Win32Utils
    {
        #region Win32 API
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        private const byte VER_NT_WORKSTATION = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode policy.</summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);

        [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeWow64DisableWow64FsRedirection(out IntPtr oldValue);

        [DllImport("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeWow64RevertWow64FsRedirection(IntPtr oldValue);

        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        private static extern uint NativeWTSGetActiveConsoleSessionId();

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);
        #endregion

        private static string clientVersion = null;

        #region Versions
        /// <summary>
        /// The version of the running program (its entry assembly), for example "3.4.0.1234".
        /// Callers send it in the User-Agent and compare it with InstallerUtilities.compareVersions,
        /// so it is numbers joined by dots.
        /// </summary>
        public static string getClientVersion()
        {
            if (clientVersion == null)
            {
                Assembly program = Assembly.GetEntryAssembly() ?? typeof(Win32Utils).Assembly;
                Version version = program.GetName().Version;
                clientVersion = version == null ? string.Empty : version.ToString();
            }
            return clientVersion;
        }

        /// <summary>
        /// The version of the .NET runtime the program runs on, for example "10.0.0".
        /// </summary>
        public static string GetDotNetVersion()
        {
            return Environment.Version.ToString();
        }

        /// <summary>
        /// The newest .NET Framework installed on Windows, read from the NDP registry keys (the
        /// v4 "Release" value, else the highest older version). 0.0 when none is found or on
        /// another OS.
        /// </summary>
        public static Version GetInstalledDotNetFrameworkVersion()
        {
            Version result = new Version(0, 0);
            if (!OperatingSystem.IsWindows())
            {
                return result;
            }

            try
            {
                using (Microsoft.Win32.RegistryKey ndp = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    if (ndp == null)
                    {
                        return result;
                    }

                    using (Microsoft.Win32.RegistryKey full = ndp.OpenSubKey(@"v4\Full"))
                    {
                        object release = full?.GetValue("Release");
                        if (release is int)
                        {
                            return frameworkVersionFromRelease((int)release);
                        }
                    }

                    // No 4.5 or later: the highest "Version" value of the older keys (v2.0.50727,
                    // v3.0, v3.5, v4\Client).
                    foreach (string name in ndp.GetSubKeyNames())
                    {
                        if (!name.StartsWith("v"))
                        {
                            continue;
                        }
                        using (Microsoft.Win32.RegistryKey key = ndp.OpenSubKey(name))
                        {
                            result = higherVersion(key, result);
                            foreach (string sub in new string[] { "Full", "Client" })
                            {
                                using (Microsoft.Win32.RegistryKey subKey = key?.OpenSubKey(sub))
                                {
                                    result = higherVersion(subKey, result);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Win32Utils: Not able to read the .NET Framework version: {0}", ex.Message);
            }
            return result;
        }

        [SupportedOSPlatform("windows")]
        private static Version higherVersion(Microsoft.Win32.RegistryKey key, Version current)
        {
            Version v;
            if (key != null && Version.TryParse(key.GetValue("Version") as string, out v) && v > current)
            {
                return v;
            }
            return current;
        }

        /// <summary>
        /// Minimum "Release" values of each .NET Framework 4.5+ version, as documented by
        /// Microsoft.
        /// </summary>
        private static Version frameworkVersionFromRelease(int release)
        {
            if (release >= 533320) return new Version(4, 8, 1);
            if (release >= 528040) return new Version(4, 8);
            if (release >= 461808) return new Version(4, 7, 2);
            if (release >= 461308) return new Version(4, 7, 1);
            if (release >= 460798) return new Version(4, 7);
            if (release >= 394802) return new Version(4, 6, 2);
            if (release >= 394254) return new Version(4, 6, 1);
            if (release >= 393295) return new Version(4, 6);
            if (release >= 379893) return new Version(4, 5, 2);
            if (release >= 378675) return new Version(4, 5, 1);
            if (release >= 378389) return new Version(4, 5);
            return new Version(4, 0);
        }

        /// <summary>
        /// The OS string sent to the server and stored with driver keys: "WIN_&lt;name&gt;_&lt;bits&gt;"
        /// on Windows, for example "WIN_10_64", "WIN_11_64", "WIN_2019_64" or "WIN_7_32" (the bits
        /// are the OS's, so "_32" selects the x86 driver tree); "MAC_&lt;major&gt;_64" on macOS 11 and
        /// later, "MAC_10_&lt;minor&gt;_64" before. Empty on other OSes.
        /// </summary>
        public static string GetOSVersion()
        {
            if (OperatingSystem.IsWindows())
            {
                return getWindowsOSVersion();
            }
            if (OperatingSystem.IsMacOS())
            {
                return getMacOSVersion();
            }
            return string.Empty;
        }

        [SupportedOSPlatform("windows")]
        private static string getWindowsOSVersion()
        {
            int major;
            int minor;
            int build;
            bool server;
            if (!getWindowsVersionInfo(out major, out minor, out build, out server))
            {
                Version v = Environment.OSVersion.Version;
                major = v.Major;
                minor = v.Minor;
                build = v.Build;
            }

            string name;
            if (major >= 10)
            {
                if (server)
                {
                    if (build >= 26100) name = "2025";
                    else if (build >= 20348) name = "2022";
                    else if (build >= 17763) name = "2019";
                    else name = "2016";
                }
                else
                {
                    name = build >= 22000 ? "11" : "10";
                }
            }
            else if (major == 6 && minor == 3)
            {
                name = server ? "2012R2" : "81";
            }
            else if (major == 6 && minor == 2)
            {
                name = server ? "2012" : "8";
            }
            else if (major == 6 && minor == 1)
            {
                name = server ? "2008R2" : "7";
            }
            else if (major == 6 && minor == 0)
            {
                name = server ? "2008" : "VISTA";
            }
            else
            {
                name = string.Format("{0}_{1}", major, minor);
            }

            return string.Format("WIN_{0}_{1}", name, Is64BitOperatingSystem ? "64" : "32");
        }

        [SupportedOSPlatform("macos")]
        private static string getMacOSVersion()
        {
            string output;
            Version v = null;
            if (runCommand("/usr/bin/sw_vers", "-productVersion", 10000, out output) == 0)
            {
                string text = output.Trim();
                if (!text.Contains("."))
                {
                    text += ".0";
                }
                Version.TryParse(text, out v);
            }
            if (v == null)
            {
                v = Environment.OSVersion.Version;
            }

            if (v.Major >= 11)
            {
                return string.Format("MAC_{0}_64", v.Major);
            }
            return string.Format("MAC_{0}_{1}_64", v.Major, v.Minor);
        }

        /// <summary>
        /// The real Windows version (RtlGetVersion is not subject to the manifest compatibility
        /// shim) and whether it is a server or domain controller product.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static bool getWindowsVersionInfo(out int major, out int minor, out int build, out bool server)
        {
            major = 0;
            minor = 0;
            build = 0;
            server = false;
            try
            {
                OSVERSIONINFOEXW info = new OSVERSIONINFOEXW();
                info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEXW));
                if (RtlGetVersion(ref info) != 0)
                {
                    return false;
                }
                major = info.dwMajorVersion;
                minor = info.dwMinorVersion;
                build = info.dwBuildNumber;
                server = info.wProductType != VER_NT_WORKSTATION;
                return true;
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Win32Utils: RtlGetVersion failed: {0}", ex.Message);
                return false;
            }
        }
        #endregion

        #region Machine and user
        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static bool Is64BitProcess
        {
            get { return Environment.Is64BitProcess; }
        }

        /// <summary>
        /// True on a Windows server product (server or domain controller). False on a Windows
        /// workstation and on every other OS.
        /// </summary>
        public static bool IsServer()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            int major;
            int minor;
            int build;
            bool server;
            if (!getWindowsVersionInfo(out major, out minor, out build, out server))
            {
                return false;
            }
            return server;
        }

        /// <summary>
        /// Windows: the process token holds the Administrators role (so it is elevated when UAC
        /// is on). macOS: the user is in the "admin" group. False elsewhere.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    {
                        WindowsPrincipal principal = new WindowsPrincipal(identity);
                        return principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                if (OperatingSystem.IsMacOS())
                {
                    string output;
                    if (runCommand("/usr/bin/id", "-Gn", 10000, out output) == 0)
                    {
                        foreach (string group in output.Split(new char[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (group == "admin")
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Win32Utils: IsUserAdministrator failed: {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The session of the user at the physical console, for a service running in session 0.
        /// -1 when no user session is attached; 0 on other OSes.
        /// </summary>
        public static int WTSGetActiveConsoleSessionId()
        {
            if (!OperatingSystem.IsWindows())
            {
                return 0;
            }
            return unchecked((int)NativeWTSGetActiveConsoleSessionId());
        }
        #endregion

        #region Signatures
        /// <summary>
        /// Whether the file carries a valid signature: Authenticode through WinVerifyTrust on
        /// Windows, codesign on macOS. A missing file, or any other OS, gives false.
        /// </summary>
        public static bool IsSigned(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SimpleLog.Log.Error("Win32Utils: IsSigned, file not found: {0}", path);
                return false;
            }

            if (OperatingSystem.IsWindows())
            {
                return isSignedWindows(path);
            }
            if (OperatingSystem.IsMacOS())
            {
                string output;
                int rc = runCommand("/usr/bin/codesign", string.Format("--verify --strict \"{0}\"", path.Replace("\"", string.Empty)), 60000, out output);
                SimpleLog.Log.Debug("Win32Utils: IsSigned, codesign {0}, cc: {1}", path, rc);
                return rc == 0;
            }

            SimpleLog.Log.Error("Win32Utils: IsSigned, no signature check on this OS: {0}", path);
            return false;
        }

        [SupportedOSPlatform("windows")]
        private static bool isSignedWindows(string path)
        {
            IntPtr filePath = IntPtr.Zero;
            IntPtr fileInfoPtr = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                filePath = Marshal.StringToHGlobalUni(path);

                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = filePath;
                fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = fileInfoPtr;
                data.dwStateAction = WTD_STATEACTION_VERIFY;
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, dataPtr, false);

                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int rc = WinVerifyTrust(new IntPtr(-1), ref action, dataPtr);

                // The verify call leaves state behind; it is released with a close call.
                data = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(data, dataPtr, false);
                WinVerifyTrust(new IntPtr(-1), ref action, dataPtr);

                if (rc != 0)
                {
                    SimpleLog.Log.Error("Win32Utils: IsSigned, {0} not trusted, cc: 0x{1:X8}", path, rc);
                }
                return rc == 0;
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Win32Utils: IsSigned, exception: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (dataPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataPtr);
                }
                if (fileInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
                if (filePath != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(filePath);
                }
            }
        }
        #endregion

        #region Wow64 file system redirection
        /// <summary>
        /// Turns off System32 redirection for this thread of a 32-bit process on 64-bit Windows;
        /// oldValue must be passed back to Wow64EnableWow64FsRedirection. False when nothing was
        /// changed (64-bit process, other OS).
        /// </summary>
        public static bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            try
            {
                IntPtr value;
                if (NativeWow64DisableWow64FsRedirection(out value))
                {
                    oldValue = value;
                    return true;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Debug("Win32Utils: Wow64DisableWow64FsRedirection: {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Restores the redirection state that Wow64DisableWow64FsRedirection saved in oldValue.
        /// </summary>
        public static bool Wow64EnableWow64FsRedirection(ref IntPtr oldValue)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            try
            {
                return NativeWow64RevertWow64FsRedirection(oldValue);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Debug("Win32Utils: Wow64EnableWow64FsRedirection: {0}", ex.Message);
            }
            return false;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Runs a printer command of the Windows printer UI: "rundll32 printui.dll,PrintUIEntry"
        /// with the given arguments (for example "/dl /n\"name\"" to delete a queue, "/y /n\"name\""
        /// to make it the default), and waits up to a minute for it to finish.
        /// </summary>
        public static void doCommand(string args)
        {
            if (!OperatingSystem.IsWindows())
            {
                SimpleLog.Log.Error("Win32Utils: doCommand is Windows only, args: {0}", args);
                return;
            }

            string exe = Path.Combine(Environment.SystemDirectory, "rundll32.exe");
            string arguments = "printui.dll,PrintUIEntry " + args;
            SimpleLog.Log.Debug("Win32Utils: doCommand: {0} {1}", exe, arguments);
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = new ProcessStartInfo(exe, arguments);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    if (!proc.WaitForExit(60000))
                    {
                        SimpleLog.Log.Error("Win32Utils: doCommand timed out: {0}", args);
                        proc.Kill();
                        proc.WaitForExit(10000);
                        return;
                    }
                    SimpleLog.Log.Debug("Win32Utils: doCommand done, cc: {0}", proc.ExitCode);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Win32Utils: doCommand exception: {0}, args: {1}", ex.Message, args);
            }
        }

        /// <summary>
        /// Runs a program, collects its standard output and returns its exit code; -1 when it
        /// could not start or did not end within timeoutMs.
        /// </summary>
        private static int runCommand(string file, string args, int timeoutMs, out string output)
        {
            output = string.Empty;
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = new ProcessStartInfo(file, args);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    // Read before waiting, so a full pipe cannot block the child.
                    System.Threading.Tasks.Task<string> read = proc.StandardOutput.ReadToEndAsync();
                    if (!proc.WaitForExit(timeoutMs))
                    {
                        proc.Kill();
                        SimpleLog.Log.Error("Win32Utils: {0} {1} timed out", file, args);
                        return -1;
                    }
                    output = read.GetAwaiter().GetResult();
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Win32Utils: {0} {1} failed: {2}", file, args, ex.Message);
                return -1;
            }
        }
        #endregion
    }
}
