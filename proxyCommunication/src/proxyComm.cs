namespace proxyCommunication
{
    public static class proxyComm
    {
        /// <summary>
        /// What the cloud WebSocket hands to the service: API calls, data and log requests, device
        /// commands and monitor requests, and the connection events of the socket itself.
        /// </summary>
        public enum proxyDataType
        {
            API,
            DATA,
            LOG,
            cmdConnect,
            cmdDisconnect,
            cmdError,
            cmdMonitor,
            cmdDevCommand,
            cmdUnknown,
            duplicateWS
        }
    }
}
