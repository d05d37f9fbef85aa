// Small replacement of the Lextm.SharpSnmpLib library, written from its callers in this repository
// (DeviceManager, DeviceQuery); only what they call is here.
using System;
using System.Collections.Generic;
using System.IO;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// The BER (X.690) pieces SNMP needs: definite lengths, single-byte tags, integers and
    /// constructed values built from their already encoded parts.
    /// </summary>
    internal static class Ber
    {
        public static byte[] Tlv(byte tag, byte[] content)
        {
            MemoryStream ms = new MemoryStream(content.Length + 6);
            ms.WriteByte(tag);
            int length = content.Length;
            if (length < 0x80)
            {
                ms.WriteByte((byte)length);
            }
            else
            {
                List<byte> bytes = new List<byte>();
                while (length > 0)
                {
                    bytes.Insert(0, (byte)(length & 0xFF));
                    length >>= 8;
                }
                ms.WriteByte((byte)(0x80 | bytes.Count));
                ms.Write(bytes.ToArray(), 0, bytes.Count);
            }
            ms.Write(content, 0, content.Length);
            return ms.ToArray();
        }

        public static byte[] Sequence(byte tag, params byte[][] parts)
        {
            return Tlv(tag, Concat(parts));
        }

        public static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] part in parts)
            {
                ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }

        /// <summary>Two's complement, shortest form.</summary>
        public static byte[] SignedContent(long value)
        {
            List<byte> bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            }
            while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        public static byte[] Integer(long value)
        {
            return Tlv((byte)SnmpType.Integer32, SignedContent(value));
        }

        public static long ReadSigned(byte[] buffer, int start, int length)
        {
            long value = (length > 0 && (buffer[start] & 0x80) != 0) ? -1 : 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | buffer[start + i];
            }
            return value;
        }

        public static ulong ReadUnsigned(byte[] buffer, int start, int length)
        {
            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | buffer[start + i];
            }
            return value;
        }
    }

    /// <summary>
    /// Reads consecutive TLVs from a buffer; Start and Length give the content of the last one read,
    /// so callers can tell where a value lies in the message (the v3 digest is checked in place).
    /// </summary>
    internal class BerReader
    {
        private readonly byte[] buffer;
        private int position;
        private readonly int end;

        public BerReader(byte[] _buffer, int _start, int _length)
        {
            buffer = _buffer;
            position = _start;
            end = _start + _length;
        }

        public byte[] Buffer
        {
            get { return buffer; }
        }

        public byte Tag { get; private set; }
        public int Start { get; private set; }
        public int Length { get; private set; }

        public bool AtEnd
        {
            get { return position >= end; }
        }

        public byte Read()
        {
            if (position + 2 > end)
            {
                throw new SnmpException("truncated BER data");
            }
            Tag = buffer[position++];
            int length = buffer[position++];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                if (count == 0 || count > 4 || position + count > end)
                {
                    throw new SnmpException("unsupported BER length");
                }
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | buffer[position++];
                }
            }
            if (length < 0 || position + length > end)
            {
                throw new SnmpException("truncated BER data");
            }
            Start = position;
            Length = length;
            position += length;
            return Tag;
        }

        public byte Read(SnmpType expected)
        {
            if (Read() != (byte)expected)
            {
                throw new SnmpException(string.Format("expected {0}, found tag 0x{1:X2}", expected, Tag));
            }
            return Tag;
        }

        /// <summary>A reader over the content of the last TLV read.</summary>
        public BerReader Inner()
        {
            return new BerReader(buffer, Start, Length);
        }

        public byte[] Content()
        {
            byte[] content = new byte[Length];
            Array.Copy(buffer, Start, content, 0, Length);
            return content;
        }

        public long ReadInteger()
        {
            Read(SnmpType.Integer32);
            return Ber.ReadSigned(buffer, Start, Length);
        }

        public byte[] ReadOctets()
        {
            Read(SnmpType.OctetString);
            return Content();
        }

        public ISnmpData ReadData()
        {
            Read();
            return DataFactory.Create((SnmpType)Tag, buffer, Start, Length);
        }
    }
}
