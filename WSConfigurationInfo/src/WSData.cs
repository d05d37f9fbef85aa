using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using HalClient.Net.Parser;
using PixDefault;

namespace WSConfigurationInfo
{
    /// <summary>
    /// The workstation record: WSManager fills it from this machine and POSTs it (field names are
    /// the JSON names), PATCHes changes as a JSON Patch, and reads the cloud's HAL workstation
    /// resource back with getWSProperties.
    /// </summary>
    public class WSData
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum PowerState
        {
            Battery,
            PluggedIn
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum WSType
        {
            Kiosk,
            Portable,
            ProofingStation
        }

        public string clientVersion;
        public List<string> DNSSuffixes;
        public List<string> ipAddresses;
        public bool kiosk;
        public List<string> localMacAddresses;
        public string mostRecentDotNetFrameworkVersion;
        public string name;
        public network networking;
        // Networks the cloud has placed this workstation on (server side).
        public List<srvNetwork> networks;
        public int noActiveAdapters;
        public string operatingSystem;
        public PowerState powerState;
        // Resource IDs of the print jobs the cloud holds for this workstation (server side).
        public List<string> printJobIds;
        public List<wsQueues> queues;
        public WSType type;
        public List<string> userIds;
        // Revision of the cloud's resource; a higher one replaces the data WSManager holds.
        public int version;
        public string wsStateToken;

        public WSData()
        {
            clientVersion = string.Empty;
            DNSSuffixes = new List<string>();
            ipAddresses = new List<string>();
            localMacAddresses = new List<string>();
            mostRecentDotNetFrameworkVersion = string.Empty;
            name = string.Empty;
            networking = new network();
            networks = new List<srvNetwork>();
            operatingSystem = string.Empty;
            printJobIds = new List<string>();
            queues = new List<wsQueues>();
            userIds = new List<string>();
        }

        /// <summary>
        /// Reads the cloud's workstation resource (GET/PATCH/POST answer with
        /// embed=adapters,networks,queues,wsStateToken[,workstationPrintjobs]): the record's fields
        /// from its state, _embedded adapters, queues, networks and workstationPrintjobs, and the
        /// self link as WSConfigInfo.WSId. The stored networks (WSConfigInfo.nw*) are rebuilt from
        /// it: an adapter belongs to the network that lists its gateway (ip and mac). Returns null
        /// for an empty body or JSON null.
        /// </summary>
        public static WSData getWSProperties(string json)
        {
            WSData data = JsonConvert.DeserializeObject<WSData>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (data == null)
            {
                return null;
            }
            RootResourceObject res = new HalJsonParser().ParseResource(json);

            if (res.Embedded.ContainsKey("adapters"))
            {
                data.networking.adapters = new List<networkInterface>();
                foreach (EmbeddedResourceObject adapter in res.Embedded["adapters"])
                {
                    networkInterface nwInterface = new networkInterface();
                    nwInterface.mac = getString(adapter, "mac", nwInterface.mac);
                    nwInterface.id = getString(adapter, "id", nwInterface.id);
                    nwInterface.ipv4Address = getString(adapter, "ipv4Address", nwInterface.ipv4Address);
                    nwInterface.ipv6Address = getString(adapter, "ipv6Address", nwInterface.ipv6Address);
                    nwInterface.gateway = getObject(adapter, "gateway", nwInterface.gateway);
                    nwInterface.clientMigratePrintQueues = getNullableBool(adapter, "clientMigratePrintQueues");
                    nwInterface.virtualAdapter = getBool(adapter, "virtualAdapter");
                    nwInterface.airPrint = getBool(adapter, "airPrint");
                    data.networking.adapters.Add(nwInterface);
                }
            }
            if (res.Embedded.ContainsKey("queues"))
            {
                data.queues = new List<wsQueues>();
                foreach (EmbeddedResourceObject queue in res.Embedded["queues"])
                {
                    wsQueues q = new wsQueues();
                    q.name = getString(queue, "name", q.name);
                    q.printerId = getString(queue, "printerId", q.printerId);
                    q.queueId = getString(queue, "queueId", q.queueId);
                    q.driverInfo = getObject(queue, "driverInfo", q.driverInfo);
                    if (queue.State.ContainsKey("managed"))
                    {
                        q.managed = getBool(queue, "managed");
                    }
                    data.queues.Add(q);
                }
            }
            if (res.Embedded.ContainsKey("networks"))
            {
                data.networks = new List<srvNetwork>();
                foreach (EmbeddedResourceObject nw in res.Embedded["networks"])
                {
                    data.networks.Add(getNetwork(nw));
                }
            }
            if (res.Embedded.ContainsKey("workstationPrintjobs"))
            {
                data.printJobIds = new List<string>();
                foreach (EmbeddedResourceObject job in res.Embedded["workstationPrintjobs"])
                {
                    string jobUrl = getLink(job, "self");
                    if (!String.IsNullOrEmpty(jobUrl))
                    {
                        data.printJobIds.Add(DefaultValues.getResourceID(jobUrl));
                    }
                }
            }

            string self = getLink(res, "self");
            if (!String.IsNullOrEmpty(self) && self != WSConfigInfo.WSId)
            {
                SimpleLog.Log.Info("WSData: Workstation resource {0}", self);
                WSConfigInfo.WSId = self;
            }

            WSConfigInfo.nwClear();
            foreach (networkInterface adapter in data.networking.adapters)
            {
                srvNetwork nw = data.networks.FirstOrDefault(n => n.gateways.Exists(g =>
                    String.Equals(g.mac, adapter.gateway.mac, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(g.ip, adapter.gateway.ip, StringComparison.OrdinalIgnoreCase)));
                if (nw != null && !String.IsNullOrEmpty(adapter.mac))
                {
                    WSConfigInfo.nwAdd(adapter.mac, nw.URL, nw.clientMigratePrintQueues, nw.airPrint, nw.homeOffice);
                }
            }
            SimpleLog.Log.Debug("WSData: version {0}, adapters {1}, networks {2}: {3}", data.version, data.networking.adapters.Count, data.networks.Count, WSConfigInfo.nwToString(false));
            return data;
        }

        /// <summary>
        /// The JSON Patch (application/json-patch+json) of an UpdateWS: one "replace" per field
        /// this machine reports; the fields the cloud owns (networks, printJobIds, version,
        /// wsStateToken) are left out.
        /// </summary>
        public static string WSDataPatchJSON(WSData data)
        {
            JArray patch = new JArray();
            addReplace(patch, "operatingSystem", data.operatingSystem);
            addReplace(patch, "mostRecentDotNetFrameworkVersion", data.mostRecentDotNetFrameworkVersion);
            addReplace(patch, "clientVersion", data.clientVersion);
            addReplace(patch, "name", data.name);
            addReplace(patch, "kiosk", data.kiosk);
            addReplace(patch, "type", data.type);
            addReplace(patch, "powerState", data.powerState);
            addReplace(patch, "noActiveAdapters", data.noActiveAdapters);
            addReplace(patch, "localMacAddresses", data.localMacAddresses);
            addReplace(patch, "ipAddresses", data.ipAddresses);
            addReplace(patch, "DNSSuffixes", data.DNSSuffixes);
            addReplace(patch, "networking", data.networking);
            addReplace(patch, "userIds", data.userIds);
            addReplace(patch, "queues", data.queues);
            return patch.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads a HAL network resource (an entry of px:networkResources, or the answer to a
        /// network POST): its state and its self link as URL.
        /// </summary>
        public static srvNetwork getNetwork(ResourceObjectBase res)
        {
            srvNetwork nw = new srvNetwork();
            nw.name = getString(res, "name", nw.name);
            nw.locked = getBool(res, "locked");
            nw.gateways = getObject(res, "gateways", nw.gateways);
            nw.URL = getLink(res, "self");
            nw.clientMigratePrintQueues = getNullableBool(res, "clientMigratePrintQueues");
            nw.airPrint = getBool(res, "airPrint");
            nw.homeOffice = getBool(res, "homeOffice");
            return nw;
        }

        private static void addReplace(JArray patch, string field, object value)
        {
            JObject op = new JObject();
            op["op"] = "replace";
            op["path"] = "/" + field;
            op["value"] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            patch.Add(op);
        }

        private static string getLink(ResourceObjectBase res, string rel)
        {
            if (res.Links.ContainsKey(rel))
            {
                LinkObject link = res.Links[rel].FirstOrDefault();
                if (link != null && link.Href != null)
                {
                    return link.Href.ToString();
                }
            }
            return null;
        }

        private static string getString(ResourceObjectBase res, string attrib, string missing)
        {
            if (res.State.ContainsKey(attrib))
            {
                return res.State[attrib].Value;
            }
            return missing;
        }

        private static bool getBool(ResourceObjectBase res, string attrib)
        {
            return res.State.ContainsKey(attrib) && res.State[attrib].Value == "True";
        }

        /// <summary>
        /// Missing or JSON null gives null.
        /// </summary>
        private static bool? getNullableBool(ResourceObjectBase res, string attrib)
        {
            if (!res.State.ContainsKey(attrib) || String.IsNullOrEmpty(res.State[attrib].Value))
            {
                return null;
            }
            return res.State[attrib].Value == "True";
        }

        /// <summary>
        /// An object or array value (JSON text in the state) as T; missing or null keeps the
        /// given value.
        /// </summary>
        private static T getObject<T>(ResourceObjectBase res, string attrib, T missing) where T : class
        {
            if (!res.State.ContainsKey(attrib) || String.IsNullOrEmpty(res.State[attrib].Value))
            {
                return missing;
            }
            return JsonConvert.DeserializeObject<T>(res.State[attrib].Value) ?? missing;
        }
    }
}
