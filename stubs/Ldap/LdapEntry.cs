// Small replacement of Novell.Directory.Ldap, written from its callers in this repository
// (LDAPManager) over System.DirectoryServices.Protocols; only what they call is here.
using System;
using System.Collections.Generic;
using System.Text;
using Sdsp = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    /// <summary>One entry of a search result.</summary>
    public class LdapEntry
    {
        private readonly LdapAttributeSet attributes = new LdapAttributeSet();

        public string Dn { get; }

        internal LdapEntry(Sdsp.SearchResultEntry entry)
        {
            Dn = entry.DistinguishedName;
            // Values, not the keys: the collection keys are lower-cased, the attribute names
            // keep the server's spelling.
            foreach (Sdsp.DirectoryAttribute attribute in entry.Attributes.Values)
            {
                attributes.Add(new LdapAttribute(attribute));
            }
        }

        public LdapAttributeSet GetAttributeSet()
        {
            return attributes;
        }
    }

    /// <summary>The attributes of an entry; enumerating it yields LdapAttribute objects.</summary>
    public class LdapAttributeSet
    {
        private readonly List<LdapAttribute> attributes = new List<LdapAttribute>();

        internal void Add(LdapAttribute attribute)
        {
            attributes.Add(attribute);
        }

        public IEnumerator<LdapAttribute> GetEnumerator()
        {
            return attributes.GetEnumerator();
        }
    }

    /// <summary>An attribute with its raw values.</summary>
    public class LdapAttribute
    {
        private readonly List<byte[]> values = new List<byte[]>();

        public string Name { get; }

        /// <summary>The first value as UTF-8 text, or null when there is none.</summary>
        public string StringValue
        {
            get { return values.Count > 0 ? Encoding.UTF8.GetString(values[0]) : null; }
        }

        /// <summary>The first value as raw bytes, or null when there is none.</summary>
        public byte[] ByteValue
        {
            get { return values.Count > 0 ? values[0] : null; }
        }

        internal LdapAttribute(Sdsp.DirectoryAttribute attribute)
        {
            Name = attribute.Name;
            foreach (object value in attribute.GetValues(typeof(byte[])))
            {
                values.Add((byte[])value);
            }
        }
    }
}
