/*
 * Keeps workstation settings in static fields backed by two stores: values under the LocalMachine
 * key at DefaultValues.RegWSPath, and a per-network map saved as Networks.json in
 * DefaultValues.ConfPath. Each registry-backed property reads its value on first use through a
 * getSet helper and writes straight through when assigned. Those helpers serialize access with
 * syncRoot and reopen the key writable before setting a value. The nw methods instead lock the
 * WSNetworks dictionary itself and call getSetWSNetwork, which loads the file only while the
 * dictionary is empty and rewrites it after changes. The workstation name is kept in three forms:
 * the given text, a near-Latin-1 ASCII version and an RFC 8187 encoded version, all computed when
 * the name is set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using PixDefault;
using PixRegistryAccess;


namespace WSConfigurationInfo
{
    public class WSConfigInfo
    {
        // This file is to be used to reflect the current status of configurable info managed by WSConfiguration.  This
        // Has two conditions of use, one to attempt to read current status of windows registry and another to write
        // changed WS status to windows registry.  Because this is called from multiple threads there is a need to
        // lock the reads and writes to windows registry with this in mind we are going to declare a static object that
        // will be used for our lock.
        //
        private static object syncRoot = new object();
        /// <summary>
        /// Null means not yet read. The getters use HasValue to decide when to go to the registry,
        /// and ForgetCachedCertSettings resets only the trust flag to null to force a reread.
        /// </summary>
        private static bool? _wsCertRenewal = null;
        private static bool? _wsServerCertIsTrusted = null;


        /// <summary>
        /// Per-network record, stored as the value in WSNetworks and serialized to Networks.json.
        /// Its public field names become the JSON property names, so renaming one changes the file
        /// format.
        /// </summary>
        private class nwInfo
        {
            public string id;
            public bool? clientMigratePrintQueues;
            public bool publishQueues;
            public bool homeOffice;

            public nwInfo()
            {
            }

        }

        /// <summary>
        /// Keyed by the mac string passed to nwAdd. The dictionary instance also serves as the lock
        /// object for every nw method, separate from syncRoot.
        /// </summary>
        private static Dictionary<string, nwInfo> WSNetworks = new Dictionary<string, nwInfo>();
        private static bool _disableAirPrint = false;
        private static bool _OnBehalfOf = false;
        /// <summary>
        /// Null or empty means the WSId getter still has to consult the registry.
        /// </summary>
        private static string _wsId;
        /// <summary>
        /// Null means WSGroups has not been loaded yet. An empty list counts as loaded.
        /// </summary>
        private static List<string> _wsGroups;

        public static bool disableAirPrint
        {
            get { return _disableAirPrint; }
            set { _disableAirPrint = value; }
        }
        public static bool OnBehalfOf
        {
            get { return _OnBehalfOf; }
            set { _OnBehalfOf = value; }
        }
        // GET and SET WS registry items
        //
        private static RegistryKey getWsRegistry(bool createIfNotExist)
        {
            RegistryKey rk = null;

            try
            {
                // Opened read-only, so callers that write close this key and reopen it writable.
                // Returns null when the key is absent and createIfNotExist is false, or after any
                // exception, which is only logged.
                rk = Registry.LocalMachine.OpenSubKey(DefaultValues.RegWSPath, false);
                if (rk == null && createIfNotExist)
                {
                    //
                    // Workstation does not exist in registry, create it
                    //
                    rk = Registry.LocalMachine.CreateSubKey(DefaultValues.RegWSPath);
                    if (rk == null)
                    {
                        SimpleLog.Log.Error("getWSRegistry: Not able to create WS in registry");
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("getWSRegistry: Ex: {0}", e.Message);
            }

            return rk;
        }

        /// <summary>
        /// With get true, reads WSId into _wsId; with get false, writes the current _wsId, creating
        /// the key first if needed. Reading never creates the key, so a machine without it simply
        /// gets an empty id.
        /// </summary>
        private static void getSetWSId(bool get)
        {
            RegistryKey rk = null;

            lock (syncRoot)
            {
                try
                {
                    //
                    // If SET we want to create it, if not exist GET we do not want to create it
                    //
                    rk = getWsRegistry(!get);
                    if (rk == null)
                    {
                        // Empty rather than null, so the WSId getter never hands out null.
                        _wsId = string.Empty;
                    }
                    else
                    {
                        if (get)
                        {
                            _wsId = (string)rk.GetValue("WSId");
                            if (_wsId == null)
                            {
                                _wsId = string.Empty;
                            }
                        }
                        else
                        {
                            rk.Close();
                            rk = null;
                            // The key from getWsRegistry may be read-only, so a writable handle is
                            // opened for SetValue. rk is set to null first so the finally block
                            // does not close it again. The other set paths below follow the same
                            // pattern.
                            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegWSPath, true))
                            {
                                key.SetValue("WSId", _wsId);
                            }
                        }
                    }
                }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
            }
            return;
        }

        public static string WSId
        {
            get
            {
                // An id missing from the registry leaves _wsId empty, so every later read goes
                // back to the registry and recomputes _wsUId until a value appears.
                if (String.IsNullOrEmpty(_wsId))
                {
                    //
                    // When using this config structure the first time read from registry
                    //
                    getSetWSId(true);
                    _wsUId = DefaultValues.getResourceID(_wsId);
                }
                return _wsId;
            }
            set
            {
                // The cache and the derived UId are updated before the write, so they hold the new
                // value even when the registry write throws out of getSetWSId.
                _wsId = value;
                _wsUId = DefaultValues.getResourceID(value);
                getSetWSId(false);
            }
        }

        private static void getSetWSGroups(bool get)
        {
            RegistryKey rk = null;

            lock (syncRoot)
            {
                try
                {
                    //
                    // If SET we want to create it, if not exist GET we do not want to create it
                    //
                    rk = getWsRegistry(!get);
                    if (rk == null)
                    {
                        _wsGroups = new List<string>();
                    }
                    else
                    {
                        if (get)
                        {
                            String listGroups = (string)rk.GetValue("WSGroups");

                            if (!string.IsNullOrEmpty(listGroups))
                            {
                                // Example: "a,,b," gives [a, b], because RemoveEmptyEntries drops
                                // the gaps, including the one left by the trailing comma the
                                // setter writes. A value made only of commas yields no entries and
                                // leaves _wsGroups as it was.
                                string[] values = listGroups.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (values.Count() > 0)
                                {
                                    _wsGroups = values.ToList<string>();
                                }
                            }
                            else
                            {
                                _wsGroups = new List<string>();
                            }
                        }
                        else
                        {
                            // Each group is followed by a comma, so [a, b] is stored as "a,b," and
                            // an empty list as "". _wsGroups must be non-null here, since the loop
                            // enumerates it.
                            string values = string.Empty;
                            foreach (string value in _wsGroups)
                            {
                                values += value + ",";
                            }
                            rk.Close();
                            rk = null;
                            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegWSPath, true))
                            {
                                key.SetValue("WSGroups", values);
                            }
                        }
                    }
                }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
            }
            return;
        }

        public static List<String> WSGroups
        {
            get
            {
                // Only null triggers a load. An empty list from the registry is cached and not
                // reread.
                if (_wsGroups == null)
                {
                    //
                    // When using this config structure the first time read from registry
                    //
                    getSetWSGroups(true);
                }
                return _wsGroups;
            }
            set
            {
                _wsGroups = value;
                getSetWSGroups(false);
            }
        }



        /// <summary>
        /// Keeps the flag as a DWORD 1 or 0 under the WSCertRenewal value. Get reads it; set writes
        /// the cached _wsCertRenewal, which the setter assigns before calling, so .Value below
        /// always has a value.
        /// </summary>
        private static void getSetWSCertRenewal(bool get)
        {
            RegistryKey rk = null;

            lock (syncRoot)
            {
                try
                {
                    //
                    // If SET we want to create it, if not exist GET we do not want to create it
                    //
                    rk = getWsRegistry(!get);
                    // With no key, the setting is treated as not enabled.
                    if (rk == null)
                    {
                        _wsCertRenewal = false;
                    }
                    else
                    {
                        if (get)
                        {
                            // A missing value means false. Unboxing to int throws if the value
                            // is not a DWORD. No catch is present here, so the exception reaches
                            // the WSCertRenewal getter.
                            var isSet = rk.GetValue("WSCertRenewal");

                            _wsCertRenewal = isSet != null && (int)isSet == 1;
                        }
                        else
                        {
                            rk.Close();
                            rk = null;
                            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegWSPath, true))
                            {
                                int isSet = _wsCertRenewal.Value ? 1 : 0;
                                key.SetValue("WSCertRenewal", isSet);
                            }
                        }
                    }
                }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
            }
            return;
        }

        public static bool WSCertRenewal
        {
            get
            {
                // After one read the value stays cached even when false, and
                // ForgetCachedCertSettings does not reset this flag.
                if (!_wsCertRenewal.HasValue)
                {
                    //
                    // When using this config structure the first time read from registry
                    //
                    getSetWSCertRenewal(true);
                }
                return _wsCertRenewal.Value;
            }
            set
            {
                _wsCertRenewal = value;
                getSetWSCertRenewal(false);
            }
        }


        //
        // Set or get certificate hash value
        //
        private static void getSetWSCertHash(bool get, bool root)
        {
            RegistryKey rk = null;

            lock (syncRoot)
            {
                try
                {
                    //
                    // If SET we want to create it, if not exist GET we do not want to create it
                    //
                    rk = getWsRegistry(!get);
                    // root selects the WSRootCertHash value and _wsRootCertHash; otherwise
                    // WSServerCertHash and _wsServerCertHash are used. A single call never touches
                    // the other cache.
                    if (rk == null)
                    {
                        if (root)
                        {
                            _wsRootCertHash = string.Empty;
                        }
                        else
                        {
                            _wsServerCertHash = string.Empty;
                        }
                    }
                    else
                    {
                        if (get)
                        {
                            if (root)
                            {
                                // A missing value yields null, so the getter's IsNullOrEmpty test
                                // stays true and the registry is read again on the next access.
                                _wsRootCertHash = (string)rk.GetValue("WSRootCertHash");
                            }
                            else
                            {
                                _wsServerCertHash = (string)rk.GetValue("WSServerCertHash");
                            }
                        }
                        else
                        {
                            rk.Close();
                            rk = null;
                            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegWSPath, true))
                            {
                                if (root)
                                {
                                    key.SetValue("WSRootCertHash", _wsRootCertHash);
                                }
                                else
                                {
                                    key.SetValue("WSServerCertHash", _wsServerCertHash);
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
            }
            return;
        }

        //
        // Service need to trust that a new certificate will be valid in its store, a server certificate for https is not a fully trusted certificate for the service
        //
        private static void getSetWSServerCertIsTrusted(bool get)
        {
            RegistryKey rk = null;

            lock (syncRoot)
            {
                try
                {
                    //
                    // If SET we want to create it, if not exist GET we do not want to create it
                    //
                    rk = getWsRegistry(!get);
                    if (rk == null)
                    {
                        //
                        // Not trusted
                        //
                        _wsServerCertIsTrusted = false;
                    }
                    else
                    {
                        if (get)
                        {
                            var isTrusted = rk.GetValue("WSServerCertIsTrusted");
                            if (isTrusted == null)
                            {
                                //
                                // Not trusted
                                //
                                _wsServerCertIsTrusted = false;
                            }
                            else
                            {
                                // Any nonzero DWORD counts as trusted, so 2 gives true; the setter
                                // itself writes only 1 or 0. A value that is not a DWORD fails the
                                // unboxing cast, and the exception leaves this method.
                                _wsServerCertIsTrusted = (int)isTrusted == 0 ? false : true;
                            }
                        }
                        else
                        {
                            rk.Close();
                            rk = null;
                            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegWSPath, true))
                            {
                                key.SetValue("WSServerCertIsTrusted", _wsServerCertIsTrusted.Value ? 1 : 0);
                            }
                        }
                    }
                }
                finally
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
            }
            return;
        }

        //
        // Use this method to forget what is in the cache if used script or other interface to update 
        // registry directly
        //
        public static void ForgetCachedCertSettings()
        {
            // Nulling these makes each of the three getters reread the registry on its next
            // access. WSCertRenewal keeps its cached value.
            _wsRootCertHash = null;
            _wsServerCertHash = null;
            _wsServerCertIsTrusted = null;
        }

       
        private static string _wsRootCertHash;

        public static string WSRootCertHash
        {
            get
            {
                // Empty counts as unloaded. Setting an empty hash writes it, but the next read
                // goes back to the registry.
                if (string.IsNullOrEmpty(_wsRootCertHash))
                {
                    //
                    // When using this config structure the first time read from registry
                    //
                    getSetWSCertHash(true, true);
                }
                return _wsRootCertHash;
            }
            set
            {
                _wsRootCertHash = value;
                getSetWSCertHash(false, true);
            }
        }

        private static string _wsServerCertHash;

        public static string WSServerCertHash
        {
            get
            {
                if (string.IsNullOrEmpty(_wsServerCertHash))
                {
                    //
                    // When using this config structure the first time read from registry
                    //
                    getSetWSCertHash(true, false);
                }
                return _wsServerCertHash;
            }
            set
            {
                _wsServerCertHash = value;
                getSetWSCertHash(false, false);
            }
        }

        public static bool WSServerCertIsTrusted
        {
            get
            {
                if (!_wsServerCertIsTrusted.HasValue)
                {
                    //
                    // When using this config structure the first time read from registry
                    //
                    getSetWSServerCertIsTrusted(true);
                }
                return _wsServerCertIsTrusted.Value;
            }
            set
            {
                _wsServerCertIsTrusted = value;
                getSetWSServerCertIsTrusted(false);
            }
        }

        private static string _wsName;
        private static string _wsNameInLatin1;
        private static string _wsNameInRFC8187;

        public static string WSName
        {
            get
            {
                // "NoName" is only what the getter returns; the field itself stays empty.
                if (String.IsNullOrEmpty(_wsName))
                {
                    return "NoName";
                }
                else
                {
                    return _wsName;
                }
            }
            set
            {
                // All three forms are derived here and nowhere else, so WSNameInLatin1 and
                // WSNameInRFC8187 read "NoName" until WSName is assigned. The value must not be
                // null, because ConvertStringToRFC8187 passes it to Encoding.UTF8.GetBytes, which
                // throws on null.
                _wsName = value;
                _wsNameInLatin1 = ConvertStringToClosestLatin1(value);
                _wsNameInRFC8187 = ConvertStringToRFC8187(value);
            }
        }

        public static string WSNameInLatin1
        {
            get
            {
                if (String.IsNullOrEmpty(_wsNameInLatin1))
                {
                    return "NoName";
                }
                else
                {
                    return _wsNameInLatin1;
                }
            }
            private set
            {
                _wsNameInLatin1 = value;
            }
        }

        public static string WSNameInRFC8187
        {
            get
            {
                if (String.IsNullOrEmpty(_wsNameInRFC8187))
                {
                    return "NoName";
                }
                else
                {
                    return _wsNameInRFC8187;
                }
            }
            private set
            {
                _wsNameInRFC8187 = value;
            }
        }

        /// <summary>
        /// Derived from WSId through DefaultValues.getResourceID. Stays null until WSId is
        /// assigned, or read while its cache is empty.
        /// </summary>
        static string _wsUId;
        public static string WSUId
        {
            get { return _wsUId; }
        }

        /// <summary>
        /// Builds an ASCII-only form of a name in two passes: first strip accents, then replace
        /// what Latin-1 cannot hold. If a pass throws, the error is logged and the result of the
        /// previous step is carried forward or returned.
        /// </summary>
        private static string ConvertStringToClosestLatin1(string input)
        {
            string normalizedString = input;
            try
            {
                // FormD splits an accented letter into its base letter plus combining marks.
                // Dropping NonSpacingMark and recomposing turns "é" into "e". Letters that have no
                // decomposition, such as "ß", pass through unchanged.
                string formD = input.Normalize(NormalizationForm.FormD);
                StringBuilder sb = new StringBuilder();
                for (int ich = 0; ich < formD.Length; ich++)
                {
                    if (CharUnicodeInfo.GetUnicodeCategory(formD[ich]) != UnicodeCategory.NonSpacingMark)
                    {
                        sb.Append(formD[ich]);
                    }
                }
                normalizedString = sb.ToString().Normalize(NormalizationForm.FormC);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Warning("ConvertStringToClosestLatin1: Failed to remove diactritics, ex: {0}", ex.Message);
            }

            try
            {
                // Converting from UTF-8 to ASCII
                byte[] utf8AsBytes = Encoding.UTF8.GetBytes(normalizedString);
                // Characters that have no ISO-8859-1 code, such as a CJK character, are encoded as
                // "_".
                Encoding iso = Encoding.GetEncoding("ISO-8859-1", new EncoderReplacementFallback("_"), new DecoderReplacementFallback("_"));
                byte[] isoAsBytes = Encoding.Convert(Encoding.UTF8, iso, utf8AsBytes);
                // Decoding the Latin-1 bytes as ASCII turns every byte above 0x7F into "?", so a
                // remaining "ß" (0xDF) ends up as "?" and the result is plain ASCII.
                return Encoding.ASCII.GetString(isoAsBytes);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("ConvertStringToClosestLatin1: Failed to convert from UTF-8 to ASCII, ex: {0}", ex.Message);
                return normalizedString;
            }
        }

        #region RFC8187

        // Convert string to RFC8187 filename* format
        private static string ConvertStringToRFC8187(string input)
        {
            // Produces the RFC 8187 ext-value form: the charset, an empty language tag between the
            // quotes, then the UTF-8 bytes. Example: "A Ö" becomes "utf-8''A%20%C3%96".
            StringBuilder encoded = new StringBuilder();

            // Append the charset prefix required by RFC8187
            encoded.Append("utf-8''");

            // Encode each byte
            foreach (var b in Encoding.UTF8.GetBytes(input))
            {
                // Check if the character is allowed in RFC8187 without encoding
                if ((b >= 0x61 && b <= 0x7A) || // a-z
                    (b >= 0x41 && b <= 0x5A) || // A-Z
                    (b >= 0x30 && b <= 0x39) || // 0-9
                    b == '!' || b == '#' || b == '$' || b == '&' || b == '+' ||
                    b == '-' || b == '.' || b == '^' || b == '_' || b == '`' ||
                    b == '|' || b == '~')
                {
                    // Add the character as is
                    encoded.Append((char)b);
                }
                else
                {
                    // Percent-encode the character
                    encoded.Append('%');
                    // X2 gives two upper-case hex digits per byte, so 0x2F is written as "%2F".
                    encoded.Append(b.ToString("X2")); // Hexadecimal representation
                }
            }

            return encoded.ToString();
        }
        #endregion

        #region Networking

        /// <summary>
        /// With get true, loads Networks.json into WSNetworks, but only while the dictionary is
        /// empty; with get false, writes WSNetworks out. Callers hold the WSNetworks lock. A
        /// missing file is first created from the in-memory map, so a read on an empty map then
        /// reads back "{}" and loads nothing.
        /// </summary>
        private static void getSetWSNetwork(bool get)
        {
            bool updated = false;
            string jsonData = null;

            //
            //  Get network data
            //
            var filePath = Path.Combine(DefaultValues.ConfPath, "Networks.json");
            try
            {
                if (!File.Exists(filePath))
                {
                    using (FileStream fs = File.Open(filePath, FileMode.Create, FileAccess.Write))
                    {
                        var jsonb = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(WSNetworks));
                        fs.Write(jsonb, 0, jsonb.Length);
                    }
                }

                // While the map holds entries the file is not reread, so changes made to it by
                // other means are not seen.
                if (get && WSNetworks.Count() == 0)
                {
                    //
                    // Load network information file
                    //
                    jsonData = File.ReadAllText(filePath);
                    if (!string.IsNullOrEmpty(jsonData))
                    {
                        var rawNetworks = JsonConvert.DeserializeObject<Dictionary<string, nwInfo>>(jsonData);
                        foreach (var rawNetwork1 in rawNetworks)
                        {
                            // Entries stored as JSON null are skipped, and updated forces the
                            // rewrite below, so the file loses them.
                            if (rawNetwork1.Value == null)
                            {
                                SimpleLog.Log.Debug("WSConfigInfo: Remove invalid network. ID: {0}", rawNetwork1.Key);
                                updated = true;
                            }
                            else
                            {
                                WSNetworks[rawNetwork1.Key] = rawNetwork1.Value;
                            }
                        }
                    }
                }

                // FileMode.Create truncates the file, so afterwards it holds exactly the current
                // dictionary.
                if (!get || updated)
                {
                    using (FileStream fs = File.Open(filePath, FileMode.Create, FileAccess.Write))
                    {
                        var jsonb = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(WSNetworks));
                        fs.Write(jsonb, 0, jsonb.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WSConfigInfo: Exception, read: {0}, ex: {1}", get, ex.Message);
                if (!string.IsNullOrEmpty(jsonData))
                {
                    SimpleLog.Log.Error("WSConfigInfo: Exception, data: {0}", jsonData);
                }
                // Any failure, including JSON that cannot be parsed, deletes the file. The next
                // call recreates it from whatever WSNetworks then holds.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Moves the workstation id and every stored network id onto host dc. Runs under the
        /// WSNetworks lock taken by nwAdjustDC, and reading or setting WSId also takes syncRoot.
        /// Any exception is logged and ends the work at that point.
        /// </summary>
        private static void getTestSetWSDC(string dc)
        {
            try
            {
                //
                // Get current WS data
                //
                var wsId = WSId;
                //
                // Change DC in WSId, if empty or emulated
                //
                if (!String.IsNullOrEmpty(wsId))
                {
                    // wsId must be an absolute URI. Otherwise the constructor throws, and nothing
                    // further, including the network file, is updated.
                    var wsUri = new Uri(wsId);
                    if (!wsUri.Host.Equals(dc))
                    {
                        wsId = wsId.Replace(wsUri.Host, dc);
                        WSId = wsId;
                    }
                }
                //
                // If network data exist update, we do not create new file
                //
                var filePath = Path.Combine(DefaultValues.ConfPath, "Networks.json");
                // Only an existing file is updated; getSetWSNetwork would otherwise create one.
                if (File.Exists(filePath))
                {
                    // Loads the networks from the file if none are in memory yet, then rewrites
                    // them with the new DC.
                    getSetWSNetwork(true);
                    foreach (var network in WSNetworks)
                    {
                        //
                        // Get UID for network
                        //
                        var nwUri = new Uri(network.Value.id);
                        // An entry whose id is empty or not an absolute URI throws here, which
                        // ends the loop before the file is rewritten.
                        if (!nwUri.Host.Equals(dc))
                        {
                            network.Value.id = network.Value.id.Replace(nwUri.Host, dc);
                        }
                    }
                    // Written directly rather than through getSetWSNetwork(false); either way the
                    // whole file is rewritten.
                    using (FileStream fs = File.Open(filePath, FileMode.Create, FileAccess.Write))
                    {
                        var jsonb = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(WSNetworks));
                        fs.Write(jsonb, 0, jsonb.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WSConfigInfo: Exception {0}", ex.Message);
            }
        }


        // To support multiple netwoks in a single datacenter we keep track of the 
        // network materials.  Two fields are kept for every nework the 
        // networkId consits of two parts, TenantUID and DC UUID the DC part is used
        // to determine which server to connect to.
        public static void nwClear()
        {
            // Clears memory and writes an empty map "{}" to the file, so the next read does not
            // bring the old entries back.
            lock (WSNetworks)
            {
                WSNetworks.Clear();
                getSetWSNetwork(false);
            }
        }

        /// <summary>
        /// Adds the entry for mac, or replaces it, and saves the whole map at once. publish and
        /// home feed nwPublish and nwHomeOffice. clientConv is what nwGetNetworkConvert returns,
        /// where null means no choice was made.
        /// </summary>
        public static void nwAdd(string mac, string nwUri, bool? clientConv, bool publish, bool home)
        {
            lock (WSNetworks)
            {
                var nwEntry = new nwInfo();
                nwEntry.id = nwUri;
                nwEntry.clientMigratePrintQueues = clientConv;
                nwEntry.publishQueues = publish;
                nwEntry.homeOffice = home;
                WSNetworks[mac] = nwEntry;
                getSetWSNetwork(false);
            }
        }

        /// <summary>
        /// True if any stored network has a non-empty id. Each nw reader first calls
        /// getSetWSNetwork(true), so the file is loaded when memory is empty.
        /// </summary>
        public static bool nwExist()
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                foreach (var element in WSNetworks)
                {
                    if (!string.IsNullOrEmpty(element.Value.id))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any entry has publishQueues set.
        /// </summary>
        public static bool nwPublish()
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                foreach (var element in WSNetworks)
                {
                    if (element.Value.publishQueues)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the resource id of the first entry, in dictionary enumeration order, whose
        /// homeOffice flag is set.
        /// </summary>
        public static string nwHomeOffice()
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                foreach (var element in WSNetworks)
                {
                    if (element.Value.homeOffice)
                    {
                        return DefaultValues.getResourceID(element.Value.id);
                    }
                }
            }
            //
            // If not set return null
            //
            return null;
        }

        public static bool nwFound(string nwUri)
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                foreach (var element in WSNetworks)
                {
                    if (!string.IsNullOrEmpty(element.Value.id))
                    {
                        // The given nwUri must contain the stored id, so a stored id matches any
                        // longer string that includes it. nwGetNetworkConvert tests the opposite
                        // direction.
                        if (nwUri.Contains(element.Value.id))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Exact lookup by MAC key. An unknown MAC gives an empty string, not null.
        /// </summary>
        public static string nwFind(string mac)
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);
                if (WSNetworks.ContainsKey(mac))
                {
                    return WSNetworks[mac].id;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Ids are returned converted by DefaultValues.getResourceID. Entries with an empty id are
        /// left out.
        /// </summary>
        public static List<string> nwGetUids()
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                var result = new List<string>();
                foreach (var element in WSNetworks)
                {
                    if (!String.IsNullOrEmpty(element.Value.id))
                    {
                        result.Add(DefaultValues.getResourceID(element.Value.id));
                    }
                }
                return result;
            }
        }

        public static string nwGetMacsStr()
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                var result = string.Empty;
                foreach (var element in WSNetworks)
                {
                    if (!String.IsNullOrEmpty(element.Key))
                    {
                        // Each key is followed by ";", so MACs m1 and m2 give "m1;m2;". An empty
                        // map gives "".
                        result += element.Key + ";";
                    }
                }
                return result;
            }
        }

        public static bool? nwGetNetworkConvert(string nwUri)
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                foreach (var element in WSNetworks)
                {
                    // Matches when the stored id contains nwUri, and returns the setting of the
                    // first such entry. Null comes back both for a matching entry with no setting
                    // and when nothing matches.
                    if (!String.IsNullOrEmpty(element.Value.id) && element.Value.id.Contains(nwUri))
                    {
                        return element.Value.clientMigratePrintQueues;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Holds the WSNetworks lock so no other nw call sees the map while its ids are being
        /// rewritten.
        /// </summary>
        public static void nwAdjustDC(string dc)
        {
            lock (WSNetworks)
            {
                getTestSetWSDC(dc);
            }
        }

        /// <summary>
        /// Builds the same id list as nwGetUids, joined for logs and messages.
        /// </summary>
        public static string nwToString(bool newLine = false)
        {
            lock (WSNetworks)
            {
                getSetWSNetwork(true);

                var result = new List<string>();
                foreach (var element in WSNetworks)
                {
                    if (!String.IsNullOrEmpty(element.Value.id))
                    {
                        result.Add(DefaultValues.getResourceID(element.Value.id));
                    }
                }
                //
                // Format string for output in logs and messages
                //
                var firstTime = true;
                string nws = string.Empty;
                foreach (var nw in result)
                {
                    if (!firstTime)
                    {
                        if (newLine)
                        {
                            // Example: ids A and B give "A, B", or with newLine "A " followed by a
                            // line break and "B". A single id gives just that id, and none gives
                            // "".
                            nws += " " + Environment.NewLine;
                        }
                        else
                            nws += ", ";
                    }
                    nws += nw;
                    firstTime = false;
                }
                return nws;
            }
        }
        #endregion
    }
}
