using System.Net;

namespace StatisticalManager
{
    /// <summary>
    /// Usage counters of the client: traffic to the server, server and printer errors, scan jobs,
    /// printers, proxy state and the workstation's ids. The values are kept in memory and each
    /// change is written to the log at Debug level; nothing reports them elsewhere.
    /// </summary>
    public static class StatMgr
    {
        private static readonly object syncObj = new object();

        private static long requestsSent = 0;
        private static long bytesSent = 0;
        private static long sendTimeMs = 0;
        private static long responsesReceived = 0;
        private static long bytesReceived = 0;
        private static long serverErrors = 0;
        private static long printerErrors = 0;
        private static string lastPrinterError = string.Empty;
        private static int printersCount = 0;
        private static int printersInstalled = 0;
        private static int printersInNetworks = 0;
        private static bool proxyConnected = false;
        private static string proxyUrl = string.Empty;
        private static long scanJobsAdded = 0;
        private static long scanJobsDeleted = 0;
        private static long scanJobsBytes = 0;
        private static string wsId = string.Empty;
        private static string networkId = string.Empty;

        #region Server traffic
        /// <summary>
        /// One request sent to the server: the time until its answer (or failure) and the bytes
        /// of its body.
        /// </summary>
        public static void setDataSent(long elapsedMs, int bytes)
        {
            lock (syncObj)
            {
                requestsSent++;
                sendTimeMs += elapsedMs;
                bytesSent += bytes;
                SimpleLog.Log.Debug("StatMgr: Sent {0} bytes in {1} ms; total {2} requests, {3} bytes, {4} ms", bytes, elapsedMs, requestsSent, bytesSent, sendTimeMs);
            }
        }

        /// <summary>
        /// One answer from the server with its size; 0 for an answer without usable content.
        /// </summary>
        public static void setDataRecv(int bytes)
        {
            lock (syncObj)
            {
                responsesReceived++;
                bytesReceived += bytes;
                SimpleLog.Log.Debug("StatMgr: Received {0} bytes; total {1} answers, {2} bytes", bytes, responsesReceived, bytesReceived);
            }
        }

        /// <summary>
        /// The status of a server answer. Every status is passed in; 400 and above count as
        /// errors.
        /// </summary>
        public static void serverError(HttpStatusCode status)
        {
            if ((int)status < 400)
            {
                return;
            }
            lock (syncObj)
            {
                serverErrors++;
                SimpleLog.Log.Debug("StatMgr: Server error {0} ({1}); total {2}", (int)status, status, serverErrors);
            }
        }
        #endregion

        #region Printers
        /// <summary>
        /// A job could not be sent to the printer at this address.
        /// </summary>
        public static void printerError(string printerIP)
        {
            lock (syncObj)
            {
                printerErrors++;
                lastPrinterError = printerIP ?? string.Empty;
                SimpleLog.Log.Debug("StatMgr: Printer error on {0}; total {1}", lastPrinterError, printerErrors);
            }
        }

        /// <summary>
        /// The printers of the machine: all queues, those managed by the client, and those whose
        /// network is one of the workstation's networks.
        /// </summary>
        public static void setPrinters(int count, int installed, int inNetworks)
        {
            lock (syncObj)
            {
                printersCount = count;
                printersInstalled = installed;
                printersInNetworks = inNetworks;
                SimpleLog.Log.Debug("StatMgr: Printers {0}, installed {1}, in our networks {2}", printersCount, printersInstalled, printersInNetworks);
            }
        }
        #endregion

        #region Proxy connection
        /// <summary>
        /// The state of the cloud WebSocket connection and its URL (empty when closed).
        /// </summary>
        public static void setProxy(bool connected, string url)
        {
            lock (syncObj)
            {
                proxyConnected = connected;
                proxyUrl = url ?? string.Empty;
                SimpleLog.Log.Debug("StatMgr: Proxy connected: {0}, URL: {1}", proxyConnected, proxyUrl);
            }
        }
        #endregion

        #region Scans
        public static void setScanJobsAdded(int count)
        {
            lock (syncObj)
            {
                scanJobsAdded += count;
                SimpleLog.Log.Debug("StatMgr: Scan jobs added: {0}", scanJobsAdded);
            }
        }

        public static void setScanJobsDeleted(int count)
        {
            lock (syncObj)
            {
                scanJobsDeleted += count;
                SimpleLog.Log.Debug("StatMgr: Scan jobs deleted: {0}", scanJobsDeleted);
            }
        }

        /// <summary>
        /// The size of one uploaded scan.
        /// </summary>
        public static void setScanJobsBytes(long bytes)
        {
            lock (syncObj)
            {
                scanJobsBytes += bytes;
                SimpleLog.Log.Debug("StatMgr: Scan bytes: {0} (+{1})", scanJobsBytes, bytes);
            }
        }
        #endregion

        #region Workstation
        public static void setWSId(string id)
        {
            lock (syncObj)
            {
                wsId = id ?? string.Empty;
                SimpleLog.Log.Debug("StatMgr: Workstation id: {0}", wsId);
            }
        }

        /// <summary>
        /// The workstation's current networks (empty when none).
        /// </summary>
        public static void setNetworkId(string id)
        {
            lock (syncObj)
            {
                networkId = id ?? string.Empty;
                SimpleLog.Log.Debug("StatMgr: Network id: {0}", networkId);
            }
        }
        #endregion
    }
}
