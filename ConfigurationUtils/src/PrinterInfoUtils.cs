using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ConfigInformation;
using Newtonsoft.Json;
using NetworkUtils;
using PixDefault;
using PixRegistryAccess;
using PrinterInformation;
using SimpleLog;
using WSConfigurationInfo;

namespace ConfigurationUtils
{
    /// <summary>
    /// The printers and queues of the tenant, held in memory and kept in ConfPath/Printers.json
    /// together with the ETag of the printer list they came with, plus the queues installed on
    /// this machine (through Implementation).
    /// </summary>
    public static class PrinterInfoUtils
    {
        /// <summary>
        /// Printers.json: the printer list as the server sends it, plus the ETag it came with.
        /// Queues name their printer by printerID (the printer's ID).
        /// </summary>
        private class PrinterList
        {
            public string ETag;
            public List<PrinterInfo> printers = new List<PrinterInfo>();
            public List<QueueInfo> queues = new List<QueueInfo>();
        }

        private const string PrinterFileName = "Printers.json";

        /// <summary>
        /// Temporary ports made while a queue is installed are named prefix + name + suffix.
        /// </summary>
        private const string TmpPortPrefix = "PIX_TMP_";
        private const string TmpPortSuffix = "_PORT";

        /// <summary>
        /// The platform part (the queues of this machine); set at start by the platform support,
        /// e.g. PrinterInfoUtilsWin.Initialize. The calls that need it throw
        /// NotImplementedException until then.
        /// </summary>
        public static IPrinterInfoUtilsImpl Implementation { get; set; }

        private static readonly object syncRoot = new object();
        private static List<PrinterInfo> printers = new List<PrinterInfo>();
        private static List<QueueInfo> queues = new List<QueueInfo>();
        private static string printerEtag = string.Empty;

        /// <summary>
        /// False until Printers.json has been read (or tried) once; the lists are read at first
        /// use, so a list the server answered "not modified" for is the one on disk.
        /// </summary>
        private static bool loaded = false;

        #region Printer file and ETag

        /// <summary>
        /// Reads Printers.json into memory with its ETag. False when the file is missing or
        /// cannot be read; the lists in memory stay as they were then.
        /// </summary>
        public static bool LoadPrinters()
        {
            PrinterList list = readFile();
            lock (syncRoot)
            {
                loaded = true;
                if (list == null)
                {
                    return false;
                }
                printerEtag = list.ETag ?? string.Empty;
                printers = list.printers;
                queues = list.queues;
                linkQueues(queues, printers);
            }
            Log.Info("PrinterInfoUtils: Loaded {0} printers, {1} queues", list.printers.Count, list.queues.Count);
            return true;
        }

        /// <summary>
        /// The UI's load: all printers of the file, and of the queues only those the service
        /// listed for this user (null: all of them).
        /// </summary>
        public static bool LoadPrintersUI(List<string> resIds)
        {
            PrinterList list = readFile();
            if (list == null)
            {
                lock (syncRoot)
                {
                    loaded = true;
                }
                return false;
            }
            if (resIds != null)
            {
                list.queues = list.queues.FindAll(q => resIds.Contains(q.resId));
            }
            lock (syncRoot)
            {
                loaded = true;
                printerEtag = list.ETag ?? string.Empty;
                printers = list.printers;
                queues = list.queues;
                linkQueues(queues, printers);
            }
            Log.Info("PrinterInfoUtils: UI loaded {0} printers, {1} queues", list.printers.Count, list.queues.Count);
            return true;
        }

