using System;

namespace PrinterInformation
{
    /// <summary>
    /// Bits of the Windows printer attributes (PRINTER_INFO_2.Attributes) as held in QueueInfo.attr.
    /// </summary>
    [Flags]
    public enum PrinterAttribute
    {
        // PRINTER_ATTRIBUTE_WORK_OFFLINE
        PrinterAttributeWork = 0x400
    }
}
