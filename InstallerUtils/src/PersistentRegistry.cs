using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using PixDefault;
using SimpleLog;

namespace InstallerUtils
{
    /// <summary>
    /// Registry values the service hands to the UI (in its answer to CheckServerCertificate) for
    /// the UI to keep in the user's own registry, where the service, running as another account,
    /// cannot write.
    /// </summary>
    public class PersistentRegistry
    {
        /// <summary>
        /// data: UTF-8 JSON object of value name and value. A string is stored as REG_SZ, a whole
        /// number as REG_DWORD (REG_QWORD when it does not fit), a bool as REG_DWORD 1/0, and null
        /// deletes the value. Windows only: HKEY_CURRENT_USER\ + DefaultValues.RegPath. On macOS
        /// the registry is the one shared store the service writes itself, so there is nothing
        /// to keep.
        /// </summary>
        public static void clientReceive(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                Log.Debug("PersistentRegistry: No data");
                return;
            }
            try
            {
                Dictionary<string, object> values = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                if (values == null)
                {
                    return;
                }
                if (OperatingSystem.IsWindows())
                {
                    storeWin(values);
                }
            }
            catch (Exception ex)
            {
                Log.Error("PersistentRegistry: Not able to store the data: {0}", ex.Message);
            }
        }

        [SupportedOSPlatform("windows")]
        private static void storeWin(Dictionary<string, object> values)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DefaultValues.RegPath))
            {
                foreach (KeyValuePair<string, object> v in values)
                {
                    switch (v.Value)
                    {
                        case null:
                            key.DeleteValue(v.Key, false);
                            break;
                        case string s:
                            key.SetValue(v.Key, s, RegistryValueKind.String);
                            break;
                        case bool b:
                            key.SetValue(v.Key, b ? 1 : 0, RegistryValueKind.DWord);
                            break;
                        case long l when l >= Int32.MinValue && l <= Int32.MaxValue:
                            key.SetValue(v.Key, (int)l, RegistryValueKind.DWord);
                            break;
                        case long l:
                            key.SetValue(v.Key, l, RegistryValueKind.QWord);
                            break;
                        default:
                            Log.Error("PersistentRegistry: {0} has an unsupported type {1}", v.Key, v.Value.GetType().Name);
                            continue;
                    }
                    Log.Debug("PersistentRegistry: Stored {0}", v.Key);
                }
            }
        }
    }
}
