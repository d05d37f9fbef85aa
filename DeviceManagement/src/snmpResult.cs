using System;
using System.Collections.Generic;
using System.Text;

namespace DeviceManagement
{
    /// <summary>
    /// The answer of one Get or Walk, with the OID the walk started from so that each key's row
    /// index can be taken from it.
    /// </summary>
    public class snmpResult
    {
        private string baseOid;
        public Dictionary<string, snmpData> data;

        public snmpResult() : this(string.Empty)
        {
        }

        public snmpResult(string oid)
        {
            baseOid = oid ?? string.Empty;
            data = new Dictionary<string, snmpData>();
        }

        /// <summary>
        /// The part of oid after the start OID, with its leading dot: "1.3.6.1.2.1.43.11.1.1.6.1.2"
        /// against "1.3.6.1.2.1.43.11.1.1.6" gives ".1.2". An OID outside it is returned whole.
        /// </summary>
        public string diff(string oid)
        {
            if (!string.IsNullOrEmpty(baseOid) && oid.StartsWith(baseOid, StringComparison.Ordinal))
            {
                return oid.Substring(baseOid.Length);
            }
            return oid;
        }

        /// <summary>
        /// The value's bytes (the BER content, without tag and length) as upper-case hex digits
        /// with no separators, e.g. a MAC address "0011223344AA" or an error state "00".
        /// </summary>
        public string makeHex(snmpData value)
        {
            if (value == null || value.objBytes == null || value.objBytes.Length < 2)
            {
                return string.Empty;
            }

            byte[] bytes = value.objBytes;
            int start = 2;
            int length = bytes[1];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count && 2 + i < bytes.Length; i++)
                {
                    length = (length << 8) | bytes[2 + i];
                }
                start = 2 + count;
            }

            StringBuilder hex = new StringBuilder();
            for (int i = start; i < bytes.Length && i < start + length; i++)
            {
                hex.Append(bytes[i].ToString("X2"));
            }
            return hex.ToString();
        }
    }
}
