using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PixAuthenticationComm;
using PixDefault;
using SimpleLog;

namespace PixAuthenticationHandler
{
    /// <summary>
    /// Access and refresh tokens of the users (by local user name) and of the workstation (the
    /// client token). Refresh tokens are kept, encrypted with the tenant id, in ConfPath so a
    /// restarted service needs no new login; access tokens live in memory until they expire.
    /// </summary>
    public class PixAuthHandler
    {
        public enum Auth
        {
            USER_TOKEN,
            CLIENT_TOKEN,
            /// <summary>The client token when the workstation has one, else any user's token</summary>
            AUTO,
            user = USER_TOKEN,
            client = CLIENT_TOKEN,
            Default = USER_TOKEN,
            PIXSERVER = CLIENT_TOKEN
        }

        private class Token
        {
            public string AT = string.Empty;
            public DateTime expires = DateTime.MaxValue;
            public string RT = string.Empty;
        }

        private class StoredTokens
        {
            public string client = string.Empty;
            public Dictionary<string, string> users = new Dictionary<string, string>();
        }

        private static readonly object sync = new object();
        private static Token clientToken = null;
        private static Dictionary<string, Token> userTokens = null;

        /// <summary>
        /// An access token counts as expired this long before the server's expiry.
        /// </summary>
        private static readonly TimeSpan expiryMargin = TimeSpan.FromSeconds(60);

        private static string storePath
        {
            get { return Path.Combine(DefaultValues.ConfPath, "Tokens.dat"); }
        }

        public static string GetAT(Auth ID, string userName)
        {
            return GetAT(ID, userName, false);
        }

        /// <summary>
        /// The valid access token, or an empty string. With refresh, an expired or missing access
        /// token is first renewed from the refresh token (no login prompt).
        /// </summary>
        public static string GetAT(Auth ID, string userName, bool refresh)
        {
            string at = getValidAT(ID, userName);
            if (string.IsNullOrEmpty(at) && refresh)
            {
                AuthenticationComm.TestCredentials(ID, userName);
                at = getValidAT(ID, userName);
            }
            return at;
        }

        public static void SetAT(Auth ID, string token, int expiresIn)
        {
            SetAT(ID, token, expiresIn, null);
        }

        /// <summary>
        /// expiresIn in seconds; 0 or less means the server gave no expiry, so the token is used
        /// until the server refuses it.
        /// </summary>
        public static void SetAT(Auth ID, string token, int expiresIn, string userName)
        {
            lock (sync)
            {
                Token t = getToken(ID, userName, true);
                if (t == null)
                {
                    return;
                }
                t.AT = token ?? string.Empty;
                t.expires = expiresIn > 0 ? DateTime.Now.AddSeconds(expiresIn) - expiryMargin : DateTime.MaxValue;
            }
        }

        /// <summary>
        /// The workstation's refresh token.
        /// </summary>
        public static string GetRT()
        {
            return GetRT(Auth.CLIENT_TOKEN, null);
        }

        public static string GetRT(Auth ID, string userName)
        {
            lock (sync)
            {
                Token t = getToken(ID, userName, false);
                return t == null ? string.Empty : t.RT;
            }
        }

        public static void SetRT(Auth ID, string token)
        {
            SetRT(ID, token, null);
        }

        public static void SetRT(Auth ID, string token, string userName)
        {
            lock (sync)
            {
                Token t = getToken(ID, userName, true);
                if (t == null)
                {
                    return;
                }
                t.RT = token ?? string.Empty;
                writeStore();
            }
        }

        /// <summary>
        /// The name of a user holding a valid access token, or an empty string.
        /// </summary>
        public static string getAnyUserAT()
        {
            lock (sync)
            {
                loadStore();
                foreach (KeyValuePair<string, Token> u in userTokens)
                {
                    if (isValid(u.Value))
                    {
                        return u.Key;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The refresh token of any user, and that user's name; empty strings when no user has one.
        /// </summary>
        public static string getAnyUserRT(out string userName)
        {
            userName = string.Empty;
            lock (sync)
            {
                loadStore();
                foreach (KeyValuePair<string, Token> u in userTokens)
                {
                    if (!string.IsNullOrEmpty(u.Value.RT))
                    {
                        userName = u.Key;
                        return u.Value.RT;
                    }
                }
            }
            return string.Empty;
        }

        public static void forgetUserTokens(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return;
            }
            lock (sync)
            {
                loadStore();
                if (userTokens.Remove(userName))
                {
                    Log.Info("PixAuthHandler: Tokens of user {0} removed", userName);
                    writeStore();
                }
            }
        }

        private static string getValidAT(Auth ID, string userName)
        {
            lock (sync)
            {
                Token t = getToken(ID, userName, false);
                return isValid(t) ? t.AT : string.Empty;
            }
        }

        private static bool isValid(Token t)
        {
            return t != null && !string.IsNullOrEmpty(t.AT) && DateTime.Now < t.expires;
        }

        /// <summary>
        /// The token record of a kind; AUTO is the client token once the workstation has a
        /// refresh token, else the named user's (or any user's) token. Called with sync held.
        /// </summary>
        private static Token getToken(Auth ID, string userName, bool create)
        {
            loadStore();
            if (ID == Auth.AUTO)
            {
                if (!string.IsNullOrEmpty(clientToken.RT) || isValid(clientToken))
                {
                    return clientToken;
                }
                if (string.IsNullOrEmpty(userName))
                {
                    userName = userTokens.FirstOrDefault(u => isValid(u.Value) || !string.IsNullOrEmpty(u.Value.RT)).Key;
                }
                ID = Auth.USER_TOKEN;
            }
            if (ID == Auth.CLIENT_TOKEN)
            {
                return clientToken;
            }
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }
            Token t;
            if (!userTokens.TryGetValue(userName, out t) && create)
            {
                t = new Token();
                userTokens[userName] = t;
            }
            return t;
        }

        private static void loadStore()
        {
            if (userTokens != null)
            {
                return;
            }
            clientToken = new Token();
            userTokens = new Dictionary<string, Token>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (DefaultValues.ConfPath != null && File.Exists(storePath))
                {
                    string json = PixSimpleCrypt.SimpleCrypt.SimpleDecryptWithPassword(File.ReadAllText(storePath), DefaultValues.TenantID);
                    StoredTokens stored = json == null ? null : JsonConvert.DeserializeObject<StoredTokens>(json);
                    if (stored != null)
                    {
                        clientToken.RT = stored.client ?? string.Empty;
                        foreach (KeyValuePair<string, string> u in stored.users)
                        {
                            userTokens[u.Key] = new Token() { RT = u.Value };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("PixAuthHandler: Not able to read the stored tokens: {0}", e.Message);
            }
        }

        private static void writeStore()
        {
            if (DefaultValues.ConfPath == null)
            {
                return;
            }
            try
            {
                StoredTokens stored = new StoredTokens() { client = clientToken.RT };
                foreach (KeyValuePair<string, Token> u in userTokens)
                {
                    if (!string.IsNullOrEmpty(u.Value.RT))
                    {
                        stored.users[u.Key] = u.Value.RT;
                    }
                }
                File.WriteAllText(storePath, PixSimpleCrypt.SimpleCrypt.SimpleEncryptWithPassword(JsonConvert.SerializeObject(stored), DefaultValues.TenantID));
            }
            catch (Exception e)
            {
                Log.Error("PixAuthHandler: Not able to store the tokens: {0}", e.Message);
            }
        }
    }
}
