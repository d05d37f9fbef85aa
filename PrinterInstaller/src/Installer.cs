using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Newtonsoft.Json;

using ConfigurationUtils;
using DriverProfile;
using NetworkUtils;
using PixDefault;
using PrinterInformation;
using SecureTempManagement;
using SimpleLog;
using UnixPrint;
using WindowsPrintersUtils;
using WindowsSpool;
using WSConfigurationInfo;

namespace PrinterInstaller
{
    /// <summary>
    /// One request to install or remove print queues of the tenant, worked off on its own thread:
    /// on Windows through WindowsPrinters and the spooler, on macOS through CUPS (lpadmin). The
    /// queues print to the client's own IPP endpoint, /ipp/&lt;signId&gt;/&lt;resId&gt;. handle is
    /// the UI connection that asked for the request, -1 for the service's own requests.
    /// </summary>
    public class Installer
    {
        public enum instAction
        {
            install,
            remove,
            progress
        }

        public delegate void InstallMsgHandler(int handle, instAction action, string JSON);

        /// <summary>
        /// Raised once when a request is finished, after Cancel too, with install or remove and
        /// the request's queues as a JSON array of PrinterDetails: status is Installed, Updated
        /// (a queue of that name was replaced) or Removed for the queues done, noDriver when no
        /// driver was found, otherwise as it came. The queues themselves end as done. For a UI
        /// handle (0 or more) it is also raised with progress and a Progress after each queue.
        /// </summary>
        public event InstallMsgHandler DoneMessage;

        /// <summary>
        /// Held by the code that changes queues beside the installer (migration, renames, the
        /// port registry check, queue states). The installer's thread does not take it:
        /// WindowsMigrate.doMigrate holds it while it waits for an install.
        /// </summary>
        public static object syncRoot = new object();

        /// <summary>
        /// One request at a time works on the queues (installs restart the spooler).
        /// </summary>
        private static readonly object workLock = new object();

        private readonly int handle;
        private readonly ManualResetEvent cancelEvent = new ManualResetEvent(false);

