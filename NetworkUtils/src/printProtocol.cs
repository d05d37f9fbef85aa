namespace NetworkUtils
{
    /// <summary>
    /// How a job reaches a printer. NetworkAddress.parseIPWithPorts spells "not given" UNDEFINED
    /// and IPP over TLS IPPS; the spooler spells them Unknown and IPPEncrypted. Both names of a
    /// pair share one value.
    /// </summary>
    public enum printProtocol
    {
        Unknown = 0,
        UNDEFINED = Unknown,
        RAW = 1,
        LPR = 2,
        IPP = 3,
        IPPEncrypted = 4,
        IPPS = IPPEncrypted,
        WSD = 5
    }
}
