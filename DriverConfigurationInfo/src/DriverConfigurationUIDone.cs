namespace DriverConfigurationInfo
{
    /// <summary>
    /// The UI's answer when the user has finished editing the configuration of task profileID;
    /// result is false when the user cancelled.
    /// </summary>
    public class DriverConfigurationUIDone
    {
        public int profileID;
        public bool result;
    }
}
