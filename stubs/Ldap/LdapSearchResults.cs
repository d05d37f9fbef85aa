// Small replacement of Novell.Directory.Ldap, written from its callers in this repository
// (LDAPManager) over System.DirectoryServices.Protocols; only what they call is here.
using System;
using System.Collections.Generic;
using Sdsp = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    /// <summary>The results of one search, read one by one.</summary>
    public interface ILdapSearchResults
    {
        bool HasMore();

        /// <summary>
        /// The next entry. A search reference (referral) and a non-zero final result of the
        /// search come out as an LdapException instead; reading goes on after it.
        /// </summary>
        LdapEntry Next();
    }

    internal class LdapSearchResults : ILdapSearchResults
    {
        // Each item is an LdapEntry or an LdapException to throw from Next().
        private readonly Queue<object> items = new Queue<object>();

        internal LdapSearchResults(Sdsp.SearchResponse response, Sdsp.DirectoryResponse failure)
        {
            if (response != null)
            {
                foreach (Sdsp.SearchResultEntry entry in response.Entries)
                {
                    items.Enqueue(new LdapEntry(entry));
                }
                foreach (Sdsp.SearchResultReference reference in response.References)
                {
                    string urls = string.Join(" ", Array.ConvertAll(reference.Reference, u => u.ToString()));
                    items.Enqueue(new LdapException((int)Sdsp.ResultCode.Referral, "Referral: " + urls, urls));
                }
            }
            if (failure != null)
            {
                items.Enqueue(new LdapException((int)failure.ResultCode, failure.ResultCode.ToString(), failure.ErrorMessage));
            }
        }

        public bool HasMore()
        {
            return items.Count > 0;
        }

        public LdapEntry Next()
        {
            object item = items.Dequeue();
            LdapException failure = item as LdapException;
            if (failure != null)
            {
                throw failure;
            }
            return (LdapEntry)item;
        }
    }
}
