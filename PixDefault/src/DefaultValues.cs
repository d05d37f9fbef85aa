/*
 * Holds the client's static settings and builds every server URL from registry values. When the
 * class is first used, field initializers run first, so the registry paths, ports and ServerPort
 * already hold their defaults when the static constructor calls getAndSetDefaultURLs. That call
 * reads tenant and environment from RegCurrPath and fills the URL fields, some formatted at once
 * and some left as format strings with placeholders. Paths stay null until SetRootPath runs. Every
 * registry read goes through getRegistryValue, which turns a missing key, a missing value or any
 * exception into null, so each getter returns its own default instead of failing.
 */
using System;
using System.IO;
using System.Security.Authentication;
using PixRegistryAccess;

namespace PixDefault
{
    /// <summary>
    /// Static settings of the client: paths, server URLs, ports, registry locations and the
    /// registry backed policy values. Registry reads go through PixRegistryAccess (the Windows
    /// registry, or its file store on macOS); a value that cannot be read gives its default.
    /// </summary>
    public static class DefaultValues
    {
        static DefaultValues()
        {
            // Uses RegCurrPath, not RegPath, so tenant and environment come from the
            // CurrentVersion key.
            getAndSetDefaultURLs(RegCurrPath);
        }

        #region Error codes
        public enum ErrorCodes
        {
            /// <summary>
            /// OK and its six aliases all share the value 0.
            /// </summary>
            OK = 0,
            ok = OK,
            EC_OK = OK,
            NO_ERROR = OK,
            NoError = OK,
            noError = OK,
            SUCCESS = OK,
            /// <summary>
            /// Members from here on are numbered implicitly, so UNKNOWN_ERROR is 1 and each
            /// following member is one more than the one above it; inserting a member shifts the
            /// number of every member after it.
            /// </summary>
            UNKNOWN_ERROR,
            FAILED,
            ERROR_TIMEOUT,
            ERROR_INTERNAL,
            ERROR_INTERNAL_BAD_PARM,
            ERROR_DEVICE_NOT_FOUND,
            ERROR_PRINTER_NOT_FOUND,
            ERROR_PRINTER_OSPREDIRECTTESTURL_NOT_FOUND,
            ERROR_PRINTER_TEST_NO_RESULT_FROM_PRINTER,
            CONNECTION_BROKEN,
            CONNECTION_NOT_ACTIVE,
            ConnectionFailed,
            BadCommunication5,
            SEND_FAILED,
            REQUEST_NOT_EXECUTED,
            INVALID_ARGUMENT,
            INVALID_PARAMETER,
            MISSING_ARGUMENT,
            missingResource,
            GeneralServerError,
            ServerFailure,
            TenantChanged,
            NoSetup,
            NoWS,
            EC_BadUserNamePassword,
            EC_InternalError,
            EC_LdapSearchNoResults,
            HTTPERR_BAD_MULTIPART,
            HTTPERR_INTERNAL_ERROR,
            HTTPERR_NOT_MULTIPART,
            DRIVER_ERR,
            DRIVER_INSTALL_ERR,
            DRIVER_PROFILE_FAILED,
            DriverInfoNotFound,
            NO_DRIVER_FOUND,
            DriverUploadFailed,
            UPLOAD_DRIVER_FAILED,
            UploadComplete,
            ScannerFailedToUpload,
            ScannerUploadException
        }

        public enum VDITypes
        {
            NONE = 0,
            SERVER_VDI,
            CLIENT_VDI
        }
        #endregion

        #region Registry locations
        public static string RegPath = "SOFTWARE\\Torrario\\Client";
        /// <summary>
        /// The derived paths are concatenated once, at initialization, so assigning RegPath later
        /// leaves RegCurrPath, RegWSPath and RegEJMPath pointing at the old location.
        /// </summary>
        public static string RegCurrPath = RegPath + "\\CurrentVersion";
        public static string RegWSPath = RegPath + "\\Workstation";
        public static string RegEJMPath = RegPath + "\\ExternalJobMonitors";
        public static string RegWinPrinters = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers";
        public static string RegWinProviders = "SYSTEM\\CurrentControlSet\\Control\\Print\\Providers\\Internet Print Provider\\Ports";
        public static string RegWinTCPPorts = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports";
        #endregion

        #region Paths
        public static string ConfPath;
        public static string JobPath;
        public static string LogPath;
        public static string TempPath;

