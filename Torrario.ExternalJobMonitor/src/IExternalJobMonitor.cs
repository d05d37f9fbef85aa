using System;

namespace Torrario.ExternalJobMonitor
{
    /// <summary>
    /// Extern job monitors can be used to analyze and alter the print job before they enter Torrario.
    /// This interface specifies all methods that are called by the Torrario server software.
    /// You must implement all methods to use this interface.
    /// </summary>
    public interface IExternalJobMonitor
    {
        /// <summary>
        /// Will be called by the Torrario server software on startup. The initialization step should fetch all configuration file and/or registry 
        /// entries and initialize all resources that are required from this job monitor. Job monitors are instantiated when the Torrario server starts.
        /// If this method returns false, then the job monitor is Dequeued and will never be called. Make sure that all results of this 
        /// initialization steps are cloned in local variables of the job monitor class. The object will be Disposed directly after Dequeue so do not access 
        /// instance variables and resources that are disposed in Dispose.
        /// </summary>
        bool Initialize();

        /// <summary>
        /// Will be called by the Torrario server software to get a description of the monitor.
        /// </summary>
        /// <param name="id">Monitor name</param>
        /// <param name="description">Monitor description</param>
        void GetExternalJobMonitorInfo(out String id, out String description);
        
        /// <summary>
        /// Will be called by the Torrario server software to initiate a shutdown. All open resources must be 
        /// closed here.
        /// </summary>
        void Shutdown();

        /// <summary>
        /// A job received from the client
        /// </summary>
        public class JobInfo
        {
            /// <summary>
            /// Each field may be null, because all four are declared nullable and nothing here sets
            /// them. ExamineJob gets the object by ref, so a monitor can change these fields on the
            /// instance or assign a whole new JobInfo.
            /// </summary>
            public string? PrintQueueName;
            /// <summary>
            /// The four fields are public mutable fields with no validation. Any value a monitor
            /// writes here is passed on as it stands, including null or an empty string.
            /// </summary>
            public string? RequestingUserName;
            /// <summary>
            /// This class is nested inside the interface, so outside code names it
            /// IExternalJobMonitor.JobInfo. Moving it out of the interface changes that name for
            /// every monitor that uses it.
            /// </summary>
            public string? JobName;
            /// <summary>
            /// JobInfo has no queue or job id. A redirect is made only through the string that
            /// ExamineJob returns, not by editing PrintQueueName. OnPrintModeSet links the job to
            /// its internalJobId, and the later events use that id.
            /// </summary>
            public string? DocumentName;
        }

        /// <summary>
        /// Will be called by the Torrario Server whenever a new job has been received from a client. The job monitor can alter some job properties in this method. See the
        /// JobInfo class for a list of all accessable properties. The function result specifies what will happen with the job. Return "stop" or an empty 
        /// string when you don't want to change anthing, return "-" to deny the job (do not add it to Torrario) or return the name of a printqueue to redirect the job to another queue. The queue name must be specified without a colon. Only queues with *external* backends are accepted.
        /// </summary>
        /// <param name="jobInfo">Job properties</param>
        /// <returns>Job Monitor handling</returns>
        String ExamineJob(ref JobInfo jobInfo);

        /// <summary>
        /// This method is called by the Torrario server after the print mode has been set for a job.
        /// </summary>
        /// <param name="internalJobId">The unique job id. Use this for OnPrintJobDeleted() and OnPrintJobAcceptedByTorrario()</param>
        /// <param name="isPrintLater">True if the print-later mode has been selected</param>
        void OnPrintModeSet(String internalJobId, Boolean isPrintLater);

        /// <summary>
        /// This method is called by the Priting server when a job get permanently deleted from queue.
        /// </summary>
        /// <param name="internalJobId">Unique job identifier</param>
        /// <param name="reason">Reason of this event</param>
        void OnPrintJobDeleted(String internalJobId, String reason);

        /// <summary>
        /// Torrario has accepted the job and added it to the list of pending jobs.
        /// </summary>
        /// <param name="internalJobId">Internal job identifier that was specified in OnPrintModeSet()</param>
        /// <param name="torrarioJobId">External job identifier.</param>
        void OnPrintJobAcceptedByTorrario(String internalJobId, String torrarioJobId); 

        /// <summary>
        /// A print job has been released on any Torrario release station compatible printer.
        /// </summary>
        /// <param name="internalJobId">Internal job identifier</param>
        /// <param name="printerAddress">Printer URL. This can be an IPP/IPPS or an LPR url.</param>
        /// <param name="isPrintedInColor">True if the document is printed in color</param>
        /// <param name="isPrintedDuplex">True if the document is printed duplex</param>
        void OnPrintJobReleased(String internalJobId, String printerAddress, Boolean isPrintedInColor, Boolean isPrintedDuplex);            
    }
}
