using System;
using Newtonsoft.Json;
using NetworkUtils;

namespace PrinterInformation
{
    /// <summary>
    /// One queue to install, remove or migrate, as the installer, the UI and the migration code pass
    /// it around; also a local queue found on the machine.
    /// </summary>
    public class PrinterDetails
    {
        /// <summary>
        /// Bits of the Windows printer attributes (PRINTER_INFO_2.Attributes).
        /// </summary>
        [Flags]
        public enum Attributes
        {
            // PRINTER_ATTRIBUTE_SHARED
            shared = 0x8,
            // PRINTER_ATTRIBUTE_NETWORK
            network = 0x10
        }

        public string name;
        public string signId;
        public string resId;
        public string printerID;
        public string networkID;
        public printerType type;
        public string location;
        public string model;
        public string serverName;
        public string portName;
        [JsonConverter(typeof(NetworkAddressConverter))]
        public NetworkAddress ipAddress;
        public DriverInfo driverInfo;
        /// <summary>
        /// The PPD lines of a CUPS queue (macOS).
        /// </summary>
        public string[] ppd;
        public bool active;
        public bool defaultDuplex;
        public bool defaultMono;
        public bool isTorrarioQueue;
        public bool selected;
        public bool discard;
        public PrinterStatus status;

        private int attrValue;

        /// <summary>
        /// The Windows printer attributes of the queue; takes any enum or number and reads back as
        /// Attributes.
        /// </summary>
        public dynamic attr
        {
            get { return (Attributes)attrValue; }
            set { attrValue = Convert.ToInt32(value); }
        }

        public PrinterDetails()
        {
        }

        public PrinterDetails(QueueInfo queue) : this(queue, false)
        {
        }

        public PrinterDetails(QueueInfo queue, bool selected)
        {
            this.selected = selected;
            name = queue.name;
            resId = queue.resId;
            printerID = queue.printerID;
            portName = queue.portName;
            driverInfo = queue.driverInfo;
            active = queue.active;
            defaultDuplex = queue.defaultDuplex;
            defaultMono = queue.defaultMono;
            attr = queue.attr;
            if (queue.printer != null)
            {
                setPrinter(queue.printer);
            }
        }

        public PrinterDetails(PrinterInfo printer)
        {
            name = printer.name;
            setPrinter(printer);
        }

        /// <summary>
        /// A copy of other under another name and driver.
        /// </summary>
        public PrinterDetails(PrinterDetails other, string name, DriverInfo driverInfo)
        {
            this.name = name;
            this.driverInfo = driverInfo;
            signId = other.signId;
            resId = other.resId;
            printerID = other.printerID;
            networkID = other.networkID;
            type = other.type;
            location = other.location;
            model = other.model;
            serverName = other.serverName;
            portName = other.portName;
            ipAddress = other.ipAddress;
            ppd = other.ppd;
            active = other.active;
            defaultDuplex = other.defaultDuplex;
            defaultMono = other.defaultMono;
            isTorrarioQueue = other.isTorrarioQueue;
            selected = other.selected;
            discard = other.discard;
            status = other.status;
            attr = other.attr;
        }

        private void setPrinter(PrinterInfo printer)
        {
            signId = printer.signId;
            printerID = printer.ID;
            networkID = printer.networkID;
            type = printer.type;
            location = printer.location;
            model = printer.model;
            if (!string.IsNullOrEmpty(printer.ipAddress))
            {
                ipAddress = NetworkAddress.Parse(printer.ipAddress);
            }
        }
    }
}
