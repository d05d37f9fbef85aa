// Small replacement of the Lextm.SharpSnmpLib library, written from its callers in this repository
// (DeviceManager, DeviceQuery); only what they call is here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode
    {
        /// <summary>Walk on to the end of the agent's MIB view.</summary>
        Default,
        /// <summary>Stop at the first OID outside the start OID's subtree.</summary>
        WithinSubtree,
    }

    /// <summary>No matching answer came within the timeout.</summary>
    public class TimeoutException : SnmpException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>The agent answered with an error status, or with a report instead of a response.</summary>
    public class ErrorException : SnmpException
    {
        public ErrorException(string message) : base(message)
        {
        }

        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
        {
            ISnmpPdu pdu = body.Pdu();
            return new ErrorException(string.Format("{0}. agent: {1}, error status: {2}, error index: {3}", message, agent, pdu.ErrorStatus, pdu.ErrorIndex));
        }
    }

    public static class SnmpMessageExtension
    {
        /// <summary>
        /// Sends the message from a socket of its own and waits up to timeout ms (0: no limit) for
        /// the answer with the same request ID (v3: message ID) from the receiver. A v3 report
        /// comes back as a ReportMessage, not as an exception.
        /// </summary>
        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
        {
            MessageParts sent = ((IMessage)request).Parts;
            byte[] bytes = request.ToBytes();
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);

            using (Socket socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTo(bytes, receiver);
                byte[] buffer = new byte[65536];
                while (true)
                {
                    if (timeout > 0)
                    {
                        int remaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                        if (remaining <= 0)
                        {
                            throw new TimeoutException(string.Format("no answer from {0} within {1} ms", receiver, timeout));
                        }
                        socket.ReceiveTimeout = remaining;
                    }

                    EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int count;
                    try
                    {
                        count = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {
                        throw new TimeoutException(string.Format("no answer from {0} within {1} ms", receiver, timeout));
                    }

                    if (!receiver.Equals(from))
                    {
                        continue;
                    }

                    IMessage response = MessageCodec.Decode(buffer, count, sent.Privacy);
                    bool matches = sent.Version == VersionCode.V3
                        ? response.Parts.MessageId == sent.MessageId
                        : response.Parts.RequestId == sent.RequestId;
                    if (matches)
                    {
                        return response;
                    }
                }
            }
        }

        public static ISnmpPdu Pdu(this ISnmpMessage message)
        {
            return ((IMessage)message).Parts;
        }
    }

    /// <summary>The v3 engine discovery request: no user, no security, reportable.</summary>
    public sealed class Discovery
    {
        private readonly MessageParts parts = new MessageParts();

        internal Discovery(int messageId, int requestId, int maxMessageSize, SnmpType type)
        {
            parts.Version = VersionCode.V3;
            parts.MessageId = messageId;
            parts.MaxSize = maxMessageSize;
            parts.Flags = Levels.Reportable;
            parts.PduType = type;
            parts.RequestId = requestId;
        }

        /// <summary>The agent's report, whose security parameters give its engine ID, boots and time.</summary>
        public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            ISnmpMessage response = new Request(parts).GetResponse(timeout, receiver);
            ReportMessage report = response as ReportMessage;
            if (report == null)
            {
                throw new SnmpException("discovery was not answered with a report");
            }
            return report;
        }
    }

    public static class Messenger
    {
        private static int messageId = Random.Shared.Next(1, int.MaxValue / 2);
        private static int requestId = Random.Shared.Next(1, int.MaxValue / 2);

        /// <summary>usmStatsNotInTimeWindows: the request's boots and time were out of date.</summary>
        public static readonly ObjectIdentifier NotInTimeWindow = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.2.0");

        public static int NextMessageId
        {
            get { return Interlocked.Increment(ref messageId); }
        }

        public static int NextRequestId
        {
            get { return Interlocked.Increment(ref requestId); }
        }

        /// <summary>The largest message that fits in a UDP datagram.</summary>
        public static int MaxMessageSize
        {
            get { return 65507; }
        }

        public static Discovery GetNextDiscovery(SnmpType type)
        {
            return new Discovery(NextMessageId, NextRequestId, MaxMessageSize, type);
        }

        /// <summary>The meaning of a v3 report's counter OID.</summary>
        public static string GetErrorMessage(this ObjectIdentifier id)
        {
            switch (id.ToString())
            {
                case "1.3.6.1.6.3.15.1.1.1.0":
                    return "unsupported security level";
                case "1.3.6.1.6.3.15.1.1.2.0":
                    return "not in time window";
                case "1.3.6.1.6.3.15.1.1.3.0":
                    return "unknown user name";
                case "1.3.6.1.6.3.15.1.1.4.0":
                    return "unknown engine ID";
                case "1.3.6.1.6.3.15.1.1.5.0":
                    return "authentication failure (incorrect password, community or key)";
                case "1.3.6.1.6.3.15.1.1.6.0":
                    return "decryption error";
                default:
                    return "unknown error: " + id;
            }
        }

        /// <summary>
        /// v1/v2c Get of the variables in one request. An error status is raised as
        /// ErrorException; v2c noSuchObject/noSuchInstance come back as values.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            if (version == VersionCode.V3)
            {
                throw new NotSupportedException("SNMP v3 Get needs a GetRequestMessage");
            }

            ISnmpMessage response = new GetRequestMessage(NextRequestId, version, community, variables).GetResponse(timeout, endpoint);
            ISnmpPdu pdu = response.Pdu();
            if (pdu.ErrorStatus.ToInt32() != 0)
            {
                throw ErrorException.Create("error in response", endpoint.Address, response);
            }
            return pdu.Variables;
        }

        /// <summary>
        /// GetNext from the start OID until the end of the MIB (v1 noSuchName, v2c endOfMibView)
        /// or, within the subtree, the first OID outside it. Returns the number of variables added.
        /// </summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            if (version == VersionCode.V3)
            {
                throw new NotSupportedException("SNMP v3 walks use BulkWalk");
            }

            int added = 0;
            string subtree = table + ".";
            ObjectIdentifier seed = table;
            while (true)
            {
                MessageParts parts = MessageCodec.CommunityRequest(SnmpType.GetNextRequestPdu, NextRequestId, version, community, new List<Variable> { new Variable(seed, null) }, 0, 0);
                ISnmpMessage response = new Request(parts).GetResponse(timeout, endpoint);
                ISnmpPdu pdu = response.Pdu();

                // noSuchName (2) is how v1 says the MIB has ended.
                if (version == VersionCode.V1 && pdu.ErrorStatus.ToInt32() == 2)
                {
                    break;
                }
                if (pdu.ErrorStatus.ToInt32() != 0)
                {
                    throw ErrorException.Create("error in response", endpoint.Address, response);
                }
                if (pdu.Variables.Count == 0)
                {
                    break;
                }

                Variable next = pdu.Variables[0];
                if (next.Data.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !next.Id.ToString().StartsWith(subtree, StringComparison.Ordinal)))
                {
                    break;
                }
                list.Add(next);
                added++;
                seed = next.Id;
            }
            return added;
        }

        /// <summary>
        /// GetBulk (non-repeaters 0) from the start OID, each request seeded with the last OID
        /// received, until endOfMibView, an empty answer or (within the subtree) the first OID
        /// outside it. v3: the community is the user name, each request reuses the engine data of
        /// the previous answer (first the report), a notInTimeWindow report is answered by one
        /// resend and any other report ends the walk with an ErrorException.
        /// </summary>
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString context, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
        {
            if (version == VersionCode.V1)
            {
                throw new NotSupportedException("GetBulk needs SNMP v2c or v3");
            }

            int added = 0;
            string subtree = table + ".";
            ObjectIdentifier seed = table;
            ISnmpMessage engine = report;
            bool resent = false;
            while (true)
            {
                List<Variable> variables = new List<Variable> { new Variable(seed, null) };
                MessageParts parts = version == VersionCode.V3
                    ? MessageCodec.UserRequest(SnmpType.GetBulkRequestPdu, NextMessageId, NextRequestId, community, context, variables, privacy, MaxMessageSize, engine, 0, maxRepetitions)
                    : MessageCodec.CommunityRequest(SnmpType.GetBulkRequestPdu, NextRequestId, version, community, variables, 0, maxRepetitions);
                ISnmpMessage response = new Request(parts).GetResponse(timeout, endpoint);
                ISnmpPdu pdu = response.Pdu();

                if (response is ReportMessage)
                {
                    ObjectIdentifier id = pdu.Variables.Count > 0 ? pdu.Variables[0].Id : null;
                    if (id != null && id == NotInTimeWindow && !resent)
                    {
                        resent = true;
                        engine = response;
                        continue;
                    }
                    throw ErrorException.Create(id == null ? "empty report" : GetErrorMessage(id), endpoint.Address, response);
                }
                resent = false;

                if (pdu.ErrorStatus.ToInt32() != 0)
                {
                    throw ErrorException.Create("error in response", endpoint.Address, response);
                }
                if (pdu.Variables.Count == 0)
                {
                    break;
                }

                bool done = false;
                foreach (Variable next in pdu.Variables)
                {
                    if (next.Data.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !next.Id.ToString().StartsWith(subtree, StringComparison.Ordinal)))
                    {
                        done = true;
                        break;
                    }
                    list.Add(next);
                    added++;
                    seed = next.Id;
                }
                if (done)
                {
                    break;
                }
                engine = response;
            }
            return added;
        }
    }
}
