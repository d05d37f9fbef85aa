namespace PrinterInformation
{
    /// <summary>
    /// A print driver: its name, version, operating system and path (the INF file on Windows,
    /// the PPD on macOS), and where its stored configuration can be fetched.
    /// </summary>
    public class DriverInfo
    {
        public string name;
        public string version;
        public string operatingSystem;
        public string driverpath;
        public bool allowAutoConfiguration;
        public driverConfig config = new driverConfig();

        public DriverInfo()
        {
        }

        public DriverInfo(string name, string version, string driverpath)
        {
            this.name = name;
            this.version = version;
            this.driverpath = driverpath;
        }
    }
}
