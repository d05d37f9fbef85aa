using System;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace PrinterInformation
{
    /// <summary>
    /// Writes a MAC address as its 12 hex digits and reads it back with PhysicalAddress.Parse.
    /// </summary>
    internal class PhysicalAddressConverter : JsonConverter<PhysicalAddress>
    {
        public override void WriteJson(JsonWriter writer, PhysicalAddress value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override PhysicalAddress ReadJson(JsonReader reader, Type objectType, PhysicalAddress existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            return PhysicalAddress.Parse((string)reader.Value);
        }
    }
}
