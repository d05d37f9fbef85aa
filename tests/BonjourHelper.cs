/*
 * Runs as a separate process for the Bonjour test, and its arguments pick one of two roles: a peer
 * that publishes a printer over mDNS and listens for the client's registration, or a client that
 * drives BonjourZeroConf. Both roles send test-facing lines through say. The client learns how far
 * the peer has got only by polling the peer's output file for those lines. The client's steps must
 * run in order: register, resolve the peer's printer, wait for the peer's report, unregister, then
 * wait for the peer's goodbye before stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Makaretu.Dns;
using Newtonsoft.Json.Linq;
using WinPlatformSupport;

namespace Tests
{
    /// <summary>
    /// The programs BonjourTests runs inside a network namespace of their own (the test assembly
    /// is their program: dotnet Tests.dll bonjour-peer|bonjour-client ...). Lines for the test
    /// start with "@@ "; the rest is the log.
    /// </summary>
    public static class BonjourHelper
    {
        /// <summary>
        /// Only exactly three arguments select a role, for example "bonjour-peer &lt;name&gt; 631";
        /// any other shape prints the usage and returns 2.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "bonjour-peer")
            {
                // A port that is not a number, or is outside 0 to 65535, makes ushort.Parse throw
                // instead of reaching the usage message.
                return peer(args[1], ushort.Parse(args[2]));
            }
            if (args.Length == 3 && args[0] == "bonjour-client")
            {
                return client(args[1], args[2]);
            }
            Console.Error.WriteLine("usage: bonjour-peer <printer name> <port> | bonjour-client <printer name> <peer output file>");
            return 2;
        }

        private static void say(string line)
        {
            // The AnswerReceived handler and the main thread both call say, and the lock keeps
            // each "@@ " line whole. The flush matters because the client reads the redirected
            // output file while this process is still running.
            lock (typeof(BonjourHelper))
            {
                Console.WriteLine("@@ " + line);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Another host on the link, on Makaretu's own mDNS responder and queries (not the
        /// Mono.Zeroconf stand-in): it publishes a printer as _ipp._tcp and reports what it hears
        /// of _universal._sub._ipps._tcp, the printers the client registers.
        /// </summary>
        private static int peer(string name, ushort port)
        {
            // Only PTR records under this subtype name change the tracked instance; PTRs under the
            // plain _ipps name pass the first check but change nothing.
            DomainName subtype = new DomainName("_universal._sub._ipps._tcp.local");
            DomainName ipps = new DomainName("_ipps._tcp.local");
            // sync guards every local below, which the mDNS event handler and the query loop both
            // read and write.
            object sync = new object();
            DomainName instance = null;
            SRVRecord srv = null;
            TXTRecord txt = null;
            bool reported = false;
            bool gone = false;

            using (MulticastService mdns = new MulticastService())
            using (ServiceDiscovery sd = new ServiceDiscovery(mdns))
            {
                mdns.IgnoreDuplicateMessages = false;
                ServiceProfile printer = new ServiceProfile(new DomainName(name), new DomainName("_ipp._tcp"), port, new[] { IPAddress.Loopback });
                printer.AddProperty("rp", "ipp/print");
                printer.AddProperty("ty", "Stand-in Laser");
                mdns.AnswerReceived += (s, e) =>
                {
                    lock (sync)
                    {
                        foreach (ResourceRecord rr in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                        {
                            PTRRecord ptr = rr as PTRRecord;
                            if (ptr != null && (ptr.Name == subtype || ptr.Name == ipps))
                            {
                                // A PTR with zero TTL for the instance already seen is its
                                // withdrawal; gone makes GOODBYE print only once and also ends the
                                // query loop.
                                if (ptr.TTL == TimeSpan.Zero && ptr.Name == subtype && instance != null && ptr.DomainName == instance && !gone)
                                {
                                    gone = true;
                                    say("GOODBYE " + instance);
                                }
                                else if (ptr.TTL > TimeSpan.Zero && ptr.Name == subtype)
                                {
                                    // A later live PTR replaces the instance, but the srv and txt
                                    // already kept are not cleared.
                                    instance = ptr.DomainName;
                                }
                            }
                            // SRV and TXT are only taken for the known instance and only with a
                            // positive TTL, so a withdrawal sent alongside the goodbye does not
                            // overwrite them.
                            if (rr is SRVRecord && instance != null && rr.Name == instance && rr.TTL > TimeSpan.Zero)
                            {
                                srv = (SRVRecord)rr;
                            }
                            if (rr is TXTRecord && instance != null && rr.Name == instance && rr.TTL > TimeSpan.Zero)
                            {
                                txt = (TXTRecord)rr;
                            }
                        }
                        // IPPS is reported once, and only after the PTR, SRV and TXT for the same
                        // instance have all been heard, possibly across several messages.
                        if (!reported && instance != null && srv != null && txt != null)
                        {
                            reported = true;
                            JObject txtJson = new JObject();
                            foreach (string s1 in txt.Strings)
                            {
                                int eq = s1.IndexOf('=');
                                // Each TXT string is split at its first '=', so "TLS=1.2" gives
                                // TLS "1.2" and a value may itself contain '='. A string with no
                                // '=' becomes a key with a null value.
                                txtJson[eq < 0 ? s1 : s1.Substring(0, eq)] = eq < 0 ? null : s1.Substring(eq + 1);
                            }
                            say("IPPS " + new JObject
                            {
                                // Labels[0] is the instance label alone, for example "Queue A",
                                // without the service type after it.
                                ["instance"] = instance.Labels[0],
                                ["target"] = srv.Target.ToString(),
                                ["port"] = srv.Port,
                                ["txt"] = txtJson
                            }.ToString(Newtonsoft.Json.Formatting.None));
                        }
                    }
                };
                sd.Advertise(printer);
                mdns.Start();
                say("PEER " + string.Join(",", MulticastService.GetNetworkInterfaces().Select(n => n.Name)));

                // Bounded: at most 90 s, asking every second until the registration is heard
                for (int i = 0; i < 90; i++)
                {
                    // The instance is copied under the lock, so the SRV and TXT questions sent
                    // outside it use one consistent name.
                    DomainName asked;
                    lock (sync)
                    {
                        if (gone)
                        {
                            break;
                        }
                        asked = instance;
                    }
                    // The PTR query goes out on every pass; once an instance is known, one more
                    // message asks for its SRV and TXT together.
                    mdns.SendQuery(subtype, DnsClass.IN, DnsType.PTR);
                    if (asked != null)
                    {
                        Message query = new Message();
                        query.Questions.Add(new Question { Name = asked, Type = DnsType.SRV, Class = DnsClass.IN });
                        query.Questions.Add(new Question { Name = asked, Type = DnsType.TXT, Class = DnsClass.IN });
                        mdns.SendQuery(query);
                    }
                    // The loop ends after 90 passes or on a goodbye, and the peer returns 0 in
                    // both cases.
                    Thread.Sleep(1000);
                }
                mdns.Stop();
            }
            return 0;
        }

        /// <summary>
        /// The client's Bonjour part (WinPlatformSupport's BonjourZeroConf from the Windows library, over the
        /// Mono.Zeroconf stand-in): browse and resolve the peer's printer, register a queue, and
        /// withdraw it once the peer has heard it.
        /// </summary>
        private static int client(string printerName, string peerOutput)
        {
            BonjourZeroConf bonjour = new BonjourZeroConf();
            say("AVAILABLE " + bonjour.IsBonjourAvailable());
            bonjour.Start();
            // The test reads these values back from the peer's IPPS line, including the TXT keys
            // rp, UUID, note, Color, Duplex and TLS.
            bonjour.RegisterBonjourService("Queue A", "q-uid-1", "Floor 2", "t1", "r2", true, false, "airprint.example.com", 443);
            say("UIDS " + string.Join(",", bonjour.GetRegisteredBonjourServiceUIDs()));

            IPAddress[] found = null;
            // There are up to 30 attempts, one second apart. If it is still null, RESOLVED is
            // printed empty and HOST and IPS are skipped.
            for (int i = 0; i < 30 && found == null; i++)
            {
                found = bonjour.ResolveHostnameWithBonjour(printerName);
                if (found == null)
                {
                    Thread.Sleep(1000);
                }
            }
            say("RESOLVED " + (found == null ? "" : string.Join(",", found.Select(a => a.ToString()))));
            if (found != null)
            {
                // Only the first resolved address is used for the reverse lookup.
                say("HOST " + bonjour.ResolveIPWithBonjour(found[0]));
                say("IPS " + string.Join(",", bonjour.GetBonjourIPs()));
            }

            // waitFor returns silently on timeout, so the client unregisters even if the peer
            // never reported, and the test then fails on the missing lines.
            waitFor(peerOutput, "@@ IPPS ", 30);
            bonjour.UnregisterBonjourService("q-uid-1");
            say("UIDS " + string.Join(",", bonjour.GetRegisteredBonjourServiceUIDs()));
            // Stopping only after the peer has heard the goodbye keeps the withdrawal from being
            // cut short.
            waitFor(peerOutput, "@@ GOODBYE ", 10);
            bonjour.Stop();
            return 0;
        }

        /// <summary>
        /// The file is polled every 100 ms, up to seconds × 10 times; for example, 30 gives 300
        /// checks, about 30 s. The whole file is reread each time, and the caller is not told
        /// whether the text was found.
        /// </summary>
        private static void waitFor(string file, string text, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (File.Exists(file) && File.ReadAllText(file).Contains(text))
                {
                    return;
                }
                Thread.Sleep(100);
            }
        }
    }
}
