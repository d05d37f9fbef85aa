/*
 * Keeps a cached "force offline" flag fresh by fetching it on a background thread, and lets
 * callers read it at once or after a short wait for a fresh value. A caller signals
 * StatusUpdateThreadEventHandle. The thread wakes and fetches through CloudStatusReader only when
 * the last fetch is older than the maximum age. It then stores Offline and the check time and
 * signals StatusUpdatedEventHandle, which releases one waiting caller. Nothing is fetched until
 * Start runs, and before Start or after Stop both getters return the stored Offline without waking
 * the thread.
 */
using PixDefault;
using System;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using SecureTempManagement;
using SimpleLog;
using PixHttpClientLib;

namespace CloudStatusManagement
{
    public class CloudStatusDto
    {
        public OnlineStatusOverrideDto OnlineStatusOverride { get; set; }
    }

    public class CloudStatusManager : ICloudStatusProvider
    {
        private const int DefaultClientTimeoutMillis = 5 * 1000; // 5 seconds
        private const int DefaultStatusMaxAgeMillis = 5 * 60 * 1000; // 5 minutes

        /// <summary>
        /// Guards LastStatusCheckDateTime, because DateTime is a multi-field struct and is written
        /// on the update thread while callers read it.
        /// </summary>
        private object LastStatusCheckDateTimeLockObject { get; } = new object();

        private volatile bool _running;
        /// <summary>
        /// Set once by Start and never cleared, so the thread, which can run only once, is never
        /// started a second time.
        /// </summary>
        private volatile bool _ran;

        /// <summary>
        /// Starts signalled, so the thread's first WaitOne returns at once.
        /// </summary>
        private AutoResetEvent StatusUpdateThreadEventHandle { get; } = new AutoResetEvent(true);
        private AutoResetEvent StatusUpdatedEventHandle { get; } = new AutoResetEvent(false);
        internal volatile bool Offline;
        private int ClientTimeoutMillis { get; }
        private int StatusMaxAgeMillis { get; }

        /// <summary>
        /// Starts as DateTime.MinValue, so the age is huge and the first wake-up always fetches.
        /// </summary>
        private DateTime LastStatusCheckDateTime { get; set; }
        private Thread StatusUpdateThread { get; }

        private CloudStatusReader CloudStatusReader { get; } 
        
        public CloudStatusManager(CloudStatusReader cloudStatusReader) :
            this(cloudStatusReader, DefaultClientTimeoutMillis, DefaultStatusMaxAgeMillis)
        {
        }

        public CloudStatusManager() :
            this(new CloudStatusReader(), DefaultClientTimeoutMillis, DefaultStatusMaxAgeMillis)
        {
        }

        public CloudStatusManager(CloudStatusReader cloudStatusReader, int clientTimeoutMillis, int statusMaxAgeMillis)
        {
            CloudStatusReader = cloudStatusReader;
            ClientTimeoutMillis = clientTimeoutMillis;
            StatusMaxAgeMillis = statusMaxAgeMillis;
            StatusUpdateThread = new Thread(StatusUpdateThreadFunction) { Name = "StatusUpdateThread" };
        }

        /// <summary>
        /// Returns the cached value at once and only asks the thread to refresh it in the
        /// background if it is stale.
        /// </summary>
        public bool GetForceOfflineNoWait()
        {
            if (_running)
            {
                WakeUpStatusUpdateThread();
            }

            return Offline;
        }

        public bool GetForceOfflineWaitWhileStale()
        {
            return GetForceOfflineWaitWhileStale(ClientTimeoutMillis);
        }

        public void Start()
        {
            Log.Info("CloudStatusManager: Starting");
            // A second Start does not start or reinitialise anything; it only logs.
            if (_ran == false)
            {
                _ran = _running = true;

                Log.Debug("CloudStatusManager: Starting StatusUpdateThread");
                StatusUpdateThread.Start();

                Log.Debug("CloudStatusManager: Downloading initial offline state");
                // Blocks for up to ClientTimeoutMillis so that Offline holds a downloaded value
                // when Start returns, unless the download is slower than that.
                var initialOfflineState = GetForceOfflineWaitWhileStale();

                Log.Debug($"CloudStatusManager: initialOfflineState={initialOfflineState}");
            }
            Log.Info("CloudStatusManager: Started and initialized");
        }