        /// <summary>
        /// Derives the configuration, job, log and temp folders from the root data folder and
        /// creates them when missing.
        /// </summary>
        public static void SetRootPath(string rootPath)
        {
            // The folder fields are set before any folder is created, so they hold their paths
            // even when creating a folder fails.
            ConfPath = Path.Combine(rootPath, "Configuration");
            JobPath = Path.Combine(rootPath, "Jobs");
            LogPath = Path.Combine(rootPath, "Logs");
            TempPath = Path.Combine(rootPath, "Temp");
            foreach (string dir in new string[] { ConfPath, JobPath, LogPath, TempPath })
            {
                // A folder that cannot be created is skipped without logging; CreateDirectory does
                // nothing when the folder already exists.
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The root data folder: the DataDir value under regPath, else the platform default.
        /// </summary>
        public static string getRootDataDir(string regPath)
        {
            string dir = getRegistryString(regPath, "DataDir", null);
            // An empty DataDir value counts as not set and falls through to the platform default.
            if (!String.IsNullOrEmpty(dir))
            {
                return dir;
            }
            if (OperatingSystem.IsMacOS())
            {
                return "/Users/Shared/.Torrario.net";
            }
            // On Windows this is the common application data folder plus "Torrario", shared by all
            // users of the machine.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torrario");
        }

        /// <summary>
        /// The installation folder: the InstallDir value under regPath (RegPath when null), else
        /// the folder of the running program.
        /// </summary>
        public static string getRootProgramDir(string regPath = null)
        {
            // A null regPath falls back to RegPath; an empty InstallDir value counts as not set.
            string dir = getRegistryString(regPath ?? RegPath, "InstallDir", null);
            if (!String.IsNullOrEmpty(dir))
            {
                return dir;
            }
            return AppContext.BaseDirectory;
        }

        public static string getBrotherSettingHistoryDir()
        {
            // Combines with ConfPath, so it must be called only after SetRootPath.
            return Path.Combine(ConfPath, "BrotherSettingHistory");
        }
        #endregion

        #region Tenant, environment and URLs
        public static string TenantID = string.Empty;
        public static string TenantName = string.Empty;
        public static string CurrentSessName = string.Empty;

        public static string ApiServer;
        public static string ServerPort = "443";
        public static string authPort = "443";
        /// <summary>{0}: ServerPort, {1}: TenantID</summary>
        public static string ServerURL;
        /// <summary>{0}: authPort</summary>
        public static string TokenURL;
        /// <summary>{0}: authPort</summary>
        public static string ClientAuthURL;
        /// <summary>{0}: TenantID</summary>
        public static string AuthOnBehalf;
        /// <summary>{0}: tenant name</summary>
        public static string AuthSucces;
        public static string ConfigURL;
        public static string PrinterURL;
        public static string WSURL;
        public static string CertURL;
        public static string ScanURL;
        public static string ScanErrorURL;
        /// <summary>Relative to ServerURL</summary>
        public static string ErrorURL = "/errors";
        public static string SoftwareDownloadURL;
        public static string CloudStatusRootUrl;
        public static string BelneZaAuthCbURL;

        /// <summary>
        /// Reads tenant and environment from the registry under regPath and sets every server
        /// URL for them. The environment "prod" (the default) uses the main domain, any other
        /// environment its own subdomain.
        /// </summary>
        public static void getAndSetDefaultURLs(string regPath)
        {
            string tenant = getRegistryString(regPath, "TenantID", null);
            // A missing or empty registry value keeps the TenantID held before, the empty string
            // on the first call.
            if (!String.IsNullOrEmpty(tenant))
            {
                TenantID = tenant;
            }
            string tenantName = getRegistryString(regPath, "TenantName", null);
            if (!String.IsNullOrEmpty(tenantName))
            {
                TenantName = tenantName;
            }

            string env = getRegistryString(regPath, "Environment", null);
            string domain = (String.IsNullOrEmpty(env) || env == "prod") ? "torrario.example" : env + ".torrario.example";

            ApiServer = "api." + domain;
            // ServerURL, TokenURL and ClientAuthURL keep their port placeholders so callers fill
            // in ServerPort or authPort at use; AuthOnBehalf and AuthSucces carry no port.
            ServerURL = "https://" + ApiServer + ":{0}/api/tenants/{1}";
            TokenURL = "https://auth." + domain + ":{0}/oauth/token";
            ClientAuthURL = "https://auth." + domain + ":{0}/oauth/clienttoken";
            AuthOnBehalf = "https://auth." + domain + "/api/tenants/{0}/oauth/token";
            AuthSucces = "https://" + domain + "/{0}/loginsuccess";
            CloudStatusRootUrl = "https://assets." + domain + "/cloudstatus";
            // Must run after ServerURL is set, since the tenant URLs are formatted from it.
            setTenantURLs();
            // Formatted right away, so a later change to WebServerSecurePort does not reach this
            // URL until getAndSetDefaultURLs runs again.
            BelneZaAuthCbURL = string.Format("https://localhost:{0}/oauth/authorize", WebServerSecurePort);
        }

        /// <summary>
        /// Sets the tenant resource URLs from ServerURL, ServerPort and TenantID.
        /// </summary>
        private static void setTenantURLs()
        {
            string tenantUrl = string.Format(ServerURL, ServerPort, TenantID);
            ConfigURL = tenantUrl + "/configuration";
            PrinterURL = tenantUrl + "/printers";
            WSURL = tenantUrl + "/workstations";
            CertURL = tenantUrl + "/certificates";
            ScanURL = tenantUrl + "/scans";
            ScanErrorURL = tenantUrl + "/scans/errors";
            SoftwareDownloadURL = tenantUrl + "/software";
        }

        public static string GetEnvironmentValue()
        {
            // Always reads RegCurrPath, even when the URLs were last set from another registry
            // path.
            string env = getCVRegistry("Environment");
            return String.IsNullOrEmpty(env) ? "prod" : env;
        }

        public static string GetCloudStatusRootUrl()
        {
            return CloudStatusRootUrl;
        }

        /// <summary>
        /// The id of a resource: the last path segment of its URL, without query. A value
        /// without a slash is returned as it is.
        /// </summary>
        public static string getResourceID(string resourceUrl)
        {
            if (String.IsNullOrEmpty(resourceUrl))
            {
                // Null and empty input are returned unchanged.
                return resourceUrl;
            }
            string path = resourceUrl.Split('?')[0].TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1);
        }
        #endregion

        #region Ports and protocols
        public static int IppPrintPort = 21339;
        public static int WebServerSecurePort = 21340;
        public static int pipePort = 21341;
        /// <summary>
        /// Only TLS 1.2 and TLS 1.3 are enabled, as combined flags.
        /// </summary>
        public static SslProtocols EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        public static int WSManagerRetry = 60000;
        public static int UpgradeManagerRetry = 3600000;
        #endregion

        #region Machine
        public static string MachineName()
        {
            return Environment.MachineName;
        }

        public static string UserName()
        {
            return Environment.UserName;
        }

        public static VDITypes VDIType
        {
            // The stored integer is cast without a range check, so a value outside the enum still
            // becomes a VDITypes value.
            get { return (VDITypes)getRegistryInt(RegPath, "VDIType", (int)VDITypes.NONE); }
        }

        public static bool runningAsVDI
        {
            // Any value other than NONE, including one outside the enum, counts as VDI.
            get { return VDIType != VDITypes.NONE; }
        }
        #endregion

        #region Cloud status
        /// <summary>
        /// Installed by the service at start; without it the client is never forced offline.
        /// </summary>
        public static ICloudStatusProvider CloudStatusProvider = null;

        public static bool GetForceOfflineNoWait()
        {
            // Read once into a local, so the null check and the call use the same provider even if
            // the field is replaced between them.
            ICloudStatusProvider provider = CloudStatusProvider;
            return provider != null && provider.GetForceOfflineNoWait();
        }
        #endregion

        #region Registry settings
        public static string getCVRegistry(string name)
        {
            return getRegistryString(RegCurrPath, name, null);
        }

        public static void setCVRegistry(string name, string value)
        {
            setRegistryString(RegCurrPath, name, value);
        }

        public static string getEncryptedHttpProxyConfig()
        {
            // Returns the stored value as it is; decrypting it is left to the caller.
            return getRegistryString(RegPath, "HttpProxyConfig", string.Empty);
        }

        public static void setEncryptedHttpProxyConfig(string value)
        {
            setRegistryString(RegPath, "HttpProxyConfig", value);
        }

        public static string getCopyHttpProxySettingsOfUserSID()
        {
            return getRegistryString(RegPath, "CopyHttpProxySettingsOfUserSID", string.Empty);
        }

        public static int getDisableCopyHttpProxySettings()
        {
            return getRegistryInt(RegPath, "DisableCopyHttpProxySettings", 0);
        }

        /// <summary>
        /// 0: upgrades run, 1: the client is not upgraded, 2 and above: nothing is upgraded.
        /// </summary>
        public static int getDisableAutoUpgrade()
        {
            return getRegistryInt(RegPath, "DisableAutoUpgrade", 0);
        }

        public static bool getDisableScannedDocumentEncryption()
        {
            return getRegistryInt(RegPath, "DisableScannedDocumentEncryption", 0) != 0;
        }

        public static bool getKeepScannedDocumentsAfterUpload()
        {
            return getRegistryInt(RegPath, "KeepScannedDocumentsAfterUpload", 0) != 0;
        }

        public static bool getEnableAutomaticConversionToPdf()
        {
            return getRegistryInt(RegPath, "EnableAutomaticConversionToPdf", 0) != 0;
        }

        public static bool getEnableSecureMode()
        {
            // The only flag here that defaults to on: it reads false only when the registry holds
            // 0.
            return getRegistryInt(RegPath, "EnableSecureMode", 1) != 0;
        }

        public static bool getHTTPPrintEnabled()
        {
            return getRegistryInt(RegPath, "EnableHTTPPrint", 0) != 0;
        }

        public static bool getForceAzure()
        {
            return getRegistryInt(RegPath, "ForceAzure", 0) != 0;
        }

        public static bool getForceOfflineConfiguredForWorkstation()
        {
            return getRegistryInt(RegPath, "ForceOffline", 0) != 0;
        }

        /// <summary>
        /// Null means the kiosk value has not been read yet; after a read it is never null, because
        /// a missing value gives the empty string.
        /// </summary>
        private static string kioskModeValue = null;
        /// <summary>
        /// -1 marks not read yet; a stored negative value also stays below zero, so the next call
        /// reads the registry again.
        /// </summary>
        private static int useQueuePermission = -1;

        /// <summary>
        /// The kiosk password value; useLocal reads the registry again, else the value read
        /// before is used.
        /// </summary>
        public static string getKioskModeValue(bool useLocal)
        {
            if (useLocal || kioskModeValue == null)
            {
                kioskModeValue = getRegistryString(RegPath, "Kiosk", string.Empty);
            }
            return kioskModeValue;
        }

        public static bool getKioskMode(bool useLocal)
        {
            // Any non-empty kiosk value turns kiosk mode on.
            return !String.IsNullOrEmpty(getKioskModeValue(useLocal));
        }

        public static bool getUseQueuePermission(bool useLocal)
        {
            if (useLocal || useQueuePermission < 0)
            {
                useQueuePermission = getRegistryInt(RegPath, "UseQueuePermission", 0);
            }
            return useQueuePermission != 0;
        }

        private static object getRegistryValue(string regPath, string name)
        {
            try
            {
                // Opened read-only on the local machine hive; a missing key gives null and the
                // null-conditional call then gives null as well.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath, false))
                {
                    return key?.GetValue(name);
                }
            }
            catch (Exception)
            {
                // Access errors are swallowed, so a caller cannot tell a missing value from an
                // unreadable one.
                return null;
            }
        }

        private static string getRegistryString(string regPath, string name, string defaultValue)
        {
            object value = getRegistryValue(regPath, name);
            // Any registry type is turned into text with ToString, so a numeric value comes back
            // as its decimal digits.
            return value == null ? defaultValue : value.ToString();
        }

        private static int getRegistryInt(string regPath, string name, int defaultValue)
        {
            object value = getRegistryValue(regPath, name);
            int result;
            // Goes through text, so a string value holding digits parses too, while a value that
            // is not an integer gives defaultValue.
            if (value != null && Int32.TryParse(value.ToString(), out result))
            {
                return result;
            }
            return defaultValue;
        }

        private static void setRegistryString(string regPath, string name, string value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when missing; writing
                // under the local machine hive can fail without elevated rights, which ends in the
                // log below.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(regPath))
                {
                    // A null value is stored as the empty string, which getRegistryString then
                    // returns rather than its default.
                    key?.SetValue(name, value ?? string.Empty);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("DefaultValues: Not able to set {0}: {1}", name, e.Message);
            }
        }
        #endregion
    }
}
