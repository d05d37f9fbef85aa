using System;
using System.IO;
using System.Text;
using ConfigInformation;
using Newtonsoft.Json;
using PixDefault;
using SimpleLog;

namespace ConfigurationUtils
{
    /// <summary>
    /// The tenant configuration: held in memory and kept in ConfPath/ConfigInfo.json. The service
    /// writes it as the server sends it; the UI gets it from the service and keeps it in memory
    /// only.
    /// </summary>
    public static class ConfigInfoUtils
    {
        private const string ConfigFileName = "ConfigInfo.json";

        private static readonly object syncRoot = new object();

        private static ConfigInfo configuration = null;

        /// <summary>
        /// The cached configuration, read from disk at first use. Never null: before any
        /// configuration is known it is an empty one. Callers share the instance.
        /// </summary>
        public static ConfigInfo getConfiguration()
        {
            lock (syncRoot)
            {
                if (configuration == null)
                {
                    ReadConfigInfo();
                }
                if (configuration == null)
                {
                    configuration = new ConfigInfo();
                }
                return configuration;
            }
        }

        /// <summary>
        /// The tenant's name from the configuration, else the one in the registry.
        /// </summary>
        public static string getTenantName()
        {
            string name = getConfiguration().name;
            return String.IsNullOrEmpty(name) ? DefaultValues.TenantName : name;
        }

        /// <summary>
        /// Loads the configuration file into memory and returns its text; empty when there is no
        /// file or it cannot be read. A text that does not parse is still returned and leaves the
        /// configuration in memory as it was.
        /// </summary>
        public static string ReadConfigInfo()
        {
            string json = string.Empty;
            string path = Path.Combine(DefaultValues.ConfPath, ConfigFileName);
            try
            {
                if (File.Exists(path))
                {
                    json = File.ReadAllText(path);
                    ConfigInfo read = JsonConvert.DeserializeObject<ConfigInfo>(json);
                    if (read != null)
                    {
                        lock (syncRoot)
                        {
                            configuration = read;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("ConfigInfoUtils: Not able to read {0}: {1}", path, e.Message);
            }
            return json;
        }

        /// <summary>
        /// Takes a new configuration (toDisk: also into the file). TenantChanged when the known
        /// configuration belongs to another tenant; the new one is taken all the same.
        /// NoSetup for an empty text, INVALID_PARAMETER for one that does not parse; the
        /// configuration stays as it was then.
        /// </summary>
        public static DefaultValues.ErrorCodes WriteConfigInfo(string json, bool toDisk)
        {
            if (String.IsNullOrEmpty(json))
            {
                return DefaultValues.ErrorCodes.NoSetup;
            }

            ConfigInfo newConfig;
            try
            {
                newConfig = JsonConvert.DeserializeObject<ConfigInfo>(json);
            }
            catch (Exception e)
            {
                Log.Error("ConfigInfoUtils: Not able to parse the configuration: {0}", e.Message);
                return DefaultValues.ErrorCodes.INVALID_PARAMETER;
            }
            if (newConfig == null)
            {
                return DefaultValues.ErrorCodes.NoSetup;
            }

            DefaultValues.ErrorCodes rc = DefaultValues.ErrorCodes.NoError;
            lock (syncRoot)
            {
                ConfigInfo oldConfig = configuration;
                if (oldConfig == null && toDisk)
                {
                    ReadConfigInfo();
                    oldConfig = configuration;
                }
                string oldTenant = getTenantOfConfig(oldConfig);
                string newTenant = getTenantOfConfig(newConfig);
                if (oldTenant != null && newTenant != null && !oldTenant.Equals(newTenant))
                {
                    Log.Info("ConfigInfoUtils: Tenant changed from {0} to {1}", oldTenant, newTenant);
                    rc = DefaultValues.ErrorCodes.TenantChanged;
                }

                configuration = newConfig;
                if (toDisk)
                {
                    writeFile(json);
                }
            }
            return rc;
        }

        /// <summary>
        /// A pushed change of the tenant: the members json holds replace those of the cached
        /// configuration, which is then written to disk. False when json does not parse.
        /// </summary>
        public static bool updateTenant(string json)
        {
            if (String.IsNullOrEmpty(json))
            {
                return false;
            }
            lock (syncRoot)
            {
                ConfigInfo updated = NetworkUtils.InstallerUtilities.DeepClone(getConfiguration());
                try
                {
                    JsonConvert.PopulateObject(json, updated, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                }
                catch (Exception e)
                {
                    Log.Error("ConfigInfoUtils: updateTenant, not able to parse: {0}", e.Message);
                    return false;
                }
                configuration = updated;
                writeFile(JsonConvert.SerializeObject(updated));
            }
            Log.Info("ConfigInfoUtils: Tenant configuration updated");
            return true;
        }

        /// <summary>
        /// The tenant id in a resource URL of the API (".../tenants/{id}/..."), or null.
        /// </summary>
        internal static string getTenantOfUrl(string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return null;
            }
            string[] parts = url.Split(new char[] { '/', '?' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i].Equals("tenants", StringComparison.OrdinalIgnoreCase))
                {
                    return parts[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// A configuration names no tenant id of its own: it is read from its resource URLs.
        /// </summary>
        private static string getTenantOfConfig(ConfigInfo config)
        {
            if (config == null)
            {
                return null;
            }
            return getTenantOfUrl(config.Printers) ?? getTenantOfUrl(config.Networks);
        }

        private static void writeFile(string json)
        {
            string path = Path.Combine(DefaultValues.ConfPath, ConfigFileName);
            try
            {
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.Error("ConfigInfoUtils: Not able to write {0}: {1}", path, e.Message);
            }
        }
    }
}
