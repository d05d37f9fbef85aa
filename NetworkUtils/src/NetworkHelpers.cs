using SimpleLog;
using System;
using System.Diagnostics;
using System.Net;
using static NetworkUtils.WinHelper;

namespace NetworkUtils
{
    /// <summary>
    /// Helper methods related to network, which can be used by multiple classes for different purposes
    /// </summary>
    public class NetworkHelpers
    {
        /// <summary>
        /// Verify whether the given IP Address is the local IP Address of our machine
        /// </summary>
        /// <param name="hostIP">The IP Address to verify</param>
        /// <returns></returns>
        public static bool IsLocalIpAddress(IPAddress hostIP)
        {
            // Any failure, including DNS lookup of the machine name, yields false instead of
            // throwing.
            try
            {
                // If it is loopback address, we're all good
                if (IPAddress.IsLoopback(hostIP))
                    return true;

                // Workaround for IPv4MappedToIPv6
                if (hostIP.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(hostIP.MapToIPv4()))
                    return true;

                // Get local IPs
                IPAddress[] localAddresses = Dns.GetHostAddresses(Dns.GetHostName());

                // A mapped IPv4 address is compared in its plain IPv4 form
                if (hostIP.IsIPv4MappedToIPv6)
                    hostIP = hostIP.MapToIPv4();

                // Compare with the localhosts and return if matching
                foreach (IPAddress address in localAddresses)
                {
                    // Exact equality against the local addresses.
                    if (hostIP.Equals(address))
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Finds the PID of the process which has a TCP connection on the local machine.
        /// This includes processes which are launched with SYSTEM.
        /// </summary>
        /// <param name="localEndPoint">Local endpoint</param>
        /// <param name="remoteEndPoint">Remote endpoint</param>
        /// <returns></returns>
        public static bool QueryProcessIDByLocalTcpConnection(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, out int processId)
        {
            try
            {
                if(OperatingSystem.IsWindows())
                {
                    IPAddress MappedRemoteAddress = null;
                    // A dual-mode socket reports IPv4 peers as mapped IPv6, while the IPv4 table
                    // holds plain IPv4, so both forms are tried.
                    if(remoteEndPoint.Address.IsIPv4MappedToIPv6)
                    {
                        MappedRemoteAddress = remoteEndPoint.Address.MapToIPv4();
                    }
                    // Check ipv4
                    foreach (MIB_TCPROW_OWNER_PID item in GetConnectedTCPv4Connections())
                    {
                        // Matches our peer's remote endpoint against the owner's local side; only
                        // the address and port of remoteEndPoint are checked, and the first
                        // established row that fits wins.
                        if (item.State == MIB_TCP_STATE.MIB_TCP_STATE_ESTAB)
                        {
                            // If both local IP and the remote IP is the local Host IP
                            if (item.LocalAddress.Equals(remoteEndPoint.Address) || (MappedRemoteAddress != null && item.LocalAddress.Equals(MappedRemoteAddress)))
                            {
                                // Local Port is remote port
                                if(item.LocalPort == remoteEndPoint.Port)
                                {
                                    processId = item.ProcessId;
                                    return true;
                                }
                            }
                        }
                    }
                    // Check ipv6
                    foreach (MIB_TCP6ROW_OWNER_PID item in GetConnectedTCPv6Connections())
                    {
                        if (item.State == MIB_TCP_STATE.MIB_TCP_STATE_ESTAB)
                        {
                            // If both local IP and the remote IP is the local Host IP
                            if (item.LocalAddress.Equals(remoteEndPoint.Address) && item.LocalPort == remoteEndPoint.Port)
                            {
                                processId = item.ProcessId;
                                return true;
                            }
                        }
                    }
                }
                else if(OperatingSystem.IsMacOS())
                {
                    // Format -nP is required
                    // Please don't even try to make this async without testing a simple strenuous test case, where you have about 100 processes opening connections. It will randomly stop and take an excessively amount of system resources.
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = "/usr/sbin/lsof";
                        // -n and -P keep addresses and ports numeric so the columns can be parsed;
                        // -i selects by port and -s keeps only established TCP.
                        p.StartInfo.Arguments = string.Format("-nP -iTCP:{0} -sTCP:ESTABLISHED", remoteEndPoint.Port);
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.Start();

                        // Reads all output before waiting, so a full pipe cannot stall lsof.
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();
                        
                        string[] clist = output.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        bool first = true;
                        foreach (var entry in clist)
                        {
                            // The first line is the lsof column header.
                            if(first)
                            {
                                first = false;
                                continue;
                            }
                            
                            var segments = entry.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if(segments.Length >= 9)
                            {
                                int pid = 0;
                                // Column 2 is the PID and column 9 the "local->remote" name. A
                                // line without "->" makes idx -1 and Substring throws, ending the
                                // search through the outer catch.
                                int.TryParse(segments[1], out pid);
                                int idx = segments[8].IndexOf("->");
                                string local = segments[8].Substring(0, idx);
                                string remote = segments[8].Substring(idx + 2);
                                int localport = 0, remoteport = 0;
                                int.TryParse(local.Substring(local.LastIndexOf(':') + 1), out localport);
                                int.TryParse(remote.Substring(remote.LastIndexOf(':')+1), out remoteport);

                                // Here the peer's port must show as lsof's local port and our
                                // local port as its remote port.
                                if(localport == remoteEndPoint.Port &&
                                    remoteport == localEndPoint.Port)
                                {
                                    processId = pid;
                                    return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Caught below, so other platforms just return false with a logged error.
                    throw new PlatformNotSupportedException();
                }
            }
            catch(Exception ex)
            {
                Log.Error("QueryProcessIDByLocalTcpConnection: Caught an exception: {0}", ex.Message);
            }

            processId = 0;
            return false;
        }
    }
}
