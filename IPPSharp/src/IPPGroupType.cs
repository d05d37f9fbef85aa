namespace IPPSharp
{
    /// <summary>
    /// Delimiter tags of RFC 8010 section 3.5.1; each group in a message starts with one and
    /// EndOfAttributes closes the attribute part.
    /// </summary>
    public enum IPPGroupType
    {
        OperationAttributes = 0x01,
        JobAttributes = 0x02,
        EndOfAttributes = 0x03,
        PrinterAttributes = 0x04,
        UnsupportedAttributes = 0x05
    }
}
