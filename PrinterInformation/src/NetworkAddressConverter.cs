using System;
using Newtonsoft.Json;
using NetworkUtils;

namespace PrinterInformation
{
    /// <summary>
    /// Writes a NetworkAddress as its address string (an IP, else the host name) and reads it back
    /// with NetworkAddress.Parse. NetworkAddress keeps its addresses in private fields, so without
    /// this it would travel as an empty object.
    /// </summary>
    internal class NetworkAddressConverter : JsonConverter<NetworkAddress>
    {
        public override void WriteJson(JsonWriter writer, NetworkAddress value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString(false));
        }

        public override NetworkAddress ReadJson(JsonReader reader, Type objectType, NetworkAddress existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            return NetworkAddress.Parse((string)reader.Value);
        }
    }
}
