/*
 * Enumerates Windows print queues through System.Printing and driver details from the registry,
 * and hands them to the shared PrinterInfoUtils layer. Initialize installs an instance as
 * PrinterInfoUtils.Implementation, and each ...Impl method only forwards to a static method. Queue
 * listing goes through getPrinterQueues, which retries until the local print server answers.
 * getAllQueuesWin and getInstalledQueues then turn each queue into a QueueInfo, merging cached
 * queue and printer info found from parts of the port name with driver data from getDriverInfoOS.
 * A static ignore list, guarded by a lock on itself, filters the shared queues added during
 * enumeration.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using System.Printing;
using System.Runtime.Versioning;
using ConfigurationUtils;
using Microsoft.Win32;
using PrinterInformation;
using NetworkUtils;

namespace WinPlatformSupport
{
    [SupportedOSPlatform("windows")]
    public class PrinterInfoUtilsWin
        : IPrinterInfoUtilsImpl
    {
        /// <summary>
        /// Registers a new instance as PrinterInfoUtils.Implementation; the interface methods below
        /// are reached through it and add nothing but forwarding to the static methods.
        /// </summary>
        internal static void Initialize()
        {
            PrinterInfoUtils.Implementation = new PrinterInfoUtilsWin();
        }

        /// <summary>
        /// Names of shared queues that getPrinterQueues leaves out when includeShared is set; every
        /// read and write locks on this list itself. List.Add keeps duplicates and List.Remove
        /// drops one occurrence, so a name added twice needs two removals.
        /// </summary>
        private static List<string> printQueueNamesToIgnore = new List<string>();

        public List<QueueInfo> getInstalledQueuesImpl()
        {
            return getInstalledQueues();
        }

        public List<QueueInfo> getAllQueuesImpl(bool includeShared = false)
        {
            return getAllQueuesWin(includeShared);
        }

        public void AddQueueToIgnoreListImpl(string printQueueName)
        {
            AddQueueToIgnoreList(printQueueName);
        }

        public void RemoveQueueFromIgnoreListImpl(string printQueueName)
        {
            RemoveQueueFromIgnoreList(printQueueName);
        }

        public List<DriverInfo> getDriverInfoALLImpl(string driverName)
        {
            return getDriverInfoALL(driverName);
        }

        public DriverInfo getDriverInfoOSImpl(string driverName)
        {
            return getDriverInfoOS(driverName);
        }

        public void getPrintersCountImpl(out int conf, out int total, out int torrario)
        {
            getPrintersCount(out conf, out total, out torrario);
        }

        public List<string> getSharesImpl()
        {
            return getShares();
        }

        /// <summary>
        /// Lists connection queues only (onlyConnections true, so no local or shared queues),
        /// keeping each non-empty FullName once, in enumeration order. Like every caller of
        /// getPrinterQueues, it blocks until enumeration succeeds.
        /// </summary>
        public static List<string> getShares()
        {
            PrintQueueCollection queues = getPrinterQueues(false, true);
            List<string> res =new List<string>();
            foreach(PrintQueue queue in queues)
            {
                if (!String.IsNullOrEmpty(queue.FullName) && !res.Contains(queue.FullName))
                {
                    res.Add(queue.FullName);
                }
            }
            return res;
        }
        /// <summary>
        /// Returns local plus connected queues, or connected ones alone when onlyConnections is
        /// set, and appends shared queues when includeShared is true. Both phases retry forever
        /// with a two-second pause, so a caller waits for as long as the spooler is unavailable;
        /// there is no timeout or cancellation.
        /// </summary>
        static PrintQueueCollection getPrinterQueues(bool includeShared = false, bool onlyConnections = false)
        {
            LocalPrintServer server = null;
            PrintQueueCollection queues = null;
            EnumeratedPrintQueueTypes[] flags;

            List<string> localPrintQueueNamesToIgnore;
            // Takes a snapshot under the lock, so the checks below run without holding it while
            // the spooler is queried.
            lock (printQueueNamesToIgnore)
            {
                localPrintQueueNamesToIgnore = new List<string>(printQueueNamesToIgnore);
            }

            // Get Server
            while (true)
            {
                try
                {
                    server = new LocalPrintServer();
                }
                catch
                        (Exception ex)
                {
                    SimpleLog.Log.Debug("PrinterUtil: Get printserver exception {0}", ex.Message);
                    Thread.Sleep(2000);

                    // We might have to restart the spooler
                    InstallerUtilities.RestartSpoolerIfNeeded();

                    continue;
                }
                break;
            }

            // Get PrintQueues
            while (true)
            {
                try
                {
                    // Get Printers
                    if (onlyConnections)
                        flags = new EnumeratedPrintQueueTypes[] { EnumeratedPrintQueueTypes.Connections };
                    else
                        flags = new EnumeratedPrintQueueTypes[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };
                    // The flags and the collection are rebuilt on each retry, so a failure in the
                    // shared phase starts again from the first query and drops any shared queues
                    // already appended.
                    queues = server.GetPrintQueues(flags);

                    // Add Shared Connections
                    if (includeShared)
                    {
                        flags = new EnumeratedPrintQueueTypes[] { EnumeratedPrintQueueTypes.Shared };
                        PrintQueueCollection queues2 = server.GetPrintQueues(flags);

                        // List is build of full name - but in order to ensure no duplicates... compare with both Name and FullName.
                        foreach (var q in queues2)
                        {
                            // Only shared queues are filtered, and a name matches if it equals
                            // either FullName or Name ignoring case; for example, an entry
                            // "Office" hides a shared queue whose Name is "office" even when its
                            // FullName carries a server prefix.
                            if (!localPrintQueueNamesToIgnore.Contains(q.FullName, StringComparer.OrdinalIgnoreCase) && !localPrintQueueNamesToIgnore.Contains(q.Name, StringComparer.OrdinalIgnoreCase))
                            {
                                queues.Add(q);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Debug("PrinterUtil: Get printQueues exception {0}", ex.Message);
                    Thread.Sleep(2000);
                    continue;
                }
                break;
            }
            return queues;
        }

        /// <summary>
        /// conf comes from the cached printer info, while total and torrario come from live spooler
        /// queues.
        /// </summary>
        public static void getPrintersCount(out int conf, out int total, out int torrario)
        {
            // If enumeration throws partway, total and torrario keep the counts reached so far;
            // conf is still filled below.
            total = torrario = 0;
            // getPrinterQueues catches its own errors and retries, so this catch only sees errors
            // raised while reading queue properties during the loop.
            try
            {
                PrintQueueCollection printersAndFaxes;

                printersAndFaxes = getPrinterQueues();

                // get total number of print queues
                foreach (PrintQueue printer in printersAndFaxes)
                {
                    PrintPort qPort = printer.QueuePort;

                    total++;

                    // A queue counts toward total even when it has no port; torrario only grows
                    // when the port name passes PrinterInfoUtils.isTorrarioPort.
                    if (qPort != null && !string.IsNullOrEmpty(qPort.Name))
                    {
                        string tmpPrtName = qPort.Name;
                        if (PrinterInfoUtils.isTorrarioPort(tmpPrtName))
                        {
                            torrario++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("getPrintersCount: Unexpected exception: {0}", ex.Message);
            }

            conf = PrinterInfoUtils.getPrintersCount();

        }

        /// <summary>
        /// Reads one driver entry under
        /// HKLM\SYSTEM\CurrentControlSet\Control\Print\Environments\&lt;path&gt;\&lt;drvName&gt;;
        /// for example, path "Windows x64\Drivers\Version-3" and driver "D" open ...\Windows
        /// x64\Drivers\Version-3\D. Returns null when the key is missing or its InfPath is null or
        /// empty, otherwise a DriverInfo tagged with os and the DriverVersion value. A non-string
        /// value makes the cast throw, and the finally still closes the key.
        /// </summary>
        private static DriverInfo getDriver(string path, string drvName, string os)
        {
            RegistryKey driver = null;
            DriverInfo drv = null;
            try
            {
                // Get driver info
                string key = @"SYSTEM\CurrentControlSet\Control\Print\Environments\";
                key = Path.Combine(key, path);
                key = Path.Combine(key, "{0}");
                // drvName is passed as a format argument, not as part of the format string, so
                // braces in a driver name are copied as they are.
                key = String.Format(key, drvName);

                driver = Registry.LocalMachine.OpenSubKey(key);
                if (driver != null)
                {
                    string driverin = (string)driver.GetValue("InfPath");
                    if (!String.IsNullOrEmpty(driverin))
                    {
                        drv = new DriverInfo(drvName, String.Empty, driverin);
                        drv.operatingSystem = os;
                        drv.version = (string)driver.GetValue("DriverVersion");
                    }
                }
            }
            finally
            {
                if (driver != null)
                {
                    driver.Close();
                }
            }
            return drv;
        }

        /// <summary>
        /// Collects every registered variant of the driver in the order x86 version 3, x86 version
        /// 4, x64 version 3, x64 version 4, skipping missing ones. It therefore returns zero to
        /// four entries, and an empty list for a null or empty name.
        /// </summary>
        public static List<DriverInfo> getDriverInfoALL(string driverName)
        {
            string osVer = Win32Utils.GetOSVersion();

            // Derives both OS tags from the suffix: for "X_64", os32 becomes "X_32" and os64 stays
            // "X_64", and for "X_32" it is the reverse. Replace changes every occurrence of the
            // suffix text, not only the ending.
            string os32 = osVer.EndsWith("_32") ? osVer : osVer.Replace("_64", "_32");
            string os64 = osVer.EndsWith("_32") ? osVer.Replace("_32", "_64") : osVer;

            List<DriverInfo> res = new List<DriverInfo>();
            DriverInfo drv = new DriverInfo();
            RegistryKey driver = null;
            try
            {
                if (string.IsNullOrEmpty(driverName))
                {
                    return res;
                }

                // Get x86 Client

                // Version 3
                drv = getDriver(@"Windows NT x86\Drivers\Version-3", driverName, os32);
                if (drv != null)
                {
                    res.Add(drv);
                }


                // Version 4
                drv = getDriver(@"Windows NT x86\Drivers\Version-4", driverName, os32);
                if (drv != null)
                {
                    res.Add(drv);
                }

                // Version 3
                drv = getDriver(@"Windows x64\Drivers\Version-3", driverName, os64);
                if (drv != null)
                {
                    res.Add(drv);
                }

                // Version 4
                drv = getDriver(@"Windows x64\Drivers\Version-4", driverName, os64);
                if (drv != null)
                {
                    res.Add(drv);
                }

            }
            finally
            {
                if (driver != null)
                {
                    driver.Close();
                }
            }

            return res;
        }

        /// <summary>
        /// Looks only in the environment matching the running OS (x86 when the version string ends
        /// in "_32", x64 otherwise) and prefers a version 3 driver over version 4. It never returns
        /// null: with no match it returns a DriverInfo from the default constructor.
        /// </summary>
        public static DriverInfo getDriverInfoOS(string driverName)
        {
            string osVer = Win32Utils.GetOSVersion();

            DriverInfo drv;
            // lookup on correct OS
            if (osVer.EndsWith("_32"))
            {
                // Version 3
                drv = getDriver(@"Windows NT x86\Drivers\Version-3", driverName, osVer);
                if (drv == null)
                {
                    // Version 4
                    drv = getDriver(@"Windows NT x86\Drivers\Version-4", driverName, osVer);
                    if (drv == null)
                    {
                        drv = new DriverInfo();
                    }
                }
            }
            else
            {
                // Version 3
                drv = getDriver(@"Windows x64\Drivers\Version-3", driverName, osVer);
                if (drv == null)
                {
                    // Version 4
                    drv = getDriver(@"Windows x64\Drivers\Version-4", driverName, osVer);
                    if (drv == null)
                    {
                        drv = new DriverInfo();
                    }
                }
            }

            return drv;
        }

        /// <summary>
        /// Unlike getInstalledQueues, this keeps every queue whose port is not temporary, not just
        /// torrario ones. Queues with a null or empty port are dropped.
        /// </summary>
        public static List<QueueInfo> getAllQueuesWin(bool includeShared = false)
        {
            List<QueueInfo> tmpQueues = new List<QueueInfo>();
            string tmpPrefix;
            string tmpPostfix;
            // A port counts as temporary only if its name both starts with tmpPrefix and ends with
            // tmpPostfix; the negated test below lets a queue through when either part fails to
            // match.
            PrinterInfoUtils.getTmpPortPrefixAndSuffix(out tmpPrefix, out tmpPostfix);

            PrintQueueCollection printersAndFaxes = getPrinterQueues(includeShared);

            SimpleLog.Log.Debug("getAllQueuesWin: Found {0} installed queues", printersAndFaxes.Count());

            // getPrinters
            foreach (PrintQueue printer in printersAndFaxes)
            {
                // Starts from a new QueueInfo; for ports that are not ipp ports, this is what gets
                // returned, with only the live fields below filled in.
                QueueInfo q = new QueueInfo();
                string tmpResId = string.Empty;

                PrintPort qPort = printer.QueuePort;
                if (qPort != null && !string.IsNullOrEmpty(qPort.Name))
                {
                    // skip tmp ports
                    if (!qPort.Name.StartsWith(tmpPrefix) || !qPort.Name.EndsWith(tmpPostfix))
                    {
                        string[] portNameInfo = qPort.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                        // Check for torrario printers
                        if (portNameInfo.Length> 3 && portNameInfo[2].Equals("ipp"))
                        {
                            string signId = portNameInfo[3];

                            // Find if we already have some info at hand
                            if (portNameInfo.Length == 5)
                            {
                                // Only a name with exactly five parts yields a resId here; with
                                // six or more parts, resId stays empty and the cache lookup is
                                // skipped.
                                tmpResId = portNameInfo[4];
                                // Lookup cached read info
                                QueueInfo tmpResq = PrinterInfoUtils.GetQueueInfoByResId(tmpResId);
                                if (tmpResq != null)
                                {
                                    // The cached entry goes through DeepClone before use, and the
                                    // assignments below then overwrite its attributes, resId,
                                    // name, port and driver with live values.
                                    q = NetworkUtils.InstallerUtilities.DeepClone<QueueInfo>(tmpResq);
                                }
                            }
                            PrinterInfo tmpPrinterInfo = PrinterInfoUtils.GetPrinterInfoBySignId(signId);
                            if (tmpPrinterInfo != null)
                            {
                                q.printer = tmpPrinterInfo;
                            }
                            else
                            {
                                // Without cached printer info, only signId is set, on whatever
                                // printer object q already holds: the clone's, or the one a new
                                // QueueInfo provides.
                                q.printer.signId = signId;
                            }
                        }

                        // These fields always come from the live queue, even when q was cloned
                        // from the cache, and the driver lookup that follows never returns null.
                        q.attr = printer.QueueAttributes;
                        q.resId = tmpResId;
                        q.name = printer.FullName;
                        q.portName = printer.QueuePort.Name;

                        // Lookup driver
                        q.driverInfo = getDriverInfoOS(printer.QueueDriver.Name);

                        q.active = true;
                        tmpQueues.Add(q);
                    }
                }
            }

            return tmpQueues;
        }
        /// <summary>
        /// Lists only queues on torrario "ipp" ports, with local and connected queues included and
        /// shared ones not. Unlike getAllQueuesWin, any part beyond the fourth is read as resId.
        /// </summary>
        public static List<QueueInfo> getInstalledQueues()
        {
            List<QueueInfo> tmpQueues = new List<QueueInfo>();
            string tmpPrefix;
            string tmpPostfix;
            PrinterInfoUtils.getTmpPortPrefixAndSuffix(out tmpPrefix, out tmpPostfix);

            // get all local queues
            PrintQueueCollection printersAndFaxes = getPrinterQueues();

            // now get printers installed
            foreach (PrintQueue printer in printersAndFaxes)
            {
                PrintPort qPort = printer.QueuePort;

                if (qPort != null && !string.IsNullOrEmpty(qPort.Name))
                {
                    // skip tmp ports
                    if (!qPort.Name.StartsWith(tmpPrefix) || !qPort.Name.EndsWith(tmpPostfix))
                    {
                        // Check for torrario printers
                        if (PrinterInfoUtils.isTorrarioPort(qPort.Name))
                        {
                            string[] portNameInfo = qPort.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // At least four parts are required so that index 3 exists; with five
                            // or more, index 4 becomes resId (".../ipp/S/R/extra" gives R), and
                            // the port must still name "ipp" at index 2.
                            if (portNameInfo.Length >= 4)
                            {
                                if (portNameInfo.Length > 2 && !portNameInfo[2].Equals("ipp"))
                                    continue;

                                QueueInfo q = new QueueInfo();
                                string tmpResId = string.Empty;

                                string signId = portNameInfo[3];

                                // Find if we already have some info at hand
                                if (portNameInfo.Length > 4)
                                {
                                    tmpResId = portNameInfo[4];
                                    // Lookup cached read info
                                    QueueInfo tmpResq = PrinterInfoUtils.GetQueueInfoByResId(tmpResId);
                                    if (tmpResq != null)
                                    {
                                        q = NetworkUtils.InstallerUtilities.DeepClone<QueueInfo>(tmpResq);
                                    }
                                }

                                q.attr = printer.QueueAttributes;
                                q.resId = tmpResId;
                                q.name = printer.FullName;
                                q.portName = printer.QueuePort.Name;

                                // Lookup driver
                                q.driverInfo = getDriverInfoOS(printer.QueueDriver.Name);

                                // Printer info is looked up after the driver and replaces whatever
                                // printer object the cached clone carried.
                                PrinterInfo tmpPrinterInfo = PrinterInfoUtils.GetPrinterInfoBySignId(signId);
                                if (tmpPrinterInfo != null)
                                {
                                    q.printer = tmpPrinterInfo;
                                }
                                else
                                {
                                    q.printer.signId = signId;
                                }
                                q.active = true;
                                tmpQueues.Add(q);
                            }
                        }
                    }
                }
            }
            return tmpQueues;
        }
        /// <summary>
        /// Takes effect on the next getPrinterQueues call, because that method copies the list when
        /// it starts.
        /// </summary>
        public static void AddQueueToIgnoreList(string printQueueName)
        {
            lock (printQueueNamesToIgnore)
            {
                printQueueNamesToIgnore.Add(printQueueName);
            }
        }

        public static void RemoveQueueFromIgnoreList(string printQueueName)
        {
            lock (printQueueNamesToIgnore)
            {
                printQueueNamesToIgnore.Remove(printQueueName);
            }
        }
    }
}
