using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Torrario.Utilities
{
    /// <summary>
    /// The BackgroundWorker component uses a C# thread with some translated native code to
    /// spin a queued method
    /// </summary>
    public class PixBackgroundWorker : IDisposable
    {
        #region Private Variables
        private bool isRunning = false;          // true if this component is performing a background job
        private bool cancellationPending = false;// true if the background work should handle cancel requests
        private bool autoDispose = false;        // true if this component should call Dispose() when background work completes

        // Used to check dispose state
        private bool disposedValue;
        #endregion

        #region Public Events
        /// <summary>
        /// Occurs when RunWorkerAsync is called. The handler performs the background work.
        /// </summary>
        public event DoWorkEventHandler DoWork;

        /// <summary>
        /// Occurs when the background operation has completed or has been cancelled.
        /// An event handler for this event can examine the Cancelled property of the event 
        /// argument passed to determine whether the operation completed, was cancelled, 
        /// or exited with an error.
        /// </summary>
        /// <remarks>
        /// For more information, see the Remarks section of BackgroundWorker.
        /// </remarks>
        public event RunWorkerCompletedEventHandler RunWorkerCompleted;

        /// <summary>
        /// Occurs when ReportProgress(int) is called.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged;
        #endregion

        #region Construction
        /// <summary>
        /// Initializes a BackgroundWorker using the default thread pool from .Net core
        /// </summary>
        /// <param name="_autoDispose">Indicates if this worker should dispose itself when background work completes</param>
        /// <param name="customThreadPool">Optionally provide a PixThreadPool instance to use</param>
        public PixBackgroundWorker(bool _autoDispose, PixThreadPool customThreadPool = null)
        {
            // Save the autoDispose here - need for other constructors to work correctly
            autoDispose = _autoDispose;

            // Store the custom thread pool reference
            CustomThreadPool = customThreadPool;
        }

        /// <summary>
        /// Constructor method for the BackgroundWorker that allows the caller to use 
        /// the default .Net core thread pool or provide a custom thread pool instance.
        /// Default behavior calls .Dispose() on this worker when background work is complete.
        /// </summary>
        public PixBackgroundWorker(PixThreadPool customThreadPool = null)
        {
            // Save the autoDispose here - need for other constructors to work correctly
            autoDispose = true;

            // Store the custom thread pool reference
            CustomThreadPool = customThreadPool;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets a value indicating whether the application has requested cancellation 
        /// of a background operation.
        /// </summary>
        public bool CancellationPending
        {
            get { return cancellationPending; }
        }

        /// <summary>
        /// Gets a value indicating whether the BackgroundWorker is running an asynchronous operation.
        /// </summary>
        public bool IsBusy
        {
            get { return isRunning; }
        }

        /// <summary>
        /// Gets or sets an optional custom thread pool used to run the background work
        /// </summary>
        public PixThreadPool CustomThreadPool { get; set; }

        #endregion

        #region Public Methods
        /// <summary>
        /// The BackgroundWorker provides a thread for a long-running background job without blocking the GUI
        /// Use this method to report progress back to the caller
        /// </summary>
        /// <param name="percentProgress">An int between 0 and 100</param>
        public void ReportProgress(int percentProgress)
        {
            // Passes a null user state, so ProgressChanged handlers must tolerate a null
            // UserState.
            ReportProgress(percentProgress, null);
        }

        /// <summary>
        /// The BackgroundWorker provides a thread for a long-running background job without blocking the GUI
        /// Use this method to report progress back to the caller
        /// </summary>
        /// <param name="percentProgress">An int between 0 and 100</param>
        public void ReportProgress(int percentProgress, object userState)
        {
            // Create event info
            ProgressChangedEventArgs args = new ProgressChangedEventArgs(percentProgress, userState);

            // Fire the progress action
            OnProgressChanged(args);
        }

        /// <summary>
        /// Requests cancellation of a pending background operation.
        /// – If the requested background operation has not already been cancelled, the CancellationPending property is set to true.
        /// </summary>
        /// <remarks>
        /// You can poll the state of the CancellationPending property from inside the handler for the DoWork event. 
        /// If your background operation allows for cancellation, exit the handler when CancellationPending is true. 
        /// </remarks>
        public void CancelAsync()
        {
            // This only sets a flag; the DoWork handler must poll CancellationPending and set
            // Cancel on its args for the run to be reported as cancelled.
            cancellationPending = true;
        }

        /// <summary>
        /// Starts execution of a background operation. 
        /// </summary>
        /// <remarks>
        /// RunWorkerAsync raises the DoWork event, which starts your background operation.
        /// The background operation is performed on a separate thread.
        /// If your background operation depends on an argument, assign the argument to the argument parameter of RunWorkerAsync. 
        /// Inside the DoWork event handler, you can extract the parameter from the DoWorkEventArgs.
        /// Argument property.Do not access user interface controls inside your DoWork event handler. 
        /// Instead, communicate to your user interface through the ProgressChanged and RunWorkerCompleted events.
        /// </remarks>
        /// <exception cref="InvalidOperationException">Occurs if the worker is already busy</exception>
        public void RunWorkerAsync()
        {
            RunWorkerAsync(null);
        }

        /// <summary>
        /// Starts execution of a background operation. 
        /// </summary>
        /// <remarks>
        /// RunWorkerAsync raises the DoWork event, which starts your background operation.
        /// The background operation is performed on a separate thread.
        /// If your background operation depends on an argument, assign the argument to the argument parameter of RunWorkerAsync. 
        /// Inside the DoWork event handler, you can extract the parameter from the DoWorkEventArgs.
        /// Argument property.Do not access user interface controls inside your DoWork event handler. 
        /// Instead, communicate to your user interface through the ProgressChanged and RunWorkerCompleted events.
        /// </remarks>
        /// <param name="argument">Optional parameter that is passed to the DoWork handler</param>
        /// <exception cref="InvalidOperationException">Occurs if the worker is already busy</exception>
        public void RunWorkerAsync(object argument)
        {
            // The busy check and the set below are not locked, so two threads calling at the same
            // moment can both pass; the guard only stops a second start from a caller that sees
            // the first one's state.
            if (isRunning)
            {
                throw new InvalidOperationException("WorkerAlreadyRunning");
            }

            // Initialize the thread state
            isRunning = true;
            // Clearing the request here means a CancelAsync made before the start is discarded;
            // only requests made after this point reach the DoWork handler.
            cancellationPending = false;

            // Run using OS Thread Pool if no custom thread pool is provided
            if (CustomThreadPool == null)
            {
                // If queuing fails, isRunning stays true, so every later call throws the busy
                // exception until the object is replaced.
                if (!ThreadPool.QueueUserWorkItem(ThreadPoolCallback, argument))
                {
                    throw new InvalidOperationException("Failed to queue user work item");
                }
            }
            else
            {
                // Use custom thread pool
                CustomThreadPool.QueueWorkItem(ThreadPoolCallback, argument);
            }   
        }

        /// <summary>
        /// Thread pool callback function. This method performs the actual background work.
        /// </summary>
        /// <param name="argument">Parameter object passed from the client</param>
        private void ThreadPoolCallback(object argument)
        {
            object result = null;
            Exception executionError = null;
            bool isCanceled = false;
            RunWorkerCompletedEventArgs completionArgs;

            try
            {
                DoWorkEventArgs myArgs = new DoWorkEventArgs(argument);
                OnDoWork(myArgs);

                // Background work capture
                if (myArgs.Cancel == true)
                {
                    // Background work was canceled
                    isCanceled = true;
                }
                else
                {
                    // Result is kept only when the handler did not set Cancel; a cancelled run
                    // always reports a null result.
                    result = myArgs.Result;
                }
            }
            catch (Exception e)
            {
                // Capture error info
                executionError = e;
            }

            // Send completion event
            completionArgs = new RunWorkerCompletedEventArgs(result, executionError, isCanceled);
            // Completion is raised on the pool thread, not on the thread that called
            // RunWorkerAsync, so handlers that touch UI state must marshal back themselves.
            OnOperationCompleted(completionArgs);

            // Clean up
            if (autoDispose == true && !isRunning)
            {
                // With autoDispose set, the worker clears all its event handlers after a run whose
                // completion handler did not start another, so a later RunWorkerAsync still runs
                // but no DoWork, progress or completion handler is attached.
                Dispose();
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Applations can override this method to receive background work event notification
        /// </summary>
        /// <param name="args">A DoWorkEventArgs containing the background work object</param>
        protected virtual void OnDoWork(DoWorkEventArgs args)
        {
            DoWork?.Invoke(this, args);
        }

        /// <summary>
        /// Sends OperationCompleted event and resets current thread state
        /// </summary>
        /// <param name="args">A RunWorkerCompletedEventArgs containing background work details</param>
        protected virtual void OnOperationCompleted(RunWorkerCompletedEventArgs args)
        {
            // reset state
            isRunning = false;
            // State is reset before the handler runs, so a completion handler may call
            // RunWorkerAsync again to chain another job.
            cancellationPending = false;

            RunWorkerCompleted?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatch for ProgressChanged
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnProgressChanged(ProgressChangedEventArgs args)
        {
            // Progress is raised on whichever thread calls ReportProgress, normally the background
            // thread inside DoWork.
            ProgressChanged?.Invoke(this, args);
        }
        #endregion

        #region IDispose Pattern

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Free any resources owned by my instance variables
                    DoWork = null;
                    RunWorkerCompleted = null;
                    ProgressChanged = null;
                }
                // The flag makes repeat Dispose calls do nothing after the first.
                disposedValue = true;
            }
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            // There is no finalizer in this class, so this call only matters for subclasses that
            // add one.
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Pluggable thread pool implementation used by PixBackgroundWorker. 
    /// This implementation allows subclassing for thread initialization 
    /// This would work for a TCP server implementation where each thread has a dedicated TCP port
    /// that is used to process one transaction at a time.
    /// </summary>
    public class PixThreadPool : IDisposable
    {
        #region Types
        public delegate void WorkerThreadInitializer(Thread thread);
        #endregion

        #region Private Properties
        private List<Thread> workerThreads = new List<Thread>();
        private Queue<Tuple<WaitCallback, object>> workItems = new Queue<Tuple<WaitCallback, object>>();
        private bool shutdownRequest = false;
        private AutoResetEvent workItemAdded = new AutoResetEvent(false);
        private ManualResetEvent shutdownSignal = new ManualResetEvent(false);

        // Used to check dispose state
        private bool disposedValue;
        #endregion

        #region Construction
        public PixThreadPool(string name, WorkerThreadInitializer workerThreadInitializer = null)
        {
            Name = name;
            // One thread per logical processor, e.g. 8 threads on an 8-core machine with
            // hyper-threading off.
            ThreadCount = Environment.ProcessorCount;
            Initialize(workerThreadInitializer);
        }

        /// <summary>
        /// Constructor for pool thread implementation that allows the caller to 
        /// code the number of active threads in the pool
        /// </summary>
        /// <param name="name">Name of the thread pool</param>
        /// <param name="threadCount">Number of active threads in the pool</param>
        /// <param name="workerThreadInitializer">Optional thread initializer</param>
        public PixThreadPool(string name, int threadCount, WorkerThreadInitializer workerThreadInitializer = null)
        {
            Name = name;
            ThreadCount = threadCount;
            Initialize(workerThreadInitializer);
        }
        #endregion

        #region Public Properties
        public string Name { get; private set; }
        public int ThreadCount { get; private set; }

        /// <summary>
        /// Returns a count of pending object in the queue
        /// </summary>
        public int CurrentWorkItemCount
        {
            get
            {
                lock (workItems)
                {
                    return workItems.Count;
                }
            }
        }

        /// <summary>
        /// Queues a work item in the thread handler queue
        /// </summary>
        /// <param name="waitCallback">Function to call on a thread</param>
        /// <param name="param">Parameter to pass</param>
        public void QueueWorkItem(WaitCallback waitCallback, object param)
        {
            lock (workItems)
            {
                workItems.Enqueue(new Tuple<WaitCallback, object>(waitCallback, param));
                // Set is called inside the lock so the signal is raised only after the item is
                // visible in the queue; a waiting worker that wakes will find at least this item
                // unless another worker took it first.
                workItemAdded.Set();
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Initializes thread pool hanlders
        /// </summary>
        /// <param name="workerThreadInitializer"></param>
        private void Initialize(WorkerThreadInitializer workerThreadInitializer)
        {
            // Threads are created and started in the constructor, so a pool with a thread count of
            // zero or less starts no threads and queued items are never run.
            for (int i = 0; i < ThreadCount; i++)
            {
                // Background threads do not keep the process alive, so pending work items are
                // dropped at process exit.
                Thread currentThread = new Thread(new ParameterizedThreadStart(WorkerThreadMain))
                {
                    IsBackground = true
                };

                // Allow customizatio 
                if (workerThreadInitializer != null)
                {
                    // The initializer runs before Start, so it can still set properties such as
                    // priority or apartment state that must be fixed before the thread begins.
                    workerThreadInitializer(currentThread);
                }

                // Handle internal collection
                workerThreads.Add(currentThread);

                // Start the thread
                currentThread.Start(i);
            }
        }

        private void CleanUp()
        {
            // Signal worker threads to stop
            shutdownRequest = true;
            shutdownSignal.Set();

            // Remove unmanaged resources
            if (workItemAdded != null)
            {
                // Blocked workers are woken by the shutdown signal set above; a worker that reaches
                // the wait after this point sees an exception, which the outer catch absorbs.
                workItemAdded.Dispose();
                workItemAdded = null;
            }

            // Remove object refs
            if (workerThreads != null)
            {
                // Clearing the list only drops references; the threads themselves are not joined
                // and may still be finishing a work item.
                workerThreads.Clear();
                workerThreads = null;
            }
        }

        private void WorkerThreadMain(object param)
        {
            try
            {
                int threadIndex = (int)param;

                Thread.CurrentThread.Name = $"{Name}-{threadIndex}";

                // The flag is only read at the top of each pass, so a thread blocked in the wait
                // does not see a shutdown until the shutdown signal wakes it; the loop then ends.
                while (!shutdownRequest)
                {
                    Tuple<WaitCallback, object> workItem = null;
                    int workItemCount = 0;
                    
                    // Synchronize access while reading the item count
                    lock (workItems)
                    {
                        workItemCount = workItems.Count;
                    }

                    // Wait until an item is added
                    if (workItemCount <= 0)
                    {
                        // No items in the queue - wait for a new item to be signaled
                        WaitHandle.WaitAny(new WaitHandle[] { workItemAdded, shutdownSignal });
                    }
                    
                    // Synchronize access while reading the next item to process
                    lock (workItems)
                    {
                        // The count is checked again under the lock because another worker may
                        // have taken the item between the count read and this point, or the wait
                        // may have returned after the queue was emptied.
                        if (workItems.Count > 0)
                        {
                            workItem = workItems.Dequeue();
                        }
                        // The count is read again but not used before the next loop pass, which
                        // reads it afresh under the lock.
                        workItemCount = workItems.Count;
                    }

                    // Process the selected item
                    if (workItem != null)
                    {
                        // Exceptions from a work item are swallowed here so one failing callback
                        // does not end this worker thread; PixBackgroundWorker catches its own
                        // errors first and reports them through RunWorkerCompleted.
                        try
                        {
                            // Call the canned operation
                            workItem.Item1(workItem.Item2);
                        }
                        catch (Exception)
                        {
                            // Ignore exceptions thrown by the work item
                        }
                    }
                }
            }
            catch
            {

            }
        }
        #endregion
        #region IDispose Pattern

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(disposing As Boolean)' below.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Free bound objects and call .Clear() on arrays
                    CleanUp();
                }
                disposedValue = true;
            }
        }
        #endregion
        #endregion
    }
}
