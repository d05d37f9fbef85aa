/*
 * Brings existing Windows print queues that point at a known printer's IP under management, and
 * reports how the Windows queue list compares with the configured one. doMigrate matches Windows
 * queues to configured printers by IP and queue name, then calls doConversion; that either
 * reinstalls through two Installer runs or, through doClonePrinter, deletes the queue and
 * reinstalls it with its own driver and saved profile. setDefaultsAndState applies DEVMODE
 * defaults and sets installed queues online or offline. doMigrate and setDefaultsAndState hold
 * Installer.syncRoot. The Installer's asynchronous operations are made blocking by waiting on
 * either the caller's cancellation event or a DoneMessage-driven event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;

using WindowsSpool;
using PrinterInformation;
using ConfigurationUtils;
using UnixPrint;
using NetworkUtils;
using WindowsPrintersUtils;
using WSConfigurationInfo;
using DriverProfile;
using PixDefault;
using SimpleLog;
using DeviceManagement;

namespace PrinterInstaller
{
    /// <summary>
    /// Holds only static members and is limited to Windows by the platform attribute.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsMigrate
    {
        /// <summary>
        /// Returns true when at least one conversion ran and cancellation was not signalled right
        /// after it. The shares list goes by ref to findSharePrinters, which may change it; its
        /// count is logged again afterwards.
        /// </summary>
        public static bool doMigrate(List<PrinterDetails> TorrarioQueues, ref List<string> shares, bool upgradeDrivers, ManualResetEvent cancellationRequest)
        {
            bool returnValue = false;
            Log.Info("Migrate: Entry, existing windows queues, pQ Count: {0}, Shares: {1}", TorrarioQueues.Count(), shares.Count());

            // Holding Installer.syncRoot keeps this migration from running alongside
            // setDefaultsAndState or anything else that locks the same object.
            lock (Installer.syncRoot)
            {
                List<PrinterDetails> winPrinters = WindowsPrinters.findWindowsPrinters(false);
                foreach (PrinterDetails wQ in winPrinters)
                {
                    // A queue with no IP, name or driver name cannot be matched to a printer or
                    // reinstalled. driverInfo itself is dereferenced, so it must not be null.
                    if ((wQ.ipAddress == null) || string.IsNullOrEmpty(wQ.name) ||
                        string.IsNullOrEmpty(wQ.driverInfo.name))
                    {
                        Log.Debug("Migrate: Skipping queue: {0}, No IP, Name or Driver", wQ.name);
                        continue;
                    }

                    // Only a queue with both the shared and network flags is skipped; a queue with
                    // just the network flag goes on and is treated as a share below.
                    if ((((wQ.attr & PrinterDetails.Attributes.shared) != 0) &&
                        ((wQ.attr & PrinterDetails.Attributes.network) != 0)))
                    {
                        Log.Debug("Migrate: Skipping queue: {0}, It is shared", wQ.name);
                        continue;
                    }

                    // Matching is by IP alone. When several known printers share the IP, only the
                    // first is used and the rest are only logged.
                    List<PrinterDetails> pQs = TorrarioQueues.FindAll(q => ((q.ipAddress != null) && q.ipAddress.Equals(wQ.ipAddress)));
                    if (pQs.Any())
                    {
                        if (pQs.Count != 1)
                        {
                            Log.Error("Migrate: More printers [{0}] with same IP: {1}", pQs.Count(), wQ.ipAddress.ToString(false));
                        }
                        // The printerID test is a substring Contains, then the name must match
                        // ignoring case, so a Windows queue "office" matches a configured queue
                        // "Office".
                        List<QueueInfo> queues = ConfigurationUtils.PrinterInfoUtils.getQueues().FindAll(q => ((q.printerID != null) && q.printerID.Contains(pQs[0].printerID)));
                        queues = queues.FindAll(q => ((q.name != null) && q.name.Equals(wQ.name, StringComparison.OrdinalIgnoreCase)));
                        if (queues.Count() == 0)
                        {
                            Log.Debug("Migrate: Skipping queue: {0}, No name match", wQ.name);
                            continue;
                        }
                        PrinterDetails pQ = new PrinterDetails(queues[0], false);
                        
                        bool isShare = false;
                        // A queue with the network attribute is treated as a share, so
                        // doConversion deletes it with the share form of the command and skips the
                        // profile restore.
                        if ((wQ.attr & PrinterDetails.Attributes.network) != 0)
                        {
                            Log.Debug("Migrate: Printer is a share !!!");
                            isShare = true;
                        }

                        // A conversion runs only if the configured queue is not yet installed or
                        // drivers are being upgraded. Cancellation is checked first so no new
                        // conversion starts; the break also skips the share pass, which tests
                        // cancellation again.
                        if (!PrinterInfoUtils.isQueueInstalled(pQ.resId) || upgradeDrivers)
                        {
                            if(cancellationRequest.WaitOne(0))
                            {
                                Log.Debug("Migrate: Cancellation request detected, cancelling migration (1)");
                                break;
                            }
                            doConversion(pQ, wQ, upgradeDrivers, isShare, cancellationRequest);

                            // A conversion that was cancelled partway does not count toward the
                            // result.
                            if (!(cancellationRequest.WaitOne(0)))
                            {
                                returnValue = true;
                            }
                        }
                    }
                }
                if (!(cancellationRequest.WaitOne(0)))
                {
                    // And then we see if there are any shares 
                    if (shares.Count() > 0)
                    {
                        // In the share pass the found queue is both source and target of
                        // doConversion, and isShare is always true.
                        List<PrinterDetails> sQs = WindowsPrintersUtils.WindowsPrinters.findSharePrinters(TorrarioQueues, ref shares);
                        Log.Info("Migrate: Find existing windows shares, wQ Count: {0}, Shares: {1}", sQs.Count(), shares.Count());
                        foreach (PrinterDetails wQ in sQs)
                        {
                            if (string.IsNullOrEmpty(wQ.driverInfo.name))
                            {
                                Log.Debug("Migrate: Skipping share queue: {0}, No Driver", wQ.name);
                                continue;
                            }

                            // Shares that are already installed are left alone unless drivers are
                            // being upgraded.
                            if (PrinterInfoUtils.isQueueInstalled(wQ.resId))
                            {
                                Log.Debug("Migrate: Shared queue exist: {0}", wQ.name);
                                if (!upgradeDrivers)
                                {
                                    continue;
                                }
                            }

                            if (cancellationRequest.WaitOne(0))
                            {
                                Log.Debug("Migrate: Cancellation request detected, cancelling migration (2)");
                                break;
                            }
                            doConversion(wQ, wQ, upgradeDrivers, true, cancellationRequest);

                            if(!(cancellationRequest.WaitOne(0)))
                            {
                                returnValue = true;
                            }
                        }
                    }
                }
            }

            Log.Info("Migrate: Done Windows queues/shares [{0}]: Done", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Returns true only when the port name starts with "WSD" and the queue name ends in a
        /// parenthesised group whose text after its first space is an integer. Example: "Lab (Copy
        /// 2)" gives "(Copy 2)", space at 5, "2" parses, so true; "Lab (2)" has no space, so false.
        /// </summary>
        public static bool testForWSDQueueCopy(PrinterDetails q)
        {
            if ((q.portName == null) || !q.portName.StartsWith("WSD"))
            {
                return false;
            }

            if ((q.name == null) || !q.name.EndsWith(")"))
            {
                return false;
            }

            // The loop leaves index at the last '(' in the name, or -1 if there is none.
            int index = -1;
            while (true)
            {
                int tindex = q.name.IndexOf('(', index + 1);
                if (tindex < 0)
                {
                    break;
                }
                index = tindex;
            }

            if (index < 0)
            {
                return false;
            }

            // The substring starts at '(' so a space can never be at position 0, which makes x > 0
            // the same as "a space was found".
            string numbersS = q.name.Substring(index);
            int x = numbersS.IndexOf(" ");
            index = x;
            // The parsed length drops the text up to the space and the closing ')'; with "(Copy
            // 2)" this is 8 - 6 - 1 = 1 character.
            if ((x > 0) && int.TryParse(numbersS.Substring(index + 1, numbersS.Length - (index + 1) - 1), out index))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns one new PrinterDetails for each Windows queue whose IP matches a known printer
        /// but whose name is not configured for that printer. Temporary queues (names starting
        /// "PRINTER_TMP") and WSD copies are left out.
        /// </summary>
        public static List<PrinterDetails> doGetNewQueues(List<PrinterDetails> TorrarioPrinters)
        {
            List<PrinterDetails> returnValue = new List<PrinterDetails>();
            List<PrinterDetails> winPrinters = WindowsPrinters.findWindowsPrinters(false);

            Log.Info("doGetNewQueues: Get all new Queues, pP: {0}, wQ: {1}", TorrarioPrinters.Count(), winPrinters.Count());

            foreach (PrinterDetails wQ in winPrinters)
            {
                if ((wQ.ipAddress == null) || string.IsNullOrEmpty(wQ.name) ||
                    wQ.name.StartsWith("PRINTER_TMP") || string.IsNullOrEmpty(wQ.driverInfo.name))
                {
                    Log.Debug("doGetNewQueues: Missing IP, Name, DriverName or the printer is Temporary");
                    continue;
                }
                if (testForWSDQueueCopy(wQ))
                {
                    Log.Debug("doGetNewQueues: Skipping WSD queue: {0}", wQ.name);
                    continue;
                }

                List<PrinterDetails> pQs = TorrarioPrinters.FindAll(p => ((p.ipAddress != null) && p.ipAddress.Equals(wQ.ipAddress)));
                if ((pQs != null) && (pQs.Count() > 0))
                {
                    string prtID = pQs[0].printerID;
                    List<QueueInfo> queues = ConfigurationUtils.PrinterInfoUtils.getQueues();
                    // Unlike doMigrate, the printerID test here is exact equality, not Contains;
                    // only the first IP match's printerID is used.
                    if (!queues.Exists(q => ((q.name != null) && (q.printerID == prtID) && q.name.Equals(wQ.name, StringComparison.OrdinalIgnoreCase))))
                    {
                        // The new entry takes its printer data from the known printer and its name
                        // and driver from the Windows queue.
                        PrinterDetails pQ = new PrinterDetails(pQs[0], wQ.name, wQ.driverInfo);
                        returnValue.Add(pQ);
                    }
                }
                else
                {
                    Log.Info("doGetNewQueues: No printer for: {0}, IP {1} found", wQ.name, wQ.ipAddress.ToString(false));
                }
            }
            Log.Info("doGetNewQueues: Found {0} new Queues", returnValue.Count());
            return returnValue;
        }
        /// <summary>
        /// Returns configured queues that also exist on Windows with the same IP and name (ignoring
        /// case) but whose Windows queue is not marked isTorrarioQueue.
        /// </summary>
        public static List<QueueInfo> doGetUnmanagedQueues()
        {
            List<QueueInfo> TorrarioQueues = ConfigurationUtils.PrinterInfoUtils.getQueues();
            List<PrinterDetails> winPrinters = WindowsPrinters.findWindowsPrinters(false);
            List<QueueInfo> UnmanagedQueues = new List<QueueInfo>();

            Log.Info("doGetUnmanagedQueues: Get all Queues, pQ Count: {0}, wQ Count: {1}", TorrarioQueues.Count(), winPrinters.Count());

            foreach (PrinterDetails wQ in winPrinters)
            {
                if ((wQ.ipAddress == null) || string.IsNullOrEmpty(wQ.name) ||
                    wQ.name.StartsWith("PRINTER_TMP") || string.IsNullOrEmpty(wQ.driverInfo.name))
                {
                    Log.Debug("doGetUnmanagedQueues: Missing IP, Name, DriverName or the printer is Temporary");
                    continue;
                }
                if(!wQ.isTorrarioQueue)
                {
                    foreach (QueueInfo pQ in TorrarioQueues)
                    {
                        // The configured IP is a string, so the Windows address is compared in its
                        // ToString(false) form.
                        if ((pQ.printer != null) && (pQ.printer.ipAddress != null) && pQ.printer.ipAddress.Equals(wQ.ipAddress.ToString(false)) &&
                            pQ.name.Equals(wQ.name, StringComparison.OrdinalIgnoreCase))
                        {
                            // The queue and its printer are deep-cloned so that changing the
                            // driver on the result does not change the list from getQueues. The
                            // break keeps at most one entry per Windows queue.
                            QueueInfo q = NetworkUtils.InstallerUtilities.DeepClone<QueueInfo>(pQ);
                            q.printer = NetworkUtils.InstallerUtilities.DeepClone<PrinterInfo>(pQ.printer);
                            q.driverInfo = wQ.driverInfo;
                            UnmanagedQueues.Add(q);
                            break;
                        }
                    }
                }
            }
            Log.Info("doGetUnmanagedQueues: Found {0} Queues", UnmanagedQueues.Count());
            return UnmanagedQueues;
        }
        /// <summary>
        /// Runs two passes under Installer.syncRoot. The first applies mono/duplex DEVMODE defaults
        /// to installed queues whose configured queue has the same resId. The second sets each
        /// installed queue online or offline.
        /// </summary>
        public static void setDefaultsAndState()
        {
            lock (Installer.syncRoot)
            {
                List<QueueInfo> installedQueues = ConfigurationUtils.PrinterInfoUtils.getInstalledQueues();
                List<QueueInfo> queues = ConfigurationUtils.PrinterInfoUtils.getQueues();
                // The return value of getDefaultQueues is not used here.
                WindowsPrintersUtils.WindowsPrinters.getDefaultQueues();

                foreach (var queue in queues)
                {
                    foreach (var installedQueue in installedQueues)
                    {
                        if (queue.resId.Equals(installedQueue.resId))
                        {
                            // setDEVMODE is only called when at least one default is set; a queue
                            // with both false keeps its current DEVMODE.
                            if (queue.defaultMono || queue.defaultDuplex)
                            {
                                Log.Info("ConfigSync: SetDev on {0}, mono, duplex: [{1}, {2}]", installedQueue.name, queue.defaultMono, queue.defaultDuplex);
                                WinSpool.setDEVMODE(installedQueue.name, queue.defaultMono, queue.defaultDuplex);
                            }
                        }
                    }
                }
                foreach (QueueInfo iQ in installedQueues)
                {
                    // A queue goes online if it is still configured and is global, has no
                    // networkID, or its network is found. Installed queues that are no longer
                    // configured fall through to offline.
                    if(queues.Exists(q => q.resId.Equals(iQ.resId)))
                    {
                        if(PrinterInfoUtils.isQueueGlobal(iQ) || 
                            string.IsNullOrEmpty(iQ.printer.networkID) || 
                            WSConfigInfo.nwFound(iQ.printer.networkID))
                        {
                            Log.Debug("ConfigSync: Setting queue {0} online (same network or global queue)", iQ.name);
                            WinSpool.setPrinter(iQ.name, true);
                            continue;
                        }
                        // With no network present, the queue still goes online if the MAC list
                        // that testAndGetMAC returns contains the printer's stored MAC address.
                        if (!WSConfigInfo.nwExist() &&
                            DeviceManager.testAndGetMAC(iQ.printer).Contains(iQ.printer.macAddress))
                        {
                            Log.Debug("ConfigSync: Setting queue {0} online (on unknown network but mac reachable)", iQ.name);
                            WinSpool.setPrinter(iQ.name, true);
                            iQ.printer.isReachable = true;
                            Log.Debug("ConfigSync: Setting queue: printer is reachable! printer {0} ", iQ.printer.name);
                            continue;
                        }
                    }
                    // Reached by every queue that matched neither online rule; it is set offline
                    // and its printer is marked unreachable.
                    Log.Debug("ConfigSync: Setting queue {0} offline", iQ.name);
                    WinSpool.setPrinter(iQ.name, false);
                    iQ.printer.isReachable = false;
                }
            }

        }
        /// <summary>
        /// The defaults map is built from the old name and the new display name before the queue is
        /// touched. It is applied after either path, even when cancelled or failed.
        /// </summary>
        private static void doConversion(PrinterDetails pQ, PrinterDetails wQ, bool upGradeDrivers, bool isShare, ManualResetEvent cancellationRequest)
        {
            Log.Info("MigratePrinters: Trying to convert {0} to {1}", wQ.name, pQ.name);

            string dispName = PrinterInfoUtils.makeNameWithSignId(pQ.type, wQ.name, pQ.signId);
            Dictionary<string, string> defaults = WindowsPrinters.getDefaultsReplace(wQ.name, dispName);
            if (upGradeDrivers)
            {
                // In same instance doing remove and then install is not working, have to do it from two differect instance so if we do like this we might end up with dev settings on the printer could be confused
                if(!cancellationRequest.WaitOne(0))
                {
                    // The Installer runs asynchronously. The DoneMessage handler sets the event,
                    // and WaitAny returns 0 when cancellation wins; the operation is then
                    // cancelled and given up to 10 seconds to finish.
                    Installer i = new Installer(-1);
                    ManualResetEvent taskFinishedEvent = new ManualResetEvent(false);
                    i.DoneMessage += new Installer.InstallMsgHandler((handle, action, JSON) => {
                        Log.Info("MigratePrinters: Done with the deletion");
                        taskFinishedEvent.Set();
                    });
                    // Removal is requested for a copy of pQ that carries the Windows queue's name
                    // and a null driver.
                    PrinterDetails[] rQ = {new PrinterDetails(pQ, wQ.name, null)};
                    i.BeginRemove(rQ, true);
                    Log.Info("MigratePrinters: Waiting for deletion of {0} to finish", wQ.name);
                    if (WaitHandle.WaitAny(new WaitHandle[] { cancellationRequest, taskFinishedEvent }) == 0)
                    {
                        Log.Debug("MigratePrinters: Got signal to cancel, cancelling ongoing delete operation");
                        i.Cancel();
                        Log.Debug("MigratePrinters: Waiting for ongoing delete operation to stop (max 10 secs)");

                        if (!taskFinishedEvent.WaitOne(10000))
                        {
                            Log.Warning("MigratePrinters: Ongoing delete operation did not stop in time");
                        }
                    }
                    else
                    {
                        Log.Info("MigratePrinters: Deletion finished");
                    }
                }

                if (!cancellationRequest.WaitOne(0))
                {
                    Installer i = new Installer(-1);
                    ManualResetEvent taskFinishedEvent = new ManualResetEvent(false);
                    i.DoneMessage += new Installer.InstallMsgHandler((handle, action, JSON) => {
                        Log.Info("MigratePrinters: Done with the installation");
                        taskFinishedEvent.Set();
                    });
                    // iQ[0] is pQ itself, so setting its name changes the caller's object too;
                    // selected is set true before install.
                    PrinterDetails[] iQ = { pQ };
                    iQ[0].name = wQ.name;
                    pQ.selected = true;
                    i.BeginInstall(iQ, true);
                    Log.Info("MigratePrinters: Waiting for installation of {0} to finish", wQ.name);

                    if(WaitHandle.WaitAny(new WaitHandle[] { cancellationRequest, taskFinishedEvent }) == 0)
                    {
                        Log.Debug("MigratePrinters: Got signal to cancel, cancelling ongoing install operation");
                        i.Cancel();
                        Log.Debug("MigratePrinters: Waiting for ongoing install operation to stop (max 10 secs)");

                        if(!taskFinishedEvent.WaitOne(10000))
                        {
                            Log.Warning("MigratePrinters: Ongoing install operation did not stop in time");
                        }
                    }
                    else
                    {
                        Log.Info("MigratePrinters: Installation finished");
                    }

                    // The status is read after the wait, so a cancelled or timed-out install is
                    // reported here when its status is not done.
                    if (iQ[0].status != PrinterStatus.done)
                    {
                        Log.Error("Migrate: Failed to install printer {0}", pQ.name);
                    }

                }

            }
            else
            {
                doClonePrinter(pQ, wQ, isShare, cancellationRequest);
            }

            WindowsPrinters.setDefaults(defaults);
        }

        /// <summary>
        /// A null value becomes empty; a"b becomes ab.
        /// </summary>
        private static string stripDoubleQuotes(string value)
        {
            return (value ?? string.Empty).Replace("\"", string.Empty);
        }

        /// <summary>
        /// Reinstalls the Windows queue under its own name and driver, taking printer settings from
        /// pQ and location from wQ. Returns false on cancellation, failed install or exception;
        /// doConversion ignores the result.
        /// </summary>
        private static bool doClonePrinter(PrinterDetails pQ, PrinterDetails wQ, bool isShare, ManualResetEvent cancellationRequest)
        {
            string dl;
            // The one-element array is both the Installer's input and where its status is read
            // back afterwards.
            PrinterDetails[] pQs = { null };

            try
            {
                Installer i = new Installer(-1);
                pQs[0] = new PrinterDetails(pQ, wQ.name, wQ.driverInfo);
                pQs[0].defaultDuplex = pQ.defaultDuplex;
                pQs[0].defaultMono = pQ.defaultMono;
                pQs[0].ipAddress = pQ.ipAddress;
                pQs[0].model = pQ.model;
                pQs[0].signId = pQ.signId;
                pQs[0].location = wQ.location;

                DriverProfiler dp = new DriverProfiler();
                DriverProfiler.driverSetupWin ds = null;
                // For a local queue the driver profile is read before deletion so it can be
                // reapplied to the reinstalled queue; for shares nothing is saved.
                if (!isShare)
                {
                    DefaultValues.ErrorCodes err;
                    ds = dp.editPrinter(wQ.name, null, out err, false);  // Save profile for later if it has been modified by external software
                    if (err != DefaultValues.ErrorCodes.noError)
                    {
                        // Any read error discards the profile, so a partial one is never restored.
                        ds = null;
                    }

                    // /dl deletes a local queue by name and /dn deletes a network connection by
                    // server name. stripDoubleQuotes strips double quotes so a name cannot break out of the
                    // quoted /n argument.
                    dl = string.Format("/dl /n\"{0}\"", stripDoubleQuotes(wQ.name));
                }
                else
                {
                    // A share connection is removed by its server name, not its queue name.
                    dl = string.Format("/dn /n\"{0}\"", stripDoubleQuotes(wQ.serverName));
                }

                // Checked before the delete command so a cancelled migration leaves the queue in
                // place. Once the command has run, a cancellation returns without reinstalling.
                if (cancellationRequest.WaitOne(0))
                {
                    Log.Debug("MigratePrinters: doClonePrinter, Cancellation request detected, cancelling (1)");
                    return false;
                }

                Win32Utils.doCommand(dl);

                if (cancellationRequest.WaitOne(0))
                {
                    Log.Debug("MigratePrinters: doClonePrinter, Cancellation request detected, cancelling (2)");
                    return false;
                }

                ManualResetEvent taskFinishedEvent = new ManualResetEvent(false);
                // Same wait pattern as doConversion: cancellation makes WaitAny return 0, then
                // Cancel and up to 10 seconds for DoneMessage.
                i.DoneMessage += new Installer.InstallMsgHandler((handle, action, JSON) => {
                    Log.Info("MigratePrinters: doClonePrinter, Done with the installation");
                    taskFinishedEvent.Set();
                });
                i.BeginInstall(pQs, true);

                Log.Info("MigratePrinters: doClonePrinter, Waiting for installation of {0} to finish", wQ.name);
                if (WaitHandle.WaitAny(new WaitHandle[] { cancellationRequest, taskFinishedEvent }) == 0)
                {
                    Log.Debug("MigratePrinters: doClonePrinter, Got signal to cancel, cancelling ongoing install operation");
                    i.Cancel();

                    Log.Debug("MigratePrinters: doClonePrinter, Waiting for ongoing install operation to stop (max 10 secs)");
                    if (!taskFinishedEvent.WaitOne(10000))
                    {
                        Log.Warning("MigratePrinters: doClonePrinter, Ongoing install operation did not stop in time");
                    }
                }
                else
                {
                    Log.Info("MigratePrinters: doClonePrinter, Installation finished");
                }
                
                // The profile is restored only when the install status is done.
                if (pQs[0].status != PrinterStatus.done)
                {
                    Log.Error("MigratePrinters: Printer is not installed, skipping");
                    return false;
                }
                if (!isShare)
                {
                    if (ds != null)
                    {
                        dp.setPrinter(pQs[0].name, ds);
                        Log.Info("MigratePrinters: Printer {0}, profile set", pQs[0].name);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("MigratePrinters: Exception in cloning printer {0}", ex.Message);
                return false;
            }

            Log.Info("MigratePrinters: doClonePrinter, Exit");
            return true;
        }
        /// <summary>
        /// Passes the name map unchanged to RenameQueues.
        /// </summary>
        public static void doRenameQueues(Dictionary<string, string> prtNames)
        {
            WindowsPrintersUtils.WindowsPrinters.RenameQueues(prtNames);
        }
    }
}
