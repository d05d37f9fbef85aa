/*
 * Queries one networked device over SNMP, and once over IPP, for printer facts: whether it is a
 * printer, its status and error bits, its vendor, identity details such as MAC, model, serial and
 * page description languages, and its toner levels and page counters. Callers go through
 * doDeviceQuery with a method name. That call replaces the shared result dictionary, resolves the
 * vendor from sysObjectID when none was given, and dispatches to private routines that write
 * string values into that dictionary under CollectData keys. Usage counters come from a routine
 * chosen by the uppercase vendor string, several of which fall back to doUsageGeneric, and toner
 * percentages come from getPrinterMibMarker or a vendor-specific marker reader. Counters that were
 * never filled keep the -99 sentinel and are written out as empty strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Lextm.SharpSnmpLib;
using PrinterInformation;
using ConfigurationUtils;
using SimpleLog;
using IPPSharp;

namespace DeviceManagement
{
    /// <summary>
    /// Holds the SNMP settings for one device address plus a result dictionary. Every
    /// DeviceManager.Get and Walk call in the class passes the same DMP, ip, snmpPort, timeout and
    /// retry values, so these fields must be set before any query runs. The result field is
    /// replaced on each doDeviceQuery call. Two queries running on one instance would therefore
    /// write into whichever dictionary was created last.
    /// </summary>
    public class DeviceQuery
    {
        /// <summary>
        /// SNMP Port to use for SNMP requests
        /// </summary>
        private int snmpPort;

        /// <summary>
        /// SNMP timeout (in miliseconds) for each request
        /// </summary>
        private int timeout;

        /// <summary>
        /// Number of retry for each requests
        /// </summary>
        private int retry;
        /// <summary>
        /// Target address for every SNMP request and for the IPP lookup; it also appears in the log
        /// messages.
        /// </summary>
        private IPAddress ip;
        /// <summary>
        /// Always uppercase or empty after construction. An empty value makes doDeviceQuery call
        /// doFindVendor and store its answer here, so later queries on the same instance skip that
        /// lookup. The usage, name, model, IEEE and location routines all switch on this string, so
        /// its exact spelling decides which OIDs are read.
        /// </summary>
        private string vendor;
        /// <summary>
        /// SNMP parameter set handed unchanged to every DeviceManager call; the constructor chooses
        /// it from the SNMPuid argument.
        /// </summary>
        private DeviceManager.DeviceManagementParam DMP;

        /// <summary>
        /// Output of the current query. doDeviceQuery creates it, the do* routines add
        /// CollectData-named keys to it, and doDeviceQuery returns it even after an exception, with
        /// the message stored under "$$EXC$$".
        /// </summary>
        private Dictionary<string, string> result;

        // Use UNASSIGNED with value -99 if a property is UNASSIGNED because of the
        // case when Toner is 0, then percent will be 0 too (0 = unknown)
        private const int unAssigned = -99;
        
        /// <summary>
        /// Toner levels for the four colorants as percentages. A field still at unAssigned means no
        /// matching supply was found. Readers also store -1 or -2 for a supply whose level could
        /// not be turned into a 0 to 100 figure, so a caller must treat any negative value as "no
        /// level", not as empty.
        /// </summary>
        public class mibMarker
        {
            public int CYAN;
            public int MAGENTA;
            public int YELLOW;
            public int BLACK;

            public mibMarker()
            {
                CYAN = MAGENTA = YELLOW = BLACK = unAssigned;
            }

            /// <summary>
            /// Used in the Brother marker log line; it prints the sentinels as they are, so an
            /// unread colour shows as -99%.
            /// </summary>
            public override string ToString()
            {
                return "mibMarker: BLACK:" + BLACK.ToString() + "% CYAN:" + CYAN.ToString() + "% MAGENTA:" + MAGENTA.ToString() + "% YELLOW: " + YELLOW.ToString() + "%";
            }
        }
        /// <summary>
        /// Collects the SNMP identity fields during doDiscover before they are copied into the
        /// result dictionary. doGetIEEE receives this object and may replace model and extend pdls,
        /// which is why the list is created here and never left null.
        /// </summary>
        public class deviceDicoverRsp
        {
            public string name;
            public string macAddress;
            public string vendor;
            public string model;
            public string IEEE1284;
            public string serialNumber;
            public string location;
            public bool duplexSupport;
            public List<string> pdls;
            public deviceDicoverRsp()
            {
                pdls = new List<string>();
            }
        }

        /// <summary>
        /// IPP discovery outcome. The defaults stand until doIPPDiscovery passes ippSuport and
        /// ippPort by ref to IPPClient.getPrinterAttributes, so a device that never answers over
        /// IPP keeps FALSE and 443.
        /// </summary>
        public class deviceIPPDicoverRsp
        {
            public string printerAttributes;
            public PrinterInformation.ippSupported ippSuport;
            public int ippPort;
            public deviceIPPDicoverRsp()
            {
                printerAttributes = null;
                ippSuport = PrinterInformation.ippSupported.FALSE;
                ippPort = 443;
            }
        }
        
        /// <summary>
        /// Counter bundle returned by every doUsage* routine. All fields start at unAssigned so
        /// doUsage can tell "never read" (written as an empty string) apart from a real zero
        /// counter.
        /// </summary>
        public class deviceUsageColorRsp
        {
            public int markerCYAN;
            public int markerMAGENTA;
            public int markerYELLOW;
            public int markerBLACK;
            public int simplexSheets;
            public int duplexSheets;
            public int totalSheets;
            public int monoImpression;
            public int colorImpression;
            public int totalImpression;
            public deviceUsageColorRsp()
            {
                simplexSheets = duplexSheets = totalSheets = unAssigned;
                monoImpression = colorImpression = totalImpression = unAssigned;
                markerBLACK = markerCYAN = markerMAGENTA = markerYELLOW = unAssigned;
            }
        }


        /// <summary>
        /// Stores the connection settings without contacting the device; the first SNMP traffic
        /// happens in doDeviceQuery. A null or empty _vendor leaves vendor empty, and the first
        /// non-ISPRINTER query then discovers it.
        /// </summary>
        public DeviceQuery(IPAddress _ip, string _vendor, int _snmpPort, int _timeout, int _retry, string SNMPuid)
        {
            ip = _ip;
            vendor = string.Empty;
            if (!string.IsNullOrEmpty(_vendor))
            {

                // Uppercased so the literal case labels in doUsage and the Vendor comparisons
                // elsewhere match regardless of how the caller wrote the name, e.g. "Ricoh"
                // becomes "RICOH" and selects doUsageRicoh.
                vendor = _vendor.ToUpper();
            }
            snmpPort = _snmpPort;
            timeout = _timeout;
            retry = _retry;
            // A null SNMPuid selects DeviceManager.V1; any other value, including an empty string,
            // is passed to DeviceManager.getSNMP to look up the parameter set.
            if (SNMPuid == null)
            {
                DMP = DeviceManager.V1;
            }
            else
            {
                DMP = DeviceManager.getSNMP(SNMPuid);
            }
        }
        /// <summary>
        /// Convenience wrapper over the GET_MAC query. It returns an empty string when the query
        /// failed, when the key is absent, or when doGetMac found no usable interface address, so
        /// callers cannot tell those cases apart.
        /// </summary>
        public string getMac()
        {
            Dictionary<string, string> rsp = doDeviceQuery("GET_MAC");
            if (rsp != null)
            {
                if(rsp.ContainsKey(CollectData.PRINTER_MAC_ADDRESS.ToString() ))
                {
                    return rsp[CollectData.PRINTER_MAC_ADDRESS.ToString()];

                }
            }
            return string.Empty;

        }
        /// <summary>
        /// Entry point for all queries. The method string must match one of the literal cases
        /// exactly; anything else is logged and yields an empty dictionary. Any exception from the
        /// SNMP layer or a parser ends the query early. The keys written before the throw stay in
        /// the returned dictionary next to "$$EXC$$", so callers should check for that key before
        /// trusting missing values.
        /// </summary>
        public Dictionary<string, string> doDeviceQuery(string method)
        {
            // A fresh dictionary per call keeps the keys of a previous query from leaking into
            // this one.
            result = new Dictionary<string, string>();
            try
            {
                // The printer test runs before vendor discovery, so probing an arbitrary address
                // costs no sysObjectID request and leaves the vendor field untouched.
                if (method.Equals("ISPRINTER"))
                {
                    doIsPrinter();
                    return result;
                }

                //if vendor is unknown/unset, then find vendor..
                if (string.IsNullOrEmpty(vendor))
                {
                    // The answer is cached in the field. If sysObjectID does not match a known
                    // enterprise prefix, doFindVendor returns the lowercased OID text itself. That
                    // text matches no usage case, so doUsage takes the generic path.
                    vendor = doFindVendor();
                }
                Log.Info("DeviceManager: For device {0} vendor set to {1}", ip, vendor);


                // USAGE calls doStatus before doUsage so that a usage report also carries status,
                // error bits and a changed vendor. DISCOVER writes vendor, identity, usage and IPP
                // keys but no status.
                switch (method)
                {
                    case "GET_MAC":
                        string macAddress = doGetMac();
                        result[CollectData.PRINTER_MAC_ADDRESS.ToString()] = macAddress;
                        break;
                    case "STATUS":
                        doStatus();
                        break;

                    case "USAGE":
                        doStatus();
                        doUsage();
                        break;

                    case "DISCOVER":
                        doDiscover();
                        break;

                    default:
                        Log.Error("DeviceQuery: Unknown method: {0}", method);
                        break;
                }
            }
            catch (Exception e)
            {
                // e.Message is also copied into the result so the caller sees the failure without
                // reading the log.
                Log.Error("DeviceManager: Exception, msg: {0}", e.Message);
                result["$$EXC$$"] = e.Message;

            }
            return result;
        }

        /// <summary>
        /// Reads the two host-resources printer columns for device index 1 in one Get. Either key
        /// is written as an empty string when the device omits that OID. It then asks for the
        /// vendor again and reports it only when it differs from the cached one, without updating
        /// the vendor field.
        /// </summary>
        private void doStatus()
        {
            snmpResult rsp = new snmpResult();
            string hrPrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1";
            string hrPrinterErrorState = "1.3.6.1.2.1.25.3.5.1.2.1";
            string status = string.Empty;
            string errors = string.Empty;
            List<string> Oids = new List<string> { hrPrinterStatus, hrPrinterErrorState };
            rsp.data = DeviceManager.Get(DMP, ip, Oids, snmpPort, timeout, retry);
            // The Get can return the OIDs in any order, so each key is compared with both names
            // instead of relying on position.
            foreach (KeyValuePair<string, snmpData> kvp in rsp.data)
            {
                if (kvp.Key.Equals(hrPrinterStatus))
                {
                    status = kvp.Value.ToInt().ToString();
                }
                if (kvp.Key.Equals(hrPrinterErrorState))
                {
                    // The error state is a bit string, so it is rendered through makeHex rather
                    // than ToInt; the status is a plain integer turned into its decimal text.
                    errors = rsp.makeHex(kvp.Value);
                }
            }
            result[CollectData.PRINTER_STATUS.ToString()] = status;
            result[CollectData.PRINTER_ERRORS.ToString()] = errors;
            // This costs one extra sysObjectID request on every STATUS and USAGE query.
            string nVendor = doFindVendor();
            if (!vendor.Equals(nVendor))
            {
                result[CollectData.PRINTER_VENDOR.ToString()] = nVendor;
            }

        }

        /// <summary>
        /// Decides ISPRINTER in three stages, stopping at the first answer. More than five
        /// interface entries means "false". A response for hrPrinterStatus index 1 means "true".
        /// Otherwise the device counts as a printer only if the marker supplies walk returns a real
        /// entry.
        /// </summary>
        private void doIsPrinter()
        {

            string ifPhysAddress = "1.3.6.1.2.1.2.2.1.6";
            string hrPrinter = "1.3.6.1.2.1.25.3.5.1.1.1";  //if device supports hrPrinter, then assume it is a printer
            string markerSuppliesIndex = "1.3.6.1.2.1.43.11.1.1.6";

            snmpResult rsp = new snmpResult();
            snmpResult rspWalk = new snmpResult();
            rspWalk.data = DeviceManager.Walk(DMP, ip, ifPhysAddress, "", snmpPort, timeout, retry);

            // A device with many network interfaces is treated as not a printer before any printer
            // OID is asked. For example, 6 ifPhysAddress entries give "false", while 5 or fewer go
            // on to the next test. A null walk result skips this test.
            if (rspWalk.data != null && (rspWalk.data.Count > 5))    //assume phones etc have a lot of Ifs so not printers
            {
                result[CollectData.ISPRINTER.ToString()] = "false";
                //empirical observation.. not sure if this catches all phones:
                Log.Debug("DeviceManager: isPrinter, found device with to many IF's: ip: {0}, cnt:{1}", ip, rspWalk.data.Count());
                return;
            }
            // A single Get for hrPrinterStatus.1. Any returned entry under that exact key is taken
            // as proof, whatever its value.
            List<string> Oids = new List<string> { hrPrinter };
            rsp.data = DeviceManager.Get(DMP, ip, Oids, snmpPort, timeout, retry);
            if (rsp.data != null &&  rsp.data.Count > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in rsp.data)
                {
                    if (kvp.Key.Equals(hrPrinter))
                    {
                        result[CollectData.ISPRINTER.ToString()] = "true";
                        return;
                    }
                }
            }

            //Some old printers do not support hrPrinter.. so we try one more thing here...
            string isPrinterTag;

            // Last chance for devices without the host-resources printer table: any answer from
            // the supplies index column counts as printer evidence.
            snmpResult rspWalkMarkerSuppliesIndex = new snmpResult();
            rspWalkMarkerSuppliesIndex.data = DeviceManager.Walk(DMP, ip, markerSuppliesIndex, "", snmpPort, timeout, retry);

            if (rspWalkMarkerSuppliesIndex.data != null && rspWalkMarkerSuppliesIndex.data.Count > 0) 
            {
                // A walk that yields only DeviceManager.emptyOID is treated as "nothing found",
                // the same as an empty walk, so a device that answers the walk with that single
                // placeholder entry is not counted as a printer.
                if( (rspWalkMarkerSuppliesIndex.data.Count == 1) && (rspWalkMarkerSuppliesIndex.data.First().Key.Equals(DeviceManager.emptyOID)))
                {
                    isPrinterTag = "false";
                }
                else
                {
                    isPrinterTag = "true";
                }

            }
            else 
            {
                isPrinterTag = "false";
            }

            result[CollectData.ISPRINTER.ToString()] = isPrinterTag;
        }


        /// <summary>
        /// Builds the full discovery record. The order of the steps matters: doGetModel and
        /// doGetPdls must run before doGetIEEE, because doGetIEEE may overwrite rsp.model with the
        /// IEEE 1284 model and appends extra PDLs to rsp.pdls, skipping duplicates. The result keys
        /// are written only after all of that.
        /// </summary>
        private void doDiscover()
        {
            deviceDicoverRsp rsp = new deviceDicoverRsp();
            deviceIPPDicoverRsp ippRsp = new deviceIPPDicoverRsp();
            rsp.vendor = vendor;
            // The name is only read when the configuration flag is present and true; a missing
            // flag behaves like false and yields an empty name.
            if (ConfigInfoUtils.getConfiguration().populatePrinterName.HasValue && ConfigInfoUtils.getConfiguration().populatePrinterName.Value)
            {
                rsp.name = doGetName();
            }
            else
            {
                rsp.name = string.Empty;
            }
            // Each of these calls makes its own SNMP requests; none depend on another's result
            // except doGetIEEE, which reads and edits rsp.
            rsp.duplexSupport = doGetDuplex();
            rsp.macAddress = doGetMac();
            rsp.model = doGetModel();
            rsp.location = doGetLocation();
            rsp.serialNumber = doGetSerial();
            rsp.pdls = doGetPdls();
            rsp.IEEE1284 = doGetIEEE(rsp);

            result[CollectData.PRINTER_VENDOR.ToString()] = rsp.vendor;
            result[CollectData.PRINTER_NAME.ToString()] = rsp.name;
            result[CollectData.PRINTER_MAC_ADDRESS.ToString()] = rsp.macAddress;
            result[CollectData.PRINTER_DUPLEX.ToString()] = rsp.duplexSupport.ToString();
            result[CollectData.PRINTER_MODEL.ToString()] = rsp.model;
            result[CollectData.PRINTER_LOCATION.ToString()] = rsp.location;
            result[CollectData.PRINTER_SERIALNO.ToString()] = rsp.serialNumber;
            result[CollectData.PRINTER_IEEE1284.ToString()] = rsp.IEEE1284;
            // PDLs are stored under numbered keys made from the PRINTER_PDL name plus the list
            // position, e.g. two PDLs give the suffixes 0 and 1. The count is not stored
            // separately, so a reader has to probe the numbers until one is missing.
            for (int i = 0; i < rsp.pdls.Count(); i++)
            {
                result[CollectData.PRINTER_PDL.ToString() + i.ToString()] = rsp.pdls[i];
            }

            //doUsage() here will run before doIPPDiscovery(), because usage info is needed for the device characterizer
            doUsage();
            
            //IPPDiscovery is performed after doUsage() due to the risk of timeout.
            ippRsp = doIPPDiscovery();
            // printerAttributes may be null when IPP gave nothing; it is stored as is, unlike the
            // SNMP fields, which fall back to empty strings.
            result[CollectData.IPP_PRINTER_ATTRIBUTES.ToString()] = ippRsp.printerAttributes;
            result[CollectData.IPP_SUPPORTED.ToString()] = ippRsp.ippSuport.ToString();
            result[CollectData.IPP_PORT.ToString()] = ippRsp.ippPort.ToString();
        }

        /// <summary>
        /// Chooses a counter reader from the vendor string and flattens its result into the
        /// dictionary. Any field still equal to unAssigned becomes an empty string. Every other
        /// value, including 0, -1, -2 and negative differences, is written as its decimal text.
        /// </summary>
        private void doUsage()
        {
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            // The cases are exact uppercase strings. Both "KONICA MINOLTA" and "KONICA_MINOLTA"
            // are listed so either spelling reaches doUsageKM, while a vendor such as "CITIZEN" or
            // an unmatched OID string falls to the default.
            switch (vendor)
            {
                case "HP":
                    rsp = doUsageHP();
                    break;
                case "RICOH":
                case "SAVIN":
                case "NRG":
                case "INFOTEC":
                case "GESTETNER":
                case "LANIER":
                    rsp = doUsageRicoh();
                    break;
                case "LEXMARK":
                    rsp = doUsageLexmark();
                    break;
                case "DELL":
                    rsp = doUsageDell();
                    break;
                case "SHARP":
                    rsp = doUsageSharp();
                    break;
                case "XEROX":
                    rsp = doUsageXerox();
                    break;

                case "GENERIC":
                case "DEVELOP":
                case "KONICA MINOLTA":
                case "KONICA_MINOLTA":

                    rsp = doUsageKM();
                    break;
                case "OKI":
                    rsp = doUsageOKI();
                    break;
                case "SAMSUNG":
                    rsp = doUsageSamsung();
                    break;
                case "CANON":
                    rsp = doUsageCanon();
                    break;
                case "EPSON":
                    rsp = doUsageEpson();
                    break;
                case "BROTHER":
                    rsp = doUsageBrother();
                    break;
                case "TOSHIBA":
                    rsp = doUsageToshiba();
                    break;
                case "KYOCERA":
                    rsp = doUsageKyocera();
                    break;
                // Vendors without a dedicated reader use only the standard Printer MIB life count.
                default:
                    rsp = doUsageGeneric();
                    break;
            }

            // The comparison is against the sentinel only. A marker reader that stored -1 or -2
            // still produces "-1" or "-2" in the output.
            result[CollectData.MARKER_CYAN.ToString()] = rsp.markerCYAN == unAssigned ? string.Empty : rsp.markerCYAN.ToString();
            result[CollectData.MARKER_MAGENTA.ToString()] = rsp.markerMAGENTA == unAssigned ? string.Empty : rsp.markerMAGENTA.ToString();
            result[CollectData.MARKER_YELLOW.ToString()] = rsp.markerYELLOW == unAssigned ? string.Empty : rsp.markerYELLOW.ToString();
            result[CollectData.MARKER_BLACK.ToString()] = rsp.markerBLACK == unAssigned ? string.Empty : rsp.markerBLACK.ToString();
            result[CollectData.SIMPLEX_SHEETS.ToString()] = rsp.simplexSheets == unAssigned ? string.Empty : rsp.simplexSheets.ToString();
            result[CollectData.DUPLEX_SHEETS.ToString()] = rsp.duplexSheets == unAssigned ? string.Empty : rsp.duplexSheets.ToString();
            result[CollectData.TOTAL_SHEETS.ToString()] = rsp.totalSheets == unAssigned ? string.Empty : rsp.totalSheets.ToString();
            result[CollectData.MONO_IMPRESSIONS.ToString()] = rsp.monoImpression == unAssigned ? string.Empty : rsp.monoImpression.ToString();
            result[CollectData.COLOR_IMPRESSIONS.ToString()] = rsp.colorImpression == unAssigned ? string.Empty : rsp.colorImpression.ToString();
            result[CollectData.TOTAL_IMPRESSIONS.ToString()] = rsp.totalImpression == unAssigned ? string.Empty : rsp.totalImpression.ToString();
        }

        /// <summary>
        /// Reads two Epson counters in one Get and treats them as the mono and colour impressions.
        /// The total is taken as their sum, so 800 and 200 give a totalImpression of 1000. Markers
        /// come from the standard Printer MIB path.
        /// </summary>
        private deviceUsageColorRsp doUsageEpson()
        {
            string epsonPrinter = "1.3.6.1.4.1.1248.1.2.2.27.1.1.3.1.1";
            string epsonScanner = "1.3.6.1.4.1.1248.1.2.2.27.1.1.4.1.1";

            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            snmpResult snmpRsp_Usage = new snmpResult();
            int totalImpressionWithout2Sided_Mono = 0;
            int totalImpressionWithout2Sided_Color = 0;
            int totalImpressionWithout2Sided = 0;
            int duplex = 0;

            List<string> Oids = new List<string> { epsonPrinter, epsonScanner };
            // Count is read without a null check, so this method relies on Get returning an empty
            // collection rather than null when nothing answers.
            snmpRsp_Usage.data = DeviceManager.Get(DMP, ip, Oids, snmpPort, timeout, retry);
            if (snmpRsp_Usage.data.Count > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in snmpRsp_Usage.data)
                {
                    if (kvp.Key.Equals(epsonPrinter))
                    {
                        totalImpressionWithout2Sided_Mono = kvp.Value.ToInt();
                    }
                    if (kvp.Key.Equals(epsonScanner))
                    {
                        totalImpressionWithout2Sided_Color = kvp.Value.ToInt();
                    }
                }
            }
            mibMarker markers = getPrinterMibMarker();
            rsp.markerCYAN = markers.CYAN;
            rsp.markerMAGENTA = markers.MAGENTA;
            rsp.markerYELLOW = markers.YELLOW;
            rsp.markerBLACK = markers.BLACK;

            rsp.monoImpression = totalImpressionWithout2Sided_Mono;
            rsp.colorImpression = totalImpressionWithout2Sided_Color;

            // total device, understand 0 is counter not supported.
            if (totalImpressionWithout2Sided == 0)
            {
                // Because no total counter is read in this method, the total is always the sum of
                // the two counters read above.
                rsp.totalImpression = totalImpressionWithout2Sided_Mono + totalImpressionWithout2Sided_Color;
            }
            else
            {
                rsp.totalImpression = totalImpressionWithout2Sided;
            }

            rsp.duplexSheets = duplex / 2;
            rsp.simplexSheets = totalImpressionWithout2Sided - duplex;
            rsp.totalSheets = rsp.simplexSheets + rsp.duplexSheets;
            return rsp;
        }

        /// <summary>
        /// Reads Canon counters from a newer table, falling back to an older table when the first
        /// walk is empty, and falls back to doUsageGeneric when neither answers. Each walked entry
        /// is identified by the digits of its OID tail. Mono and colour are sums of two counters
        /// each, and the total, when the device reports one, overrides their sum.
        /// </summary>
        private deviceUsageColorRsp doUsageCanon()
        {
            string canonTotalMonoImpressionWithout2Sided = "1.3.6.1.4.1.1602.1.11.1.4.1.4";

            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            snmpResult snmpRsp_Usage = new snmpResult(canonTotalMonoImpressionWithout2Sided);
            int totalImpressionWithout2Sided_Mono = 0;
            int totalImpressionWithout2Sided_Color = 0;
            int totalImpressionWithout2Sided = 0;
            int duplex = 0;

            // Grab counters from V4 OIDs. If no responses received, grab counters from V3 OIDs.
            snmpRsp_Usage.data = DeviceManager.Walk(DMP, ip, canonTotalMonoImpressionWithout2Sided, "", snmpPort, timeout, retry);
            Log.Info("DeviceManager: Canon rsp: {0}", snmpRsp_Usage.data != null ? snmpRsp_Usage.data.Count() : 0);
            // A null walk result would throw here; an empty one moves to the older table.
            if (snmpRsp_Usage.data.Count() > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in snmpRsp_Usage.data)
                {
                    // The tail returned by diff is compared with all dots removed, so the case
                    // labels below are the tail digits run together.
                    string inLast = snmpRsp_Usage.diff(kvp.Key).Replace(".", "");
                    Log.Info("DeviceManager: Canon type: {0}, res: {1}", inLast, kvp.Value.ToInt());
                    switch (inLast)
                    {

                        case "101": // Total
                            totalImpressionWithout2Sided = kvp.Value.ToInt();
                            break;
                        case "112": // Mono usages
                        case "113":
                            // Two counters are added for each kind; for example, 1000 on one mono
                            // entry and 200 on the other give a monoImpression of 1200.
                            totalImpressionWithout2Sided_Mono += kvp.Value.ToInt(); // sum of 112 and 113
                            break;
                        case "122": // Color usages
                        case "123":
                            totalImpressionWithout2Sided_Color += kvp.Value.ToInt(); // sum of 122 and 123
                            break;
                        case "114": // Duplex
                            duplex = kvp.Value.ToInt();
                            break;
                    }
                }
            }
            else
            {
                //Recurse the older version OIDs:
                string canonTotalMonoImpressionWithout2Sided_V3 = "1.3.6.1.4.1.1602.1.11.2.1.1.3";
                // Same idea as above with a different base OID and shorter tails. This table has
                // no duplex counter, so duplex stays 0 on this path.
                snmpResult snmpRspV3_Usage = new snmpResult(canonTotalMonoImpressionWithout2Sided_V3);
                snmpRspV3_Usage.data = DeviceManager.Walk(DMP, ip, canonTotalMonoImpressionWithout2Sided_V3, "", snmpPort, timeout, retry);
                Log.Info("DeviceManager: Canon1 rsp: {0}", snmpRspV3_Usage.data != null ? snmpRspV3_Usage.data.Count() : 0);
                if (snmpRspV3_Usage.data.Count() > 0)
                {
                    foreach (KeyValuePair<string, snmpData> kvp in snmpRspV3_Usage.data)
                    {
                        string inLast = snmpRspV3_Usage.diff(kvp.Key).Replace(".", "");
                        Log.Info("DeviceManager: Canon type: {0}, res: {1}", inLast, kvp.Value.ToInt());
                        switch (inLast)
                        {
                            case "1": // Total
                                totalImpressionWithout2Sided = kvp.Value.ToInt();
                                break;
                            case "2": // Mono usages
                            case "3":
                                totalImpressionWithout2Sided_Mono += kvp.Value.ToInt(); // sum of 2 and 3
                                break;
                            case "4": // Color usages
                            case "5":
                                totalImpressionWithout2Sided_Color += kvp.Value.ToInt(); // sum of 4 and 5
                                break;
                        }
                    }
                }
                else
                {
                    // Neither table answered, so the generic reader supplies both counters and
                    // markers and none of the Canon values are used.
                    return doUsageGeneric();
                }
            }

            mibMarker markers = getPrinterMibMarker();
            rsp.markerCYAN = markers.CYAN;
            rsp.markerMAGENTA = markers.MAGENTA;
            rsp.markerYELLOW = markers.YELLOW;
            rsp.markerBLACK = markers.BLACK;

            rsp.monoImpression = totalImpressionWithout2Sided_Mono;
            rsp.colorImpression = totalImpressionWithout2Sided_Color;

            // total device, understand 0 is counter not supported.
            if (totalImpressionWithout2Sided == 0)
            {
                // A device total of 0 is read as "counter not supported" and replaced by mono plus
                // colour.
                rsp.totalImpression = totalImpressionWithout2Sided_Mono + totalImpressionWithout2Sided_Color;
            }
            else
            {
                rsp.totalImpression = totalImpressionWithout2Sided;
            }

            // Worked example: total 1000 and duplex 300 give duplexSheets 150, simplexSheets 700
            // and totalSheets 850.
            rsp.duplexSheets = duplex / 2;
            rsp.simplexSheets = totalImpressionWithout2Sided - duplex;
            rsp.totalSheets = rsp.simplexSheets + rsp.duplexSheets;
            return rsp;
        }

        /// <summary>
        /// Combines standard and HP private counters. The total comes from one batched Get, or from
        /// a walk when that Get returns nothing. Mono, colour and duplex come from a second batched
        /// Get. The total is then reconciled with mono plus colour, and sheet counts are derived
        /// from the duplex counter.
        /// </summary>
        private deviceUsageColorRsp doUsageHP()
        {
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            string v1_total_print = "1.3.6.1.2.1.43.10.2.1.4.1.1";   //Total pages printed
            string v1_total_page = "1.3.6.1.2.1.43.10.2.1.4.0";      //Total Pages on this device (may includes None print function)
            string v2_black = "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.6.0";
            string v2_color = "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.7.0";
            string v2_duplex = "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.22.0";
            string v2_total_print = "1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.5.0";

            int duplex = 0;
            int simplex = 0;
            int color = 0;
            int mono = 0;
            int totalPrint = 0;

            // Markers are read first and are independent of the counter results below.
            mibMarker markers = getPrinterMibMarker();
            rsp.markerCYAN = markers.CYAN;
            rsp.markerMAGENTA = markers.MAGENTA;
            rsp.markerYELLOW = markers.YELLOW;
            rsp.markerBLACK = markers.BLACK;

            snmpResult snmpRsp_Usage = new snmpResult();
            List<string> Oids = new List<string> { v1_total_print, v2_total_print };
            // Both OIDs are requested together; a device that answers neither leaves the
            // collection empty and triggers the walk below.
            snmpRsp_Usage.data = DeviceManager.Get(DMP, ip, Oids, snmpPort, timeout, retry); // Get V1 and V2 OIDs
            // For devices that support both SNMPv1 and SNMPv2
            if (snmpRsp_Usage.data.Count > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in snmpRsp_Usage.data)
                {

                    Log.Info("DeviceManager: Got HP oid {0}", kvp.Key);
                    // The standard value only fills an empty total, while the private value below
                    // always overwrites it. The private counter therefore wins in either iteration
                    // order unless it reads 0.
                    if (kvp.Key.Equals(v1_total_print) || kvp.Key.Equals(v1_total_page))
                    {
                        if(totalPrint == 0)
                        {
                            totalPrint = kvp.Value.ToInt();
                        }
                    }
                    if (kvp.Key.Equals(v2_total_print))
                    {
                        totalPrint = kvp.Value.ToInt();
                    }
                }
            }
            // For devices that support SNMPv1 only
            else
            {
                // Fallback walk below the standard life-count column; the first entry returned is
                // taken as the total.
                snmpResult snmpRsp_Usage_v1Only = new snmpResult(v1_total_page);
                snmpRsp_Usage_v1Only.data = DeviceManager.Walk(DMP, ip, v1_total_page, "", snmpPort, timeout, retry);
                if (snmpRsp_Usage_v1Only.data.Count > 0)
                {
                    totalPrint = snmpRsp_Usage_v1Only.data.First().Value.ToInt();
                }
            }
  
            // The data collection is reused for the second request; the earlier entries are
            // replaced, not merged.
            Oids = new List<string> { v2_black, v2_color, v2_duplex };
            snmpRsp_Usage.data = DeviceManager.Get(DMP, ip, Oids, snmpPort, timeout, retry);
            foreach (KeyValuePair<string, snmpData> kvp in snmpRsp_Usage.data)
            {
                if (kvp.Key.Equals(v2_black))
                {
                    mono = kvp.Value.ToInt();
                }
                if (kvp.Key.Equals(v2_color))
                {
                    color = kvp.Value.ToInt();
                }
                if (kvp.Key.Equals(v2_duplex))
                {
                    duplex = kvp.Value.ToInt();
                }
            }
            // The total is raised when it is missing or smaller than the parts; for example, total
            // 900 with mono 700 and colour 300 becomes 1000.
            if (totalPrint == 0 || (mono + color) >totalPrint)
            {
                totalPrint = mono + color;
            }
            rsp.totalImpression = totalPrint;
            // One missing part is derived from the total. With total 1000 and mono 700 but no
            // colour counter, colour becomes 300; when both are present, neither is changed.
            if (mono > 0 && color == 0)
            {
                color = totalPrint - mono;
            }
            if (color > 0 && mono == 0)
            {
                mono = totalPrint - color;
            }
            rsp.monoImpression = mono;
            rsp.colorImpression = color;
            rsp.duplexSheets = duplex;
            // The duplex counter is used as sheets printed on both sides, each worth two
            // impressions. With total 1000 and duplex 200, simplex is 600 and totalSheets 800.
            // When 2 × duplex reaches the total, simplex stays 0.
            if (2 * duplex < totalPrint)
            {
                simplex = totalPrint - duplex * 2;
            }
            rsp.simplexSheets = simplex;
            rsp.totalSheets = duplex + simplex;
            return rsp;
        }

        /// <summary>
        /// Walks a Ricoh counter index table. The value of each entry names a counter code, and the
        /// same OID tail appended to totalOid addresses that counter's value. Only the codes tested
        /// below are fetched, one Get each. Toner levels prefer the standard Printer MIB and use
        /// Ricoh's own toner table for any colour it left negative.
        /// </summary>
        private deviceUsageColorRsp doUsageRicoh()
        {
            string totalOidParent = "1.3.6.1.4.1.367.3.2.1.2.19.5.1.2";      //Get Index of all total pages on this device
            string totalOid = "1.3.6.1.4.1.367.3.2.1.2.19.5.1.9";            //get 
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            snmpResult rspIndex = new snmpResult(totalOidParent);
            snmpResult rsp2 = new snmpResult();
            int monoBW = 0;
            int colorPrint = 0;
            int duplex = 0;
            int totaPages = 0;

            // The walk result is enumerated without a null check, so an empty collection is
            // expected when the table is missing.
            rspIndex.data = DeviceManager.Walk(DMP, ip, totalOidParent, "", snmpPort, timeout, retry);
            foreach (KeyValuePair<string, snmpData> kvp in rspIndex.data)
            {
                // The index is compared as text, so the table's values must arrive as strings such
                // as "10" for these checks to match.
                string index = kvp.Value.objString;
                string oid = totalOid + rspIndex.diff(kvp.Key);
                // Both of these codes feed monoBW. If a device reports both, the one enumerated
                // later wins.
                if (index == "609" || index == "401")
                {
                    rsp2.data = DeviceManager.Get(DMP, ip, oid, snmpPort, timeout, retry);
                    if (rsp2.data != null && rsp2.data.Count > 0)
                    {
                        monoBW = rsp2.data.First().Value.ToInt();
                    }
                }
                if (index == "608")
                {
                    rsp2.data = DeviceManager.Get(DMP, ip, oid, snmpPort, timeout, retry);
                    if (rsp2.data != null && rsp2.data.Count > 0)
                    {
                        colorPrint = rsp2.data.First().Value.ToInt();
                    }
                }
                if (index == "10")
                {
                    rsp2.data = DeviceManager.Get(DMP, ip, oid, snmpPort, timeout, retry);
                    if (rsp2.data != null && rsp2.data.Count > 0)
                    {
                        totaPages = rsp2.data.First().Value.ToInt();
                    }
                }
                if (index == "701")
                {
                    rsp2.data = DeviceManager.Get(DMP, ip, oid, snmpPort, timeout, retry);
                    if (rsp2.data != null && rsp2.data.Count > 0)
                    {
                        duplex = rsp2.data.First().Value.ToInt();
                    }
                }

            }

            // Both marker readers always run, so every Ricoh usage query pays for the standard MIB
            // walks and the Ricoh toner walk.
            mibMarker rMarker = getPrinterMibMarker();      // Try Printer MIB method first
            mibMarker rMarker2 = getRicohMarker();          // Then fallback on Ricoh specific OIDs

            // Any negative standard value (-99, -1 or -2) falls back to the Ricoh value for that
            // colour, which itself may still be -99 if its table lacks the colour.
            rsp.markerBLACK = rMarker.BLACK >= 0 ? rMarker.BLACK : rMarker2.BLACK;
            rsp.markerCYAN = rMarker.CYAN >= 0 ? rMarker.CYAN : rMarker2.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA >= 0 ? rMarker.MAGENTA : rMarker2.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW >= 0 ? rMarker.YELLOW : rMarker2.YELLOW;
            // With totaPages 1000 and duplex 200, simplexSheets is 600 and totalSheets 800.
            rsp.simplexSheets = totaPages - duplex*2;
            rsp.duplexSheets = duplex;
            rsp.totalSheets = rsp.simplexSheets + duplex;
            rsp.monoImpression = monoBW;
            rsp.colorImpression = colorPrint;
            rsp.totalImpression = totaPages;
            return rsp;
        }
        /// <summary>
        /// Walks Ricoh's toner description column and, for each entry, reads the level at the same
        /// OID tail from a second column with one Get per toner. The description decides the colour
        /// by substring. A level that does not come back is stored as 0, not left at the sentinel.
        /// </summary>
        private mibMarker getRicohMarker()
        {
            string markerOidParent = "1.3.6.1.4.1.367.3.2.1.2.24.1.1.2";     //get Index of all toners
            string markerOid = "1.3.6.1.4.1.367.3.2.1.2.24.1.1.5";           //mark description       
            mibMarker rsp = new mibMarker();

            snmpResult rspIndex = new snmpResult(markerOidParent);
            snmpResult rsp2 = new snmpResult();

            // An empty walk returns a marker with all four colours still unAssigned.
            rspIndex.data = DeviceManager.Walk(DMP, ip, markerOidParent, "", snmpPort, timeout, retry);
            //inner join to correlate each toner to last 3 digit part of the OID
            foreach (KeyValuePair<string, snmpData> kvp in rspIndex.data)
            {
                int marker = 0;
                string descLc = kvp.Value.objString.ToLower(); //toner type
                string diff = rspIndex.diff(kvp.Key);
                string oid = markerOid + diff;
                rsp2.data = DeviceManager.Get(DMP, ip, oid, snmpPort, timeout, retry);
                if (rsp2.data != null && rsp2.data.Count > 0)
                {
                    marker = rsp2.data.First().Value.ToInt(); //get toner percentage
                }
                // The checks are independent, so a description mentioning two colour words would
                // set both to the same level.
                if (descLc.Contains("cyan"))
                {
                    rsp.CYAN = marker;
                }
                if (descLc.Contains("magenta"))
                {
                    rsp.MAGENTA = marker;
                }
                if (descLc.Contains("yellow"))
                {
                    rsp.YELLOW = marker;
                }
                if (descLc.Contains("black"))
                {
                    rsp.BLACK = marker;
                }
            }

            return rsp;

        }
        /// <summary>
        /// Reads Lexmark counters either from a table walked by orientation, where each entry's
        /// tail addresses a type and a usage value, or from three scalar counters when that table
        /// is empty. Which branch ran is tracked by totalSimplexKnown, and the two branches map
        /// their values to the output fields differently.
        /// </summary>
        private deviceUsageColorRsp doUsageLexmark()
        {

            string totalDevicePagePrintByOrientation = "1.3.6.1.4.1.641.6.4.2.1.1.2.1";              //All Page by device orientation portrait/lanscape
            string totalDevicePagePrintByEngine = "1.3.6.1.4.1.641.6.4.2.1.1.3.1";                   //    Pages printed from Engine, black and white
            string totalDevicePagePrintByColorEngine = "1.3.6.1.4.1.641.6.4.2.1.1.4.1";              //    Pages printed form color engine
            bool totalSimplexKnown = false;
            string totalDeviceLifetimePageCount = "1.3.6.1.4.1.641.2.1.5.1.0";                       // This OID same as totalDevicePagePrintByOrientation 
            string totalDevicePagesPrintedWithEngine = "1.3.6.1.4.1.641.2.1.5.2.0";                  // connected to totalDevicePagePrintByEngine
            string totalDevicePagesPrintedWithColorEngine = "1.3.6.1.4.1.641.2.1.5.3.0";             // connected to totalDevicePagePrintByColorEngine
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            int portraitBW = 0;
            int lanscapeBW = 0;
            int duplexBW = 0;
            int totalSimplex = 0;
            int totalBWSimplex = 0;
            int totalColorSimplex = 0;

            snmpResult rsp_usageIndex = new snmpResult(totalDevicePagePrintByOrientation);
            snmpResult rsp2 = new snmpResult();

            // A null walk would throw at Count; only an empty result selects the scalar fallback.
            rsp_usageIndex.data = DeviceManager.Walk(DMP, ip, totalDevicePagePrintByOrientation, "", snmpPort, timeout, retry);
            if (rsp_usageIndex.data.Count > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in rsp_usageIndex.data)
                {
                    // Both companion OIDs are built from the same tail, so the type and usage read
                    // below belong to the same table row as the walked entry.
                    string typeOid = totalDevicePagePrintByEngine + rsp_usageIndex.diff(kvp.Key) ;
                    string engOid = totalDevicePagePrintByColorEngine + rsp_usageIndex.diff(kvp.Key);
                    int type = 0;
                    int usage = 0;
                    // The walked value selects one of three cases. Any other value is ignored and
                    // costs no further requests.
                    switch (kvp.Value.ToInt())
                    {
                        case 2: //PORTRAIT
                            rsp2.data = DeviceManager.Get(DMP, ip, typeOid, snmpPort, timeout, retry);
                            if (rsp2.data != null && rsp2.data.Count > 0)
                            {
                                type = rsp2.data.First().Value.ToInt();
                                rsp2.data = DeviceManager.Get(DMP, ip, engOid, snmpPort, timeout, retry);
                                if (rsp2.data != null && rsp2.data.Count > 0)
                                {
                                    usage = rsp2.data.First().Value.ToInt();
                                }
                                // In each case a type of 5 routes the usage into a different
                                // variable than every other type does; the usage Get only runs
                                // after the type Get returned something.
                                if (type == 5)
                                {
                                    totalSimplex = usage; 
                                }
                                else
                                {
                                    portraitBW = usage; 
                                }
                              
                            }
                            break;
                        case 3: //LARNSCAPE
                            rsp2.data = DeviceManager.Get(DMP, ip, typeOid, snmpPort, timeout, retry);
                            if (rsp2.data != null && rsp2.data.Count > 0)
                            {
                                type = rsp2.data.First().Value.ToInt();
                                rsp2.data = DeviceManager.Get(DMP, ip, engOid, snmpPort, timeout, retry);
                                if (rsp2.data != null && rsp2.data.Count > 0)
                                {
                                    usage = rsp2.data.First().Value.ToInt();
                                }
                                if (type == 5)
                                {
                                    totalBWSimplex = usage;
                                }
                                else
                                {
                                    lanscapeBW = usage;
                                }

                            }
                            break;
                        case 4: //DUPLEX
                            rsp2.data = DeviceManager.Get(DMP, ip, typeOid, snmpPort, timeout, retry);
                            if (rsp2.data != null && rsp2.data.Count > 0)
                            {
                                type = rsp2.data.First().Value.ToInt();
                                rsp2.data = DeviceManager.Get(DMP, ip, engOid, snmpPort, timeout, retry);
                                if (rsp2.data != null && rsp2.data.Count > 0)
                                {
                                    usage = rsp2.data.First().Value.ToInt();
                                }
                                if (type == 5)
                                {
                                    totalColorSimplex = usage;
                                }
                                else
                                {
                                    duplexBW = usage;
                                }
                            }
                            break;
                    }
                }
            }
            else //not sure if we need this hack for Lexmark or not, just keeping it for now 
            {
                // Marks that the scalar counters were used, so the mapping below treats
                // totalSimplex as both simplex and total sheets and sums mono and colour for the
                // impressions.
                totalSimplexKnown = true;
                rsp2.data = DeviceManager.Get(DMP, ip, totalDeviceLifetimePageCount, snmpPort, timeout, retry);
                if (rsp2.data != null && rsp2.data.Count > 0)
                {
                    totalSimplex = rsp2.data.First().Value.ToInt();
                }
                rsp2.data = DeviceManager.Get(DMP, ip, totalDevicePagesPrintedWithEngine, snmpPort, timeout, retry);
                if (rsp2.data != null && rsp2.data.Count > 0)
                {
                    totalBWSimplex = rsp2.data.First().Value.ToInt();
                }
                rsp2.data = DeviceManager.Get(DMP, ip, totalDevicePagesPrintedWithColorEngine, snmpPort, timeout, retry);
                if (rsp2.data != null && rsp2.data.Count > 0)
                {
                    totalColorSimplex = rsp2.data.First().Value.ToInt();
                }

            }
            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;

            // The flag is only set in the scalar branch, so any non-empty table walk uses the
            // ratio mapping below.
            if (totalSimplexKnown)
            {
                rsp.simplexSheets = totalSimplex;
                rsp.duplexSheets = 0;
                rsp.totalSheets = totalSimplex;
                rsp.monoImpression = totalBWSimplex;
                rsp.colorImpression = totalColorSimplex;
                rsp.totalImpression = rsp.monoImpression + rsp.colorImpression;
            }
            else
            {
                // The product is computed in long so large counters cannot overflow int before the
                // division. A portraitBW of 0 gives 0. For example, totalSimplex 1000, lanscapeBW
                // 300 and portraitBW 600 give 500 simplex and 500 duplex sheets.
                long simplex = portraitBW == 0 ? 0 : (long)totalSimplex * (long)lanscapeBW / (long)portraitBW;
                rsp.simplexSheets = (int)simplex;
                rsp.duplexSheets = totalSimplex - rsp.simplexSheets;
                rsp.totalSheets = totalSimplex;
                rsp.monoImpression = lanscapeBW;
                rsp.colorImpression = duplexBW;
                rsp.totalImpression = portraitBW;

            }

            return rsp;
        }
        /// <summary>
        /// First probes two OIDs from other vendors' trees and hands the whole job to doUsageXerox
        /// or doUsageSamsung when either answers. Otherwise it walks a Dell table organised like
        /// Lexmark's and derives sheet counts from it, and uses doUsageGeneric if that table is
        /// empty too.
        /// </summary>
        private deviceUsageColorRsp doUsageDell()
        {
            string deviceCopyHardClusterByFeature = "1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.1"; // Test
            string totalLifetimeSheets = "1.3.6.1.4.1.236.11.5.11.53.11.1.2.0";             // Test
            string dellMonoImpressionWithout2Sided = "1.3.6.1.4.1.674.10898.100.6.4.2.1.1.2.1";
            string dellImpressions = "1.3.6.1.4.1.674.10898.100.6.4.2.1.1.3.1";
            string dellImpressions2Sided = "1.3.6.1.4.1.674.10898.100.6.4.2.1.1.4.1";
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            snmpResult rspPrint = new snmpResult();
            int totalImpressionWithout2Sided_Mono = 0;
            int totalImpressionWithout2Sided_Color = 0;
            int duplexSheets = 0;
            int totalImpressionWithout2Sided = 0;

            // A single answer at this Xerox-tree OID is enough to switch readers; its value is not
            // used.
            rspPrint.data = DeviceManager.Get(DMP, ip, deviceCopyHardClusterByFeature, snmpPort, timeout, retry);
            if (rspPrint.data != null && rspPrint.data.Count > 0)
            {
                return doUsageXerox();
            }
            // The same probe for the OID that doUsageSamsung reads as its black-and-white counter.
            rspPrint.data = DeviceManager.Get(DMP, ip, totalLifetimeSheets, snmpPort, timeout, retry);
            if (rspPrint.data != null && rspPrint.data.Count > 0)
            {
                return doUsageSamsung();
            }
            snmpResult rspDellIndex = new snmpResult(dellMonoImpressionWithout2Sided);
            // Each entry's tail addresses a type and a usage value in two sibling columns, and the
            // walked value picks which counter the usage fills.
            rspDellIndex.data = DeviceManager.Walk(DMP, ip, dellMonoImpressionWithout2Sided, "", snmpPort, timeout, retry);
            if(rspDellIndex.data != null && rspDellIndex.data.Count() > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in rspDellIndex.data)
                {
                    // The companion OIDs share the walked tail, so each Get reads from the same
                    // row.
                    string typeOid = dellImpressions + rspDellIndex.diff(kvp.Key);
                    string engOid = dellImpressions2Sided + rspDellIndex.diff(kvp.Key);
                    int type = 0;
                    int usage = 0;
                    switch (kvp.Value.ToInt())
                    {
                        case 2:
                            rspPrint.data = DeviceManager.Get(DMP, ip, typeOid, snmpPort, timeout, retry);
                            if (rspPrint.data != null && rspPrint.data.Count > 0)
                            {
                                type = rspPrint.data.First().Value.ToInt();
                                rspPrint.data = DeviceManager.Get(DMP, ip, engOid, snmpPort, timeout, retry);
                                if (rspPrint.data != null && rspPrint.data.Count > 0)
                                {
                                    usage = rspPrint.data.First().Value.ToInt();
                                }
                                if (type == 5)
                                {
                                    duplexSheets = usage;
                                }
                                else
                                {
                                    totalImpressionWithout2Sided = usage;
                                }

                            }
                            break;
                        case 3: //Mono
                            rspPrint.data = DeviceManager.Get(DMP, ip, typeOid, snmpPort, timeout, retry);
                            if (rspPrint.data != null && rspPrint.data.Count > 0)
                            {
                                type = rspPrint.data.First().Value.ToInt();
                                rspPrint.data = DeviceManager.Get(DMP, ip, engOid, snmpPort, timeout, retry);
                                if (rspPrint.data != null && rspPrint.data.Count > 0)
                                {
                                    usage = rspPrint.data.First().Value.ToInt();
                                }
                                if (type != 5)
                                {
                                    totalImpressionWithout2Sided_Mono = usage;
                                }

                            }
                            break;
                        case 4:
                            rspPrint.data = DeviceManager.Get(DMP, ip, typeOid, snmpPort, timeout, retry);
                            if (rspPrint.data != null && rspPrint.data.Count > 0)
                            {
                                type = rspPrint.data.First().Value.ToInt();
                                rspPrint.data = DeviceManager.Get(DMP, ip, engOid, snmpPort, timeout, retry);
                                if (rspPrint.data != null && rspPrint.data.Count > 0)
                                {
                                    usage = rspPrint.data.First().Value.ToInt();
                                }
                                if (type != 5)
                                {
                                    totalImpressionWithout2Sided_Color = usage;
                                }
                            }
                            break;
                    }
                }
                mibMarker rMarker = getPrinterMibMarker();
                rsp.markerCYAN = rMarker.CYAN;
                rsp.markerMAGENTA = rMarker.MAGENTA;
                rsp.markerYELLOW = rMarker.YELLOW;
                rsp.markerBLACK = rMarker.BLACK;
                // The product uses long to avoid int overflow, and a zero total gives 0. Example:
                // duplexSheets 1000, mono 600 and total 800 give simplex 750, duplex 250 and
                // totalSheets 1000.
                long simplex = totalImpressionWithout2Sided == 0 ? 0 : (long)duplexSheets * (long)totalImpressionWithout2Sided_Mono / (long)totalImpressionWithout2Sided;
                rsp.simplexSheets = (int)simplex;
                rsp.duplexSheets = duplexSheets - rsp.simplexSheets;
                rsp.totalSheets = duplexSheets;
                rsp.monoImpression = totalImpressionWithout2Sided_Mono;
                rsp.colorImpression = totalImpressionWithout2Sided_Color;
                rsp.totalImpression = totalImpressionWithout2Sided;
                return rsp;
            }
            // Reached only when the Dell table walk returned nothing, in which case no
            // Dell-specific value is used.
            return doUsageGeneric();

        }
        /// <summary>
        /// Requests five Sharp counters in one Get, then derives the total and the sheet counts
        /// from them; markers come from the standard Printer MIB path.
        /// </summary>
        private deviceUsageColorRsp doUsageSharp()
        {
            string totalImpressionByColor = "1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.61";  //color index 7 is used for "all" color impressions
            string v2_black = "1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.63";
            string v2_complex_color = "1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.64";
            string v2_fullcolor = "1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.80";
            string v2_duplex = "1.3.6.1.4.1.2385.1.1.19.2.1.3.1.4.75";
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            snmpResult rsp2 = new snmpResult();
            List<string> Oids = new List<string> { totalImpressionByColor, v2_black, v2_complex_color, v2_fullcolor, v2_duplex };
            // The Get may return any subset of the five OIDs; each field is set only when its key
            // comes back.
            rsp2.data = DeviceManager.Get(DMP, ip, Oids, snmpPort, timeout, retry);

            foreach (KeyValuePair<string, snmpData> kvp in rsp2.data)
            {
                // Matches by exact key, so the position of each OID in the request list does not
                // matter.
                if (kvp.Key.Equals(totalImpressionByColor))
                {
                    rsp.monoImpression = kvp.Value.ToInt();
                }
                if (kvp.Key.Equals(v2_black) || kvp.Key.Equals(v2_complex_color) || kvp.Key.Equals(v2_fullcolor))
                {
                    rsp.colorImpression += kvp.Value.ToInt();
                }

                if (kvp.Key.Equals(v2_duplex))
                {
                    rsp.duplexSheets = kvp.Value.ToInt();
                }
            }
            rsp.totalImpression = rsp.monoImpression + rsp.colorImpression;
            rsp.simplexSheets = rsp.totalImpression - rsp.duplexSheets * 2;
            rsp.totalSheets = rsp.simplexSheets + rsp.duplexSheets;
            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;

            return rsp;
        }

        /// <summary>
        /// Walks one Xerox usage column and picks counters by the digits of each entry's OID tail,
        /// first by its length and then by its characters. Tails that match no case are ignored.
        /// Several cases carry comments naming the model they were checked on, and some tails are
        /// matched but deliberately store nothing.
        /// </summary>
        private deviceUsageColorRsp doUsageXerox()
        {
            string usageType = "1.3.6.1.4.1.253.8.53.13.2.1.6.1.20"; //Used for many model
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            snmpResult rspUDevice = new snmpResult(usageType);
            int totalImpressionWithout2Sided_Mono = 0;
            int totalImpressionWithout2Sided_Color = 0;
            int totalImpressionWithout2Sided = 0;
            int duplexSheets = 0;
            int totalSheets = 0;

            rspUDevice.data = DeviceManager.Walk(DMP, ip, usageType, "", snmpPort, timeout, retry);
            foreach (KeyValuePair<string, snmpData> kvp in rspUDevice.data)
            {
                // Dots are removed before matching, so every case below compares tail digits run
                // together.
                string usageJob = rspUDevice.diff(kvp.Key).Replace(".", "");
                // Splitting by length keeps one-digit tails such as "1" apart from two-digit tails
                // that begin with the same digit, such as "15".
                switch (usageJob.Length)
                {
                    case 1:
                        switch (usageJob[0])
                        {
                            case '1':
                                totalImpressionWithout2Sided = kvp.Value.ToInt(); //Tested on B210
                                break;
                            case '7':
                                totalImpressionWithout2Sided_Mono = kvp.Value.ToInt(); //Tested on B210
                                break;
                            case '8':
                                break;
                            case '9':
                                break;
                        }
                        break;
                    case 2:
                        switch (usageJob[1])
                        {
                            case '5':
                                switch (usageJob)
                                {
                                    case "15":
                                        totalSheets = kvp.Value.ToInt();
                                        break;
                                }
                                break;
                            case '6':
                                switch (usageJob)
                                {
                                    case "16":
                                        duplexSheets = kvp.Value.ToInt();
                                        break;
                                }
                                break;
                            case '9':
                                switch (usageJob)
                                {
                                    case "29":
                                        totalImpressionWithout2Sided_Color = kvp.Value.ToInt(); //Tested on C410
                                        break;
                                }
                                break;
                            case '3':
                                switch (usageJob)
                                {
                                    case "33":
                                        totalImpressionWithout2Sided_Color = kvp.Value.ToInt(); //Tested on 8045
                                        break;
                                }
                                break;
                            case '4':
                                switch (usageJob)
                                {
                                    case "34":
                                        totalImpressionWithout2Sided_Mono = kvp.Value.ToInt(); //Tested on 8045
                                        break;
                                }
                                break;
                        }
                        break;
                }
            }
            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            // Without a sheet counter the impression total stands in for total sheets.
            if (totalSheets == 0) {
                totalSheets = totalImpressionWithout2Sided;
            }
            // With totalSheets 1000 and duplexSheets 150, simplexSheets is 700.
            rsp.simplexSheets = totalSheets - duplexSheets * 2;
            rsp.duplexSheets = duplexSheets;
            rsp.totalSheets = totalSheets;
            rsp.monoImpression = totalImpressionWithout2Sided_Mono;
            rsp.colorImpression = totalImpressionWithout2Sided_Color;
            rsp.totalImpression = totalImpressionWithout2Sided;
            return rsp;
        }

        /// <summary>
        /// Walks a print-mode table and sorts its entries into black-and-white and colour sums by
        /// OID substring, then reads three scalar counters. When the walk sums and the shared
        /// counter are all zero, it walks a second table and sorts its entries into
        /// black-and-white, colour and shared. The sums become impressions and the scalars become
        /// sheet figures.
        /// </summary>
        private deviceUsageColorRsp doUsageKM()
        {
            string sharedPageCount = "1.3.6.1.4.1.18334.1.1.1.5.7.2.1.1.0";
            string bwImpressions = "1.3.6.1.4.1.18334.1.1.1.5.7.2.1.9.0";
            string coloredImpressions = "1.3.6.1.4.1.18334.1.1.1.5.7.2.1.3.0";
            string printMode = "1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5";
            string kmPrinterImpressionMode = "1.3.6.1.4.1.297.1.111.1.41.1.1";


            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            int bw = 0;
            int color = 0;
            int shared = 0;
            int bwImpression = 0;
            int coloredImpression = 0;
            snmpResult rsp4 =  new snmpResult(printMode);
            snmpResult rsp2 = new snmpResult(kmPrinterImpressionMode);
            snmpResult rsp3 = new snmpResult();
            rsp4.data = DeviceManager.Walk(DMP, ip, printMode, "", snmpPort, timeout, retry);
            Log.Info("DeviceManager: KM rsp: {0}", rsp4.data != null ? rsp4.data.Count() : 0);
            // A null walk result would throw; an empty one leaves bw and color at 0.
            foreach (KeyValuePair<string, snmpData> kvp in rsp4.data)
            {
                Log.Info("DeviceManager: KM type: {0}, res: {1}", kvp.Key, kvp.Value.ToInt());
                // Entries whose key contains either of the two sub-paths are summed as
                // black-and-white, and every other entry in the walk counts as colour.
                if (kvp.Key.Contains("5.7.2.2.1.5.1.1")||kvp.Key.Contains("5.7.2.2.1.5.1.2"))
                {
                    int val = kvp.Value.ToInt();
                    // A value of -1 is skipped rather than subtracted, so entries of 100, -1 and
                    // 50 add up to 150.
                    if (val != -1)
                    {
                        bw = bw + val;
                    }
                }
                else
                {
                    int val = kvp.Value.ToInt();
                    if (val != -1)
                    {
                        color = color + val;
                    }
                }
               
            }
            rsp3.data = DeviceManager.Get(DMP, ip, sharedPageCount, snmpPort, timeout, retry);
            if (rsp3.data != null && rsp3.data.Count > 0)
                {
                    shared = rsp3.data.First().Value.ToInt();
                }
            rsp3.data = DeviceManager.Get(DMP, ip, bwImpressions, snmpPort, timeout, retry);
            if (rsp3.data != null && rsp3.data.Count > 0)
            {
                bwImpression = rsp3.data.First().Value.ToInt();
            }
            rsp3.data = DeviceManager.Get(DMP, ip, coloredImpressions, snmpPort, timeout, retry);
            if (rsp3.data != null && rsp3.data.Count > 0)
            {
                coloredImpression = rsp3.data.First().Value.ToInt();
            }
            // The second table is only walked when nothing useful came back; any non-zero value
            // above suppresses it.
            if (shared == 0 && bw == 0 && color == 0)
            {
                rsp2.data = DeviceManager.Walk(DMP, ip, kmPrinterImpressionMode, "", snmpPort, timeout, retry);
                Log.Info("DeviceManager: KM rsp: {0}", rsp2.data != null ? rsp2.data.Count() : 0);
                foreach (KeyValuePair<string, snmpData> kvp in rsp2.data)
                {
                    Log.Info("DeviceManager: KM type: {0}, res: {1}", kvp.Key, kvp.Value.ToInt());
                    if (kvp.Key.Contains("1.111.1.41.1.1.2.2")) // Bw
                    {
                        int val = kvp.Value.ToInt();
                        if (val != -1)
                        {
                            bw = bw + val;
                        }
                    }
                    else if (kvp.Key.Contains("1.111.1.41.1.1.2.1")) // Color
                    {
                        int val = kvp.Value.ToInt();
                        if (val != -1)
                        {
                            color = color + val;
                        }
                    }
                    else if (kvp.Key.Contains("1.111.1.41.1.1.2.4")) // Shared
                    {
                        int val = kvp.Value.ToInt();
                        if (val != -1)
                        {
                            shared = shared + val;
                        }
                    }
                }
            }

            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            // Sheet figures come from the two scalar impression counters: bwImpression 1000 and
            // coloredImpression 200 give simplex 800, duplex 200 and total 1000.
            rsp.simplexSheets = bwImpression - coloredImpression;
            rsp.duplexSheets = coloredImpression;
            rsp.totalSheets = bwImpression;
            rsp.monoImpression = bw;
            rsp.colorImpression = color;
            rsp.totalImpression = shared;
            return rsp;
        }
        /// <summary>
        /// Sums every entry of an OKI feed-sheet walk as the sheet total, reads two scalar
        /// impression counters, and reports mono as the total minus colour. The duplex field is not
        /// set and stays unAssigned, so it is written as an empty string.
        /// </summary>
        private deviceUsageColorRsp doUsageOKI()
        {
            string totalImpressionHard = "1.3.6.1.4.1.2001.1.1.1.1.100.1.1.1.3.1";          // OID for GetTotalPrintCount, contain all duplex also
            string totalFeedSheet = "1.3.6.1.4.1.2001.1.1.1.1.100.2.1.1.7";                 // OID for GetTotalFeedSheet, contain all duplex also
            string cTotalImpressionHard = "1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.2";         // OID for GetTotalColorPrintCount
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            int simplex = 0;
            int totalColorPrint = 0;
            int totalImpression = 0;

            snmpResult rsp2 = new snmpResult(totalFeedSheet);
            snmpResult rsp3 = new snmpResult();
            rsp2.data = DeviceManager.Walk(DMP, ip, totalFeedSheet, "", snmpPort, timeout, retry);
            // All walked entries are added together, so a device with several feed rows gets their
            // combined count.
            foreach (KeyValuePair<string, snmpData> kvp in rsp2.data)
            {
                simplex = simplex + kvp.Value.ToInt();
            }
            rsp3.data = DeviceManager.Get(DMP, ip, totalImpressionHard, snmpPort, timeout, retry);
            if (rsp3.data != null && rsp3.data.Count > 0)
            {
                totalImpression = rsp3.data.First().Value.ToInt();
            }
            rsp3.data = DeviceManager.Get(DMP, ip, cTotalImpressionHard, snmpPort, timeout, retry);
            if (rsp3.data != null && rsp3.data.Count > 0)
            {
                totalColorPrint = rsp3.data.First().Value.ToInt();
            }
            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            rsp.simplexSheets = simplex;
            rsp.totalSheets = simplex;
            // With totalImpression 1000 and totalColorPrint 300, mono is 700.
            rsp.monoImpression = totalImpression - totalColorPrint;
            rsp.colorImpression = totalColorPrint;
            rsp.totalImpression = totalImpression;
            return rsp;
        }
        /// <summary>
        /// Reads the standard life count and two private counters with three single Gets; duplex is
        /// reported as 0 and the standard count serves as sheets and total impressions alike.
        /// </summary>
        private deviceUsageColorRsp doUsageSamsung()
        {
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            string totalOid = "1.3.6.1.2.1.43.10.2.1.4.1.1";
            string hopperDateOid = "1.3.6.1.4.1.236.11.5.11.53.11.1.2.0";
            string color = "1.3.6.1.4.1.236.11.5.11.53.11.1.1.0";
            int totalSimplex = 0;
            int totalImpressionBW = 0;
            int totalImpressionColor = 0;
            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            snmpResult snmpRsp_Usage = new snmpResult();
            //TotalOid
            snmpRsp_Usage.data = DeviceManager.Get(DMP, ip, totalOid, snmpPort, timeout, retry);
            if (snmpRsp_Usage.data != null && snmpRsp_Usage.data.Count > 0)
            {
                totalSimplex = snmpRsp_Usage.data.First().Value.ToInt();
            }
            //Bw Impression
            snmpRsp_Usage.data = DeviceManager.Get(DMP, ip, hopperDateOid, snmpPort, timeout, retry);
            if (snmpRsp_Usage.data != null && snmpRsp_Usage.data.Count > 0)
            {
                totalImpressionBW = snmpRsp_Usage.data.First().Value.ToInt();
            }
            //Color Impression
            snmpRsp_Usage.data = DeviceManager.Get(DMP, ip, color, snmpPort, timeout, retry);
            if (snmpRsp_Usage.data != null && snmpRsp_Usage.data.Count > 0)
            {
                totalImpressionColor = snmpRsp_Usage.data.First().Value.ToInt();
            }

            // Mono and colour come from the private counters, but the total comes from the
            // standard count, so the three impression fields need not add up.
            rsp.simplexSheets = totalSimplex;
            rsp.duplexSheets = 0;
            rsp.totalSheets = totalSimplex;
            rsp.monoImpression = totalImpressionBW;
            rsp.colorImpression = totalImpressionColor;
            rsp.totalImpression = totalSimplex;
            return rsp;
        }

        /// <summary>
        /// Walks Brother's counter index column. Each entry's value is a counter code, and the same
        /// tail appended to printerCount gives that counter, with one Get per entry. Only codes 1,
        /// 5 and 7 are kept. Markers come from the Brother-specific reader, not the standard
        /// Printer MIB.
        /// </summary>
        private deviceUsageColorRsp doUsageBrother()
        {
            string printerPages = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.2"; //This is the index
            string printerCount = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3";
            
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            int totalJobs = 0;
            int totalMono = 0;
            int totalColor = 0;
            // Brother devices skip getPrinterMibMarker entirely; if the private toner record is
            // missing, all four colours stay unAssigned and are written as empty strings.
            mibMarker markers = getBrotherPrinterMibMarker();
            rsp.markerCYAN = markers.CYAN;
            rsp.markerMAGENTA = markers.MAGENTA;
            rsp.markerYELLOW = markers.YELLOW;
            rsp.markerBLACK = markers.BLACK;
            snmpResult snmpRsp = new snmpResult();
            //TotalOid
            snmpResult snmpRsp2 = new snmpResult(printerPages);
            // A null walk would throw; an empty one leaves every counter at 0.
            snmpRsp2.data = DeviceManager.Walk(DMP, ip, printerPages, "", snmpPort, timeout, retry);
            foreach (KeyValuePair<string, snmpData> kvp in snmpRsp2.data)
            {
                int index = kvp.Value.ToInt();
                int value = 0;
                string key = snmpRsp2.diff(kvp.Key);
                string keyOid = printerCount + key;
                snmpRsp.data = DeviceManager.Get(DMP, ip, keyOid, snmpPort, timeout, retry);
                if (snmpRsp.data != null && snmpRsp.data.Count > 0)
                {
                    value = snmpRsp.data.First().Value.ToInt();
                }
                // A counter that did not answer its Get is stored as 0 under its code, which
                // cannot be told apart from a real zero.
                switch (index)
                {
                    case 1:
                        totalJobs = value;
                        break;
                    case 5:
                        totalColor = value;
                        break;
                    case 7:
                        totalMono = value;
                        break;
                }
            }

            rsp.simplexSheets = totalJobs;
            rsp.duplexSheets = 0;
            rsp.totalSheets = totalJobs;
            rsp.monoImpression = totalMono;
            rsp.colorImpression = totalColor;
            rsp.totalImpression = totalJobs;
            return rsp;
        }

        /// <summary>
        /// Walks one Toshiba counter column and keeps the tails 1, 3 and 4 as colour, mono and
        /// total. Without a positive total, the generic reader replaces everything.
        /// </summary>
        private deviceUsageColorRsp doUsageToshiba()
        {
            string totalPage = "1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.2.1";  //Index for counter
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            //get total print: 
            int simplex = 0;
            int colorPrint = 0;
            int monoPrint = 0;

            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            snmpResult rspIndex = new snmpResult(totalPage);

            rspIndex.data = DeviceManager.Walk(DMP, ip, totalPage, "", snmpPort, timeout, retry);
            if (rspIndex.data.Count() > 0)
            {
                foreach (KeyValuePair<string, snmpData> kvp in rspIndex.data)
                {
                    // The tail digits are joined with dots removed before matching.
                    string inLast = rspIndex.diff(kvp.Key).Replace(".", "");
                    Log.Info("DeviceManager: Toshiba type: {0}, res: {1}", inLast, kvp.Value.ToInt());
                    switch (inLast)
                    {
                        case "1": // Color
                            colorPrint = kvp.Value.ToInt();
                            break;
                        case "3": // Bw
                            monoPrint = kvp.Value.ToInt();
                            break;
                        case "4": // Total simplex
                            simplex = kvp.Value.ToInt();
                            break;
                    }
                }
            }
            // Only a positive total makes these counters count; duplex is reported as 0.
            if (simplex > 0) {
                // Not sure about cycle result values
                rsp.simplexSheets = simplex;
                rsp.duplexSheets = 0;
                rsp.totalSheets = simplex;
                rsp.monoImpression = monoPrint;
                rsp.colorImpression = colorPrint;
                rsp.totalImpression = simplex;
            }
            else
            {
                // The generic reader reads the markers again, so the markers read above are
                // discarded on this path.
                rsp = doUsageGeneric();
            }
            return rsp;

        }
        /// <summary>
        /// Sums Kyocera private counters into black-and-white and colour totals with one Get per
        /// OID and reads a separate total-printed counter. That total decides whether the Kyocera
        /// figures are used at all.
        /// </summary>
        private deviceUsageColorRsp doUsageKyocera()
        {
            string totalBk = "1.3.6.1.4.1.1347.42.3.1.2.1.1.1.1";   //Index for counter BK
            string totalBkD = "1.3.6.1.4.1.1347.42.3.1.2.1.1.2.1";   //Index for counter BK Duplex (x2)
            string totalBkS = "1.3.6.1.4.1.1347.42.3.1.2.1.1.4.1";   //Index for counter BK Single
            string totalYMK = "1.3.6.1.4.1.1347.42.3.1.2.1.1.1.3";   //Index for counter YMC
            string totalYMKD = "1.3.6.1.4.1.1347.42.3.1.2.1.1.2.3";   //Index for counter YMC Duplex (x2)
            string totalPagePrinted = "1.3.6.1.4.1.1347.43.10.1.1.12.1.1"; // scan only are allocated to the last index 1.4.8.0.
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();
            //get total print: 
            int single = 0;
            int colorPrint = 0;
            int bkPrint = 0;
            int totalPrint = 0;

            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            snmpResult snmpRsp = new snmpResult();

            // Each Get adds its value only when it answered, so a missing OID contributes nothing
            // instead of failing.
            snmpRsp.data = DeviceManager.Get(DMP, ip, totalBk, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                bkPrint = bkPrint + snmpRsp.data.First().Value.ToInt();
            }
            snmpRsp.data = DeviceManager.Get(DMP, ip, totalBkD, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                bkPrint = bkPrint + snmpRsp.data.First().Value.ToInt();
            }
            snmpRsp.data = DeviceManager.Get(DMP, ip, totalBkS, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                bkPrint = bkPrint + snmpRsp.data.First().Value.ToInt();
            }
            snmpRsp.data = DeviceManager.Get(DMP, ip, totalYMK, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                colorPrint = colorPrint + snmpRsp.data.First().Value.ToInt();
            }
            snmpRsp.data = DeviceManager.Get(DMP, ip, totalYMKD, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                colorPrint = colorPrint + snmpRsp.data.First().Value.ToInt();
            }
            snmpRsp.data = DeviceManager.Get(DMP, ip, totalPagePrinted, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                totalPrint = snmpRsp.data.First().Value.ToInt();
            }
            // A zero or absent total switches to the generic reader even if the black-and-white
            // and colour sums were non-zero.
            if (totalPrint > 0)
            {
                Log.Info("DeviceManager: Kyocera bw: {0}, color: {1}, total: {2}", bkPrint, colorPrint, totalPrint);
                // Not sure about cycle result values
                rsp.simplexSheets = totalPrint;
                rsp.duplexSheets = 0;
                rsp.totalSheets = totalPrint;
                rsp.monoImpression = bkPrint;
                rsp.colorImpression = colorPrint;
                rsp.totalImpression = totalPrint;
            }
            else
            {
                // The generic reader reads the markers again, so the markers read above are
                // discarded on this path.
                rsp = doUsageGeneric();
            }
            return rsp;

        }
        /// <summary>
        /// Fallback reader that uses only the standard Printer MIB life count for marker 1 and the
        /// standard toner path. It reports that count as sheets and total impressions, with no
        /// duplex and with mono and colour both 0.
        /// </summary>
        private deviceUsageColorRsp doUsageGeneric()
        {
            deviceUsageColorRsp rsp = new deviceUsageColorRsp();

            string v1_total_print = "1.3.6.1.2.1.43.10.2.1.4.1.1";   //Total pages printed
            snmpResult snmpRsp = new snmpResult();
            int totalPrint= 0;
            mibMarker rMarker = getPrinterMibMarker();
            rsp.markerCYAN = rMarker.CYAN;
            rsp.markerMAGENTA = rMarker.MAGENTA;
            rsp.markerYELLOW = rMarker.YELLOW;
            rsp.markerBLACK = rMarker.BLACK;
            // A device that does not answer leaves totalPrint at 0, so every counter field comes
            // out as "0" rather than empty.
            snmpRsp.data = DeviceManager.Get(DMP, ip, v1_total_print, snmpPort, timeout, retry);
            if (snmpRsp.data != null && snmpRsp.data.Count > 0)
            {
                totalPrint = snmpRsp.data.First().Value.ToInt();
            }
                //Not sure about cycle result values
                rsp.simplexSheets = totalPrint;
                rsp.duplexSheets = 0;
                rsp.totalSheets = totalPrint;
                // These are set to 0, not left at unAssigned, so generic devices report "0" for
                // mono and colour rather than an empty string.
                rsp.monoImpression = 0;
                rsp.colorImpression = 0;
                rsp.totalImpression = totalPrint;
            

            return rsp;
        }
        /// <summary>
        /// Standard-MIB toner reader used when getPrinterMibMarker could not get its two tables. It
        /// walks the supplies description, max-capacity and level columns under the .0 branch and
        /// pairs them by matching OID tails. Colours not found stay unAssigned.
        /// </summary>
        private mibMarker getHPAIOMarkers()
        {
            string markerSuppliesIndex = "1.3.6.1.2.1.43.11.1.1.6.0";
            string markerSuppliesMaxCapacity = "1.3.6.1.2.1.43.11.1.1.8.0";
            string markerSuppliesLevel = "1.3.6.1.2.1.43.11.1.1.9.0";

            mibMarker rsp = new mibMarker();

            snmpResult rspIndex = new snmpResult(markerSuppliesIndex);

            // The two other columns are only walked when this one returned entries, saving two
            // requests on devices without it.
            rspIndex.data = DeviceManager.Walk(DMP, ip, markerSuppliesIndex, "", snmpPort, timeout, retry);

            Log.Info("DeviceManager: Got {0} HP AIO responses", rspIndex.data.Count());

            if (rspIndex.data.Count > 0)
            {
                snmpResult rspMaxCapacity = new snmpResult(markerSuppliesMaxCapacity);
                snmpResult rspLevel = new snmpResult(markerSuppliesLevel);

                rspMaxCapacity.data = DeviceManager.Walk(DMP, ip, markerSuppliesMaxCapacity, "", snmpPort, timeout, retry);
                rspLevel.data = DeviceManager.Walk(DMP, ip, markerSuppliesLevel, "", snmpPort, timeout, retry);

                //inner join to correlate each toner to last 3 digit part of the OID
                foreach (KeyValuePair<string, snmpData> kvp in rspIndex.data)
                {
                    // The tail of the description entry is appended to each sibling column's base,
                    // so the three values come from the same supply row.
                    string inLast = rspIndex.diff(kvp.Key);

                    int maxInt = 0;
                    int levelInt = 0;
                    int marker = 0;

                    string descLc = kvp.Value.objString.ToLower(); //toner type
        
                    // A missing max or level leaves that value at 0 rather than throwing, because
                    // each lookup checks the key first.
                    string inLastIndex = markerSuppliesMaxCapacity + inLast;
                    if (rspMaxCapacity.data.ContainsKey(inLastIndex))
                    {
                        maxInt = rspMaxCapacity.data[inLastIndex].ToInt();
                    }

                    inLastIndex = markerSuppliesLevel + inLast;
                    if (rspLevel.data.ContainsKey(inLastIndex))
                    {
                        levelInt = rspLevel.data[inLastIndex].ToInt();
                    }

                    // Level is scaled to a percentage with integer division: level 30 and max 120
                    // give 25. A max of 0 gives -1, which covers supplies that report no capacity.
                    marker = (maxInt != 0) ? ((levelInt * 100) / maxInt) : -1;

                    // Anything above 100 becomes -2; a negative level over a positive max is kept
                    // as it is.
                    if (marker > 100)
                        marker = -2;   //some values are too great

                    if (descLc.Contains("cyan"))
                    {
                        rsp.CYAN = marker;
                    }
                    if (descLc.Contains("magenta"))
                    {
                        rsp.MAGENTA = marker;
                    }
                    if (descLc.Contains("yellow"))
                    {
                        rsp.YELLOW = marker;
                    }
                    if (descLc.Contains("black"))
                    {
                        rsp.BLACK = marker;
                    }
                }
            }
            return rsp;
        }
        /// <summary>
        /// Reads a single binary value from Brother's private MIB and scans it as a sequence of
        /// fixed 7-byte records. The first byte of each record identifies the toner and the last
        /// four hold its level, most significant byte first. Four identifiers map to the four
        /// colours, and every other record is skipped.
        /// </summary>
        private mibMarker getBrotherPrinterMibMarker()
        {   // toner levels are read from the Brother private MIB

            mibMarker rsp = new mibMarker();
            snmpResult rsp1 = new snmpResult("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8");

            rsp1.data = DeviceManager.Walk(DMP, ip, "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8", "", snmpPort, timeout, retry);

            // Only the .0 instance is used; if it is absent, every colour stays unAssigned and an
            // error is logged.
            if (rsp1.data.TryGetValue("1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8.0", out var o)) // does the result contain a value toner level sensor list?
            {
                var array = System.Text.Encoding.ASCII.GetBytes(o.objString); // extract value as an array
                var bytes = o.objBytes; // raw bytes of the response
                // The first three bytes of the string form of the value are searched for in the
                // raw bytes to find where the records start; everything before that position is
                // treated as a header and only logged.
                var i = bytes.AsSpan().IndexOf(array[..3]); // position where the records begin
                var rest = bytes[i..]; // the remaining bytes starting at the first record
                Log.Debug("Response from {0}: header length={1} bytes={2}", ip, i, BitConverter.ToString(bytes)); // log the header length
                // A trailing fragment of six bytes or fewer is ignored rather than read partially.
                while (rest.Length > 6) // check to make sure the remaining payload is big enough to contain a whole record
                {
                    var fields = rest[..7]; // each record is 7 bytes: the toner id first, the big-endian value in the last 4 bytes
                    var toner = fields[0]; // get the byte identifying the toner
                    var intTonerLevelRemaining = 0;
                    // Only records with an identifier in this range get a level; others fall
                    // through the switch with nothing assigned.
                    if( toner >= 0x6F && toner <= 0x72)
                    {
                        var level = fields[3..];
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(level);
                        }
                        // The range on an array makes a copy, so reversing it for little-endian
                        // hosts leaves rest intact. For example, level bytes 00 00 13 88 read as
                        // 5000, and dividing by 100 stores 50.
                        intTonerLevelRemaining = BitConverter.ToInt32(level, 0) / 100;
                    }
                    switch (toner)
                    {
                        case 0x6f:
                            rsp.BLACK = intTonerLevelRemaining;
                            break;
                        case 0x70:
                            rsp.CYAN = intTonerLevelRemaining;
                            break;
                        case 0x71:
                            rsp.MAGENTA = intTonerLevelRemaining;
                            break;
                        case 0x72:
                            rsp.YELLOW = intTonerLevelRemaining;
                            break;
                    }
                    // Advancing by exactly 7 bytes assumes every record has that length; records
                    // are not located by any other marker.
                    rest = rest[7..]; // shorten the remainder of the payload to everything after this record
                }
                Log.Info("getBrotherPrinterMibMarker toner {0}", rsp);
            }
            else
            {
                Log.Error("getBrotherPrinterMibMarker no toner information");
            }
            return rsp;
        }

        /// <summary>
        /// Standard Printer MIB toner reader used by most usage routines. It walks the colorant
        /// value column and the supply description column; when both answer, it resolves each
        /// colour-named colorant to its supply row through that table and computes remaining as a
        /// percentage of max. When either walk is empty it returns getHPAIOMarkers instead. Colours
        /// never matched stay unAssigned.
        /// </summary>
        private mibMarker getPrinterMibMarker()
        {
            string prtMarkerColorantValue       = "1.3.6.1.2.1.43.12.1.1.4.1"; // Get Index of all supplies
            string supplyDescription            = "1.3.6.1.2.1.43.11.1.1.3.1"; // Mark description       
            //        Map Colorant indices from suppliesDescription to prtMarkerColorantValue
            string suppliesColorantIndex        = "1.3.6.1.2.1.43.11.1.1.5.1"; // Get index in suppliesColorantIndex table that maps supplies description with colorantIndex
            string suppliesMaxCapacity          = "1.3.6.1.2.1.43.11.1.1.8.1"; // Max marker 
            string suppliesRemainingCapacity    = "1.3.6.1.2.1.43.11.1.1.9.1"; // Get marker level

            mibMarker rsp = new mibMarker();
            
            // Retrieve supply description (a string we can tokenize)
            snmpResult supplyDescriptions = new snmpResult(prtMarkerColorantValue);
            // Despite the variable name, this walk holds the colorant names, whose text ("cyan",
            // "black" and so on) decides which colour a row feeds.
            supplyDescriptions.data = DeviceManager.Walk(DMP, ip, prtMarkerColorantValue, "", snmpPort, timeout, retry);
            
            // Retrieve supply description correlation table (which correlates the
            // string above with an integer index into the suppliesColorantIndex table
            snmpResult suppliesColorantIndexResult = new snmpResult(supplyDescription);
            // This walk holds integer values that are matched against the colorant row number
            // found below.
            suppliesColorantIndexResult.data = DeviceManager.Walk(DMP, ip, supplyDescription, "", snmpPort, timeout, retry);

            // Both walks must answer with at least one entry; one working table alone is not
            // enough, and the whole method switches to the fallback reader.
            if (   supplyDescriptions         != null && supplyDescriptions.data         != null && supplyDescriptions.data.Count > 0
                && suppliesColorantIndexResult != null && suppliesColorantIndexResult.data != null && suppliesColorantIndexResult.data.Count > 0)
            {
                // The device responded appropriately to both prtMarkerColorantValue and suppliesDescription.
                // Note: Enforce ordering to preference retrieving this information via prtMarkerColorantValue and suppliesDescription first

                foreach (KeyValuePair<string, snmpData> prtMarkerColorantValsEntry in supplyDescriptions.data)
                {
                    // Non-string entries are skipped because their text cannot name a colour.
                    if (prtMarkerColorantValsEntry.Value.objType == SnmpType.OctetString)
                    {
                        string description = prtMarkerColorantValsEntry.Value.objString.ToLower();
                        // Rows whose name has none of these words, such as a waste or drum entry
                        // without a colour word, get no further requests.
                        if (description.Contains("cyan") || description.Contains("magenta") || description.Contains("yellow") || description.Contains("black") || description.Contains("tri-color"))
                        {
                            // Get supply description index from suppliesDescription supply description index OID
                            string supplyDescriptionIndexOid = supplyDescriptions.diff(prtMarkerColorantValsEntry.Key);
                            // The tail from diff may start with a dot. It is stripped so that a
                            // tail like ".2" parses as row number 2.
                            if (supplyDescriptionIndexOid.StartsWith('.'))
                            {
                                supplyDescriptionIndexOid = supplyDescriptionIndexOid.Substring(1);
                            }

                            int supplyDescriptionIndex = 0;
                            // A tail with more than one component, such as "1.2", does not parse
                            // as an int and ends in the warning at the end of this branch.
                            if (int.TryParse(supplyDescriptionIndexOid, out supplyDescriptionIndex))
                            {
                                // get the colorant index for this color from the supplyDescription (ex value .1.3.6.1.2.1.43.11.1.1.5.1.2 (value 2))
                                // this is the index in the suppliesColorant table
                                string suppliesColorantIndexOid = null;
                                foreach (KeyValuePair<string, snmpData> responsesEntry in suppliesColorantIndexResult.data)
                                {
                                    // Every supply row whose integer value equals this colorant
                                    // row number is a candidate, and each candidate costs one Get.
                                    if (responsesEntry.Value.objType == SnmpType.Integer32 && responsesEntry.Value.ToInt() == supplyDescriptionIndex)
                                    {
                                        string responseIndex = suppliesColorantIndexResult.diff(responsesEntry.Key);
                                        snmpResult colorantIndexResult = new snmpResult();
                                        // The candidate's colorant index must be one of four
                                        // accepted values, and the first accepted candidate is
                                        // used; the rest of the loop is skipped.
                                        colorantIndexResult.data = DeviceManager.Get(DMP, ip, suppliesColorantIndex + responseIndex, snmpPort, timeout, retry);
                                        if (colorantIndexResult.data != null && colorantIndexResult.data.Count > 0)
                                        {
                                            if (colorantIndexResult.data.First().Value.objType == SnmpType.Integer32)
                                            {
                                                int index = colorantIndexResult.data.First().Value.ToInt();
                                                // Validate the index value
                                                if (index == 3 || index == 21 || index == 5 || index == 6)
                                                {
                                                    suppliesColorantIndexOid = responseIndex;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // No accepted candidate means no level can be read for this
                                // colour; it keeps its previous value and the loop moves to the
                                // next colorant.
                                if (suppliesColorantIndexOid == null)
                                {
                                    Log.Warning($"getPrinterMibMarker[{ip}]: Could not find colorant index {supplyDescriptionIndex} in suppliesColorantIndex table for {description}");
                                    continue;
                                }

                                // lookup the max and remaining capacity (only a how many units (in .8) of a total max (in .9))
                                int maxValue = -2;
                                int remainingValue = -2;
                                
                                // cartridge/drum level
                                snmpResult snmpSuppliesMaxCapacity = new snmpResult();
                                // Max and remaining capacity are read at the supply row found
                                // above. Each stays -2 unless the device returns an Integer32.
                                snmpSuppliesMaxCapacity.data = DeviceManager.Get(DMP, ip, suppliesMaxCapacity + suppliesColorantIndexOid, snmpPort, timeout, retry);
                                if (snmpSuppliesMaxCapacity.data != null && snmpSuppliesMaxCapacity.data.Count > 0)
                                {
                                    if (snmpSuppliesMaxCapacity.data.First().Value.objType == SnmpType.Integer32)
                                    {
                                        maxValue = snmpSuppliesMaxCapacity.data.First().Value.ToInt(); //max cartridge/drum level??
                                    }
                                }

                                // marker level
                                snmpResult snmpSuppliesRemainingCapacity = new snmpResult();
                                snmpSuppliesRemainingCapacity.data = DeviceManager.Get(DMP, ip, suppliesRemainingCapacity + suppliesColorantIndexOid, snmpPort, timeout, retry);
                                if (snmpSuppliesRemainingCapacity.data != null && snmpSuppliesRemainingCapacity.data.Count > 0)
                                {
                                    if (snmpSuppliesRemainingCapacity.data.First().Value.objType == SnmpType.Integer32)
                                    {
                                        remainingValue = snmpSuppliesRemainingCapacity.data.First().Value.ToInt(); //get marker level
                                    }
                                }

                                // Toshiba devices that give no max value have the remaining value
                                // taken directly as the percentage.
                                int percentage = -2;
                                if (vendor.Equals("TOSHIBA") && maxValue == -2)
                                {
                                    percentage = remainingValue;
                                }
                                else if (remainingValue >= 0 && maxValue > 0)
                                {
                                    // Integer division: remaining 450 of max 1500 gives 30. A max
                                    // of 0 or less, or a negative remaining value, leaves -2.
                                    percentage = remainingValue * 100 / maxValue;
                                }

                                // some percentage values are too great
                                if (percentage > 100 || percentage < 0)
                                {
                                    percentage = -2;
                                }

                                // A later row naming the same colour overwrites an earlier one,
                                // and a name with several colour words sets each of them.
                                if (description.Contains("cyan"))
                                {
                                    rsp.CYAN = percentage;
                                }
                                if (description.Contains("magenta"))
                                {
                                    rsp.MAGENTA = percentage;
                                }
                                if (description.Contains("yellow"))
                                {
                                    rsp.YELLOW = percentage;
                                }
                                if (description.Contains("black"))
                                {
                                    rsp.BLACK = percentage;
                                }
                                if (description.Contains("tri-color"))
                                {
                                    // handle the case when the device does not respond to priner MIB BLACK, CYAN, YELLOW, MAGENTA. 
                                    // The driver is sending "TRI-COLOR" to redmon in one OID . This is a problem possibly with HP printer.
                                    if (percentage < 0) // marker == -1 or marker == -2
                                    {
                                        // A single tri-color supply fills cyan, magenta and yellow
                                        // together; when its level is unusable the three colours
                                        // are set to 0 rather than left negative.
                                        rsp.CYAN = 0;
                                        rsp.MAGENTA = 0;
                                        rsp.YELLOW = 0;
                                    }
                                    else
                                    {
                                        rsp.CYAN = percentage;
                                        rsp.MAGENTA = percentage;
                                        rsp.YELLOW = percentage;
                                    }
                                }
                            }
                            else
                            {
                                Log.Warning($"getPrinterMibMarker[{ip}]: Failed to calculate colorantIndex from {supplyDescriptionIndexOid} for {description}");
                            }
                        }
                    }
                }
            }
            else
            {
                Log.Warning($"getPrinterMibMarker[{ip}]: Missing required info in SNMP results (printer is probably offline), falling back to HPAIO method");
                // The fallback result is returned as is, without the Toshiba or range rules
                // applied above.
                return getHPAIOMarkers(); // No info. (The printer is probably OFFLINE) -> Using HPAIO Method to read the info
            }

            return rsp;
        }

        /// <summary>
        /// use sysObjectID to find vendor
        /// </summary>
        /// <returns></returns>
        public string doFindVendor()
        {

            // http://www.nacworld.com/sysoid.html
            // https://www.iana.org/assignments/enterprise-numbers/enterprise-numbers
            string sysOIDTag = "1.3.6.1.2.1.1.2.0";
            // Reads sysObjectID.0 and maps it to a Vendor constant by substring match. Microsoft
            // device IDs get a second lookup through the device description. An unmatched ID is
            // returned as its own lowercased text, and no answer or an empty value gives an empty
            // string.
            snmpResult rsp = new snmpResult();
            string v;
            // Only the first returned entry is inspected.
            rsp.data = DeviceManager.Get(DMP, ip, sysOIDTag, snmpPort, timeout, retry);
            if (rsp.data != null && rsp.data.Count > 0)
            {
                KeyValuePair<string, snmpData> kvp = rsp.data.First();
                string value = kvp.Value.objString;

                Log.Debug("DeviceManager: extractVendorFromOIDSysID returns snmpResult {0} ", value);
                if (!string.IsNullOrEmpty(value))
                {
                    string lcOID = value.ToLower();

                    // Unmatched IDs keep this lowercased text as the vendor. The checks below
                    // match substrings and the first hit wins, so an entry whose OID contains a
                    // shorter prefix must stay ahead of the entry for that prefix when the list is
                    // edited.
                    v = lcOID;

                    if (lcOID.Contains("1.3.6.1.4.1.2435"))
                    {
                        v = Vendor.BROTHER;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.1602"))
                    {
                        v = Vendor.CANON;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.33241"))
                    {
                        v = Vendor.CITIZEN;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.1248"))
                    {
                        v = Vendor.EPSON;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.297.1.11.93.1"))
                    {
                        v = Vendor.FUJI_XEROX;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.297.1.11.93.2"))
                    {
                        v = Vendor.FUJIFILM;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.21951.297.93.2"))
                    {
                        v = Vendor.KATUN;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.11"))
                    {
                        // This substring is short, so it is tested after the longer enterprise
                        // prefixes above it.
                        v = Vendor.HP;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.343"))
                    {
                        v = Vendor.KODAK;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.18334"))
                    {
                        v = Vendor.KONICA_MINOLTA;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.1347"))
                    {
                        v = Vendor.KYOCERA;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.641"))
                    {
                        v = Vendor.LEXMARK;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.367"))
                    {
                        v = Vendor.RICOH;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.2385"))
                    {
                        v = Vendor.SHARP;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.1129"))
                    {
                        v = Vendor.TOSHIBA;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.253"))
                    {
                        v = Vendor.XEROX;
                    }
                    else if (lcOID.Contains("1.3.6.1.4.1.311"))
                    {
                        // Microsoft has VPAM devices which are hp multi-function printers!
                        v = doFindVendorOfMicrosoftDevice();
                    }
                }
                else
                {
                    // An answer with an empty string maps to an empty vendor, so doDeviceQuery
                    // will try the lookup again on its next call.
                    v = string.Empty;
                }
            }
            else
            {
                v = string.Empty;
            }
            Log.Debug("DeviceManager: extractVendorFromOIDSysID returns vendor {0} ", v);
            return v;
        }

        /// <summary>
        /// Devices reporting a Microsoft sysObjectID may be HP printers; the model name tells them apart.
        /// </summary>
        private string doFindVendorOfMicrosoftDevice()
        {
            // The default result stays MICROSOFT unless the description proves otherwise.
            string v = Vendor.MICROSOFT;
            string hrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";
            snmpResult rsp = new snmpResult();
            // hrDeviceDescr for device row 1; only the first entry returned is read.
            rsp.data = DeviceManager.Get(DMP, ip, hrDeviceDescr, snmpPort, timeout, retry);
            if (rsp.data != null && rsp.data.Count > 0)
            {
                KeyValuePair<string, snmpData> kvp = rsp.data.First();
                string value = kvp.Value.objString;
                if (!string.IsNullOrEmpty(value))
                {
                    Log.Debug("DeviceManager: Microsoft device returned Model: {0} ", value);
                    // Case-insensitive prefix test including the space, so a description starting
                    // "HP " or "hp " qualifies but "HPX" does not.
                    if (value.ToLower().StartsWith("hp "))
                    {
                        v = Vendor.HP;
                    }
                }
            }
            return v;
        }


        /// <summary>
        /// Reads a device name only for Lexmark, HP and the Fuji/Katun group, using a Lexmark
        /// private OID for Lexmark and sysName for the others. All other vendors get an empty
        /// string without any request.
        /// </summary>
        private string doGetName()
        {
            string dev1Name = "1.3.6.1.2.1.1.5.0";
            string ricDev3Name = "1.3.6.1.4.1.641.1.5.7.6.0";
            snmpResult rsp = new snmpResult();

            // Compares against Vendor constants, so the vendor field must hold the same spelling
            // those constants use for a case to match.
            switch (vendor)
            {
                case Vendor.LEXMARK:
                    rsp.data = DeviceManager.Get(DMP, ip, ricDev3Name, snmpPort, timeout, retry);
                    break;
                case Vendor.HP:
                    rsp.data = DeviceManager.Get(DMP, ip, dev1Name, snmpPort, timeout, retry);
                    break;
                case Vendor.FUJIFILM:
                case Vendor.FUJI_XEROX:
                case Vendor.KATUN:
                    rsp.data = DeviceManager.Get(DMP, ip, dev1Name, snmpPort, timeout, retry);
                    break;

                default:
                    break;
            }

            // rsp.data stays null for vendors without a case, which this check turns into an empty
            // name.
            if (rsp.data != null && rsp.data.Count > 0)
            {
                return rsp.data.First().Value.objString;
            }
            return string.Empty;
        }
        /// <summary>
        /// Walks one column of the Printer MIB below device 1 and reports duplex support when it
        /// returns more than one row; one row or none means false.
        /// </summary>
        private bool doGetDuplex()
        {
            string duplexOID = "1.3.6.1.2.1.43.13.4.1.9.1";
            snmpResult rsp = new snmpResult(duplexOID);
            rsp.data = DeviceManager.Walk(DMP, ip, duplexOID, "", snmpPort, timeout, retry);

            // Two or more entries count as duplex-capable; the values themselves are not
            // inspected.
            if( rsp.data != null && rsp.data.Count() > 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks the standard ifType column and, for each interface of type 1, 6, 7 or 62, fetches
        /// that interface's ifPhysAddress at the same tail. The first address that is neither empty
        /// nor all zeros is returned, and an empty string is returned when none qualifies.
        /// </summary>
        private string doGetMac()
        {
            string typeOid = "1.3.6.1.2.1.2.2.1.3";
            string macOid = "1.3.6.1.2.1.2.2.1.6";
            string mHex = null;
            snmpResult rsp1 = new snmpResult(typeOid);
            snmpResult rsp2 = new snmpResult();
            rsp1.data = DeviceManager.Walk(DMP, ip, typeOid, "", snmpPort, timeout, retry);
            foreach (KeyValuePair<string, snmpData> kvp in rsp1.data)
            {
                // ifType values are compared as text, so they must arrive as decimal strings like
                // "6" for the filter to pass.
                if (kvp.Value.objString.Equals("6") ||
                    kvp.Value.objString.Equals("7") ||
                    kvp.Value.objString.Equals("1") ||
                    kvp.Value.objString.Equals("62"))
                {
                    // The interface index tail links the type column to the address column of the
                    // same row.
                    string oid = macOid + rsp1.diff(kvp.Key);
                    rsp2.data = DeviceManager.Get(DMP, ip, oid, snmpPort, timeout, retry);
                    if (rsp2.data.Count > 0)
                    {
                        //encoded in bytes so we need to create a hex string:
                        mHex = rsp2.makeHex(rsp2.data.First().Value);
                        // An all-zero address is skipped and the search continues with the next
                        // interface.
                        if (!string.IsNullOrEmpty(mHex) && !mHex.Equals("000000000000"))
                        {
                            return mHex;
                        }
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Requests four model-bearing OIDs in one Get, then picks one by vendor. The hrDeviceDescr
        /// value for row 1 is the default. Konica Minolta and related names prefer the private
        /// model OID, Kyocera prefers the row 0 description, the Fuji/Katun group prefers sysDescr,
        /// and every other vendor prefers the private OID, then row 0. Any text after the first ';'
        /// is dropped.
        /// </summary>
        private string doGetModel()
        {
            string uiHostModuleV1Oid = "1.3.6.1.2.1.25.3.2.1.3.1";
            string uiHostModuleV1Oid_Alt = string.Empty;
            string deviceDescriptionOidV1 = "1.3.6.1.2.1.25.3.2.1.3.0";
            string deviceDescriptionOidV1_Alt = string.Empty;
            string ricDev3Model = "1.3.6.1.4.1.18334.1.1.1.1.6.2.1.0";
            string ricDev3Model_Alt = string.Empty;
            string deviceModelDescription = "1.3.6.1.2.1.1.1.0";
            string deviceModelDescription_Alt = string.Empty;

            snmpResult rsp2 = new snmpResult();
            List<string> oids = new List<string> { uiHostModuleV1Oid,  deviceDescriptionOidV1, ricDev3Model, deviceModelDescription };
            // Missing OIDs simply leave their _Alt variable empty, which the preference rules
            // below treat as "not available".
            rsp2.data = DeviceManager.Get(DMP, ip, oids, snmpPort, timeout, retry);
            foreach (KeyValuePair<string, snmpData> kvp in rsp2.data)
            {
                if (kvp.Key.Equals(uiHostModuleV1Oid))
                {
                    uiHostModuleV1Oid_Alt = kvp.Value.objString;
                }
                if (kvp.Key.Equals(deviceDescriptionOidV1))
                {
                    deviceDescriptionOidV1_Alt = kvp.Value.objString;
                }
                if (kvp.Key.Equals(ricDev3Model))
                {
                    ricDev3Model_Alt = kvp.Value.objString;
                }
                if (kvp.Key.Equals(deviceModelDescription))
                {
                    deviceModelDescription_Alt = kvp.Value.objString;
                }
               
            }

            // The default holds for every vendor whose preferred OID came back empty.
            string result = uiHostModuleV1Oid_Alt;
            // Both "KONICA MINOLTA" and the constant are listed so either spelling selects the
            // Konica Minolta preference.
            switch (vendor)
            {
                case "KONICA MINOLTA":
                case Vendor.KONICA_MINOLTA:
                case Vendor.GENERIC:
                case Vendor.DEVELOP:

                    if( !string.IsNullOrEmpty(ricDev3Model_Alt))
                    {
                        result =ricDev3Model_Alt;
                    }
                    
                    break;

                case Vendor.KYOCERA:
                    if (!string.IsNullOrEmpty(deviceDescriptionOidV1_Alt))
                    {
                        result=deviceDescriptionOidV1_Alt;
                    }
                    break;

                case Vendor.FUJIFILM:
                case Vendor.FUJI_XEROX:
                case Vendor.KATUN:

                    if (!string.IsNullOrEmpty(deviceModelDescription_Alt))
                    {
                        result=deviceModelDescription_Alt;
                    }
                    break;
                // For other vendors the Konica Minolta private OID is still tried first, then the
                // row 0 description, before the default.
                default:
                    if (!string.IsNullOrEmpty(ricDev3Model_Alt))
                    {
                        result=ricDev3Model_Alt;
                    }
                    else if (!string.IsNullOrEmpty(deviceDescriptionOidV1_Alt))
                    {
                        result=deviceDescriptionOidV1_Alt;
                    }

                    break;
            }
            // Only the part before the first ';' is the model
            if(!string.IsNullOrEmpty(result) && result.Contains(';'))
            {
                // For example, "Model 500;extra" becomes "Model 500".
                result=result.Split(';')[0];
            }

            return result;
        }

        /// <summary>
        /// Reads an IEEE 1284 device ID string and returns it unchanged. When the string looks like
        /// "KEY:value;" pairs, it parses them and adds their PDLs to rsp.pdls, skipping duplicates.
        /// It may also set rsp.model from the MDL, MODEL, DES or DESCRIPTION fields. One standard
        /// OID is tried first, with a vendor-specific OID used only when that returns nothing.
        /// </summary>
        private string doGetIEEE(deviceDicoverRsp rsp)
        {
            string xeroxDev2 = "1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1";
            string lexDev3 = "1.3.6.1.4.1.641.2.1.2.1.3.1";
            string samDev3 = "1.3.6.1.4.1.236.11.5.1.1.1.26.0";
            string hpDev3 = "1.3.6.1.4.1.11.2.3.9.1.1.7.0";
            string xeroxDev1 = "1.3.6.1.4.1.253.8.51.1.2.1.20.1";
            string infDev3 = "1.3.6.1.4.1.2435.2.3.9.1.1.7.0";
            snmpResult rsp2 = new snmpResult();
            string ret = string.Empty;
            // This is asked of every device regardless of vendor; Count below is read without a
            // null check.
            rsp2.data = DeviceManager.Get(DMP, ip, xeroxDev2, snmpPort, timeout, retry);
            // Vendors in the first group of cases and any vendor not listed keep the empty first
            // response, which yields an empty return value.
            if (rsp2.data.Count == 0)
            {
                switch (vendor)
                {
                    case Vendor.RICOH:
                    case Vendor.SAVIN:
                    case Vendor.SHARP:
                    case Vendor.CANON:
                    case Vendor.KODAK:
                    case Vendor.KATUN:
                    case Vendor.GESTETNER:
                    case Vendor.PANASONIC:
                    case Vendor.LANIER:
                    case Vendor.DELL:
                    case Vendor.UTAX:
                    case Vendor.KONICA_MINOLTA:
                    case Vendor.FUJIFILM:
                    case Vendor.FUJI_XEROX:
                        //nothing to do, was already get at device3 first line
                        break;
                    case Vendor.LEXMARK:
                        rsp2.data = DeviceManager.Get(DMP, ip, lexDev3, snmpPort, timeout, retry);
                        break;
                    case Vendor.SAMSUNG:
                        rsp2.data = DeviceManager.Get(DMP, ip, samDev3, snmpPort, timeout, retry);
                        break;
                    case Vendor.HP:
                        rsp2.data = DeviceManager.Get(DMP, ip, hpDev3, snmpPort, timeout, retry);
                        break;
                    case Vendor.OKI:
                        rsp2.data = DeviceManager.Get(DMP, ip, hpDev3, snmpPort, timeout, retry);
                        break;
                    case Vendor.XEROX:
                        rsp2.data = DeviceManager.Get(DMP, ip, xeroxDev1, snmpPort, timeout, retry);
                        break;
                    case Vendor.BROTHER:
                        rsp2.data = DeviceManager.Get(DMP, ip, infDev3, snmpPort, timeout, retry);
                        break;

                }
            }
            // Parsing only happens when the chosen Get returned something.
            if (rsp2.data != null && rsp2.data.Count > 0)
            {
                ret = rsp2.data.First().Value.objString;
                // Just return the value if it is not a list of key:value pairs
                if (string.IsNullOrEmpty(ret) || ret.Length < 10  || !ret.Contains(':') )
                {
                    // Strings shorter than 10 characters or without a colon are returned unparsed,
                    // and rsp is left unchanged.
                    return ret;
                }
                int pos;
                Dictionary<string, string> dicRet = new Dictionary<string, string>();
                // The loop consumes a separate copy of the string so ret can still be returned in
                // full.
                var retParser = (string) ret.Clone();
                while(true)
                {
                    // Each pass takes the text up to the first ':' as the key and up to the next
                    // ';' as the value. For "MDL:M1;CMD:PCL,PS;" the first pass gives MDL = "M1"
                    // and the second CMD = "PCL,PS".
                    int colon = retParser.IndexOf(':');
                    int semicol = retParser.IndexOf(';');

                    // Parsing stops at a leading colon, a missing semicolon, or a semicolon before
                    // the colon, so an unterminated last pair such as "DES:x" is dropped.
                    if (colon <= 0 || semicol <= colon)
                    {
                        break;
                    }

                    string header = retParser.Substring(0, colon);
                    header = header.TrimStart(' ').TrimEnd(' ');
                    string value = retParser.Substring(colon + 1, semicol - (colon + 1));
                    // A repeated key keeps its last value; keys are trimmed of spaces but values
                    // are kept as written.
                    dicRet[header] = value;

                    retParser = retParser.Substring(semicol + 1);
                }

                string model = null;
                // Keys are compared in lower case, so "MDL", "Mdl" and "mdl" are treated alike.
                foreach (KeyValuePair<string, string> kvp in dicRet)
                {
                    switch (kvp.Key.ToLower())
                    {
                        case "mdl":
                        case "model":
                            // MDL and MODEL only fill an empty model, while DES and DESCRIPTION
                            // below always overwrite it.
                            if (model != null)
                                break;
                            model = kvp.Value;
                            break;
                        case "cmd":
                        case "command set":
                            // A one-character command set is ignored; longer ones are split on
                            // commas and each name is normalised by extractPDL. "PCL,PS" adds PCL5
                            // and POSTSCRIPT unless they are already listed.
                            if (kvp.Value.Length > 1)
                            {
                                string[] cmds = kvp.Value.Split(',');
                                    for (pos = 0; pos < cmds.Length; pos++)
                                    {
                                        string clean = cmds[pos].TrimStart(' ').TrimEnd(' ');
                                        string pdl = extractPDL(clean);
                                        if( !string.IsNullOrEmpty(pdl)  && !rsp.pdls.Contains(pdl))
                                        {
                                            rsp.pdls.Add(pdl);
                                        }
                                    }
                            }
                            break;
                        case "des":
                        case "description":
                            model = kvp.Value;
                            break;
                        case "mfg":
                            /* mfg almost certainly vendor and #vendor*/
                            break;
                    }
                }
                // Konica Minolta only takes the parsed model when doGetModel left rsp.model empty;
                // every other vendor lets a non-empty parsed model replace it.
                if (vendor == Vendor.KONICA_MINOLTA || vendor == "KONICA MINOLTA")
                {
                    if (string.IsNullOrEmpty(rsp.model) && !string.IsNullOrEmpty(model))
                    {
                        rsp.model = model;
                    }
                }
                else if (vendor == Vendor.KYOCERA)
                {
                    if (!string.IsNullOrEmpty(model))
                    {
                        // Kyocera models get the vendor name in front unless it is already in the
                        // text, case-insensitively: "M1" becomes "KYOCERA M1", while "Kyocera M1"
                        // is kept.
                        if (!model.ToLower().Contains(vendor.ToLower()))
                        {
                            rsp.model = vendor + " " + model;
                        }
                        else
                        {
                            rsp.model = model;
                        }
                    }
                }
                else
                {
                    if ( !string.IsNullOrEmpty(model))
                    {
                        rsp.model = model;
                    }
                }
            }
            // The raw string is returned even after parsing, so the IEEE1284 key always holds the
            // device's original text.
            return ret;
        }
        /// <summary>
        /// Reads the standard Printer MIB serial number for device 1. Only Epson gets a private OID
        /// when that returns nothing; other vendors get an empty string.
        /// </summary>
        private string doGetSerial()
        {
            string printerSerialNumber = "1.3.6.1.2.1.43.5.1.1.17.1";
            string epson1248 = "1.3.6.1.4.1.1248.1.2.2.1.1.1.5.1";

            snmpResult rsp2 = new snmpResult();
            rsp2.data = DeviceManager.Get(DMP, ip, printerSerialNumber, snmpPort, timeout, retry);
            // Count is read without a null check here, unlike the test below.
            if (rsp2.data.Count == 0)
            {
                switch (vendor)
                {
                    case Vendor.EPSON:
                        rsp2.data = DeviceManager.Get(DMP, ip, epson1248, snmpPort, timeout, retry);
                        break;
                    default:
                        //Nothing todo
                        break;
                }
            }
            if (rsp2.data != null && rsp2.data.Count > 0)
            {
                return rsp2.data.First().Value.objString;
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns sysLocation, or for HP devices with an empty sysLocation, an HP private location
        /// string without its first two characters.
        /// </summary>
        private string doGetLocation()
        {
            string sysLocation = "1.3.6.1.2.1.1.6.0";
            string hpLocation = "1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.11.0"; // full 53 length max
            snmpResult rsp2 = new snmpResult();
            string ret = string.Empty;
            rsp2.data = DeviceManager.Get(DMP, ip, sysLocation, snmpPort, timeout, retry);
            if (rsp2.data != null && rsp2.data.Count > 0)
            {
                ret = rsp2.data.First().Value.objString;
            }
            // The HP fallback is also taken when sysLocation answered with an empty string, not
            // only when it did not answer.
            if (string.IsNullOrEmpty(ret) && vendor.Equals(Vendor.HP))
            {
                rsp2.data = DeviceManager.Get(DMP, ip, hpLocation, snmpPort, timeout, retry);
                if (rsp2.data != null && rsp2.data.Count > 0)
                {
                    string descr = rsp2.data.First().Value.objString;
                    if (descr.Length > 2)// skip the two-character prefix
                    {
                        // Values of two characters or fewer leave the location empty.
                        ret = descr.Substring(2);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Maps one PDL name to one of five canonical names, or an empty string when nothing
        /// matches. Exact lowercase names are checked first, then substrings, in an order where the
        /// PCL XL spellings are tested before plain "pcl". Examples: "PCL 6 Emulation" gives PCLXL
        /// and "pcl5e" gives PCL5.
        /// </summary>
        private string extractPDL(string pdl)
        {
            string ret = String.Empty;
            string l = pdl.ToLower();

            // Exact matches keep short forms such as "ps" working; the substring rules below have
            // no "ps" test, so "ps3" maps to nothing.
            switch (l)
            {
                case "pcl":
                case "pcl5":
                    ret = "PCL5";
                    break;
                case "ps":
                case "postscript":
                    ret = "POSTSCRIPT";
                    break;
                case "pcl6":
                case "pclxl":
                case "pcl xl":
                    ret = "PCLXL";
                    break;
                case "pdf":
                    ret = "PDF";
                    break;
                case "xps":
                    ret = "XPS";
                    break;

                default:
                    // This test must come before the plain "pcl" check, which would otherwise
                    // claim every PCL XL string.
                    if ((l.Contains("pcl6")) || (l.Contains("pcl 6")) || (l.Contains("pclxl")) || (l.Contains("pcl xl")))
                    {
                        ret = "PCLXL";
                    }
                    else if ((l.Contains("postscript")))
                    {
                        ret = "POSTSCRIPT";
                    }
                    else if ((l.Contains("pdf")))
                    {
                        ret = "PDF";
                    }
                    else if ((l.Contains("xps")))
                    {
                        ret = "XPS";
                    }
                    else if (l.Contains("pcl"))
                    {
                        // The broadest test runs last, so any remaining name containing "pcl" is
                        // treated as PCL5.
                        ret = "PCL5";
                    }
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Walks a Printer MIB column of language names, normalises each with extractPDL, and
        /// returns the distinct results in the order first seen.
        /// </summary>
        private List<string> doGetPdls()
        {
            string pdlOid = "1.3.6.1.2.1.43.15.1.1.5";
            snmpResult rsp2 = new snmpResult(pdlOid);
            List<string> pdls = new List<string>();

            rsp2.data = DeviceManager.Walk(DMP, ip, pdlOid, "", snmpPort, timeout, retry);

            // Unrecognised names are dropped, so a device listing only unknown languages gives an
            // empty list rather than an error.
            foreach (KeyValuePair<string, snmpData> kvp in rsp2.data)
            {
                string pdl = extractPDL(kvp.Value.objString);
                if (!string.IsNullOrEmpty(pdl))
                {
                    if (!pdls.Contains(pdl))
                    {
                        pdls.Add(pdl);
                    }
                }
            }
            return pdls;
        }

        /// <summary>
        /// Single IPP request made at the end of doDiscover; its two ref arguments update the
        /// defaults set in the constructor of deviceIPPDicoverRsp.
        /// </summary>
        private deviceIPPDicoverRsp doIPPDiscovery()
        {
            deviceIPPDicoverRsp ippRsp = new deviceIPPDicoverRsp();
            // The vendor string is passed along, so IPP lookups see the same vendor value that the
            // SNMP routines used.
            ippRsp.printerAttributes = IPPSharp.IPPClient.getPrinterAttributes(vendor, ip, ref ippRsp.ippSuport, ref ippRsp.ippPort);
            return ippRsp;
        }

    }
}
