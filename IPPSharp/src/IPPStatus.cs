namespace IPPSharp
{
    /// <summary>
    /// Status codes (RFC 8011 appendix B); 0x0000-0x00FF are successful, 0x0400-0x04FF client
    /// errors and 0x0500-0x05FF server errors.
    /// </summary>
    public enum IPPStatus
    {
        SuccessfulOk = 0x0000,
        SuccessOK = SuccessfulOk,
        ClientErrorBadRequest = 0x0400,
        ClientErrorNotFound = 0x0406,
        ClientErrorDocumentFormatError = 0x0411,
        ClientErrorCompressionNotSupported = 0x040F,
        ServerErrorInternalError = 0x0500,
        ServerErrorOperationNotSupported = 0x0501
    }
}