        public Installer(int handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// overwrite: the queue's driver is installed again when it is installed already (driver
        /// upgrade).
        /// </summary>
        public void BeginInstall(PrinterDetails[] printers, bool overwrite)
        {
            start(instAction.install, printers, finished => installPrinters(printers, overwrite, finished));
        }

        /// <summary>
        /// isLocal: a queue named \\server\queue is deleted as a local queue, not as a connection.
        /// </summary>
        public void BeginRemove(PrinterDetails[] printers, bool isLocal)
        {
            start(instAction.remove, printers, finished => removePrinters(printers, isLocal, cancelEvent, finished));
        }

        /// <summary>
        /// The queues not started yet are left; DoneMessage follows.
        /// </summary>
        public void Cancel()
        {
            cancelEvent.Set();
        }

        /// <summary>
        /// Removes the queues on the caller's thread; cancellationRequest may be null.
        /// </summary>
        public void RemovePrinters(PrinterDetails[] printers, bool isLocal, ManualResetEvent cancellationRequest)
        {
            List<PrinterDetails> finished = new List<PrinterDetails>();
            lock (workLock)
            {
                removePrinters(printers, isLocal, cancellationRequest, finished);
            }
            markDone(finished);
        }

        private void start(instAction action, PrinterDetails[] printers, Action<List<PrinterDetails>> work)
        {
            PrinterDetails[] request = printers ?? new PrinterDetails[0];
            Thread worker = new Thread(() =>
            {
                List<PrinterDetails> finished = new List<PrinterDetails>();
                try
                {
                    lock (workLock)
                    {
                        work(finished);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Installer: {0} failed, ex: {1}", action, ex.Message);
                }
                // The JSON carries each queue's result; done is set after it is made.
                string json = JsonConvert.SerializeObject(request);
                markDone(finished);
                Log.Info("Installer: {0} done, {1} of {2} queues", action, finished.Count, request.Length);
                raise(action, json);
            });
            worker.IsBackground = true;
            worker.Name = "Installer";
            worker.Start();
        }

        private static void markDone(List<PrinterDetails> finished)
        {
            foreach (PrinterDetails p in finished)
            {
                p.status = PrinterStatus.done;
            }
        }

        private void raise(instAction action, string json)
        {
            InstallMsgHandler handler = DoneMessage;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(handle, action, json);
            }
            catch (Exception ex)
            {
                Log.Error("Installer: DoneMessage {0} failed, ex: {1}", action, ex.Message);
            }
        }

        private void progress()
        {
            if (handle >= 0)
            {
                raise(instAction.progress, JsonConvert.SerializeObject(new Progress()));
            }
        }

        private void installPrinters(PrinterDetails[] printers, bool overwrite, List<PrinterDetails> finished)
        {
            bool portsChanged = false;
            foreach (PrinterDetails p in printers ?? new PrinterDetails[0])
            {
                if (cancelEvent.WaitOne(0))
                {
                    Log.Info("Installer: Install cancelled");
                    break;
                }
                if (p == null)
                {
                    continue;
                }
                Log.Info("Installer: Install {0}, signId: {1}, resId: {2}", p.name, p.signId, p.resId);
                bool ok = false;
                if (OperatingSystem.IsWindows())
                {
                    ok = installWin(p, overwrite, ref portsChanged);
                }
                if (OperatingSystem.IsMacOS())
                {
                    ok = installMac(p);
                }
                if (ok)
                {
                    finished.Add(p);
                }
                progress();
            }
            // The spooler reads the ports written by ConvertPort when it starts.
            if (portsChanged && OperatingSystem.IsWindows())
            {
                InstallerUtilities.RestartSpooler();
            }
        }

        private void removePrinters(PrinterDetails[] printers, bool isLocal, ManualResetEvent cancellationRequest, List<PrinterDetails> finished)
        {
            foreach (PrinterDetails p in printers ?? new PrinterDetails[0])
            {
                if (cancellationRequest != null && cancellationRequest.WaitOne(0))
                {
                    Log.Info("Installer: Remove cancelled");
                    break;
                }
                if (p == null)
                {
                    continue;
                }
                Log.Info("Installer: Remove {0}, signId: {1}, resId: {2}", p.name, p.signId, p.resId);
                bool ok = false;
                if (OperatingSystem.IsWindows())
                {
                    ok = removeWin(p, isLocal);
                }
                if (OperatingSystem.IsMacOS())
                {
                    ok = removeMac(p);
                }
                if (ok)
                {
                    finished.Add(p);
                }
                progress();
            }
        }

        /// <summary>
        /// The queue's port on the client's IPP endpoint: http on IppPrintPort when HTTP print is
        /// used (as ConfigSync's testAndSetSecurePrintQueues decides it) or macOS runs without
        /// secure mode, otherwise https on WebServerSecurePort.
        /// </summary>
        private static string makePortName(PrinterDetails p)
        {
            bool http = (DefaultValues.getHTTPPrintEnabled() && WSConfigInfo.WSServerCertIsTrusted) ||
                        (OperatingSystem.IsMacOS() && !DefaultValues.getEnableSecureMode());
            if (http)
            {
                return string.Format("http://localhost:{0}/ipp/{1}/{2}", DefaultValues.IppPrintPort, p.signId, p.resId);
            }
            return string.Format("https://localhost:{0}/ipp/{1}/{2}", DefaultValues.WebServerSecurePort, p.signId, p.resId);
        }

        /// <summary>
        /// Installs the driver (from the driver store, else from driverpath), adds the queue on a
        /// temporary TCP port with printui, then moves it to its IPP port; the spooler restart
        /// after the request makes that port take effect.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static bool installWin(PrinterDetails p, bool overwrite, ref bool portsChanged)
        {
            string name = PrinterInfoUtils.makeNameWithSignId(p.type, p.name, p.signId);
            string portName = makePortName(p);
            string prefix;
            string suffix;
            PrinterInfoUtils.getTmpPortPrefixAndSuffix(out prefix, out suffix);
            string tmpPort = prefix + name + suffix;
            DriverInfo drv = p.driverInfo;
            try
            {
                string infPath = null;
                string driverName = null;
                bool inStore = false;
                if (drv != null && !string.IsNullOrEmpty(drv.name) && !string.IsNullOrEmpty(drv.driverpath))
                {
                    infPath = InstallerUtilities.FindInfPathStore(Path.GetFileName(drv.driverpath), drv.version, drv.name, out driverName);
                    inStore = !string.IsNullOrEmpty(infPath);
                    if (!inStore && File.Exists(drv.driverpath))
                    {
                        infPath = drv.driverpath;
                        driverName = drv.name;
                    }
                }
                if (string.IsNullOrEmpty(infPath))
                {
                    Log.Error("Installer: No driver for {0}: {1}, {2}", name, drv == null ? null : drv.name, drv == null ? null : drv.driverpath);
                    p.status = PrinterStatus.noDriver;
                    return false;
                }
                infPath = WindowsPrinters.InstallPrinterDriverFromInfAPI(infPath, drv.version, driverName, overwrite, 300, inStore, out driverName);

                bool replaced = WinSpool.isPrinterInstalled(name);
                if (replaced)
                {
                    Log.Info("Installer: Replacing queue {0}", name);
                    WinSpool.DeletePrinter(name, true, 30);
                }

                // With auto configuration the driver may ask the printer itself during the install.
                string host = "127.0.0.1";
                if (drv.allowAutoConfiguration && p.ipAddress != null && p.ipAddress.getIPs().Length > 0)
                {
                    host = p.ipAddress.ToString(false);
                }
                if (!WindowsPrinters.CreateTCPMonPort(tmpPort, host))
                {
                    Log.Error("Installer: Install of {0} failed (TCP port {1})", name, tmpPort);
                    return false;
                }
                int cc = WindowsPrinters.InstallPrinterFromInfPrintUI(name, infPath, driverName, tmpPort, p.location, 300);
                if (cc != 0)
                {
                    Log.Error("Installer: Install of {0} with driver {1} failed, cc: {2}", name, driverName, cc);
                    WindowsPrinters.DeleteTCPMonPort(tmpPort);
                    return false;
                }

                WindowsPrinters.CreateIPPPort(portName);
                WindowsPrinters.ConvertPort(name, portName);
                portsChanged = true;
                WindowsPrinters.DeleteTCPMonPort(tmpPort);
                WindowsPrinters.SetPrinterLocation(name, p.location ?? string.Empty);
                WindowsPrinters.SetPrinterDetailPermissions(new PrinterDetails(p, name, drv));
                if (p.defaultMono || p.defaultDuplex)
                {
                    WinSpool.setDEVMODE(name, p.defaultMono, p.defaultDuplex);
                }
                if (drv.config != null && !string.IsNullOrEmpty(drv.config.driverConfigUrl))
                {
                    DriverProfiler dp = new DriverProfiler();
                    byte[] blob = dp.getPrinterDriverBLOB(drv);
                    if (blob != null)
                    {
                        dp.setPrinter(name, drv, blob);
                    }
                }

                p.status = replaced ? PrinterStatus.Updated : PrinterStatus.Installed;
                Log.Info("Installer: Installed {0} on {1}, driver {2}", name, portName, driverName);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Installer: Install of {0} failed, ex: {1}", name, ex.Message);
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        private static bool removeWin(PrinterDetails p, bool isLocal)
        {
            try
            {
                if (WinSpool.isPrinterInstalled(p.name))
                {
                    WinSpool.DeletePrinter(p.name, isLocal, 30);
                }
                else
                {
                    Log.Info("Installer: Queue {0} is not installed", p.name);
                }
                p.status = PrinterStatus.Removed;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Installer: Remove of {0} failed, ex: {1}", p.name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The CUPS queue is named Cups.makeCupsID(signId, resId), described by the queue's name.
        /// Its PPD: the lines in ppd, else the PPD of the driver configuration, else driverpath.
        /// </summary>
        [SupportedOSPlatform("macos")]
        private static bool installMac(PrinterDetails p)
        {
            string cupsId = Cups.makeCupsID(p.signId, p.resId);
            string name = PrinterInfoUtils.makeNameWithSignId(p.type, p.name, p.signId);
            string tmpPPD = null;
            try
            {
                DriverInfo drv = p.driverInfo;
                string[] ppd = p.ppd;
                if ((ppd == null || ppd.Length == 0) && drv != null && drv.config != null && !string.IsNullOrEmpty(drv.config.driverConfigUrl))
                {
                    DriverProfiler dp = new DriverProfiler();
                    ppd = dp.getPrinterPPD(dp.getPrinterDriverBLOB(drv));
                }
                string ppdFile = null;
                if (ppd != null && ppd.Length > 0)
                {
                    tmpPPD = Path.Combine(SecureTempManager.GetTempPath(), Path.GetRandomFileName() + ".ppd");
                    File.WriteAllLines(tmpPPD, ppd);
                    ppdFile = tmpPPD;
                }
                else if (drv != null && !string.IsNullOrEmpty(drv.driverpath) && File.Exists(drv.driverpath))
                {
                    ppdFile = drv.driverpath;
                }
                if (ppdFile == null)
                {
                    Log.Error("Installer: No PPD for {0}: {1}", name, drv == null ? null : drv.driverpath);
                    p.status = PrinterStatus.noDriver;
                    return false;
                }

                string portName = makePortName(p);
                bool replaced = cupsDevice(cupsId) != null;
                lpadmin(string.Format("-p {0} -E -v {1} -P {2} -D {3} -L {4} -o printer-is-shared=false",
                    shellArg(cupsId), shellArg(portName), shellArg(ppdFile), shellArg(name), shellArg(p.location)));
                if (cupsDevice(cupsId) != portName)
                {
                    Log.Error("Installer: Install of {0} as {1} failed", name, cupsId);
                    return false;
                }
                p.status = replaced ? PrinterStatus.Updated : PrinterStatus.Installed;
                Log.Info("Installer: Installed {0} as {1}", name, cupsId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Installer: Install of {0} failed, ex: {1}", name, ex.Message);
                return false;
            }
            finally
            {
                if (tmpPPD != null && File.Exists(tmpPPD))
                {
                    File.Delete(tmpPPD);
                }
            }
        }

        /// <summary>
        /// A queue with signId and resId is the CUPS queue made for it, any other is named by name.
        /// </summary>
        [SupportedOSPlatform("macos")]
        private static bool removeMac(PrinterDetails p)
        {
            string cupsId = (!string.IsNullOrEmpty(p.signId) && !string.IsNullOrEmpty(p.resId)) ? Cups.makeCupsID(p.signId, p.resId) : p.name;
            try
            {
                if (cupsDevice(cupsId) != null)
                {
                    lpadmin("-x " + shellArg(cupsId));
                    if (cupsDevice(cupsId) != null)
                    {
                        Log.Error("Installer: Remove of {0} failed", cupsId);
                        return false;
                    }
                }
                p.status = PrinterStatus.Removed;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Installer: Remove of {0} failed, ex: {1}", cupsId, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Its messages (warnings too) are only logged; callers look at the queue afterwards.
        /// </summary>
        [SupportedOSPlatform("macos")]
        internal static void lpadmin(string args)
        {
            string output = Cups.executeCmd("lpadmin", args + " 2>&1").Trim();
            if (output.Length > 0)
            {
                Log.Info("Installer: lpadmin {0}: {1}", args, output);
            }
        }

        /// <summary>
        /// The device URI of the CUPS queue, null when there is no such queue.
        /// </summary>
        [SupportedOSPlatform("macos")]
        internal static string cupsDevice(string cupsId)
        {
            string prefix = "device for " + cupsId + ": ";
            foreach (string line in Cups.executeCmd("lpstat", "-v " + shellArg(cupsId) + " 2>/dev/null").Split('\n'))
            {
                if (line.StartsWith(prefix))
                {
                    return line.Substring(prefix.Length).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// A single-quoted argument for the shell Cups.executeCmd runs.
        /// </summary>
        internal static string shellArg(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }
    }
}
