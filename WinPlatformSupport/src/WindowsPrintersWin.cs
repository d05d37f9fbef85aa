using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Win32;
using PrinterInformation;

namespace WinPlatformSupport
{
    /// <summary>
    /// The only field is the systemUsers list, which is read and never written, so calls depend on
    /// one another only where one method's result is fed into another, as with the default-printer
    /// methods.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsPrintersWin : WindowsPrintersUtils.IWindowsPrintersImpl
    {
        internal static void Initialize()
        {
            // Must run before callers rely on WindowsPrintersUtils.WindowsPrinters.Implementation,
            // since this assignment is what supplies it.
            WindowsPrintersUtils.WindowsPrinters.Implementation = new WindowsPrintersWin();
        }

        /// <summary>
        /// Registry.Users subkey names that getDefaultQueues skips, so that only ordinary user
        /// hives are read for a default printer. List.Contains matches them exactly and
        /// case-sensitively.
        /// </summary>
        private List<string> systemUsers = new List<string>
        {
            ".DEFAULT", "S-1-5-18", "S-1-5-19", "S-1-5-20"
        };

        /// <summary>
        /// Turns UNC share paths into PrinterDetails by copying address, driver and location data
        /// from the queue in pQs that has the same name. Only paths of the exact form
        /// \\server\queue can match: for \\srv\Q the split gives [srv, Q], and Q is looked up in
        /// pQs. On return, shares has been rewritten to hold just the paths that produced a result,
        /// in their original order, so the returned list lines up one-to-one with the caller's new
        /// shares list.
        /// </summary>
        public List<PrinterDetails> findSharePrinters(List<PrinterDetails> pQs, ref List<string> shares)
        {
            List<PrinterDetails> pqs = new List<PrinterDetails>();

            List<string> rest = new List<string>();
            foreach (string ss in shares)
            {
                // A path that is not UNC is skipped here and, because shares is rebuilt from rest
                // below, is also dropped from the caller's list.
                if (!ss.StartsWith("\\\\"))
                {
                    continue;
                }

                // RemoveEmptyEntries discards the empty pieces left by the leading double
                // backslash. A path with a third segment, such as \\srv\Q\x, gives three parts and
                // is rejected by the length check.
                string[] pt = ss.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (pt.Length != 2)
                {
                    continue;
                }

                PrinterDetails pqTmp = new PrinterDetails();
                pqTmp.serverName = ss;
                pqTmp.name = pt[1];
                // The name match is exact and case-sensitive. List.Find returns the first match,
                // so if pQs holds two queues with the same name, only the first supplies the
                // copied fields.
                PrinterDetails prt = pQs.Find(q => { return (!string.IsNullOrEmpty(q.name) && q.name.Equals(pqTmp.name)); });
                if (prt != null)
                {
                    // serverName keeps the full share path and name holds the queue part. Every
                    // other field listed here is taken from the matched queue.
                    pqTmp.signId = prt.signId;
                    pqTmp.resId = prt.resId;
                    pqTmp.networkID = prt.networkID;
                    pqTmp.location = prt.location;
                    pqTmp.portName = prt.portName;
                    pqTmp.model = prt.model;
                    pqTmp.driverInfo = prt.driverInfo;
                    pqTmp.ipAddress = prt.ipAddress;

                    pqs.Add(pqTmp);

                    rest.Add(ss);
                }
            }

            // Clearing and refilling the same list object, instead of assigning a new one, keeps
            // the change visible to any other holder of that list as well as through the ref
            // parameter.
            shares.Clear();
            foreach (string ss in rest)
            {
                shares.Add(ss);
            }

            return pqs;
        }

        /// <summary>
        /// Called by Torrario Client to get a list of the Windows printers on the machine.
        /// </summary>
        public List<PrinterDetails> findWindowsPrinters(bool onlyUSB = false)
        {
            // Look up all of the queues on the machine. Sort them out between Torrario queues and local queues.

            List<PrinterDetails> pqs = new List<PrinterDetails>();

            // Each queue becomes a PrinterDetails that starts out with discard set, and the flag
            // is cleared only once an address is found. The two FindAll passes below then drop the
            // marked entries.
            foreach (QueueInfo queue in PrinterInfoUtilsWin.getAllQueuesWin())
            {
                PrinterDetails printer = new PrinterDetails();
                printer.discard = true;
                printer.name = queue.name;
                if (queue.printer != null)
                {
                    printer.printerID = queue.printer.ID;
                    printer.location = queue.printer.location;
                }
                printer.isTorrarioQueue = false;

                if (queue.portName != null)
                {
                    string[] ss = queue.portName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ss.Length > 3 && ss[2].Equals("ipp"))
                        printer.isTorrarioQueue = true;
                }

                printer.portName = queue.portName;
                printer.model = string.Empty;
                printer.serverName = string.Empty;
                printer.attr = queue.attr;
                printer.driverInfo = queue.driverInfo;
                printer.ipAddress = null;
                // With onlyUSB, only queues whose port looks local are kept: the port name
                // contains USB0 or DOT4_0, or starts with COM and ends with a colon. Each kept
                // queue gets a host-only address of the form \\localhost\name instead of a network
                // address. Every other queue is never added to pqs in this mode.
                if (onlyUSB)
                {
                    if (printer.portName != null && (printer.portName.Contains("USB0") || printer.portName.Contains("DOT4_0") ||
                        (printer.portName.StartsWith("COM") && printer.portName.EndsWith(":"))))
                    {
                        // "USB0" "DOT4_0" "COM3:"
                        string fakeHostPort = string.Format(@"\\localhost\{0}", printer.name);

                        printer.ipAddress = new NetworkUtils.NetworkAddress();
                        printer.ipAddress.addHost(fakeHostPort);
                        printer.discard = false;
                        pqs.Add(printer);
                    }
                }
                else
                {
                    // Resolvers run in a fixed order and the first non-null address wins. The
                    // order is getTorrarioQueue (only when the PrinterAttributeWork bit is clear
                    // in attr), then getTCP, getWSD, getHTTP and finally getCirrato.
                    // getTorrarioQueue can shorten printer.name and set serverName, and the later
                    // resolvers then use that shortened name.
                    if ((queue.attr & PrinterAttribute.PrinterAttributeWork) == 0)
                        printer.ipAddress = getTorrarioQueue(printer);

                    if (printer.ipAddress == null)
                        printer.ipAddress = getTCP(printer);

                    if (printer.ipAddress == null)
                        printer.ipAddress = getWSD(printer);

                    if (printer.ipAddress == null)
                        printer.ipAddress = getHTTP(printer);

                    if (printer.ipAddress == null)
                        printer.ipAddress = getCirrato(printer);

                    if (printer.ipAddress != null)
                        printer.discard = false;

                    // In this branch every queue is added even without an address; the discard
                    // flag is what removes it afterwards.
                    pqs.Add(printer);
                }
            }

            // Remove the printers that don't have an IP.
            pqs = pqs.FindAll(x => x.discard == false);

            // Get the list of names we can connect to:
            foreach (PrinterDetails pq in pqs)
            {
                // Every entry still here has a non-null ipAddress, because the first FindAll kept
                // only undiscarded ones and discard is cleared only together with an address. An
                // address with neither IPs nor hosts, or a queue with no driverInfo, is marked and
                // logged. The IP check comes first, so a queue lacking both is logged only for the
                // missing IPs.
                if (pq.ipAddress.getIPs().Count() == 0 && pq.ipAddress.getHosts().Count() == 0) {
                    pq.discard = true;
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Discard, NO IPs found", pq.name);
                } else if (pq.driverInfo == null) {
                    pq.discard = true;
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Discard, NO drivers found", pq.name);
                }
            }

            // Remove the printers that don't have an IP
            // or a driver name.
            pqs = pqs.FindAll(x => x.discard == false);

            return pqs;
        }

