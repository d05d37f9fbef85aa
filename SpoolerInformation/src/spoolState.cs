namespace SpoolerInformation
{
    /// <summary>
    /// State of a spooled job as shown to the UI.
    /// </summary>
    public enum spoolState
    {
        wait,
        locking,
        connecting,
        printing,
        retry,
        error,
        done
    }
}
