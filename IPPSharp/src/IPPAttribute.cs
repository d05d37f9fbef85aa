using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IPPSharp
{
    /// <summary>
    /// One IPP attribute (RFC 8010 section 3.1.4). Value holds the encoded bytes of its first
    /// value; subAttr holds what follows it on the wire with an empty name: the further values of
    /// a 1setOf, or for a collection its memberAttrName / value / begCollection / endCollection
    /// tokens in wire order. An attribute read from a message lists itself as subAttr[0], so
    /// subAttr walks all of its values; an attribute built in code lists only the further values.
    /// </summary>
    public class IPPAttribute
    {
        public string Name;
        public IPPAttributeType Type;
        public byte[] Value;
        public int Length;
        public List<IPPAttribute> subAttr;

        // Syntax of the job attributes (RFC 8011 sections 5.2 and 5.3) that NameToType knows.
        private static readonly Dictionary<string, IPPAttributeType> jobAttributeTypes = new Dictionary<string, IPPAttributeType>()
        {
            { "attributes-charset", IPPAttributeType.Charset },
            { "attributes-natural-language", IPPAttributeType.NaturalLanguage },
            { "job-uri", IPPAttributeType.URI },
            { "job-id", IPPAttributeType.Integer },
            { "job-printer-uri", IPPAttributeType.URI },
            { "job-more-info", IPPAttributeType.URI },
            { "job-name", IPPAttributeType.NameWithoutLanguage },
            { "job-originating-user-name", IPPAttributeType.NameWithoutLanguage },
            { "job-state", IPPAttributeType.Enum },
            { "job-state-reasons", IPPAttributeType.Keyword },
            { "job-state-message", IPPAttributeType.TextWithoutLanguage },
            { "job-detailed-status-messages", IPPAttributeType.TextWithoutLanguage },
            { "job-document-access-errors", IPPAttributeType.TextWithoutLanguage },
            { "job-message-from-operator", IPPAttributeType.TextWithoutLanguage },
            { "number-of-documents", IPPAttributeType.Integer },
            { "number-of-intervening-jobs", IPPAttributeType.Integer },
            { "output-device-assigned", IPPAttributeType.NameWithoutLanguage },
            { "time-at-creation", IPPAttributeType.Integer },
            { "time-at-processing", IPPAttributeType.Integer },
            { "time-at-completed", IPPAttributeType.Integer },
            { "job-printer-up-time", IPPAttributeType.Integer },
            { "date-time-at-creation", IPPAttributeType.DateTime },
            { "date-time-at-processing", IPPAttributeType.DateTime },
            { "date-time-at-completed", IPPAttributeType.DateTime },
            { "job-k-octets", IPPAttributeType.Integer },
            { "job-impressions", IPPAttributeType.Integer },
            { "job-media-sheets", IPPAttributeType.Integer },
            { "job-k-octets-processed", IPPAttributeType.Integer },
            { "job-impressions-completed", IPPAttributeType.Integer },
            { "job-media-sheets-completed", IPPAttributeType.Integer },
            { "job-priority", IPPAttributeType.Integer },
            { "job-hold-until", IPPAttributeType.Keyword },
            { "job-sheets", IPPAttributeType.Keyword },
            { "multiple-document-handling", IPPAttributeType.Keyword },
            { "copies", IPPAttributeType.Integer },
            { "finishings", IPPAttributeType.Enum },
            { "page-ranges", IPPAttributeType.RangeOfInteger },
            { "sides", IPPAttributeType.Keyword },
            { "number-up", IPPAttributeType.Integer },
            { "orientation-requested", IPPAttributeType.Enum },
            { "media", IPPAttributeType.Keyword },
            { "printer-resolution", IPPAttributeType.Resolution },
            { "print-quality", IPPAttributeType.Enum },
            { "print-color-mode", IPPAttributeType.Keyword },
            { "document-format", IPPAttributeType.MimeMediaType },
            { "compression", IPPAttributeType.Keyword }
        };

        // Keywords of the orientation-requested enum (RFC 8011 section 5.2.10).
        private static readonly Dictionary<int, string> orientationNames = new Dictionary<int, string>()
        {
            { 3, "portrait" },
            { 4, "landscape" },
            { 5, "reverse-landscape" },
            { 6, "reverse-portrait" },
            { 7, "none" }
        };

        public IPPAttribute()
        {
            Name = null;
            Value = new byte[0];
            Length = 0;
            subAttr = new List<IPPAttribute>();
        }

        /// <summary>
        /// An attribute without a value; ToBytes sends it as 'no-value' when its syntax cannot be
        /// empty.
        /// </summary>
        public IPPAttribute(IPPAttributeType type, string name) : this(type, name, null)
        {
        }

        /// <summary>
        /// value: int or enum (Integer, Enum), bool (Boolean), int[] {lower, upper} (RangeOfInteger),
        /// byte[] (any type, taken as encoded), null (no value, e.g. BegCollection) or a string.
        /// more: the further values or collection tokens, as IPPAttributes with a null name.
        /// </summary>
        public IPPAttribute(IPPAttributeType type, string name, object value, params object[] more)
        {
            Name = name;
            Type = type;
            Value = encodeValue(type, value);
            Length = Value.Length;
            subAttr = new List<IPPAttribute>();
            if (more != null)
            {
                foreach (object m in more)
                {
                    subAttr.Add((IPPAttribute)m);
                }
            }
        }

        public IPPAttribute(string name, IPPAttributeType type, int length, byte[] value)
        {
            Name = name;
            Type = type;
            Value = value;
            Length = length;
            subAttr = new List<IPPAttribute>();
        }

        /// <summary>
        /// The syntax of a job attribute by name, Unsupported for names it does not know.
        /// </summary>
        public static IPPAttributeType NameToType(string name)
        {
            IPPAttributeType type;
            if (name != null && jobAttributeTypes.TryGetValue(name, out type))
            {
                return type;
            }
            return IPPAttributeType.Unsupported;
        }

        public object DecodeValue()
        {
            return DecodeValue(Type, Value);
        }

        /// <summary>
        /// Integer gives an int, Boolean a bool, RangeOfInteger int[2], Resolution int[3] (x, y,
        /// units), DateTime a DateTimeOffset, out-of-band values and collection delimiters null,
        /// and every other type a string: text with language gives its text, and an enum gives its
        /// keyword for orientation-requested, else its number.
        /// </summary>
        public object DecodeValue(IPPAttributeType type, byte[] value)
        {
            switch (type)
            {
                case IPPAttributeType.Integer:
                    return BinaryPrimitives.ReadInt32BigEndian(value);
                case IPPAttributeType.Enum:
                    {
                        int number = BinaryPrimitives.ReadInt32BigEndian(value);
                        string keyword;
                        if (Name == "orientation-requested" && orientationNames.TryGetValue(number, out keyword))
                        {
                            return keyword;
                        }
                        return number.ToString();
                    }
                case IPPAttributeType.Boolean:
                    return value[0] != 0;
                case IPPAttributeType.RangeOfInteger:
                    return new int[] { BinaryPrimitives.ReadInt32BigEndian(value), BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(4)) };
                case IPPAttributeType.Resolution:
                    return new int[] { BinaryPrimitives.ReadInt32BigEndian(value), BinaryPrimitives.ReadInt32BigEndian(value.AsSpan(4)), value[8] };
                case IPPAttributeType.DateTime:
                    {
                        // RFC 2579 DateAndTime: year, month, day, hour, minutes, seconds,
                        // deci-seconds, direction from UTC, hours and minutes from UTC.
                        TimeSpan offset = new TimeSpan(value[9], value[10], 0);
                        if (value[8] == '-')
                        {
                            offset = offset.Negate();
                        }
                        return new DateTimeOffset(BinaryPrimitives.ReadUInt16BigEndian(value), value[2], value[3], value[4], value[5], value[6], value[7] * 100, offset);
                    }
                case IPPAttributeType.TextWithLanguage:
                case IPPAttributeType.NameWithLanguage:
                    {
                        int languageLength = BinaryPrimitives.ReadUInt16BigEndian(value);
                        int textLength = BinaryPrimitives.ReadUInt16BigEndian(value.AsSpan(2 + languageLength));
                        return Encoding.UTF8.GetString(value, 4 + languageLength, textLength);
                    }
                case IPPAttributeType.Unsupported:
                case IPPAttributeType.Unknown:
                case IPPAttributeType.NoValue:
                case IPPAttributeType.BegCollection:
                case IPPAttributeType.EndCollection:
                    return null;
                default:
                    return Encoding.UTF8.GetString(value);
            }
        }

        /// <summary>
        /// True when one of the values, as text, equals value (case-insensitive, as for keywords
        /// and MIME media types).
        /// </summary>
        public bool CompareValue(string value)
        {
            foreach (IPPAttribute v in values())
            {
                object decoded = DecodeValue(v.Type, v.Value);
                if (decoded != null && string.Equals(decoded.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The attribute as RFC 8010 encodes it: the first value with the name, then every further
        /// value with an empty name.
        /// </summary>
        public byte[] ToBytes()
        {
            using (MemoryStream m = new MemoryStream())
            {
                writeValue(m, Type, Name, Value);
                foreach (IPPAttribute s in subAttr)
                {
                    if (ReferenceEquals(s, this))
                    {
                        continue;
                    }
                    writeValue(m, s.Type, null, s.Value);
                }
                return m.ToArray();
            }
        }

        public override string ToString()
        {
            string text;
            try
            {
                object decoded = DecodeValue();
                text = decoded is int[] numbers ? string.Join(":", numbers) : Convert.ToString(decoded);
            }
            catch (Exception)
            {
                text = BitConverter.ToString(Value ?? new byte[0]);
            }
            return string.Format("{0}({1})[{2}]", Name, Type, text);
        }

        /// <summary>
        /// The first value and every further value, each once.
        /// </summary>
        internal List<IPPAttribute> values()
        {
            List<IPPAttribute> all = new List<IPPAttribute>() { this };
            all.AddRange(subAttr.Where(s => !ReferenceEquals(s, this)));
            return all;
        }

        private static byte[] encodeValue(IPPAttributeType type, object value)
        {
            if (value == null)
            {
                return new byte[0];
            }
            if (value is byte[])
            {
                return (byte[])value;
            }
            switch (type)
            {
                case IPPAttributeType.Integer:
                case IPPAttributeType.Enum:
                    {
                        byte[] b = new byte[4];
                        BinaryPrimitives.WriteInt32BigEndian(b, Convert.ToInt32(value));
                        return b;
                    }
                case IPPAttributeType.Boolean:
                    return new byte[] { (byte)(Convert.ToBoolean(value) ? 1 : 0) };
                case IPPAttributeType.RangeOfInteger:
                    {
                        int[] range = (int[])value;
                        byte[] b = new byte[8];
                        BinaryPrimitives.WriteInt32BigEndian(b, range[0]);
                        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(4), range[1]);
                        return b;
                    }
                default:
                    return Encoding.UTF8.GetBytes(value.ToString());
            }
        }

        /// <summary>
        /// Writes value-tag, name-length, name, value-length, value. A value-less attribute whose
        /// syntax needs a value goes out as the out-of-band 'no-value' (RFC 8010 section 3.8).
        /// </summary>
        private static void writeValue(Stream m, IPPAttributeType tag, string name, byte[] value)
        {
            value = value ?? new byte[0];
            if (value.Length == 0 && !mayBeEmpty(tag))
            {
                tag = IPPAttributeType.NoValue;
            }
            byte[] nameBytes = name == null ? new byte[0] : Encoding.UTF8.GetBytes(name);
            byte[] length = new byte[2];

            m.WriteByte((byte)tag);
            BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)nameBytes.Length);
            m.Write(length, 0, 2);
            m.Write(nameBytes, 0, nameBytes.Length);
            BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)value.Length);
            m.Write(length, 0, 2);
            m.Write(value, 0, value.Length);
        }

        private static bool mayBeEmpty(IPPAttributeType tag)
        {
            switch (tag)
            {
                case IPPAttributeType.TextWithoutLanguage:
                case IPPAttributeType.NameWithoutLanguage:
                case IPPAttributeType.OctetString:
                case IPPAttributeType.BegCollection:
                case IPPAttributeType.EndCollection:
                    return true;
                default:
                    // Out-of-band values carry no value.
                    return (int)tag >= 0x10 && (int)tag <= 0x1F;
            }
        }
    }
}
