namespace PixRegistryAccess
{
    /// <summary>
    /// Provides access to the Windows Registry, including the local machine key and its related values
    /// </summary>
    public class Registry
    {
        /// <summary>
        /// Provides access to the HKEY_LOCAL_MACHINE registry key and its related values
        /// </summary>
        public class LocalMachine
        {
            /// <summary>
            /// Retrieves a subkey as read-only.
            /// </summary>
            /// <param name="name">Name or path of subkey to open. This string is not case-sensitive</param>
            /// <param name="writable">true if you need write access to the key</param>
            /// <returns>
            /// The subkey requested, or <c>null</c> if the operation failed.
            /// </returns>
            public static RegistryKey OpenSubKey(string name, bool writable = false)
            {
                // Every call is handed to RegistryKey, so this class holds no state of its own.
                // Callers get read-only access unless they pass true for writable.
                return RegistryKey.LocalMachineOnly_OpenSubKey(name, writable);
            }

            /// <summary>
            /// Retrieves a subkey and gives the option to set permissions on new keys.
            /// </summary>
            /// <param name="name">Name or path of subkey to open. This string is not case-sensitive</param>
            /// <param name="permissionCheck">One of the enumeration values that specifies whether the key should be opened for read or read/write access</param>
            /// <returns>
            /// The subkey requested, or <c>null</c> if the operation failed.
            /// </returns>
            public static RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck)
            {
                // Same lookup as the bool overload, but access is chosen through the
                // RegistryKeyPermissionCheck value instead of a flag.
                return RegistryKey.LocalMachineOnly_OpenSubKey(name, permissionCheck);
            }

            /// <summary>
            /// Retrieves a subkey, creating before if it does not exist
            /// </summary>
            /// <param name="subkey">Name of the key that is to be created or updated</param>
            /// <returns>The newly created or updated key</returns>
            public static RegistryKey CreateSubKey(string subkey)
            {
                // Unlike OpenSubKey, there is no read-only choice here; the key comes back from
                // the create path whether or not it already existed.
                return RegistryKey.LocalMachineOnly_CreateSubKey(subkey);
            }
        }
    }
}
