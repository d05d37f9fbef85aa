using System;
using System.Net.Http;
using System.Threading;
using PixDefault;
using PixHttpClientLib;

namespace NetworkUtils
{
    /// <summary>
    /// Watches for the cloud server to come back after a failed request. One watch runs at a
    /// time: it reports the server as down at once, then asks the server until it answers and
    /// reports it as up.
    /// </summary>
    public static class serverAvailable
    {
        private static readonly object syncObj = new object();
        private static bool testingInProgress = false;

        /// <summary>Pause between two tries.</summary>
        private const int pollIntervalMs = 10000;
        /// <summary>How long one try waits for an answer.</summary>
        private const int requestTimeoutSeconds = 10;

        public static bool isTestingForServerAvailabilityInProgress()
        {
            lock (syncObj)
            {
                return testingInProgress;
            }
        }

        /// <summary>
        /// Calls serverAvailableCB(false) and starts a background watch that calls
        /// serverAvailableCB(true) once the server answers. While a watch runs, further calls
        /// do nothing: the running watch reports for them.
        /// </summary>
        public static void waitForServerAvailability(Func<bool, bool> serverAvailableCB)
        {
            if (serverAvailableCB == null)
            {
                return;
            }

            lock (syncObj)
            {
                if (testingInProgress)
                {
                    SimpleLog.Log.Debug("serverAvailable: Test for server availability already running");
                    return;
                }
                testingInProgress = true;
            }

            SimpleLog.Log.Info("serverAvailable: Server not available, waiting for it");
            try
            {
                serverAvailableCB(false);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("serverAvailable: Callback exception: {0}", ex.Message);
            }

            Thread watch = new Thread(() => watchServer(serverAvailableCB));
            watch.IsBackground = true;
            watch.Name = "ServerAvailable";
            watch.Start();
        }

        private static void watchServer(Func<bool, bool> serverAvailableCB)
        {
            try
            {
                int tries = 1;
                while (!isServerAnswering())
                {
                    Thread.Sleep(pollIntervalMs);
                    tries++;
                }
                SimpleLog.Log.Info("serverAvailable: Server available again after {0} tries", tries);
                serverAvailableCB(true);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("serverAvailable: Exception: {0}", ex.Message);
            }
            finally
            {
                // Cleared after the callback, so a request that sees the server down meanwhile
                // does not start a second watch.
                lock (syncObj)
                {
                    testingInProgress = false;
                }
            }
        }

        /// <summary>
        /// True when the tenant URL of the server gives any HTTP answer below 500; a missing
        /// token (401) or an unknown path (404) still means the server is there.
        /// </summary>
        private static bool isServerAnswering()
        {
            string url = null;
            try
            {
                url = string.Format(DefaultValues.ServerURL, DefaultValues.ServerPort, DefaultValues.TenantID);
                using (PixHttpClient client = PixHttpClient.Create("Default"))
                {
                    client.Timeout = TimeSpan.FromSeconds(requestTimeoutSeconds);
                    using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        message.Headers.Add("User-Agent", "Torrario Client (" + Win32Utils.getClientVersion() + ")");
                        using (HttpResponseMessage response = client.Send(message))
                        {
                            SimpleLog.Log.Debug("serverAvailable: {0} answered {1}", url, response.StatusCode);
                            return (int)response.StatusCode < 500;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Debug("serverAvailable: No answer from {0}: {1}", url, ex.Message);
                return false;
            }
        }
    }
}
