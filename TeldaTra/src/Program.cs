/*
 * Command-line tool that, once running elevated, either prints the printers returned by a spooler
 * enumeration or, with -Convert, rewrites the printers whose ports point at local print-service
 * URLs. Main registers the Windows implementations and relaunches itself through the runas verb
 * when not an administrator. It then sets up logging, loads printer data and takes one spooler
 * snapshot into the shared prts array. doConvert reads that snapshot and resolves each matching
 * printer to an IP and a type from registry data. It then calls doMakePort and doUpdatePrt for
 * each one and restarts the spooler once; doShow only prints the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Management;
using PrinterInformation;
using ConfigurationUtils;

using PixDefault;
using WindowsSpool;
using SimpleLog;
using Microsoft.Win32;
using NetworkUtils;

namespace TeldaTra
{
    [SupportedOSPlatform("windows")]
    class Program
    {
        /// <summary>
        /// Set by Main when any argument equals -Convert exactly, with case counting; it chooses
        /// doConvert over doShow.
        /// </summary>
        public static bool convertMode = false;
        /// <summary>
        /// Level-2 spooler snapshot, filled once in Main. Both doConvert and doShow iterate it, so
        /// it must be set before either runs.
        /// </summary>
        public static WinSpool.PRINTER_INFO_2W[] prts = null;

        /// <summary>
        /// One printer chosen for conversion: its sign id, the spooler record to rewrite, the
        /// registry IP (which may be empty) and the type that decides whether it is deleted or
        /// re-pointed.
        /// </summary>
        class pixPrinter
        {
            public string signId;
            public WinSpool.PRINTER_INFO_2W pInfo;
            public string ip;
            public printerType type;

            public pixPrinter(string _signId, WinSpool.PRINTER_INFO_2W _pInfo, string _ip, printerType _type)
            {
                signId = _signId;
                pInfo = _pInfo;
                ip = _ip;
                type = _type;
            }
        }

        static void Main(string[] args)
        {
            // Registering the Windows implementations comes first so later PrinterInfoUtils and
            // UserNotification calls reach them; this also runs in a non-elevated process before
            // it relaunches.
            WinPlatformSupport.PrinterInfoUtilsWin .Initialize();
            WinPlatformSupport.UserNotificationWin.Initialize();
            if (args.Length > 0)
            {
                foreach (string arg in args)
                {
                    if (arg == "-Convert")
                    {
                        convertMode = true;
                    }
                }
            }
            // A process without administrator rights starts an elevated copy of itself with the
            // same arguments, each followed by a space, and then returns, so the real work happens
            // only in the elevated instance. If the start throws, for example when elevation is
            // refused, a warning box is shown and nothing else is done.
            if (Win32Utils.IsUserAdministrator() == false)
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();

                foreach (string arg in args)
                {
                    processInfo.Arguments += arg;
                    processInfo.Arguments += " ";
                }
                processInfo.UseShellExecute = true;
                processInfo.ErrorDialog = true;
                processInfo.WorkingDirectory = Environment.CurrentDirectory;
                processInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
                processInfo.Verb = "runas";
                try
                {
                    Process.Start(processInfo);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("The installer seems to be running without administrative rights. Printer installation is likely to fail. Restart the application as administrator by right-clicking and choosing \"Run as administrator\" or switch to a different account.", "Administrative rights", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
                return;
            }

            // The data root is set from the registry path before any printer data is loaded.
            DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));

            Log.SetFileListener(Path.Combine(Path.GetTempPath(), "TeldaTra.log"), 1024 * 1024, 5, true); // 1MB, 5 files
            SimpleLog.Log.SetLogLevel(SimpleLog.LogLevel.Debug);
            Log.SetUnhandledExceptionLogging(true);
            Log.Info("-------------------------------------------------------------------------");
            // Only the first argument is echoed, so with several arguments the header may not show
            // -Convert.
            Log.Info("                  TeldaTra starting, parm: {0}", (args.Length > 0) ? args[0] : "none");
            Log.Info("-------------------------------------------------------------------------");

            Log.SetConsoleListener(false);
            Log.Info("TeldaTra Started");
            Console.WriteLine("-------------------------------------------------------------------------");
            Console.WriteLine("                  TeldaTra starting, parm: {0}", (args.Length > 0) ? args[0] : "none");
            Console.WriteLine("-------------------------------------------------------------------------");

            // Holds the unmanaged buffer EnumPrinters allocates. It is freed in finally only after
            // doConvert or doShow return, whether they succeed or throw.
            IntPtr printerInfoBuffer = IntPtr.Zero;
            try
            {
                PrinterInfoUtils.LoadPrinters();
                // Level 2 matches the PRINTER_INFO_2W element type of prts.
                prts = WinSpool.EnumPrinters(2, String.Empty, out printerInfoBuffer)!;
                if (convertMode)
                {
                    doConvert();
                }
                else
                {
                    doShow();
                }
            }
            catch (Exception ex)
            {
                // Any exception from loading or from either mode is only logged, and the process
                // still exits normally.
                Log.Error("Teldatra Exception: {0}", ex);
            }
            finally
            {
                if (printerInfoBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(printerInfoBuffer);
                }
            }

            return;
        }

        /// <summary>
        /// Works in two passes so that no spooler changes happen while scanning. The first pass
        /// picks printers from prts whose port starts with the local IPP or secure web-server URL
        /// and whose registry lookup succeeds. The second converts each one, logging a failure and
        /// moving on to the next. The spooler is restarted once at the end, even if nothing
        /// changed.
        /// </summary>
        private static void doConvert()
        {
            List<pixPrinter> convPrinters = new List<pixPrinter>();

            foreach (WinSpool.PRINTER_INFO_2W _pInfo in prts)
            {
                Log.Debug("restore: testing printer {0}", _pInfo.pPrinterName);
                if (_pInfo.pPortName.StartsWith(String.Format("http://localhost:{0}", DefaultValues.IppPrintPort)) ||
                    _pInfo.pPortName.StartsWith(String.Format("https://localhost:{0}", DefaultValues.WebServerSecurePort)))
                {
                    Log.Debug("restore: testing printer {0}, port {1}", _pInfo.pPrinterName, _pInfo.pPortName);
                    string[] parts = _pInfo.pPortName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 3)
                    {
                        string signId = parts[3];

                        // Only three-character sign ids are accepted; ports with any other form
                        // are left untouched.
                        if (signId.Length == 3)
                        {
                            if (parts.Length > 4)
                            {
                                string resId = parts[4];
                                Log.Debug("restore: testing printer {0}, signId {1}, resId: {2}", _pInfo.pPrinterName, signId, resId);
                                string ip;
                                string queue;
                                printerType ptype;
                                // The printer is kept only when the registry lookup with this
                                // resource id returns true; ip, queue and ptype all come from that
                                // lookup.
                                if (PrinterInfoUtils.getRegistryPQ(signId, resId, out ip, out queue, out ptype) == true)
                                {
                                    Log.Debug("restore: testing printer {0}, queue found {1}", ip, queue);
                                    convPrinters.Add(new pixPrinter(signId, _pInfo, ip, ptype));
                                }
                            }
                            else
                            {
                                Log.Debug("restore: testing printer {0}, signId {1}", _pInfo.pPrinterName, signId);
                                string ip;
                                string queue;
                                printerType ptype;
                                // Without a resource segment, the lookup is made by sign id alone
                                // with a null resource id.
                                if (PrinterInfoUtils.getRegistryPQ(signId, null, out ip, out queue, out ptype) == true)
                                {
                                    Log.Debug("restore: testing printer {0}, ip {1}, found", signId, ip);
                                    convPrinters.Add(new pixPrinter(signId, _pInfo, ip, ptype));
                                }
                            }
                        }
                    }
                }
            }

            foreach (pixPrinter prt in convPrinters)
            {
                try
                {
                    string portName = string.Empty;
                    // An empty IP leaves portName empty and still reaches doUpdatePrt, which
                    // matters only for types that are re-pointed rather than deleted. When port
                    // creation fails, the printer is skipped and left unchanged.
                    if (!string.IsNullOrEmpty(prt.ip))
                    {
                        Log.Debug("restore: New port {0}", prt.ip);
                        // Port names take the form <ip>_pix, so printers sharing an IP share one
                        // port, which doMakePort updates in place.
                        portName = prt.ip + "_pix";
                        if (!doMakePort(portName, prt.ip))
                        {
                            continue;
                        }
                    }
                    doUpdatePrt(portName, prt);
                }
                catch (Exception ex)
                {
                    Log.Error("restore: Convert queue failed. ip: {0}, ex: {1}", prt.ip, ex.Message);
                    Log.Error("restore: Convert queue failed. ex: {0}", ex);
                }
            }
            InstallerUtilities.RestartSpooler();
        }

        /// <summary>
        /// Creates or updates a standard TCP/IP printer port through the WMI class
        /// Win32_TCPIPPrinterPort, sending RAW data to port 9100 with SNMP off. It returns false on
        /// an empty address or on any WMI exception, which is logged.
        /// </summary>
        private static bool doMakePort(string portName, string ipAddr)
        {
            if (string.IsNullOrEmpty(ipAddr))
            {
                return false;
            }
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_TCPIPPrinterPort");
                ManagementObject portObj = managementClass.CreateInstance();
                portObj["Name"] = portName;
                portObj["HostAddress"] = ipAddr;
                portObj["PortNumber"] = 9100;
                portObj["Protocol"] = 1;     // 1 for RAW, 2 for LPR
                portObj["SNMPCommunity"] = "public";
                portObj["SNMPEnabled"] = false;
                portObj["SNMPDevIndex"] = 1;
                PutOptions options = new PutOptions();
                // UpdateOrCreate lets a second printer with the same IP reuse the existing
                // <ip>_pix port instead of failing.
                options.Type = PutType.UpdateOrCreate;
                portObj.Put(options);                
            }
            catch (Exception ex)
            {
                Log.Error("doMakePort: ex {0}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the spooler calls for the chosen branch complete without
        /// throwing; every exception is logged and swallowed.
        /// </summary>
        private static bool doUpdatePrt(string portName, pixPrinter prt)
        {
            bool ret = false;
            try
            {
                // Printers of type cc and nref are deleted outright rather than moved to a new
                // port.
                if ((prt.type == printerType.cc ) || (prt.type == printerType.nref ))
                {
                    Log.Debug("restore: Remove printer {0}", prt.signId);
                    try
                    {
                        WinSpool.DeletePrinter(prt.pInfo.pPrinterName, true, 5);
                        ret = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("doUpdatePrt: ex: {0}", ex.Message);
                    }
                    return ret;
                }
                Log.Debug("restore: update printer {0} remove signId", prt.signId);
                String old_name =  prt.pInfo.pPrinterName;
                String new_name =  prt.pInfo.pPrinterName;
                // Both checks start from the original name, so when the sign id is both a prefix
                // and a suffix, the suffix removal wins. Replace drops every occurrence of the
                // pattern. For example, sign id AB1 turns "AB1 Office" or "Office AB1" into
                // "Office".
                if (prt.pInfo.pPrinterName.StartsWith(prt.signId + " ")) {
                    new_name = prt.pInfo.pPrinterName.Replace(prt.signId + " ","");
                }
                if (prt.pInfo.pPrinterName.EndsWith(" " + prt.signId)) {
                    new_name = prt.pInfo.pPrinterName.Replace(" " +prt.signId,"");
                }
                Log.Debug("restore: update printer {0} remove signId, new name {1}", prt.signId, new_name);
                prt.pInfo.pPrinterName = new_name;
                // The old queue's security descriptor pointer is cleared, and the attributes are
                // set outright rather than combined with the old ones, before the record is reused
                // for AddPrinter.
                prt.pInfo.pSecurityDescriptor = IntPtr.Zero;
                prt.pInfo.pPortName = portName;
                prt.pInfo.Attributes = 0x210;
                try
                {
                    // The old queue is deleted before adding because the new name can equal the
                    // old one when no sign id was stripped. If the add then throws, the old queue
                    // stays deleted and false is returned.
                    WinSpool.DeletePrinter(old_name, false, 30);
                    WinSpool.AddPrinter(prt.pInfo);
                    ret = true;
                }
                catch (Exception ex)
                {
                    Log.Error("doUpdatePrt: ex: {0}", ex.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error("doUpdatePrt: ex1: {0}", ex.Message);
            }
            return  ret;
        }

        /// <summary>
        /// Writes the name, port and location of each snapshot entry to the console, one block per
        /// printer.
        /// </summary>
        private static void doShow()
        {
            foreach (WinSpool.PRINTER_INFO_2W prt in prts)
            {
                Console.WriteLine("Printer Name ....: {0}", prt.pPrinterName);
                Console.WriteLine("Port Name .......: {0}", prt.pPortName);
                Console.WriteLine("Printer Location : {0}", prt.pLocation);
                Console.WriteLine("------------------");
            }
        }
    }
}
