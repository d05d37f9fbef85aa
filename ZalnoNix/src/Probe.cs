/*
 * Finds printers by pinging address ranges, querying each responding host over SNMP and merging
 * the replies with the print queues installed on this machine, then returns them as a resultProbe,
 * usually serialized to JSON. probeMain and probeMainRegistry run on a PixBackgroundWorker and
 * hand the JSON to the result callback, probeMainWS runs the same steps synchronously and returns
 * the object, and probeGetUSB builds entries from local Windows queues without scanning. The main
 * path calls findQueues, findIPsToPing, doPing, doSNMP and doAnalyze in that order, and the steps
 * pass data through instance fields: doPing fills pingedIP, which doSNMP then reads. mergePrts
 * marks a queue as used by clearing its printerName, so one queue list is good for one merge only.
 * The queues field is static and so shared by every Probe instance, while the nested classes hold
 * per-device data and the JSON shapes sent back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using WindowsPrintersUtils;
using WindowsSpool;
using NetworkUtils;
using ConfigurationUtils;
using WSConfigurationInfo;
using InstallerUtils;
using SimpleLog;
using ServerCommunication;
using PrinterInformation;
using DriverProfile;
using DeviceManagement;
using PixDefault;
using static PixDefault.DefaultValues;
using Torrario.Utilities;
using UnixPrint;
using AdsInformation;
using UploadDrivers;

namespace ZalnoNix
{
    public partial class Probe
    {
        // Discovery instances already running async. Used to decide work/wait
        private int instances = 0;
        /// <summary>
        /// Task id passed back unchanged in every progress and result callback; it is set only by
        /// probeMain and probeMainRegistry.
        /// </summary>
        private string taskID;
        private string SNMPuid;
        /// <summary>
        /// Result callback taking the task id, an ErrorCodes value and the JSON result; the
        /// background entry points invoke it once when their worker completes.
        /// </summary>
        private Func<string, ErrorCodes, string, bool> taskCB;
        /// <summary>
        /// Progress callback taking the task id, a phase name ("DISCOVERY_NETWORK" or
        /// "IDENTIFY_DEVICES"), the current position and the total. It may be null, and every
        /// caller checks for that before invoking it.
        /// </summary>
        private Func<string, string, int, int, bool> taskProgress;

        /// <summary>
        /// Guards the increment and decrement of instances made from the SNMP loop and from worker
        /// completion handlers.
        /// </summary>
        private object @lock = new Object();  // Used to synchronize in Parallel.
        /// <summary>
        /// Local network adapters; only findIPsToPing reads the list, and doSNMP fetches its own
        /// copy of the adapters.
        /// </summary>
        private List<AdapterParams> adapters;
        /// <summary>
        /// Filled only inside probeMain's worker. doAnalyze copies this field into result.ads, so
        /// the other entry points return whatever it last held, which is null on a new Probe.
        /// </summary>
        private List<AdsInfo> ad;
        /// <summary>
        /// Static, so one list is shared by all Probe instances; each entry point replaces it with
        /// a fresh list before use.
        /// </summary>
        private static List<NetworkPrinter> queues;

        /// <summary>
        /// SNMP-identified devices from doSNMP, passed to doAnalyze.
        /// </summary>
        private List<snmpPrt> physPrinters;
        /// <summary>
        /// Ping replies collected by doPing for the current run and read by doSNMP.
        /// </summary>
        private List<PingerReply> pingedIP;
        /// <summary>
        /// Timeout and TTL handed to Pinger for the bulk pings in doPing.
        /// </summary>
        private int timeOut = 1500;
        private int ttl = 32;
        private DeviceManager DevManager = null;
        /// <summary>
        /// Pool shared by the top-level worker of each entry point and by the per-device SNMP
        /// workers in doSNMP.
        /// </summary>
        private PixThreadPool probeThreadPool = new PixThreadPool("ProbeWrk", null);
        /// <summary>
        /// Read once when the Probe is created and written into every driver key built later.
        /// </summary>
        private string probeOS = Win32Utils.GetOSVersion();

        /// <summary>
        /// Starts a full network scan and returns at once; the outcome arrives later through
        /// _result, with NoError and the JSON string, or FAILED and an empty string if ProbeService
        /// threw.
        /// </summary>
        public void probeMain(string _taskID, DeviceManager _DevManager, string _SNMPuid,
        Func<string, string, int, int, bool> _progress,
        Func<string, ErrorCodes, string, bool> _result)
        {
            Log.Info("-------------------------------------------------------------------------");
            Log.Info("                  ZalnoNix starting");
            Log.Info("-------------------------------------------------------------------------");

            taskID = _taskID;
            DevManager = _DevManager;
            SNMPuid = _SNMPuid;
            taskCB = _result;
            taskProgress = _progress;

            // All scan work runs on this worker so the caller's thread is not held while pinging
            // and querying.
            PixBackgroundWorker _bw = new PixBackgroundWorker(probeThreadPool);
            _bw.DoWork += (sender, eventArgs) =>
            {
                // Lists are reset at the start of each run so data from an earlier probe on this
                // instance is not carried into the new result.
                adapters = new List<AdapterParams>();
                // Only this entry point loads the AD information that doAnalyze copies into the
                // result.
                ad = AdsInfoUtils.getAds();
                queues = new List<NetworkPrinter>();
                physPrinters = new List<snmpPrt>();
                pingedIP = new List<PingerReply>();

                // The worker result is the JSON string built by ProbeService; an exception there
                // ends up in e.Error instead.
                eventArgs.Result = ProbeService();
            };
            _bw.RunWorkerCompleted += (sender, e) =>
            {
                // Exceptions thrown inside DoWork arrive here, and the task is reported as FAILED
                // with an empty payload.
                if (e.Error != null)
                {
                    Log.Error("DeviceManager(info) exited with an Exception", e.Error);
                    taskCB.Invoke(taskID, ErrorCodes.FAILED, string.Empty);
                }
                else
                {
                    // Done
                    string _readResult = (string)e.Result;
                    // On success the serialized resultProbe is passed to the result callback.
                    if (taskCB != null)
                    {
                        taskCB.Invoke(taskID, ErrorCodes.NoError, _readResult);
                    }
                }
            };
            // The scan continues after this method returns, so the "exit" log line comes before
            // any result.
            _bw.RunWorkerAsync();

            Log.Debug("Probe Main exit");
        }

        /// <summary>
        /// Runs the scan synchronously and returns the result object rather than JSON. Unlike
        /// ProbeService it loads no AD information, uploads nothing to the server, and keeps only
        /// printers with a real MAC address; exceptions are logged and rethrown to the caller.
        /// </summary>
        public resultProbe probeMainWS(DeviceManager _DevManager, string _SNMPuid)
        {
            Log.Info("-------------------------------------------------------------------------");
            Log.Info("                  ZalnoNix(WS) starting");
            Log.Info("-------------------------------------------------------------------------");

            DevManager = _DevManager;
            SNMPuid = _SNMPuid;
            // Starts as an empty result and is replaced by doAnalyze.
            resultProbe res = new resultProbe();

            adapters = new List<AdapterParams>();
            physPrinters = new List<snmpPrt>();
            queues = new List<NetworkPrinter>();
            pingedIP = new List<PingerReply>();
            try
            {
                // search locally for printers in queues
                queues = findQueues();
                adapters = NetworkInterfaces.getAdapters(false);
                // Builds the ranges to scan from the adapters, the queue addresses and known
                // printer addresses.
                IPAndSubnet[] baseIPs = findIPsToPing(adapters, queues);
                doPing(baseIPs);
                physPrinters = doSNMP(pingedIP);
                res = doAnalyze(queues, physPrinters);
                // mergePrts gives every printer without a usable MAC six zero bytes, which
                // PhysicalAddress prints as "000000000000", so this keeps only devices whose MAC
                // came from SNMP and drops queue-only entries.
                res.prts = res.prts.FindAll(p => p.MACaddress != null && p.MACaddress.ToString() != "000000000000");
            }
            catch (Exception e)
            {
                Log.Debug("Probe service(WS) exception", e);
                // Rethrowing with plain throw keeps the original stack trace for the caller.
                throw;
            }

            return res;
        }

        /// <summary>
        /// Lists the local Windows queues without any network scan and describes each one with
        /// placeholder values.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public resultProbe probeGetUSB()
        {
            Log.Info("Probe: Get USB printers");

            // This local list hides the static queues field, so the field is left untouched by
            // this call.
            List<PrinterDetails> queues = WindowsPrinters.findWindowsPrinters(true);
            // Each queue becomes one probePrinter with no address and an empty MAC.
            List<probePrinter> usbPrts = makeProbeUSBPrts(queues);

            Log.Debug("Probe: Get USB printers, found: {0} printers", usbPrts.Count());

            resultProbe res = new resultProbe
            {
                prts = usbPrts
            };

            return res;
        }

        /// <summary>
        /// Starts from printers whose registry port is a TCP/IP port, keeps those not already known
        /// by MAC, and pings and queries only those hosts, one address each. Runs on a background
        /// worker like probeMain and reports through the same callbacks.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public void probeMainRegistry(string _taskID, DeviceManager _DevManager, string _SNMPuid,
            Func<string, string, int, int, bool> _progress,
            Func<string, ErrorCodes, string, bool> _result)
        {
            Log.Info("-------------------------------------------------------------------------");
            Log.Info("                  ZalnoNix(Registry) starting");
            Log.Info("-------------------------------------------------------------------------");

            taskID = _taskID;
            DevManager = _DevManager;
            SNMPuid = _SNMPuid;
            taskCB = _result;
            taskProgress = _progress;

            adapters = new List<AdapterParams>();
            physPrinters = new List<snmpPrt>();
            queues = new List<NetworkPrinter>();
            pingedIP = new List<PingerReply>();
            // Serialized as-is when nothing needs scanning, giving a result with empty lists.
            resultProbe res = new resultProbe();

            PixBackgroundWorker _bw = new PixBackgroundWorker(probeThreadPool);
            _bw.DoWork += (sender, eventArgs) =>
            {
                // Every printer in this list has already answered a ping and returned a MAC over
                // SNMP.
                List<nativePrinter> prts = FindPrinterIpAndMAC(_SNMPuid);

                // No reachable TCP/IP printers in the registry, so the scan is skipped and an
                // empty result is returned.
                if (prts.Count() == 0)
                {
                    // no local printers are found, skip scanning
                    eventArgs.Result = JsonConvert.SerializeObject(res);
                    return;
                }
                else
                {
                    adapters = NetworkInterfaces.getAdapters(false);

                    // Queues are still collected so doAnalyze can attach local queues to the
                    // devices found.
                    queues = findQueues();

                    // exclude printers that the probe knows about.
                    List<IPAndSubnet> baseIPs = new List<IPAndSubnet>();
                    foreach (nativePrinter prt in prts)
                    {
                        // Printers already known by MAC are not scanned again.
                        if (findTorrarioPrinterWithMAC(prt.MAC) == null)
                        {
                            // Each target is a range of exactly one address: baseIP is the
                            // printer's own IP and subnetSize is 1, so doPing sends a single ping
                            // for it.
                            IPAndSubnet b = new IPAndSubnet(prt.address.ToString(), IPAddress.Broadcast.ToString());
                            b.baseIP = b.IP;
                            b.subnetSize = 1;
                            baseIPs.Add(b);
                        }
                    }
                    // Every reachable printer is already known, so an empty result is returned.
                    if (baseIPs.Count() == 0)
                    {
                        // all printers already known
                        eventArgs.Result = JsonConvert.SerializeObject(res);
                        return;
                    }
                    // doPing clears and refills pingedIP, which doSNMP then reads.
                    doPing(baseIPs.ToArray());
                    physPrinters = doSNMP(pingedIP);

                    // fix IP address
                    foreach (snmpPrt p in physPrinters)
                    {
                        // The MAC match here is case-sensitive, while the match after doAnalyze
                        // below ignores case.
                        nativePrinter nativePrt = prts.Find(prt => prt.MAC != null && prt.MAC.Equals(p.MAC));
                        if (nativePrt != null)
                        {
                            // p.IP is set to the HostName string read from the registry port.
                            p.IP = nativePrt.ipAddr;
                        }
                    }

                    // analyze results
                    res = doAnalyze(queues, physPrinters);

                    // Each merged printer whose MAC matches a registry printer gets a new address
                    // holding that printer's HostName string. PhysicalAddress prints hex digits
                    // without separators, so the comparison ignores case to match MAC strings
                    // written in lower case.
                    foreach (probePrinter p in res.prts)
                    {
                        nativePrinter nativePrt = prts.Find(prt => prt.MAC != null && prt.MAC.Equals(p.MACaddress.ToString(), StringComparison.OrdinalIgnoreCase));
                        if (nativePrt != null)
                        {
                            p.address = new NetworkAddress();
                            p.address.addHost(nativePrt.ipAddr);
                        }
                    }
                }

                // Reached only when printers were scanned; the early returns above have already
                // set their own result.
                eventArgs.Result = JsonConvert.SerializeObject(res);

            };
            _bw.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    Log.Error("DeviceManager(info) exited with an Exception", e.Error);
                    // Same failure reporting as probeMain: FAILED with an empty payload.
                    taskCB.Invoke(taskID, ErrorCodes.FAILED, string.Empty);
                }
                else
                {
                    // Done
                    string _readResult = (string)e.Result;
                    if (taskCB != null)
                    {
                        taskCB.Invoke(taskID, ErrorCodes.NoError, _readResult);
                    }
                }
            };
            _bw.RunWorkerAsync();

            Log.Debug("Probe Main Registry exit");
        }

        /// <summary>
        /// Fetches the known printer list on every call and returns the first one whose MAC matches
        /// ignoring case, or null.
        /// </summary>
        private PrinterInfo findTorrarioPrinterWithMAC(string MAC)
        {
            return PrinterInfoUtils.getPrinters().Find(p => p.macAddress != null && p.macAddress.Equals(MAC, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when any known printer has exactly this IP string, compared ignoring case.
        /// </summary>
        private bool findTorrarioPrinterWithIP(string ipAddr)
        {
            return PrinterInfoUtils.getPrinters().Exists(p => p.ipAddress != null && p.ipAddress.Equals(ipAddr, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the device's MAC, or null when the host does not answer a ping within 2000 ms.
        /// Only reachable hosts are queried over SNMP, on port 161.
        /// </summary>
        private string checkOnlineGetMAC(IPAddress address, string SNMPUid)
        {
            // Check if we can ping the ip-address
            Pinger _Pinger = new Pinger();
            ErrorCodes res = _Pinger.doPing(address, 2000);

            if (res != ErrorCodes.NoError)
            {
                // Skip this IP
                return null;
            }

            // Online - resolve MAC-address
            DeviceQuery dq = new DeviceQuery(address, "TestVendor", 161, 2000, 3, SNMPUid);
            return dq.getMac();
        }

        /// <summary>
        /// Walks the printer entries in the Windows registry and returns those that print through a
        /// TCP/IP port whose host is online and not already known, together with the resolved IPv4
        /// address and MAC. Any exception ends the walk; it is logged and the printers found so far
        /// are returned.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private List<nativePrinter> FindPrinterIpAndMAC(string SNMPUid)
        {
            PixRegistryAccess.RegistryKey RegKey = null;
            string regKey;
            string port = null;
            string ipName = null;
            List<nativePrinter> res = new List<nativePrinter>();

            try
            {
                regKey = PixDefault.DefaultValues.RegWinPrinters;
                RegKey = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regKey, true);
                if (RegKey != null)
                {
                    foreach (string subKeyName in RegKey.GetSubKeyNames())
                    {
                        // Each printer subkey is opened read-only and closed as soon as its Port
                        // value is read.
                        PixRegistryAccess.RegistryKey key = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regKey + "\\" + subKeyName, false);
                        if (key != null)
                        {
                            port = (string)key.GetValue("Port", null);
                            key.Close();

                            // skip FILE: printers
                            if (!String.IsNullOrEmpty(port) && !port.Contains(":"))
                            {
                                key = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(PixDefault.DefaultValues.RegWinTCPPorts + "\\" + port, false);
                                if (key != null)
                                {
                                    // The port is a registered TCP/IP port - get its host name
                                    ipName = (string)key.GetValue("HostName", null);
                                    key.Close();
                                    // Hosts already registered by IP string are skipped before any
                                    // network traffic is sent.
                                    if (!String.IsNullOrEmpty(ipName) && !findTorrarioPrinterWithIP(ipName))
                                    {
                                        IPAddress ip = null;
                                        NetworkAddress a = NetworkAddress.Parse(ipName, false);
                                        // The first IPv4 address of the host is used; a host with
                                        // only IPv6 addresses is skipped.
                                        foreach (IPAddress i in a.getIPs())
                                        {
                                            if (i.AddressFamily == AddressFamily.InterNetwork)
                                            {
                                                ip = i;
                                                break;
                                            }
                                        }
                                        if (ip != null)
                                        {
                                            string MAC = checkOnlineGetMAC(ip, SNMPUid);
                                            // An empty or null MAC means the host did not answer
                                            // the ping or returned no MAC over SNMP.
                                            if (!String.IsNullOrEmpty(MAC))
                                            {
                                                // subKeyName is the printer's registry name, stored
                                                // as prtName.
                                                Log.Debug("FindPrinterIpAndMAC:  Adding printer {0}, IP: {1}, MAC: {2}", subKeyName, ipName, MAC);

                                                nativePrinter prt = new nativePrinter(subKeyName, ipName, ip, MAC);
                                                res.Add(prt);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the partial list is still returned.
                Log.Error("FindPrinterIpAndMAC:  Exception building list, ex: {0}", ex.Message);
            }
            finally
            {
                // Only the root key needs closing here; the subkeys are closed as soon as they
                // have been read.
                if (RegKey != null)
                {
                    RegKey.Close();
                }
            }
            return res;
        }

        /// <summary>
        /// Builds a NetworkPrinter for each local queue: from CUPS on macOS and from the Windows
        /// spooler on Windows, with an empty list on any other system. Queues with no address or a
        /// loopback address are dropped, so later steps can use the address without a null check.
        /// </summary>
        private List<NetworkPrinter> findQueues()
        {
            List<NetworkPrinter> queues = new List<NetworkPrinter>();

            if (OperatingSystem.IsMacOS())
            {
                List<PrinterDetails> cupsQueues = Cups.getCupsPrinters();

                foreach (PrinterDetails queue in cupsQueues)
                {
                    NetworkPrinter p = new NetworkPrinter();
                    // The macOS branch copies only address, name and location; driver fields stay
                    // unset.
                    p.address = queue.ipAddress;
                    p.printerName = queue.name;
                    p.location = queue.location;

                    queues.Add(p);
                }
            }
            if (OperatingSystem.IsWindows())
            {
                List<PrinterDetails> winQueues = WindowsPrinters.findWindowsPrinters(false);
                foreach (PrinterDetails queue in winQueues)
                {
                    NetworkPrinter p = new NetworkPrinter();
                    p.printerName = queue.name;
                    p.address = queue.ipAddress;
                    p.location = queue.location;
                    p.serverName = queue.serverName;
                    p.portName = queue.portName;
                    p.model = queue.model;
                    // driverName becomes an empty string when the queue has no driver information.
                    p.driverName = queue.driverInfo != null ? queue.driverInfo.name : "";
                    // mergePrts tests bit 64 of attr to decide whether to read the driver
                    // configuration.
                    p.attr = queue.attr;

                    queues.Add(p);
                }
            }
            // Removes queues with no address and queues whose address equals the loopback address.
            queues = queues.FindAll(p => p.address != null && !p.address.Equals(IPAddress.Loopback));

            return queues;
        }

        /// <summary>
        /// Runs the full scan used by probeMain and returns the result as JSON. If the run took
        /// over 30 minutes or found over 300 printers, it uploads the printers itself. When the
        /// upload succeeds the list is cleared, so the callback gets only the AD information.
        /// </summary>
        private string ProbeService()
        {
            string res = String.Empty;
            DateTime start = DateTime.Now;

            Log.Debug("Probe service started");
            try
            {
                // search locally for printers in queues
                queues = findQueues();

                if (OperatingSystem.IsWindows())
                {
                    // AD information is logged only on Windows.
                    doShowADInfo();
                }

                adapters = NetworkInterfaces.getAdapters(false);

                IPAndSubnet[] baseIPs = findIPsToPing(adapters, queues);

                doPing(baseIPs);
                physPrinters = doSNMP(pingedIP);
                resultProbe r = doAnalyze(queues, physPrinters);

                // Check if the probe has been at it more than 30 minutes or has more than 300 unregistered prints to upload
                TimeSpan delta = DateTime.Now - start;
                // A failed upload leaves only the unsent printers in r.prts. For example, with 350
                // printers and the fourth batch failing, 30 printers are already on the server and
                // 320 remain in the JSON.
                if (delta.TotalMinutes > 30 || r.prts.Count() > 300)
                {
                    Log.Debug("Probe: setServerPrinters, RunTime {0} min, count: {1} ", delta.TotalMinutes, r.prts.Count());
                    if (setServerPrinters(r))
                    {
                        // Printers already on the server are not sent again through the result
                        // callback.
                        r.prts.Clear();
                    }
                }

                res = JsonConvert.SerializeObject(r);
            }
            catch (Exception e)
            {
                Log.Debug("Probe service exception", e);
                throw;
            }

            Log.Debug("Probe service stopped");
            return res;
        }

        /// <summary>
        /// Returns true at once, without contacting the server, when the list is null or empty.
        /// Printers are taken from the front of res.prts, so after a failure the list holds only
        /// the printers that were not sent.
        /// </summary>
        private static bool setServerPrinters(resultProbe res)
        {
            if (res.prts != null && res.prts.Count() > 0)
            {
                int count = res.prts.Count();
                List<probePrinter> batch = new List<probePrinter>();

                try
                {
                    Log.Debug("Probe: setServerPrinters, uploading {0} printers", count);
                    // Upload in batches of 10. count falls by one per printer taken, so 23
                    // printers are sent as 10, 10 and 3. On the first failure the method returns
                    // false, and the printers of the failed batch are put back into res.prts.
                    do
                    {
                        for (int i = 0; i < 10 && count > 0; i++, count--)
                        {
                            // Taking index 0 and removing it keeps the list holding only printers
                            // not yet sent.
                            batch.Add(res.prts[0]);
                            res.prts.RemoveAt(0);
                        }

                        string json = JsonConvert.SerializeObject(batch);
                        // Each batch is posted as a JSON array to the printer URL with the list,
                        // activateAllQueues and failOnDuplicate query flags.
                        ServerComm.srvResponse r = ServerComm.srvComm(DefaultValues.PrinterURL + "?list&activateAllQueues=true&failOnDuplicate=true",
                            false, false, string.Empty, json, true, "POST", null, ServerComm.patchContent.JSON);
                        // Any status other than 200 OK counts as failure, including other 2xx
                        // codes.
                        if(r.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            Log.Error("Probe: setServerPrinters, Status: {0}, count: {1}", r.StatusCode, count);
                            res.prts.InsertRange(0, batch);
                            return false;
                        }
                        // Clearing the batch means the catch block puts back only the batch in
                        // flight.
                        batch.Clear();

                    } while (count > 0);
                }
                catch (Exception e)
                {
                    Log.Error("Probe: setServerPrinters, Exception {0}, count: {1}", e.Message, count);
                    res.prts.InsertRange(0, batch);
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// For each range, pings addresses from baseIP upward in groups of at most 255, with at
        /// most 512 addresses per range, and appends the replies to the pingedIP field. Progress is
        /// reported once per range and once more at the end.
        /// </summary>
        private void doPing(IPAndSubnet[] baseIPs)
        {
            Stopwatch stopWatch = new Stopwatch();
            // This local list hides the field of the same name; it holds the replies of one group
            // only.
            List<PingerReply> pingedIP = new List<PingerReply>();
            List<string> listIP = new List<string>();

            stopWatch = Stopwatch.StartNew();

            // The field is cleared so it holds only this run's replies.
            this.pingedIP.Clear();

            Log.Debug("Probe: Pinging {0} subnets", baseIPs.Length);

            for (int i = 0; i < baseIPs.Count(); i++)
            {
                Log.Info("Probe[{0}]: Address: {1} - {2}", i, baseIPs[i].baseIP, baseIPs[i].subnetSize);
            }

            for (int j = 0; j < baseIPs.Count(); j++)
            {
                IPAndSubnet baseIP = baseIPs[j];

                if (taskProgress != null)
                {
                    // Reports the index of the range about to be pinged, so the first report for
                    // three ranges is 0 of 3.
                    taskProgress.Invoke(taskID, "DISCOVERY_NETWORK", j, baseIPs.Count());
                }

                int numScannedIP = 0;
                int intIP;
                int sizeThread;
                try
                {
                    Log.Info("Probe: Pinging IpAddresses: {0} - {1}", baseIP.baseIP, baseIP.subnetSize);
                }
                catch (Exception e)
                {
                    Log.Error("Probe: {0}", e);
                }

                // Send ping to all IP-addresses using DEFAULT_TTL and DEFAULT_TIMEOUT
                sizeThread = baseIP.subnetSize > 512 ? 512 : baseIP.subnetSize;
                numScannedIP = 0;
                intIP = IPAddress.NetworkToHostOrder((int)baseIP.baseIP.Address);

                // Multiple pings at a time - but no more than 512
                while (sizeThread > 0)
                {
                    pingedIP.Clear();
                    listIP.Clear();
                    if (sizeThread > 255)
                    {
                        numScannedIP = 255;
                        sizeThread -= 255;
                    }
                    else
                    {
                        numScannedIP = sizeThread;
                        sizeThread = 0;
                    }
                    // Organize all temporal IP to send ping together

                    for (int i = 0; i < numScannedIP; i++)
                    {
                        // Converts back to the byte order the IPAddress(long) constructor expects.
                        // The mask stops sign extension: for an address ending in 200 the int is
                        // negative, and without the mask the long would be outside the valid
                        // range.
                        long l = ((IPAddress.NetworkToHostOrder(intIP) & 0xffffffff));
                        listIP.Add(new IPAddress(l).ToString());
                        intIP++;
                    }
                    // Look through all IP-addresses.
                    pingedIP = new Pinger().doPing(listIP, true, timeOut, ttl);

                    // Use the pinged IP-addresses
                    foreach (PingerReply pr in pingedIP)
                    {
                        // Each returned reply is logged and added to the field that doSNMP reads.
                        Log.Info("Probe: Active IP {0}", pr.remoteIP.ToString());

                        // Add to active IP Pool
                        this.pingedIP.Add(pr);
                    }
                }
            }

            // Make sure the progress is set to 100%
            if (taskProgress != null)
            {
                // Sends total of total so the display ends at 100% even though the loop reported
                // only index values.
                taskProgress.Invoke(taskID, "DISCOVERY_NETWORK", baseIPs.Count(), baseIPs.Count());
            }

            stopWatch.Stop();
            Log.Debug("Finished in {0}. Found {1} active IP-addresses.",
                stopWatch.Elapsed.ToString(), this.pingedIP.Count);

        }
        /// <summary>
        /// Returns null when no adapters are given. Otherwise it gathers IPv4 ranges from adapter
        /// addresses, local queue addresses, known printer addresses and, on macOS, Bonjour
        /// devices, removing duplicates with IPAndSubnet.BaseIPComparer. The array follows the
        /// set's enumeration order.
        /// </summary>
        private IPAndSubnet[] findIPsToPing(List<AdapterParams> adapters, List<NetworkPrinter> printers)
        {
            IPAndSubnet[] baseIPs = null;

            if (!adapters.Any())
            {
                Log.Error("Probe: no adaptors found, skipping ip calculation");
                return null;
            }

            HashSet<IPAndSubnet> baseIPset = new HashSet<IPAndSubnet>(new IPAndSubnet.BaseIPComparer());

            // Start by adding all the subnets on all the adapters that are in the AdapterParams list.
            foreach (AdapterParams adapter in adapters)
            {
                foreach (IPAddress a in adapter.ipV4)
                {
                    baseIPset.Add(new IPAndSubnet(a, new IPAddress(new byte[4] { 255, 255, 255, 0 })));
                }
            }

            //Get all the addresses from the list of printers.
            foreach (NetworkPrinter xp in printers)
            {
                // findQueues has removed queues without an address, so xp.address is not null
                // here.
                foreach (IPAndSubnet n in xp.address.getIPsAndSubnets())
                {
                    if (n.IP.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // A queue address without a subnet falls back to the /24 mask; one with a
                        // subnet keeps it.
                        if (n.subnet == null)
                        {
                            baseIPset.Add(new IPAndSubnet(n.IP, new IPAddress(new byte[4] { 255, 255, 255, 0 })));
                        }
                        else
                        {
                            baseIPset.Add(n);
                        }
                    }
                }
            }

            // Add Torrario server IPs/printers and scan them.. (Torrario routers found localy post home office)
            List<NetworkAddress> knownAddresses = PrinterInfoUtils.getPrinterAddresses(WSConfigInfo.nwGetUids());
            foreach (NetworkAddress prt in knownAddresses)
            {
                foreach (IPAndSubnet n in prt.getIPsAndSubnets())
                {
                    if (n.IP.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Unlike queue addresses, these are added with whatever subnet they carry,
                        // including none.
                        baseIPset.Add(n);
                    }
                }
            }
            if (OperatingSystem.IsMacOS())
            {
                // Add <device LAN ip address>
                List<IPAddress> devices = Torrario.Utilities.Bonjour.GetBonjourIPs();
                foreach (IPAddress dev in devices)
                {
                    // Bonjour device addresses also get a /24 mask.
                    baseIPset.Add(new IPAndSubnet(dev, new IPAddress(new byte[4] { 255, 255, 255, 0 })));
                }
            }

            baseIPs = baseIPset.ToArray();

            return baseIPs;
        }

        /// <summary>
        /// Returns the parsed value or null. "80" gives 80 and "-1" gives -1, so negative readings
        /// are kept for the marker checks in doSNMP; "" or "n/a" gives null.
        /// </summary>
        private int? getInt(string val)
        {
            int i;
            if (int.TryParse(val, out i))
            {
                return i;
            }
            return null;
        }
        /// <summary>
        /// Queries each pinged host over SNMP on its own background worker, allowing about 20 to
        /// run at once, and then waits up to two minutes for the rest. The replies become snmpPrt
        /// records tagged with a network resource id; scanners and devices with no model are left
        /// out.
        /// </summary>
        private List<snmpPrt> doSNMP(List<PingerReply> IPs)
        {
            Stopwatch stopWatch = new Stopwatch();
            List<snmpReply> snmpReplies = new List<snmpReply>();
            List<snmpPrt> res = new List<snmpPrt>();

            stopWatch = Stopwatch.StartNew();

            // Reset so the throttle and final wait count only the workers of this run.
            instances = 0;
            int progressStep = 1;
            int cnt = 0;
            int maxItems = IPs.Count();
            // The progress step is chosen so that about 20 updates are sent. For example, 100 IPs
            // gives progressStep = 5, so an update is sent every fifth device. Up to 20 IPs keep progressStep = 1,
            // so an update is sent for every device.
            if (maxItems > 20)
            {
                // New progress resolution with reference to the maxItems / 20. 
                // Needed for bigger printing environments. Progress will count up with number of printers found
                progressStep = maxItems / 20;

            }

            Log.Info("Probe: TestingDevices for SNMP: {0}", maxItems);

            // The loop runs on the calling thread and only starts workers; the SNMP queries happen
            // on the pool.
            for (int i = 0; i < maxItems; i++)
            {
                // Start the searching for devices using Threads
                PingerReply pr = IPs[i];

                // Count every X devices (which is 1 if the printers are below 20) so gui is updated.
                if (taskProgress != null && i % progressStep == 0)
                {
                    // Reports i + 1 so the first device shows as 1 of maxItems.
                    taskProgress.Invoke(taskID, "IDENTIFY_DEVICES", i + 1, maxItems);
                    cnt = i + 1;
                }

                // Now look for a printer on the pingable ip-address
                Log.Debug("Trying SNMP IP: {0}", pr.remoteIP.ToString());

                PixBackgroundWorker _bw = new PixBackgroundWorker(probeThreadPool);
                _bw.DoWork += (sender, eventArgs) =>
                {
                    // The reply is read from the worker argument given to RunWorkerAsync, not from
                    // the loop variable.
                    PingerReply pr = (PingerReply)eventArgs.Argument;

                    string sPr = pr.remoteIP.ToString();

                    // The result is set first so the reply is returned even if the worker stops
                    // early below.
                    eventArgs.Result = pr;

                    Log.Debug("Testing SNMP IP: {0}, inst: {1}", sPr, instances);

                    Dictionary<string, string> res;
                    DeviceQuery dq = new DeviceQuery(pr.remoteIP, string.Empty, 161, 2000, 2, SNMPuid);

                    // Check if printer
                    res = dq.doDeviceQuery("ISPRINTER");
                    // Only an explicit "false" stops the query; a missing key or any other value
                    // goes on to discovery.
                    if (res.ContainsKey(CollectData.ISPRINTER.ToString()))
                    {
                        if (res[CollectData.ISPRINTER.ToString()] == "false")
                        {
                            Log.Info("SNMP: No entries for Printer MIB, IP: {0}", sPr);
                            return;
                        }
                    }

                    // Try to find all data from the printer.
                    // MAC, StatusMonitor, Credit Card, Display...
                    res = dq.doDeviceQuery("DISCOVER");
                    // Workers run in parallel on the thread pool, so every append to snmpReplies must
                    // take this lock.
                    lock(snmpReplies)
                    {
                        snmpReply r = new snmpReply(pr, res);
                        snmpReplies.Add(r);
                    }
                };
                _bw.RunWorkerCompleted += (sender, e) =>
                {
                    lock (@lock)
                    {
                        // console written number of instances.
                        instances--;
                    }
                };

                // wait for instances to finish
                lock (@lock)
                {
                    instances += 1;
                }
                _bw.RunWorkerAsync(pr);
                // Polls every 10 ms until 20 or fewer workers remain, which keeps the number in
                // flight to about 20.
                while (instances > 20)
                {
                    Thread.Sleep(10);
                }
            }

            DateTime time = DateTime.Now;
            TimeSpan to = new TimeSpan(0, 2, 0);
            // Wait at most two minutes for the remaining workers to finish. Replies that arrive
            // after this limit are not in snmpReplies when the printer list below is built.
            while (instances > 0 && (DateTime.Now - time) < to)
            {
                Thread.Sleep(100);
            }

            // cnt records the last reported position. If the final index was not a multiple of
            // progressStep, one closing 100% update is sent here.
            if (taskProgress != null && cnt < maxItems)
            {
                taskProgress.Invoke(taskID, "IDENTIFY_DEVICES", maxItems, maxItems);
            }

            // Map the local adapter IPs to the resource ids of known networks.
            Dictionary<IPAddress, string> idMap = new Dictionary<IPAddress, string>();
            List<AdapterParams> localAdapters = NetworkInterfaces.getAdapters(false);
            foreach (AdapterParams adapter in localAdapters)
            {
                IPAddress ip = adapter.ipV4.First();
                // Use MAC address to find the correct network id of the existing network-interface on the vendor
                string netId = WSConfigInfo.nwFind(adapter.mac);
                if (!string.IsNullOrEmpty(netId))
                {
                    // We know this network - get the resourceId
                    idMap[ip] = DefaultValues.getResourceID(netId);
                }
            }

            // Now make printer list. 
            List<snmpReply> replies;
            // Workers still running after the two-minute limit may keep adding replies, so the
            // list is copied under the lock before it is walked.
            lock (snmpReplies)
            {
                replies = new List<snmpReply>(snmpReplies);
            }
            foreach (snmpReply r1 in replies)
            {
                snmpPrt p = new snmpPrt();

                p.IP = r1.pingReply.remoteIP.ToString();

                // The local IP is the adapter address that received the ping reply, which ties the
                // device to a network.
                if (idMap.ContainsKey(r1.pingReply.localIP))
                {
                    p.networkId = idMap[r1.pingReply.localIP];
                }
                else
                {
                    p.networkId = string.Empty;
                }

                // realIP is the address mergePrts compares with queue addresses and later uses as
                // the printer address.
                p.realIP = NetworkAddress.Parse(p.IP, false);

                try
                {
                    // Keys that do not match a case, and do not contain PRINTER_PDL, are ignored.
                    foreach (KeyValuePair<string, string> entry in r1.res)
                    {
                        switch (entry.Key)
                        {
                            case "PRINTER_STATUS":
                                p.printerStatus = entry.Value;
                                break;
                            case "PRINTER_ERRORS":
                                p.printerErrors = entry.Value;
                                break;
                            case "MARKER_CYAN":
                                p.markerCyan = getInt(entry.Value);
                                break;
                            case "MARKER_MANGENTA":
                                p.markerMagenta = getInt(entry.Value);
                                break;
                            case "MARKER_YELLOW":
                                p.markerYellow = getInt(entry.Value);
                                break;
                            case "MARKER_BLACK":
                                p.markerBlack = getInt(entry.Value);
                                break;
                            // DUPLEX_SHEETS sets duplexSupport either way, and PRINTER_DUPLEX
                            // overrides it when its value parses as a bool, so whichever key is
                            // enumerated last decides.
                            case "DUPLEX_SHEETS":
                                p.duplexSheets = getInt(entry.Value);

                                // Duplex printing was not enabled for 1.12.4 trough the SNMP. 
                                // Boolean duplex flag will be enabled if there is a number related to duplex print.

                                if (p.duplexSheets != null && p.duplexSheets > 0)
                                {
                                    p.duplexSupport = true;
                                }
                                else
                                {
                                    p.duplexSupport = false;
                                }
                                break;
                            case "SIMPLEX_SHEETS":
                                p.simplexSheets = getInt(entry.Value);
                                break;
                            case "TOTAL_SHEETS":
                                p.totalSheets = getInt(entry.Value);
                                break;
                            // This only turns colour on; the marker checks after the loop can
                            // still change it.
                            case "COLOR_IMPRESSIONS":
                                p.colorImpression = getInt(entry.Value);

                                // Color printing does not seem to be enabled via SNMP. 
                                // Boolean color flag will be enabled if there is a number related to color.

                                if (p.colorImpression != null && p.colorImpression > 0)
                                {
                                    p.colorSupport = true;
                                }
                                break;
                            case "MONO_IMPRESSIONS":
                                p.monoImpression = getInt(entry.Value);
                                break;
                            case "TOTAL_IMPRESSIONS":
                                p.totalImpression = getInt(entry.Value);
                                break;
                            case "PRINTER_MAC_ADDRESS":
                                p.MAC = entry.Value;
                                break;
                            case "PRINTER_MODEL":
                                p.model = entry.Value;
                                break;
                            case "PRINTER_NAME":
                                p.name = entry.Value;
                                break;
                            case "PRINTER_VENDOR":
                                // Set/override the vendor, if it was not found by the registry.
                                p.vendor = entry.Value;
                                break;
                            case "PRINTER_SERIALNO":
                                p.SN = entry.Value;
                                break;
                            case "PRINTER_IEEE1284":
                                p.ieee1284 = entry.Value;
                                break;
                            case "PRINTER_LOCATION":
                                p.location = entry.Value;
                                break;
                            case "PRINTER_DUPLEX":
                                bool duplex = false;
                                if (bool.TryParse(entry.Value, out duplex))
                                {
                                    p.duplexSupport = duplex;
                                }
                                break;
                            // A value matching none of the three names leaves the default IS in
                            // place.
                            case "IPP_SUPPORTED":
                                if (entry.Value == ippSupported.IS.ToString()) { p.ippSupport = ippSupported.IS; break; }
                                if (entry.Value == ippSupported.PROTOCOLS.ToString()) { p.ippSupport = ippSupported.PROTOCOLS; break; }
                                if (entry.Value == ippSupported.CATEGORY.ToString()) { p.ippSupport = ippSupported.CATEGORY; break; }
                                break;
                            case "IPP_PRINTER_ATTRIBUTES":
                                p.ippPrinterAttributes = entry.Value;
                                break;
                            default:
                                // Every key containing PRINTER_PDL adds its value, so a device can
                                // list several PDLs.
                                if (entry.Key.Contains("PRINTER_PDL"))
                                {
                                    p.PDLs.Add(entry.Value);
                                }
                                break;

                        }
                    }

                    //
                    // Data collected - do some business logic analysis

                    // Color/no color check for pure non-color printers on spec:
                    // Mac(no markers) - Xerox 6022 (markers black 80%, and mag/cyan/yell = -1)
                    if (p.markerBlack != null && p.markerBlack >= 0)
                    {
                        p.colorSupport = false;
                    }
                    if ((p.markerCyan != null && p.markerCyan >= 0) ||
                        (p.markerMagenta != null && p.markerMagenta >= 0) ||
                        (p.markerYellow != null && p.markerYellow >= 0))
                    {
                        p.colorSupport = true;
                    }
                }
                catch (Exception ex)
                {
                    // The fields set before the exception are kept, and the device is still judged
                    // by the checks below.
                    Log.Error("Probe: Exception in SNMP", ex.Message);
                }

                // If this device is a scanner we do not want to add it to the list.
                if (!String.IsNullOrEmpty(p.ieee1284) && p.ieee1284.IndexOf("CLS:SCANNER", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Log.Debug("Scanner found. IP:{0}, name: {1}", p.IP, p.name);
                }
                else if (!string.IsNullOrEmpty(p.model))
                {
                    res.Add(p);
                }
            }

            stopWatch.Stop();
            Log.Debug("Finished in {0}. Found {1} active IP-addresses.",
                stopWatch.Elapsed.ToString(), res.Count);


            // List SNMP printer list
            foreach (snmpPrt p in res)
            {
                Log.Info("SNMP probe: prt: IP: {0}, model: {1}, loc: {2}, MAC: {3}, SN: {4}, Vendor: {5}",
                    p.IP, p.model, p.location, p.MAC, p.SN, p.vendor);
            }

            return res;
        }

        /// <summary>
        /// Builds one probePrinter per local queue with placeholder values: an empty MAC, no
        /// address, counters at 0, colour and duplex on, status "3" and errors "0". Manufacturer,
        /// hardware id and PDL come from the spooler. A queue whose driver is known to the OS also
        /// gets a probeQueue with its driver key and configuration.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private List<probePrinter> makeProbeUSBPrts(List<PrinterDetails> queues)
        {
            List<probePrinter> p = new List<probePrinter>();

            foreach (PrinterDetails queue in queues)
            {
                probePrinter prt = new probePrinter();

                // An empty PhysicalAddress prints as an empty string, not as "000000000000".
                prt.MACaddress = new PhysicalAddress(new byte[] { }); ;
                prt.serialNumber = string.Empty;

                // Get manufacturer and hardwareID and pdl
                string mfg;
                string driver;
                string hardwareID;
                string pdl;
                WinSpool.getPrinterDrvMfg(queue.name, out mfg, out driver, out hardwareID, out pdl);

                // The model is the driver name when there is one, otherwise the queue name.
                prt.model = queue.driverInfo != null ? queue.driverInfo.name : queue.name;
                if (pdl != null)
                {
                    prt.availablePDLs.Add(pdl);
                }
                prt.printerName = queue.name;
                prt.manufacturer = mfg;
                prt.address = null;       // Local printer
                prt.IEEE1284 = string.Empty;
                prt.hardwareId = hardwareID;
                prt.colorSupport = true;  // we do not know. All local are color capable..
                prt.duplexSupport = true;
                prt.printerStatus = "3";
                prt.printerErrors = "0";

                prt.markerBlack = 0;
                prt.markerCyan = 0;
                prt.markerMagenta = 0;
                prt.markerYellow = 0;
                prt.duplexSheets = 0;
                prt.simplexSheets = 0;
                prt.totalSheets = 0;
                prt.colorImpression = 0;
                prt.monoImpression = 0;
                prt.totalImpression = 0;

                if (!string.IsNullOrEmpty(queue.location))
                {
                    prt.location = queue.location;
                }

                // If we have a driver, use the drivername, profile with config and driver file. No printer make program.
                if (queue.driverInfo != null)
                {
                    prt.driverName = queue.driverInfo.name;

                    probeQueue probeQueue = new probeQueue();
                    probeQueue.name = queue.name;

                    // When the OS has no entry for this driver, no probeQueue is added, even
                    // though driverName is set.
                    DriverInfo driverInfo = PrinterInfoUtils.getDriverInfoOS(queue.driverInfo.name);
                    if (driverInfo != null)
                    {
                        probeQueue.driverkey.name = driverInfo.name;
                        probeQueue.driverkey.os = probeOS;
                        probeQueue.driverkey.driverpath = driverInfo.driverpath;
                        probeQueue.driverkey.version = driverInfo.version;
                        // Replaces the default "xxx", so a skipped hash is sent as null.
                        probeQueue.driverkey.sha256Hash = null;
                        // The last backslash-separated part is the driver file name. StartsWith is
                        // case-sensitive here, so only names beginning with lower-case "prn" skip
                        // hashing.
                        if (!string.IsNullOrEmpty(probeQueue.driverkey.driverpath) &&
                            (!probeQueue.driverkey.driverpath.Split(new string[] { "\\" }, StringSplitOptions.None).Last().StartsWith("prn")))
                        {
                            // PRN files are no longer in use. They may exist as a windows printer-driver 
                            // but makes not printFile and the hash is not used - so WebService is not harvested.
                            probeQueue.driverkey.sha256Hash = UploadDriverWinNew.getHash(probeQueue.driverkey.driverpath);
                        }
                        // The configuration is read using the queue name, driver name, driver file
                        // name and version.
                        probeQueue.configuration = DriverProfiler.getPrinterConfiguration(probeQueue.name,
                                                driverInfo.name, Path.GetFileName(driverInfo.driverpath), probeQueue.driverkey.version);
                        prt.queues.Add(probeQueue);
                    }
                }
                p.Add(prt);
            }
            return p;
        }
        /// <summary>
        /// Creates one probePrinter per SNMP device and attaches every unclaimed queue whose
        /// address equals the device's realIP. A queue is claimed by clearing its printerName,
        /// which changes the NetworkPrinter objects passed in. Queues left unclaimed then become
        /// printers of their own, each gathering the other unclaimed queues at the same address.
        /// </summary>
        private List<probePrinter> mergePrts(List<NetworkPrinter> queues, List<snmpPrt> physPrinters)
        {
            List<probePrinter> res = new List<probePrinter>();


            foreach (snmpPrt p in physPrinters)
            {
                probePrinter prt = new probePrinter();

                // A MAC string longer than 10 characters, such as "001122334455", is parsed; a
                // null or shorter value becomes six zero bytes.
                if (p.MAC != null && p.MAC.Length > 10)
                {
                    prt.MACaddress = PhysicalAddress.Parse(p.MAC);
                }
                else
                {
                    prt.MACaddress = new PhysicalAddress(new byte[6] { 0, 0, 0, 0, 0, 0 });
                }

                prt.serialNumber = p.SN;

                if (p.PDLs != null)
                {
                    foreach (string pdl in p.PDLs)
                    {
                        prt.availablePDLs.Add(pdl);
                    }
                }

                prt.model = p.model;
                // A missing p.name counts as empty. If it is empty, the model is used
                // instead, and if that is also empty, a name is built from the IP and, when known,
                // the vendor.
                prt.printerName = p.name != null ? p.name.Trim() : string.Empty;
                if (string.IsNullOrEmpty(prt.printerName))
                {
                    // doSNMP keeps only devices with a non-empty model, so this empty check
                    // matters only for a model made of spaces. For example, name " " and model "
                    // " give "Printer at" followed by realIP, plus the vendor in parentheses when
                    // known.
                    prt.printerName = p.model.Trim();
                }
                if (string.IsNullOrEmpty(prt.printerName))
                {
                    prt.printerName = string.Format("Printer at {0}", p.realIP.ToString(true));
                    if (!string.IsNullOrEmpty(p.vendor))
                    {
                        prt.printerName += string.Format(" ({0})", p.vendor);
                    }
                }
                // An empty manufacturer here is filled later by doAnalyze with an SNMP vendor
                // query.
                prt.manufacturer = p.vendor;
                prt.address = p.realIP;
                prt.IEEE1284 = p.ieee1284;
                prt.colorSupport = p.colorSupport;
                prt.duplexSupport = p.duplexSupport;
                // Extra probe functionality
                prt.printerStatus = p.printerStatus;
                prt.printerErrors = p.printerErrors;
                prt.markerBlack = p.markerBlack;
                prt.markerCyan = p.markerCyan;
                prt.markerMagenta = p.markerMagenta;
                prt.markerYellow = p.markerYellow;
                prt.duplexSheets = p.duplexSheets;
                prt.simplexSheets = p.simplexSheets;
                prt.totalSheets = p.totalSheets;
                prt.colorImpression = p.colorImpression;
                prt.monoImpression = p.monoImpression;
                prt.totalImpression = p.totalImpression;
                // Check results
                prt.pollStatus = p.pollStatus;
                // IPP High Endpoint
                prt.ippPrinterAttributes = p.ippPrinterAttributes;
                prt.ippSupport = p.ippSupport;
                // Torrario Network Id (resourceId)
                // Not used to find window queue on network - use the IP instead

                if (string.IsNullOrEmpty(prt.location))
                {
                    prt.location = p.location;
                }

                prt.networkUid = p.networkId;


                if (OperatingSystem.IsMacOS())
                {
                    // Where is evaluated lazily, so a queue claimed earlier in this pass is
                    // skipped when reached.
                    IEnumerable<NetworkPrinter> q = queues.Where(qx => !string.IsNullOrEmpty(qx.printerName));
                    foreach (NetworkPrinter queue in q)
                    {
                        // findQueues has already removed queues without an address, so Equals is
                        // called on a real value.
                        if (queue.address.Equals(p.realIP))
                        {
                            probeQueue probeQueue = new probeQueue();
                            probeQueue.name = queue.printerName;
                            probeQueue.driverkey = null;
                            probeQueue.configuration = DriverProfiler.getMacPrinterConfiguration(probeQueue.name);

                            // Clearing the name claims the queue so it is not attached to another
                            // device or output again by the second loop.
                            queue.printerName = string.Empty;
                            prt.queues.Add(probeQueue);
                        }
                    }
                }
                if (OperatingSystem.IsWindows())
                {
                    IEnumerable<NetworkPrinter> q = queues.Where(qx => !string.IsNullOrEmpty(qx.printerName));
                    foreach (NetworkPrinter queue in q)
                    {
                        if (queue.address != null && queue.address.Equals(p.realIP))
                        {
                            probeQueue probeQueue = new probeQueue();
                            probeQueue.name = queue.printerName;
                            // The queue is claimed before the driver lookup, so it stays claimed
                            // even when the driver is not found.
                            queue.printerName = string.Empty;
                            DriverInfo driverInfo = PrinterInfoUtils.getDriverInfoOS(queue.driverName);
                            // If the OS has no entry for the driver, the probeQueue keeps its
                            // default driver key, including the "xxx" hash.
                            if (driverInfo != null)
                            {
                                probeQueue.driverkey.name = driverInfo.name;
                                probeQueue.driverkey.os = probeOS;
                                probeQueue.driverkey.driverpath = driverInfo.driverpath;
                                probeQueue.driverkey.version = driverInfo.version;
                                probeQueue.driverkey.sha256Hash = null;
                                if (!string.IsNullOrEmpty(probeQueue.driverkey.driverpath) && 
                                    (!probeQueue.driverkey.driverpath.Split(new string[] { "\\" }, StringSplitOptions.None).Last().StartsWith("prn")))
                                {
                                    // PRN files are no longer in use. They may exist as a windows printer-driver 
                                    // but makes not printFile and the hash is not used - so WebService is not harvested.
                                    probeQueue.driverkey.sha256Hash = UploadDriverWinNew.getHash(probeQueue.driverkey.driverpath);
                                }
                                // The configuration is read only when bit 64 of the queue's attr
                                // is set; otherwise it stays an empty string.
                                if ((queue.attr & 64) != 0)
                                {
                                    probeQueue.configuration = DriverProfiler.getPrinterConfiguration(probeQueue.name,
                                        queue.driverName, Path.GetFileName(driverInfo.driverpath), probeQueue.driverkey.version);
                                }
                            }

                            prt.queues.Add(probeQueue);
                        }
                    }
                }
                res.Add(prt);
            }

            // Probe queues that did not get a local scan of IP and MAC - native IP printers
            IEnumerable<NetworkPrinter> q1 = queues.Where(qx => !string.IsNullOrEmpty(qx.printerName));
            foreach (NetworkPrinter queue in q1)
            {
                probePrinter p = new probePrinter();

                // The zero MAC lets probeMainWS recognise and drop these queue-only entries.
                p.MACaddress = new PhysicalAddress(new byte[6] { 0, 0, 0, 0, 0, 0 });
                p.serialNumber = string.Empty;
                p.model = queue.model;
                p.printerName = queue.printerName;
                p.address = queue.address;
                p.manufacturer = queue.manufacturer;
                p.location = queue.location;
                p.IEEE1284 = string.Empty;
                // Nulls mark values that were not measured, since no SNMP data exists for these
                // queues.
                p.colorSupport = null;
                p.duplexSupport = null;
                // Extra probe functionality
                p.printerStatus = null;
                p.printerErrors = null;
                p.markerBlack = null;
                p.markerCyan = null;
                p.markerMagenta = null;
                p.markerYellow = null;
                p.duplexSheets = null;
                p.simplexSheets = null;
                p.totalSheets = null;
                p.colorImpression = null;
                p.monoImpression = null;
                p.totalImpression = null;
                // Check results
                p.pollStatus = string.Empty;
                // Torrario Network Id (resourceId)
                // Not used to find window queue on network - use the IP instead
                p.networkUid = string.Empty;

                if (OperatingSystem.IsMacOS())
                {
                    // we need to find the queues a IP printers
                    IEnumerable<NetworkPrinter> q = queues.Where(qy => !string.IsNullOrEmpty(qy.printerName));
                    foreach (NetworkPrinter sameQueue in q)
                    {
                        // The outer queue matches its own address, so it claims itself here as the
                        // first probeQueue.
                        if (sameQueue.address.Equals(p.address))
                        {
                            probeQueue probeQueue = new probeQueue();
                            probeQueue.name = sameQueue.printerName;
                            probeQueue.driverkey = null;
                            probeQueue.configuration = DriverProfiler.getMacPrinterConfiguration(probeQueue.name);

                            sameQueue.printerName = string.Empty;
                            p.queues.Add(probeQueue);
                        }
                    }
                }
                // On systems other than macOS and Windows no queues are attached, but findQueues
                // returns none there.
                if (OperatingSystem.IsWindows())
                {
                    IEnumerable<NetworkPrinter> q = queues.Where(qy => !string.IsNullOrEmpty(qy.printerName));
                    foreach (NetworkPrinter sameQueue in q)
                    {
                        if (sameQueue.address != null && sameQueue.address.Equals(p.address))
                        {
                            probeQueue probeQueue = new probeQueue();
                            probeQueue.name = sameQueue.printerName;
                            sameQueue.printerName = string.Empty;
                            DriverInfo driverInfo = PrinterInfoUtils.getDriverInfoOS(sameQueue.driverName);
                            if (driverInfo != null)
                            {
                                probeQueue.driverkey.name = driverInfo.name;
                                probeQueue.driverkey.os = probeOS;
                                probeQueue.driverkey.driverpath = driverInfo.driverpath;
                                probeQueue.driverkey.version = driverInfo.version;
                                probeQueue.driverkey.sha256Hash = null;
                                if (!string.IsNullOrEmpty(probeQueue.driverkey.driverpath) &&
                                    (!probeQueue.driverkey.driverpath.Split(new string[] { "\\" }, StringSplitOptions.None).Last().StartsWith("prn")))
                                {
                                    // PRN files are no longer in use. They may exist as a windows printer-driver 
                                    // but makes not printFile and the hash is not used - so WebService is not harvested.
                                    probeQueue.driverkey.sha256Hash = UploadDriverWinNew.getHash(probeQueue.driverkey.driverpath);
                                }
                                // Same bit 64 test as for SNMP devices: only such queues get a
                                // configuration.
                                if ((sameQueue.attr & 64) != 0)
                                {
                                    probeQueue.configuration = DriverProfiler.getPrinterConfiguration(probeQueue.name,
                                        sameQueue.driverName, Path.GetFileName(driverInfo.driverpath), probeQueue.driverkey.version);
                                }

                            }
                            p.queues.Add(probeQueue);
                        }
                    }
                }
                res.Add(p);
            }

            return res;
        }
        /// <summary>
        /// Merges queues and SNMP devices, drops entries without an address, looks up each missing
        /// manufacturer with a blocking SNMP vendor query, and sets the same homeOffice flag on
        /// every printer. The result carries the ad field as its AD list.
        /// </summary>
        private resultProbe doAnalyze(List<NetworkPrinter> queues, List<snmpPrt> physPrinters)
        {
            Log.Debug("Probe: Before merge, q:{0}, p:{1}", queues.Count(), physPrinters.Count());
            List<probePrinter> prts = mergePrts(queues, physPrinters);
            Log.Debug("Probe: After merge, p:{0}", prts.Count());

            // Entries with a null address cannot be queried or matched, so they are dropped before
            // the vendor lookup.
            prts = prts.FindAll(p => p.address != null);
            Log.Debug("Probe: After address check, p:{0}", prts.Count());

            // Check for home office printers - added to list to harvest
            string homeOfficeResourceID = WSConfigInfo.nwHomeOffice();
            foreach (probePrinter prt in prts)
            {
                if (string.IsNullOrEmpty(prt.manufacturer))
                {
                    Log.Debug("Probe: Looking for vendor of IP: {0}", prt.address.ToString(false));
                    // Queries run one printer at a time, so each printer without a vendor adds
                    // SNMP wait time to the run.
                    DeviceQuery dq = new DeviceQuery(IPAddress.Parse(prt.address.ToString(false)), string.Empty, 161, 2000, 3, SNMPuid);
                    prt.manufacturer = dq.doFindVendor();
                }
                Log.Info("probe: prt: IP: {0}, name: {1}, model: {2}, loc: {3}, MAC: {4}, SN: {5}, vendor: {6}, queues: {7}", prt.address.ToString(false),
                    prt.printerName, prt.model, prt.location, prt.MACaddress, prt.serialNumber, prt.manufacturer, prt.queues.Count());

                // The flag depends only on the configured home office id, so every printer gets
                // the same value.
                prt.homeOffice = !string.IsNullOrEmpty(homeOfficeResourceID);
            }

            resultProbe result = new resultProbe();
            result.ads = ad;
            result.prts = prts;

            return result;
        }

        /// <summary>
        /// Raw per-device data read in doSNMP before it becomes a probePrinter. Counters stay null
        /// when their key is missing or not a number, pollStatus starts as "OK", and ippSupport
        /// starts as IS when no IPP key is returned.
        /// </summary>
        private class snmpPrt
        {
            public string IP;
            public string networkId;
            public NetworkAddress realIP;
            public string MAC;
            public string model;
            public string vendor;
            public string name;
            public string location;
            public string SN;
            public string ieee1284;
            public List<string> PDLs = new List<string>();
            public bool? colorSupport = null;
            public bool? duplexSupport = null;
            public string printerStatus = null;
            public string printerErrors = null;
            public int? markerCyan = null;
            public int? markerYellow = null;
            public int? markerBlack = null;
            public int? markerMagenta = null;
            public int? duplexSheets = null;
            public int? simplexSheets = null;
            public int? totalSheets = null;
            public int? monoImpression = null;
            public int? colorImpression = null;
            public int? totalImpression = null;
            public string pollStatus = "OK";
            public string ippPrinterAttributes = null;
            public ippSupported ippSupport = ippSupported.IS;
        }

        /// <summary>
        /// Driver identity sent with each queue. The defaults, including the "xxx" hash and a null
        /// name, stay in place when the OS has no entry for the driver.
        /// </summary>
        [JsonObject]
        public class probeDriverKey
        {
            public string name;
            public string os = string.Empty;
            public string version = "0.0.0.0";
            public string driverpath = string.Empty;
            public string sha256Hash = "xxx";
        }

        /// <summary>
        /// One local queue attached to a printer; on macOS driverkey is set to null and only the
        /// configuration is filled.
        /// </summary>
        [JsonObject]
        public class probeQueue
        {
            public string name = string.Empty;
            public probeDriverKey driverkey = new probeDriverKey();
            public string configuration = string.Empty;
        }

        /// <summary>
        /// A printer as returned to the caller: the NetworkPrinter fields plus the local queues
        /// that print to it.
        /// </summary>
        [JsonObject]
        public class probePrinter : NetworkPrinter
        {
            public List<probeQueue> queues = new List<probeQueue>();
        }

        /// <summary>
        /// Shape of the JSON result; doAnalyze replaces ads with the ad field, which may be null.
        /// </summary>
        [JsonObject]
        public class resultProbe
        {
            public List<AdsInfo> ads = new List<AdsInfo>();
            public List<probePrinter> prts = new List<probePrinter>();
        }

        /// <summary>
        /// A registry printer reached through a TCP/IP port: ipAddr is the HostName string from the
        /// port, address is its first IPv4 address, and MAC is the value read over SNMP.
        /// </summary>
        private class nativePrinter
        {
            public string prtName;
            public string ipAddr;
            public IPAddress address;
            public string MAC;

            public nativePrinter(string _name, string _ip, IPAddress _addr, string _MAC)
            {
                prtName = _name;
                ipAddr = _ip;
                address = _addr;
                MAC = _MAC;
            }
        }

        /// <summary>
        /// Pairs a ping reply, which carries the remote and local IP, with the key/value data
        /// returned by the DISCOVER query.
        /// </summary>
        private class snmpReply
        {
            public PingerReply pingReply;
            public Dictionary<string, string> res;

            public snmpReply(PingerReply _pingReply, Dictionary<string, string> _res)
            {
                pingReply = _pingReply;
                res = _res;
            }
        }
    }
}
