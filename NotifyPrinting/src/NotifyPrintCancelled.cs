namespace NotifyPrinting
{
    /// <summary>
    /// Tells the UI that a print job was cancelled: whether it was a print-later job, whether it
    /// was to go through the cloud, and whether that failed because there was no network.
    /// </summary>
    public class NotifyPrintCancelled
    {
        public bool printLater;
        public bool viaTheCloud;
        public bool stateNoNetwork;
    }
}
