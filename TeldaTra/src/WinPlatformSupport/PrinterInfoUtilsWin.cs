/*
 * Windows implementation of the printer-information interface: Initialize installs an instance
 * into PrinterInfoUtils.Implementation, and each instance method forwards to a static method here.
 * Every queue listing goes through getPrinterQueues, which copies the shared ignore list under its
 * lock. It then keeps retrying, with 2-second pauses, until it gets a local print server and a
 * queue collection. getAllQueuesWin and getInstalledQueues skip temporary ports, split ipp port
 * paths into sign and resource ids, and merge each live queue with cached printer and queue
 * records. Driver details are read from the print environment keys under HKEY_LOCAL_MACHINE.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Printing;
using Microsoft.Win32;
using System.Threading;

using PrinterInformation;
using ConfigurationUtils;
using SimpleLog;
using NetworkUtils;

namespace WinPlatformSupport
{
    [SupportedOSPlatform("windows")]
    public class PrinterInfoUtilsWin : IPrinterInfoUtilsImpl
    {
        /// <summary>
        /// Must run before any PrinterInfoUtils call that routes through Implementation; the
        /// program entry point calls it at startup.
        /// </summary>
        internal static void Initialize()
        {
            PrinterInfoUtils.Implementation = new PrinterInfoUtilsWin();
        }

        /// <summary>
        /// Queue names left out of the shared-queue enumeration. All access locks on the list
        /// itself, and getPrinterQueues works on a copy so the lock is not held during spooler
        /// calls.
        /// </summary>
        static List<string> printQueueNamesToIgnore = new List<string>();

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
        /// Returns the distinct, non-empty full names of connection queues only, since it asks for
        /// connections without shared queues; the order follows the enumeration.
        /// </summary>
        public static List<string> getShares()
        {
            PrintQueueCollection queues = getPrinterQueues(false, true);
            List<string> retList = new List<string>();
            foreach (PrintQueue queue in queues)
            {
                if (!String.IsNullOrEmpty(queue.FullName) && !retList.Contains(queue.FullName))
                {
                    retList.Add(queue.FullName);
                }
            }
            return retList;
        }

        /// <summary>
        /// With onlyConnections, the base enumeration is limited to connections instead of local
        /// queues plus connections. With includeShared, queues enumerated as Shared are added
        /// unless their full name or short name is on the ignore list, compared without regard to
        /// case.
        /// </summary>
        static PrintQueueCollection getPrinterQueues(bool includeShared = false, bool onlyConnections = false)
        {
                LocalPrintServer server = null;
                PrintQueueCollection queues = null;
                EnumeratedPrintQueueTypes[] enumerationFlags;
                List<string> printQueueNamesToIgnoreCopy;
                lock (printQueueNamesToIgnore)
                {
                    printQueueNamesToIgnoreCopy = new List<string>(printQueueNamesToIgnore);
                }

                // Retries until the print server opens, pausing 2 seconds each time and letting
                // the installer restart the spooler if needed. So the call blocks for as long as
                // the spooler is unavailable.
                while (server == null)
                {
                    try
                    {
                        server = new LocalPrintServer();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("PrinterUtil: Get printserver exception {0}", ex.Message);
                        Thread.Sleep(2000);
                        NetworkUtils.InstallerUtilities.RestartSpoolerIfNeeded();
                    }
                }


                // Retries the enumeration every 2 seconds until it succeeds. Once the base
                // collection is assigned, a failure while adding shared queues ends the loop with
                // the queues gathered so far rather than retrying.
                while (queues == null)
                {
                    try
                    {
                        if (onlyConnections)
                        {
                            enumerationFlags = new EnumeratedPrintQueueTypes[] {
                            EnumeratedPrintQueueTypes.Connections
                        };
                        }
                        else
                        {
                            enumerationFlags = new EnumeratedPrintQueueTypes[] {
                        EnumeratedPrintQueueTypes.Local,
                        EnumeratedPrintQueueTypes.Connections
                    };
                        }
                        queues = server.GetPrintQueues(enumerationFlags);
                        if (includeShared)
                        {
                            enumerationFlags = new EnumeratedPrintQueueTypes[] {
                        EnumeratedPrintQueueTypes.Shared
                        };
                            foreach (PrintQueue shareQueue in server.GetPrintQueues(enumerationFlags))
                            {
                                if (!printQueueNamesToIgnoreCopy.Contains(shareQueue.FullName, StringComparer.OrdinalIgnoreCase) &&
                                    !printQueueNamesToIgnoreCopy.Contains(shareQueue.Name, StringComparer.OrdinalIgnoreCase))
                                {
                                    queues.Add(shareQueue);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("PrinterUtil: Get printQueues exception {0}", ex.Message);
                        Thread.Sleep(2000);
                    }
                }

            return queues;
        }

        /**
         * @brief Counts the number of configured and TorrarioCloud connected printers
         * 
         * @param conf Number of configured printers
         * @param total Total installed printers
         * @param torrario Number of installed printers which are TorrarioCloud printers
         * 
         * */
        public static void getPrintersCount(out int conf, out int total, out int torrario)
        {
            // The counts start at zero, so a failure partway keeps the counts reached so far. conf
            // is assigned after the try block, so every out parameter is set even when an
            // exception was caught.
            total = torrario = 0;
            try
            {
                PrintQueueCollection queues = getPrinterQueues();
                foreach (PrintQueue queue in queues)
                {
                    PrintPort port = queue.QueuePort;

                    total += 1;
                    // Queues with no port or an empty port name count toward total but never
                    // toward torrario.
                    if (port != null && !String.IsNullOrEmpty(port.Name))
                    {
                        if (PrinterInfoUtils.isTorrarioPort(port.Name))
                        {
                            torrario += 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("getPrintersCount: Unexpected exception: {0}", ex.Message);
            }

            conf = PrinterInfoUtils.getPrintersCount();
        }

        /**
         * @brief Get driver info
         * 
         * @param path Path to driver info in registry
         * @param drvName driverName to search for
         * 
         * @return First driver 
         *
         * */
        static DriverInfo getDriver(string path, string drvName, string os)
        {
            RegistryKey dOurKey = null;
            DriverInfo dInfo = null;
            try
            {
                String sInfPath;
                // Builds SYSTEM\CurrentControlSet\Control\Print\Environments\<path>\<drvName>. The
                // driver name is inserted as a format argument, so braces in it are not read as
                // placeholders.
                String subKey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\";

                subKey = Path.Combine(subKey, path);
                subKey = Path.Combine(subKey, "{0}");
                subKey = string.Format(subKey, drvName);

                // Opened read-only. A missing key or an empty InfPath makes the method return
                // null, while registry exceptions reach the caller after the key is closed.
                dOurKey = Registry.LocalMachine.OpenSubKey(subKey, false);

                if (dOurKey != null)
                {
                    sInfPath = (string)dOurKey.GetValue("InfPath");

                    if (!String.IsNullOrEmpty(sInfPath))
                    {
                        // The second constructor argument is left empty. operatingSystem records
                        // the label the caller passed, and version is null when the DriverVersion
                        // value is absent.
                        dInfo = new DriverInfo(drvName, "", sInfPath);
                        dInfo.operatingSystem = os;
                        dInfo.version = (string)dOurKey.GetValue("DriverVersion");
                    }
                }
            }
            finally
            {
                if (dOurKey != null)
                {
                    dOurKey.Close();
                }
            }

            return dInfo;
        }
        /**
         * @brief Get driver info for all supported OS - used for backwards compatability
         * 
         * @param driverName Name of driver to search for
         * 
         * @return List of all possible drivers which are found
         *
         * */
        public static List<DriverInfo> getDriverInfoALL(string driverName)
        {
            // Derives 32- and 64-bit labels by swapping the _32/_64 suffix. For X_64, cur32OS is
            // X_32 and cur64OS stays X_64; for X_32 it is the reverse.
            string curOS = Win32Utils.GetOSVersion();
            string cur32OS = curOS.EndsWith("_32") ? curOS : curOS.Replace("_64", "_32");
            string cur64OS = curOS.EndsWith("_32") ? curOS.Replace("_32", "_64") : curOS;

            List<DriverInfo> retList = new List<DriverInfo>();
            DriverInfo driverInfo = new DriverInfo();
            RegistryKey dOurKey = null;
            try
            {
                // A null or empty driver name yields an empty list without touching the registry.
                if (string.IsNullOrEmpty(driverName))
                {
                    return retList;
                }

                // Checks four locations in a fixed order: x86 Version-3, x86 Version-4, x64
                // Version-3 and x64 Version-4. Each hit is added, so the list holds zero to four
                // entries.
                driverInfo = getDriver("Windows NT x86\\Drivers\\Version-3", driverName, cur32OS);
                if (driverInfo != null)
                {
                    retList.Add(driverInfo);
                }

                driverInfo = getDriver("Windows NT x86\\Drivers\\Version-4", driverName, cur32OS);
                if (driverInfo != null)
                {
                    retList.Add(driverInfo);
                }

                driverInfo = getDriver("Windows x64\\Drivers\\Version-3", driverName, cur64OS);
                if (driverInfo != null)
                {
                    retList.Add(driverInfo);
                }

                driverInfo = getDriver("Windows x64\\Drivers\\Version-4", driverName, cur64OS);

                if (driverInfo != null)
                {
                    retList.Add(driverInfo);
                }
            }
            finally
            {
                if (dOurKey != null)
                {
                    dOurKey.Close();
                }
            }
            return retList;
        }

        /**
         * @brief Get driver info for current OS
         * 
         * @param driverName Name of driver to search for
         * 
         * @return Driver Information for the current OS
         *
         * */
        public static DriverInfo getDriverInfoOS(string driverName)
        {
            DriverInfo driverInfo;
            string curOS = Win32Utils.GetOSVersion();

            // The architecture comes from the _32 suffix of the OS label, and Version-3 is tried
            // before Version-4. When neither key exists, an empty DriverInfo is returned instead
            // of null, so callers can use the result directly.
            if (curOS.EndsWith("_32"))
            {
                driverInfo = getDriver("Windows NT x86\\Drivers\\Version-3", driverName, curOS);
                if (driverInfo == null)
                {
                    driverInfo = getDriver("Windows NT x86\\Drivers\\Version-4", driverName, curOS);
                    if (driverInfo == null)
                    {
                        driverInfo = new DriverInfo();
                    }
                }
            }
            else
            {
                driverInfo = getDriver("Windows x64\\Drivers\\Version-3", driverName, curOS);
                if (driverInfo == null)
                {
                    driverInfo = getDriver("Windows x64\\Drivers\\Version-4", driverName, curOS);
                    if (driverInfo == null)
                    {
                        driverInfo = new DriverInfo();
                    }
                }
            }
            return driverInfo;
        }


        /**
         * @brief Get printqueue info for ALL possible printqueues
         * 
         * @param includeShared true/false =  Include shared printers (default false)
         * 
         * @return List of QueueInfo - Recovery information of printer queues
         *
         * */
        public static List<QueueInfo> getAllQueuesWin(bool includeShared = false)
        {
            List<QueueInfo> retList = new List<QueueInfo>();

            String portPrefix, portSuffix;

            // Queues on temporary ports, whose names start with the prefix and end with the
            // suffix, are left out. A queue whose port or port name is null is skipped as well.
            PrinterInfoUtils.getTmpPortPrefixAndSuffix(out portPrefix, out portSuffix);
            PrintQueueCollection queues = getPrinterQueues(includeShared);
            SimpleLog.Log.Debug("getAllQueuesWin: Found {0} installed queues", queues.Count());
            foreach (PrintQueue queue in queues)
            {
                QueueInfo queueInfo = new QueueInfo();
                string resId = string.Empty;

                PrintPort port = queue.QueuePort;
                if (port != null && port.Name != null)
                {
                    if ((port.Name.StartsWith(portPrefix) == false) || (port.Name.EndsWith(portSuffix) == false))
                    {
                        string[] print_disp = port.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (print_disp.Length > 3 && print_disp[2].Equals("ipp"))
                        {
                            string signId = print_disp[3];
                            if (print_disp.Length == 5)
                            {
                                resId = print_disp[4];
                                QueueInfo qInfo = PrinterInfoUtils.GetQueueInfoByResId(resId);
                                if (qInfo != null)
                                {
                                    // The cached record is deep-cloned so the live fields written
                                    // below do not change the cache.
                                    queueInfo = InstallerUtilities.DeepClone<QueueInfo>(qInfo);
                                }
                            }
                            // A known sign id brings its full printer record; otherwise only
                            // signId is set on the printer object the queue record already holds.
                            PrinterInfo prtInfo = PrinterInfoUtils.GetPrinterInfoBySignId(signId);
                            if (prtInfo != null)
                            {
                                queueInfo.printer = prtInfo;
                            }
                            else
                            {
                                queueInfo.printer.signId = signId;
                            }
                        }
                        // These live values override whatever the cached clone held. resId stays
                        // empty for non-ipp ports and for paths without exactly five segments.
                        queueInfo.attr = queue.QueueAttributes;
                        queueInfo.resId = resId;
                        queueInfo.name = queue.FullName;
                        queueInfo.portName = queue.QueuePort.Name;
                        queueInfo.driverInfo = getDriverInfoOS(queue.QueueDriver.Name);
                        queueInfo.active = true;
                        retList.Add(queueInfo);
                    }
                }
            }
            return retList;
        }

        /**
         * @brief Returns a list of installed print-queues
         *
         * @return List of QueueInfo
         *
         * */
        public static List<QueueInfo> getInstalledQueues()
        {
            List<QueueInfo> retList = new List<QueueInfo>();
            String portPrefix, portSuffix;
            PrinterInfoUtils.getTmpPortPrefixAndSuffix(out portPrefix, out portSuffix);

            PrintQueueCollection queues = getPrinterQueues();
            foreach (PrintQueue queue in queues)
            {
                PrintPort port = queue.QueuePort;
                if ((port != null) && (port.Name != null))
                {
                    if ((port.Name.StartsWith(portPrefix) == false) || (port.Name.EndsWith(portSuffix) == false))
                    {
                        // Only ports that PrinterInfoUtils recognizes as Torrario ports are listed
                        // here.
                        if (PrinterInfoUtils.isTorrarioPort(port.Name))
                        {
                            string[] print_disp = port.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // Requires at least four segments with ipp as the third. The sign id
                            // is segment 3, and any fifth segment is taken as the resource id.
                            if (print_disp.Length >= 4 && (print_disp.Length <= 2 || print_disp[2].Equals("ipp")))
                            {
                                QueueInfo queueInfo = new QueueInfo();
                                string resId = string.Empty;
                                string signId = print_disp[3];
                                if (print_disp.Length > 4)
                                {
                                    resId = print_disp[4];
                                    QueueInfo qInfo = PrinterInfoUtils.GetQueueInfoByResId(resId);
                                    if (qInfo != null)
                                    {
                                        queueInfo = InstallerUtilities.DeepClone<QueueInfo>(qInfo);
                                    }
                                }
                                queueInfo.attr = queue.QueueAttributes;
                                queueInfo.resId = resId;
                                queueInfo.name = queue.FullName;
                                queueInfo.portName = queue.QueuePort.Name;
                                // Driver details always come from the current OS registry keys,
                                // never from the cached record.
                                queueInfo.driverInfo = getDriverInfoOS(queue.QueueDriver.Name);
                                PrinterInfo prtInfo = PrinterInfoUtils.GetPrinterInfoBySignId(signId);
                                if (prtInfo != null)
                                {
                                    queueInfo.printer = prtInfo;
                                }
                                else
                                {
                                    queueInfo.printer.signId = signId;
                                }
                                queueInfo.active = true;
                                retList.Add(queueInfo);
                            }
                        }
                    }
                }
            }
            return retList;
        }

        /// <summary>
        /// Duplicates are allowed, and Remove drops only one occurrence. So a name added twice must
        /// be removed twice before shared queues with that name appear again.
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
