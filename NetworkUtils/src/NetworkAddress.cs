/*
 * Collects the IP addresses and hostnames known for one network peer and compares peers by them.
 * Parse classifies a text address with Uri.CheckHostName. It then adds the text as an address
 * literal, stores it as a hostname, or resolves it through updateIPs. updateIPs uses MacDNS and
 * Bonjour on macOS and Dns.GetHostAddresses on Windows, and adds every IPv4 and IPv6 result plus
 * the resolved name. Equals treats two instances as equal when they share an IP, or when they
 * share a hostname, but hostnames count only if one side has no IP. parseIPWithPorts is a separate
 * static helper that splits $$-tagged strings into a host and print settings.
 */
using Torrario.Utilities;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web;

namespace NetworkUtils
{
    public class NetworkAddress
    {
        /// <summary>
        /// Uses the default comparer, so membership is by object reference: the same address added
        /// twice as two IPAndSubnet objects is kept twice.
        /// </summary>
        private HashSet<IPAndSubnet> _IPs = new HashSet<IPAndSubnet>();
        /// <summary>
        /// addHost keeps this list free of duplicates, and ToString uses its first entry.
        /// </summary>
        private List<string> _hostnames = new List<string>();

        public IPAddress[] getIPs()
        {
            // Returns a new array holding just the addresses, in the set's enumeration order; the
            // subnet data is dropped.
            return Array.ConvertAll(_IPs.ToArray(), item => item.IP);
        }

        public IPAndSubnet[] getIPsAndSubnets()
        {
            return _IPs.ToArray();
        }

        public string[] getHosts()
        {
            return _hostnames.ToArray();
        }

        /// <summary>
        /// Add IP address and subnet to object
        /// </summary>
        /// <param name="IP"></param>
        public void addIPAndSubnet(IPAndSubnet IP)
        {
            // Null is rejected here because ToString and getIPs read the IP of every entry in the
            // set.
            if (IP == null)
                throw new Exception("NetworkAddress: IP is null");
            _IPs.Add(IP);
        }

        /// <summary>
        /// Add IP address to object
        /// </summary>
        /// <param name="IP"></param>
        public void addIP(IPAddress IP)
        {
            addIPAndSubnet(new IPAndSubnet(IP));
        }

        /// <summary>
        /// Add multiple IP addresses to object
        /// </summary>
        /// <param name="IP"></param>
        public void addIP(IPAddress[] IPs)
        {
            foreach (IPAddress ip in IPs)
                addIPAndSubnet(new IPAndSubnet(ip));
        }

        /// <summary>
        /// Add IP address (string representation or hostname) to object
        /// </summary>
        /// <param name="IP"></param>
        public void addIP(string IP)
        {
            // The wrapper converts implicitly to its IPAddress, so this calls addIP(IPAddress),
            // which wraps it again. The string goes through IPAddress.Parse, so a hostname throws
            // FormatException here instead of being resolved.
            addIP(new IPAndSubnet(IP));
        }

        /// <summary>
        /// Add hostname to object
        /// </summary>
        /// <param name="host"></param>
        public void addHost(string host)
        {
            // Only add hostname if it hasn't already been added
            if (!_hostnames.Contains(host))
                _hostnames.Add(host);
        }

        public virtual string ToString(bool preferHostname = false)
        {
            string ip = "";

            foreach (IPAndSubnet IPandSubnet in _IPs)
            {
                IPAddress i = (IPAddress)IPandSubnet;
                if (i.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = i.ToString();
                    // Breaking here makes any IPv4 address take precedence over IPv6 addresses,
                    // whatever order they appear in.
                    break;
                }
                else if (i.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ip = i.ToString();
                }
            }

            string host = _hostnames.Count > 0 ? _hostnames[0] : String.Empty;

            if (preferHostname && !String.IsNullOrEmpty(host))
                return host;
            if (!preferHostname && !String.IsNullOrEmpty(ip))
                return ip;
            if (!String.IsNullOrEmpty(ip))
                return ip;
            if (!String.IsNullOrEmpty(host))
                return host;
            return "Empty";
        }

