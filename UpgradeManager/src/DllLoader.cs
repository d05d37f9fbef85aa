/*
 * Loads a native library by path through LoadLibrary and records each path that loaded, so a
 * repeated request returns true without calling LoadLibrary again.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace UpgradeManager
{
    [SupportedOSPlatform("windows")]
    public class DllLoader
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        [SupportedOSPlatform("windows")]
        private static extern IntPtr LoadLibrary(string librayName);


        public static bool LoadDll(string path)
        {

            if(loadedDLL.Contains(path))
            {
                return true;
            }
            else if(LoadLibrary(path) != IntPtr.Zero)
            {
                loadedDLL.Add(path);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Paths are matched as exact, case-sensitive strings, so one file named two ways is loaded
        /// and listed twice.
        /// </summary>
        private static List<string> loadedDLL = new List<string>();
    }
}
