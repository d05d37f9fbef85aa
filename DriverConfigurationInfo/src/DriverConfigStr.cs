namespace DriverConfigurationInfo
{
    /// <summary>
    /// A stored driver configuration as the cloud returns it: the configuration BLOB in base64.
    /// </summary>
    public class DriverConfigStr
    {
        public string configuration;
    }
}
