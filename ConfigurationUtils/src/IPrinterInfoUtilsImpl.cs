using System.Collections.Generic;
using PrinterInformation;

namespace ConfigurationUtils
{
    /// <summary>
    /// The platform part of PrinterInfoUtils: the print queues of this machine and their drivers.
    /// Set as PrinterInfoUtils.Implementation at start (Windows: PrinterInfoUtilsWin.Initialize).
    /// </summary>
    public interface IPrinterInfoUtilsImpl
    {
        /// <summary>
        /// The queues on the client's own IPP ports, joined with the cached queue and printer
        /// records.
        /// </summary>
        List<QueueInfo> getInstalledQueuesImpl();

        /// <summary>
        /// Every queue of the machine except those on temporary ports; includeShared adds the
        /// shared queues that are not on the ignore list.
        /// </summary>
        List<QueueInfo> getAllQueuesImpl(bool includeShared = false);

        void AddQueueToIgnoreListImpl(string printQueueName);

        void RemoveQueueFromIgnoreListImpl(string printQueueName);

        List<DriverInfo> getDriverInfoALLImpl(string driverName);

        DriverInfo getDriverInfoOSImpl(string driverName);

        /// <summary>
        /// conf: cached printers within the workstation's networks, total: all queues of the
        /// machine, torrario: the queues on the client's ports.
        /// </summary>
        void getPrintersCountImpl(out int conf, out int total, out int torrario);

        /// <summary>
        /// The connected (shared from another machine) queues, by full name.
        /// </summary>
        List<string> getSharesImpl();
    }
}