        /// <summary>
        /// Takes a printer list from the server and writes it to disk. The main list
        /// (homeOfficePrinters false) replaces what is known and drops the stored ETag (the caller
        /// sets the new one); the home office list is merged into it by ID. NoSetup for an empty
        /// text, INVALID_PARAMETER for one that does not parse, TenantChanged when the known
        /// printers belong to another tenant (the list is taken all the same).
        /// </summary>
        public static DefaultValues.ErrorCodes SavePrinters(string json, bool homeOfficePrinters)
        {
            if (String.IsNullOrEmpty(json))
            {
                return DefaultValues.ErrorCodes.NoSetup;
            }

            PrinterList list;
            try
            {
                list = parse(json);
            }
            catch (Exception e)
            {
                Log.Error("PrinterInfoUtils: Not able to parse the printer list: {0}", e.Message);
                return DefaultValues.ErrorCodes.INVALID_PARAMETER;
            }
            if (list == null)
            {
                return DefaultValues.ErrorCodes.NoSetup;
            }

            DefaultValues.ErrorCodes rc = DefaultValues.ErrorCodes.NoError;
            lock (syncRoot)
            {
                ensureLoaded();

                string oldTenant = getTenantOfList(printers, queues);
                string newTenant = getTenantOfList(list.printers, list.queues);
                if (oldTenant != null && newTenant != null && !oldTenant.Equals(newTenant))
                {
                    Log.Info("PrinterInfoUtils: Tenant changed from {0} to {1}", oldTenant, newTenant);
                    rc = DefaultValues.ErrorCodes.TenantChanged;
                }

                if (homeOfficePrinters && rc == DefaultValues.ErrorCodes.NoError)
                {
                    List<PrinterInfo> newPrinters = printers.FindAll(p => !list.printers.Exists(n => sameResource(n.ID, p.ID)));
                    newPrinters.AddRange(list.printers);
                    List<QueueInfo> newQueues = queues.FindAll(q => !list.queues.Exists(n => n.resId == q.resId));
                    newQueues.AddRange(list.queues);
                    printers = newPrinters;
                    queues = newQueues;
                }
                else
                {
                    printers = list.printers;
                    queues = list.queues;
                    printerEtag = string.Empty;
                }
                linkQueues(queues, printers);
                writeFile();
            }
            Log.Info("PrinterInfoUtils: Saved {0}printer list, {1} printers, {2} queues", homeOfficePrinters ? "home office " : "", list.printers.Count, list.queues.Count);
            return rc;
        }

        /// <summary>
        /// Writes the printers and queues in memory, with the ETag, to Printers.json.
        /// </summary>
        public static void writeToDisk()
        {
            lock (syncRoot)
            {
                ensureLoaded();
                writeFile();
            }
        }

        /// <summary>
        /// The ETag of the printer list on disk; empty when there is none.
        /// </summary>
        public static string getCurrentPrinterEtag()
        {
            lock (syncRoot)
            {
                ensureLoaded();
                return printerEtag ?? string.Empty;
            }
        }

        /// <summary>
        /// Stores the ETag with the printer list (Printers.json is written again). An empty ETag
        /// makes the next load from the server a full one.
        /// </summary>
        public static void setCurrentPrinterEtag(string Etag)
        {
            lock (syncRoot)
            {
                ensureLoaded();
                printerEtag = Etag ?? string.Empty;
                writeFile();
            }
        }

        #endregion

        #region Printers and queues of the tenant

        public static List<PrinterInfo> getPrinters()
        {
            lock (syncRoot)
            {
                ensureLoaded();
                return new List<PrinterInfo>(printers);
            }
        }

        public static List<QueueInfo> getQueues()
        {
            lock (syncRoot)
            {
                ensureLoaded();
                return new List<QueueInfo>(queues);
            }
        }

        /// <summary>
        /// The queues usable where this machine is: global queues, queues of printers without a
        /// network and queues of printers in one of the workstation's networks.
        /// </summary>
        public static List<QueueInfo> getNWFilteredQueues()
        {
            return getQueues().FindAll(q => isQueueGlobal(q) || q.printer == null || String.IsNullOrEmpty(q.printer.networkID) || WSConfigInfo.nwFound(q.printer.networkID));
        }