        public NetworkAddress()
        {

        }
        /// <summary>
        /// The string must be an address literal, because it goes through IPAddress.Parse;
        /// hostnames need Parse instead.
        /// </summary>
        public NetworkAddress(string IP)
        {
            addIP(new IPAndSubnet(IP));
        }
        public NetworkAddress(string[] IPs)
        {
            foreach(string ip in IPs)
            addIP(new IPAndSubnet(ip));
        }
        /// <summary>
        /// The IPAddress byte-array constructor accepts only 4 or 16 bytes and throws
        /// ArgumentException for other lengths.
        /// </summary>
        public NetworkAddress(byte[] IP)
        {
            addIP(new IPAndSubnet(IP));
        }
        public NetworkAddress(byte[][] IPs)
        {
            foreach(byte[] ip in IPs)
                addIP(new IPAndSubnet(ip));
        }
        public NetworkAddress(IPAddress IP)
        {
            addIP(new IPAndSubnet(IP));
        }
        public NetworkAddress(IPAddress[] IPs)
        {
            foreach(IPAddress ip in IPs)
                addIP(new IPAndSubnet(ip));
        }

        public NetworkAddress Merge(NetworkAddress other)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// When both sides have at least one IP, the addresses alone decide the result: true on any
        /// shared address, and hostnames are never consulted. Hostnames are compared only when
        /// either side has no IP, and they use ordinal, case-sensitive string equality. Two empty
        /// instances compare unequal.
        /// </summary>
        public bool Equals(NetworkAddress address)
        {
            if (address == null)
                return false;

            // Compare IP & Subnet
            if (getIPs().Count() > 0 && address.getIPs().Count() > 0)
            {
                foreach (var myIP in getIPs())
                {
                    foreach (var yourIP in address.getIPs())
                    {
                        if (myIP.Equals(yourIP))
                            return true;
                    }
                }

                return false;
            }

            // Compare Hostnames
            if (getHosts().Count() > 0 && address.getHosts().Count() > 0)
            {
                foreach (var myhost in getHosts())
                {
                    foreach (var yourhost in address.getHosts())
                    {
                        if (myhost.Equals(yourhost))
                            return true;
                    }
                }
            }

            return false;
        }

        public bool Equals(string IP)
        {
            if (String.IsNullOrEmpty(IP))
                return false;
            // A hostname string makes the constructor throw FormatException, because it parses an
            // address literal; only null or empty input returns false.
            return Equals(new NetworkAddress(IP));
        }

        public bool Equals(byte[] IP)
        {
            // Throws for a null array or one that is not 4 or 16 bytes long, through the IPAddress
            // constructor.
            return Equals(new NetworkAddress(IP));
        }

        public bool Equals(IPAddress IP)
        {
            return Equals(new NetworkAddress(IP));
        }


