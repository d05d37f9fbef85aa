namespace PrinterInformation
{
    /// <summary>
    /// Answer of a printer's redirect test URL: its driver name, hardware id, manufacturer and
    /// page description language.
    /// </summary>
    public class PrinterRedirectTestRsp
    {
        public string drvName;
        public string hwId;
        public string mfg;
        public string pdl;
    }
}
