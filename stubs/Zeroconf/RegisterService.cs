// Small replacement of Mono.Zeroconf (Bonjour provider), written from its callers in
// WinPlatformSupport/src/BonjourZeroConf.cs, over Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Mono.Zeroconf.Providers.Bonjour
{
    /// <summary>
    /// Publishes one service instance (RFC 6762/6763): Register() probes the instance name three
    /// times 250 ms apart, then announces twice one second apart: a PTR for the type and for each
    /// subtype, SRV (target HostTarget), TXT, the type under _services._dns-sd._udp, and A/AAAA
    /// when the target is this host. It then answers queries for these names until Dispose(),
    /// which sends a goodbye (TTL 0). Response reports None after the first announcement or
    /// NameConflict when another host holds the name (the name is not changed).
    /// </summary>
    public class RegisterService : IDisposable
    {
        private static readonly TimeSpan SharedTtl = TimeSpan.FromSeconds(4500);
        private static readonly TimeSpan HostTtl = TimeSpan.FromSeconds(120);

        private enum State
        {
            Idle,
            Probing,
            Announced,
            Stopped
        }

        private readonly object sync = new object();
        private State state = State.Idle;
        private DomainName instance;
        private DomainName serviceType;
        private DomainName servicesName;
        private DomainName host;
        private List<DomainName> subtypes;
        private bool ownHost;

        public string Name { get; set; }

        /// <summary>
        /// The service type, then its subtypes after commas: "_ipps._tcp,_universal" publishes
        /// _universal._sub._ipps._tcp too. A "_sub" part only marks the parts before it as
        /// subtypes ("_ipps._tcp,_universal,_sub").
        /// </summary>
        public string RegType { get; set; }

        public string ReplyDomain { get; set; }

        /// <summary>
        /// The port as DNS-SD's 16-bit value: a negative short stands for the port above 32767.
        /// </summary>
        public short Port { get; set; }

        /// <summary>
        /// The host the SRV record points to; empty means this machine (its name in the reply
        /// domain).
        /// </summary>
        public string HostTarget { get; set; }

        public TxtRecord TxtRecord { get; set; }

        public event RegisterServiceEventHandler Response;

        /// <summary>
        /// Starts probing and returns; Response follows on another thread.
        /// </summary>
        public void Register()
        {
            lock (sync)
            {
                if (state != State.Idle)
                {
                    return;
                }
                string[] parts = (RegType ?? "").Split(',');
                DomainName domain = Zeroconf.Domain(ReplyDomain);
                serviceType = DomainName.Join(Zeroconf.Name(parts[0]), domain);
                subtypes = parts.Skip(1).Select(p => p.Trim()).Where(p => p.Length > 0 && p != "_sub")
                    .Select(p => DomainName.Join(new DomainName(new string[] { p, "_sub" }), serviceType)).ToList();
                instance = DomainName.Join(new DomainName(new string[] { Name }), serviceType);
                servicesName = DomainName.Join(Zeroconf.Name("_services._dns-sd._udp"), domain);
                DomainName own = DomainName.Join(new DomainName(new string[] { Dns.GetHostName().Split('.')[0] }), domain);
                host = string.IsNullOrEmpty(HostTarget) ? own : Zeroconf.Name(HostTarget);
                ownHost = host == own;
                state = State.Probing;
            }
            Zeroconf.Start();
            Zeroconf.AnswerReceived += OnAnswer;
            Zeroconf.QueryReceived += OnQuery;
            Task.Run(ProbeAndAnnounce);
        }

        public void Dispose()
        {
            State was;
            lock (sync)
            {
                was = state;
                state = State.Stopped;
            }
            Zeroconf.AnswerReceived -= OnAnswer;
            Zeroconf.QueryReceived -= OnQuery;
            if (was == State.Announced)
            {
                try
                {
                    Message goodbye = new Message { QR = true, AA = true };
                    foreach (ResourceRecord rr in ServiceRecords())
                    {
                        rr.TTL = TimeSpan.Zero;
                        goodbye.Answers.Add(rr);
                    }
                    Zeroconf.SendAnswer(goodbye, null);
                }
                catch (Exception)
                {
                    // Without a goodbye the records expire at their TTL.
                }
            }
        }

        private void ProbeAndAnnounce()
        {
            try
            {
                Thread.Sleep(Random.Shared.Next(250));
                for (int i = 0; i < 3; i++)
                {
                    if (!InState(State.Probing))
                    {
                        return;
                    }
                    Message probe = new Message();
                    // QU question for any type, with the proposed records in the authority section
                    probe.Questions.Add(new Question { Name = instance, Type = DnsType.ANY, Class = (DnsClass)((ushort)DnsClass.IN | Zeroconf.UnicastResponse) });
                    probe.AuthorityRecords.AddRange(UniqueRecords(false));
                    Zeroconf.SendQuery(probe);
                    Thread.Sleep(250);
                }
                lock (sync)
                {
                    if (state != State.Probing)
                    {
                        return;
                    }
                    state = State.Announced;
                }
                Announce();
                Response?.Invoke(this, new RegisterServiceEventArgs(this, ServiceErrorCode.None));
                Thread.Sleep(1000);
                if (InState(State.Announced))
                {
                    Announce();
                }
            }
            catch (Exception)
            {
                lock (sync)
                {
                    if (state == State.Stopped)
                    {
                        return;
                    }
                    state = State.Stopped;
                }
                Zeroconf.AnswerReceived -= OnAnswer;
                Zeroconf.QueryReceived -= OnQuery;
                Response?.Invoke(this, new RegisterServiceEventArgs(this, ServiceErrorCode.Unknown));
            }
        }

        private void Announce()
        {
            Message announcement = new Message { QR = true, AA = true };
            announcement.Answers.AddRange(ServiceRecords());
            announcement.Answers.AddRange(AddressRecords(true, true));
            Zeroconf.SendAnswer(announcement, null);
        }

        /// <summary>
        /// While probing: an answer with a different record for the instance name is a conflict.
        /// </summary>
        private void OnAnswer(Message message, uint networkInterface)
        {
            if (!InState(State.Probing))
            {
                return;
            }
            List<ResourceRecord> ours = UniqueRecords(false);
            foreach (ResourceRecord rr in message.Answers.Concat(message.AdditionalRecords))
            {
                if (rr.Name == instance && rr.TTL > TimeSpan.Zero && !ours.Any(o => o.Equals(rr)))
                {
                    Conflict();
                    return;
                }
            }
        }

        private void OnQuery(MessageEventArgs e)
        {
            Message query = e.Message;
            State now;
            lock (sync)
            {
                now = state;
            }
            if (now == State.Probing)
            {
                // Another host probing the same name at the same time: the lexicographically
                // later record set wins (RFC 6762 section 8.2). Our own probe, looped back, ties.
                List<ResourceRecord> theirs = query.AuthorityRecords.Where(r => r.Name == instance).ToList();
                if (theirs.Count > 0 && query.Questions.Any(q => q.Name == instance) && Compare(theirs, UniqueRecords(false)) > 0)
                {
                    Conflict();
                }
                return;
            }
            if (now != State.Announced)
            {
                return;
            }

            List<ResourceRecord> answers = new List<ResourceRecord>();
            bool withService = false;
            bool withHost = false;
            foreach (Question q in query.Questions)
            {
                DnsType type = q.Type;
                bool any = type == DnsType.ANY;
                if ((type == DnsType.PTR || any) && (q.Name == serviceType || subtypes.Contains(q.Name)))
                {
                    answers.Add(new PTRRecord { Name = q.Name, DomainName = instance, TTL = SharedTtl });
                    withService = true;
                }
                else if ((type == DnsType.PTR || any) && q.Name == servicesName)
                {
                    answers.Add(new PTRRecord { Name = servicesName, DomainName = serviceType, TTL = SharedTtl });
                }
                else if (q.Name == instance)
                {
                    answers.AddRange(UniqueRecords(true).Where(r => any || r.Type == type));
                    withHost |= any || type == DnsType.SRV;
                }
                else if (ownHost && q.Name == host)
                {
                    answers.AddRange(AddressRecords(any || type == DnsType.A, any || type == DnsType.AAAA));
                }
            }
            if (answers.Count == 0)
            {
                return;
            }
            List<ResourceRecord> additional = new List<ResourceRecord>();
            if (withService)
            {
                additional.AddRange(UniqueRecords(true));
            }
            if (withService || withHost)
            {
                additional.AddRange(AddressRecords(true, true));
            }
            Message response = query.CreateResponse();
            response.Answers.AddRange(answers);
            response.AdditionalRecords.AddRange(additional.Where(a => !answers.Contains(a)));
            try
            {
                Zeroconf.SendAnswer(response, e);
            }
            catch (Exception)
            {
                // The asker repeats its query.
            }
        }

        private void Conflict()
        {
            lock (sync)
            {
                if (state != State.Probing)
                {
                    return;
                }
                state = State.Stopped;
            }
            Zeroconf.AnswerReceived -= OnAnswer;
            Zeroconf.QueryReceived -= OnQuery;
            Response?.Invoke(this, new RegisterServiceEventArgs(this, ServiceErrorCode.NameConflict));
        }

        private bool InState(State wanted)
        {
            lock (sync)
            {
                return state == wanted;
            }
        }

        /// <summary>
        /// The PTR records (type, subtypes, service enumeration) and the instance's SRV and TXT.
        /// </summary>
        private List<ResourceRecord> ServiceRecords()
        {
            List<ResourceRecord> records = new List<ResourceRecord>();
            records.Add(new PTRRecord { Name = serviceType, DomainName = instance, TTL = SharedTtl });
            foreach (DomainName subtype in subtypes)
            {
                records.Add(new PTRRecord { Name = subtype, DomainName = instance, TTL = SharedTtl });
            }
            records.Add(new PTRRecord { Name = servicesName, DomainName = serviceType, TTL = SharedTtl });
            records.AddRange(UniqueRecords(true));
            return records;
        }

        /// <summary>
        /// SRV and TXT of the instance; in answers they carry the cache-flush bit, in a probe's
        /// authority section they do not.
        /// </summary>
        private List<ResourceRecord> UniqueRecords(bool cacheFlush)
        {
            DnsClass cls = cacheFlush ? (DnsClass)((ushort)DnsClass.IN | Zeroconf.CacheFlush) : DnsClass.IN;
            Utf8TxtRecord txt = new Utf8TxtRecord { Name = instance, Class = cls, TTL = SharedTtl };
            if (TxtRecord != null)
            {
                txt.Strings = TxtRecord.ToStrings();
            }
            return new List<ResourceRecord>
            {
                new SRVRecord { Name = instance, Class = cls, TTL = HostTtl, Priority = 0, Weight = 0, Port = unchecked((ushort)Port), Target = host },
                txt
            };
        }

        private List<ResourceRecord> AddressRecords(bool v4, bool v6)
        {
            List<ResourceRecord> records = new List<ResourceRecord>();
            if (!ownHost)
            {
                return records;
            }
            foreach (IPAddress address in Zeroconf.OwnAddresses())
            {
                bool isV4 = address.AddressFamily == AddressFamily.InterNetwork;
                if ((isV4 && v4) || (!isV4 && v6))
                {
                    ResourceRecord rr = AddressRecord.Create(host, address);
                    rr.Class = (DnsClass)((ushort)DnsClass.IN | Zeroconf.CacheFlush);
                    rr.TTL = HostTtl;
                    records.Add(rr);
                }
            }
            return records;
        }

        /// <summary>
        /// Compares two record sets in the order of RFC 6762 section 8.2: sorted by class, type and
        /// rdata bytes, then pairwise; a set that runs out first is the earlier.
        /// </summary>
        private static int Compare(List<ResourceRecord> a, List<ResourceRecord> b)
        {
            List<ResourceRecord> x = a.OrderBy(r => r, RecordOrder.Instance).ToList();
            List<ResourceRecord> y = b.OrderBy(r => r, RecordOrder.Instance).ToList();
            for (int i = 0; i < x.Count && i < y.Count; i++)
            {
                int c = RecordOrder.Instance.Compare(x[i], y[i]);
                if (c != 0)
                {
                    return c;
                }
            }
            return x.Count.CompareTo(y.Count);
        }

        private class RecordOrder : IComparer<ResourceRecord>
        {
            public static readonly RecordOrder Instance = new RecordOrder();

            public int Compare(ResourceRecord a, ResourceRecord b)
            {
                int c = ((ushort)a.Class & ~Zeroconf.CacheFlush).CompareTo((ushort)b.Class & ~Zeroconf.CacheFlush);
                if (c != 0)
                {
                    return c;
                }
                c = ((ushort)a.Type).CompareTo((ushort)b.Type);
                if (c != 0)
                {
                    return c;
                }
                byte[] x = a.GetData();
                byte[] y = b.GetData();
                for (int i = 0; i < x.Length && i < y.Length; i++)
                {
                    if (x[i] != y[i])
                    {
                        return x[i].CompareTo(y[i]);
                    }
                }
                return x.Length.CompareTo(y.Length);
            }
        }
    }
}