        /// <summary>
        /// Handles queue names of the form \\server\queue. It moves the full name into serverName,
        /// shortens name to the queue part, and looks that queue up in
        /// ConfigurationUtils.PrinterInfoUtils.getQueues() to parse the address stored for its
        /// printer. The field changes happen even when no configured queue matches, so the caller
        /// sees the shortened name whether or not an address comes back. Names without a leading
        /// double backslash, or with more than two segments, return null and stay untouched.
        /// </summary>
        private NetworkUtils.NetworkAddress getTorrarioQueue(PrinterDetails print)
        {
            NetworkUtils.NetworkAddress network = null;

            if (print.name.StartsWith(@"\\"))
            {
                string[] tt = print.name.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (tt.Length == 2)
                {
                    print.serverName = print.name;
                    print.name = tt[1];

                    // The lookup is exact and case-sensitive on the shortened name. A missing
                    // queue, or a queue with no printer entry, yields null, and the next resolver
                    // is then tried.
                    QueueInfo mq = ConfigurationUtils.PrinterInfoUtils.getQueues().Find(q => { return (!string.IsNullOrEmpty(q.name) && q.name.Equals(print.name)); });
                    if (mq != null && mq.printer != null)
                        network = NetworkUtils.NetworkAddress.Parse(mq.printer.ipAddress);
                }
            }

            return network;
        }

        private NetworkUtils.NetworkAddress getTCP(PrinterDetails print)
        {
            NetworkUtils.NetworkAddress network = null;

            try
            {
                // The spooler lookup is given an empty server name and the queue's port name. An
                // empty answer, or any exception from the lookup or from Parse, leaves the result
                // null, so findWindowsPrinters moves on to getWSD.
                string ip = WindowsSpool.WinSpool.getIPAddress(string.Empty, print.portName);

                if (!string.IsNullOrEmpty(ip))
                {
                    // We don't trust strings that look like IP's. They MUST be from TCP, so we map them directly to IP
                    network = NetworkUtils.NetworkAddress.Parse(ip);
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, TCP Port: {1}, IP: {2}, attr: {3}", print.name, print.portName, network.ToString(), print.attr);
                }
            }
            catch (Exception)
            {
            }

            return network;
        }

        /// <summary>
        /// Reads the IPAddress value under a port-monitor registry key named after the queue's
        /// port; findWindowsPrinters tries this resolver last. A missing key or an empty value
        /// gives null. Unlike in getTCP and getWSD, exceptions here are logged as errors. The
        /// finally block closes the key on every path, including the early return.
        /// </summary>
        private NetworkUtils.NetworkAddress getCirrato(PrinterDetails print)
        {
            RegistryKey subkey = null;
            NetworkUtils.NetworkAddress network = null;

            try
            {
                string subkeyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Cirrato\Ports\{0}", print.portName);
                subkey = Registry.LocalMachine.OpenSubKey(subkeyName);
                if (subkey == null)
                    return null;

                // The cast to string throws InvalidCastException if the value is stored with a
                // non-string type; the catch below logs it and the result stays null.
                string ip = (string)subkey.GetValue("IPAddress", null);
                if (!string.IsNullOrEmpty(ip))
                {
                    // We don't trust strings that look like IP's. They MUST be from TCP, so we map them directly to IP
                    network = NetworkUtils.NetworkAddress.Parse(ip);
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Cirrato Port: {1}, IP: {2}, attr: {3}", print.name, print.portName, network.ToString(), print.attr);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WindowPrinters: getCirrato: Ex: {0}", ex.Message);
            }
            finally
            {
                if (subkey != null)
                    subkey.Close();
            }

            return network;
        }

        /// <summary>
        /// Resolves a WSD printer's address from registry data through getWSDIPAdress, using the
        /// queue name. Registry exceptions thrown inside those helpers are caught here and silently
        /// become a null result, so getHTTP is tried next.
        /// </summary>
        private NetworkUtils.NetworkAddress getWSD(PrinterDetails print)
        {
            NetworkUtils.NetworkAddress network = null;

            try
            {
                string ip = getWSDIPAdress(print.name);
                if (!string.IsNullOrEmpty(ip))
                {
                    // We don't trust strings that look like IP's. They MUST be from TCP, so we map them directly to IP
                    network = NetworkUtils.NetworkAddress.Parse(ip);
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, WSD Port: {1}, IP: {2}, attr: {3}", print.name, print.portName, network.ToString(), print.attr);
                }
            }
            catch (Exception)
            {
            }

            return network;
        }

        private NetworkUtils.NetworkAddress getHTTP(PrinterDetails print)
        {
            NetworkUtils.NetworkAddress network = null;

            if (print.portName != null && (print.portName.StartsWith("http://") || print.portName.StartsWith("https://")))
            {
                // We get here if the port name starts with http(s)://
                // This means that it's a local IPP printer, our own pjlm printers for instance. 
                if (print.portName.Contains("localhost"))
                {
                    network = new NetworkUtils.NetworkAddress("127.0.0.1");
                }
                else
                {
                    string[] ip = print.portName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ip.Count() > 1)
                    {
                        network = NetworkUtils.NetworkAddress.Parse(ip[1].Split(new char[] { ':' }).First());
                    }
                }

                // portStr is used only in the log lines. The fixed local IPP prefix is stripped so
                // the log shows just the trailing queue path; other port names are logged whole.
                string portStr = print.portName.Replace("http://localhost:21339/ipp/", "");

                if (network != null)
                {
                    // This check only chooses which log format to use; the returned address is the
                    // same either way.
                    if (network.Equals("127.0.0.1"))
                    {
                        SimpleLog.Log.Debug("WindowPrinters: Name: {0}, IPP Port: {1}, attr: {2}", print.name, portStr, print.attr);
                    }
                    else
                    {
                        SimpleLog.Log.Debug("WindowPrinters: Name: {0}, IPP Port: {1}, IP: {2}, attr: {3}", print.name, portStr, network.ToString(), print.attr);
                    }
                }
            }

