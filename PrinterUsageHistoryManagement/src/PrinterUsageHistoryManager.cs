namespace PrinterUsageHistoryManagement
{
    /// <summary>
    /// Notes which print queues are used. Nothing in the client reads a usage history, so each
    /// use is only written to the log.
    /// </summary>
    public static class PrinterUsageHistoryManager
    {
        /// <summary>
        /// A job from the queue with this resource id was printed completely.
        /// </summary>
        public static void OnPrinterUsed(string queueResId)
        {
            if (string.IsNullOrEmpty(queueResId))
            {
                SimpleLog.Log.Debug("PrinterUsageHistory: Printer used, no source queue");
                return;
            }
            SimpleLog.Log.Info("PrinterUsageHistory: Printer used from queue {0}", queueResId);
        }
    }
}
