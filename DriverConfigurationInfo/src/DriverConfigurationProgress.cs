namespace DriverConfigurationInfo
{
    /// <summary>
    /// Progress of driver configuration task profileID, sent to the UI: the step, the temporary
    /// printer it works on, whether the task is still running, and whether the UI is to let the
    /// user edit the configuration now (answered with DriverConfigurationUIDone).
    /// </summary>
    public class DriverConfigurationProgress
    {
        public DriverConfigTaskActivity activity;
        public int profileID;
        public string printerName;
        public bool running;
        public bool awaitUI;

        public DriverConfigurationProgress(DriverConfigTaskActivity activity, int profileID, string printerName, bool running, bool awaitUI)
        {
            this.activity = activity;
            this.profileID = profileID;
            this.printerName = printerName;
            this.running = running;
            this.awaitUI = awaitUI;
        }
    }
}
