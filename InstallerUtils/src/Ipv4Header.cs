using System;
using System.Net;

namespace InstallerUtils
{
    /// <summary>
    /// An IPv4 header (RFC 791), e.g. the one an ICMP error message quotes from the datagram
    /// that caused it.
    /// </summary>
    public class Ipv4Header
    {
        private const int minLength = 20;

        public IPAddress DestinationAddress { get; private set; }

        private Ipv4Header()
        {
        }

        /// <summary>
        /// Parses the header at buf[index] and moves index past it (options included).
        /// </summary>
        public static Ipv4Header Create(byte[] buf, ref int index)
        {
            if (buf == null || index < 0 || index + minLength > buf.Length)
            {
                throw new ArgumentException("IPv4 header: buffer too short");
            }
            int version = buf[index] >> 4;
            int headerLength = (buf[index] & 0x0F) << 2;       // IHL counts 32-bit words
            if (version != 4 || headerLength < minLength || index + headerLength > buf.Length)
            {
                throw new ArgumentException(string.Format("IPv4 header: version {0}, length {1}, buffer {2}", version, headerLength, buf.Length - index));
            }
            Ipv4Header hdr = new Ipv4Header();
            byte[] dst = new byte[4];
            Array.Copy(buf, index + 16, dst, 0, 4);
            hdr.DestinationAddress = new IPAddress(dst);
            index += headerLength;
            return hdr;
        }
    }
}
