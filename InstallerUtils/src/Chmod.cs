using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SimpleLog;

namespace InstallerUtils
{
    [SupportedOSPlatform("macos")]
    public class Chmod
    {
        [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
        private static extern int sys_chmod(string path, ushort mode);

        /// <summary>
        /// Sets the permission bits of path, as the chmod command does.
        /// </summary>
        /// <param name="path">File or folder</param>
        /// <param name="mode">Octal permission bits, e.g. "600"</param>
        public static void chmod(string path, string mode)
        {
            ushort bits = Convert.ToUInt16(mode, 8);
            if (sys_chmod(path, bits) != 0)
            {
                Log.Error("Chmod: {0} {1} failed, errno {2}", mode, path, Marshal.GetLastPInvokeError());
            }
        }
    }
}
