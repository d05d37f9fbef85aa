namespace Spooler
{
    /// <summary>
    /// States of a spool job, as SpoolerEvt reports them.
    /// </summary>
    public enum spoolJobState
    {
        JobWait,
        JobLock,
        JobConnecting,
        JobPrinting,
        JobDone,
        JobInError,
        PrinterError,
        PrinterErrorRetry
    }

    public delegate void SpoolerEventHandler(object sender, SpoolerEventArgs e);
}
