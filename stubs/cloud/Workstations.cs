// The cloud stand-in for tests and local runs: workstations and networks (WSManager). A
// workstation is in the networks one of whose gateways is the gateway of one of its adapters.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        public string WorkstationUrl(string workstationId)
        {
            return TenantUrl + "/workstations/" + workstationId;
        }

        public string NetworkUrl(string networkId)
        {
            return TenantUrl + "/networks/" + networkId;
        }

        private static string bareMac(string mac)
        {
            return (mac ?? String.Empty).Replace(":", String.Empty).Replace("-", String.Empty).ToLowerInvariant();
        }

        /// <summary>The network whose gateways hold the adapter's gateway (same ip, and same MAC when both have one).</summary>
        private Network networkOf(JToken adapter)
        {
            string ip = (string)adapter.SelectToken("gateway.ip");
            string mac = bareMac((string)adapter.SelectToken("gateway.mac"));
            if (String.IsNullOrEmpty(ip))
            {
                return null;
            }
            return Networks.FirstOrDefault(n => n.Gateways.Any(g => g.ip == ip
                && (String.IsNullOrEmpty(g.mac) || mac == String.Empty || bareMac(g.mac) == mac)));
        }

        private JObject networkJson(Network network)
        {
            return new JObject
            {
                ["id"] = network.Id,
                ["name"] = network.Name,
                ["locked"] = network.Locked,
                ["gateways"] = JArray.FromObject(network.Gateways),
                ["clientMigratePrintQueues"] = network.ClientMigratePrintQueues,
                ["airPrint"] = network.AirPrint,
                ["homeOffice"] = network.HomeOffice,
                ["_links"] = new JObject { ["self"] = link(NetworkUrl(network.Id)) }
            };
        }

        /// <summary>
        /// The workstation as it was sent, with id and version; the asked embeds: adapters (each
        /// with a px:network link to its network), networks (each with the "mac" of the adapter
        /// in it), queues, workstationPrintjobs; and wsStateToken when asked.
        /// </summary>
        private JObject workstationJson(Workstation ws, HashSet<string> embed)
        {
            JObject json = (JObject)ws.Data.DeepClone();
            json.Remove("_links");
            json.Remove("_embedded");
            json["id"] = ws.Id;
            json["version"] = ws.Version;
            if (embed.Contains("wsStateToken"))
            {
                json["wsStateToken"] = ws.StateToken;
            }

            JArray adapters = new JArray();
            JArray networks = new JArray();
            foreach (JObject adapter in (ws.Data.SelectToken("networking.adapters") as JArray ?? new JArray()).OfType<JObject>())
            {
                JObject item = (JObject)adapter.DeepClone();
                Network network = networkOf(adapter);
                if (network != null)
                {
                    item["_links"] = new JObject { ["px:network"] = link(NetworkUrl(network.Id)) };
                    JObject nw = networkJson(network);
                    nw["mac"] = adapter["mac"];
                    networks.Add(nw);
                }
                adapters.Add(item);
            }
            JObject embedded = new JObject();
            if (embed.Contains("adapters"))
            {
                embedded["adapters"] = adapters;
            }
            if (embed.Contains("networks"))
            {
                embedded["networks"] = networks;
            }
            if (embed.Contains("queues"))
            {
                embedded["queues"] = ws.Data["queues"]?.DeepClone() ?? new JArray();
            }
            if (embed.Contains("workstationPrintjobs"))
            {
                embedded["workstationPrintjobs"] = new JArray(ws.PrintJobIds.Select(j => new JObject
                {
                    ["id"] = j,
                    ["_links"] = new JObject { ["self"] = link(TenantUrl + "/printjobs/" + j) }
                }));
            }
            json["_embedded"] = embedded;
            json["_links"] = new JObject { ["self"] = link(WorkstationUrl(ws.Id)) };
            return json;
        }

        /// <summary>A JSON Patch (array of {op, path, value}) or a merge (object) applied to the data.</summary>
        private static bool patch(JObject data, JToken body)
        {
            JObject merge = body as JObject;
            if (merge != null)
            {
                // An object is merged into the data. A null value sets the member to null, whereas
                // a JSON Merge Patch (RFC 7396) removes that member.
                data.Merge(merge, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                return true;
            }
            JArray ops = body as JArray;
            if (ops == null)
            {
                return false;
            }
            // Only add, remove and replace are carried out. Move, copy and test operations, and
            // entries that are not objects, are passed over without error, where RFC 6902 would
            // apply them or fail on them.
            foreach (JObject op in ops.OfType<JObject>())
            {
                string[] path = ((string)op["path"] ?? String.Empty).Trim('/').Split('/').Select(p => p.Replace("~1", "/").Replace("~0", "~")).ToArray();
                JToken parent = data;
                for (int i = 0; i < path.Length - 1 && parent != null; i++)
                {
                    parent = parent is JArray ? ((JArray)parent).ElementAtOrDefault(Int32.Parse(path[i])) : parent[path[i]];
                }
                string last = path[path.Length - 1];
                string kind = (string)op["op"];
                JObject obj = parent as JObject;
                JArray list = parent as JArray;
                // On an object, replace of a missing member adds it, and remove of a missing
                // member does nothing. RFC 6902 makes both of these an error.
                if (obj != null)
                {
                    if (kind == "remove")
                    {
                        obj.Remove(last);
                    }
                    else if (kind == "add" || kind == "replace")
                    {
                        obj[last] = op["value"]?.DeepClone();
                    }
                }
                else if (list != null)
                {
                    if (kind == "remove")
                    {
                        list.RemoveAt(Int32.Parse(last));
                    }
                    else if (kind == "add")
                    {
                        list.Insert(last == "-" ? list.Count : Int32.Parse(last), op["value"]?.DeepClone());
                    }
                    else if (kind == "replace")
                    {
                        list[Int32.Parse(last)] = op["value"]?.DeepClone();
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The workstation of the path, checked against the caller's client token.</summary>
        private Answer ownWorkstation(Call call, out Workstation ws)
        {
            ws = findWorkstation(call.Route("id"));
            if (ws == null)
            {
                return Answer.Error(404, "WORKSTATION_NOT_FOUND", "Unknown workstation");
            }
            if (call.Grant.WorkstationId != ws.Id)
            {
                return Answer.Error(403, "FORBIDDEN", "The token is for another workstation");
            }
            return null;
        }

        private void mapWorkstations(WebApplication web)
        {
            // Registers a workstation (user token); a workstation of the same name is updated and
            // answered with 409.
            map(web, "POST", "/api/tenants/{tenant}/workstations", Need.UserToken, call =>
            {
                JObject data = call.Json() as JObject;
                if (data == null || String.IsNullOrEmpty((string)data["name"]))
                {
                    return Answer.Error(400, "BAD_REQUEST", "A workstation needs a name");
                }
                Workstation ws = Workstations.FirstOrDefault(w => String.Equals(w.Name, (string)data["name"], StringComparison.OrdinalIgnoreCase));
                int status = 409;
                if (ws == null)
                {
                    ws = new Workstation { Id = newId(), StateToken = newSecret() };
                    Workstations.Add(ws);
                    status = 201;
                }
                else
                {
                    ws.Version++;
                }
                ws.Data = data;
                return Answer.Hal(status, workstationJson(ws, embeds(call.Ctx)));
            });

            map(web, "GET", "/api/tenants/{tenant}/workstations/{id}", Need.ClientToken, call =>
            {
                Workstation ws;
                return ownWorkstation(call, out ws) ?? Answer.Hal(200, workstationJson(ws, embeds(call.Ctx)));
            });

            map(web, "PATCH", "/api/tenants/{tenant}/workstations/{id}", Need.ClientToken, call =>
            {
                Workstation ws;
                Answer refused = ownWorkstation(call, out ws);
                if (refused != null)
                {
                    return refused;
                }
                JObject data = (JObject)ws.Data.DeepClone();
                if (!patch(data, call.Json()))
                {
                    return Answer.Error(400, "BAD_REQUEST", "Expected a JSON patch or a JSON object");
                }
                ws.Data = data;
                ws.Version++;
                return Answer.Hal(200, workstationJson(ws, embeds(call.Ctx)));
            });

            // Networks whose name contains ?match=, a page at a time. WSManager searches with a
            // bodyless POST (srvComm's default method).
            Func<Call, Answer> networkSearch = call =>
            {
                int page;
                int pageSize;
                Int32.TryParse(call.Query("page"), out page);
                if (!Int32.TryParse(call.Query("pageSize"), out pageSize) || pageSize <= 0)
                {
                    pageSize = 20;
                }
                string match = call.Query("match") ?? String.Empty;
                List<Network> found = Networks.Where(n => (n.Name ?? String.Empty).IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                return Answer.Hal(200, new JObject
                {
                    ["page"] = page,
                    ["pageSize"] = pageSize,
                    ["totalCount"] = found.Count,
                    ["_links"] = new JObject { ["self"] = link(TenantUrl + "/networks") },
                    ["_embedded"] = new JObject
                    {
                        ["px:networkResources"] = new JArray(found.Skip(page * pageSize).Take(pageSize).Select(networkJson))
                    }
                });
            };
            map(web, "GET", "/api/tenants/{tenant}/networks", Need.AnyToken, networkSearch);

            map(web, "POST", "/api/tenants/{tenant}/networks", Need.AnyToken, call =>
            {
                if (String.IsNullOrEmpty(call.Body))
                {
                    return networkSearch(call);
                }
                JObject body = call.Json() as JObject;
                string name = body == null ? null : (string)body["name"];
                if (String.IsNullOrEmpty(name))
                {
                    return Answer.Error(400, "BAD_REQUEST", "A network needs a name");
                }
                if (Networks.Any(n => String.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return Answer.Error(409, "DUPLICATE_NETWORK", "A network named " + name + " exists");
                }
                Network network = new Network { Id = newId(), Name = name, HomeOffice = (bool?)body["homeOffice"] ?? false };
                Networks.Add(network);
                return Answer.Hal(201, networkJson(network));
            });

            // Adds a gateway {ip, mac} to the network; ?updateOthers=true takes it out of every other network.
            map(web, "PATCH", "/api/tenants/{tenant}/networks/{id}", Need.AnyToken, call =>
            {
                Network network = Networks.FirstOrDefault(n => n.Id == call.Route("id"));
                JObject body = call.Json() as JObject;
                string ip = body == null ? null : (string)body["ip"];
                if (network == null)
                {
                    return Answer.Error(404, "NETWORK_NOT_FOUND", "Unknown network");
                }
                if (String.IsNullOrEmpty(ip))
                {
                    return Answer.Error(400, "BAD_REQUEST", "Expected a gateway {ip, mac}");
                }
                Func<Gateway, bool> same = g => g.ip == ip && bareMac(g.mac) == bareMac((string)body["mac"]);
                if (flag(call.Ctx, "updateOthers"))
                {
                    foreach (Network other in Networks.Where(n => n != network))
                    {
                        other.Gateways.RemoveAll(g => same(g));
                    }
                }
                if (!network.Gateways.Any(same))
                {
                    network.Gateways.Add(new Gateway { ip = ip, mac = (string)body["mac"] });
                }
                return Answer.Hal(200, networkJson(network));
            });
        }
    }
}
