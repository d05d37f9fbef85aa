using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetworkUtils
{
    /// <summary>
    /// The machine's network adapters, from System.Net.NetworkInformation. Loopback and tunnel
    /// interfaces never count. MAC addresses are given as PhysicalAddress prints them: twelve
    /// upper-case hex digits without separators ("001122AABBCC").
    /// </summary>
    public static class NetworkInterfaces
    {
        /// <summary>
        /// Number of adapters that are up.
        /// </summary>
        public static int getActiveAdaptersCount()
        {
            int count = 0;
            foreach (NetworkInterface nic in getInterfaces())
            {
                if (isActive(nic))
                {
                    count++;
                }
            }
            SimpleLog.Log.Debug("NetworkInterfaces: {0} active adapters", count);
            return count;
        }

        /// <summary>
        /// The adapters that are up and have an address: IPv4 always; with includeIPv6 also the
        /// IPv6 addresses, and an adapter with IPv6 only is then listed too. Loopback, IPv4
        /// link-local (169.254/16, no DHCP answer) and IPv6 link-local (fe80::/10) addresses are
        /// left out. mac is empty for an adapter without a hardware address; networkUid is left
        /// empty.
        /// </summary>
        public static List<AdapterParams> getAdapters(bool includeIPv6)
        {
            List<AdapterParams> result = new List<AdapterParams>();
            foreach (NetworkInterface nic in getInterfaces())
            {
                try
                {
                    if (!isActive(nic))
                    {
                        continue;
                    }

                    AdapterParams adapter = new AdapterParams(nic);
                    foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    {
                        IPAddress address = unicast.Address;
                        if (IPAddress.IsLoopback(address))
                        {
                            continue;
                        }
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            byte[] bytes = address.GetAddressBytes();
                            if (bytes[0] == 169 && bytes[1] == 254)
                            {
                                continue;
                            }
                            adapter.ipV4.Add(address);
                        }
                        else if (includeIPv6 && address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            if (address.IsIPv6LinkLocal)
                            {
                                continue;
                            }
                            adapter.ipV6.Add(address);
                        }
                    }

                    if (adapter.ipV4.Count == 0 && adapter.ipV6.Count == 0)
                    {
                        continue;
                    }

                    adapter.mac = macOf(nic);
                    result.Add(adapter);
                    SimpleLog.Log.Debug("NetworkInterfaces: adapter {0}, mac: {1}, IPv4: {2}, IPv6: {3}", nic.Name, adapter.mac, string.Join(",", adapter.ipV4), string.Join(",", adapter.ipV6));
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("NetworkInterfaces: Skipping adapter {0}: {1}", nic.Name, ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// The hardware addresses of all adapters of the machine, up or not, each once.
        /// </summary>
        public static List<string> getLocalMacAddresses()
        {
            List<string> result = new List<string>();
            foreach (NetworkInterface nic in getInterfaces())
            {
                try
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    {
                        continue;
                    }
                    string mac = macOf(nic);
                    if (!string.IsNullOrEmpty(mac) && !result.Contains(mac))
                    {
                        result.Add(mac);
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("NetworkInterfaces: No MAC for adapter {0}: {1}", nic.Name, ex.Message);
                }
            }
            return result;
        }

        private static NetworkInterface[] getInterfaces()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("NetworkInterfaces: Not able to list the adapters: {0}", ex.Message);
                return new NetworkInterface[0];
            }
        }

        private static bool isActive(NetworkInterface nic)
        {
            return nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel;
        }

        /// <summary>
        /// The adapter's hardware address, or empty when it has none (or only zeros).
        /// </summary>
        private static string macOf(NetworkInterface nic)
        {
            PhysicalAddress physical = nic.GetPhysicalAddress();
            if (physical == null)
            {
                return string.Empty;
            }
            byte[] bytes = physical.GetAddressBytes();
            bool allZero = true;
            foreach (byte b in bytes)
            {
                if (b != 0)
                {
                    allZero = false;
                    break;
                }
            }
            return (bytes.Length == 0 || allZero) ? string.Empty : physical.ToString();
        }
    }
}