        /// <summary>
        /// Parse a string which can be parsed as an IP, Hostnmae or multicast hostname into a NetworkAddress
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static NetworkAddress Parse(string address, bool lastTry = false)
        {
            // Errors are logged and swallowed throughout, so the caller gets an instance instead
            // of an exception, possibly with no IPs or hosts.
            NetworkAddress addr = new NetworkAddress();

            // We need to handle this
            // 10.0.0.22
            // OfficeJet7510.local
            // _http._tcp.local.
            // WSD3C3CCD._http._tcp.local.

            if (String.IsNullOrEmpty(address))
            {
                return addr;
            }

            try
            {
                // Names not classed as Dns, Basic, IPv4 or IPv6 fall through to the suffix and
                // prefix checks below.
                UriHostNameType type = Uri.CheckHostName(address);

                if (type == UriHostNameType.Dns || type == UriHostNameType.Basic)
                {
                    try
                    {
                        // A Basic type is passed through, so updateIPs resolves it on its non-Dns
                        // path. Failures leave addr without IPs for this name.
                        addr.updateIPs(address, type);
                    }
                    catch (Exception x)
                    {
                        Log.Error("Parse: Dns/Basic, Error parsing hostname {0} : {1}", address, x.Message);
                    }
                }
                else if (type == UriHostNameType.IPv4 || type == UriHostNameType.IPv6)
                {
                    // An address literal is added without any lookup.
                    addr.addIP(address);
                }
                else if (address.EndsWith("._tcp.local."))
                {
                    try
                    {
                        // Next is to parse as multicast name
                        if (address.Contains('%'))
                            address = HttpUtility.UrlDecode(address);

                        // type is passed through unchanged, so unless it is Dns, updateIPs takes
                        // its non-Dns path.
                        addr.updateIPs(address, type);
                    }
                    catch (Exception x2)
                    {
                        Log.Error("Parse: Default, Error parsing hostname {0} : {1}", address, x2.Message);
                    }

                }
                else if (address.StartsWith("\\\\"))
                {
                    // A name starting with two backslashes is kept only as a hostname and is never
                    // resolved.
                    addr.addHost(address);
                }
                else
                {
                    Log.Error("Parse: Unknown type: {0}", address);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Parse: Exception1, address = {0}, ex = {1}", address, ex.Message);
            }
            return addr;
        }

        /// <summary>
        /// Update the internal state by resolving the given hostname.
        /// </summary>
        /// <param name="hostName">Hostname to get IP(s) for</param>
        /// <param name="type">UriHostNameType describing the URI (typically Dns or Multicast)</param>
        private void updateIPs(string hostName, UriHostNameType type)
        {
            // Stays null on platforms other than macOS and Windows, which then ends in the
            // exception below.
            IPAddress[] ips = null;
            try
            {
                if (type == UriHostNameType.Dns)
                {
                    // On macOS resolve with the native lookup first and fall back to Bonjour
                    if (OperatingSystem.IsMacOS())
                    {
                        ips = MacDNS.MACGetHostIPs(hostName);
                        if (ips == null || ips.Count() == 0)
                        {
                            // Fallback try Bonjour
                            ips = Bonjour.ResolveHostnameWithBonjour(hostName);
                        }
                    }
                    if (OperatingSystem.IsWindows())
                    {
                        // On Windows use regular DNS
                        try
                        {
                            // A SocketException from the first lookup becomes an empty result, so
                            // the .local retry still runs.
                            ips = Dns.GetHostAddresses(hostName);
                        }
                        catch (SocketException)
                        {
                            ips = new IPAddress[0];
                        }
                        // Retries once with the .local suffix toggled: printer.local becomes
                        // printer, and printer becomes printer.local. Replace removes every
                        // occurrence of .local, not just a trailing one. The retry is not wrapped,
                        // so its SocketException reaches the caller.
                        if (ips == null || ips.Count() == 0)
                        {
                            if (hostName.EndsWith(".local"))
                            {
                                hostName = hostName.Replace(".local", "");
                            }
                            else
                            {
                                hostName += ".local";
                            }
                            ips = Dns.GetHostAddresses(hostName);
                        }
                    }
                }
                else
                {
                    // This is either Multicast, Basic or Unknown from original Uri parse, treat as multicast
                    // On macOS resolve with Bonjour, since "legacy" lookup may take excessive time on failures
                    if (OperatingSystem.IsMacOS())
                    {
                        // Only Bonjour is tried on this macOS path; MacDNS is not used here.
                        ips = Bonjour.ResolveHostnameWithBonjour(hostName);
                    }
                    if (OperatingSystem.IsWindows())
                    {
                        // Unlike the Dns path, a SocketException from this first lookup is not
                        // caught, so the .local retry runs only when the lookup returns no
                        // addresses.
                        ips = Dns.GetHostAddresses(hostName);
                        if (ips == null || ips.Count() == 0)
                        {
                            if (hostName.EndsWith(".local"))
                            {
                                hostName = hostName.Replace(".local", "");
                            }
                            else
                            {
                                hostName += ".local";
                            }
                            ips = Dns.GetHostAddresses(hostName);
                        }
                    }
                }

                // An empty result is turned into an exception so that Parse logs it. Nothing has
                // been added to the instance at this point.
                if (ips == null || ips.Count() == 0)
                    throw new Exception("Not able to convert hostName: " + hostName);

            }
            catch (Exception)
            {
                // Rethrows unchanged; Parse catches and logs it.
                throw;
            }


            // Each address gets its own IPAndSubnet without subnet data, and then the name is
            // recorded with addHost. On Windows that name is the one after any .local toggling,
            // not necessarily the input.
            foreach (var ip in ips)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork || ip.AddressFamily == AddressFamily.InterNetworkV6)
                    addIP(ip);
                else
                    Log.Debug("updateIPs: Didn't add address for {0}", ip.AddressFamily.ToString());
            }

