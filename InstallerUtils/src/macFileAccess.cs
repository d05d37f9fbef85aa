using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace InstallerUtils
{
    /// <summary>
    /// Symbolic links and mode bits through libc, for copying driver trees on macOS.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public class macFileAccess
    {
        /// <summary>
        /// Larger than struct stat (144 bytes on macOS).
        /// </summary>
        private const int statBufferSize = 256;
        /// <summary>
        /// st_mode follows the 4 byte st_dev in the 64-bit inode struct stat.
        /// </summary>
        private const int statModeOffset = 4;
        private const int permissionBits = 0xFFF;      // 07777

        [DllImport("libc", EntryPoint = "symlink", SetLastError = true)]
        private static extern int sys_symlink(string target, string linkPath);

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern nint sys_readlink(string path, byte[] buf, nuint bufSize);

        [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
        private static extern int sys_chmod(string path, ushort mode);

        // Intel macOS keeps the old 32-bit inode struct stat under the plain name; Apple silicon
        // has only the 64-bit inode one.
        [DllImport("libc", EntryPoint = "lstat$INODE64", SetLastError = true)]
        private static extern int sys_lstat_x64(string path, byte[] buf);

        [DllImport("libc", EntryPoint = "lstat", SetLastError = true)]
        private static extern int sys_lstat_arm64(string path, byte[] buf);

        /// <summary>
        /// Creates the symbolic link linkName pointing to target (target is stored as given, so a
        /// relative target stays relative to the link's folder).
        /// </summary>
        public static void createlink(string linkName, string target)
        {
            if (sys_symlink(target, linkName) != 0)
            {
                throw new IOException(string.Format("symlink {0} -> {1} failed, errno {2}", linkName, target, Marshal.GetLastPInvokeError()));
            }
        }

        /// <summary>
        /// The target a symbolic link points to, as stored in the link.
        /// </summary>
        public static string readlink(string path)
        {
            byte[] buf = new byte[4096];                // PATH_MAX is 1024 on macOS
            nint len = sys_readlink(path, buf, (nuint)buf.Length);
            if (len < 0)
            {
                throw new IOException(string.Format("readlink {0} failed, errno {1}", path, Marshal.GetLastPInvokeError()));
            }
            return Encoding.UTF8.GetString(buf, 0, (int)len);
        }

        /// <summary>
        /// st_mode (file type and permission bits) of path itself; a symbolic link is not followed.
        /// </summary>
        public static ushort getStat(string path)
        {
            byte[] buf = new byte[statBufferSize];
            int rc = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? sys_lstat_x64(path, buf) : sys_lstat_arm64(path, buf);
            if (rc != 0)
            {
                throw new IOException(string.Format("lstat {0} failed, errno {1}", path, Marshal.GetLastPInvokeError()));
            }
            return BitConverter.ToUInt16(buf, statModeOffset);
        }

        /// <summary>
        /// Fills accessRights of each file from getStat; a file that cannot be read keeps its value.
        /// </summary>
        public static void getFileStat(List<UploadDrivers.fileInfoSha256> files)
        {
            foreach (UploadDrivers.fileInfoSha256 file in files)
            {
                try
                {
                    file.accessRights = getStat(file.name);
                }
                catch (IOException ex)
                {
                    SimpleLog.Log.Debug("getFileStat: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets the permission bits of a mode from getStat on path; the file type bits are ignored.
        /// </summary>
        public static void setStat(string path, ushort mode)
        {
            if (sys_chmod(path, (ushort)(mode & permissionBits)) != 0)
            {
                throw new IOException(string.Format("chmod {0} {1} failed, errno {2}", Convert.ToString(mode & permissionBits, 8), path, Marshal.GetLastPInvokeError()));
            }
        }
    }
}
