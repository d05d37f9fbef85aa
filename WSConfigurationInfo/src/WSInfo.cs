namespace WSConfigurationInfo
{
    public class wsDriverInfo
    {
        public string name;     // Hex string
        public string version;  // PM and some other application using 16 bit values (0-65535) per digit.
        public string path;     // X64 or W32X86, the folder driver is downloaded from
        public string hash;

        public wsDriverInfo()
        {
            name = string.Empty;
            version = "0.0.0.0";
            path = string.Empty;
            // Placeholder hash, used until a real driver hash is assigned.
            hash = "xxx";
        }
    }
    public class wsQueues
    {
        public string name;
        public string printerId;
        public string queueId;
        public wsDriverInfo driverInfo;
        public bool managed;

        /// <summary>
        /// printerId and queueId are left null. A new queue defaults to managed.
        /// </summary>
        public wsQueues()
        {
            name = string.Empty;
            driverInfo = new wsDriverInfo();
            managed = true;
        }

    }
}
