namespace NotifyPrinting
{
    /// <summary>
    /// Asks the UI of session sess whether a job is to be printed now or later; printLater is the
    /// choice offered first.
    /// </summary>
    public class printLaterReq
    {
        public int sess;
        public bool printLater;
    }
}
