using Lextm.SharpSnmpLib;

namespace DeviceManagement
{
    /// <summary>
    /// One SNMP value as DeviceManager.Get and Walk return it, keyed by its OID.
    /// </summary>
    public class snmpData
    {
        /// <summary>The whole BER encoding (tag, length, content); null for the walk's error entry.</summary>
        public byte[] objBytes;
        /// <summary>The value as text: decimal for the integer types, the string for octet strings.</summary>
        public string objString;
        public SnmpType objType;

        /// <summary>
        /// The text as a number; 0 when it is not one (a string, or a counter beyond Int32).
        /// </summary>
        public int ToInt()
        {
            int value;
            if (int.TryParse(objString, out value))
            {
                return value;
            }
            return 0;
        }
    }
}
