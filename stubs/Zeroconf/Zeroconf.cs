// Small replacement of Mono.Zeroconf (Bonjour provider), written from its callers in
// WinPlatformSupport/src/BonjourZeroConf.cs, over Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Makaretu.Dns;

namespace Mono.Zeroconf.Providers.Bonjour
{
    /// <summary>
    /// The process's one mDNS endpoint: a MulticastService on UDP 5353 (224.0.0.251 and ff02::fb,
    /// bound with address reuse, as the system responder also binds 5353), a cache of the records
    /// heard on it and the interface each arrived on. Browsers, resolves and registrations share it.
    /// </summary>
    public static class Zeroconf
    {
        /// <summary>
        /// The top bit of a record's class: cache flush (a unique record).
        /// </summary>
        internal const ushort CacheFlush = 0x8000;

        /// <summary>
        /// The top bit of a question's class: a unicast answer is welcome (QU).
        /// </summary>
        internal const ushort UnicastResponse = 0x8000;

        private static readonly object sync = new object();
        private static MulticastService mdns;
        private static List<LocalAddress> localAddresses = new List<LocalAddress>();
        private static DateTime localAddressesRead = DateTime.MinValue;
        private static readonly List<CachedRecord> cache = new List<CachedRecord>();

        /// <summary>
        /// A response heard on the link, with the index of the interface it came in on (0 when
        /// unknown). Its records are already in the cache.
        /// </summary>
        internal static event Action<Message, uint> AnswerReceived;

        internal static event Action<MessageEventArgs> QueryReceived;

        /// <summary>
        /// Starts mDNS for the process on first use; true once it runs. A failure to open the
        /// sockets is thrown to the caller.
        /// </summary>
        public static bool Initialize()
        {
            return Start() != null;
        }

        internal static MulticastService Start()
        {
            lock (sync)
            {
                if (mdns == null)
                {
                    // TXT strings are UTF-8 (RFC 6763 section 6.5); Makaretu's TXTRecord takes
                    // ASCII only and drops a whole message that carries anything else.
                    ResourceRegistry.Records[DnsType.TXT] = () => new Utf8TxtRecord();

                    MulticastService service = new MulticastService();
                    // Repeated queries and announcements must each be seen (continuous browsing,
                    // probes, answers to repeated questions).
                    service.IgnoreDuplicateMessages = false;
                    service.AnswerReceived += OnAnswer;
                    service.QueryReceived += OnQuery;
                    service.NetworkInterfaceDiscovered += (s, e) => ReadLocalAddresses();
                    ReadLocalAddresses();
                    service.Start();
                    mdns = service;
                }
                return mdns;
            }
        }

        internal static void SendQuery(Message query)
        {
            Start().SendQuery(query);
        }

        internal static void SendAnswer(Message answer, MessageEventArgs query)
        {
            if (query == null)
            {
                Start().SendAnswer(answer, false);
            }
            else
            {
                Start().SendAnswer(answer, query, true);
            }
        }

        /// <summary>
        /// The unexpired records heard for a name and type.
        /// </summary>
        internal static List<ResourceRecord> Lookup(DomainName name, DnsType type)
        {
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                cache.RemoveAll(c => c.Expires <= now);
                return cache.Where(c => c.Record.Type == type && c.Record.Name == name).Select(c => c.Record).ToList();
            }
        }

        /// <summary>
        /// The unicast addresses of the interfaces mDNS runs on (the own host's A/AAAA records):
        /// those that are up and not loopback, or the loopback ones when no other is up.
        /// </summary>
        internal static List<IPAddress> OwnAddresses()
        {
            lock (sync)
            {
                return localAddresses.Select(l => l.Address).Distinct().ToList();
            }
        }

