using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;

using ConfigurationUtils;
using DeviceManagement;
using NetworkUtils;
using PrinterInformation;
using SimpleLog;
using UnixPrint;
using WSConfigurationInfo;

namespace PrinterInstaller
{
    /// <summary>
    /// The macOS twin of WindowsMigrate: CUPS queues of the machine that print directly to a
    /// managed printer are reported to the cloud, moved to managed queues, and the managed queues
    /// are renamed and enabled or disabled as the workstation's networks say. A managed queue is
    /// the CUPS queue Cups.makeCupsID(signId, resId); its description is the queue's name.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static class MacMigrate
    {
        public static List<PrinterDetails> doGetNewQueues(List<PrinterDetails> TorrarioPrinters)
        {
            List<PrinterDetails> returnValue = new List<PrinterDetails>();
            List<PrinterDetails> cupsQueues = getDirectQueues();

            Log.Info("doGetNewQueues: Get all new Queues, pP: {0}, cQ: {1}", TorrarioPrinters.Count(), cupsQueues.Count());

            List<QueueInfo> queues = PrinterInfoUtils.getQueues();
            foreach (PrinterDetails cQ in cupsQueues)
            {
                List<PrinterDetails> pQs = TorrarioPrinters.FindAll(p => ((p.ipAddress != null) && p.ipAddress.Equals(cQ.ipAddress)));
                if (pQs.Count() > 0)
                {
                    // As on Windows: a queue is new when no managed queue of the first printer
                    // with this address has its name, ignoring case.
                    string prtID = pQs[0].printerID;
                    if (!queues.Exists(q => ((q.name != null) && (q.printerID == prtID) && q.name.Equals(cQ.name, StringComparison.OrdinalIgnoreCase))))
                    {
                        returnValue.Add(new PrinterDetails(pQs[0], cQ.name, cQ.driverInfo));
                    }
                }
                else
                {
                    Log.Info("doGetNewQueues: No printer for: {0}, IP {1} found", cQ.name, cQ.ipAddress.ToString(false));
                }
            }
            Log.Info("doGetNewQueues: Found {0} new Queues", returnValue.Count());
            return returnValue;
        }

        public static List<QueueInfo> doGetUnmanagedQueues()
        {
            List<QueueInfo> TorrarioQueues = PrinterInfoUtils.getQueues();
            List<PrinterDetails> cupsQueues = getDirectQueues();
            List<QueueInfo> UnmanagedQueues = new List<QueueInfo>();

            Log.Info("doGetUnmanagedQueues: Get all Queues, pQ Count: {0}, cQ Count: {1}", TorrarioQueues.Count(), cupsQueues.Count());

            foreach (PrinterDetails cQ in cupsQueues)
            {
                foreach (QueueInfo pQ in TorrarioQueues)
                {
                    if ((pQ.printer != null) && (pQ.printer.ipAddress != null) && (pQ.name != null) &&
                        pQ.printer.ipAddress.Equals(cQ.ipAddress.ToString(false)) &&
                        pQ.name.Equals(cQ.name, StringComparison.OrdinalIgnoreCase))
                    {
                        QueueInfo q = InstallerUtilities.DeepClone<QueueInfo>(pQ);
                        q.printer = InstallerUtilities.DeepClone<PrinterInfo>(pQ.printer);
                        q.driverInfo = cQ.driverInfo;
                        UnmanagedQueues.Add(q);
                        break;
                    }
                }
            }
            Log.Info("doGetUnmanagedQueues: Found {0} Queues", UnmanagedQueues.Count());
            return UnmanagedQueues;
        }

        /// <summary>
        /// Each CUPS queue matched to a managed queue (printer address and queue name) that is not
        /// installed yet, or every one when upgradeDrivers, gets its managed queue installed
        /// (keeping its PPD unless upgradeDrivers) and is then deleted. True when one was moved.
        /// </summary>
        public static bool doMigrate(List<PrinterDetails> TorrarioQueues, bool upgradeDrivers)
        {
            bool returnValue = false;
            Log.Info("Migrate: Entry, existing CUPS queues, pQ Count: {0}", TorrarioQueues.Count());

            lock (Installer.syncRoot)
            {
                foreach (PrinterDetails cQ in getDirectQueues())
                {
                    List<PrinterDetails> pQs = TorrarioQueues.FindAll(q => ((q.ipAddress != null) && q.ipAddress.Equals(cQ.ipAddress)));
                    if (!pQs.Any())
                    {
                        continue;
                    }
                    if (pQs.Count != 1)
                    {
                        Log.Error("Migrate: More printers [{0}] with same IP: {1}", pQs.Count(), cQ.ipAddress.ToString(false));
                    }
                    List<QueueInfo> queues = PrinterInfoUtils.getQueues().FindAll(q => ((q.printerID != null) && q.printerID.Contains(pQs[0].printerID)));
                    queues = queues.FindAll(q => ((q.name != null) && q.name.Equals(cQ.name, StringComparison.OrdinalIgnoreCase)));
                    if (queues.Count() == 0)
                    {
                        Log.Debug("Migrate: Skipping queue: {0}, No name match", cQ.name);
                        continue;
                    }
                    PrinterDetails pQ = new PrinterDetails(queues[0], false);
                    if (!PrinterInfoUtils.isQueueInstalled(pQ.resId) || upgradeDrivers)
                    {
                        if (doConversion(pQ, cQ, upgradeDrivers))
                        {
                            returnValue = true;
                        }
                    }
                }
            }

            Log.Info("Migrate: Done CUPS queues [{0}]: Done", returnValue);
            return returnValue;
        }

        /// <summary>
        /// prtNames: installed queue name to new name; the CUPS description is changed.
        /// </summary>
        public static void doRenamePrinters(Dictionary<string, string> prtNames)
        {
            foreach (QueueInfo q in PrinterInfoUtils.getInstalledQueues())
            {
                string newName;
                if ((q.name != null) && (q.printer != null) && prtNames.TryGetValue(q.name, out newName))
                {
                    string cupsId = Cups.makeCupsID(q.printer.signId, q.resId);
                    Log.Info("MacMigrate: Rename {0} ({1}) to {2}", q.name, cupsId, newName);
                    Installer.lpadmin(string.Format("-p {0} -D {1}", Installer.shellArg(cupsId), Installer.shellArg(newName)));
                }
            }
        }

        /// <summary>
        /// count: all CUPS queues, installed: the managed ones, nwCount: the printers in the
        /// workstation's networks.
        /// </summary>
        public static void getPrintersCount(out int count, out int installed, out int nwCount)
        {
            List<PrinterDetails> cupsQueues = Cups.getCupsPrinters();
            count = cupsQueues.Count;
            installed = cupsQueues.Count(q => q.isTorrarioQueue);
            nwCount = PrinterInfoUtils.getPrintersCount();
        }

        /// <summary>
        /// As WindowsMigrate.setDefaultsAndState does with online and offline: installed queues
        /// that are global, have no network, are in one of the workstation's networks, or (no
        /// known network) whose printer answers with its MAC address are enabled; every other
        /// installed queue is disabled and its printer marked unreachable.
        /// </summary>
        public static void setPrinterStates()
        {
            lock (Installer.syncRoot)
            {
                List<QueueInfo> installedQueues = PrinterInfoUtils.getInstalledQueues();
                List<QueueInfo> queues = PrinterInfoUtils.getQueues();

                foreach (QueueInfo iQ in installedQueues)
                {
                    string cupsId = Cups.makeCupsID(iQ.printer.signId, iQ.resId);
                    if (queues.Exists(q => q.resId.Equals(iQ.resId)))
                    {
                        if (PrinterInfoUtils.isQueueGlobal(iQ) ||
                            string.IsNullOrEmpty(iQ.printer.networkID) ||
                            WSConfigInfo.nwFound(iQ.printer.networkID))
                        {
                            Log.Debug("ConfigSync: Enabling queue {0} (same network or global queue)", iQ.name);
                            Cups.executeCmd("cupsenable", Installer.shellArg(cupsId));
                            continue;
                        }
                        if (!WSConfigInfo.nwExist() &&
                            DeviceManager.testAndGetMAC(iQ.printer).Contains(iQ.printer.macAddress))
                        {
                            Log.Debug("ConfigSync: Enabling queue {0} (on unknown network but mac reachable)", iQ.name);
                            Cups.executeCmd("cupsenable", Installer.shellArg(cupsId));
                            iQ.printer.isReachable = true;
                            continue;
                        }
                    }
                    Log.Debug("ConfigSync: Disabling queue {0}", iQ.name);
                    Cups.executeCmd("cupsdisable", Installer.shellArg(cupsId));
                    iQ.printer.isReachable = false;
                }
            }
        }

        /// <summary>
        /// The CUPS queues that print directly to a network device and have a name and a driver.
        /// </summary>
        private static List<PrinterDetails> getDirectQueues()
        {
            List<PrinterDetails> result = new List<PrinterDetails>();
            foreach (PrinterDetails cQ in Cups.getCupsPrinters())
            {
                if (cQ.driverInfo == null)
                {
                    cQ.driverInfo = driverOf(cQ.ppd);
                }
                if (cQ.isTorrarioQueue || (cQ.ipAddress == null) || string.IsNullOrEmpty(cQ.name) ||
                    cQ.name.StartsWith("PRINTER_TMP") || (cQ.driverInfo == null) || string.IsNullOrEmpty(cQ.driverInfo.name))
                {
                    Log.Debug("MacMigrate: Skipping queue: {0}, managed, or no IP, Name or Driver", cQ.name);
                    continue;
                }
                result.Add(cQ);
            }
            return result;
        }

        /// <summary>
        /// The driver of a CUPS queue from its PPD: *ModelName and *FileVersion.
        /// </summary>
        private static DriverInfo driverOf(string[] ppd)
        {
            if (ppd == null)
            {
                return null;
            }
            string name = null;
            string version = null;
            foreach (string line in ppd)
            {
                if (line.StartsWith("*ModelName:"))
                {
                    name = ppdValue(line);
                }
                if (line.StartsWith("*FileVersion:"))
                {
                    version = ppdValue(line);
                }
            }
            return string.IsNullOrEmpty(name) ? null : new DriverInfo(name, version, null);
        }

        private static string ppdValue(string line)
        {
            return line.Substring(line.IndexOf(':') + 1).Trim().Trim('"');
        }

        /// <summary>
        /// Installs the managed queue pQ for the CUPS queue cQ through the Installer and deletes
        /// cQ once that worked.
        /// </summary>
        private static bool doConversion(PrinterDetails pQ, PrinterDetails cQ, bool upgradeDrivers)
        {
            Log.Info("MigratePrinters: Trying to convert {0} to {1}", cQ.name, pQ.name);

            PrinterDetails iQ = new PrinterDetails(pQ, pQ.name, upgradeDrivers ? pQ.driverInfo : cQ.driverInfo);
            if (!upgradeDrivers)
            {
                iQ.ppd = cQ.ppd;
            }
            if (!string.IsNullOrEmpty(cQ.location))
            {
                iQ.location = cQ.location;
            }
            iQ.selected = true;

            Installer i = new Installer(-1);
            ManualResetEvent taskFinishedEvent = new ManualResetEvent(false);
            i.DoneMessage += new Installer.InstallMsgHandler((handle, action, JSON) =>
            {
                Log.Info("MigratePrinters: Done with the installation");
                taskFinishedEvent.Set();
            });
            i.BeginInstall(new PrinterDetails[] { iQ }, upgradeDrivers);
            Log.Info("MigratePrinters: Waiting for installation of {0} to finish", pQ.name);
            taskFinishedEvent.WaitOne();

            if (iQ.status != PrinterStatus.done)
            {
                Log.Error("Migrate: Failed to install printer {0}", pQ.name);
                return false;
            }

            if (!cQ.name.Equals(Cups.makeCupsID(iQ.signId, iQ.resId)))
            {
                Installer.lpadmin("-x " + Installer.shellArg(cQ.name));
            }
            Log.Info("MigratePrinters: {0} converted", cQ.name);
            return true;
        }
    }
}
