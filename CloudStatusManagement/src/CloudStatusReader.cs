/*
 * Decides whether this workstation must be forced offline. A local workstation setting wins first.
 * Otherwise a per-environment JSON file is read from the cloud status root URL into a temporary
 * directory. It forces offline only when its override says Offline and the tenant list is missing,
 * empty or contains this tenant's lowercased hash. Any failure in the cloud path gives false.
 */
using PixDefault;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PixHttpClientLib;
using PixSimpleCrypt;
using SecureTempManagement;
using SimpleLog;
using System.Linq;

namespace CloudStatusManagement
{
    public class OnlineStatusOverrideDto
    {
        public bool Offline { get; set; }
        /// <summary>
        /// Holds tenant ID hashes compared against the lowercased hash of DefaultValues.TenantID,
        /// not plain tenant IDs.
        /// </summary>
        public HashSet<string> TenantIds { get; set; }
    }

    public class CloudStatusReader
    {
        // 'prod' means EU production configuration, because that is default and legacy
        private const string EuProdEnvironmentName = "prod";
        private const string CloudPrintOverrideConfigFilePrefix = "cloudstatus";
        private const string CloudPrintOverrideConfigFileExtension = ".json";

        public delegate string DelegateGetConfigString(string environmentValue);

        private DelegateGetConfigString GetConfigJson { get; }

        public CloudStatusReader() : this(DownloadCloudStatusOverrideJson)
        {
        }

        /// <summary>
        /// The delegate receives the environment value and must return the JSON text, so callers
        /// can supply the status from another source than the download.
        /// </summary>
        public CloudStatusReader(DelegateGetConfigString getConfigJson)
        {
            GetConfigJson = getConfigJson;
        }

        public bool GetForceOffline()
        {
            var offline = DefaultValues.getForceOfflineConfiguredForWorkstation();

            if (offline)
            {
                Log.Debug("CloudStatusReader: Offline by local registry setting");                
            }
            else
            {
                // The download is skipped when the local setting already forces offline.
                offline = DownloadAndGetOfflineMode();
            }

            return offline;
        }

        public bool DownloadAndGetOfflineMode()
        {
            Log.Debug("CloudStatusReader: Updating status from cloud");
            var offline = false;
            try
            {
                var tenantIdHash = SimpleHash.GetStringSha256Hash(DefaultValues.TenantID).ToLower();
                var environmentValue = DefaultValues.GetEnvironmentValue();
                
                var jsonString = GetConfigJson(environmentValue);
                // JSON text "null" gives a null DTO, which leads to online rather than to an
                // exception.
                var cloudStatusDto = JsonSerializer.Deserialize<CloudStatusDto>(jsonString);
                var onlineStatusOverride = cloudStatusDto?.OnlineStatusOverride;
                
                // A missing or empty list applies the override to every tenant.
                var tenantIdsNullOrEmpty = (onlineStatusOverride?.TenantIds == null)
                                            || (onlineStatusOverride.TenantIds.Count == 0);
                var tenantIdsIncludeTenant = (onlineStatusOverride?.TenantIds != null)
                                            && (onlineStatusOverride.TenantIds.Contains(tenantIdHash));
                // For example, Offline=true with TenantIds empty gives true, with TenantIds
                // holding only other hashes gives false, and Offline=false gives false whatever
                // the list holds.
                offline = ((onlineStatusOverride != null)
                                            && (onlineStatusOverride.Offline))
                                                && (tenantIdsNullOrEmpty || tenantIdsIncludeTenant);
                
                Log.Debug($"CloudStatusReader: Update successful"
                    + $", onlineStatusOverrideNull={onlineStatusOverride == null}"
                    + $", tenantIdsNull={onlineStatusOverride?.TenantIds == null}"
                    + $", tenantIdsNullOrEmpty={tenantIdsNullOrEmpty}"
                    + $", tenantIdsIncludeTenant={tenantIdsIncludeTenant}"
                    + $", Offline={offline}");
            }
            catch (Exception e)
            {
                // A failed download, parse or hash leaves offline at false, so errors never force
                // the workstation offline.
                Log.Error("CloudStatusReader: Status update failed, returning Offline=false. Exception:", e);
            }

            return offline;
        }

        public static string DownloadCloudStatusOverrideJson(string environmentValue)
        {
            string retval;
            // For example, a null or empty environment gives "cloudstatus.prod.json", and "test"
            // gives "cloudstatus.test.json".
            var environmentSuffix = string.IsNullOrEmpty(environmentValue)
                ? EuProdEnvironmentName
                : environmentValue;
            var cloudPrintOverrideConfigFileName = CloudPrintOverrideConfigFilePrefix + "." +
                environmentSuffix + CloudPrintOverrideConfigFileExtension;
            using (var tempDir = new TempDir("cloudPrintOverride", true))
            {
                var localCloudPrintOverrideConfigPath = Path.Combine(tempDir.DirPath,
                    cloudPrintOverrideConfigFileName);
                // The same file name is used both for the remote path below the root URL and for
                // the local temporary file.
                var cloudPrintOverrideUri = DefaultValues.GetCloudStatusRootUrl() + "/" + cloudPrintOverrideConfigFileName;
                Log.Debug($"CloudStatusReader: Downloading {cloudPrintOverrideUri}");
                var uri = new Uri(cloudPrintOverrideUri);
                using (var evvivioHttpClient = PixHttpClient.Create("Default"))
                {
                    evvivioHttpClient.DownloadFile(uri, localCloudPrintOverrideConfigPath);
                }

                // The file is read inside the using block, before TempDir is disposed.
                retval = File.ReadAllText(localCloudPrintOverrideConfigPath);
            }

            return retval;
        }
    }
}
