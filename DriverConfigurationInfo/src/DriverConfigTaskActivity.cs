namespace DriverConfigurationInfo
{
    /// <summary>
    /// Steps of a driver configuration task, in the order they run.
    /// </summary>
    public enum DriverConfigTaskActivity
    {
        CREATE_PRINTER,
        DOWNLOAD_DRIVER,
        INSTALL_PRINTER_DRIVER,
        DRIVER_CONFIGURATION_TASK,
        REMOVE_PRINTER,
        DELETE_PRINTER
    }
}
