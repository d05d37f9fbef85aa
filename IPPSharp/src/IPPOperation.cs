/*
 * Lists the operation-ids IPPRequest accepts; its constructor throws for any operation-id without
 * a member here.
 */
namespace IPPSharp
{
    /// <summary>
    /// Operation ids (RFC 8011 section 5.4.15). JobAttributes is Get-Job-Attributes.
    /// </summary>
    public enum IPPOperation
    {
        PrintJob = 0x0002,
        PrintURI = 0x0003,
        ValidateJob = 0x0004,
        CreateJob = 0x0005,
        SendDocument = 0x0006,
        SendURI = 0x0007,
        CancelJob = 0x0008,
        JobAttributes = 0x0009,
        GetJobs = 0x000A,
        GetPrinterAttributes = 0x000B,
        /// <summary>
        /// Values 0x000C through 0x000F have no member, so requests using them are rejected as
        /// unknown.
        /// </summary>
        PausePrinter = 0x0010,
        ResumePrinter = 0x0011,
        PurgeJobs = 0x0012
    }
}
