using System;
using System.Runtime.InteropServices;
using System.Security;

namespace InstallerUtils
{
    /// <summary>
    /// Provides helper methods for SecureString in .Net Core
    /// </summary>
    public class SecureStringHelper
    {
        /// <summary>
        /// Gets a string from a SecureString
        /// </summary>
        /// <param name="securestr">System.Security.SecureString.</param>
        public static string GetString(SecureString securestr)
        {
            // Null input gives null, and a failed conversion also gives null rather than an
            // exception.
            if (securestr == null) { return null; }
            var unmanagedstr = IntPtr.Zero;
            try
            {
                unmanagedstr = Marshal.SecureStringToGlobalAllocUnicode(securestr);
                return Marshal.PtrToStringUni(unmanagedstr);
            }
            catch (Exception) { return null;}
            finally
            {
                // Clears the unmanaged copy before freeing it, so the plain text does not stay in
                // native memory; a zero pointer is accepted.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedstr);
            }
        }

        /// <summary>
        /// Converts a string to SecureString
        /// </summary>
        public static SecureString GetSecureString(string str)
        {
            SecureString secure = new SecureString();
            // A null string throws here; the result is left writable and not made read-only.
            foreach (char c in str)
            {
                secure.AppendChar(c);
            }
            return secure;
        }


    }
}
