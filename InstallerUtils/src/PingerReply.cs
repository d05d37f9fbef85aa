using System.Net;
using static PixDefault.DefaultValues;

namespace InstallerUtils
{
    /// <summary>
    /// Result of one pinged address.
    /// </summary>
    public class PingerReply
    {
        public ErrorCodes cc;
        /// <summary>
        /// The local address the answer came in on; null when no answer came.
        /// </summary>
        public IPAddress localIP;
        public IPAddress remoteIP;

        public PingerReply(IPAddress remote, IPAddress local)
        {
            remoteIP = remote;
            localIP = local;
            cc = ErrorCodes.UNKNOWN_ERROR;
        }
    }
}
