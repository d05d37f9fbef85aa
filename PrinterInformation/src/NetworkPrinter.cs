using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using NetworkUtils;

namespace PrinterInformation
{
    /// <summary>
    /// A printer found on the network or behind a local queue, with what SNMP and IPP told about it.
    /// The probe posts these to the cloud. Nullable values were not read from the device.
    /// </summary>
    public class NetworkPrinter
    {
        public string printerName;
        public string serverName;
        public string portName;
        public string driverName;
        public string location;
        public string model;
        public string manufacturer;
        public string serialNumber;
        public string IEEE1284;
        public string hardwareId;
        public string networkUid;
        [JsonConverter(typeof(NetworkAddressConverter))]
        public NetworkAddress address;
        [JsonConverter(typeof(PhysicalAddressConverter))]
        public PhysicalAddress MACaddress;
        public List<string> availablePDLs = new List<string>();
        public bool homeOffice;
        public bool? colorSupport;
        public bool? duplexSupport;
        public string printerStatus;
        public string printerErrors;
        public int? markerCyan;
        public int? markerYellow;
        public int? markerBlack;
        public int? markerMagenta;
        public int? duplexSheets;
        public int? simplexSheets;
        public int? totalSheets;
        public int? monoImpression;
        public int? colorImpression;
        public int? totalImpression;
        public string pollStatus;
        public string ippPrinterAttributes;
        public ippSupported ippSupport;

        private int attrValue;

        /// <summary>
        /// The Windows printer attributes of the local queue; takes any enum or number and reads
        /// back as int.
        /// </summary>
        public dynamic attr
        {
            get { return attrValue; }
            set { attrValue = Convert.ToInt32(value); }
        }
    }
}
