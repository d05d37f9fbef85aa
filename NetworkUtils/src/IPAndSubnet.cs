/*
 * Wraps an IPAddress with optional subnet data and converts implicitly back to that address. The
 * two-argument constructor derives a base address for IPv4 by zeroing the last octet. The nested
 * comparers let sets and lookups treat instances as equal either by that base address or by the
 * exact address.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace NetworkUtils
{
    public class IPAndSubnet
    {
        public IPAddress IP;
        public IPAddress subnet;
        public int subnetSize;
        public IPAddress baseIP;

        /// <summary>
        /// Converting an instance to IPAddress yields its IP field, which lets NetworkAddress pass
        /// an IPAndSubnet wherever an IPAddress is expected.
        /// </summary>
        public static implicit operator IPAddress(IPAndSubnet instance) => instance.IP;
        /// <summary>
        /// No subnet is known in this form, so subnetSize is -1 and baseIP is null.
        /// </summary>
        public IPAndSubnet(IPAddress IP)
        {
            this.IP = IP;
            subnet = null;
            subnetSize = -1;
            baseIP = null;
        }
        public IPAndSubnet(string IP) : this(IPAddress.Parse(IP)) { }
        public IPAndSubnet(byte[] IP) : this(new IPAddress(IP)) { }
        public IPAndSubnet(IPAddress IP, IPAddress subnet)
        {
            this.IP = IP;
            this.subnet = subnet;

            if (IP.AddressFamily == AddressFamily.InterNetwork)
            {
                int baseIpInt = (int)(IP.Address & 0xFFFFFFFF);
                int subs = (int)subnet.Address;
                int bIP = (baseIpInt & 0x00FFFFFF);
                baseIP = new IPAddress(bIP);
                subnetSize = 255;
            }
            else
            {
                subnetSize = -1;
                baseIP = null;
            }
        }
        public IPAndSubnet(string IPString, string subnetString) : this(IPAddress.Parse(IPString), IPAddress.Parse(subnetString)) { }

        /// <summary>
        /// Class used to compare and find IPAndSubnet with same IP or same BaseIP
        /// </summary>
        public class BaseIPComparer : IEqualityComparer<IPAndSubnet>
        {
            public bool Equals(IPAndSubnet x, IPAndSubnet y)
            {
                if (x == y)
                    return true;
                if (x == null || y == null)
                    return false;
                if (x.baseIP == y.baseIP) // Same instance or both base IPs are null
                    return true;
                if (x.baseIP == null || y.baseIP == null) // If one base IP is null but the other isn't, return false
                    return false;

                return x.baseIP.Equals(y.baseIP);
            }

            /// <summary>
            /// Instances without a base address, which includes every IPv6 instance, all hash to 0.
            /// This matches Equals, which treats two null base addresses as equal.
            /// </summary>
            public int GetHashCode(IPAndSubnet codeh)
            {
                if (codeh.baseIP == null)
                    return 0;
                else
                    return codeh.baseIP.GetHashCode();
            }
        }

        public class IPComparer : IEqualityComparer<IPAndSubnet>
        {
            /// <summary>
            /// Two instances match only when both IPs are set and IPAddress.Equals agrees, so
            /// entries with a null IP never match anything, not even each other.
            /// </summary>
            public bool Equals(IPAndSubnet x, IPAndSubnet y)
            {
                if (x.IP == null || y.IP == null) // If either IP is null, return false
                    return false;

                return x.IP.Equals(y.IP);
            }

            public int GetHashCode(IPAndSubnet codeh)
            {
                if (codeh.IP == null)
                    return 0;
                else
                    return codeh.IP.GetHashCode();
            }
        }
    }
}
