namespace ConfigInformation
{
    /// <summary>
    /// How queue names are built from the printer's signId and name. The UI calls the signId
    /// prefix form suffix and the trailing form suffix2.
    /// </summary>
    public enum printerNameFormat
    {
        // "name"
        PrinterName,
        // "signId name"
        NetworkPrinterName,
        suffix = NetworkPrinterName,
        // "name signId"
        PrinterNameNetwork,
        suffix2 = PrinterNameNetwork
    }
}
