using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IPPSharp
{
    /// <summary>
    /// The message layout of RFC 8010 section 3.1.1: version-number, operation-id or status-code,
    /// request-id, attribute groups, end-of-attributes-tag, then the data.
    /// </summary>
    internal static class IPPEncoding
    {
        internal static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// Reads groups up to and including the end-of-attributes tag and no further, so the
        /// document data can be read from the same stream afterwards. Returns false when the
        /// stream ends before that tag.
        /// </summary>
        internal static bool ReadGroups(Stream stream, List<IPPGroup> groups)
        {
            IPPGroup group = null;
            IPPAttribute last = null;
            while (true)
            {
                int tag = stream.ReadByte();
                if (tag < 0)
                {
                    return false;
                }
                if (tag == (int)IPPGroupType.EndOfAttributes)
                {
                    return true;
                }
                if (tag < 0x10)
                {
                    group = new IPPGroup((IPPGroupType)tag);
                    groups.Add(group);
                    last = null;
                    continue;
                }

                string name = Encoding.UTF8.GetString(ReadExactly(stream, BinaryPrimitives.ReadUInt16BigEndian(ReadExactly(stream, 2))));
                byte[] value = ReadExactly(stream, BinaryPrimitives.ReadUInt16BigEndian(ReadExactly(stream, 2)));
                IPPAttribute attr = new IPPAttribute(name, (IPPAttributeType)tag, value.Length, value);

                if (name.Length > 0)
                {
                    if (group == null)
                    {
                        throw new InvalidDataException("IPP attribute outside of an attribute group: " + name);
                    }
                    attr.subAttr.Add(attr);
                    group.Attributes.Add(attr);
                    last = attr;
                }
                else
                {
                    // An additional value (or collection token) of the attribute before it.
                    if (last == null)
                    {
                        throw new InvalidDataException("IPP value without an attribute name");
                    }
                    last.subAttr.Add(attr);
                }
            }
        }

        /// <summary>
        /// Groups of type EndOfAttributes and null attributes are skipped; the message always ends
        /// with one end-of-attributes tag.
        /// </summary>
        internal static byte[] WriteMessage(Version version, int code, int requestId, List<IPPGroup> groups)
        {
            using (MemoryStream m = new MemoryStream())
            {
                byte[] header = new byte[8];
                header[0] = (byte)version.Major;
                header[1] = (byte)version.Minor;
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)code);
                BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), requestId);
                m.Write(header, 0, header.Length);

                foreach (IPPGroup group in groups)
                {
                    if (group == null || group.Type == IPPGroupType.EndOfAttributes)
                    {
                        continue;
                    }
                    m.WriteByte((byte)group.Type);
                    foreach (IPPAttribute attr in group.Attributes)
                    {
                        if (attr != null)
                        {
                            byte[] b = attr.ToBytes();
                            m.Write(b, 0, b.Length);
                        }
                    }
                }
                m.WriteByte((byte)IPPGroupType.EndOfAttributes);
                return m.ToArray();
            }
        }
    }
}
