namespace PrinterInformation
{
    /// <summary>
    /// The stored driver configuration of a queue: driverConfigUrl answers with a DriverConfigStr.
    /// </summary>
    public class driverConfig
    {
        public string driverConfigUrl;
    }
}
