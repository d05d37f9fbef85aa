// Small replacement of the Lextm.SharpSnmpLib library, written from its callers in this repository
// (DeviceManager, DeviceQuery); only what they call is here.
using System;
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// The library's ISnmpMessage also exposes the message header, security parameters, scope and
    /// privacy provider. This stub's interface has only Version and ToBytes, so its callers reach
    /// the PDU through the Pdu extension method and not through Scope.
    /// </summary>
    public interface ISnmpMessage
    {
        VersionCode Version { get; }

        /// <summary>The message as sent on the wire (v3: encrypted and signed as its flags say).</summary>
        byte[] ToBytes();
    }

    public interface ISnmpPdu
    {
        IList<Variable> Variables { get; }
        Integer32 ErrorStatus { get; }
        Integer32 ErrorIndex { get; }
    }

    /// <summary>
    /// Every field of a v1, v2c or v3 message. For GetBulk, ErrorStatus and ErrorIndex carry
    /// non-repeaters and max-repetitions.
    /// </summary>
    internal sealed class MessageParts : ISnmpPdu
    {
        public VersionCode Version;
        public OctetString Community = new OctetString(new byte[0]);
        public int MessageId;
        public int MaxSize;
        public Levels Flags;
        public byte[] EngineId = new byte[0];
        public int Boots;
        public int Time;
        public OctetString User = new OctetString(new byte[0]);
        public byte[] ContextEngineId = new byte[0];
        public OctetString ContextName = new OctetString(new byte[0]);
        public SnmpType PduType;
        public int RequestId;
        public int Status;
        public int Index;
        public IList<Variable> VariableList = new List<Variable>();
        /// <summary>A request's providers; a response keeps those of its request.</summary>
        public IPrivacyProvider Privacy = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
        /// <summary>When Boots and Time were valid (a response: when it came in).</summary>
        public DateTime Taken = DateTime.UtcNow;

        public IList<Variable> Variables
        {
            get { return VariableList; }
        }

        public Integer32 ErrorStatus
        {
            get { return new Integer32(Status); }
        }

        public Integer32 ErrorIndex
        {
            get { return new Integer32(Index); }
        }
    }

    internal interface IMessage : ISnmpMessage
    {
        MessageParts Parts { get; }
    }

    /// <summary>A request other than GetRequestMessage (GetNext, GetBulk, discovery).</summary>
    internal sealed class Request : IMessage
    {
        public Request(MessageParts parts)
        {
            Parts = parts;
        }

        public MessageParts Parts { get; private set; }

        public VersionCode Version
        {
            get { return Parts.Version; }
        }

        public byte[] ToBytes()
        {
            return MessageCodec.Encode(Parts);
        }
    }

    internal sealed class ResponseMessage : IMessage
    {
        public ResponseMessage(MessageParts parts)
        {
            Parts = parts;
        }

        public MessageParts Parts { get; private set; }

        public VersionCode Version
        {
            get { return Parts.Version; }
        }

        public byte[] ToBytes()
        {
            return MessageCodec.Encode(Parts);
        }
    }

    /// <summary>
    /// A v3 Report PDU. Its security parameters carry the agent's engine ID, boots and time,
    /// which the next request reuses.
    /// </summary>
    public sealed class ReportMessage : IMessage
    {
        internal ReportMessage(MessageParts parts)
        {
            Parts = parts;
        }

        MessageParts IMessage.Parts
        {
            get { return Parts; }
        }

        internal MessageParts Parts { get; private set; }

        public VersionCode Version
        {
            get { return Parts.Version; }
        }

        public byte[] ToBytes()
        {
            return MessageCodec.Encode(Parts);
        }
    }

    public sealed class GetRequestMessage : IMessage
    {
        /// <summary>
        /// A v3 GetRequest for the engine the report (or last response) came from; the flags follow
        /// the providers: authentication unless the default one, privacy unless the default one,
        /// reportable always.
        /// </summary>
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
        {
            if (version != VersionCode.V3)
            {
                throw new ArgumentException("this constructor is for SNMP v3", "version");
            }
            Parts = MessageCodec.UserRequest(SnmpType.GetRequestPdu, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report, 0, 0);
        }

        /// <summary>
        /// In the library this v1/v2c constructor is public. In this stub it is internal, so code
        /// outside this assembly cannot build a community GetRequest directly and goes through
        /// Messenger.Get instead.
        /// </summary>
        internal GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
        {
            Parts = MessageCodec.CommunityRequest(SnmpType.GetRequestPdu, requestId, version, community, variables, 0, 0);
        }

        MessageParts IMessage.Parts
        {
            get { return Parts; }
        }

        internal MessageParts Parts { get; private set; }

        public VersionCode Version
        {
            get { return Parts.Version; }
        }

        public byte[] ToBytes()
        {
            return MessageCodec.Encode(Parts);
        }
    }

    /// <summary>
    /// Message layouts: v1/v2c (RFC 1157, 3416) and v3 with the user-based security model
    /// (RFC 3412, 3414).
    /// </summary>
    internal static class MessageCodec
    {
        private const int userSecurityModel = 3;

        public static MessageParts CommunityRequest(SnmpType type, int requestId, VersionCode version, OctetString community, IList<Variable> variables, int status, int index)
        {
            MessageParts parts = new MessageParts();
            parts.Version = version;
            parts.Community = community;
            parts.PduType = type;
            parts.RequestId = requestId;
            parts.Status = status;
            parts.Index = index;
            parts.VariableList = variables.ToList();
            return parts;
        }

        public static MessageParts UserRequest(SnmpType type, int messageId, int requestId, OctetString user, OctetString context, IList<Variable> variables, IPrivacyProvider privacy, int maxSize, ISnmpMessage report, int status, int index)
        {
            MessageParts engine = ((IMessage)report).Parts;
            MessageParts parts = new MessageParts();
            parts.Version = VersionCode.V3;
            parts.MessageId = messageId;
            parts.MaxSize = maxSize;
            parts.Flags = Levels.Reportable;
            if (!(privacy.AuthenticationProvider is DefaultAuthenticationProvider))
            {
                parts.Flags |= Levels.Authentication;
            }
            if (!(privacy is DefaultPrivacyProvider))
            {
                parts.Flags |= Levels.Privacy;
            }
            parts.EngineId = engine.EngineId;
            parts.Boots = engine.Boots;
            // The agent's clock has moved on since its message came in.
            parts.Time = engine.Time + (int)(DateTime.UtcNow - engine.Taken).TotalSeconds;
            parts.User = user;
            parts.ContextEngineId = engine.EngineId;
            parts.ContextName = context;
            parts.PduType = type;
            parts.RequestId = requestId;
            parts.Status = status;
            parts.Index = index;
            parts.VariableList = variables.ToList();
            parts.Privacy = privacy;
            return parts;
        }

        public static byte[] Encode(MessageParts p)
        {
            byte[] pdu = Ber.Sequence((byte)p.PduType,
                Ber.Integer(p.RequestId),
                Ber.Integer(p.Status),
                Ber.Integer(p.Index),
                Ber.Sequence((byte)SnmpType.Sequence, p.VariableList.Select(v => v.ToBytes()).ToArray()));

            if (p.Version != VersionCode.V3)
            {
                return Ber.Sequence((byte)SnmpType.Sequence, Ber.Integer((int)p.Version), p.Community.ToBytes(), pdu);
            }

            byte[] scoped = Ber.Sequence((byte)SnmpType.Sequence, Ber.Tlv((byte)SnmpType.OctetString, p.ContextEngineId), p.ContextName.ToBytes(), pdu);
            byte[] privParams = new byte[0];
            byte[] msgData = scoped;
            if ((p.Flags & Levels.Privacy) == Levels.Privacy)
            {
                msgData = Ber.Tlv((byte)SnmpType.OctetString, p.Privacy.Encrypt(scoped, p.EngineId, p.Boots, p.Time, out privParams));
            }

            IAuthenticationProvider auth = p.Privacy.AuthenticationProvider;
            bool authenticated = (p.Flags & Levels.Authentication) == Levels.Authentication;
            byte[] authParams = new byte[authenticated ? auth.DigestLength : 0];
            byte[] privTlv = Ber.Tlv((byte)SnmpType.OctetString, privParams);

            byte[] security = Ber.Sequence((byte)SnmpType.Sequence,
                Ber.Tlv((byte)SnmpType.OctetString, p.EngineId),
                Ber.Integer(p.Boots),
                Ber.Integer(p.Time),
                p.User.ToBytes(),
                Ber.Tlv((byte)SnmpType.OctetString, authParams),
                privTlv);
            byte[] global = Ber.Sequence((byte)SnmpType.Sequence,
                Ber.Integer(p.MessageId),
                Ber.Integer(p.MaxSize),
                Ber.Tlv((byte)SnmpType.OctetString, new byte[] { (byte)p.Flags }),
                Ber.Integer(userSecurityModel));
            byte[] message = Ber.Sequence((byte)SnmpType.Sequence, Ber.Integer(3), global, Ber.Tlv((byte)SnmpType.OctetString, security), msgData);

            if (authenticated)
            {
                // The digest is computed over the whole message with its own field zeroed; that
                // field is followed only by the privacy parameters and the message data.
                int offset = message.Length - msgData.Length - privTlv.Length - authParams.Length;
                byte[] digest = auth.ComputeHash(message, p.EngineId);
                Array.Copy(digest, 0, message, offset, digest.Length);
            }
            return message;
        }

        /// <summary>
        /// Parses a received message. v3: the digest is checked when the message says it is
        /// authenticated, and encrypted data is decrypted, both with the request's providers.
        /// </summary>
        public static IMessage Decode(byte[] buffer, int length, IPrivacyProvider privacy)
        {
            BerReader outer = new BerReader(buffer, 0, length);
            outer.Read(SnmpType.Sequence);
            BerReader m = outer.Inner();

            MessageParts parts = new MessageParts();
            parts.Version = (VersionCode)m.ReadInteger();
            parts.Privacy = privacy;

            if (parts.Version != VersionCode.V3)
            {
                parts.Community = new OctetString(m.ReadOctets());
                readPdu(m, parts);
            }
            else
            {
                m.Read(SnmpType.Sequence);
                BerReader global = m.Inner();
                parts.MessageId = (int)global.ReadInteger();
                parts.MaxSize = (int)global.ReadInteger();
                byte[] flags = global.ReadOctets();
                parts.Flags = flags.Length > 0 ? (Levels)flags[0] : Levels.None;
                if (global.ReadInteger() != userSecurityModel)
                {
                    throw new SnmpException("unsupported security model");
                }

                m.Read(SnmpType.OctetString);
                BerReader securityOctets = m.Inner();
                securityOctets.Read(SnmpType.Sequence);
                BerReader security = securityOctets.Inner();
                parts.EngineId = security.ReadOctets();
                parts.Boots = (int)security.ReadInteger();
                parts.Time = (int)security.ReadInteger();
                parts.User = new OctetString(security.ReadOctets());
                security.Read(SnmpType.OctetString);
                int authStart = security.Start;
                byte[] authParams = security.Content();
                byte[] privParams = security.ReadOctets();

                if ((parts.Flags & Levels.Authentication) == Levels.Authentication)
                {
                    byte[] copy = new byte[length];
                    Array.Copy(buffer, copy, length);
                    Array.Clear(copy, authStart, authParams.Length);
                    byte[] expected = privacy.AuthenticationProvider.ComputeHash(copy, parts.EngineId);
                    if (expected.Length == 0 || !expected.SequenceEqual(authParams))
                    {
                        throw new SnmpException("authentication of the response failed");
                    }
                }

                BerReader scoped;
                m.Read();
                if (m.Tag == (byte)SnmpType.OctetString)
                {
                    byte[] plain = privacy.Decrypt(m.Content(), parts.EngineId, parts.Boots, parts.Time, privParams);
                    BerReader decrypted = new BerReader(plain, 0, plain.Length);
                    decrypted.Read(SnmpType.Sequence);
                    scoped = decrypted.Inner();
                }
                else if (m.Tag == (byte)SnmpType.Sequence)
                {
                    scoped = m.Inner();
                }
                else
                {
                    throw new SnmpException("invalid scoped PDU");
                }
                parts.ContextEngineId = scoped.ReadOctets();
                parts.ContextName = new OctetString(scoped.ReadOctets());
                readPdu(scoped, parts);
            }

            if (parts.PduType == SnmpType.ReportPdu)
            {
                return new ReportMessage(parts);
            }
            return new ResponseMessage(parts);
        }

        private static void readPdu(BerReader reader, MessageParts parts)
        {
            reader.Read();
            parts.PduType = (SnmpType)reader.Tag;
            BerReader pdu = reader.Inner();
            parts.RequestId = (int)pdu.ReadInteger();
            parts.Status = (int)pdu.ReadInteger();
            parts.Index = (int)pdu.ReadInteger();
            pdu.Read(SnmpType.Sequence);
            BerReader list = pdu.Inner();
            while (!list.AtEnd)
            {
                list.Read(SnmpType.Sequence);
                BerReader binding = list.Inner();
                binding.Read(SnmpType.ObjectIdentifier);
                ObjectIdentifier id = (ObjectIdentifier)DataFactory.Create(SnmpType.ObjectIdentifier, binding.Buffer, binding.Start, binding.Length);
                parts.VariableList.Add(new Variable(id, binding.ReadData()));
            }
        }
    }
}
