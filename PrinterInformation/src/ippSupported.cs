using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrinterInformation
{
    /// <summary>
    /// How a printer showed IPP support: not at all, by answering IPP, or only by listing it in
    /// its protocols or its device category.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ippSupported
    {
        FALSE,
        IS,
        PROTOCOLS,
        CATEGORY
    }
}