        /// <summary>
        /// Labels joined in DNS-SD's escaped form with a trailing dot: '.' and '\' get a backslash,
        /// space and control characters become \DDD (a space is \032).
        /// </summary>
        internal static string Escape(DomainName name)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string label in name.Labels)
            {
                foreach (char c in label)
                {
                    if (c == '.' || c == '\\')
                    {
                        sb.Append('\\').Append(c);
                    }
                    else if (c <= ' ' || c == (char)0x7F)
                    {
                        sb.Append('\\').Append(((int)c).ToString("000"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                sb.Append('.');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A name from dot-separated parts such as "_ipp._tcp" and "local." (no escapes in them).
        /// </summary>
        internal static DomainName Name(params string[] parts)
        {
            List<string> labels = new List<string>();
            foreach (string part in parts)
            {
                labels.AddRange(part.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return new DomainName(labels.ToArray());
        }

        internal static DomainName Domain(string domain)
        {
            return string.IsNullOrEmpty(domain) || domain.Trim('.').Length == 0 ? Name("local") : Name(domain);
        }

        private static void OnQuery(object sender, MessageEventArgs e)
        {
            QueryReceived?.Invoke(e);
        }

        private static void OnAnswer(object sender, MessageEventArgs e)
        {
            uint networkInterface = InterfaceOf(e.RemoteEndPoint);
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                foreach (ResourceRecord rr in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                {
                    bool flush = ((ushort)rr.Class & CacheFlush) != 0;
                    rr.Class = (DnsClass)((ushort)rr.Class & ~CacheFlush);
                    if (rr.TTL <= TimeSpan.Zero)
                    {
                        // Goodbye
                        cache.RemoveAll(c => c.Record.Equals(rr));
                        continue;
                    }
                    if (flush)
                    {
                        // A unique record replaces what was heard for its name and type more than
                        // a second ago (RFC 6762 section 10.2).
                        cache.RemoveAll(c => c.Record.Type == rr.Type && c.Record.Name == rr.Name && now - c.Received > TimeSpan.FromSeconds(1));
                    }
                    cache.RemoveAll(c => c.Interface == networkInterface && c.Record.Equals(rr));
                    cache.Add(new CachedRecord(rr, networkInterface, now));
                }
            }
            AnswerReceived?.Invoke(e.Message, networkInterface);
        }

        private static uint InterfaceOf(IPEndPoint remote)
        {
            if (remote == null)
            {
                return 0;
            }
            IPAddress address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
            {
                return (uint)address.ScopeId;
            }
            for (int pass = 0; pass < 2; pass++)
            {
                lock (sync)
                {
                    foreach (LocalAddress local in localAddresses)
                    {
                        if (local.Contains(address))
                        {
                            return local.Index;
                        }
                    }
                    // Addresses of a known interface can change without a new interface showing
                    // up; read them again, at most every 10 seconds.
                    if (DateTime.UtcNow - localAddressesRead < TimeSpan.FromSeconds(10))
                    {
                        break;
                    }
                }
                ReadLocalAddresses();
            }
            return 0;
        }

        private static void ReadLocalAddresses()
        {
            List<LocalAddress> list = new List<LocalAddress>();
            foreach (NetworkInterface nic in MulticastService.GetNetworkInterfaces())
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                uint index4 = 0;
                uint index6 = 0;
                try
                {
                    if (nic.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        index4 = (uint)props.GetIPv4Properties().Index;
                    }
                    if (nic.Supports(NetworkInterfaceComponent.IPv6))
                    {
                        index6 = (uint)props.GetIPv6Properties().Index;
                    }
                }
                catch (NetworkInformationException)
                {
                }
                foreach (UnicastIPAddressInformation unicast in props.UnicastAddresses)
                {
                    bool v4 = unicast.Address.AddressFamily == AddressFamily.InterNetwork;
                    list.Add(new LocalAddress(unicast.Address, unicast.PrefixLength, v4 ? index4 : index6));
                }
            }
            lock (sync)
            {
                localAddresses = list;
                localAddressesRead = DateTime.UtcNow;
            }
        }

        private class CachedRecord
        {
            public readonly ResourceRecord Record;
            public readonly uint Interface;
            public readonly DateTime Received;
            public readonly DateTime Expires;

            public CachedRecord(ResourceRecord record, uint networkInterface, DateTime received)
            {
                Record = record;
                Interface = networkInterface;
                Received = received;
                Expires = received + record.TTL;
            }
        }

        private class LocalAddress
        {
            public readonly IPAddress Address;
            public readonly int PrefixLength;
            public readonly uint Index;

            public LocalAddress(IPAddress address, int prefixLength, uint index)
            {
                Address = address;
                PrefixLength = prefixLength;
                Index = index;
            }

            public bool Contains(IPAddress other)
            {
                if (other.AddressFamily != Address.AddressFamily)
                {
                    return false;
                }
                byte[] a = Address.GetAddressBytes();
                byte[] b = other.GetAddressBytes();
                int bits = PrefixLength;
                for (int i = 0; i < a.Length && bits > 0; i++, bits -= 8)
                {
                    int mask = bits >= 8 ? 0xFF : (0xFF << (8 - bits)) & 0xFF;
                    if ((a[i] & mask) != (b[i] & mask))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>
    /// A TXT record whose strings are UTF-8, each with its length byte.
    /// </summary>
    internal class Utf8TxtRecord : ResourceRecord
    {
        public Utf8TxtRecord()
        {
            Type = DnsType.TXT;
        }

        public List<string> Strings { get; set; } = new List<string>();

        public override void ReadData(WireReader reader, int length)
        {
            Strings.Clear();
            while (length > 0)
            {
                byte[] data = reader.ReadByteLengthPrefixedBytes();
                Strings.Add(Encoding.UTF8.GetString(data));
                length -= data.Length + 1;
            }
        }

        public override void WriteData(WireWriter writer)
        {
            if (Strings.Count == 0)
            {
                writer.WriteByteLengthPrefixedBytes(new byte[0]);
            }
            foreach (string s in Strings)
            {
                writer.WriteByteLengthPrefixedBytes(Encoding.UTF8.GetBytes(s));
            }
        }
    }
}
