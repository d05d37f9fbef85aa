// Small replacement of Novell.Directory.Ldap, written from its callers in this repository
// (LDAPManager) over System.DirectoryServices.Protocols; only what they call is here.
using System;

namespace Novell.Directory.Ldap
{
    /// <summary>
    /// An LDAP failure with the result code of the server, or of the client library for
    /// connection and TLS failures (81 and above).
    /// </summary>
    public class LdapException : Exception
    {
        /// <summary>The server can't be reached or the connection broke.</summary>
        public const int ServerDown = 81;

        public int ResultCode { get; }

        /// <summary>The diagnostic message the server sent with the result, or null.</summary>
        public string LdapErrorMessage { get; }

        internal LdapException(int resultCode, string message, string ldapErrorMessage, Exception inner = null)
            : base(message, inner)
        {
            ResultCode = resultCode;
            LdapErrorMessage = ldapErrorMessage;
        }

        internal static LdapException From(System.DirectoryServices.Protocols.LdapException e)
        {
            return new LdapException(e.ErrorCode, e.Message, e.ServerErrorMessage, e);
        }
    }
}
