namespace PrinterInformation
{
    /// <summary>
    /// State of a queue work item. Success (to install) and Removed (to remove) are set on items
    /// before they go to the installer, done when it finished them; Installed and Updated are
    /// shown in the UI; the driver values come from the check before a driver upload.
    /// </summary>
    public enum PrinterStatus
    {
        Success,
        Removed,
        done,
        Installed,
        Updated,
        noDriver,
        invalidDriver,
        violitedDriver
    }
}
