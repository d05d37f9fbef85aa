// The cloud stand-in for tests and local runs: printers and their queues (ConfigSync,
// Probe, WSManager), printer locks (Spool), driver configurations and driver
// downloads (DriverProfiler).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        public string PrinterUrl(string printerId)
        {
            return TenantUrl + "/printers/" + printerId;
        }

        private JObject driverJson(QueueDriver driver, bool withConfiguration)
        {
            JObject json = new JObject
            {
                ["name"] = driver.Name,
                ["version"] = driver.Version,
                ["driverpath"] = driver.DriverPath,
                ["operatingSystem"] = driver.OperatingSystem,
                ["allowAutoConfiguration"] = driver.AllowAutoConfiguration,
                ["downloadUrl"] = null
            };
            DriverPackage package = DriverPackages.FirstOrDefault(p => p.Id == driver.PackageId);
            if (package != null)
            {
                json["downloadUrl"] = BaseUrl + "/drivers/" + package.Id + "/" + Uri.EscapeDataString(fileName(package.DriverPath)) + ".zip";
            }
            if (withConfiguration && driver.ConfigurationId != null)
            {
                json["config"] = new JObject { ["driverConfigUrl"] = TenantUrl + "/driverconfigurations/" + driver.ConfigurationId };
            }
            return json;
        }

        /// <summary>The queue with the driver for os (null os: the first driver).</summary>
        private JObject queueJson(Printer printer, Queue queue, string os, HashSet<string> embed)
        {
            string url = PrinterUrl(printer.Id) + "/queues/" + queue.Id;
            QueueDriver driver = queue.Drivers.FirstOrDefault(d => String.IsNullOrEmpty(d.OperatingSystem) || os == null
                || os.IndexOf(d.OperatingSystem, StringComparison.OrdinalIgnoreCase) >= 0);
            JObject json = new JObject
            {
                ["resId"] = queue.Id,
                ["ID"] = url,
                ["name"] = queue.Name,
                ["printerID"] = PrinterUrl(printer.Id),
                ["active"] = queue.Active,
                ["global"] = queue.Global,
                ["autoInstall"] = queue.AutoInstall,
                ["autoRemove"] = queue.AutoRemove,
                ["defaultDuplex"] = queue.DefaultDuplex,
                ["defaultMono"] = queue.DefaultMono,
                ["driverInfo"] = driver == null ? null : driverJson(driver, embed.Contains("driverConfigurations"))
            };
            if (embed.Contains("groups"))
            {
                json["groups"] = new JArray(queue.Groups);
                json["autoInstallGroups"] = new JArray(queue.AutoInstallGroups);
                json["defaultQueueGroups"] = new JArray(queue.DefaultQueueGroups);
            }
            json["_links"] = new JObject { ["self"] = link(url) };
            return json;
        }

        private JObject printerJson(Printer printer)
        {
            string url = PrinterUrl(printer.Id);
            return new JObject
            {
                ["ID"] = url,
                ["name"] = printer.Name,
                ["location"] = printer.Location,
                ["model"] = printer.Model,
                ["manufacturer"] = printer.Manufacturer,
                ["ipAddress"] = printer.IpAddress,
                ["macAddress"] = printer.MacAddress,
                ["serialNumber"] = printer.SerialNumber,
                ["signId"] = printer.SignId,
                ["SNMPuid"] = printer.SNMPuid,
                ["networkID"] = printer.NetworkId,
                ["type"] = printer.Type,
                ["colorSupport"] = printer.ColorSupport,
                ["duplexSupport"] = printer.DuplexSupport,
                ["homeOffice"] = printer.HomeOffice,
                ["isReachable"] = printer.IsReachable,
                ["ippSupport"] = printer.IppSupport,
                ["ippHash"] = printer.IppHash,
                ["ippPrinterAttributes"] = printer.IppPrinterAttributes,
                ["port"] = new JObject
                {
                    ["protocol"] = printer.Protocol,
                    ["printPort"] = printer.PrintPort,
                    ["LPRqueueName"] = printer.LPRqueueName
                },
                ["aqcuireLock"] = url + "/lock",
                ["_links"] = new JObject
                {
                    ["self"] = link(url),
                    ["px:aqcuireLock"] = link(url + "/lock")
                }
            };
        }

        /// <summary>{printers: [PrinterInfo], queues: [QueueInfo with printerID]}, as PrinterInfoUtils.SavePrinters reads it.</summary>
        private JObject printerListJson(IEnumerable<Printer> printers, string os, HashSet<string> embed)
        {
            return new JObject
            {
                ["printers"] = new JArray(printers.Select(printerJson)),
                ["queues"] = new JArray(printers.SelectMany(p => p.Queues.Select(q => queueJson(p, q, os, embed)))),
                ["_links"] = new JObject { ["self"] = link(TenantUrl + "/printers") }
            };
        }

        private static string fileName(string path)
        {
            string name = (path ?? String.Empty).Replace('\\', '/');
            return name.Substring(name.LastIndexOf('/') + 1);
        }

        private static string text(JToken json, params string[] names)
        {
            foreach (string name in names)
            {
                JToken value = json[name];
                if (value != null && value.Type == JTokenType.String && (string)value != String.Empty)
                {
                    return (string)value;
                }
            }
            return null;
        }

        /// <summary>The address of a probed printer: ipAddress, or address as text or as any text inside it.</summary>
        private static string probedAddress(JObject probed)
        {
            string ip = text(probed, "ipAddress");
            JToken address = probed["address"];
            if (ip == null && address != null)
            {
                ip = address.Type == JTokenType.String
                    ? (string)address
                    : address.SelectTokens("..*").Where(t => t.Type == JTokenType.String).Select(t => (string)t).FirstOrDefault();
            }
            return ip;
        }

        private string addDriverConfiguration(string configuration)
        {
            if (String.IsNullOrEmpty(configuration))
            {
                return null;
            }
            DriverConfiguration config = new DriverConfiguration { Id = newId(), Configuration = configuration };
            DriverConfigurations.Add(config);
            return config.Id;
        }

        private Printer findPrinter(string id)
        {
            return Printers.FirstOrDefault(p => p.Id == id);
        }

        private void mapPrinters(WebApplication web)
        {
            // The printer list of the tenant (home office printers of one network with
            // ?homeOfficeNetwork=), with an ETag: a matching If-None-Match answers 304. ConfigSync
            // also reads it with a bodyless POST (srvComm's default method).
            Func<Call, Answer> printerList = call =>
            {
                string os = call.Query("os");
                string homeNetwork = call.Query("homeOfficeNetwork");
                HashSet<string> embed = embeds(call.Ctx);
                IEnumerable<Printer> printers = homeNetwork == null
                    ? Printers.Where(p => !p.HomeOffice)
                    : Printers.Where(p => p.HomeOffice && p.NetworkId == lastSegment(homeNetwork));
                JObject list = printerListJson(printers, os, embed);
                string tag = tagOf(list.ToString(Formatting.None));
                Answer answer = bareTag(call.Header("If-None-Match")) == bareTag(tag) ? Answer.Empty(304) : Answer.Hal(200, list);
                answer.Headers["ETag"] = tag;
                return answer;
            };
            map(web, "GET", "/api/tenants/{tenant}/printers", Need.AnyToken, printerList);

            // ?list: probed printers (Probe.probePrinter) to add; failOnDuplicate refuses the
            // whole batch when one has the MAC address, or the address in the same network, of a
            // known printer; activateAllQueues makes their queues active.
            map(web, "POST", "/api/tenants/{tenant}/printers", Need.AnyToken, call =>
            {
                if (String.IsNullOrEmpty(call.Body))
                {
                    return printerList(call);
                }
                JArray probed = call.Json() as JArray;
                if (!call.Ctx.Request.Query.ContainsKey("list") || probed == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "Expected ?list with a JSON array of printers");
                }
                List<KeyValuePair<JObject, Printer>> known = new List<KeyValuePair<JObject, Printer>>();
                foreach (JObject item in probed.OfType<JObject>())
                {
                    string mac = text(item, "MACaddress", "macAddress");
                    string ip = probedAddress(item);
                    string network = text(item, "networkUid", "networkID");
                    Printer same = Printers.FirstOrDefault(p => (mac != null && bareMac(p.MacAddress) == bareMac(mac))
                        || (ip != null && p.IpAddress == ip && p.NetworkId == network));
                    if (same != null && flag(call.Ctx, "failOnDuplicate"))
                    {
                        return Answer.Error(409, "DUPLICATE_PRINTER", "Printer already known: " + (mac ?? ip));
                    }
                    known.Add(new KeyValuePair<JObject, Printer>(item, same));
                }

                List<Printer> added = new List<Printer>();
                foreach (KeyValuePair<JObject, Printer> entry in known)
                {
                    JObject item = entry.Key;
                    Printer printer = entry.Value;
                    if (printer == null)
                    {
                        printer = new Printer { Id = newId(), SignId = newSecret().Substring(0, 6).ToUpperInvariant() };
                        Printers.Add(printer);
                    }
                    printer.Name = text(item, "printerName", "name") ?? printer.Name;
                    printer.Model = text(item, "model") ?? printer.Model;
                    printer.Manufacturer = text(item, "manufacturer") ?? printer.Manufacturer;
                    printer.Location = text(item, "location") ?? printer.Location;
                    printer.MacAddress = text(item, "MACaddress", "macAddress") ?? printer.MacAddress;
                    printer.SerialNumber = text(item, "serialNumber") ?? printer.SerialNumber;
                    printer.IpAddress = probedAddress(item) ?? printer.IpAddress;
                    printer.NetworkId = text(item, "networkUid", "networkID") ?? printer.NetworkId;
                    printer.HomeOffice = (bool?)item["homeOffice"] ?? printer.HomeOffice;
                    printer.ColorSupport = item["colorSupport"]?.Type == JTokenType.Boolean ? (bool)item["colorSupport"] : printer.ColorSupport;
                    printer.DuplexSupport = item["duplexSupport"]?.Type == JTokenType.Boolean ? (bool)item["duplexSupport"] : printer.DuplexSupport;
                    foreach (JObject probedQueue in (item["queues"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string name = text(probedQueue, "name") ?? printer.Name;
                        Queue queue = printer.Queues.FirstOrDefault(q => q.Name == name);
                        if (queue == null)
                        {
                            queue = new Queue { Id = newId(), Name = name, Active = flag(call.Ctx, "activateAllQueues") };
                            printer.Queues.Add(queue);
                        }
                        JObject key = probedQueue["driverkey"] as JObject ?? new JObject();
                        queue.Drivers.RemoveAll(d => d.OperatingSystem == text(key, "os"));
                        queue.Drivers.Add(new QueueDriver
                        {
                            Name = text(key, "name"),
                            Version = text(key, "version"),
                            DriverPath = text(key, "driverpath"),
                            OperatingSystem = text(key, "os"),
                            ConfigurationId = addDriverConfiguration(text(probedQueue, "configuration"))
                        });
                    }
                    added.Add(printer);
                }
                return Answer.Hal(200, printerListJson(added, null, new HashSet<string>()));
            });

            // A queue for the printer with the driver the client installed (createQueueInfo); a
            // queue of that name gets the driver for that OS replaced.
            map(web, "POST", "/api/tenants/{tenant}/printers/{id}/queues", Need.AnyToken, call =>
            {
                Printer printer = findPrinter(call.Route("id"));
                JObject info = call.Json() as JObject;
                if (printer == null)
                {
                    return Answer.Error(404, "PRINTER_NOT_FOUND", "Unknown printer");
                }
                if (info == null || text(info, "drivername") == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "Expected a queue with a drivername");
                }
                string name = text(info, "name") ?? text(info, "drivername");
                Queue queue = printer.Queues.FirstOrDefault(q => q.Name == name);
                int status = 200;
                if (queue == null)
                {
                    queue = new Queue { Id = newId(), Name = name };
                    printer.Queues.Add(queue);
                    status = 201;
                }
                queue.Drivers.RemoveAll(d => d.OperatingSystem == text(info, "os"));
                queue.Drivers.Add(new QueueDriver
                {
                    Name = text(info, "drivername"),
                    Version = text(info, "version"),
                    DriverPath = text(info, "driverpath"),
                    OperatingSystem = text(info, "os"),
                    ConfigurationId = addDriverConfiguration(text(info, "configuration"))
                });
                return Answer.Hal(status, queueJson(printer, queue, text(info, "os"), new HashSet<string> { "groups", "driverConfigurations" }));
            });

            map(web, "GET", "/api/tenants/{tenant}/driverconfigurations/{id}", Need.AnyToken, call =>
            {
                DriverConfiguration config = DriverConfigurations.FirstOrDefault(c => c.Id == call.Route("id"));
                if (config == null)
                {
                    return Answer.Error(404, "NOT_FOUND", "Unknown driver configuration");
                }
                return Answer.Hal(200, new JObject
                {
                    ["configuration"] = config.Configuration,
                    ["_links"] = new JObject { ["self"] = link(TenantUrl + "/driverconfigurations/" + config.Id) }
                });
            });

            // Driver downloads (downloadUrl) need no token.
            map(web, "GET", "/drivers/{id}/{file}", Need.None, call =>
            {
                DriverPackage package = DriverPackages.FirstOrDefault(p => p.Id == call.Route("id"));
                return package == null || package.Data == null
                    ? Answer.Error(404, "NOT_FOUND", "Unknown driver")
                    : Answer.Bytes(200, package.Data, "application/zip");
            });

            mapLocks(web);
        }

        #region Printer locks
        private string lockUrl(string printerId)
        {
            return PrinterUrl(printerId) + "/lock";
        }

        /// <summary>Drops an expired owner and hands a free lock to the first waiting workstation.</summary>
        private void settle(PrinterLock prtLock)
        {
            if (prtLock.OwnerWorkstationId != null && prtLock.ExpiresUtc <= DateTime.UtcNow)
            {
                prtLock.OwnerWorkstationId = null;
            }
            if (prtLock.OwnerWorkstationId == null && prtLock.QueuedWorkstationIds.Count > 0)
            {
                prtLock.OwnerWorkstationId = prtLock.QueuedWorkstationIds[0];
                prtLock.QueuedWorkstationIds.RemoveAt(0);
                prtLock.ExpiresUtc = DateTime.UtcNow + LockLifetime;
                prtLock.ReclaimedCount++;
            }
        }

        private JObject lockJson(PrinterLock prtLock, string workstationId)
        {
            string url = lockUrl(prtLock.PrinterId);
            JObject links = new JObject
            {
                ["self"] = link(url),
                ["px:refresh"] = link(url + "/refresh"),
                ["px:release"] = link(url + "/release"),
                ["px:printer"] = link(PrinterUrl(prtLock.PrinterId))
            };
            if (prtLock.OwnerWorkstationId != null)
            {
                links["px:workstation"] = link(WorkstationUrl(prtLock.OwnerWorkstationId));
            }
            if (prtLock.QueuedWorkstationIds.Count > 0)
            {
                links["px:queuedWorkstation"] = new JArray(prtLock.QueuedWorkstationIds.Select(w => link(WorkstationUrl(w))));
            }
            return new JObject
            {
                ["claimed"] = prtLock.OwnerWorkstationId != null,
                ["claimedByMe"] = prtLock.OwnerWorkstationId != null && prtLock.OwnerWorkstationId == workstationId,
                ["suggestedRefreshSecondsCount"] = LockRefreshSeconds,
                ["reclaimedCount"] = prtLock.ReclaimedCount,
                ["expires"] = prtLock.OwnerWorkstationId == null ? null : prtLock.ExpiresUtc.ToString("o"),
                ["_links"] = links
            };
        }

        /// <summary>The lock of the printer in the path (created free on first use), or null for an unknown printer.</summary>
        private PrinterLock printerLock(Call call)
        {
            string printerId = call.Route("id");
            if (findPrinter(printerId) == null)
            {
                return null;
            }
            PrinterLock prtLock;
            if (!Locks.TryGetValue(printerId, out prtLock))
            {
                prtLock = new PrinterLock { PrinterId = printerId };
                Locks[printerId] = prtLock;
            }
            settle(prtLock);
            return prtLock;
        }

        private void mapLocks(WebApplication web)
        {
            // aqcuireLock: a free lock goes to the caller's workstation (201); a lock held by
            // another workstation puts the caller in its queue (200, px:workstation = owner).
            map(web, "POST", "/api/tenants/{tenant}/printers/{id}/lock", Need.ClientToken, call =>
            {
                PrinterLock prtLock = printerLock(call);
                string ws = call.Grant.WorkstationId;
                if (prtLock == null)
                {
                    return Answer.Error(404, "PRINTER_NOT_FOUND", "Unknown printer");
                }
                int status = 200;
                if (prtLock.OwnerWorkstationId == null)
                {
                    prtLock.OwnerWorkstationId = ws;
                    status = 201;
                }
                if (prtLock.OwnerWorkstationId == ws)
                {
                    prtLock.ExpiresUtc = DateTime.UtcNow + LockLifetime;
                }
                else if (!prtLock.QueuedWorkstationIds.Contains(ws))
                {
                    prtLock.QueuedWorkstationIds.Add(ws);
                }
                return Answer.Hal(status, lockJson(prtLock, ws));
            });

            // Only the owner refreshes; anyone else gets 409 (the lock is lost).
            map(web, "POST", "/api/tenants/{tenant}/printers/{id}/lock/refresh", Need.ClientToken, call =>
            {
                PrinterLock prtLock = printerLock(call);
                if (prtLock == null)
                {
                    return Answer.Error(404, "PRINTER_NOT_FOUND", "Unknown printer");
                }
                if (prtLock.OwnerWorkstationId != call.Grant.WorkstationId)
                {
                    return Answer.Error(409, "LOCK_NOT_OWNED", "The lock is not held by this workstation");
                }
                prtLock.ExpiresUtc = DateTime.UtcNow + LockLifetime;
                return Answer.Hal(200, lockJson(prtLock, call.Grant.WorkstationId));
            });

            // The owner frees the lock (it passes to the first waiting workstation); a waiting
            // workstation leaves the queue.
            map(web, "POST", "/api/tenants/{tenant}/printers/{id}/lock/release", Need.ClientToken, call =>
            {
                PrinterLock prtLock = printerLock(call);
                string ws = call.Grant.WorkstationId;
                if (prtLock == null)
                {
                    return Answer.Error(404, "PRINTER_NOT_FOUND", "Unknown printer");
                }
                if (prtLock.OwnerWorkstationId == ws)
                {
                    prtLock.OwnerWorkstationId = null;
                    settle(prtLock);
                }
                prtLock.QueuedWorkstationIds.Remove(ws);
                return Answer.Hal(200, lockJson(prtLock, ws));
            });
        }
        #endregion
    }
}