            return network;
        }

        private string getWSDIPAdressV2(string prtName)
        {
            string ip = string.Empty;

            string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}\PnPData", prtName);
            RegistryKey pkeyPnP = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (pkeyPnP == null)
                return ip;

            string propval = (string)pkeyPnP.GetValue("DeviceInstanceId");
            // Each key is closed right after its one value is read, so the early returns that
            // follow leave no handle open.
            pkeyPnP.Close();

            if (string.IsNullOrEmpty(propval))
                return ip;

            /*
            HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\fdf0e72d-849e-4b2b-8ae9-08ce6f20daa1
            >> LocationInformation            REG_SZ    http://192.168.0.1:5357/81f028a1-d4cb-4d8e-a5cd-6da7ffd0b446/wsd
            */

            // USB:         "WSDPRINT\{26070a30-700a-0177-63ce-203b140f580b}"
            // Net (TCP):   "NET\0WSDPRINT\{62023562-70ff-000d-7210-d6355035533c}"
            keyName = string.Format(@"SYSTEM\CurrentControlSet\Enum\{0}", propval);
            RegistryKey pkeySWD = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (pkeySWD == null)
                return ip;

            string location = (string)pkeySWD.GetValue("LocationInformation");
            pkeySWD.Close();

            if (string.IsNullOrEmpty(location))
                return ip;

            SimpleLog.Log.Debug("WindowPrinters: getWSDIPAdressV2, location: {0}", location);

            if (!location.ToLower().StartsWith("http://"))
                return string.Empty;

            try
            {
                Uri uri = new Uri(location);
                ip = uri.Host;
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WindowPrinters: getWSDIPAdressV2, ex: {0}", ex.Message);
            }

            return ip;
        }

        /// <summary>
        /// Primary WSD lookup. It goes from the queue key's QueueInstanceId to the PRINTENUM
        /// software device's ContainerID, then to the WSD provider device named after that
        /// container id, whose LocationInformation URL supplies the host. Only an empty
        /// QueueInstanceId switches to getWSDIPAdressV2. A failure at any later step returns the
        /// empty string without trying that fallback.
        /// </summary>
        private string getWSDIPAdress(string prtName)
        {
            string ip = string.Empty;

            // reg query "hkey_local_machine\system\currentcontrolset\control\print\printers\Kontor" /v QueueInstanceID
            string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", prtName);
            RegistryKey pkey = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (pkey == null)
                    return ip;

            string propval = (string)pkey.GetValue("QueueInstanceId");
            pkey.Close();

            if (string.IsNullOrEmpty(propval))
                return getWSDIPAdressV2(prtName);

            // reg query "hkey_local_machine\system\currentcontrolset\enum\swd\printenum\{5c001c45.d950.494b.98d9.09bae8ad3ce3}" /v ContainerId
            keyName = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM\{0}", propval);
            RegistryKey pkeySWD = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (pkeySWD == null)
                return ip;

            propval = (string)pkeySWD.GetValue("ContainerID");
            pkeySWD.Close();

            // The length check guarantees the Substring calls keep at least one character after
            // the first and last characters are removed. A braced id such as {abc} becomes abc.
            if (string.IsNullOrEmpty(propval) || propval.Length < 3)
                return ip;

            // ContainerId: {c8e1e535-1158-11e8-93a5-0022640ef2cc}
            // UUID:
            // Reg Query HKLM\SYSTEM\CurrentControlSet \Enum\SWD\DAFWSDProvider\uuid:c8e1e535-1158-11e8-93a5-0022640ef2cc /v LocationInformation
            string keyData1 = string.Format("urn:uuid:{0}", propval.Substring(1, propval.Length - 2));
            // The WSD provider key is tried with the urn:uuid: prefix first and then with the bare
            // uuid: prefix, so either naming of the device key is found.
            string keyData2 = string.Format("uuid:{0}", propval.Substring(1, propval.Length - 2));

            keyName = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\{0}", keyData1);
            RegistryKey pkeyWSD = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (pkeyWSD == null)
            {
                keyName = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\{0}", keyData2);
                pkeyWSD = Registry.LocalMachine.OpenSubKey(keyName, false);
            }

            if (pkeyWSD == null)
                return ip;

            string location = (string)pkeyWSD.GetValue("LocationInformation");
            pkeyWSD.Close();

            if (string.IsNullOrEmpty(location))
                return ip;

            SimpleLog.Log.Debug("WindowPrinters: getWSDIPAdress, location: {0}", location);

            if (!location.ToLower().StartsWith("http://"))
                return string.Empty;

            try
            {
                Uri uri = new Uri(location);
                ip = uri.Host;
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WindowPrinters: getWSDIPAdress, ex: {0}", ex.Message);
            }

            return ip;
        }


        /// <summary>
        /// Builds a map from each hive name under HKEY_USERS to that user's Device value, whose
        /// first comma-separated field is the default queue name. Hives listed in systemUsers and
        /// the _Classes hives are skipped, and users with no Device value are left out. An
        /// exception stops the scan, but the entries gathered so far are still returned.
        /// </summary>
        public Dictionary<string, string> getDefaultQueues()
        {
            Dictionary<string, string> dp = new Dictionary<string, string>();

            try
            {
                // Example: 
                // KEY: "S-1-5-21-3230679541-1285183560-357701370-1001\Software\Microsoft\Windows NT\CurrentVersion\Windows" 
                // Setting: "Device"            REG_SZ  Microsoft Print to PDF,winspool,Ne00:

                string[] users = Registry.Users.GetSubKeyNames();
                foreach (string user in users) {
                    if (systemUsers.Contains(user))
                        continue;
                    if (user.EndsWith("_Classes"))
                        continue;
                    // reg query "HKU\S-1-5-21-220523388-1240596073-613750797-1004\Software\Microsoft\Windows NT\CurrentVersion\Windows" /v Device
                    // 'Device': Microsoft XPS Document Writer,winspool,Ne03:

                    string keyName = string.Format(@"{0}\Software\Microsoft\Windows NT\CurrentVersion\Windows", user);
                    RegistryKey pkeyUser = Registry.Users.OpenSubKey(keyName);
                    if (pkeyUser != null) {
                        string prt = (string)pkeyUser.GetValue("Device", null);
                        pkeyUser.Close();
                        if (!string.IsNullOrEmpty(prt)) {
                            // The USERNAME lookup only feeds the debug log; the returned map is
                            // keyed by hive name, not by user name.
                            string userName = string.Empty;
                            // reg query "HKU\S-1-5-21-220523388-1240596073-613750797-1004\Volatile Environment" /v USERNAME
                            keyName = string.Format(@"{0}\Volatile Environment", user);
                            pkeyUser = Registry.Users.OpenSubKey(keyName);
                            if (pkeyUser != null) {
                                userName = (string)pkeyUser.GetValue("USERNAME", string.Empty);
                                pkeyUser.Close();
                            }
                            SimpleLog.Log.Debug("getDefaultQueues: user: {0}, {1}, prt: {2}", user, userName, prt);
                            // Subkey names under one parent are unique, so Add cannot meet a
                            // duplicate key here.
                            dp.Add(user, prt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Info("getDefaultQueues: Exception {0}", ex.Message);
            }

            return dp;
        }

        /// <summary>
        /// Produces the input for setDefaults: a copy of every user's Device value from
        /// getDefaultQueues, with the queue name replaced wherever it equals oldQueue. Users with
        /// other defaults are copied unchanged, so the whole result can be written back.
        /// </summary>
        public Dictionary<string,string> getDefaultsReplace(string oldQueue, string newQueue)
        {
            // Get the current default list:
            Dictionary<string, string> dps = getDefaultQueues();
            Dictionary<string, string> dpsn = new Dictionary<string, string>();

            try
            {
                foreach (KeyValuePair<string, string> dp in dps)
                {
                    string val = dp.Value;
                    // Device values have the form name,winspool,port, so ss[0] is the queue name.
                    // For oldQueue Q1, newQueue Q2 and the value Q1,winspool,Ne01:, the stored
                    // value becomes Q2,winspool,Ne01:.
                    string[] ss = val.Split(new char[] { ',' });
                    if (ss.Count() > 0)
                    {
                        // The comparison is exact and case-sensitive, so a default stored with
                        // different casing is left alone.
                        if (ss[0].Equals(oldQueue))
                        {
                            val = val.Replace(ss[0], newQueue);
                            SimpleLog.Log.Debug("getDefaultReplace: user: {0}, newQueue: {1}", dp.Key, val);
                        }
                    }

                    dpsn.Add(dp.Key, val);
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves dpsn holding only the users processed before it, and
                // that partial map is returned.
                SimpleLog.Log.Info("getDefaultReplace: Exception {0}", ex.Message);
            }

            return dpsn;
        }

        /// <summary>
        /// Writes each map entry back as the Device value under that hive's Windows key, opened for
        /// writing. A hive whose key is missing is skipped silently. The first exception, such as a
        /// SecurityException when write access is denied, stops the remaining writes and is logged
        /// at Info level.
        /// </summary>
        public void setDefaults(Dictionary<string,string> dps)
        {
            try
            {
            // Set the defaults:
                foreach (KeyValuePair<string, string> dp in dps)
                {
                    // HKU\S-1-5-21-220523388-1240596073-613750797-1004\Software\Microsoft\Windows NT\CurrentVersion\Windows
                    // 'Device': Microsoft XPS Document Writer,winspool,Ne03:

                    string keyName = string.Format(@"{0}\Software\Microsoft\Windows NT\CurrentVersion\Windows", dp.Key);
                    RegistryKey pkeyUser = Registry.Users.OpenSubKey(keyName, true);
                    if (pkeyUser != null)
                    {
                        pkeyUser.SetValue("Device", dp.Value);
                        pkeyUser.Close();
                        
                        SimpleLog.Log.Debug("setDefaultPrinter: user: {0}, prt: {1}", dp.Key, dp.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Info("setDefaultPrinter: Exception {0}", ex.Message);
            }
        }


        /// <summary>
        /// Reprint a PDF document. Used to correct color, orientation, and paper size. 
        /// </summary>
        /// <param name="queue">The queue to use for reprinting.</param>
        public void reprintPDF(QueueInfo queue, JobInformation.JobData jd, string fileName, JobInformation.printJobParameters parms)
        {
            // SumatraPDF.exe - Free PDF, eBook (ePub, Mobi, CBZ, FB2), XPS, CHM Reader for Windows.
            //
            // -print-to-default          print to the default printer
            // -print-to "<printer>"      prints to a matching printer or shows an error
            // -print-settings "<ranges>" settings that apply to this particular print only and overwrite the SumatraPDF.exe -print-settings"<ranges>"        settings that are applied to every future print 
            //                              the values are comma (but not space!) separated and can be the following 
            //                              (some of them can be combined; the rest is chosen automatically):
            //                              1,3-8,fit,odd,even,noscale,shrink,simplex,duplex,
            //                              portrait,landscape,color,monochrome,bin=#,paper=#,collate

            string sPDF_path = PixDefault.DefaultValues.getRootProgramDir(null);
            // The print helper executable is expected in an sPdf folder under the program root
            // returned by getRootProgramDir. If either the folder or the executable is missing,
            // the reprint is skipped with only an error log.
            sPDF_path = System.IO.Path.Combine(sPDF_path, "sPdf");
            if (!System.IO.Directory.Exists(sPDF_path))
            {
                SimpleLog.Log.Error("reprintPDF: No sPDF found");
                return;
            }

            sPDF_path = System.IO.Path.Combine(sPDF_path, "SumatraPDF.exe");
            if (!System.IO.File.Exists(sPDF_path))
            {
                SimpleLog.Log.Error("reprintPDF: No sPDF found");
                return;
            }

            // The target queue name comes from makeNameWithSignId, so queue.printer must be
            // non-null. reprintXPS uses the same naming to find its queue.
            string name = ConfigurationUtils.PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, queue.printer.signId);
            string sOptions = string.Empty;
            // Settings are built as a comma-separated list in a fixed order: sides, color, copies,
            // orientation, paper, scaling. When parms is given it supplies duplex and color, with
            // simplex and monochrome used when those are unset. Otherwise the queue defaults and
            // the job data decide.
            if (parms != null)
            {
                SimpleLog.Log.Debug("reprintPDF: Using printJobParameters");
                // Simplex: use the value provided in parms:
                sOptions = "simplex,";
                if (parms.duplex.HasValue) {
                    if (parms.duplex.Value == JobInformation.printDuplex.LongEdge)
                        sOptions = "duplexlong,";
                    else if (parms.duplex.Value == JobInformation.printDuplex.ShortEdge)
                        sOptions = "duplexshort,";
                }

                if (parms.color.HasValue) {
                    if (parms.color.Value == true)
                        sOptions += "color,";
                    else sOptions += "monochrome,";
                } else {
                    sOptions += "monochrome,";
                }
            }
            else
            {
                // Simplex: use the value provided in job data:
                if (queue.defaultDuplex || jd.jobinfo.extDuplex == JobInformation.printDuplex.LongEdge || jd.jobinfo.extDuplex == JobInformation.printDuplex.ShortEdge)
                {
                    // The plain duplex option is used when only queue.defaultDuplex asks for two
                    // sides; a long-edge or short-edge request in the job data overrides it.
                    sOptions = "duplex,";
                    if (jd.jobinfo.extDuplex == JobInformation.printDuplex.LongEdge)
                        sOptions = "duplexlong,";
                    else if (jd.jobinfo.extDuplex == JobInformation.printDuplex.ShortEdge)
                        sOptions = "duplexshort,";
                }
                else
                {
                    sOptions = "simplex,";
                }

                // Without parms, color follows only the queue's defaultMono flag; the job data has
                // no say in color.
                if (queue.defaultMono)
                {
                    sOptions += "monochrome,";
                }
                else
                {
                    sOptions += "color,";
                }
            }

            sOptions += "1x,";  // We don't support multiple copies on Windows at this time

            // Orientation from parms wins when it is set, and a parms value other than Portrait or
            // Landscape appends nothing. Job data is consulted only when parms has no orientation,
            // and its text is matched case-insensitively.
            if (parms != null && parms.orientation.HasValue) {
                if (parms.orientation == JobInformation.printOrientation.Portrait) {
                    sOptions += "portrait,";
                }
                if (parms.orientation == JobInformation.printOrientation.Landscape) {
                    sOptions += "landscape,";
                }
            } else if (!string.IsNullOrEmpty(jd.jobinfo.orientation)) {
                if (jd.jobinfo.orientation.ToLower() == "portrait") {
                    sOptions += "portrait,";
                }
                if (jd.jobinfo.orientation.ToLower() == "landscape") {
                    sOptions += "landscape,";
                }
            }

            // Paper size follows the same precedence: parms first, then the job data.
            JobInformation.PaperSize? paperSize = null;
            if (parms != null && parms.paperSize.HasValue) {
                paperSize = parms.paperSize.Value;
            } else if (jd.jobinfo.paperSize.HasValue) {
                paperSize = jd.jobinfo.paperSize.Value;
            }

            if (paperSize.HasValue) {
                switch (paperSize.Value) {
                    // These members, and any member not listed in the switch, append no paper
                    // option. Each A-size that is mapped has two enum members that produce the
                    // same option.
                    case JobInformation.PaperSize.Unknown1:
                    case JobInformation.PaperSize.Unknown2:
                    case JobInformation.PaperSize.A0_5:
                    case JobInformation.PaperSize.A1_5:
                    case JobInformation.PaperSize.Unknown5:
                    case JobInformation.PaperSize.Unknown6: {
                            break;
                        }
                    case JobInformation.PaperSize.A2_4:
                    case JobInformation.PaperSize.A2_5: {
                            sOptions += "paper=A2,";
                            break;
                        }
                    case JobInformation.PaperSize.A3_4:
                    case JobInformation.PaperSize.A3_5: {
                            sOptions += "paper=A3,";
                            break;
                        }
                    case JobInformation.PaperSize.A4_4:
                    case JobInformation.PaperSize.A4_5: {
                            sOptions += "paper=A4,";
                            break;
                        }
                    case JobInformation.PaperSize.A5_4:
                    case JobInformation.PaperSize.A5_5: {
                            sOptions += "paper=A5,";
                            break;
                        }
                    case JobInformation.PaperSize.A6_4:
                    case JobInformation.PaperSize.A6_5: {
                            sOptions += "paper=A6,";
                            break;
                        }
                    case JobInformation.PaperSize.Letter: {
                            sOptions += "paper=letter,";
                            break;
                        }
                    case JobInformation.PaperSize.Legal: {
                            sOptions += "paper=legal,";
                            break;
                        }
                    case JobInformation.PaperSize.Tabloid: {
                            sOptions += "paper=tabloid,";
                            break;
                        }
                    case JobInformation.PaperSize.Statement: {
                            sOptions += "paper=statement,";
                            break;
                        }
                }
            }

            // Scaling is appended last and without a trailing comma. fit, shrink and noscale pass
            // through in lower case, any other non-empty value becomes noscale, and an empty one
            // adds nothing. Example: parms with LongEdge duplex, color true, Landscape, A4_4 and
            // scaling Fit give duplexlong,color,1x,landscape,paper=A4,fit.
            if (parms != null) {
                if (!string.IsNullOrEmpty(parms.scaling)) {
                    string scaling = parms.scaling.ToLower();
                    if (scaling == "noscale" || scaling == "shrink" || scaling == "fit") {
                        sOptions += parms.scaling.ToLower();
                    } else {
                        sOptions += "noscale";
                    }
                }
            }

            // printSettings keeps the bare list for the process arguments; sOptions is then
            // rewritten into a quoted command line that is used only in the debug log.
            string printSettings = sOptions;
            sOptions = string.Format("-print-settings \"{0}\" -print-to \"{1}\" \"{2}\"", sOptions, name, fileName);

            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo(sPDF_path);
                // ArgumentList passes each value as one argument, so spaces in the queue name or
                // the file path need no manual quoting. A null name or file name becomes an empty
                // argument.
                proc.StartInfo.ArgumentList.Add("-print-settings");
                proc.StartInfo.ArgumentList.Add(printSettings);
                proc.StartInfo.ArgumentList.Add("-print-to");
                proc.StartInfo.ArgumentList.Add(name ?? string.Empty);
                proc.StartInfo.ArgumentList.Add(fileName ?? string.Empty);
                proc.StartInfo.RedirectStandardOutput = false;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = false;
                proc.StartInfo.Verb = "runas";

                SimpleLog.Log.Debug("reprintPDF: running command: {0} {1}", sPDF_path, sOptions);
                // Start does not wait, so the method returns while the helper may still be
                // printing. Disposing the Process object at the end of the using block does not
                // stop the started program.
                proc.Start();
            }
        }

        /// <summary>
        /// Starts from the queue's default ticket, so any setting that is not mentioned keeps the
        /// queue's default. It then applies either the upParms configuration or parms, never both.
        /// A non-null upParms with a non-null configuration takes precedence and parms is ignored.
        /// With neither, the default ticket, or an empty one if the queue has none, is returned
        /// unchanged.
        /// </summary>
        private System.Printing.PrintTicket makePrintTicket(System.Printing.PrintQueue wq, JobInformation.printJobParameters parms, JobInformation.UPParameters upParms) {
            System.Printing.PrintTicket pt = wq.DefaultPrintTicket;
            if (pt == null) {
                SimpleLog.Log.Warning("makePrintTicket: Default print ticket is null! Using an empty ticket instead.");
                pt = new System.Printing.PrintTicket();
            }

            // In this branch a setting changes only when its string is non-empty, and strings are
            // compared in lower case. An unrecognised color value means color, an unrecognised
            // duplex value means short-edge two-sided, and any orientation other than portrait
            // means landscape.
            if (upParms != null && upParms.configuration != null)
            {
                if (!string.IsNullOrEmpty(upParms.configuration.colorMode)) {
                    if (upParms.configuration.colorMode.ToLower() == "monochrome" || upParms.configuration.colorMode.ToLower() == "grayscale") {
                        pt.OutputColor = System.Printing.OutputColor.Grayscale;
                    } else  {
                        pt.OutputColor = System.Printing.OutputColor.Color;
                    }
                }

                if (!string.IsNullOrEmpty(upParms.configuration.duplexMode)) {
                    if (upParms.configuration.duplexMode.ToLower() == "onesided") {
                        pt.Duplexing = System.Printing.Duplexing.OneSided;
                    } else if (upParms.configuration.duplexMode.ToLower() == "twosidedlongedge") {
                        pt.Duplexing = System.Printing.Duplexing.TwoSidedLongEdge;
                    } else {
                        pt.Duplexing = System.Printing.Duplexing.TwoSidedShortEdge;
                    }
                }

                if (!string.IsNullOrEmpty(upParms.configuration.orientation)) {
                    if (upParms.configuration.orientation.ToLower() == "portrait") {
                        pt.PageOrientation = System.Printing.PageOrientation.Portrait;
                    } else {
                        pt.PageOrientation = System.Printing.PageOrientation.Landscape;
                    }
                }
                if (!string.IsNullOrEmpty(upParms.configuration.mediaSize)) {
                    // Unlike the other fields, the A-size names are matched case-sensitively
                    // against the raw string, so a4 misses these cases. The default branch
                    // lowercases the value and looks for letter, legal or executive as substrings;
                    // any other value leaves the media size unchanged.
                    switch (upParms.configuration.mediaSize) {
                        case "A0":
                        case "ISOA0": {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA0);
                            break;
                        }
                        case "A1":
                        case "ISOA1": {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA1);
                            break;
                        }
                        case "A2":
                        case "ISOA2": {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA2);
                            break;
                        }
                        case "A3":
                        case "ISOA3": {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA3);
                            break;
                        }
                        case "A4":
                        case "ISOA4": {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
                            break;
                        }
                        case "A5":
                        case "ISOA5": {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA5);
                            break;
                        }
                        default: {
                            string paper = upParms.configuration.mediaSize.ToLower();
                            if (paper.Contains("letter")) {
                                pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.NorthAmericaLetter);
                            } else if (paper.Contains("legal")) {
                                pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.NorthAmericaLegal);
                            } else if (paper.Contains("executive")) {
                                pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.NorthAmericaExecutive);
                            }
                            break;
                        }
                    }
                }

            }
            else if(parms != null) {
                // The parms branch always sets color, duplex and orientation, using Monochrome,
                // OneSided and Portrait when a value is unset, so the queue defaults for those
                // three are replaced. The mono value here is Monochrome, while the upParms branch
                // uses Grayscale.
                if (parms.color.HasValue && parms.color == true) {
                    pt.OutputColor = System.Printing.OutputColor.Color;
                } else {
                    pt.OutputColor = System.Printing.OutputColor.Monochrome;
                }

                if (parms.duplex.HasValue) {
                    if (parms.duplex == JobInformation.printDuplex.LongEdge) {
                        pt.Duplexing = System.Printing.Duplexing.TwoSidedLongEdge;
                    } else if (parms.duplex == JobInformation.printDuplex.ShortEdge) {
                        pt.Duplexing = System.Printing.Duplexing.TwoSidedShortEdge;
                    } else {
                        pt.Duplexing = System.Printing.Duplexing.OneSided;
                    }
                } else {
                    pt.Duplexing = System.Printing.Duplexing.OneSided;
                }

                if (parms.orientation.HasValue && parms.orientation == JobInformation.printOrientation.Landscape) {
                    pt.PageOrientation = System.Printing.PageOrientation.Landscape;
                } else {
                    pt.PageOrientation = System.Printing.PageOrientation.Portrait;
                }


                // Paper size is the only setting in this branch that stays at the queue default
                // when unset. Each A-size has two enum members that map to the same ISO size.
                if (parms.paperSize != null) {
                    switch (parms.paperSize) {
                        case JobInformation.PaperSize.A0_4:
                        case JobInformation.PaperSize.A0_5: {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA0);
                            break;
                        }
                        case JobInformation.PaperSize.A1_4:
                        case JobInformation.PaperSize.A1_5: {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA1);
                            break;
                        }
                        case JobInformation.PaperSize.A2_4:
                        case JobInformation.PaperSize.A2_5: {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA2);
                            break;
                        }
                        case JobInformation.PaperSize.A3_4:
                        case JobInformation.PaperSize.A3_5: {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA3);
                            break;
                        }
                        case JobInformation.PaperSize.A4_4:
                        case JobInformation.PaperSize.A4_5: {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
                            break;
                        }
                        case JobInformation.PaperSize.A5_4:
                        case JobInformation.PaperSize.A5_5: {
                            pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA5);
                            break;
                        }
                        default: {
                            // Other members are matched by their lower-cased enum name. A name
                            // containing letter, legal or executive picks the matching North
                            // American size, and any other name leaves the media size as it was.
                            string paper = parms.paperSize.Value.ToString().ToLower();
                            if (paper.Contains("letter")) {
                                pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.NorthAmericaLetter);
                            } else if (paper.Contains("legal")) {
                                pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.NorthAmericaLegal);
                            } else if (paper.Contains("executive")) {
                                pt.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.NorthAmericaExecutive);
                            }
                            break;
                        }
                    }
                }
            }

            return pt;
        }

        /// <summary>
        /// Sends an XPS file to the local queue named by makeNameWithSignId, with a PrintTicket
        /// from makePrintTicket attached. A queue that cannot be found or a file that cannot be
        /// spooled is logged at Debug level and the method returns normally, so the caller gets no
        /// failure signal.
        /// </summary>
        public void reprintXPS(QueueInfo queue, string fileName, JobInformation.printJobParameters parms, JobInformation.UPParameters upParms)
        {
            // Some help:
            // https://www.grapecity.com/en/blogs/net-joy-overview-of-net-printing
            // https://social.msdn.microsoft.com/Forums/vstudio/en-US/8458f95f-be47-4b05-ba5d-2e92a9b2f34b/c-duplex-driver?forum=wpf

            // Enabling duplex through a PrintTicket works fine on a local print server, but may not
            // get passed through to a network printer with some universal drivers. On the other hand,
            // changing duplex to a custom PrintSchemaKeyword works fine, 
            // but is not recognized by the local GDI drivers.


            System.Printing.LocalPrintServer ps = null;
            string docName = System.IO.Path.GetFileName(fileName);
            string name = ConfigurationUtils.PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, queue.printer.signId);

            // A failed construction is logged, followed by a 2-second pause and
            // RestartSpoolerIfNeeded before the next attempt. The loop ends only when a
            // LocalPrintServer has been obtained.
            while (true)
            {
                try
                {
                    ps = new System.Printing.LocalPrintServer();
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Debug("ReprintXPS: Get printserver exception {0}", ex.Message);
                    System.Threading.Thread.Sleep(2000);
                    NetworkUtils.InstallerUtilities.RestartSpoolerIfNeeded();
                    continue;
                }

                break;
            }

            try
            {
                // Both local queues and printer connections are enumerated, and the first queue
                // whose Name equals the computed name exactly is used.
                System.Printing.EnumeratedPrintQueueTypes[] enumerationFlags = { System.Printing.EnumeratedPrintQueueTypes.Local, System.Printing.EnumeratedPrintQueueTypes.Connections };
                System.Printing.PrintQueueCollection localPrintQueues = ps.GetPrintQueues(enumerationFlags);
                System.Printing.PrintQueue PTPrinter = null;
                foreach (System.Printing.PrintQueue prt in localPrintQueues)
                {
                    if (prt.Name == name)
                    {
                        PTPrinter = prt;
                        break;
                    }
                }

                if (PTPrinter == null)
                {
                    SimpleLog.Log.Debug("ReprintXPS: Windows print queue not found, queue: {0}", name);
                    return;
                }

                try
                {
                    // We need to re-print the job on the xPS drivers to get the features to work. Somehow Microsoft didn't
                    // anticipate this possibility back in the day.
                    System.Printing.PrintTicket pt = makePrintTicket(PTPrinter, parms, upParms);

                    // Copy the XPS document to the printer queue.
                    using (var instream = new System.IO.StreamReader(fileName))
                    {
                        // The true argument commits the job when the stream is disposed. The
                        // file's bytes go through the reader's BaseStream unchanged, so the reader
                        // only opens the file and no text decoding takes place.
                        using (var outstream = new System.Printing.PrintQueueStream(PTPrinter, docName, true, pt))
                        {
                            instream.BaseStream.CopyTo(outstream);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This inner handler covers building the ticket and spooling; the outer one
                    // covers server enumeration, so the two log messages tell which stage failed.
                    SimpleLog.Log.Debug("ReprintXPS: {0} could not be added to the print queue, queue: {1}, ex: {2}", docName, name, ex.Message);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Debug("ReprintXPS(1): {0} could not be added to the print queue, queue: {1}, ex: {2}", docName, name, ex.Message);
            }

            return;
        }


        /// <summary>
        /// Returns the security descriptor of the printer
        /// </summary>
        public string getPrinterSecurity(string name)
        {
            // No exception is caught here, so failures reach the caller exactly as WinSpool raises
            // them.
            return WindowsSpool.WinSpool.getPrinterSecurity(name);
        }

        /// <summary>
        /// Sets the security descriptor of the printer
        /// </summary>
        public void setPrinterSecurity(string name, string definedSddl = null)
        {
            WindowsSpool.WinSpool.setPrinterSecurity(name, definedSddl);
        }

        /// <summary>
        /// Prints the test page
        /// </summary>
        public static void PrintTestPagePrintUI2(string printername, int timeout = 30, Action<int> getidcmd = null)
        {
            // https://stackoverflow.com/questions/100592/how-to-send-a-document-to-the-printer-in-net

            string cmdline = "/k /n \"" + printername + "\" ";

            // Runs printui through rundll32 in a separate hidden process, with the printer name
            // wrapped in quotes so that names with spaces stay one argument. timeout is in
            // seconds: the default 30 waits up to 30000 ms. After that the process is killed,
            // given up to 10 seconds to exit, and an exception is thrown. Normal completion
            // returns without checking the exit code.
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = "rundll32";
                proc.StartInfo.Arguments = "printui.dll,PrintUIEntry " + cmdline;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                // getidcmd receives the process id as soon as the process starts and before any
                // waiting, so a caller can track or end the process while this method blocks.
                if (getidcmd != null)
                    getidcmd(proc.Id);

                proc.WaitForExit(1000 * timeout);
                if (!proc.HasExited)
                {
                    proc.Kill();
                    proc.WaitForExit(10000);
                    throw new Exception("Timed out waiting for printing command to return");
                }
            }
        }

        /// <summary>
        /// Installs a printer through PrintUIEntryW inside this process. It returns 0 on success,
        /// the Win32 error code when the call fails, or -1 if the printer never shows up. Only
        /// error 122 gets a second attempt, which installs the queue through System.Printing with
        /// url as its port, the WinPrint processor and the given location; location is used only by
        /// that fallback. After either route the method polls isPrinterInstalled.
        /// </summary>
        public int InstallPrinterFromInfPrintUI(string printername, string infpath, string drivername, string url, string location = "", int timeout = 300)
        {
            // Installs a printer from an INF file
            // https://stackoverflow.com/questions/9861252/install-printer-using-printui-c-sharp

            System.OperatingSystem osInfo = System.Environment.OSVersion;
            // check for windows XP
            if (osInfo.Platform == PlatformID.Win32NT && osInfo.Version.Major == 5 && osInfo.Version.Minor == 1)
                timeout *= 2;  // double time to install printers on windows XP

            // cpath is the directory part of infpath; a bare file name gives an empty directory.
            string cpath = System.IO.Path.GetDirectoryName(infpath);

            // Work out the params for the command
            string cmdline = "/if /f \"" + infpath + "\" /l \"" + cpath + "\" /m \"" + drivername + "\" /b \"" 
                + printername + "\" /x /n \"" + printername + "\" /r \"" + url + "\" /z /q";

            SimpleLog.Log.Debug("Install PrinterUI: {0}", cmdline);

            // Then run it.
            if (WindowsSpool.Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmdline, 0) != 0)
            {
                // GetLastWin32Error is read straight after the native call, before any other call
                // can overwrite the error value.
                int dwLastError = Marshal.GetLastWin32Error();

                // 122 (0x7A) ERROR_INSUFFICIENT_BUFFER
                if (dwLastError == 122)
                {

                    System.Printing.PrintServer server = new System.Printing.PrintServer();
                    try
                    {
                        server.InstallPrintQueue(printername, drivername, new string[] { url },
                        "WinPrint", System.Printing.PrintQueueAttributes.None, "", "",
                        location, "", 1, 1);

                        // A successful fallback clears the error, so the method goes on to the
                        // installation wait; a failed one keeps 122 and returns it.
                        dwLastError = 0;
                    }
                    catch (Exception ex)
                    {
                        SimpleLog.Log.Debug("Install PrinterUI: {0}", ex);
                    }
                }
                if (dwLastError != 0)
                    return dwLastError;
            }

            // Wait for the printer to appear.
            for (int n = 0; n < timeout; n++)
            {
                // The loop checks up to timeout times with a 2-second pause between checks. The
                // default 300 therefore allows about 600 seconds, and the doubled value on Windows
                // XP about 1200 seconds, before -1 is returned.
                if (WindowsSpool.WinSpool.isPrinterInstalled(printername))
                    return 0;

                System.Threading.Thread.Sleep(2000);    // Used to be 1000 and was too short
            }

            SimpleLog.Log.Error("Timed out waiting for driver to finish installing");
            return -1;
        }

        /// <summary>
        /// Works in two modes, chosen by driverInStore. When it is false, the INF is staged with
        /// pnputil, the staged copy is located in the driver store through FindInfPathStore, and
        /// that path is returned, possibly with a different newDriverName, without installing the
        /// driver. When it is true, the named driver is installed from the given INF path with
        /// InstallPrinterDriverFromPackageW, and the path is returned on a zero result. Failures in
        /// either mode are thrown as a Win32Exception built from the last Win32 error.
        /// </summary>
        public string InstallPrinterDriverFromInfAPI(string infpath, string driverVersion, string driverName, bool overwrite, int timeout, bool driverInStore, out string newDriverName) {
            string cmdLineINFPath = infpath;
            newDriverName = driverName;
            int cc = 0;

            if (!driverInStore) {
                // Call pnputil.exe
                using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
                {
                    proc.StartInfo.FileName = "pnputil";
                    proc.StartInfo.ArgumentList.Add("-i");
                    proc.StartInfo.ArgumentList.Add("-a");
                    proc.StartInfo.ArgumentList.Add(infpath ?? string.Empty);
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    // timeout is in seconds. A pnputil still running by then is killed and given
                    // 10 seconds to exit. Its outcome is not read; success is judged only by
                    // whether FindInfPathStore finds the staged file.
                    proc.WaitForExit(1000 * timeout);
                    if (!proc.HasExited) {
                        proc.Kill();
                        proc.WaitForExit(10000);
                    }
                }

                System.Threading.Thread.Sleep(2000);
                // The store lookup uses only the INF's file name, together with driverVersion and
                // driverName, and may set newDriverName to the name found there.
                cmdLineINFPath = NetworkUtils.InstallerUtilities.FindInfPathStore(System.IO.Path.GetFileName(infpath), driverVersion, driverName, out newDriverName);
                if (string.IsNullOrEmpty(cmdLineINFPath)) {
                    SimpleLog.Log.Debug("InstallPrinterDriver: Failed, Dropping printer install");
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                SimpleLog.Log.Debug("InstallPrinterDriver: New inf: {0}", cmdLineINFPath);

                System.Threading.Thread.Sleep(2000);
                return cmdLineINFPath;
            }

            // Only a zero result from the native install counts as success; any other value is
            // turned into a thrown exception below.
            cc = WindowsSpool.Natives.InstallPrinterDriverFromPackageW(null, cmdLineINFPath, driverName, null, overwrite ? (uint)1 : (uint)0);
            SimpleLog.Log.Debug("InstallPrinterDriver: cc = {0}", cc);

            if (cc == 0) {
                return cmdLineINFPath;
            } else {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Install a printer from an INF file
        /// </summary>
        public static void InstallPrinterFromInfPrintUI2(string printername, string infpath, string drivername, string url, int timeout = 300)
        {
            // Installs a printer from an INF file
            // https://stackoverflow.com/questions/9861252/install-printer-using-printui-c-sharp
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                // Installs a printer by running printui through rundll32 out of process, with the
                // same printer arguments as InstallPrinterFromInfPrintUI but without the quiet
                // switch, and it reports every failure by throwing. If the process outlives
                // timeout seconds it is killed, and the exception message says whether it exited
                // within the following 10 seconds. After a normal exit the exit code is not
                // examined. Instead isPrinterInstalled is polled once a second, up to timeout
                // times, and an exception is thrown if the printer never appears.
                string cpath = System.IO.Path.GetDirectoryName(infpath);

                proc.StartInfo.FileName = "rundll32";
                proc.StartInfo.Arguments = "printui.dll,PrintUIEntry /if /f \"" + infpath + "\" /l \"" + cpath + "\" /m \"" + drivername + "\" /b \"" + printername + "\" /x /n \"" + printername + "\" /r \"" + url + "\" /z ";

                SimpleLog.Log.Debug("Install PrinterUI2: {0}", proc.StartInfo.Arguments);
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                proc.WaitForExit(1000 * timeout);
                if (!proc.HasExited)
                {
                    proc.Kill();
                    proc.WaitForExit(10000);
                    if (proc.HasExited)
                    {
                        throw new Exception("Timed out waiting for printui command to return");
                    }

                    throw new Exception("Could not kill printui command");
                }
                else
                {
                    // Wait for it to at least appear to be installed
                    for (int n = 0; n < timeout; n++)
                    {
                        if (WindowsSpool.WinSpool.isPrinterInstalled(printername))
                        {
                            return;
                        }

                        System.Threading.Thread.Sleep(1000);
                    }

                    throw new Exception("Timed out waiting for printer to be installed");
                }
            }
        }

        /// <summary>
        /// Installs a printer driver from an INF file
        /// </summary>
        public static void InstallPrinterDriverFromInfPrintUI1(string infpath, string drivername, bool overwrite = true, int timeout = 30)
        {
            // Builds the arguments for the in-process PrintUIEntryW call; a null infpath leaves
            // out the file argument, so infpath null with drivername D gives /ia /m "D" /q. A
            // nonzero return throws a Win32Exception from the last error. Otherwise
            // isDriverInstalled is polled once a second, up to timeout times, and an exception is
            // thrown if the driver never appears.
            string cmdline = "/ia " + (infpath == null ? "" : "/f \"" + infpath + "\" ") + "/m \"" + drivername + "\" /q";

            SimpleLog.Log.Debug("Install PrinterDriverUI: {0}", cmdline);

            if (WindowsSpool.Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmdline, 0) != 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            // Wait for the driver to at least appear to be installed
            for (int n = 0; n < timeout; n++)
            {
                if (WindowsSpool.WinSpool.isDriverInstalled(drivername))
                {
                    return;
                }

                System.Threading.Thread.Sleep(1000);
            }

            throw new Exception("Timed out waiting for driver to finish installing");
        }

        /// <summary>
        /// Installs a printer driver from an INF file
        /// </summary>
        public static int InstallPrinterDriverFromInfPrintUI2(string infpath, string drivername, bool overwrite = true, int timeout = 30)
        {
            // Runs the driver install through rundll32 and reports the result as an int instead of
            // throwing. It returns 0 for success and -1 when a nonzero exit is not followed by the
            // driver appearing. After a timeout it returns -1 if the process could be killed and
            // -2 if it was still running 10 seconds after Kill.
            string cpath = System.IO.Path.GetDirectoryName(infpath);

            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = "rundll32";
                proc.StartInfo.Arguments = "printui.dll,PrintUIEntry/ia /f \"" + infpath + "\" /l \"" + cpath + "\" /m \"" + drivername + "\"";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                proc.WaitForExit(1000 * timeout);
                if (proc.HasExited)
                {
                    // Return the exit code
                    int ecode = proc.ExitCode;

                    // A zero exit code returns 0 at once, without checking for the driver. A
                    // nonzero code is replaced by -1 unless isDriverInstalled reports the driver
                    // within timeout checks one second apart, in which case 0 is returned. The
                    // original nonzero exit code is never returned.
                    if (ecode != 0)
                    {
                        // Sometimes the printui command doesn't work but the driver still gets installed
                        ecode = -1;
                        for (int n = 0; n < timeout; n++)
                        {
                            if (WindowsSpool.WinSpool.isDriverInstalled(drivername))
                            {
                                return 0;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    return ecode;
                }
                else
                {
                    // timeout happened
                    proc.Kill();
                    proc.WaitForExit(10000);

                    return proc.HasExited ? -1 : -2;
                }
            }
        }



        /// <summary>
        /// Creates or updates a standard TCP/IP printer port through WMI, with the given name and
        /// host, the fixed port number and protocol value below, and SNMP turned off.
        /// UpdateOrCreate means an existing port with the same name is overwritten instead of
        /// raising an error. Any WMI failure is logged and reported as false.
        /// </summary>
        public bool CreateTCPMonPort(string portName, string ipAddr)
        {
            try
            {
                ManagementClass tcpPortClass = new ManagementClass("Win32_TCPIPPrinterPort");
                //create new port
                ManagementObject newPort = tcpPortClass.CreateInstance();
                newPort["Name"] = portName;
                newPort["HostAddress"] = ipAddr;
                newPort["PortNumber"] = 9100;
                newPort["Protocol"] = 1;
                newPort["SNMPCommunity"] = "public";
                newPort["SNMPEnabled"] = false;
                newPort["SNMPDevIndex"] = 1;

                // save the port to Windows config
                PutOptions op = new PutOptions();
                op.Type = PutType.UpdateOrCreate;
                newPort.Put(op);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("doMakePort: ex {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes WMI TCP/IP printer ports whose names start with the temporary prefix and end
        /// with the suffix from getTmpPortPrefixAndSuffix, plus any port whose name starts with
        /// PORT_TMP. Each port is handled in its own try block, so a failed delete is logged and
        /// the scan continues. A failure in the query itself ends the cleanup with a general log
        /// entry.
        /// </summary>
        public void CleanUpPrinterPorts()
        {
            string prefix;
            string suffix;
            ConfigurationUtils.PrinterInfoUtils.getTmpPortPrefixAndSuffix(out prefix, out suffix);

            try
            {
                string dname = null;

                // Get port objects  
                SelectQuery qportList = new SelectQuery("Win32_TCPIPPrinterPort");
                var portList = new ManagementObjectSearcher(qportList);
                foreach (ManagementObject obj in portList.Get())
                {
                    try
                    {
                        // dname lives outside the loop so that the per-port catch can include it
                        // in its log.
                        dname = obj["Name"].ToString();
                        if (!string.IsNullOrEmpty(dname) && dname.StartsWith(prefix) && dname.EndsWith(suffix))
                        {
                            obj.Delete();
                            SimpleLog.Log.Debug("Cleanup Ports: name: {0}", dname);
                        }
                        else if (!string.IsNullOrEmpty(dname) && dname.StartsWith("PORT_TMP"))
                        {
                            obj.Delete();
                            SimpleLog.Log.Debug("Cleanup Ports: name: {0}", dname);
                        }
                    }
                    catch (Exception ex)
                    {
                        SimpleLog.Log.Error("Cleanup Ports: name: {0}, ex {1}", dname, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Cleanup Ports: General ex {0}", ex.Message);
            }
        }

        /// <summary>
        /// Makes sure a registry subkey named portName exists under the key path from
        /// PixDefault.DefaultValues.RegWinProviders, creating the parent key first if needed. An
        /// existing port key returns true at once and its values are left untouched. A new key gets
        /// Authentication 0 as a DWORD and empty binary Password and UserName values. The finally
        /// block closes both keys on every path.
        /// </summary>
        public bool CreateIPPPort(string portName)
        {
            RegistryKey txSystem = null;
            RegistryKey txPort = null;
            try
            {
                string keyName = PixDefault.DefaultValues.RegWinProviders;
                txSystem = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (txSystem == null)
                    txSystem = Registry.LocalMachine.CreateSubKey(keyName);
                if (txSystem == null)
                {
                    SimpleLog.Log.Error("Install Printer, make IPP port failed, key failure: {0}", keyName);
                    return false;
                }

                // A read-only open is enough to test whether the port key exists; creation below
                // goes through the writable parent.
                txPort = txSystem.OpenSubKey(portName);
                if (txPort != null)
                    return true;

                txPort = txSystem.CreateSubKey(portName);
                if (txPort == null)
                {
                    SimpleLog.Log.Error("Install Printer, make IPP port failed, key failure: {0}", portName);
                    return false;
                }

                byte[] bv = new byte[0];
                txPort.SetValue("Authentication", 0, RegistryValueKind.DWord);
                txPort.SetValue("Password", bv, RegistryValueKind.Binary);
                txPort.SetValue("UserName", bv, RegistryValueKind.Binary);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("Install Printer, make IPP port failed, ex: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (txPort != null)
                    txPort.Close();

                if (txSystem != null)
                    txSystem.Close();

            }

            // A logged exception, or a key that cannot be opened or created, gives false.
            return true;
        }

        /// <summary>
        /// Points a printer at a new port by writing newPort to three registry places in order:
        /// HttpData\UIRealNetworkName (creating HttpData if absent), the printer's Port value and
        /// the DsSpooler portName value. Writes are not rolled back, so a false result from a
        /// missing DsSpooler key or from an exception can come after earlier writes that already
        /// took effect.
        /// </summary>
        public bool ConvertPort(string printerName, string newPort)
        {
            RegistryKey txPrinter = null;
            try
            {
                //Open the PrinterName key
                string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", printerName);
                txPrinter = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (txPrinter == null)
                    return false;

                //Open the HttpData subkey, if it doesn't exist
                //create it.
                RegistryKey txHttpData = txPrinter.CreateSubKey("HttpData");
                if (txHttpData == null)
                    return false;

                //Set the UIRealNetworkName value to the new port
                txHttpData.SetValue("UIRealNetworkName", newPort);
                txHttpData.Close();

                txPrinter.SetValue("Port", newPort);
                txPrinter.Close();

                // txPrinter is closed and reused for the DsSpooler subkey, so the finally block
                // only needs to close whichever key was opened last.
                keyName += @"\DsSpooler";
                txPrinter = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (txPrinter == null)
                    return false;

                // SetValue stores a string array as a multi-string value, so portName holds a
                // one-element list.
                string[] valueData = new string[] { newPort };
                txPrinter.SetValue("portName", valueData);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("doConvertPort: Ex: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (txPrinter != null)
                    txPrinter.Close();
            }

            // Returns true only when every value was written.
            return true;
        }

        /// <summary>
        /// Removes a port's subkey under the standard TCP/IP port monitor's Ports key. A missing
        /// Ports key returns quietly. A missing port subkey makes DeleteSubKey throw, which is only
        /// logged, so the caller cannot tell whether anything was deleted.
        /// </summary>
        public void DeleteTCPMonPort(string portName)
        {
            RegistryKey txPrinter = null;
            
            try
            {
                //Delete subkey
                string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports");
                txPrinter = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (txPrinter == null)
                    return;

                txPrinter.DeleteSubKey(portName);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("doDeleteTCPPort: Ex: {0}", ex.Message);
            }
            finally
            {
                if (txPrinter != null)
                    txPrinter.Close();
            }
        }


        /// <summary>
        /// Writes the Location value directly into the printer's registry key. An unknown printer
        /// name returns silently and any exception is only logged, so no failure reaches the
        /// caller.
        /// </summary>
        public void SetPrinterLocation(string printerName, string location)
        {
            RegistryKey txPrinter = null;
            try
            {               
                string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", printerName);
                txPrinter = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (txPrinter == null)
                    return;

                txPrinter.SetValue("Location", location);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("SetPrinterLocation: Ex: {0}", ex.Message);
            }
            finally
            {
                if (txPrinter != null)
                    txPrinter.Close();
            }
        }

        public void SetPrinterDetailPermissions(PrinterDetails details)
        {
            // Permission handling for a single printer is delegated unchanged to
            // PrinterPermissionUtils.
            PrinterPermissionUtils.SetPrinterDetailPermissions(details);
        }

        // Ported from the Installer:
        public void SetQueuePermissions(List<QueueInfo> installedQueues)
        {
            // Permissions for the whole list of installed queues are likewise applied by
            // PrinterPermissionUtils.
            PrinterPermissionUtils.SetQueuePermissions(installedQueues);
        }

        // Renames the printer queues found in 'prtNames' to the set names in the same Dictionary
        // prtNames is: key=currentname, value=newname
        public void RenameQueues(Dictionary<string, string> prtNames)
        {
            // Renames every WMI Win32_Printer whose current name is a key in prtNames, using the
            // mapped value as the new name. The key lookup uses the dictionary's own comparer,
            // which is case-sensitive unless the caller built it otherwise. The first exception
            // ends the loop, so printers later in the enumeration keep their names, and only the
            // count of requested renames is logged.
            try
            {
                string qname;

                SelectQuery qtqList = new SelectQuery("Win32_Printer");

                // Get print queue objects
                var queueList = new ManagementObjectSearcher(qtqList);
                foreach (ManagementObject obj in queueList.Get())
                {
                    qname = obj["name"].ToString();
                    if (prtNames.ContainsKey(qname))
                    {
                        obj.InvokeMethod("RenamePrinter", new object[] { prtNames[qname] });
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("RenameQueues: Exception, queues to rename: {0}, ex: {1}", prtNames.Count, ex.Message);
            }

        }
    }
}
