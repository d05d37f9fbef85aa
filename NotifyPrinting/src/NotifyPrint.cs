namespace NotifyPrinting
{
    /// <summary>
    /// Tells the UI about a print job: its name, the queue it went to (empty for local printers)
    /// and whether it is held to be printed later.
    /// </summary>
    public class NotifyPrint
    {
        public string printer;
        public bool printLater;
        public string jobName;
    }
}