        public void Stop()
        {
            Log.Info($"CloudStatusManager: Stopping, _running={_running}");
            if (_running)
            {
                Log.Debug("CloudStatusManager: Signalling StatusUpdateThread to stop");
                // Cleared before waking the thread so the loop condition sees false and the loop
                // exits instead of fetching.
                _running = false;
                WakeUpStatusUpdateThread();

                if (StatusUpdateThread.IsAlive)
                {
                    Log.Debug("CloudStatusManager: Waiting for StatusUpdateThread");
                    StatusUpdateThread.Join();
                }
            }

            Log.Info("CloudStatusManager: Stopped");
        }

        private void WakeUpStatusUpdateThread()
        {
            StatusUpdateThreadEventHandle.Set();
        }

        /// <summary>
        /// Never throws: a wait failure is logged and the last stored Offline is returned, which
        /// may be stale or the default false.
        /// </summary>
        private bool GetForceOfflineWaitWhileStale(int clientTimeoutMillis)
        {
            if (_running)
            {
                try
                {
                    WakeUpStatusUpdateThread();
                    WaitStatusIsCurrent(clientTimeoutMillis);
                }
                catch (Exception e)
                {
                    Log.Error($"CloudStatusManager: GetForceOfflineWaitWhileStale return Offline={Offline},"
                              + $" and continue in spite of exception={e.Message}");
                }
            }

            return Offline;
        }

        private void StatusUpdateThreadFunction()
        {
            Log.Debug("CloudStatusManager: StatusUpdateThread, Started");

            // Each WaitOne consumes one signal, so many wake-ups sent during a fetch collapse into
            // a single extra pass.
            while (_running && StatusUpdateThreadEventHandle.WaitOne())
            {
                // Freshness is checked again, so wake-ups within StatusMaxAgeMillis of the last
                // fetch cost no download.
                if (_running && !CloudStatusIsCurrent())
                {
                    Offline = CloudStatusReader.GetForceOffline();
                    SetLastStatusCheckDateTimeToNow();
                    // The time is stamped before signalling, so a released waiter sees
                    // CloudStatusIsCurrent as true and leaves its loop.
                    StatusUpdatedEventHandle.Set();
                }
            }

            Log.Debug("CloudStatusManager: StatusUpdateThread, Cleaning up");
            // The events are disposed here, on the thread that leaves the loop, after Stop has
            // stopped the wake-ups.
            StatusUpdateThreadEventHandle.Dispose();
            StatusUpdatedEventHandle.Dispose();

            Log.Debug("CloudStatusManager: StatusUpdateThread, Stopped");
        }

        private bool CloudStatusIsCurrent()
        {
            // With a 300000 ms maximum, a fetch 240000 ms ago counts as current and one 310000 ms
            // ago counts as stale.
            return GetLastStatusCheckAgeMillis() < StatusMaxAgeMillis;
        }

        private DateTime GetLastStatusCheckDateTime()
        {
            DateTime retval;
            lock (LastStatusCheckDateTimeLockObject)
            {
                retval = LastStatusCheckDateTime;
            }

            return retval;
        }

        private long GetLastStatusCheckAgeMillis()
        {
            return (long)(DateTime.Now - GetLastStatusCheckDateTime()).TotalMilliseconds;
        }

        private void SetLastStatusCheckDateTimeToNow()
        {
            lock (LastStatusCheckDateTimeLockObject)
            {
                LastStatusCheckDateTime = DateTime.Now;
            }
        }

        private void WaitStatusIsCurrent(int clientTimeoutMillis)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Lets one caller wait at a time, because the auto-reset StatusUpdatedEventHandle
            // releases only one waiter for each update.
            lock (this)
            {
                var remainingTimeout = clientTimeoutMillis - (int)stopWatch.ElapsedMilliseconds;
                // A signal left over from an earlier update is consumed and the wait repeats while
                // the status is still stale.
                while ((remainingTimeout > 0)
                    && (!CloudStatusIsCurrent()))
                {
                    if (!StatusUpdatedEventHandle.WaitOne(remainingTimeout))
                    {
                        Log.Error("CloudStatusManager: WaitStatusIsCurrent, Continue in spite of timed out StatusUpdatedEventHandle.WaitOne(). Returned Offline status will be stale.");
                        break;
                    }

                    // With a 5000 ms timeout and 1200 ms already spent, the next wait is limited
                    // to 3800 ms.
                    remainingTimeout = clientTimeoutMillis - (int)stopWatch.ElapsedMilliseconds;
                }
            }
        }
    }
}
