using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PixDefault;
using SimpleLog;
using UserInformation;

namespace ConfigurationUtils
{
    /// <summary>
    /// The users of this machine as the server last described them, by local user name. Kept in
    /// ConfPath/user-cfg.json, so a user stays known while the server cannot be reached.
    /// </summary>
    public static class UserInfoUtil
    {
        private const string UserFileName = "user-cfg.json";

        private static readonly object syncRoot = new object();

        /// <summary>
        /// Read from disk at first use; local user names compare without case.
        /// </summary>
        private static Dictionary<string, UserInfo> users = null;

        public static UserInfo getUserInfo(string userName)
        {
            if (String.IsNullOrEmpty(userName))
            {
                return null;
            }
            lock (syncRoot)
            {
                UserInfo userInfo;
                return loadUsers().TryGetValue(userName, out userInfo) ? userInfo : null;
            }
        }

        public static void setUserInfo(string userName, UserInfo userInfo)
        {
            if (String.IsNullOrEmpty(userName) || userInfo == null)
            {
                return;
            }
            lock (syncRoot)
            {
                loadUsers()[userName] = userInfo;
                saveUsers();
            }
        }

        public static void forgetUserInfo(string userName)
        {
            if (String.IsNullOrEmpty(userName))
            {
                return;
            }
            lock (syncRoot)
            {
                if (loadUsers().Remove(userName))
                {
                    Log.Debug("UserInfoUtil: User {0} forgotten", userName);
                    saveUsers();
                }
            }
        }

