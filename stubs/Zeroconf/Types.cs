// Small replacement of Mono.Zeroconf (Bonjour provider), written from its callers in
// WinPlatformSupport/src/BonjourZeroConf.cs, over Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;

namespace Mono.Zeroconf.Providers.Bonjour
{
    public enum AddressProtocol
    {
        Any,
        IPv4,
        IPv6
    }

    /// <summary>
    /// The values are the DNS-SD error codes.
    /// </summary>
    public enum ServiceErrorCode
    {
        None = 0,
        Unknown = -65537,
        NameConflict = -65548
    }

    public delegate void RegisterServiceEventHandler(object o, RegisterServiceEventArgs args);

    public class RegisterServiceEventArgs : EventArgs
    {
        public RegisterServiceEventArgs(RegisterService service, ServiceErrorCode serviceError)
        {
            Service = service;
            ServiceError = serviceError;
        }

        public RegisterService Service { get; }

        public ServiceErrorCode ServiceError { get; }
    }

    public class ServiceBrowseEventArgs : EventArgs
    {
        public ServiceBrowseEventArgs(BrowseService service)
        {
            Service = service;
        }

        public BrowseService Service { get; }
    }

    public class ServiceResolvedEventArgs : EventArgs
    {
        public ServiceResolvedEventArgs(BrowseService service)
        {
            Service = service;
        }

        public BrowseService Service { get; }
    }

    /// <summary>
    /// The key/value pairs of a DNS-SD TXT record (RFC 6763 section 6). A null value is a key
    /// alone ("key"), an empty value is "key=".
    /// </summary>
    public class TxtRecord
    {
        private readonly List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(string key, string value)
        {
            items.Add(new KeyValuePair<string, string>(key, value));
        }

        internal List<string> ToStrings()
        {
            List<string> strings = new List<string>();
            foreach (KeyValuePair<string, string> item in items)
            {
                strings.Add(item.Value == null ? item.Key : item.Key + "=" + item.Value);
            }
            return strings;
        }

        internal static TxtRecord FromStrings(IEnumerable<string> strings)
        {
            TxtRecord txt = new TxtRecord();
            foreach (string s in strings)
            {
                // A TXT record without data holds one empty string.
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }
                int eq = s.IndexOf('=');
                if (eq < 0)
                {
                    txt.Add(s, null);
                }
                else
                {
                    txt.Add(s.Substring(0, eq), s.Substring(eq + 1));
                }
            }
            return txt;
        }
    }
}
