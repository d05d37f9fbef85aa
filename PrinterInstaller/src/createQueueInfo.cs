using PrinterInformation;

namespace PrinterInstaller
{
    /// <summary>
    /// The body POSTed to "&lt;printer&gt;/queues" to create a queue of a printer in the cloud for a
    /// local queue found on this machine: its name and the driver it uses. configuration is the
    /// driver setup of the local queue (DriverProfiler), set by the caller.
    /// </summary>
    public class createQueueInfo
    {
        public string name;
        public string drivername;
        public string driverpath;
        public string version;
        public string os;
        public string sha256Hash;
        public string configuration;

        public createQueueInfo(string name, DriverInfo driverInfo, string sha256Hash)
        {
            this.name = name;
            this.sha256Hash = sha256Hash;
            if (driverInfo != null)
            {
                drivername = driverInfo.name;
                driverpath = driverInfo.driverpath;
                version = driverInfo.version;
                os = driverInfo.operatingSystem;
            }
        }
    }
}
