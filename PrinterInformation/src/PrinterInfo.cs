namespace PrinterInformation
{
    /// <summary>
    /// A printer of the tenant, as the cloud sends it and as it is kept in the printer file. ID is
    /// the printer's resource URL; signId is the short id shown to users and used in queue names
    /// and IPP URLs.
    /// </summary>
    public class PrinterInfo
    {
        public string ID;
        public string signId;
        public string name;
        public string location;
        public string model;
        public string manufacturer;
        public string macAddress;
        public string ipAddress;
        public string networkID;
        public string SNMPuid;
        public printerType type;
        public bool colorSupport;
        public bool duplexSupport;
        public bool homeOffice;
        public bool isReachable;
        public portInfo port = new portInfo();

        /// <summary>
        /// URL the spooler POSTs to for the printer lock before it releases a job.
        /// </summary>
        public string aqcuireLock;

        public ippSupported ippSupport;
        /// <summary>
        /// The printer's IPP attributes, encoded as IPPPrinter.decodeIPPAttributes reads them.
        /// </summary>
        public string ippPrinterAttributes;
        public string ippHash;
    }
}
