/*
 * Exercises two things. The first is EventQueue, a queue with optional duplicate replacement,
 * front insertion and a blocking DeqEvent that Dispose can end. The second is the ICMP helpers
 * IcmpMessage, Ipv4Header and Pinger. The queue tests check order through getElements and
 * DeqEvent, and the worker test runs a consumer thread that blocks until an event arrives and
 * stops after Dispose. The ICMP test builds an echo request, checks its checksum by hand, wraps it
 * in a hand-made IPv4 header and parses it back as a reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using InstallerUtils;
using PixDefault;
using Xunit;

namespace Tests
{
    public class InstallerUtilsTests
    {
        private class Evt
        {
            public int id;
            public string data;
            public Evt(int id, string data)
            {
                this.id = id;
                this.data = data;
            }
        }

        [Fact]
        public void EventQueueKeepsFifoOrder()
        {
            EventQueue<Evt> q = new EventQueue<Evt>();
            q.EnqEvent(new Evt(1, "a"));
            q.EnqEvent(new Evt(2, "b"));
            q.EnqEvent(new Evt(3, "c"));
            Assert.Equal(3, q.EventCount());
            Assert.Equal(new List<int> { 1, 2, 3 }, q.getElements().ConvertAll(e => e.id));
            Assert.Equal(1, q.DeqEvent().id);
            Assert.Equal(2, q.DeqEvent().id);
            Assert.Equal(3, q.DeqEvent().id);
            Assert.Equal(0, q.EventCount());
        }

        [Fact]
        public void EventQueueDropsDuplicatesWithComparer()
        {
            // The comparer receives the new event and a queued one and treats equal ids as
            // duplicates.
            EventQueue<Evt> q = new EventQueue<Evt>((n, o) => n.id == o.id);
            q.EnqEvent(new Evt(1, "old"), true);
            q.EnqEvent(new Evt(2, "x"), true);
            q.EnqEvent(new Evt(1, "new"), true);    // replaces the queued id 1 in its place
            q.EnqEvent(new Evt(2, "y"), false);     // no dropping asked: queued again
            // Three events remain: id 1 replaced in place, the first id 2, and id 2 added again.
            Assert.Equal(3, q.EventCount());
            Evt first = q.DeqEvent();
            Assert.Equal(1, first.id);
            Assert.Equal("new", first.data);
            Assert.Equal("x", q.DeqEvent().data);
            Assert.Equal("y", q.DeqEvent().data);
        }

        [Fact]
        public void EventQueuePushesToFront()
        {
            EventQueue<Evt> q = new EventQueue<Evt>((n, o) => n.id == o.id);
            q.EnqEvent(new Evt(1, "a"));
            q.EnqEvent(new Evt(2, "b"));
            // Front insertion puts id 9 ahead of 1 and 2.
            q.EnqEvent(new Evt(9, "urgent"), pushFrontOfQueue: true);
            Assert.Equal(new List<int> { 9, 1, 2 }, q.getElements().ConvertAll(e => e.id));
        }

        [Fact]
        public void EventQueueBlocksUntilEventAndDisposeEndsWorker()
        {
            EventQueue<Evt> q = new EventQueue<Evt>();
            List<int> got = new List<int>();
            bool running = true;
            Thread worker = new Thread(() =>
            {
                do
                {
                    // Blocks while the queue is empty; a null result is skipped.
                    Evt e = q.DeqEvent();
                    if (e == null)
                    {
                        // In a do-while, continue jumps to the while test, so a null returned
                        // after running is cleared ends the loop.
                        continue;
                    }
                    lock (got)
                    {
                        got.Add(e.id);
                    }
                } while (running);
            });
            worker.Start();
            // Gives the worker time to reach the blocking DeqEvent.
            Thread.Sleep(100);
            Assert.True(worker.IsAlive);            // blocked in DeqEvent
            q.EnqEvent(new Evt(5, null));
            // Waits up to two seconds for the event to be handled; if it times out, the final
            // Equal fails instead.
            SpinWait.SpinUntil(() => { lock (got) { return got.Count == 1; } }, 2000);
            running = false;
            // After Dispose returns, the worker must have left its loop, as the IsAlive check
            // below requires.
            q.Dispose(true, worker);
            Assert.False(worker.IsAlive);
            Assert.Equal(new List<int> { 5 }, got);
        }

        [Fact]
        public void IcmpEchoRoundTrip()
        {
            // An echo reply as received: 20 byte IPv4 header from 127.0.0.2 to 127.0.0.1, then ICMP.
            byte[] data = System.Text.Encoding.ASCII.GetBytes("abc");
            // Type Echo, code 0, identifier 0x1234, sequence 7, payload "abc".
            byte[] icmp = new IcmpMessage((byte)IcmpMessage.ICMPType.Echo, 0, 0x1234, 7, data).GetBytes();
            uint sum = 0;
            // Adds the message as big-endian 16-bit words and pads an odd last byte with zero.
            // Here the message is 8 header bytes plus 3 data bytes, 11 in all, so the last word is
            // 'c' followed by 0.
            for (int i = 0; i < icmp.Length; i += 2)
            {
                sum += (uint)((icmp[i] << 8) | (i + 1 < icmp.Length ? icmp[i + 1] : 0));
            }
            // Folds the carry back into the low 16 bits; a message with a correct checksum field
            // sums to 0xFFFF.
            sum = (sum & 0xFFFF) + (sum >> 16);
            Assert.Equal(0xFFFFu, sum);                 // RFC 792 checksum verifies

            byte[] pkt = new byte[20 + icmp.Length];
            // 0x45 means IP version 4 and a header length of 5 32-bit words, i.e. 20 bytes.
            pkt[0] = 0x45;
            // In the IPv4 header the source address sits at offset 12 and the destination at
            // offset 16.
            new byte[] { 127, 0, 0, 2 }.CopyTo(pkt, 12);
            new byte[] { 127, 0, 0, 1 }.CopyTo(pkt, 16);
            icmp.CopyTo(pkt, 20);
            // Type 0 is echo reply.
            pkt[20] = 0;                                // echo reply
            int idx = 0;
            // Create reads the header and advances idx past it, to where the ICMP part begins.
            Assert.Equal(IPAddress.Loopback, Ipv4Header.Create(pkt, ref idx).DestinationAddress);
            IcmpMessage reply = new IcmpMessage(pkt, idx, pkt.Length - idx);
            Assert.Equal(0, reply.Type);
            Assert.Equal(0x1234, reply.Identifier);
            Assert.Equal(data, reply.Data);
            Assert.Equal(IcmpMessage.IPStat.Success, reply.IPStatus);
        }

        [Fact]
        public void PingLoopback()
        {
            // Runs only on Windows and macOS; on other systems the test passes without pinging.
            if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
            {
                Assert.Equal(DefaultValues.ErrorCodes.SUCCESS, new Pinger().doPing(IPAddress.Loopback, 2000));
            }
        }
    }
}
