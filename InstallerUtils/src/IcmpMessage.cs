using System;

namespace InstallerUtils
{
    /// <summary>
    /// An ICMP message (RFC 792): 8 byte header (type, code, checksum, identifier, sequence
    /// number) followed by the data.
    /// </summary>
    public class IcmpMessage
    {
        public enum ICMPType
        {
            EchoReply = 0,
            DestinationUnreachable = 3,
            Echo = 8,
            TimeExceeded = 11
        }

        public enum IPStat
        {
            Success,
            TimedOut,
            DestinationUnreachable,
            DestinationNetworkUnreachable,
            DestinationHostUnreachable,
            BadRoute
        }

        private const int headerLength = 8;

        private byte code;
        private ushort sequence;

        public int Type { get; private set; }
        /// <summary>
        /// For echo and echo reply; other types carry no identifier (0).
        /// </summary>
        public ushort Identifier { get; private set; }
        /// <summary>
        /// Everything after the header: the echoed data, or for an error message (type 3, 11) the
        /// IP header and first 8 bytes of the datagram that caused it.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// What the message says about the pinged address.
        /// </summary>
        public IPStat IPStatus
        {
            get
            {
                switch ((ICMPType)Type)
                {
                    case ICMPType.EchoReply:
                        return IPStat.Success;
                    case ICMPType.DestinationUnreachable:
                        switch (code)
                        {
                            case 0:
                                return IPStat.DestinationNetworkUnreachable;
                            case 1:
                                return IPStat.DestinationHostUnreachable;
                            case 5:                         // Source route failed
                                return IPStat.BadRoute;
                            default:
                                return IPStat.DestinationUnreachable;
                        }
                    default:                                // Time exceeded etc.: the echo got no answer
                        return IPStat.TimedOut;
                }
            }
        }

        /// <summary>
        /// Decodes a received message.
        /// </summary>
        /// <param name="buf">Received packet</param>
        /// <param name="offset">Start of the ICMP message (after the IP header)</param>
        /// <param name="length">Length of the ICMP message</param>
        public IcmpMessage(byte[] buf, int offset, int length)
        {
            if (length < headerLength || offset < 0 || offset + length > buf.Length)
            {
                throw new ArgumentException(string.Format("ICMP message too short or outside the buffer: offset {0}, length {1}", offset, length));
            }
            Type = buf[offset];
            code = buf[offset + 1];
            if (Type == (int)ICMPType.EchoReply || Type == (int)ICMPType.Echo)
            {
                Identifier = (ushort)((buf[offset + 4] << 8) | buf[offset + 5]);
                sequence = (ushort)((buf[offset + 6] << 8) | buf[offset + 7]);
            }
            Data = new byte[length - headerLength];
            Array.Copy(buf, offset + headerLength, Data, 0, Data.Length);
        }

        /// <summary>
        /// Builds a message to send, e.g. an echo request.
        /// </summary>
        public IcmpMessage(byte type, int code, ushort identifier, int sequence, byte[] data)
        {
            Type = type;
            this.code = (byte)code;
            Identifier = identifier;
            this.sequence = (ushort)sequence;
            Data = data ?? new byte[0];
        }

        /// <summary>
        /// The message in network byte order, with its checksum.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] buf = new byte[headerLength + Data.Length];
            buf[0] = (byte)Type;
            buf[1] = code;
            buf[4] = (byte)(Identifier >> 8);
            buf[5] = (byte)Identifier;
            buf[6] = (byte)(sequence >> 8);
            buf[7] = (byte)sequence;
            Array.Copy(Data, 0, buf, headerLength, Data.Length);
            ushort checksum = Checksum(buf);
            buf[2] = (byte)(checksum >> 8);
            buf[3] = (byte)checksum;
            return buf;
        }

        /// <summary>
        /// RFC 792: the one's complement of the one's complement sum of the 16-bit words, an odd
        /// last byte padded with zero.
        /// </summary>
        private static ushort Checksum(byte[] buf)
        {
            uint sum = 0;
            for (int i = 0; i < buf.Length; i += 2)
            {
                sum += (uint)(buf[i] << 8);
                if (i + 1 < buf.Length)
                {
                    sum += buf[i + 1];
                }
            }
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            return (ushort)~sum;
        }
    }
}
