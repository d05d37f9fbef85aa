/*
 * Checks a user's credentials against an LDAP directory and reads attributes of that user's
 * account. LoginGetInfo starts a background worker that runs doWork, and it returns before the
 * lookup is done. doWork connects, binds with the given credentials, reads defaultNamingContext
 * from the root entry, then searches below it for a User with the matching samaccountname. Errors
 * are reported through the reserved keys "$error_user$" and "$error$" in the result dictionary.
 * The completion handler turns those keys into an error code for the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Novell.Directory.Ldap;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using SimpleLog;
using PixDefault;
using Torrario.Utilities;

namespace LDAPManager {
    public class LDAPmgr {

        public LDAPmgr() {
        }

        #region Static methods
        /// <summary>
        /// Accepts the server certificate only when there are no policy errors. Any error is logged
        /// and the TLS connection is rejected.
        /// </summary>
        public static bool MySSLHandler(
           System.Object sender,
           X509Certificate certificate,
           X509Chain chain,
           SslPolicyErrors certificateErrors) {
            if (certificateErrors == SslPolicyErrors.None)
                return true;

            Log.Error("LDAPManager: Certificate error: {0}" , certificateErrors.ToString());
            return false;
        }

        /// <summary>
        /// Merges every returned entry into one dictionary, so a later entry overwrites an earlier
        /// one's attributes of the same name. A multi-valued attribute keeps only its StringValue.
        /// An entry whose Next() throws is logged and skipped.
        /// </summary>
        private static Dictionary<string,string> getAttributes(ILdapSearchResults lsc) {
            Dictionary<string,string> result = new Dictionary<string, string>();

            while (lsc.HasMore() ) {
                LdapEntry nextEntry = null;
                try {
                    nextEntry = lsc.Next();
                }
                catch(LdapException e) {
                    Log.Debug("LDAPManager: getAttributes, LDAPExp: " + e.LdapErrorMessage);
                    continue;
                }

                Console.WriteLine("\n" + nextEntry.Dn);
                LdapAttributeSet attributeSet = nextEntry.GetAttributeSet();
                System.Collections.IEnumerator ienum = attributeSet.GetEnumerator();
                while(ienum.MoveNext()) {
                    LdapAttribute attribute = (LdapAttribute)ienum.Current;
                    string attributeName = attribute.Name;
                    string attributeVal = attribute.StringValue;

                    // A raw objectGUID is binary and does not read as text, so it is turned into a
                    // Guid string. The length test matters because Guid(byte[]) requires exactly
                    // 16 bytes.
                    if ( attribute.ByteValue.Length == 16 && attribute.Name.Equals("objectGUID") ) {
                        byte[] data = new byte[attribute.ByteValue.Length];
                        for ( int index=0; index<data.Length; index++) {
                            data[index] = attribute.ByteValue[index];
                        }
                        result[attribute.Name] = new Guid(data).ToString();
                    }
                    else {
                        result[attribute.Name] = attribute.StringValue;
                    }

                    Console.WriteLine( attributeName + "value:" + attributeVal);
                }
            }
            return result;
        }

        /// <summary>
        /// Escapes filter metacharacters as a backslash plus two hex digits, so "a*b" becomes
        /// "a\2ab". The backslash is escaped as well, so input cannot inject its own escapes or
        /// wildcards.
        /// </summary>
        private static string escapeFilterValue(string value) {
            StringBuilder sb = new StringBuilder();
            foreach (char c in value) {
                switch (c) {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Returns the attributes of the matched user, or a dictionary holding an error key. It
        /// does not throw for LDAP or general failures.
        /// </summary>
        private Dictionary<string,string> doWork(string method, string server, int port, string userName, string password, List<string> attr) {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // Secure or Non-secure
            bool ldaps = method.ToUpper().Equals("LDAPS") ? true : false;

            LdapConnectionOptions options;
            if ( ldaps  ) {
                options = new LdapConnectionOptions().ConfigureRemoteCertificateValidationCallback(MySSLHandler).UseSsl();
            }
            else {
                options = new LdapConnectionOptions().ConfigureRemoteCertificateValidationCallback(MySSLHandler);
            }

            LdapConnection lc = new LdapConnection(options);

            string basedn = string.Empty;

            string[] adSearchAttr = {"defaultNamingContext"};
            string sam = userName;

            // Trim to username of UPN or Domain\Username
            if (userName.IndexOf('@') > 0) {
                // Only the search filter uses the short name; Bind still gets the full userName.
                // "x@y" becomes "x" and "d\x" becomes "x". Because the test is > 0, a leading '@'
                // or '\' is left untrimmed.
                sam = userName.Substring(0, userName.IndexOf('@'));
            }
            else if (userName.IndexOf('\\') > 0) {
                sam = userName.Substring(userName.IndexOf('\\') + 1);
            }

            string lsf = "(&(objectClass=User)(samaccountname=" + escapeFilterValue(sam) + "))";


            try {
                Log.Info("LDAPManager: Connecting to: {0}:{1}, secure: {2}",server,port,ldaps);
                lc.SecureSocketLayer = ldaps ? true : false; 
                lc.Connect(server, port);
                // An empty password could make the bind unauthenticated, which some servers
                // accept. It is refused here, and the finally block still disconnects.
                if ( string.IsNullOrEmpty(password) ) {
                    result["$error_user$"] = "Password is required";
                    return result;
                }
                lc.Bind(userName, password);

                // An empty base DN with base scope reads the server's root entry, where the
                // directory publishes defaultNamingContext.
                var rs = lc.Search(basedn,LdapConnection.ScopeBase,"(ObjectClass=*)",adSearchAttr,false);
                result = getAttributes(rs);

                // If the root entry lacks this attribute, the lookup throws KeyNotFoundException,
                // and the general catch turns it into "$error$".
                string baseNamingContext = result["defaultNamingContext"];

                rs = lc.Search(baseNamingContext, LdapConnection.ScopeSub, lsf, attr.ToArray(), false);

                // This replaces the naming-context result. If no user matches, the dictionary is
                // empty with no error key, and the caller gets EC_OK.
                result = getAttributes(rs);
            }
            catch ( LdapException le ) {
                Log.Error("LDAPManager: LDAPExp, failed to get user: {0}, error: {1}", userName, le.Message);
                // Codes from ServerDown upward (connection and client-side failures) count as
                // server errors. Lower codes such as invalid credentials count as user errors.
                if ( le.ResultCode >= LdapException.ServerDown ) {
                    result["$error$"] = le.Message;
                }
                else {
                    result["$error_user$"] = le.Message;
                }
            }
            catch ( Exception e ) {
                Log.Error("LDAPManager: failed to get user: {0}, error: {1}", userName, e.Message);
                // Keeps any error key set earlier instead of overwriting it.
                if ( !result.ContainsKey("$error_user$") && !result.ContainsKey("$error$")) {
                    result["$error$"] = e.Message;
                }
            }
            finally {
                lc.Disconnect();
            }

            return result;
        }

        /// <summary>
        /// EC_OK here only means the lookup was started. The outcome arrives later through taskCB
        /// with the same taskID. A null callback is refused, because results would otherwise be
        /// lost.
        /// </summary>
        public DefaultValues.ErrorCodes LoginGetInfo(string taskID, string method, string server, int port, string userName, string password, List<string> attr, Func<string, DefaultValues.ErrorCodes, Dictionary<string, string>, bool> taskCB) {
            if ( taskCB == null ) {
                return DefaultValues.ErrorCodes.EC_InternalError;
            }

            Log.Info("LDAPManager(info) Testing User credentials {0}",userName);

            PixBackgroundWorker bw = new PixBackgroundWorker(null);
            bw.DoWork += (sender , eventArgs) => {
                eventArgs.Result = doWork(method , server , port , userName , password , attr);
            };

            bw.RunWorkerCompleted += ( sender , e) => {
                // An exception that escapes doWork reaches the callback as EC_InternalError with
                // an empty dictionary.
                if ( e.Error != null ) {
                    Log.Error("LDAPManager(info) exited with an Exception" , e.Error);
                    taskCB.Invoke(taskID , DefaultValues.ErrorCodes.EC_InternalError , new Dictionary<string,string>());
                    return;
                }

                DefaultValues.ErrorCodes errc = DefaultValues.ErrorCodes.EC_OK;
                Dictionary<string , string> result = (Dictionary<string , string>) e.Result;
                if ( result.ContainsKey("$error_user$") ) {
                    errc = DefaultValues.ErrorCodes.EC_BadUserNamePassword;
                }
                else if ( result.ContainsKey("$error$")) {
                    // A server-side or unexpected failure is reported as EC_LdapSearchNoResults.
                    errc = DefaultValues.ErrorCodes.EC_LdapSearchNoResults;
                }

                taskCB.Invoke(taskID , errc , result);
            };

            bw.RunWorkerAsync();
            return DefaultValues.ErrorCodes.EC_OK;
        }

    }
}
