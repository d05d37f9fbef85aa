/*
 * Copies another Windows user's Internet proxy settings from the registry into the hive of the
 * account running this process, so that the proxy that user sees also applies here.
 * CopyUserProxySettings does nothing when copying is disabled in DefaultValues or when
 * HttpProxyInfoUtils already holds a custom proxy URL. Otherwise it scans the loaded hives under
 * HKEY_USERS. It uses AnalyzeConnection on each hive's binary connection blob to decide whether a
 * proxy is actually set, unless a specific SID is configured. For each hive it picks, it writes
 * the blobs, with a raised sequence number, and all Internet Settings values into the current
 * user's keys.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using System.Security.Principal;
using PixDefault;

namespace HttpProxyInformation
{
    public class SystemProxySettingsUtils
    {
        /// <summary>
        /// Bit masks tested against the flags integer at offset 8 of a connection blob; values can
        /// combine, e.g. 10 is PROXY_ON plus SERVER_ON.
        /// </summary>
        enum proxySetting
        {
            PROXY_ON = 8,
            SCRIPT_ON = 4,
            SERVER_ON = 2
        }


        /// <summary>
        /// Hive names never used as a source; List.Contains compares case-sensitively, unlike the
        /// own-user check below.
        /// </summary>
        static List<string> systemUsers = new List<string>() { ".DEFAULT", "S-1-5-18", "S-1-5-19", "S-1-5-20" };

        // To get proxy of LSA Service:
        // GWC is running in LSA, but registry item HKEY_CURRENT_USER isn't available for the LSA.
        // Therefore we search all user's keys in HKEY_USERS which have the word "Proxy" in it's value.
        // We test, if that's a proxy off/auto-detect setting. If yes, we copy the settings to our LSA account.
        [SupportedOSPlatform("windows")]
        static private bool AnalyzeConnection(byte[] data)
        {
            bool result = false;
            // Blobs shorter than ten bytes, including the empty default used when the registry
            // value is missing, count as having no proxy.
            if (data.Length < 10)
            {
                return false;
            }

            int version = BitConverter.ToInt32(data, 4);
            int proxyFlags = BitConverter.ToInt32(data, 8);
            SimpleLog.Log.Debug("CopyUserProxySettings: AnalyzeConnection, Proxy setting set to {0}, seq: {1}", proxyFlags, version);
            // After the header, three length-prefixed UTF-8 strings follow from offset 12: server,
            // bypass list and script URL. Each is a 4-byte little-endian length followed by that
            // many bytes.
            int o = 12;
            int iLen = BitConverter.ToInt32(data, o);
            o += 4;
            string proxyServer = Encoding.UTF8.GetString(data, o, iLen);
            o += iLen;
            iLen = BitConverter.ToInt32(data, o);
            o += 4;
            var proxyBypass = Encoding.UTF8.GetString(data, o, iLen);
            o += iLen;
            iLen = BitConverter.ToInt32(data, o);
            o += 4;
            string proxyScript = Encoding.UTF8.GetString(data, o, iLen);
            // PROXY_ON is only logged and never makes the result true on its own.
            if ((proxyFlags & (int)proxySetting.PROXY_ON) > 0)
            {
                SimpleLog.Log.Debug("CopyUserProxySettings: AnalyzeConnection, Proxy setting ON");
            }
            // A set script flag is enough, even when the script URL is empty; e.g. flags 6 gives
            // true whatever the server string holds.
            if ((proxyFlags & (int)proxySetting.SCRIPT_ON) > 0)
            {
                result = true;
                SimpleLog.Log.Debug("CopyUserProxySettings: AnalyzeConnection, Proxy script ON, script = {0}", proxyScript);
            }
            // The server flag counts only with a non-empty server, so flags 2 with a zero-length
            // server string returns false.
            if ((proxyFlags & (int)proxySetting.SERVER_ON) > 0)
            {
                SimpleLog.Log.Debug("CopyUserProxySettings: AnalyzeConnection, Proxy server ON, server = {0}", proxyServer);
                if (!string.IsNullOrEmpty(proxyServer))
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// The {0} placeholder is filled with a hive name, usually a SID, relative to HKEY_USERS.
        /// </summary>
        static string regPathInternetSettingsConnections = "{0}\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections";
        static string regPathInternetSettings = "{0}\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";


        [SupportedOSPlatform("windows")]
        static public void CopyUserProxySettings()
        {
            // Any nonzero value disables copying entirely.
            if (DefaultValues.getDisableCopyHttpProxySettings() != 0)
            {
                return;
            }

            // Skip, if HTTP proxy setting is already set
            if (HttpProxyInfoUtils.IsCustomProxyConfigured())
            {
                // An explicit proxy from HttpProxyInfoUtils takes precedence, so the registry is
                // left untouched.
                return;
            }

            // A null SID means any qualifying user. A given SID restricts copying to that hive and
            // skips the AnalyzeConnection test.
            var sid = DefaultValues.getCopyHttpProxySettingsOfUserSID();
            try
            {
                // The SID of the process account doubles as its subkey name under HKEY_USERS.
                String currentUser = WindowsIdentity.GetCurrent().User.Value;
                SimpleLog.Log.Debug("CopyUserProxySettings: Testing HTTP Proxy settings as user {0}", currentUser);

                // Both keys are opened writable because values are written into them later. When
                // key is null, the null-conditional leaves keyConnections null as well, so both
                // null checks sit inside the inner using.
                using (var key = Registry.Users.OpenSubKey(string.Format(regPathInternetSettings, currentUser), true)) // WritePermission requested
                {
                    using (var keyConnections = key?.OpenSubKey("Connections", true)) // WritePermission requested
                    {
                        if (key == null)
                        {
                            SimpleLog.Log.Error("CopyUserProxySettings: Failed to open registry key 'Internet Settings' of LSA");
                            return;
                        }
                        if (keyConnections == null)
                        {
                            SimpleLog.Log.Error("CopyUserProxySettings: Failed to open registry key 'Internet Settings/Connections' of LSA");
                            return;
                        }

                        // Every matching hive writes to the same keys, so when several users
                        // qualify, the last one enumerated wins.
                        foreach (var s in Registry.Users.GetSubKeyNames())
                        {
                            // skip system users
                            if (systemUsers.Contains(s))
                            {
                                continue;
                            }

                            // skip classes
                            if (s.EndsWith("_Classes"))
                            {
                                continue;
                            }

                            // skip own user
                            if (currentUser.Equals(s, StringComparison.InvariantCultureIgnoreCase))
                            {
                                continue;
                            }

                            // get user (if provided)
                            if (sid != null)
                            {
                                if (!sid.Equals(s, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    continue;
                                }
                            }

                            try
                            {
                                // The source hive is opened read-only; a missing Connections key
                                // just moves on to the next user.
                                using (var key2 = Registry.Users.OpenSubKey(string.Format(regPathInternetSettingsConnections, s)))
                                {
                                    if (key2 == null)
                                    {
                                        continue;
                                    }

                                    // The cast throws when a value exists with a non-binary kind;
                                    // the per-user catch below handles that.
                                    byte[] defConSettings = (byte[])key2.GetValue("DefaultConnectionSettings", new byte[] { });
                                    byte[] savelegacySettings = (byte[])key2.GetValue("SavedLegacySettings", new byte[] { });

                                    SimpleLog.Log.Dump("CopyUserProxySettings: DefaultConnectionSettings of " + s, defConSettings, 0, -1);

                                    // get user proxy settings, if exist
                                    if ((sid == null) && !AnalyzeConnection(defConSettings))
                                    {
                                        continue;
                                    }

                                    // Reached for every hive with a proxy, or for the configured
                                    // SID even when its blobs are empty.
                                    SimpleLog.Log.Debug("CopyUserProxySettings: Copying Proxy settings of user {0}", s);
                                    // increase version number
                                    try
                                    {
                                        byte[] lsaDefConSettings = (byte[])keyConnections.GetValue("DefaultConnectionSettings", new byte[] { });
                                        byte[] lsaSaveLegacySettings = (byte[])keyConnections.GetValue("SavedLegacySettings", new byte[] { });
                                        // The sequence number read here is the current account's,
                                        // e.g. 41. After the pre-increment, 42 is stored into the
                                        // source blob, so the written value is always newer than
                                        // what this account had.
                                        int version = BitConverter.ToInt32(lsaDefConSettings, 4);
                                        int version2 = BitConverter.ToInt32(lsaSaveLegacySettings, 4);
                                        // increment version to force update
                                        Array.Copy(BitConverter.GetBytes(++version), 0, defConSettings, 4, 4);
                                        Array.Copy(BitConverter.GetBytes(++version2), 0, savelegacySettings, 4, 4);
                                        SimpleLog.Log.Debug("CopyUserProxySettings: LSA Proxy settings seq0: {0}, seq1: {1}", version, version2);
                                    }
                                    catch (Exception ex)
                                    {
                                        // On failure, for example when either blob is shorter than
                                        // eight bytes, both blobs are still written below with
                                        // their original bytes.
                                        SimpleLog.Log.Debug("CopyUserProxySettings: Failed to query Proxy settings of LSA, ex: {0}", ex.Message);
                                    }
                                    // update LSA proxy settings!
                                    keyConnections.SetValue("DefaultConnectionSettings", defConSettings, RegistryValueKind.Binary);
                                    keyConnections.SetValue("SavedLegacySettings", savelegacySettings, RegistryValueKind.Binary);
                                }

                                // copy also auto detect script url
                                using (var key2 = Registry.Users.OpenSubKey(string.Format(regPathInternetSettings, s)))
                                {
                                    if (key2 == null)
                                    {
                                        continue;
                                    }

                                    // Every value of the source user's Internet Settings is
                                    // copied, not only proxy-related ones.
                                    var valueNames = key2.GetValueNames();
                                    foreach (var vs in valueNames)
                                    {
                                        var objForRegValue = key2.GetValue(vs);
                                        if (objForRegValue != null)
                                        {
                                            // SetValue with an object infers the registry kind
                                            // from the .NET type, e.g. int becomes DWORD and
                                            // byte[] becomes binary.
                                            key.SetValue(vs, objForRegValue);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors are contained per hive, so one unreadable user does not
                                // stop the scan.
                                SimpleLog.Log.Debug("CopyUserProxySettings: Error while copying proxy settings. ex: {0}", ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception exx)
            {
                // Covers failures outside the per-user loop, such as opening the current user's
                // keys.
                SimpleLog.Log.Error("CopyUserProxySettings: Error while testing Proxy settings. ex: {0}", exx.Message);
            }
            // The early returns above bypass this message.
            SimpleLog.Log.Debug("CopyUserProxySettings: Finished testing Proxy settings");
        }
    }
}
