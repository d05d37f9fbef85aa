using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WindowsSpool
{
    /// <summary>
    /// Driver and queue installation entry points of printui.dll and winspool.drv. Both set the
    /// thread's last Win32 error, which callers read with Marshal.GetLastWin32Error.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Natives
    {
        /// <summary>
        /// Runs a printui command line (as "rundll32 printui.dll,PrintUIEntry" does); 0 is success.
        /// </summary>
        [DllImport("printui.dll", EntryPoint = "PrintUIEntryW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);

        /// <summary>
        /// Installs a driver from an INF in the driver store; returns an HRESULT (0 is S_OK).
        /// A null server is the local machine, a null environment the current one.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "InstallPrinterDriverFromPackageW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InstallPrinterDriverFromPackageW(string pszServer, string pszInfPath, string pszDriverName, string pszEnvironment, uint dwFlags);
    }
}
