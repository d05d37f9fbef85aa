using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrinterInformation
{
    /// <summary>
    /// Kind of a printer record. The cloud sends it by name; names that callers spell in two
    /// ways (NETWORK/network) share one value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum printerType
    {
        network,
        NETWORK = network,
        PORT,
        workstation,
        homeOffice,
        mobile,
        email,
        Local,
        Freedom,
        cc,
        nref
    }
}
