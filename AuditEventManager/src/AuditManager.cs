using PrinterInformation;

namespace AuditEventManager
{
    /// <summary>
    /// The audit trail of the client. Each event is one line in the log, prefixed "Audit:", with
    /// its type, error code, text and the ids it concerns.
    /// </summary>
    public static class AuditManager
    {
        /// <summary>
        /// An event that concerns no printer or job, such as a failed cloud connection.
        /// </summary>
        public static void AddAuditEvent(AuditErrorType type, int errorCode, string text)
        {
            SimpleLog.Log.Error("Audit: {0}, code: {1}, {2}", type, errorCode, text);
        }

        /// <summary>
        /// An event about a job sent to a print queue.
        /// </summary>
        public static void AddAuditEvent(AuditErrorType type, int errorCode, string text, string printerId, string queueId)
        {
            SimpleLog.Log.Error("Audit: {0}, code: {1}, {2}, printer: {3}, queue: {4}", type, errorCode, text, printerId, queueId);
        }

        /// <summary>
        /// An event about a job being released to a printer.
        /// </summary>
        public static void AddAuditEvent(AuditErrorType type, int errorCode, string text, string signId, string jobId, string releaseId)
        {
            SimpleLog.Log.Error("Audit: {0}, code: {1}, {2}, printer signId: {3}, job: {4}, release: {5}", type, errorCode, text, signId, jobId, releaseId);
        }

        /// <summary>
        /// An event about a job sent to a print queue, given by its records. Any of them may be null.
        /// </summary>
        public static void AddAuditEvent(AuditErrorType type, int errorCode, string text, PrinterInfo printer, QueueInfo queue, DriverInfo driver)
        {
            SimpleLog.Log.Error("Audit: {0}, code: {1}, {2}, printer: {3}, queue: {4}, driver: {5}", type, errorCode, text,
                printer != null ? printer.ID : null, queue != null ? queue.ID : null, driver != null ? driver.name : null);
        }

        /// <summary>
        /// A print queue was changed from the cloud.
        /// </summary>
        public static void QueueChanged(string printerId, string queueId)
        {
            SimpleLog.Log.Info("Audit: Queue changed, printer: {0}, queue: {1}", printerId, queueId);
        }
    }
}
