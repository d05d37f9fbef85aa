// The cloud stand-in for tests and local runs: client software (UpgradeMgr; a zip built on
// the fly for the version a test sets) and the cloud status files (CloudStatusReader).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        private static readonly Dictionary<string, string> fileTypes = new Dictionary<string, string>
        {
            ["EXE/WIN"] = "EXE_WIN",
            ["DMG/MAC"] = "DMG_64"
        };

        private static string softwareFile(string appl, string os, string cpuArch, string version)
        {
            return String.Format("{0}-{1}-{2}-{3}.zip", appl, os, cpuArch, version);
        }

        private byte[] softwareZip()
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(Software.Files);
                files["version.txt"] = Encoding.UTF8.GetBytes(Software.Version);
                foreach (KeyValuePair<string, byte[]> file in files)
                {
                    using (Stream entry = archive.CreateEntry(file.Key).Open())
                    {
                        entry.Write(file.Value, 0, file.Value.Length);
                    }
                }
            }
            return zip.ToArray();
        }

        private void mapSoftware(WebApplication web)
        {
            // SoftwareDownloadURL?raw=true&type=EXE|DMG&appl=CLIENT&os=WIN|MAC&cpuArch=: where the
            // offered version is downloaded from.
            map(web, "GET", "/api/tenants/{tenant}/software", Need.AnyToken, call =>
            {
                string type = call.Query("type");
                string os = call.Query("os");
                string appl = call.Query("appl");
                string cpuArch = call.Query("cpuArch") ?? "x64";
                string fileType;
                if (!fileTypes.TryGetValue(type + "/" + os, out fileType))
                {
                    return Answer.Error(400, "BAD_REQUEST", String.Format("No {0} software for {1}", type, os));
                }
                if (appl != "CLIENT" || Software.Version == null)
                {
                    return Answer.Error(404, "SOFTWARE_NOT_FOUND", "No software offered for " + appl);
                }
                return Answer.Json(200, new JObject
                {
                    ["appl"] = appl,
                    ["type"] = type,
                    ["os"] = os,
                    ["cpuArch"] = cpuArch,
                    ["fileType"] = fileType,
                    ["version"] = Software.Version,
                    ["url"] = BaseUrl + "/downloads/software/" + softwareFile(appl, os, cpuArch, Software.Version)
                });
            });

            // Only the offered version is there.
            map(web, "GET", "/downloads/software/{file}", Need.None, call =>
            {
                string file = call.Route("file");
                bool offered = Software.Version != null && fileTypes.Keys.Any(k => new[] { "x64", "x86", "arm64" }
                    .Any(arch => softwareFile("CLIENT", k.Split('/')[1], arch, Software.Version) == file));
                return offered ? Answer.Bytes(200, softwareZip(), "application/zip") : Answer.Error(404, "NOT_FOUND", "No such software file");
            });

            // cloudstatus.<env>.json: {OnlineStatusOverride: {Offline, TenantIds}} with the tenant
            // ids as lowercase SHA-256 hex.
            map(web, "GET", "/cloudstatus/cloudstatus.{env}.json", Need.None, call =>
            {
                CloudStatusEntry status;
                if (!CloudStatus.TryGetValue(call.Route("env"), out status))
                {
                    return Answer.Error(404, "NOT_FOUND", "No status file for " + call.Route("env"));
                }
                JArray hashes = new JArray(status.TenantIds.Select(id => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant()));
                return Answer.Json(200, new JObject
                {
                    ["OnlineStatusOverride"] = new JObject
                    {
                        ["Offline"] = status.Offline,
                        ["TenantIds"] = hashes
                    }
                });
            });
        }
    }
}
