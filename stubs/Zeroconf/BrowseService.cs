// Small replacement of Mono.Zeroconf (Bonjour provider), written from its callers in
// WinPlatformSupport/src/BonjourZeroConf.cs, over Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Mono.Zeroconf.Providers.Bonjour
{
    /// <summary>
    /// A service instance found by a ServiceBrowser on one interface. HostEntry, Port and
    /// TxtRecord are filled by a resolve.
    /// </summary>
    public class BrowseService
    {
        private static readonly TimeSpan ResolveTime = TimeSpan.FromSeconds(8);

        private readonly DomainName instance;
        private readonly AddressProtocol addressProtocol;

        internal BrowseService(DomainName instance, uint networkInterface, AddressProtocol addressProtocol)
        {
            this.instance = instance;
            this.addressProtocol = addressProtocol;
            Name = instance.Labels[0];
            FullName = Zeroconf.Escape(instance);
            NetworkInterface = networkInterface;
            TxtRecord = new TxtRecord();
        }

        /// <summary>
        /// The instance name as announced, unescaped ("My Printer").
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The escaped full name ("My\032Printer._ipp._tcp.local.").
        /// </summary>
        public string FullName { get; }

        public uint NetworkInterface { get; }

        /// <summary>
        /// HostName is the SRV target without its trailing dot; AddressList has the A and/or
        /// AAAA addresses of that host, as the browse's AddressProtocol asks.
        /// </summary>
        public IPHostEntry HostEntry { get; private set; }

        public ushort Port { get; private set; }

        public TxtRecord TxtRecord { get; private set; }

        public event EventHandler<ServiceResolvedEventArgs> Resolved;

        /// <summary>
        /// Looks up SRV, TXT and the target's addresses, from records already heard or by asking
        /// (again after 1, 2 and 4 seconds). Resolved is raised before the task ends; the task
        /// ends after 8 seconds without it when the service does not answer.
        /// </summary>
        public Task ResolveInTask()
        {
            return Task.Run(Resolve);
        }

        private void Resolve()
        {
            AutoResetEvent heard = new AutoResetEvent(false);
            Action<Message, uint> onAnswer = (m, i) => heard.Set();
            Zeroconf.AnswerReceived += onAnswer;
            try
            {
                DateTime end = DateTime.UtcNow + ResolveTime;
                DateTime nextQuery = DateTime.UtcNow;
                TimeSpan wait = TimeSpan.FromSeconds(1);
                while (DateTime.UtcNow < end)
                {
                    SRVRecord srv;
                    if (TryComplete(out srv))
                    {
                        Resolved?.Invoke(this, new ServiceResolvedEventArgs(this));
                        return;
                    }
                    DateTime now = DateTime.UtcNow;
                    if (now >= nextQuery)
                    {
                        SendQuery(srv);
                        nextQuery = now + wait;
                        wait += wait;
                    }
                    DateTime until = nextQuery < end ? nextQuery : end;
                    if (until > now)
                    {
                        heard.WaitOne(until - now);
                    }
                }
            }
            finally
            {
                Zeroconf.AnswerReceived -= onAnswer;
            }
        }

        private bool TryComplete(out SRVRecord srv)
        {
            srv = Zeroconf.Lookup(instance, DnsType.SRV).OfType<SRVRecord>().FirstOrDefault();
            if (srv == null)
            {
                return false;
            }
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (DnsType type in AddressTypes())
            {
                addresses.AddRange(Zeroconf.Lookup(srv.Target, type).OfType<AddressRecord>().Select(a => a.Address));
            }
            if (addresses.Count == 0)
            {
                return false;
            }
            Utf8TxtRecord txt = Zeroconf.Lookup(instance, DnsType.TXT).OfType<Utf8TxtRecord>().FirstOrDefault();

            HostEntry = new IPHostEntry
            {
                HostName = string.Join(".", srv.Target.Labels),
                AddressList = addresses.Distinct().ToArray(),
                Aliases = new string[0]
            };
            Port = srv.Port;
            TxtRecord = txt == null ? new TxtRecord() : TxtRecord.FromStrings(txt.Strings);
            return true;
        }

        private void SendQuery(SRVRecord srv)
        {
            Message query = new Message();
            query.Questions.Add(new Question { Name = instance, Type = DnsType.SRV, Class = DnsClass.IN });
            query.Questions.Add(new Question { Name = instance, Type = DnsType.TXT, Class = DnsClass.IN });
            if (srv != null)
            {
                foreach (DnsType type in AddressTypes())
                {
                    query.Questions.Add(new Question { Name = srv.Target, Type = type, Class = DnsClass.IN });
                }
            }
            try
            {
                Zeroconf.SendQuery(query);
            }
            catch (Exception)
            {
                // No interface to send on right now; the next try asks again.
            }
        }

        private DnsType[] AddressTypes()
        {
            switch (addressProtocol)
            {
                case AddressProtocol.IPv4:
                    return new DnsType[] { DnsType.A };
                case AddressProtocol.IPv6:
                    return new DnsType[] { DnsType.AAAA };
                default:
                    return new DnsType[] { DnsType.A, DnsType.AAAA };
            }
        }
    }
}
