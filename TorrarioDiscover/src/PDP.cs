/*
 * Lets workstations of a tenant find each other on the local network over UDP. Register and
 * DeRegister keep the delegate list and open or close one shared socket on pdpPort. While the
 * socket is open, a background thread parses each datagram as a discoverMsg and passes it to a
 * snapshot of the delegates. Send builds one message per IPv4 address of each adapter and either
 * broadcasts it on that subnet or sends it once to a single peer on a matching subnet.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NetworkUtils;
using PixDefault;
using WSConfigurationInfo;

namespace TorrarioDiscover
{
    /// <summary>
    /// Presence of the workstations of a tenant on the same network: a JSON discoverMsg is
    /// broadcast over UDP on a fixed port on every IPv4 adapter, or sent to one peer; every packet
    /// received on that port goes to the registered delegates (on the receive thread). The socket
    /// is open while a delegate is registered.
    /// </summary>
    public static class PDP
    {
        public enum discoverCommands
        {
            ack,
            ping,
            presence
        }

        /// <summary>
        /// Sent as UTF-8 JSON with the field names as keys. With Newtonsoft's default settings cmd
        /// is written as the enum's number, so the order of discoverCommands is part of what peers
        /// read.
        /// </summary>
        public class discoverMsg
        {
            public discoverCommands cmd;
            public string tenantUID;
            // WSConfigInfo.WSId of the sender.
            public string wsUID;
            public string wsName;
            // Resource ID of the sender's network on the adapter the message left from.
            public string wsNetworkUID;
        }

        public class discoverPkt
        {
            // The sender: its address and the port to answer on.
            public IPEndPoint ep;
            public discoverMsg msg;
        }

        private const int pdpPort = 21342;

        private static object syncRoot = new object();
        /// <summary>
        /// A delegate added twice is called twice per packet, and one DeRegister removes one copy;
        /// the bool each delegate returns is ignored.
        /// </summary>
        private static List<Func<discoverPkt, bool>> receivers = new List<Func<discoverPkt, bool>>();
        /// <summary>
        /// Null while closed or after a failed open; it is set only once the bind has succeeded, so
        /// the next Register or Send tries again.
        /// </summary>
        private static UdpClient udp = null;

        public static void Register(Func<discoverPkt, bool> receiver)
        {
            lock (syncRoot)
            {
                receivers.Add(receiver);
                open();
            }
        }

        public static void DeRegister(Func<discoverPkt, bool> receiver)
        {
            lock (syncRoot)
            {
                receivers.Remove(receiver);
                // Closing ends the receive thread, whose blocked Receive then throws. The socket
                // also closes when the removed delegate was never registered but the list is
                // empty.
                if (receivers.Count == 0 && udp != null)
                {
                    SimpleLog.Log.Info("PDP: Stop listening on port {0}", pdpPort);
                    udp.Close();
                    udp = null;
                }
            }
        }

        /// <summary>
        /// ep null: broadcast on every adapter with IPv4; otherwise to ep only.
        /// </summary>
        public static void Send(discoverCommands cmd, IPEndPoint ep)
        {
            UdpClient client;
            lock (syncRoot)
            {
                // Send opens the socket too, so messages leave from the shared port; a socket
                // opened here stays open until a DeRegister empties the list.
                open();
                client = udp;
            }
            if (client == null)
            {
                return;
            }

            foreach (AdapterParams adap in NetworkInterfaces.getAdapters(false))
            {
                foreach (IPAddress ip in adap.ipV4)
                {
                    IPAddress mask = maskOf(adap.adapter, ip);
                    if (mask == null)
                    {
                        continue;
                    }
                    if (ep != null && !sameSubnet(ip, ep.Address, mask))
                    {
                        continue;
                    }

                    discoverMsg msg = new discoverMsg();
                    msg.cmd = cmd;
                    msg.tenantUID = DefaultValues.TenantID;
                    msg.wsUID = WSConfigInfo.WSId;
                    msg.wsName = WSConfigInfo.WSName;
                    msg.wsNetworkUID = DefaultValues.getResourceID(WSConfigInfo.nwFind(adap.mac));

                    IPEndPoint to = ep != null ? ep : new IPEndPoint(broadcastOf(ip, mask), pdpPort);
                    byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg));
                    try
                    {
                        client.Send(data, data.Length, to);
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Error("PDP: Send {0} to {1} failed: {2}", cmd, to, e.Message);
                    }
                    // With a peer, the first matching address sends and the method ends, so at
                    // most one message goes out.
                    if (ep != null)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Binds the port (shared, broadcast on) and starts the receive thread; caller holds
        /// syncRoot.
        /// </summary>
        private static void open()
        {
            if (udp != null)
            {
                return;
            }
            try
            {
                UdpClient client = new UdpClient();
                // ReuseAddress with ExclusiveAddressUse off lets other sockets on this machine
                // bind the same port; EnableBroadcast is needed to send to broadcast addresses.
                client.ExclusiveAddressUse = false;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.EnableBroadcast = true;
                client.Client.Bind(new IPEndPoint(IPAddress.Any, pdpPort));
                udp = client;
                // The thread gets this client rather than the field, so after a close and a new
                // open the old thread ends on its own socket.
                Thread rxThread = new Thread(() => receive(client));
                rxThread.Name = "PDP Thread";
                rxThread.IsBackground = true;
                rxThread.Start();
                SimpleLog.Log.Info("PDP: Listening on port {0}", pdpPort);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("PDP: Cannot open port {0}: {1}", pdpPort, e.Message);
            }
        }

        private static void receive(UdpClient client)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = client.Receive(ref from);
                }
                catch (Exception)
                {
                    // Closed by DeRegister.
                    return;
                }

                discoverPkt pkt = new discoverPkt();
                pkt.ep = from;
                try
                {
                    // Text that is not JSON is skipped. A JSON object of another shape gives a
                    // message with default fields, and the text null gives a null msg.
                    pkt.msg = JsonConvert.DeserializeObject<discoverMsg>(Encoding.UTF8.GetString(data));
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Debug("PDP: Not a PDP message from {0}: {1}", from, e.Message);
                    continue;
                }

                List<Func<discoverPkt, bool>> current;
                lock (syncRoot)
                {
                    // Delegates run on a copy, outside the lock, so a Register or DeRegister
                    // during a call does not change the list being walked; one that throws is
                    // logged and the rest still run.
                    current = new List<Func<discoverPkt, bool>>(receivers);
                }
                foreach (Func<discoverPkt, bool> receiver in current)
                {
                    try
                    {
                        receiver(pkt);
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Error("PDP: Receiver failed: {0}", e.Message);
                    }
                }
            }
        }

        private static IPAddress maskOf(NetworkInterface nic, IPAddress ip)
        {
            foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.Equals(ip))
                {
                    return unicast.IPv4Mask;
                }
            }
            return null;
        }

        private static IPAddress broadcastOf(IPAddress ip, IPAddress mask)
        {
            byte[] addr = ip.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            for (int i = 0; i < addr.Length; i++)
            {
                addr[i] = (byte)(addr[i] | ~m[i]);
            }
            return new IPAddress(addr);
        }

        private static bool sameSubnet(IPAddress ip, IPAddress other, IPAddress mask)
        {
            if (other.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }
            byte[] a = ip.GetAddressBytes();
            byte[] b = other.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            for (int i = 0; i < a.Length; i++)
            {
                if ((a[i] & m[i]) != (b[i] & m[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
