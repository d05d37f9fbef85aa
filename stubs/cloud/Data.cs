// The cloud stand-in for tests and local runs: the data it keeps. Tests set and read these
// public members (under CloudStandIn.Sync while it runs).
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        public Tenant Tenant = new Tenant();
        public readonly List<User> Users = new List<User>();
        public readonly List<Printer> Printers = new List<Printer>();
        public readonly List<Network> Networks = new List<Network>();
        public readonly List<Workstation> Workstations = new List<Workstation>();
        /// <summary>SNMP profiles; each object needs an "id", the other properties go out as they are.</summary>
        public readonly List<JObject> SnmpConfigurations = new List<JObject>();
        /// <summary>The captions file (served with an ETag).</summary>
        public JObject Captions = new JObject();

        /// <summary>Printer locks by printer id.</summary>
        public readonly Dictionary<string, PrinterLock> Locks = new Dictionary<string, PrinterLock>();
        public TimeSpan LockLifetime = TimeSpan.FromSeconds(90);
        public int LockRefreshSeconds = 30;

        /// <summary>Cloud status files by environment ("prod", ...); a missing one answers 404.</summary>
        public readonly Dictionary<string, CloudStatusEntry> CloudStatus = new Dictionary<string, CloudStatusEntry>
        {
            ["prod"] = new CloudStatusEntry()
        };

        public readonly SoftwarePackage Software = new SoftwarePackage();

        /// <summary>Secrets the cloud gave scanners; a scan validation uses one up.</summary>
        public readonly HashSet<string> ScanSecrets = new HashSet<string>();
        public readonly List<ScanJob> Scans = new List<ScanJob>();
        public readonly List<JObject> ScanErrors = new List<JObject>();
        /// <summary>AZURE_BLOB_STORAGE (block upload) or any other name (one PUT, as AWS/Google).</summary>
        public string ScanStoreType = "AZURE_BLOB_STORAGE";

        public readonly List<DriverUpload> DriverUploads = new List<DriverUpload>();
        public readonly List<DriverPackage> DriverPackages = new List<DriverPackage>();
        public readonly List<DriverConfiguration> DriverConfigurations = new List<DriverConfiguration>();

        /// <summary>ErrorContent bodies posted to ErrorURL.</summary>
        public readonly List<JObject> Errors = new List<JObject>();
    }

    public class ReceivedRequest
    {
        public DateTime Time;
        public string Method;
        public string PathAndQuery;
        /// <summary>Case-insensitive names; several values joined by ",".</summary>
        public Dictionary<string, string> Headers;
        public string Body;
        public byte[] BodyBytes;
        /// <summary>The status answered (set when the answer is done).</summary>
        public int Status;
    }

    /// <summary>
    /// A failure answered instead of the endpoint to requests whose method (null = any) and path
    /// with query (containing PathContains, null = any) match. 503 bodies are
    /// {id, errorCode (ErrorCode or API_THROTTLED), errorText, backoffMs}, 410 bodies name the
    /// tenant id, others {id, errorCode (ErrorCode or INTERNAL_ERROR), errorText}. Count answers,
    /// then the fault is removed; 0 or less = until a test removes it.
    /// </summary>
    public class Fault
    {
        public string Method;
        public string PathContains;
        public int Status = 503;
        public int BackoffMs = 1000;
        public string ErrorCode;
        public int Count = 1;
        /// <summary>Leaves out the X-Torrario-Request-Id header (the client then reads any failure as 500).</summary>
        public bool OmitRequestId;

        public bool Matches(string method, string pathAndQuery)
        {
            return (Method == null || String.Equals(Method, method, StringComparison.OrdinalIgnoreCase))
                && (PathContains == null || pathAndQuery.Contains(PathContains));
        }
    }

    public enum GrantKind
    {
        User,
        Client
    }

    /// <summary>An access or refresh token and whom it was issued to.</summary>
    public class Grant
    {
        public string Token;
        public GrantKind Kind;
        public string UserId;
        public string WorkstationId;
        /// <summary>Access tokens only; refresh tokens do not expire.</summary>
        public DateTime ExpiresUtc;
    }

    public class AuthorizationCode
    {
        public string Code;
        public string UserId;
        /// <summary>The token request must repeat it (null = not checked).</summary>
        public string RedirectUri;
        public DateTime ExpiresUtc;
    }

    public class Tenant
    {
        public string Id = "standin-tenant";
        public string Name = "standin";
        /// <summary>
        /// Tenant settings as the client's ConfigInfo reads them (enablePrintLater,
        /// hostingDomains, homeOfficeGroup, printqueueNameFormat, providers, ...). The stand-in adds
        /// name, wsEndpoint, Networks, Printers, SNMPsettings and driverUpload (its own URLs)
        /// unless a key of that name is set here.
        /// </summary>
        public JObject Configuration = new JObject();
        /// <summary>Embeddable parts by embed name (printLaterConfig, securePrintConfiguration,
        /// tenantIdentityProviders, printRuleConfiguration); sent when the client asks for them.</summary>
        public readonly Dictionary<string, JObject> Embedded = new Dictionary<string, JObject>();
        /// <summary>Sent as "groups" when the client asks for embed=groups.</summary>
        public readonly List<Group> Groups = new List<Group>();
        /// <summary>A deleted tenant: every tenant call answers 410 naming the tenant id.</summary>
        public bool Gone;
    }

    public class Group
    {
        public string Id;
        public string name;
        public string onPremDomain;
        public string onPremSID;
    }

    public class User
    {
        public string Id;
        public string Name;
        public string Email;
        /// <summary>On-premises domain an on-behalf-of request must name (null = any).</summary>
        public string Domain;
        public string Language = "en";
        public List<string> Groups = new List<string>();
        /// <summary>Sent as the APP_ADMIN_LOGIN permission.</summary>
        public bool IsAdmin;
        /// <summary>Other user properties, sent as they are.</summary>
        public JObject Properties = new JObject();
    }

    public class Printer
    {
        public string Id;
        public string Name;
        public string Location;
        public string Model;
        public string Manufacturer;
        public string IpAddress;
        public string MacAddress;
        public string SerialNumber;
        public string SignId;
        public string SNMPuid;
        public string NetworkId;
        /// <summary>printerType name.</summary>
        public string Type = "network";
        public bool ColorSupport;
        public bool DuplexSupport;
        public bool HomeOffice;
        public bool IsReachable = true;
        /// <summary>ippSupported name.</summary>
        public string IppSupport = "FALSE";
        public string IppHash;
        public string IppPrinterAttributes;
        /// <summary>printProtocol name.</summary>
        public string Protocol = "RAW";
        public int PrintPort = 9100;
        public string LPRqueueName;
        public readonly List<Queue> Queues = new List<Queue>();
    }

    public class Queue
    {
        public string Id;
        public string Name;
        public bool Active = true;
        public bool Global = true;
        public bool AutoInstall;
        public bool AutoRemove;
        public bool DefaultDuplex;
        public bool DefaultMono;
        public List<string> Groups = new List<string>();
        public List<string> AutoInstallGroups = new List<string>();
        public List<string> DefaultQueueGroups = new List<string>();
        /// <summary>Drivers by operating system; the printer list picks the one for ?os=.</summary>
        public readonly List<QueueDriver> Drivers = new List<QueueDriver>();
    }

    public class QueueDriver
    {
        public string Name;
        public string Version;
        public string DriverPath;
        /// <summary>Matched against the client's ?os= (case-insensitive, contained); null = every OS.</summary>
        public string OperatingSystem;
        public bool AllowAutoConfiguration = true;
        /// <summary>DriverPackages id: gives the downloadUrl.</summary>
        public string PackageId;
        /// <summary>DriverConfigurations id: gives config.driverConfigUrl.</summary>
        public string ConfigurationId;
    }

    public class Gateway
    {
        public string ip;
        public string mac;
    }

    public class Network
    {
        public string Id;
        public string Name;
        public bool Locked;
        public readonly List<Gateway> Gateways = new List<Gateway>();
        public bool? ClientMigratePrintQueues;
        public bool AirPrint;
        public bool HomeOffice;
    }

    public class Workstation
    {
        public string Id;
        /// <summary>Raised on every change.</summary>
        public long Version = 1;
        public string StateToken;
        /// <summary>The workstation as the client sent it (WSData fields), patches applied.</summary>
        public JObject Data = new JObject();
        public readonly List<string> PrintJobIds = new List<string>();

        public string Name
        {
            get { return (string)Data["name"]; }
        }
    }

    public class PrinterLock
    {
        public string PrinterId;
        /// <summary>Null when nobody holds it.</summary>
        public string OwnerWorkstationId;
        public readonly List<string> QueuedWorkstationIds = new List<string>();
        public DateTime ExpiresUtc;
        /// <summary>Times the lock passed to a waiting workstation.</summary>
        public int ReclaimedCount;
    }

    public class IssuedCertificate
    {
        public string RequestId;
        public string WorkstationId;
        public string Priority;
        public X509Certificate2 Certificate;
        /// <summary>PKCS#12 of the certificate with its key and the root, under Password.</summary>
        public byte[] Pfx;
        public string Password;
        /// <summary>False for an asynchronous (202) request whose certificate is still to be sent.</summary>
        public bool Delivered;
    }

    public class CloudStatusEntry
    {
        public bool Offline;
        /// <summary>Plain tenant ids; the file lists their lowercase SHA-256 hex.</summary>
        public readonly List<string> TenantIds = new List<string>();
    }

    public class SoftwarePackage
    {
        /// <summary>The offered client version; null = nothing offered (404).</summary>
        public string Version;
        /// <summary>Files put into the zip built for a download (besides version.txt).</summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    }

    public class ScanJob
    {
        public string Id;
        public string Secret;
        public string StoreType;
        /// <summary>The signature the upload link carries.</summary>
        public string Sig;
        public readonly Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
        /// <summary>The uploaded document (null until uploaded or committed).</summary>
        public byte[] Data;
        /// <summary>The finishUploads body {fileSize, mimeType, pageCount} once accepted.</summary>
        public JObject Finish;
    }

    public class DriverUpload
    {
        public string Id;
        /// <summary>The driver key {os, driverpath, version, sha256Hash} the cloud asked for.</summary>
        public JObject Key;
        public string Sig;
        public byte[] Data;
    }

    public class DriverPackage
    {
        public string Id;
        public string Os;
        public string DriverPath;
        public string Version;
        public string Sha256Hash;
        /// <summary>The driver zip.</summary>
        public byte[] Data;
        /// <summary>The driver description sent with the finish call (infInfo).</summary>
        public JObject Info;
    }

    public class DriverConfiguration
    {
        public string Id;
        /// <summary>As the client sent it (the JSON string of the configuration bytes).</summary>
        public string Configuration;
    }
}
