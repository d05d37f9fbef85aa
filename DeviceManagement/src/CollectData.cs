/*
 * Lists selectable data items, from poll status and printer identity to impression and sheet
 * counters and marker levels; Json.NET reads and writes them by member name.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace DeviceManagement
{
    /// <summary>
    /// JSON carries member names, so renaming a member breaks existing JSON, while renumbering does
    /// not.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CollectData
    {
        /// <summary>
        /// Numbering starts at 1, so default(CollectData), which is 0, matches no member.
        /// </summary>
        COLLECT_TIME = 1,
        POLL_STATUS = 2,
        ISPRINTER = 3,
        PRINTER_VENDOR = 4,
        PRINTER_NAME = 5,
        PRINTER_MAC_ADDRESS = 6,
        PRINTER_LOCATION = 7,
        PRINTER_MODEL = 8,
        PRINTER_SERIALNO = 9,
        PRINTER_DUPLEX = 10,
        PRINTER_STATUS = 11,
        PRINTER_ERRORS = 12,
        PRINTER_PDL = 13,
        PRINTER_IEEE1284 = 14,
        IPP_SUPPORTED = 15,
        IPP_PORT = 16,
        IPP_PRINTER_ATTRIBUTES = 17,
        DRIVER_NAME = 18,
        HWID = 19,
        COLOR_IMPRESSIONS = 20,
        MONO_IMPRESSIONS = 21,
        TOTAL_IMPRESSIONS = 22,
        SIMPLEX_SHEETS = 23,
        DUPLEX_SHEETS = 24,
        TOTAL_SHEETS = 25,
        MARKER_BLACK = 26,
        MARKER_CYAN = 27,
        MARKER_MAGENTA = 28,
        MARKER_YELLOW = 29,
    }
}
