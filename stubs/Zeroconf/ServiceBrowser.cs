// Small replacement of Mono.Zeroconf (Bonjour provider), written from its callers in
// WinPlatformSupport/src/BonjourZeroConf.cs, over Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Makaretu.Dns;

namespace Mono.Zeroconf.Providers.Bonjour
{
    /// <summary>
    /// Continuous browsing for one service type (RFC 6762 section 5.2): PTR queries one second
    /// apart, then doubling up to an hour, plus refresh queries at 80% and 90% of a found
    /// instance's TTL. An instance is added once per interface it is heard on, and removed on a
    /// goodbye (TTL 0) or when its PTR record expires.
    /// </summary>
    public class ServiceBrowser
    {
        private static readonly TimeSpan MaxQueryInterval = TimeSpan.FromHours(1);

        private readonly object sync = new object();
        private readonly Dictionary<string, Found> found = new Dictionary<string, Found>();
        private DomainName serviceType;
        private uint interfaceIndex;
        private AddressProtocol addressProtocol;
        private Timer timer;
        private DateTime nextQuery;
        private TimeSpan queryInterval;

        public event EventHandler<ServiceBrowseEventArgs> ServiceAdded;

        public event EventHandler<ServiceBrowseEventArgs> ServiceRemoved;

        /// <summary>
        /// Starts browsing and returns; the events follow on mDNS threads. An interface index of 0
        /// browses on all interfaces.
        /// </summary>
        public void Browse(uint interfaceIndex, AddressProtocol addressProtocol, string regtype, string domain)
        {
            lock (sync)
            {
                this.interfaceIndex = interfaceIndex;
                this.addressProtocol = addressProtocol;
                serviceType = DomainName.Join(Zeroconf.Name(regtype), Zeroconf.Domain(domain));
                queryInterval = TimeSpan.FromSeconds(1);
                nextQuery = DateTime.UtcNow;
            }
            Zeroconf.Start();
            Zeroconf.AnswerReceived += OnAnswer;
            timer = new Timer(OnTimer, null, TimeSpan.FromMilliseconds(20 + Random.Shared.Next(100)), TimeSpan.FromSeconds(1));
        }

        private void OnAnswer(Message message, uint networkInterface)
        {
            if (interfaceIndex != 0 && networkInterface != interfaceIndex)
            {
                return;
            }
            List<BrowseService> added = new List<BrowseService>();
            List<BrowseService> removed = new List<BrowseService>();
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                foreach (PTRRecord ptr in message.Answers.Concat(message.AdditionalRecords).OfType<PTRRecord>())
                {
                    if (ptr.Name != serviceType)
                    {
                        continue;
                    }
                    string key = ptr.DomainName.ToCanonical().ToString() + "%" + networkInterface;
                    Found entry;
                    if (ptr.TTL <= TimeSpan.Zero)
                    {
                        if (found.Remove(key, out entry))
                        {
                            removed.Add(entry.Service);
                        }
                    }
                    else if (found.TryGetValue(key, out entry))
                    {
                        entry.Renew(now, ptr.TTL);
                    }
                    else
                    {
                        entry = new Found(new BrowseService(ptr.DomainName, networkInterface, addressProtocol));
                        entry.Renew(now, ptr.TTL);
                        found.Add(key, entry);
                        added.Add(entry.Service);
                    }
                }
            }
            Raise(ServiceRemoved, removed);
            Raise(ServiceAdded, added);
        }

        private void OnTimer(object state)
        {
            bool query = false;
            List<BrowseService> removed = new List<BrowseService>();
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                if (now >= nextQuery)
                {
                    query = true;
                    nextQuery = now + queryInterval;
                    queryInterval = queryInterval + queryInterval > MaxQueryInterval ? MaxQueryInterval : queryInterval + queryInterval;
                }
                foreach (KeyValuePair<string, Found> kv in found.ToList())
                {
                    if (now >= kv.Value.Expires)
                    {
                        found.Remove(kv.Key);
                        removed.Add(kv.Value.Service);
                    }
                    else if (kv.Value.Refreshes < kv.Value.RefreshAt.Length && now >= kv.Value.RefreshAt[kv.Value.Refreshes])
                    {
                        kv.Value.Refreshes++;
                        query = true;
                    }
                }
            }
            if (query)
            {
                try
                {
                    Message message = new Message();
                    message.Questions.Add(new Question { Name = serviceType, Type = DnsType.PTR, Class = DnsClass.IN });
                    Zeroconf.SendQuery(message);
                }
                catch (Exception)
                {
                    // No interface to send on right now; the next query time tries again.
                }
            }
            Raise(ServiceRemoved, removed);
        }

        private void Raise(EventHandler<ServiceBrowseEventArgs> handler, List<BrowseService> services)
        {
            if (handler == null)
            {
                return;
            }
            foreach (BrowseService service in services)
            {
                handler(this, new ServiceBrowseEventArgs(service));
            }
        }

        private class Found
        {
            public readonly BrowseService Service;
            public DateTime Expires;
            public DateTime[] RefreshAt = new DateTime[0];
            public int Refreshes;

            public Found(BrowseService service)
            {
                Service = service;
            }

            public void Renew(DateTime now, TimeSpan ttl)
            {
                Expires = now + ttl;
                RefreshAt = new DateTime[] { now + ttl * 0.8, now + ttl * 0.9 };
                Refreshes = 0;
            }
        }
    }
}
