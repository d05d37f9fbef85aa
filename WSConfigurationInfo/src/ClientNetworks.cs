using System;
using System.Collections.Generic;

namespace WSConfigurationInfo
{
    public class networkValues
    {
        public string ip;
        public string mac;

        public networkValues()
        {
            ip = string.Empty;
            mac = string.Empty;
        }
    }

    public class networkInterface
    {
        // Interface physical address (MAC)
        public string mac;
        // Default gateway for the network.
        public networkValues gateway;
        // Network ID using DNS name of Fully Qualified Network Domain
        public string id;
        // IPv4 address of WS
        public string ipv4Address;
        // IPv6 address of WS
        public string ipv6Address;
        // Migrate client print queues, default (null), migrate (true), don't migrate (false)
        public bool? clientMigratePrintQueues;
        // Is virtual network adapter
        public bool virtualAdapter;
        // Support airprint
        public bool airPrint;

        public networkInterface()
        {
            gateway = new networkValues();
            id = string.Empty;
            ipv4Address = string.Empty;
            ipv6Address = string.Empty;
            clientMigratePrintQueues = null;
            virtualAdapter = false;
            airPrint = false;
        }
    }

    /// <summary>
    /// Snapshot of a client's adapters plus the WiFi SSID.
    /// </summary>
    public class network
    {
        // Interface list
        public List<networkInterface> adapters;
        // WiFi network SSID
        public string ssid;

        public network()
        {
            adapters = new List<networkInterface>();
            ssid = string.Empty;
        }
    }

    /// <summary>
    /// Server-side description of a network. locked overrides clientMigratePrintQueues and stops
    /// all client migration.
    /// </summary>
    public class srvNetwork
    {
        // Name of Fully Qualified Network Domain 
        public string name;
        // Do not migrate any clients, also if they are set to be migrated.
        // Used when server do not support the API for clients.
        public bool locked;
        // Gateway on the network
        public List<networkValues> gateways;
        // URI of destination server
        public string URL;
        // Migrate client print queues, default (null), migrate (true), don't migrate (false)
        public bool? clientMigratePrintQueues;
        // Support airprint
        public bool airPrint;
        // Client SIP subscriber for UC devices
        public bool homeOffice;

        public srvNetwork()
        {
            locked = false;
            gateways = new List<networkValues>();
            clientMigratePrintQueues = null;
            airPrint = false;
            homeOffice = false;
        }
    }

    /// <summary>
    /// Records which network a workstation was last seen on and when.
    /// </summary>
    public class wsNetwork
    {
        public string workstationId;
        public string workstationName;
        public string networkId;
        public DateTime lastAccess;
    }

    public class wsNetworkList
    {
        public List<wsNetwork> wsInfo;
        public wsNetworkList()
        {
            wsInfo = new List<wsNetwork>();

        }
    }
}
