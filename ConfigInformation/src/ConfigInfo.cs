using System.Collections.Generic;

namespace ConfigInformation
{
    /// <summary>
    /// The tenant configuration: the tenant's name, the URLs of its resources (printers,
    /// networks, SNMP settings, driver upload, WebSocket) and the policies the client follows.
    /// </summary>
    public class ConfigInfo
    {
        public string name;
        public string Printers;
        public string Networks;
        public string SNMPsettings;
        public string driverUpload;
        public string wsEndpoint;

        public printerNameFormat printqueueNameFormat;
        public bool? clientHideSignId;
        public bool? populatePrinterName;
        public bool clientChangePrintDriver;
        public bool clientMigratePrintQueues;
        public bool enablePrintLater;
        public bool localPrintNotify;
        public bool mobilePrint;
        /// <summary>
        /// Convert PostScript jobs to PDF on Windows before they are stored.
        /// </summary>
        public bool convertAnywherePS;
        public string airPrintHost;
        public int airPrintPort;

        public List<groupInfo> groups = new List<groupInfo>();
        public List<string> homeOfficeGroup = new List<string>();
        public List<string> hostingDomains = new List<string>();
        /// <summary>
        /// Identity providers by kind ("azure", "google").
        /// </summary>
        public Dictionary<string, List<identityProvider>> providers = new Dictionary<string, List<identityProvider>>();
    }
}
