namespace PrinterInformation
{
    /// <summary>
    /// Progress of a queue installation, sent to the UI with InstallUIProgress. No caller reads a
    /// member of it yet.
    /// </summary>
    public class Progress
    {
    }
}