        /// <summary>
        /// Null when no printer has this signId.
        /// </summary>
        public static PrinterInfo GetPrinterInfoBySignId(string signId)
        {
            if (String.IsNullOrEmpty(signId))
            {
                return null;
            }
            lock (syncRoot)
            {
                ensureLoaded();
                return printers.Find(p => signId.Equals(p.signId));
            }
        }

        /// <summary>
        /// Null when no queue has this resId.
        /// </summary>
        public static QueueInfo GetQueueInfoByResId(string resId)
        {
            if (String.IsNullOrEmpty(resId))
            {
                return null;
            }
            lock (syncRoot)
            {
                ensureLoaded();
                return queues.Find(q => resId.Equals(q.resId));
            }
        }

        /// <summary>
        /// The number of printers in the workstation's networks.
        /// </summary>
        public static int getPrintersCount()
        {
            return getPrinters().Count(p => !String.IsNullOrEmpty(p.networkID) && WSConfigInfo.nwFound(p.networkID));
        }

        /// <summary>
        /// count: all queues of the machine, installed: the queues on the client's ports,
        /// inNetworks: the printers in the workstation's networks.
        /// </summary>
        public static void getPrintersCount(out int count, out int installed, out int inNetworks)
        {
            requireImplementation().getPrintersCountImpl(out inNetworks, out count, out installed);
        }

