namespace IPPSharp
{
    /// <summary>
    /// What IPPReqParser.ParseRequest hands back to the web server: the request, the response to
    /// send, and the job it concerns.
    /// </summary>
    public class IPPServerResponse
    {
        public IPPRequest ippRequest;
        public IPPResponse ippResponse;
        public int jobId = -1;
        public string jobName = string.Empty;
        public string printerUri = string.Empty;
        public int copies = 1;
    }
}
