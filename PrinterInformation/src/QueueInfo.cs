using System;
using System.Collections.Generic;

namespace PrinterInformation
{
    /// <summary>
    /// A print queue of the tenant on one of its printers, and the local queue installed for it.
    /// ID is the queue's resource URL, resId its last segment.
    /// </summary>
    public class QueueInfo
    {
        public string ID;
        public string resId;
        public string name;
        public string printerID;
        public PrinterInfo printer = new PrinterInfo();
        public DriverInfo driverInfo;
        public string portName;
        public bool active;
        public bool global;
        public bool autoInstall;
        public bool autoRemove;
        public bool defaultDuplex;
        public bool defaultMono;
        public bool mobilePrint;
        public bool printerCalledOutExternally;
        /// <summary>
        /// Group ids allowed to use the queue; null or empty means everyone.
        /// </summary>
        public List<string> groups;
        public List<string> autoInstallGroups;
        public List<string> defaultQueueGroups;

        private int attrValue;

        /// <summary>
        /// The Windows printer attributes of the installed queue (PRINTER_INFO_2.Attributes). It is
        /// set from System.Printing.PrintQueueAttributes on Windows and takes any enum or number;
        /// it reads back as PrinterAttribute.
        /// </summary>
        public dynamic attr
        {
            get { return (PrinterAttribute)attrValue; }
            set { attrValue = Convert.ToInt32(value); }
        }
    }
}
