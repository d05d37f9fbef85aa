/*
 * Holds data about one network adapter: the NetworkInterface passed to the constructor, lists for
 * its IPv4 and IPv6 addresses, a MAC string and a network identifier, all starting empty.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace NetworkUtils
{
    public class AdapterParams
    {
        public NetworkInterface adapter;
        public List<IPAddress> ipV4;
        public List<IPAddress> ipV6;
        public string mac;
        public string networkUid;

        public AdapterParams(NetworkInterface _adapt)
        {
            adapter = _adapt;
            ipV4 = new List<IPAddress>();
            ipV6 = new List<IPAddress>();
            mac = string.Empty;
            networkUid = string.Empty;
        }
    }

}