        /// <summary>
        /// The addresses of the printers in the given networks (network ids), each IP with its
        /// /24 range: discovery pings the ranges of these entries.
        /// </summary>
        public static List<NetworkAddress> getPrinterAddresses(List<string> nwUids)
        {
            List<NetworkAddress> result = new List<NetworkAddress>();
            if (nwUids == null || nwUids.Count == 0)
            {
                return result;
            }
            foreach (PrinterInfo printer in getPrinters())
            {
                if (String.IsNullOrEmpty(printer.ipAddress) || String.IsNullOrEmpty(printer.networkID))
                {
                    continue;
                }
                if (nwUids.Exists(id => !String.IsNullOrEmpty(id) && printer.networkID.Contains(id)))
                {
                    NetworkAddress address = new NetworkAddress();
                    foreach (System.Net.IPAddress ip in NetworkAddress.Parse(printer.ipAddress).getIPs())
                    {
                        address.addIPAndSubnet(new IPAndSubnet(ip, System.Net.IPAddress.Parse("255.255.255.0")));
                    }
                    if (address.getIPs().Length > 0)
                    {
                        result.Add(address);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A pushed change of one printer: data is the printer's JSON, or its link for DELETE
        /// (its queues go with it). The printer file is written again.
        /// </summary>
        public static bool updatePrinter(string data, string operation)
        {
            if (String.IsNullOrEmpty(data))
            {
                return false;
            }
            lock (syncRoot)
            {
                ensureLoaded();
                if ("DELETE".Equals(operation, StringComparison.OrdinalIgnoreCase))
                {
                    int removed = printers.RemoveAll(p => sameResource(p.ID, data));
                    queues.RemoveAll(q => sameResource(q.printerID, data));
                    Log.Info("PrinterInfoUtils: Printer {0} deleted ({1})", DefaultValues.getResourceID(data), removed);
                    if (removed == 0)
                    {
                        return false;
                    }
                }
                else
                {
                    PrinterInfo printer;
                    try
                    {
                        printer = JsonConvert.DeserializeObject<PrinterInfo>(data);
                    }
                    catch (Exception e)
                    {
                        Log.Error("PrinterInfoUtils: updatePrinter, not able to parse: {0}", e.Message);
                        return false;
                    }
                    if (printer == null || String.IsNullOrEmpty(printer.ID))
                    {
                        return false;
                    }
                    int index = printers.FindIndex(p => sameResource(p.ID, printer.ID));
                    if (index >= 0)
                    {
                        printers[index] = printer;
                    }
                    else
                    {
                        printers.Add(printer);
                    }
                    linkQueues(queues, printers);
                    Log.Info("PrinterInfoUtils: Printer {0} ({1}) {2}", printer.signId, DefaultValues.getResourceID(printer.ID), index >= 0 ? "updated" : "added");
                }
                writeFile();
            }
            return true;
        }

        /// <summary>
        /// A pushed change of one queue: data is the queue's JSON, or its link for DELETE. qInfo
        /// is the queue changed (for DELETE the one removed), null when nothing changed. The
        /// printer file is written again.
        /// </summary>
        public static bool updateQueue(string data, string operation, out QueueInfo qInfo)
        {
            qInfo = null;
            if (String.IsNullOrEmpty(data))
            {
                return false;
            }
            lock (syncRoot)
            {
                ensureLoaded();
                if ("DELETE".Equals(operation, StringComparison.OrdinalIgnoreCase))
                {
                    string resId = DefaultValues.getResourceID(data);
                    qInfo = queues.Find(q => resId.Equals(q.resId));
                    if (qInfo == null)
                    {
                        return false;
                    }
                    queues.Remove(qInfo);
                    Log.Info("PrinterInfoUtils: Queue {0} deleted", resId);
                }
                else
                {
                    QueueInfo queue;
                    try
                    {
                        queue = JsonConvert.DeserializeObject<QueueInfo>(data);
                    }
                    catch (Exception e)
                    {
                        Log.Error("PrinterInfoUtils: updateQueue, not able to parse: {0}", e.Message);
                        return false;
                    }
                    if (queue == null || (String.IsNullOrEmpty(queue.ID) && String.IsNullOrEmpty(queue.resId)))
                    {
                        return false;
                    }
                    List<QueueInfo> one = new List<QueueInfo> { queue };
                    linkQueues(one, printers);
                    int index = queues.FindIndex(q => queue.resId.Equals(q.resId));
                    if (index >= 0)
                    {
                        queues[index] = queue;
                    }
                    else
                    {
                        queues.Add(queue);
                    }
                    qInfo = queue;
                    Log.Info("PrinterInfoUtils: Queue {0} ({1}) {2}", queue.name, queue.resId, index >= 0 ? "updated" : "added");
                }
                writeFile();
            }
            return true;
        }

        /// <summary>
        /// TeldaTra's lookup in the printer list: the printer with signId and, for a resId, the
        /// name of that queue (queueName stays null without one). False when either is unknown.
        /// </summary>
        public static bool getRegistryPQ(string signId, string resId, out string ip, out string queueName, out printerType type)
        {
            ip = null;
            queueName = null;
            type = default(printerType);

            PrinterInfo printer = GetPrinterInfoBySignId(signId);
            if (resId != null)
            {
                QueueInfo queue = GetQueueInfoByResId(resId);
                if (queue == null)
                {
                    return false;
                }
                queueName = queue.name;
                if (printer == null && queue.printer != null && signId != null && signId.Equals(queue.printer.signId))
                {
                    printer = queue.printer;
                }
            }
            if (printer == null)
            {
                return false;
            }
            ip = printer.ipAddress;
            type = printer.type;
            return true;
        }

        #endregion

        #region Queue rules and names

        /// <summary>
        /// A global queue is used outside the networks of its printer too.
        /// </summary>
        public static bool isQueueGlobal(QueueInfo queue)
        {
            return queue != null && queue.global;
        }

        /// <summary>
        /// True when one of groups is a group of a known user (tenantGroups) or of this
        /// workstation (localGroups).
        /// </summary>
        public static bool isUserOrWSInGroupList(List<string> groups, List<string> tenantGroups, List<string> localGroups)
        {
            if (groups == null)
            {
                return false;
            }
            foreach (string group in groups)
            {
                if ((tenantGroups != null && tenantGroups.Contains(group)) || (localGroups != null && localGroups.Contains(group)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The name of the local queue: the queue's name with the printer's signId in front of
        /// or behind it, as the tenant's printqueueNameFormat says. Workstation printers, and names
        /// that carry the signId already, keep their name.
        /// </summary>
        public static string makeNameWithSignId(printerType type, string name, string signId)
        {
            if (String.IsNullOrEmpty(signId) || String.IsNullOrEmpty(name) || type == printerType.workstation)
            {
                return name;
            }
            if (name.StartsWith(signId + " ") || name.EndsWith(" " + signId))
            {
                return name;
            }
            switch (ConfigInfoUtils.getConfiguration().printqueueNameFormat)
            {
                case printerNameFormat.NetworkPrinterName:
                    return signId + " " + name;
                case printerNameFormat.PrinterNameNetwork:
                    return name + " " + signId;
                default:
                    return name;
            }
        }

        #endregion

        #region Ports

        /// <summary>
        /// True for a port of the client's own IPP (http) or secure (https) print endpoint.
        /// </summary>
        public static bool isTorrarioPort(string portName)
        {
            if (String.IsNullOrEmpty(portName))
            {
                return false;
            }
            return portName.StartsWith(getIppPortPrefix(), StringComparison.OrdinalIgnoreCase) ||
                   portName.StartsWith(getHttpsPortPrefix(), StringComparison.OrdinalIgnoreCase);
        }

        public static void getTmpPortPrefixAndSuffix(out string prefix, out string suffix)
        {
            prefix = TmpPortPrefix;
            suffix = TmpPortSuffix;
        }

        /// <summary>
        /// The URL on the client at host (the secure web server) that answers command for a
        /// redirected printer, e.g. "TEST". Null when host is not a host name or address.
        /// </summary>
        public static string buildRedirectUrl(string ipAddress, string command)
        {
            if (String.IsNullOrEmpty(ipAddress))
            {
                return null;
            }
            string host = ipAddress.Trim();
            UriHostNameType hostType = Uri.CheckHostName(host);
            if (hostType == UriHostNameType.Unknown)
            {
                return null;
            }
            if (hostType == UriHostNameType.IPv6 && !host.StartsWith("["))
            {
                host = "[" + host + "]";
            }
            return String.Format("https://{0}:{1}/redirect/{2}", host, DefaultValues.WebServerSecurePort, command);
        }

        /// <summary>
        /// Installed queues on the client's IPP (http) port are moved to its secure (https) port.
        /// </summary>
        public static void ConvertHTTPPrintQueues()
        {
            convertPrintQueues(getIppPortPrefix(), getHttpsPortPrefix());
        }

        /// <summary>
        /// Installed queues on the client's secure (https) port are moved to its IPP (http) port.
        /// </summary>
        public static void ConvertHTTPSPrintQueues()
        {
            convertPrintQueues(getHttpsPortPrefix(), getIppPortPrefix());
        }

        /// <summary>
        /// Every installed queue on one of the client's ports must have its port in the registry
        /// of the Internet Print Provider (Windows); missing ones are added.
        /// </summary>
        public static void testAndUpdateQueueRegistry()
        {
            if (OperatingSystem.IsWindows())
            {
                foreach (QueueInfo queue in getInstalledQueues())
                {
                    if (isTorrarioPort(queue.portName))
                    {
                        makeIPPPort(queue.portName);
                    }
                }
            }
        }

        #endregion

        #region Queues of this machine (Implementation)

        public static List<QueueInfo> getInstalledQueues()
        {
            return requireImplementation().getInstalledQueuesImpl();
        }

        public static List<QueueInfo> getAllQueues(bool includeShared = false)
        {
            return requireImplementation().getAllQueuesImpl(includeShared);
        }

        public static bool isQueueInstalled(string resId)
        {
            return !String.IsNullOrEmpty(resId) && getInstalledQueues().Exists(q => resId.Equals(q.resId));
        }

        public static bool anyPrintersInstalled()
        {
            return getInstalledQueues().Count > 0;
        }

        public static List<string> getShares()
        {
            return requireImplementation().getSharesImpl();
        }

        public static List<DriverInfo> getDriverInfoALL(string driverName)
        {
            return requireImplementation().getDriverInfoALLImpl(driverName);
        }

        public static DriverInfo getDriverInfoOS(string driverName)
        {
            return requireImplementation().getDriverInfoOSImpl(driverName);
        }

        /// <summary>
        /// Queues on the ignore list are left out when shared queues are listed (a temporary
        /// queue while it exists).
        /// </summary>
        public static void AddQueueToIgnoreList(string printQueueName)
        {
            requireImplementation().AddQueueToIgnoreListImpl(printQueueName);
        }

        public static void RemoveQueueFromIgnoreList(string printQueueName)
        {
            requireImplementation().RemoveQueueFromIgnoreListImpl(printQueueName);
        }

        #endregion

        #region Private

        private static IPrinterInfoUtilsImpl requireImplementation()
        {
            IPrinterInfoUtilsImpl implementation = Implementation;
            if (implementation == null)
            {
                throw new NotImplementedException();
            }
            return implementation;
        }

        private static string getIppPortPrefix()
        {
            return String.Format("http://localhost:{0}", DefaultValues.IppPrintPort);
        }

        private static string getHttpsPortPrefix()
        {
            return String.Format("https://localhost:{0}", DefaultValues.WebServerSecurePort);
        }

        /// <summary>
        /// Moves the installed queues whose port starts with fromPrefix to the same port under
        /// toPrefix (Windows: the port and the printer's registry values), then restarts the
        /// spooler.
        /// </summary>
        private static void convertPrintQueues(string fromPrefix, string toPrefix)
        {
            if (OperatingSystem.IsWindows())
            {
                int converted = 0;
                foreach (QueueInfo queue in getInstalledQueues())
                {
                    if (String.IsNullOrEmpty(queue.portName) || !queue.portName.StartsWith(fromPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string newPort = toPrefix + queue.portName.Substring(fromPrefix.Length);
                    Log.Info("PrinterInfoUtils: Convert queue {0} from {1} to {2}", queue.name, queue.portName, newPort);
                    if (makeIPPPort(newPort) && setQueuePort(queue.name, newPort))
                    {
                        converted++;
                    }
                }
                if (converted > 0)
                {
                    InstallerUtilities.RestartSpooler();
                }
            }
        }

        /// <summary>
        /// The port key of the Internet Print Provider (no authentication); an existing key is
        /// left as it is.
        /// </summary>
        private static bool makeIPPPort(string portName)
        {
            try
            {
                using (RegistryKey ports = Registry.LocalMachine.CreateSubKey(DefaultValues.RegWinProviders))
                {
                    if (ports == null)
                    {
                        Log.Error("PrinterInfoUtils: No key {0}", DefaultValues.RegWinProviders);
                        return false;
                    }
                    using (RegistryKey existing = ports.OpenSubKey(portName))
                    {
                        if (existing != null)
                        {
                            return true;
                        }
                    }
                    using (RegistryKey port = ports.CreateSubKey(portName))
                    {
                        byte[] empty = new byte[0];
                        port.SetValue("Authentication", 0, RegistryValueKind.DWord);
                        port.SetValue("Password", empty, RegistryValueKind.Binary);
                        port.SetValue("UserName", empty, RegistryValueKind.Binary);
                    }
                    Log.Info("PrinterInfoUtils: Port {0} added", portName);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("PrinterInfoUtils: Not able to add port {0}: {1}", portName, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Points the printer's registry values at newPort; the spooler reads them at its next
        /// start.
        /// </summary>
        private static bool setQueuePort(string printerName, string newPort)
        {
            string keyName = DefaultValues.RegWinPrinters + "\\" + printerName;
            try
            {
                using (RegistryKey printer = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    if (printer == null)
                    {
                        Log.Error("PrinterInfoUtils: No printer key {0}", keyName);
                        return false;
                    }
                    using (RegistryKey httpData = printer.CreateSubKey("HttpData"))
                    {
                        httpData.SetValue("UIRealNetworkName", newPort);
                    }
                    printer.SetValue("Port", newPort);
                    using (RegistryKey dsSpooler = printer.OpenSubKey("DsSpooler", true))
                    {
                        if (dsSpooler != null)
                        {
                            dsSpooler.SetValue("portName", new string[] { newPort });
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error("PrinterInfoUtils: Not able to set port of {0}: {1}", printerName, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Call with syncRoot held.
        /// </summary>
        private static void ensureLoaded()
        {
            if (!loaded)
            {
                LoadPrinters();
            }
        }

        private static PrinterList parse(string json)
        {
            PrinterList list = JsonConvert.DeserializeObject<PrinterList>(json);
            if (list == null)
            {
                return null;
            }
            if (list.printers == null)
            {
                list.printers = new List<PrinterInfo>();
            }
            if (list.queues == null)
            {
                list.queues = new List<QueueInfo>();
            }
            list.printers.RemoveAll(p => p == null);
            list.queues.RemoveAll(q => q == null);
            foreach (QueueInfo queue in list.queues)
            {
                if (String.IsNullOrEmpty(queue.resId))
                {
                    queue.resId = DefaultValues.getResourceID(queue.ID);
                }
            }
            return list;
        }

        /// <summary>
        /// Null when the file is missing or cannot be read.
        /// </summary>
        private static PrinterList readFile()
        {
            string path = Path.Combine(DefaultValues.ConfPath, PrinterFileName);
            try
            {
                if (!File.Exists(path))
                {
                    Log.Debug("PrinterInfoUtils: No printer file {0}", path);
                    return null;
                }
                return parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Log.Error("PrinterInfoUtils: Not able to read {0}: {1}", path, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Call with syncRoot held.
        /// </summary>
        private static void writeFile()
        {
            string path = Path.Combine(DefaultValues.ConfPath, PrinterFileName);
            try
            {
                PrinterList list = new PrinterList();
                list.ETag = printerEtag;
                list.printers = printers;
                list.queues = queues;
                File.WriteAllText(path, JsonConvert.SerializeObject(list), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.Error("PrinterInfoUtils: Not able to write {0}: {1}", path, e.Message);
            }
        }

        /// <summary>
        /// Gives each queue its printer (by printerID) and its resId.
        /// </summary>
        private static void linkQueues(List<QueueInfo> queueList, List<PrinterInfo> printerList)
        {
            foreach (QueueInfo queue in queueList)
            {
                if (String.IsNullOrEmpty(queue.resId))
                {
                    queue.resId = DefaultValues.getResourceID(queue.ID);
                }
                if (String.IsNullOrEmpty(queue.printerID) && queue.printer != null)
                {
                    queue.printerID = queue.printer.ID;
                }
                PrinterInfo printer = printerList.Find(p => sameResource(p.ID, queue.printerID));
                if (printer != null)
                {
                    queue.printer = printer;
                }
                else if (queue.printer == null)
                {
                    queue.printer = new PrinterInfo();
                }
            }
        }

        /// <summary>
        /// Two links of the same resource (compared by id, the last segment).
        /// </summary>
        private static bool sameResource(string a, string b)
        {
            if (String.IsNullOrEmpty(a) || String.IsNullOrEmpty(b))
            {
                return false;
            }
            return DefaultValues.getResourceID(a).Equals(DefaultValues.getResourceID(b));
        }

        private static string getTenantOfList(List<PrinterInfo> printerList, List<QueueInfo> queueList)
        {
            foreach (PrinterInfo printer in printerList)
            {
                string tenant = ConfigInfoUtils.getTenantOfUrl(printer.ID);
                if (tenant != null)
                {
                    return tenant;
                }
            }
            foreach (QueueInfo queue in queueList)
            {
                string tenant = ConfigInfoUtils.getTenantOfUrl(queue.ID);
                if (tenant != null)
                {
                    return tenant;
                }
            }
            return null;
        }

        #endregion
    }
}
