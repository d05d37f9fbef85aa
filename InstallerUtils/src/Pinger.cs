/*
 * Sends ICMP echo requests to a batch of IPv4 addresses over one socket and collects the replies
 * asynchronously. doPing opens the socket, posts a receive, then sends one echo per address
 * through SendAsync; txCb marks each item sent via Ping_sent, which records the last send time.
 * rxCb parses each incoming datagram, passes it to pingResponse to resolve the matching pingItem,
 * then posts the next receive. doPing waits until every item is sent, then until all are answered
 * or the timeout after the last send runs out. It then maps statuses to reply codes and closes the
 * socket. The pingers list and lastSent are shared between the calling thread and the callbacks.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Net.NetworkInformation;
using SimpleLog;
using PixDefault;
using static PixDefault.DefaultValues;

namespace InstallerUtils
{
    public class Pinger
    {
        /// <summary>
        /// Created anew on each doPing call and closed at its end; the send and receive callbacks
        /// use this same field.
        /// </summary>
        private Socket icmpSock;
        /// <summary>
        /// Guards lastSent, which is written by Ping_sent on callback threads and read by the wait
        /// loop in doPing.
        /// </summary>
        private object sync = new object();
        private List<pingItem> pingers = new System.Collections.Generic.List<pingItem>();
        /// <summary>
        /// Time of the latest completed send; doPing adds the timeout to it to get the reply
        /// deadline.
        /// </summary>
        private DateTime lastSent = new DateTime(2099, 1, 1);
        private byte[] pingData = Encoding.ASCII.GetBytes("abababababababababababababababab");

        /// <summary>
        /// Ping addresses, and return result
        /// </summary>
        /// <param name="addresses">Addresses to ping</param>
        /// <param name="onlyActive">If true, returns only succesful pings</param>
        /// <param name="timeOut">Timeout for Pinging in ms</param>
        /// <param name="ttl">Pinger TTL</param>
        /// <returns>List of PingerReplies</returns>
        public List<PingerReply> doPing(List<string> addresses, bool onlyActive, int timeOut = 1000, int ttl = 32)
        {
            List<PingerReply> result = new List<PingerReply>();
            double timeOutMsec = (double)timeOut;
            try
            {
                if (addresses.Count == 1)
                {
                    Log.Debug("DoPing: Pinging {0}", addresses[0]);
                }
                else
                {
                    Log.Debug("DoPing: Pinging {0} addresses", addresses.Count);
                }
                // macOS uses a datagram ICMP socket and Windows uses a raw one; rxCb parses the
                // received data in both cases as starting with an IPv4 header.
                if (OperatingSystem.IsMacOS())
                {
                    icmpSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Icmp);
                }
                if (OperatingSystem.IsWindows())
                {
                    icmpSock = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
                }

                IPEndPoint iPEnd = new IPEndPoint(IPAddress.Any, 0);
                icmpSock.Bind(iPEnd);
                if (OperatingSystem.IsWindows())
                {
                    // Packet information lets EndReceiveMessageFrom in rxCb report which local
                    // address received each reply.
                    icmpSock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
                }

                // A failure to set DontFragment is ignored, so the pings are still sent.
                try
                {
                    icmpSock.DontFragment = true;
                }
                catch (SocketException)
                { }
                icmpSock.Ttl = (short)ttl;
                EndPoint rxEp = iPEnd;
                byte[] buf = new byte[100];
                rxState rxs = new rxState(buf);
                // A receive is posted before any echo is sent, so early replies are not missed;
                // rxCb posts the next one after each datagram, forming a chain that runs until the
                // socket is closed.
                if (OperatingSystem.IsMacOS())
                {
                    icmpSock.BeginReceiveFrom(buf, 0, 100, SocketFlags.None, ref rxEp, new AsyncCallback(rxCb), rxs);
                }
                if (OperatingSystem.IsWindows())
                {
                    icmpSock.BeginReceiveMessageFrom(buf, 0, 100, SocketFlags.None, ref rxEp, new AsyncCallback(rxCb), rxs);
                }

                foreach (string sIP in addresses)
                {
                    IPAddress ip = null;
                    // Only IPv4 literals are pinged; host names and IPv6 addresses are logged and
                    // skipped, so they never appear in the result.
                    if (IPAddress.TryParse(sIP, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // The random identifier lets pingResponse match echo replies to this item
                        // and ignore other echo replies arriving on the socket.
                        pingItem pi = new pingItem(ip, generateId());
                        lock (pingers)
                        {
                            pingers.Add(pi);
                        }

                        try
                        {
                            SendAsync(pi);
                        }
                        catch (Exception exP)
                        {
                            Log.Error("DoPing: Trying IP: {0}, ex: {1}", sIP, exP.Message);
                            // SendAsync marks an item whose send fails at once as sent, so the
                            // wait loop below does not hang on it.
                            pi.result = ErrorCodes.CONNECTION_NOT_ACTIVE;
                        }
                    }
                    else
                    {
                        Log.Debug("DoPing: Not able to parse: {0}", sIP);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("DoPing: exception ", ex);
            }
            // Polled every 100 ms; pingSent is set by Ping_sent, called from txCb or from the
            // error path in SendAsync.
            while (pingers.Exists(p => p.pingSent == false))
            {
                Thread.Sleep(100); // Don't start receiving before all pings sent
            }
            // lastSent+= Timeout
            lastSent = lastSent.AddMilliseconds(timeOutMsec);
            // An item leaves UNKNOWN_ERROR when pingResponse resolves it or when its send threw;
            // otherwise the break below ends the wait once the deadline has passed.
            while (pingers.Exists(p => p.result == ErrorCodes.UNKNOWN_ERROR))
            {
                Thread.Sleep(100);
                lock (sync)
                {
                    // Once past the deadline, every still pending item is marked timed out in a
                    // single pass, and the wait ends.
                    if (lastSent < DateTime.Now)
                    {
                        foreach (pingItem p in pingers)
                        {
                            if (p.result == ErrorCodes.UNKNOWN_ERROR)
                            {
                                p.result = ErrorCodes.ERROR_TIMEOUT; // TIMEOUT
                                p.status = IcmpMessage.IPStat.TimedOut;
                            }
                        }
                        break;
                    }
                }
            }
            foreach (pingItem p in pingers)
            {
                // Only the first item for each remote address is reported, so an address listed
                // twice yields one reply.
                if (!result.Exists(reply => reply.remoteIP.Equals(p.remoteIP)))  // Do not add duplicates (bldg sites may have same address)
                {
                    PingerReply reply = new PingerReply(p.remoteIP, p.localIP);
                    // Success gives SUCCESS; the unreachable statuses give ERROR_TIMEOUT; anything
                    // else, including TimedOut, gives CONNECTION_BROKEN. With onlyActive, only the
                    // Success entries are kept.
                    switch (p.status)
                    {
                        case IcmpMessage.IPStat.Success:
                            reply.cc = ErrorCodes.SUCCESS;
                            result.Add(reply);
                            break;
                        case IcmpMessage.IPStat.DestinationNetworkUnreachable:
                        case IcmpMessage.IPStat.DestinationHostUnreachable:
                        case IcmpMessage.IPStat.BadRoute:
                        case IcmpMessage.IPStat.DestinationUnreachable:
                            if (onlyActive)
                            {
                                // continue moves on to the next pingItem and skips the Add below.
                                continue;
                            }
                            reply.cc = ErrorCodes.ERROR_TIMEOUT;
                            result.Add(reply);
                            break;
                        default:
                            if (!onlyActive)
                            {
                                reply.cc = ErrorCodes.CONNECTION_BROKEN;
                                result.Add(reply);
                            }
                            break;
                    }
                }
            }
            Log.Debug("doPing Finished. Found {0} active, {1} Timeout, {2} Other IP-addresses.",
                pingers.Count(p => p.status == IcmpMessage.IPStat.Success),
                pingers.Count(p => p.status == IcmpMessage.IPStat.TimedOut),
                pingers.Count(p => (p.status != IcmpMessage.IPStat.Success) && (p.status != IcmpMessage.IPStat.TimedOut)));
            // Clearing the list and closing the socket reset state for the next call; closing also
            // ends the pending receive, whose exception rxCb absorbs in its catch blocks.
            pingers.Clear();
            icmpSock?.Close();
            return result;
        }

        /// <summary>
        /// Ping address, and return result
        /// </summary>
        /// <param name="IP">Address to ping</param>
        /// <param name="timeOut">Timeout for Pinging in ms</param>
        /// <returns>ErrorCodes</returns>
        public ErrorCodes doPing(IPAddress IP, int timeOut = 2000)
        {
            // With onlyActive false, any parsed IPv4 address yields exactly one reply. Zero
            // replies means nothing was pinged, for example for an IPv6 address, and gives
            // CONNECTION_NOT_ACTIVE.
            List<PingerReply> replies = doPing(new List<string>() { IP.ToString() }, false, timeOut, 32);
            if (replies.Count() == 1)
            {
                return replies.First().cc;
            }
            return ErrorCodes.CONNECTION_NOT_ACTIVE;
        }

        private void pingResponse(IcmpMessage msg, IPEndPoint remoteEP, IPAddress localIP)
        {
            pingItem p = null;
            switch (msg.Type)                                 // Which ICMP messages need to be handled?
            {
                case (int)IcmpMessage.ICMPType.EchoReply: // Type 0: Echo (Ping) reply
                    // An echo reply counts only if it comes from a pinged address and carries that
                    // item's identifier. Clearing the identifier to 0 afterwards stops a repeated
                    // reply from being applied again.
                    p = pingers.Find(ping => ping.remoteIP.Equals(remoteEP.Address));
                    if (p != null && p.identifier == msg.Identifier)
                    {
                        p.status = msg.IPStatus;
                        p.identifier = 0;
                        p.localIP = localIP;
                        p.result = ErrorCodes.OK;
                    }
                    break;

                case (int)IcmpMessage.ICMPType.DestinationUnreachable: // Type 3: Destination Unreachable
                    int idx = 0;
                    // The data of an unreachable message holds the IP header of the echo that
                    // failed; its destination address selects the item to resolve, and no
                    // identifier check is made here.
                    Ipv4Header hdr = Ipv4Header.Create(msg.Data, ref idx);
                    p = pingers.Find(ping => ping.remoteIP.Equals(hdr.DestinationAddress));
                    if (p != null)
                    {
                        // An identifier of 0 means the item was already answered; this is logged,
                        // and the item is then overwritten as unreachable.
                        if (p.identifier == 0)
                        {
                            Log.Info("  rxCb(3): ALLREADY {0}", hdr.DestinationAddress.ToString());
                        }
                        p.status = IcmpMessage.IPStat.DestinationHostUnreachable;
                        p.identifier = 0;
                        p.result = ErrorCodes.OK;
                    }
                    break;

                default:                                      // Ignore all other ICMP messages
                    Log.Info("  rxCb({0}): {1}", msg.Type, remoteEP.ToString());
                    break;
            }
        }

        /// <summary>
        /// Called once per item, from txCb or from SendAsync when sending throws, so lastSent ends
        /// up as the time of the latest send completion.
        /// </summary>
        private void Ping_sent(pingItem p)
        {
            p.pingSent = true;
            lock (sync)
            {
                lastSent = DateTime.Now;
            }
        }

        private ushort generateId()
        {
            byte[] buf = RandomNumberGenerator.GetBytes(2);
            // Joins two random bytes low byte first: bytes 0x34 and 0x12 give 0x1234. Any value
            // from 0 to 65535 can result.
            return (ushort)(buf[0] + (buf[1] << 8));
        }

        private void SendAsync(pingItem p)
        {
            try
            {
                IPEndPoint iPEnd = new IPEndPoint(p.remoteIP, 0);
                IcmpMessage icmpMsg = new IcmpMessage((Byte)IcmpMessage.ICMPType.Echo, 0, p.identifier, 0, pingData);
                Byte[] buff = icmpMsg.GetBytes();
                // The send buffer is sized to this one echo message.
                icmpSock.SendBufferSize = buff.Length;
                // Completion goes to txCb with the item as its state; if the call throws, the
                // catch blocks below still mark the item sent.
                icmpSock.BeginSendTo(buff, 0, buff.Length, SocketFlags.None, iPEnd, new AsyncCallback(txCb), p);
            }
            catch (SocketException ex)
            {
                Log.Error("Ping: SE ", ex);
                Ping_sent(p);
            }
            catch (Exception ex)
            {
                Log.Error("Ping: Ex ", ex);
                Ping_sent(p);
            }
        }

        private void txCb(IAsyncResult result)
        {
            pingItem p = (pingItem)result.AsyncState;
            try
            {
                icmpSock.EndSendTo(result);
            }
            catch (Exception ex)
            {
                Log.Error("TX: Exception, ip: {0}, ex: {1}", p.remoteIP.ToString(), ex.Message);
            }
            // Marked sent even when EndSendTo fails, so the first wait loop in doPing still
            // progresses; such an item then waits for the timeout.
            Ping_sent(p);
        }

        private void rxCb(IAsyncResult result)
        {
            rxState rxs = null;
            IcmpMessage icmp = null;
            EndPoint endp = new IPEndPoint(IPAddress.Any, 0);

            try
            {
                rxs = (rxState)result.AsyncState;
                SocketFlags sf = SocketFlags.None;
                // Stays loopback on macOS, where no packet information is read.
                IPAddress localIP = IPAddress.Parse("127.0.0.1");

                int receivedLength = 0;
                if (OperatingSystem.IsMacOS())
                {
                    receivedLength = icmpSock.EndReceiveFrom(result, ref endp);
                }
                if (OperatingSystem.IsWindows())
                {
                    IPPacketInformation ipInfo;
                    receivedLength = icmpSock.EndReceiveMessageFrom(result, ref sf, ref endp, out ipInfo);
                    localIP = ipInfo.Address;  // Get local IP for sure
                }
                if (receivedLength > 0)                                // Data available
                {
                    // The low nibble of the first byte is the IPv4 header length in 32-bit words:
                    // 0x45 gives 5 << 2 = 20 bytes, so the ICMP header starts at offset 20 and at
                    // least 28 bytes must have arrived.
                    int ipHeaderLength = (rxs.buf[0] & 0x0F) << 2;      // Length of IP header
                    if (receivedLength < (ipHeaderLength + 8))                    // ICMP header size is 8 bytes (+data)
                    {
                        Log.Info("  rxCb Wrong Length: {0}, {1}", endp.ToString(), receivedLength);
                        return;
                    }
                    int icmpLen = receivedLength - ipHeaderLength;
                    icmp = new IcmpMessage(rxs.buf, ipHeaderLength, icmpLen);    // Reads ICMP header
                    pingResponse(icmp, (IPEndPoint)endp, localIP);
                }

                // Get ready for next ICMP reception
                byte[] buf = new byte[100];
                rxState rxs2 = new rxState(buf);
                if (OperatingSystem.IsMacOS())
                {
                    icmpSock.BeginReceiveFrom(buf, 0, 100, SocketFlags.None, ref endp, new AsyncCallback(rxCb), rxs2);
                }
                if (OperatingSystem.IsWindows())
                {
                    icmpSock.BeginReceiveMessageFrom(buf, 0, 100, SocketFlags.None, ref endp, new AsyncCallback(rxCb), rxs2);
                }
            }
            catch (SocketException sex)
            {
                Log.Info(" SE: {0}, rc: {1}", endp.ToString(), sex.Message);
            }
            catch (Exception exp)
            {
                // An ObjectDisposedException arises once doPing has closed the socket, and it is
                // not logged.
                if (exp is not ObjectDisposedException)
                {
                    Log.Info(" Ex: {0}, rc: {1}", endp.ToString(), exp.Message);
                }
            }
        }

        private class pingItem
        {
            /// <summary>
            /// UNKNOWN_ERROR marks a pending item; doPing keeps waiting while any item holds it.
            /// </summary>
            public ErrorCodes result;
            public IcmpMessage.IPStat status;
            public IPAddress remoteIP;
            public IPAddress localIP;
            public bool pingSent;
            /// <summary>
            /// Set to 0 once a reply for this item has been handled.
            /// </summary>
            public ushort identifier;
            public pingItem(IPAddress _ip, ushort _id)
            {
                this.remoteIP = _ip;
                this.identifier = _id;
                this.pingSent = false;
                this.result = ErrorCodes.UNKNOWN_ERROR;
            }
        }
        /// <summary>
        /// Carries the receive buffer to rxCb, which parses the datagram from it.
        /// </summary>
        private class rxState
        {
            public byte[] buf;
            public rxState(byte[] _buf)
            {
                this.buf = _buf;
            }
        }
    }
}
