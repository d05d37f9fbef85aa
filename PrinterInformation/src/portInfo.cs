using NetworkUtils;

namespace PrinterInformation
{
    /// <summary>
    /// How jobs are sent to a printer: the protocol, the TCP port it listens on and, for LPR, the
    /// queue name.
    /// </summary>
    public class portInfo
    {
        public printProtocol protocol;
        public int printPort;
        public string LPRqueueName;
    }
}
