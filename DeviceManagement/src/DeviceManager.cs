/*
 * Keeps a process-wide list of SNMP credential sets parsed from HAL JSON and uses them to query
 * printers over SNMP or over a redirect test URL. StoreSNMP replaces the whole list, updateSNMP
 * applies a single create, update or delete, and getSNMP resolves a uid to its parameters or falls
 * back to the shared V1 "public" set; these methods and deleteSNMP change or read the list under
 * SNMPListLock. getDeviceStatus_V2 and doDeviceMIBWalk check their inputs, queue work on the
 * instance's thread pool and return NO_ERROR once it is queued, so the real outcome reaches the
 * caller only through the task callback. Get and Walk do the SNMP v1/v2c/v3 exchanges through
 * SharpSnmpLib, log or swallow failures and return whatever values were collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Collections;

using HalClient.Net.Parser;

using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Torrario.Utilities;
using PixDefault;
using System.Net.Sockets;
using NetworkUtils;
using InstallerUtils;
using ConfigurationUtils;
using ServerCommunication;
using SimpleLog;

namespace DeviceManagement
{
    public class DeviceManager
    {
        /// <summary>
        /// StringEnumConverter makes JSON carry the member name, such as "V1", instead of its
        /// number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum SnmpServerVersion
        {
            V1 = 0,
            V3 = 1,
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum SnmpServerAuth
        {
            NONE = 0,
            SHA = 1,
            MD5 = 2,
            SHA2 = 3,
        }

        /// <summary>
        /// These names are the same strings that StoreSNMP and getSNMPvar compare against the
        /// "authenticationLevel" attribute.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ServerAuthenticationLevel
        {
            NOAUTHNOPRIV = 0,
            AUTHNOPRIV = 1,
            AUTHPRIV = 2,
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum SnmpServerPrivacy
        {
            NONE = 0,
            DES = 1,
            AES = 2,
        }

        /// <summary>
        /// Credentials for one SNMP target: community is used on the V1/V2c paths, while user,
        /// level, phrases, algorithm names and contextName are used on the V3 path. Fields filled
        /// by the parsers hold an empty string rather than null when the attribute is missing.
        /// </summary>
        public class DeviceManagementParam
        {
            public string community { get; set; } // V1 and V2
            /// <summary>
            /// Get sends a community-based request for any value other than V3, while Walk picks a
            /// plain walk for V1, a bulk walk for V2 and the V3 path for anything else.
            /// </summary>
            public VersionCode version { get; set; }
            public string user { get; set; }
            public string authPhrase { get; set; }
            /// <summary>
            /// Flag set tested bitwise by the provider builders: the Authentication bit selects a
            /// real authentication provider and the Privacy bit selects an encrypting privacy
            /// provider.
            /// </summary>
            public Levels level { get; set; } // V3
            /// <summary>
            /// Algorithm name matched case-insensitively by GetAuthenticationProviderByName, for
            /// example "sha256".
            /// </summary>
            public string authentication { get; set; }
            /// <summary>
            /// Cipher name matched case-insensitively by GetPrivacyProviderByName; an unrecognised
            /// name still gets AES.
            /// </summary>
            public string privacy { get; set; }
            public string privPhrase { get; set; }
            /// <summary>
            /// Sent as the context name in V3 GetRequest messages and in bulk walks.
            /// </summary>
            public string contextName { get; set; }
        }

        /// <summary>
        /// One stored SNMP configuration: a display name, the resource ID taken from its self link,
        /// and the credentials.
        /// </summary>
        public class SNMPvars
        {
            public string name;
            /// <summary>
            /// Lookup key used by getSNMP, updateSNMP and deleteSNMP; StoreSNMP drops entries that
            /// end up without one.
            /// </summary>
            public string uid;
            public DeviceManagementParam parms;

            /// <summary>
            /// parms is created up front so the parsers can set its fields directly without a null
            /// check.
            /// </summary>
            public SNMPvars()
            {
                parms = new DeviceManagementParam();
            }
        }

        /// <summary>
        /// Key under which Walk stores the error text when a non-SNMP exception stops it, so the
        /// caller gets the error next to any partial results.
        /// </summary>
        public static string? emptyOID = "0.0.0.0";
        /// <summary>
        /// Fallback credentials returned by getSNMP and used by doDeviceMIBWalk when no entry
        /// matches. This one shared instance is handed out by reference, so a caller that modifies
        /// it changes the fallback for every later lookup.
        /// </summary>
        public static DeviceManagementParam V1 = new DeviceManagementParam() { community = "public", version = VersionCode.V1, level = Levels.Reportable, user = string.Empty, authentication = string.Empty, authPhrase = string.Empty, privacy = string.Empty, privPhrase = string.Empty };

        /// <summary>
        /// Per-instance pool on which the background workers of getDeviceStatus_V2 and
        /// doDeviceMIBWalk run.
        /// </summary>
        private Torrario.Utilities.PixThreadPool devMgrThreadPool;
        /// <summary>
        /// Process-wide store shared by all instances; StoreSNMP and some updateSNMP branches
        /// assign a new list instead of editing this one in place.
        /// </summary>
        private static List<SNMPvars> SNMPList = new List<SNMPvars>();
        private static readonly object SNMPListLock = new object();

        public DeviceManager()
        {
            devMgrThreadPool = new PixThreadPool("DevMgrWrk", null);
        }

        /// <summary>
        /// A missing attribute yields String.Empty instead of throwing, so later comparisons and
        /// ToUpperInvariant calls get an empty string for absent fields.
        /// </summary>
        private static string getString(ResourceObjectBase res, string attrib)
        {
            if (res.State.ContainsKey(attrib))
            {
                return(res.State[attrib].Value);
            }

            return String.Empty;
        }

        /// <summary>
        /// Rebuilds the credential list from the HAL collection embedded under
        /// "px:snmpConfigurationResources". The global list is replaced only when at least one
        /// entry was built, so an empty collection or a document that fails to parse keeps the
        /// previous list. Entries built before an exception are kept: if the third resource throws,
        /// the first two still replace the list.
        /// </summary>
        public static void StoreSNMP(string JSON)
        {
            List<SNMPvars> newList = new List<SNMPvars>();
            try
            {
                HalJsonParser parser = new HalClient.Net.Parser.HalJsonParser();
                HalClient.Net.Parser.RootResourceObject resourceObject = parser.ParseResource(JSON);

                // Without the embedded collection no entries are built and the stored list stays
                // as it was.
                if (resourceObject.Embedded.ContainsKey("px:snmpConfigurationResources"))
                {
                    foreach (var snmp in resourceObject.Embedded["px:snmpConfigurationResources"])
                    {
                        SNMPvars var = new SNMPvars();

                        var.name = getString(snmp, "name");
                        var.parms.community = getString(snmp, "communityName");
                        var.parms.user = getString(snmp, "user");
                        var.parms.authPhrase = getString(snmp, "authPhrase");
                        // Only the exact string "V1" selects version 1; "V2", an empty string or
                        // any other value becomes V3.
                        if (getString(snmp, "version") == "V1")
                            var.parms.version = VersionCode.V1;
                        else
                            var.parms.version = VersionCode.V3;

                        var.parms.authentication = getString(snmp, "authentication");
                        var.parms.contextName = getString(snmp, "contextName");

                        // The match is exact and case-sensitive; an unknown or missing level
                        // leaves the property at its default. Every recognised level includes
                        // Reportable, and AUTHPRIV adds both Authentication and Privacy.
                        var authLevel = getString(snmp, "authenticationLevel");
                        if (authLevel == "NOAUTHNOPRIV")
                            var.parms.level = Levels.Reportable;
                        if (authLevel == "AUTHNOPRIV")
                            var.parms.level = Levels.Authentication | Levels.Reportable;
                        if (authLevel == "AUTHPRIV")
                            var.parms.level = Levels.Authentication | Levels.Privacy | Levels.Reportable;

                        var.parms.privacy = getString(snmp, "privacy");
                        var.parms.privPhrase = getString(snmp, "privacyPhrase");

                        // The uid comes from the href of the first "self" link.
                        if (snmp.Links.ContainsKey("self"))
                        {
                            var.uid = snmp.Links["self"].First().Href.ToString();
                        }

                        // A resource with no self link has no uid and is skipped; otherwise the
                        // href is reduced to its resource ID with getResourceID, the same form the
                        // lookups compare against.
                        if(!string.IsNullOrEmpty(var.uid))
                        {
                            var.uid = PixDefault.DefaultValues.getResourceID(var.uid);
                            newList.Add(var);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DeviceManager: Store SNMP, ex: {0}", ex.Message);
            }


            // The swap happens under the lock, so readers see either the whole old list or the
            // whole new one.
            lock(SNMPListLock)
            {
                if(newList.Count() > 0)
                    SNMPList = newList;
            }

        }

        /// <summary>
        /// Parses a single HAL resource into an SNMPvars entry using the same field mapping as
        /// StoreSNMP. On a parse failure the error is logged and the partly filled object is still
        /// returned, so this method never returns null.
        /// </summary>
        private static SNMPvars getSNMPvar(string JSON)
        {
            SNMPvars var = new SNMPvars();

            try
            {
                HalJsonParser parser = new HalClient.Net.Parser.HalJsonParser();
                HalClient.Net.Parser.RootResourceObject res = parser.ParseResource(JSON);

                var.name = getString(res, "name");
                var.parms.community = getString(res, "communityName");
                var.parms.user = getString(res, "user");
                var.parms.contextName = getString(res, "contextName");
                var.parms.authPhrase = getString(res, "authPhrase");
                if (getString(res, "version") == "V1")
                    var.parms.version = VersionCode.V1;
                else
                    var.parms.version = VersionCode.V3;

                var.parms.authentication = getString(res, "authentication");
                var authLevel = getString(res, "authenticationLevel");
                if (authLevel == "NOAUTHNOPRIV")
                    var.parms.level = Levels.Reportable;
                if (authLevel == "AUTHNOPRIV")
                    var.parms.level = Levels.Authentication | Levels.Reportable;
                if (authLevel == "AUTHPRIV")
                    var.parms.level = Levels.Authentication | Levels.Privacy | Levels.Reportable;

                var.parms.privacy = getString(res, "privacy");
                var.parms.privPhrase = getString(res, "privacyPhrase");

                // With no self link the uid stays null and is not passed to getResourceID.
                if (res.Links.ContainsKey("self"))
                {
                    var.uid = res.Links["self"].First().Href.ToString();
                }

                if(!string.IsNullOrEmpty(var.uid))
                    var.uid = PixDefault.DefaultValues.getResourceID(var.uid);

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("DeviceManager: update SNMP, ex: {0}", ex.Message);
            }

            return var;
        }

        /// <summary>
        /// Applies one change to the stored list under the lock; operation must be exactly
        /// "DELETE", "CREATE" or "UPDATE", and any other string returns false. For DELETE, data is
        /// a resource reference; for the other two it is the HAL JSON of one configuration.
        /// </summary>
        public static bool updateSNMP(string data, string operation)
        {
            SNMPvars SNMPvar = null;

            lock (SNMPListLock)
            {
                if (operation.Equals("DELETE"))
                {
                    // The reference is reduced to a resource ID so it can be compared with the
                    // uids that StoreSNMP and getSNMPvar stored.
                    string uid = PixDefault.DefaultValues.getResourceID(data);

                    SNMPvar = SNMPList.Find(s => s.uid == uid);
                    if (SNMPvar == null)
                    {
                        SimpleLog.Log.Error("DeviceManager: updateSNMP(DELETE): SNMPVar not found, ID: {0}", data);
                        return (false);
                    }

                    // Printers still pointing at the entry are unlinked and the printer
                    // configuration is written to disk before the entry is removed, so no saved
                    // printer keeps a uid that no longer resolves. The disk write runs while the
                    // lock is held.
                    SimpleLog.Log.Debug("DeviceManager: updateSNMP(DELETE): Update printers");

                    foreach (var prt in ConfigurationUtils.PrinterInfoUtils.getPrinters())
                    {
                        if (prt.SNMPuid == uid)
                            prt.SNMPuid = null;
                    }
                    ConfigurationUtils.PrinterInfoUtils.writeToDisk();

                    // The list is rebuilt without every entry carrying this uid, not just the
                    // first one.
                    SNMPList = SNMPList.FindAll(s => s.uid != uid).ToList();
                    return true;
                }

                SNMPvar = getSNMPvar(data);

                if (SNMPvar == null)
                {
                    SimpleLog.Log.Error("DeviceManager: updateSNMP({0}): SNMP data not OK", operation);
                    return (false);
                }

                // CREATE appends without looking for an existing uid, so repeating it leaves two
                // entries and lookups by Find return the earlier one.
                switch (operation)
                {
                    case "CREATE":
                        SNMPList.Add(SNMPvar);
                        return (true);

                    case "UPDATE":
                        // UPDATE removes all entries with the parsed uid and then appends the new
                        // one; when none existed it behaves like CREATE.
                        SNMPList = SNMPList.FindAll(s => s.uid != SNMPvar.uid).ToList();
                        SNMPList.Add(SNMPvar);
                        return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Returns the stored credential object itself, not a copy, for a matching uid. A null or
        /// unknown uid returns the shared V1 fallback.
        /// </summary>
        public static DeviceManagementParam getSNMP(string uid)
        {
            lock (SNMPListLock)
            {
                if (uid != null)
                {
                    var s = SNMPList.Find(s => s.uid == uid);
                    if (s != null)
                        return (s.parms);
                }
            }

            return (V1);
        }


        /// <summary>
        /// Removes only the first entry with an exactly matching uid. Unlike the DELETE branch of
        /// updateSNMP, it does not run the uid through getResourceID and does not touch the
        /// printers.
        /// </summary>
        public static void deleteSNMP(string uid)
        {
            lock (SNMPListLock)
            {
                var s = SNMPList.Find(s => s.uid == uid);
                if (s != null)
                    SNMPList.Remove(s);
            }
        }


        /// <summary>
        /// Checks its inputs synchronously; each failed check after the callback check calls taskCB
        /// with a null map and returns the same code. Otherwise it queues a background worker and
        /// returns NO_ERROR right away, and the collected map and final code reach taskCB when the
        /// worker completes.
        /// </summary>
        public DefaultValues.ErrorCodes getDeviceStatus_V2(PrinterInformation.PrinterInfo prt, string taskID, string method, string SNMPuid,  string ipAddress, int snmpPort, int timeout, int retry,
                                                        Func<string, Dictionary<string, string>?, DefaultValues.ErrorCodes, bool> taskCB)
        {
            DefaultValues.ErrorCodes status;

            // Without a callback there is no way to report, so only the return value carries the
            // error.
            if (taskCB == null)
            {
                SimpleLog.Log.Error("DeviceManager(status_V2) No callback");
                return (DefaultValues.ErrorCodes.ERROR_INTERNAL);
            }

            if (prt == null)
            {
                SimpleLog.Log.Error("DeviceManager(status_V2) No printer");
                taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_PRINTER_NOT_FOUND);
                return (DefaultValues.ErrorCodes.ERROR_PRINTER_NOT_FOUND);
            }

            if(string.IsNullOrEmpty(ipAddress))
            {
                SimpleLog.Log.Error("DeviceManager(status_V2) Printer IP invalid");
                taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_INTERNAL_BAD_PARM);
                return (DefaultValues.ErrorCodes.ERROR_INTERNAL_BAD_PARM);
            }


            string redirectUrl = string.Empty;
            // Only NETWORK printers need the "TEST" redirect URL; other types keep an empty
            // string, and a null URL ends the call before any work is queued.
            if (prt.type == PrinterInformation.printerType.NETWORK)
            {
                redirectUrl = ConfigurationUtils.PrinterInfoUtils.buildRedirectUrl(ipAddress, "TEST");
                if(redirectUrl == null)
                {
                    SimpleLog.Log.Error("DeviceManager(status_V2) Printer redirectURL invalid");
                    taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_PRINTER_OSPREDIRECTTESTURL_NOT_FOUND);
                    return (DefaultValues.ErrorCodes.ERROR_PRINTER_OSPREDIRECTTESTURL_NOT_FOUND);
                }
            }

            SimpleLog.Log.Info("DeviceManager(status_V2). Collecting {0} for printer {1}", method, ipAddress);

            PixBackgroundWorker bgWorker = new PixBackgroundWorker(devMgrThreadPool);
            bgWorker.DoWork += delegate(object sender, DoWorkEventArgs eventArgs)
            {
                // PORT printers are queried over SNMP: the first IPv4 address of the parsed target
                // is pinged and then queried, and later addresses are never tried. A failed ping
                // sets a null result, which the completion handler reports as
                // ERROR_DEVICE_NOT_FOUND.
                if(prt.type == PrinterInformation.printerType.PORT)
                {
                    Pinger ping = new Pinger();
                    NetworkAddress na = NetworkAddress.Parse(ipAddress, false);
                    bool foundV4 = false;

                    foreach(IPAddress addr in na.getIPs())
                    {
                        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            foundV4 = true;

                            status = ping.doPing(addr, 2000);
                            if (status != DefaultValues.ErrorCodes.NO_ERROR)
                            {
                                eventArgs.Result = null;
                                return;
                            }

                            DeviceQuery quick = new DeviceQuery(addr, prt.manufacturer, snmpPort, timeout, retry, SNMPuid);
                            eventArgs.Result = quick.doDeviceQuery(method);

                            return;
                        }
                    }

                    // Input is IPv6
                    if(foundV4 == false)
                    {
                        SimpleLog.Log.Error("DeviceManager(status_V2) No valid Printer IPv4 found");

                        // Reached only when the target has no IPv4 address; the first IPv6 address
                        // is queried without a ping, and a target with no addresses at all ends
                        // with a null result.
                        foreach (IPAddress addr in na.getIPs())
                        {
                            if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                DeviceQuery quick = new DeviceQuery(addr, prt.manufacturer, snmpPort, timeout, retry, SNMPuid);
                                eventArgs.Result = quick.doDeviceQuery(method);
                                return;
                            }
                        }

                        eventArgs.Result = null;
                        return;
                    }
                }
                else
                {
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    // Starting with a null result means an unrecognised method on the
                    // non-home-office path is reported as ERROR_DEVICE_NOT_FOUND.
                    eventArgs.Result = null;

                    // Home-office printers are not contacted: a fixed status "3" and errors "00"
                    // are returned, and DISCOVER or USAGE add the configured vendor, model and
                    // location. Because Result is set before the switch, an unrecognised method
                    // still returns the status pair.
                    if(prt.homeOffice)
                    {
                        eventArgs.Result = data;

                        data[CollectData.PRINTER_STATUS.ToString()] = "3";
                        data[CollectData.PRINTER_ERRORS.ToString()] = "00";

                        switch(method)
                        {
                            case "STATUS":
                                break;

                            case "DISCOVER":
                            case "USAGE":
                                data[CollectData.PRINTER_VENDOR.ToString()] = prt.manufacturer;
                                data[CollectData.PRINTER_MODEL.ToString()] = prt.model;
                                data[CollectData.PRINTER_LOCATION.ToString()] = prt.location;
                                data[CollectData.PRINTER_SERIALNO.ToString()] = string.Empty;
                                break;
                        }
                    }
                    else
                    {
                        // A single GET to the redirect URL; a non-empty JSON body counts as a
                        // reachable printer and gives status "3", while an empty body gives status
                        // "1".
                        ServerComm.srvResponse response = ServerComm.srvComm(redirectUrl, false, false, string.Empty, string.Empty, true, "GET", null, ServerComm.patchContent.NO, false, true);

                        switch (method)
                        {
                            case "STATUS":
                                if(!string.IsNullOrEmpty(response.JSON))
                                {
                                    data[CollectData.PRINTER_STATUS.ToString()] = "3";
                                    data[CollectData.PRINTER_ERRORS.ToString()] = "00";
                                }
                                else
                                {
                                    data[CollectData.PRINTER_STATUS.ToString()] = "1";
                                    data[CollectData.PRINTER_ERRORS.ToString()] = "00";
                                }

                                eventArgs.Result = data;
                                break;

                            case "DISCOVER":
                            case "USAGE":

                                PrinterInformation.PrinterRedirectTestRsp rsp = null;
                                if(!string.IsNullOrEmpty(response.JSON))
                                {
                                    rsp = Newtonsoft.Json.JsonConvert.DeserializeObject<PrinterInformation.PrinterRedirectTestRsp>(response.JSON);
                                    // Only the part after the last backslash is kept, so a
                                    // hardware ID of "X\Y" becomes "Y".
                                    if (rsp.hwId != null && rsp.hwId.Contains('\\'))
                                    {
                                        string[] parts = rsp.hwId.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                                        rsp.hwId = parts.Last();
                                    }
                                    data[CollectData.PRINTER_VENDOR.ToString()] = rsp.mfg;
                                    data[CollectData.PRINTER_MODEL.ToString()] = rsp.drvName;
                                    data[CollectData.DRIVER_NAME.ToString()] = rsp.drvName;
                                    data[CollectData.HWID.ToString()] = rsp.hwId;
                                    // The PDL key carries the suffix "0", and "PCL5" is used when
                                    // the response has no pdl.
                                    data[CollectData.PRINTER_PDL.ToString() + "0"] = rsp.pdl == null ? "PCL5" : rsp.pdl;
                                    data[CollectData.PRINTER_LOCATION.ToString()] = string.Empty;
                                    data[CollectData.PRINTER_SERIALNO.ToString()] = string.Empty;
                                    data[CollectData.PRINTER_IEEE1284.ToString()] = string.Empty;
                                    data[CollectData.PRINTER_STATUS.ToString()] = "3";
                                    data[CollectData.PRINTER_ERRORS.ToString()] = "00";
                                }
                                else
                                {
                                    data[CollectData.PRINTER_STATUS.ToString()] = "1";
                                    data[CollectData.PRINTER_ERRORS.ToString()] = "00";
                                }

                                eventArgs.Result = data;
                                break;
                        }
                    }
                }
            };

            // Turns the worker outcome into one callback, checked in order: an exception gives
            // ERROR_INTERNAL, a null result gives ERROR_DEVICE_NOT_FOUND, a "$$EXC$$" key gives
            // ERROR_INTERNAL with the data, a map whose values are all empty gives
            // ERROR_PRINTER_TEST_NO_RESULT_FROM_PRINTER, and anything else gives NO_ERROR.
            bgWorker.RunWorkerCompleted += delegate (object? sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Error != null)
                {
                    SimpleLog.Log.Error("DeviceManager(status_V2). exited with an Exception", e.Error);
                    taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_INTERNAL);
                }
                else if (e.Result == null)
                {
                    taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_DEVICE_NOT_FOUND);
                }
                else
                {
                    Dictionary<string, string> data = (Dictionary<string, string>)e.Result;

                    if(data.ContainsKey("$$EXC$$"))
                    {
                        taskCB(taskID, data, DefaultValues.ErrorCodes.ERROR_INTERNAL);
                        return;
                    }

                    // Only non-empty values count. A redirect or home-office map always holds a
                    // status of "1" or "3", so it counts at least once and is reported as
                    // NO_ERROR.
                    int count = data.Where(o => !string.IsNullOrEmpty(o.Value)).Count();
                    if(count == 0)
                    {
                        taskCB(taskID, data, DefaultValues.ErrorCodes.ERROR_PRINTER_TEST_NO_RESULT_FROM_PRINTER);
                    }
                    else
                    {
                        taskCB(taskID, data, DefaultValues.ErrorCodes.NO_ERROR);
                    }
                }
            };

            bgWorker.RunWorkerAsync();

            return (DefaultValues.ErrorCodes.NO_ERROR);
        }

        /// <summary>
        /// Asks each IPv4 address of the printer for its MAC over SNMP on port 161, without pinging
        /// first, using the printer's SNMP uid; IPv6 addresses are skipped. The list is empty when
        /// no address answers, and it can hold several MACs for a multi-address target.
        /// </summary>
        public static List<string> testAndGetMAC(PrinterInformation.PrinterInfo prt)
        {
            NetworkAddress na = NetworkAddress.Parse(prt.ipAddress, false);
            List<string> macList = new List<string>();

            foreach (IPAddress addr in na.getIPs())
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    DeviceQuery quick = new DeviceQuery(addr, "TestVendor", 161, 2000, 2, prt.SNMPuid);
                    string mac = quick.getMac();
                    if (!String.IsNullOrEmpty(mac))
                    {
                        macList.Add(mac);
                    }
                }
            }

            return (macList);
        }

        /// <summary>
        /// Same asynchronous pattern as getDeviceStatus_V2: ipAddress and taskCB are checked up
        /// front, NO_ERROR is returned once the worker is queued, and the walked OID map is
        /// delivered through taskCB.
        /// </summary>
        public DefaultValues.ErrorCodes doDeviceMIBWalk(string taskID, string SNMPuid, int timeOut, int retryCount, string startOid, string ipAddress, int snmpPort, Func<string, Dictionary<string, snmpData>?, DefaultValues.ErrorCodes, bool> taskCB)
        {
            DefaultValues.ErrorCodes status;

            if (taskCB == null)
            {
                return (DefaultValues.ErrorCodes.ERROR_INTERNAL);
            }

            if (string.IsNullOrEmpty(ipAddress))
            {
                SimpleLog.Log.Error("DeviceManager(Walk) Printer IP invalid");
                status = DefaultValues.ErrorCodes.ERROR_INTERNAL_BAD_PARM;
                taskCB(taskID, null, status);
                return (status);
            }


            SimpleLog.Log.Info("DeviceManager(Walk) Collecting data for printer {0}", ipAddress);

            PixBackgroundWorker bgWorker = new PixBackgroundWorker(devMgrThreadPool);
            bgWorker.DoWork += delegate (object sender, DoWorkEventArgs eventArgs)
            {
                Pinger ping = new Pinger();
                NetworkAddress na = NetworkAddress.Parse(ipAddress, false);

                // Addresses are pinged in order and the first one that answers is walked;
                // unreachable ones are skipped, and if none answers the result stays null and the
                // callback gets ERROR_DEVICE_NOT_FOUND.
                foreach (IPAddress addr in na.getIPs())
                {
                    status = ping.doPing(addr, 2000);
                    if (status != DefaultValues.ErrorCodes.NO_ERROR)
                    {
                        eventArgs.Result = null;
                        continue;
                    }

                    // find this SNMPuid, if any
                    var snmp = SNMPList.Find(s => s.uid == SNMPuid);

                    // Without a matching entry the walk uses the shared V1 "public" community
                    // parameters.
                    DeviceManager.DeviceManagementParam parm = (snmp == null) ? V1 : snmp.parms;

                    // "all" selects the default walk mode, and an empty startOid makes Walk start
                    // at 1.3.6.1.2.1. Walk does not throw, so a failed walk still yields a map,
                    // possibly carrying only the error entry under emptyOID.
                    var data = DeviceManager.Walk(parm, addr, startOid, "all", snmpPort, timeOut, retryCount);

                    eventArgs.Result = data;
                    break;
                }
            };

            bgWorker.RunWorkerCompleted += delegate (object? sender, RunWorkerCompletedEventArgs e)
            {
                if (e.Error != null)
                {
                    SimpleLog.Log.Error("DeviceManager(Walk) exited with an Exception", e.Error);
                    taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_INTERNAL);
                }
                else if (e.Result == null)
                {
                    taskCB(taskID, null, DefaultValues.ErrorCodes.ERROR_DEVICE_NOT_FOUND);
                }
                else
                {
                    // Any non-null map is reported as NO_ERROR, including one that holds only the
                    // error entry.
                    Dictionary<string, snmpData> data = (Dictionary<string, snmpData>)e.Result;
                    taskCB(taskID, data, DefaultValues.ErrorCodes.NO_ERROR);
                }
            };

            bgWorker.RunWorkerAsync();

            return (DefaultValues.ErrorCodes.NO_ERROR);
        }


        /// <summary>
        /// Single-OID convenience overload; it wraps the OID in a one-item list and uses the same
        /// defaults.
        /// </summary>
        public static Dictionary<string, snmpData> Get(DeviceManagementParam param, IPAddress ip, string OID, int SNMPPort = 161, int timeout = 1000, int retry = 0)
        {
            return Get(param, ip, new List<string> { OID }, SNMPPort, timeout, retry);
        }

        /// <summary>
        /// Sends one GET per OID and returns a map from each answered OID, as returned by the
        /// agent, to its value. A failed OID is skipped, not fatal, so two of three OIDs answering
        /// gives a two-entry map. Argument errors are caught by the outer handler and logged,
        /// leaving an empty map.
        /// </summary>
        public static Dictionary<string, snmpData> Get(DeviceManagementParam param, IPAddress ip, List<string> OIDs, int SNMPPort = 161, int timeout = 1000, int retry = 0)
        {
            Dictionary<string, snmpData> returnList = new Dictionary<string, snmpData>();
            try
            {
                if (param == null)
                {
                    throw new ArgumentNullException("SNMP parameters must be present");
                }

                if (ip == null)
                {
                    throw new ArgumentException("IP Address must be specified");
                }

                if (OIDs == null || OIDs.Count < 1)
                {
                    throw new ArgumentException("At least one OID must be present");
                }

                // The variable list is reused: each pass adds one OID, sends it and clears the
                // list, so every request carries exactly one variable.
                IList<Variable> list = new List<Variable>();

                {
                    // V1 and V2C
                    if (param.version != VersionCode.V3)
                    {
                        // This branch covers V1 and V2c, which authenticate only with the
                        // community string.
                        var endPoint = new IPEndPoint(ip, SNMPPort);
                        for (int i = 0; i < OIDs.Count; i++)
                        {
                            list.Add(new Variable(new ObjectIdentifier(OIDs[i]), null));

                            try
                            {
                                IList<Variable> outvar = Messenger.Get(param.version, endPoint, new OctetString(param.community), list, timeout);
                                snmpData sData = new snmpData();
                                sData.objString = outvar.First().Data.ToString();
                                sData.objBytes = outvar.First().Data.ToBytes();
                                sData.objType = outvar.First().Data.TypeCode;
                                returnList[outvar.First().Id.ToString()] = sData;
                            }
                            catch (Lextm.SharpSnmpLib.SnmpException)
                            {
                                // do not mind this
                            }
                            catch (Exception e)
                            {
                                SimpleLog.Log.Error("DeviceManager (Get) exception: IP: {0}, {1} ", ip.ToString(), e.Message);
                            }
                            list.Clear();
                        }

                        return returnList;
                    }


                    // if we did not return, it was because V3
                    // ====================================== V3 ==============================================================
                    if (string.IsNullOrEmpty(param.user))
                    {
                        SimpleLog.Log.Error("SNMPV3: User needs to be specified");
                        throw new ArgumentNullException("SNMPV3: User needs to be specified");
                    }

                    // GetAuthenticationProviderByName throws on an unknown algorithm name, which
                    // also ends the call with an empty map.
                    IAuthenticationProvider auth = GetAuthenticationProviderByName(param);
                    IPrivacyProvider priv = GetPrivacyProviderByName(param, auth);

                    var endPoint1 = new IPEndPoint(ip, SNMPPort);

                    // A discovery exchange returns a report carrying the agent's engine data,
                    // which each following request needs to be accepted.
                    ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(timeout, endPoint1);

                    for (int i = 0; i < OIDs.Count; i++)
                    {
                        list.Add(new Variable(new ObjectIdentifier(OIDs[i]), null));

                        try
                        {
                            ISnmpMessage message = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(param.user), new OctetString(param.contextName), list, priv, Messenger.MaxMessageSize, report)
                                .GetResponse(timeout, endPoint1);

                            // A report instead of a response is accepted only when it signals
                            // NotInTimeWindow; the request is then resent once with the fresh
                            // report. Any other report ID is turned into an exception with its
                            // message, logged, and that OID is skipped.
                            if (message is ReportMessage)
                            {
                                if (message.Pdu().Variables.Count == 0)
                                {
                                    SimpleLog.Log.Error("wrong report message received");
                                    throw new Exception("wrong report message received");
                                }

                                ObjectIdentifier id = message.Pdu().Variables[0].Id;

                                if (id != Messenger.NotInTimeWindow)
                                {
                                    string err = Messenger.GetErrorMessage(id);
                                    SimpleLog.Log.Error(err);
                                    throw new Exception(err);
                                }

                                message = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(param.user), new OctetString(param.contextName), list, priv, Messenger.MaxMessageSize, message).GetResponse(timeout, endPoint1);

                                if (message is ReportMessage)
                                {
                                    if (message.Pdu().Variables.Count == 0)
                                    {
                                        SimpleLog.Log.Error("wrong report message received");
                                        throw new Exception("wrong report message received");
                                    }

                                    id = message.Pdu().Variables[0].Id;

                                    if (id != Messenger.NotInTimeWindow)
                                    {
                                        string err = Messenger.GetErrorMessage(id);
                                        SimpleLog.Log.Error(err);
                                        throw new Exception(err);
                                    }
                                }
                            }
                            else
                            {
                                // A normal response with a non-zero error status is raised as an
                                // ErrorException instead of being stored.
                                if (message.Pdu().ErrorStatus.ToInt32() != 0)
                                {
                                    throw ErrorException.Create("error in response", endPoint1.Address, message);
                                }
                            }

                            // Only the first variable of the response is stored, which matches the
                            // single variable sent.
                            snmpData sData2 = new snmpData();
                            sData2.objString = message.Pdu().Variables.First().Data.ToString();
                            sData2.objBytes = message.Pdu().Variables.First().Data.ToBytes();
                            sData2.objType = message.Pdu().Variables.First().Data.TypeCode;
                            returnList[message.Pdu().Variables.First().Id.ToString()] = sData2;
                        }
                        catch (Lextm.SharpSnmpLib.SnmpException)
                        {
                            // do not mind this
                        }
                        catch (Exception e)
                        {
                            SimpleLog.Log.Error("DeviceManager (get) exception: IP: {0}, {1} ", ip.ToString(), e.Message);
                        }
                        list.Clear();
                    }
                }
            }
            catch (Lextm.SharpSnmpLib.SnmpException)
            {
                // do not mind this

            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("DeviceManager Get Exception: IP: {0}, {1}", ip.ToString(), e.Message);
            }

            return returnList;
        }

        /// <summary>
        /// Walks the agent from StartOID and returns every variable found, keyed by OID. walk "all"
        /// gives the default mode; any other string limits the walk to the start subtree. An
        /// SnmpException yields an empty map even if some variables were gathered, while any other
        /// exception keeps them and adds an error entry under emptyOID.
        /// </summary>
        public static Dictionary<string, snmpData> Walk(DeviceManagementParam param, IPAddress ip, string StartOID, string walk, int SNMPPort = 161, int timeout = 1000, int retry = 0)
        {
            Dictionary<string, snmpData> returnList = new Dictionary<string, snmpData>();
            WalkMode mode = walk.Equals("all") ? WalkMode.Default : WalkMode.WithinSubtree;
            IList<Variable> walkVariables = new List<Variable>();

            try
            {
                if (param == null)
                {
                    throw new ArgumentNullException("SNMP parameters must be present");
                }

                if (ip == null)
                {
                    throw new ArgumentException("IP Address must be specified");
                }

                // A null or empty start OID falls back to 1.3.6.1.2.1.
                ObjectIdentifier startOid = String.IsNullOrEmpty(StartOID) ? new ObjectIdentifier("1.3.6.1.2.1") : new ObjectIdentifier(StartOID);

                IPEndPoint endPoint = new IPEndPoint(ip, SNMPPort);

                //V1
                if (param.version == VersionCode.V1)
                {
                    // V1 has no bulk request, so it walks with the community string.
                    Messenger.Walk(param.version, endPoint, new OctetString(param.community), startOid, walkVariables, timeout, mode);
                }
                else if (param.version == VersionCode.V2)
                {
                    // V2 uses bulk requests with the community and a repetition count of 1.
                    Messenger.BulkWalk(param.version, endPoint, new OctetString(param.community), new OctetString(param.contextName), startOid, walkVariables, timeout, 1, mode, null, null);
                }
                else
                {
                    // V3
                    if (string.IsNullOrEmpty(param.user))
                    {
                        SimpleLog.Log.Error("SNMPV3: User needs to be specified");
                        throw new ArgumentNullException("SNMPV3: User needs to be specified");
                    }

                    IAuthenticationProvider auth = GetAuthenticationProviderByName(param);
                    IPrivacyProvider priv = GetPrivacyProviderByName(param, auth);

                    // The discovery report uses a GetBulk PDU type to match the bulk walk that
                    // follows.
                    ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetBulkRequestPdu).GetResponse(timeout, endPoint);

                    Messenger.BulkWalk(param.version, endPoint, new OctetString(param.user), new OctetString(param.contextName), startOid, walkVariables, timeout, 1, mode, priv, report);
                }

                foreach (Variable variable in walkVariables)
                {
                    snmpData sData = new snmpData();
                    sData.objString = variable.Data.ToString();
                    sData.objBytes = variable.Data.ToBytes();
                    sData.objType = variable.Data.TypeCode;
                    returnList[variable.Id.ToString()] = sData;
                }
            }
            catch (Lextm.SharpSnmpLib.SnmpException)
            {
                // do not mind this
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("DeviceManager Walk Exception: IP: {0}, {1}", ip.ToString(), e.Message);

                SimpleLog.Log.Error("DeviceManager, trying to save {0} entries", walkVariables.Count());

                // The error text is stored under emptyOID as an OctetString-typed entry, with
                // objBytes left unset.
                snmpData sData1 = new snmpData();
                sData1.objString = "Error: " + e.Message;
                sData1.objType = SnmpType.OctetString;
                returnList[emptyOID] = sData1;

                foreach (Variable variable in walkVariables)
                {
                    sData1 = new snmpData();
                    // Variables without data are kept as empty entries, so their OIDs still appear
                    // in the result.
                    if (variable.Data != null)
                    {
                        sData1.objString = variable.Data.ToString();                        
                        sData1.objBytes = variable.Data.ToBytes();
                        sData1.objType = variable.Data.TypeCode;
                    }
                    returnList[variable.Id.ToString()] = sData1; 
                }
            }

            return returnList;
        }

        /// <summary>
        /// With the Privacy flag set, the cipher name is matched case-insensitively to DES, 3DES,
        /// AES, AES192 or AES256, and any other name, including an empty one, gets plain AES; for
        /// example "aes256" selects AES256PrivacyProvider. Without the flag, DefaultPrivacyProvider
        /// wraps the authentication provider and nothing is encrypted.
        /// </summary>
        private static IPrivacyProvider GetPrivacyProviderByName(DeviceManagementParam param, IAuthenticationProvider auth)
        {
            IPrivacyProvider priv = null;

            if ((param.level & Levels.Privacy) == Levels.Privacy)
            {
                if (param.privacy.ToUpperInvariant() == "DES")
                {
                    priv = new DESPrivacyProvider(new OctetString(param.privPhrase), auth);
                }
                else if (param.privacy.ToUpperInvariant() == "3DES")
                {
                    priv = new TripleDESPrivacyProvider(new OctetString(param.privPhrase), auth);
                }
                else if (param.privacy.ToUpperInvariant() == "AES")
                {
                    priv = new AESPrivacyProvider(new OctetString(param.privPhrase), auth);
                }
                else if (param.privacy.ToUpperInvariant() == "AES192")
                {
                    priv = new AES192PrivacyProvider(new OctetString(param.privPhrase), auth);
                }
                else if (param.privacy.ToUpperInvariant() == "AES256")
                {
                    priv = new AES256PrivacyProvider(new OctetString(param.privPhrase), auth);
                }
                else
                {
                    priv = new AESPrivacyProvider(new OctetString(param.privPhrase), auth);
                }
            }
            else
            {
                priv = new DefaultPrivacyProvider(auth);
            }

            return priv;
        }

        /// <summary>
        /// Without the Authentication flag the default provider is returned, and the name and
        /// phrase are ignored. Otherwise the name is matched case-insensitively, "SHA" and "SHA1"
        /// both give SHA-1, and an unknown or empty name throws ArgumentException, which Get and
        /// Walk catch and log.
        /// </summary>
        private static IAuthenticationProvider GetAuthenticationProviderByName(DeviceManagementParam param)
        {
            if ((param.level & Levels.Authentication) != Levels.Authentication)
            {
                return DefaultAuthenticationProvider.Instance;
            }

            if (param.authentication.ToUpperInvariant() == "MD5")
            {
                return new MD5AuthenticationProvider(new OctetString(param.authPhrase));
            }
            else if (param.authentication.ToUpperInvariant() == "SHA")
            {
                return new SHA1AuthenticationProvider(new OctetString(param.authPhrase));
            }
            else if (param.authentication.ToUpperInvariant() == "SHA1")
            {
                return new SHA1AuthenticationProvider(new OctetString(param.authPhrase));
            }
            else if (param.authentication.ToUpperInvariant() == "SHA256")
            {
                return new SHA256AuthenticationProvider(new OctetString(param.authPhrase));
            }
            else if (param.authentication.ToUpperInvariant() == "SHA384")
            {
                return new SHA384AuthenticationProvider(new OctetString(param.authPhrase));
            }
            else if (param.authentication.ToUpperInvariant() == "SHA512")
            {
                return new SHA512AuthenticationProvider(new OctetString(param.authPhrase));
            }

            throw new ArgumentException("unknown name", "authentication");
        }
    }
}
