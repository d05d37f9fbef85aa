namespace AuditEventManager
{
    /// <summary>
    /// What an audit event is about. AE_ values are security decisions on print jobs, the others
    /// are failures of the network link, the printer or the print file.
    /// </summary>
    public enum AuditErrorType
    {
        AE_SECURITYOPERATION,
        AE_UNKNOWNUSERRESPONSE,
        NETWORK_CONNECTION_ERROR,
        NETWORK_LOGIN_ERROR,
        missingPrinter,
        missingPrinterIP,
        printerConnectionError,
        printerConnectionLost,
        printerNotSupportingIPP,
        PrintFileDirectoryNotFound,
        PrintFileNotFound
    }
}