        public static Dictionary<string, UserInfo> getAllUsers()
        {
            lock (syncRoot)
            {
                return new Dictionary<string, UserInfo>(loadUsers(), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The known users among userNames; names without a record are left out.
        /// </summary>
        public static Dictionary<string, UserInfo> getAllUsers(List<string> userNames)
        {
            Dictionary<string, UserInfo> result = new Dictionary<string, UserInfo>(StringComparer.OrdinalIgnoreCase);
            if (userNames == null)
            {
                return result;
            }
            lock (syncRoot)
            {
                Dictionary<string, UserInfo> all = loadUsers();
                foreach (string userName in userNames)
                {
                    UserInfo userInfo;
                    if (!String.IsNullOrEmpty(userName) && all.TryGetValue(userName, out userInfo))
                    {
                        result[userName] = userInfo;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The groups of all known users, each once.
        /// </summary>
        public static List<string> getAllUserGroups()
        {
            List<string> groups = new List<string>();
            lock (syncRoot)
            {
                foreach (UserInfo userInfo in loadUsers().Values)
                {
                    if (userInfo.groups == null)
                    {
                        continue;
                    }
                    foreach (string group in userInfo.groups)
                    {
                        if (!String.IsNullOrEmpty(group) && !groups.Contains(group))
                        {
                            groups.Add(group);
                        }
                    }
                }
            }
            return groups;
        }

        /// <summary>
        /// The first local user name whose cloud user is userUri, or null. userUri may be the
        /// user's URL or only its id (the last segment).
        /// </summary>
        public static string getUserIdByUserUri(string userUri)
        {
            return getUserIdsByUserUri(userUri).FirstOrDefault();
        }

        /// <summary>
        /// Every local user name whose cloud user is userUri (URL or id).
        /// </summary>
        public static List<string> getUserIdsByUserUri(string userUri)
        {
            List<string> result = new List<string>();
            string id = DefaultValues.getResourceID(userUri);
            if (String.IsNullOrEmpty(id))
            {
                return result;
            }
            lock (syncRoot)
            {
                foreach (KeyValuePair<string, UserInfo> user in loadUsers())
                {
                    if (!String.IsNullOrEmpty(user.Value.Uri) && id.Equals(DefaultValues.getResourceID(user.Value.Uri)))
                    {
                        result.Add(user.Key);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the server's user resource into a UserInfo, starting from what is known of
        /// userName so that the settings the server does not send are kept. Uri is the resource's
        /// self link and isAdmin follows the APP_ADMIN_LOGIN permission. Null when the JSON cannot
        /// be read.
        /// </summary>
        public static UserInfo formatUserInfoFromServer(string json, string userName)
        {
            try
            {
                JObject resource = JObject.Parse(json);

                UserInfo known = getUserInfo(userName);
                UserInfo userInfo = (known != null) ? NetworkUtils.InstallerUtilities.DeepClone(known) : new UserInfo();

                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                using (JsonReader reader = resource.CreateReader())
                {
                    serializer.Populate(reader, userInfo);
                }

                string self = getSelfUri(resource);
                if (!String.IsNullOrEmpty(self))
                {
                    userInfo.Uri = self;
                }

                JArray permissions = resource["permissions"] as JArray;
                if (permissions != null)
                {
                    userInfo.isAdmin = permissions.Any(p => UserInfo.Permission.APP_ADMIN_LOGIN.ToString().Equals((string)p));
                }
                if (userInfo.groups == null)
                {
                    userInfo.groups = new List<string>();
                }
                return userInfo;
            }
            catch (Exception e)
            {
                Log.Error("UserInfoUtil: Not able to read user {0}: {1}", userName, e.Message);
                return null;
            }
        }

        /// <summary>
        /// A cloud user changed: every local user of it gets the new data. userName is the (last)
        /// local user updated and userInfoJSON its new UserInfo as JSON, for the UI. False when no
        /// local user belongs to the resource.
        /// </summary>
        public static bool updateUser(string json, out string userName, out string userInfoJSON)
        {
            userName = string.Empty;
            userInfoJSON = string.Empty;
            bool updated = false;

            string uri;
            try
            {
                uri = getSelfUri(JObject.Parse(json));
            }
            catch (Exception e)
            {
                Log.Error("UserInfoUtil: updateUser, not able to read the user: {0}", e.Message);
                return false;
            }

            foreach (string localUser in getUserIdsByUserUri(uri))
            {
                UserInfo userInfo = formatUserInfoFromServer(json, localUser);
                if (userInfo == null)
                {
                    continue;
                }
                setUserInfo(localUser, userInfo);
                userName = localUser;
                userInfoJSON = JsonConvert.SerializeObject(userInfo);
                updated = true;
                Log.Debug("UserInfoUtil: updateUser, user {0} updated", localUser);
            }
            return updated;
        }

        /// <summary>
        /// The HAL self link, else a plain "Uri" member.
        /// </summary>
        private static string getSelfUri(JObject resource)
        {
            string self = (string)resource.SelectToken("_links.self.href");
            if (String.IsNullOrEmpty(self))
            {
                self = (string)resource["Uri"];
            }
            return self;
        }

        /// <summary>
        /// Call with syncRoot held.
        /// </summary>
        private static Dictionary<string, UserInfo> loadUsers()
        {
            if (users != null)
            {
                return users;
            }
            users = new Dictionary<string, UserInfo>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(DefaultValues.ConfPath, UserFileName);
            try
            {
                if (File.Exists(path))
                {
                    Dictionary<string, UserInfo> stored = JsonConvert.DeserializeObject<Dictionary<string, UserInfo>>(File.ReadAllText(path));
                    if (stored != null)
                    {
                        foreach (KeyValuePair<string, UserInfo> user in stored)
                        {
                            if (user.Value != null)
                            {
                                users[user.Key] = user.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("UserInfoUtil: Not able to read {0}: {1}", path, e.Message);
            }
            return users;
        }

        /// <summary>
        /// Call with syncRoot held.
        /// </summary>
        private static void saveUsers()
        {
            string path = Path.Combine(DefaultValues.ConfPath, UserFileName);
            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(users), new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                Log.Error("UserInfoUtil: Not able to write {0}: {1}", path, e.Message);
            }
        }
    }
}