            // Add the original input hostname as well
            addHost(hostName);
        }

        /// <summary>
        /// Legacy way of parsing IP with ports encoded in input to be recovered
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="snmpPort"></param>
        /// <returns></returns>
        public static string parseIPWithPorts(string ip, out int snmpPort)
        {
            // Keeps only the SNMP port from the full overload, defaulting to 161 unless a positive
            // snmp tag was found: "host$$snmp:1161" gives 1161, and plain "host" gives 161.
            printProtocol ppUnused;
            int prtPortUnused;
            int parsedSnmpPort;
            string lprQueueUnused;
            string host = parseIPWithPorts(ip, out prtPortUnused, out parsedSnmpPort, out lprQueueUnused, out ppUnused);
            snmpPort = 161;
            if (parsedSnmpPort > 0)
                snmpPort = parsedSnmpPort;
            return host;
        }

        public static string parseIPWithPorts(string ip, out int prtPort, out int snmpPort, out string lprQueue, out printProtocol pp)
        {
            // initport collects an explicit port: tag. It is applied after the loop, so it
            // overrides the 515, 80 or 443 set by lpr, ipp or ipps, whatever the tag order.
            int initport = 0;
            prtPort = 0;
            snmpPort = 0;
            lprQueue = String.Empty;
            pp = printProtocol.UNDEFINED;

            if (String.IsNullOrEmpty(ip)) // IP to be parsed is empty
                return String.Empty;

            if (!ip.Contains("$$")) // No tags found, simply return IP/host --> No discovery via $$-notation
                return ip;

            string[] iphost = ip.Split(new string[] { "$$" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in iphost)
            {
                // Colon tags are matched with Contains, so every segment, including the host part,
                // is tested against each tag. The value is everything after the first colon with
                // all colons removed, so port:9100 yields 9100, and an unparsable number leaves
                // the value unchanged.
                if (s.Contains("port:"))
                {
                    int port = 0;
                    if (int.TryParse(s.Substring(s.IndexOf(':')).Replace(":", ""), out port))
                        initport = port;
                }
                if (s.Contains("lpr:"))
                {
                    // The queue name is kept as text, and choosing LPR implies port 515.
                    lprQueue = s.Substring(s.IndexOf(':')).Replace(":", "");
                    prtPort = 515;
                    pp = printProtocol.LPR;
                }
                if (s.Contains("snmp:"))
                {
                    int snmp = 0;
                    if (int.TryParse(s.Substring(s.IndexOf(':')).Replace(":", ""), out snmp))
                        snmpPort = snmp;
                }
                // ipp and ipps must match the whole segment exactly, unlike the colon tags above.
                if (s.Equals("ipp"))
                {
                    pp = printProtocol.IPP;
                    prtPort = 80;
                }
                if (s.Equals("ipps"))
                {
                    pp = printProtocol.IPPS;
                    prtPort = 443;
                }
            }

            if (initport != 0)
                prtPort = initport;

            // The host is the first non-empty segment with trailing spaces trimmed.
            return iphost[0].TrimEnd(' ');
        }
    }
}
