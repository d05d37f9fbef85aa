using ConfigurationUtils;
using HalClient;
using HalClient.Net.Parser;
using PixDefault;
using ServerCommunication;
using SimpleLog;
using System;
using System.Linq;
using System.Net;

namespace LookupUser
{
    public class findUser
    {

        /// <summary>
        /// Refreshes the UserInfo data 
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static UserInformation.UserInfo updateUser( string username, string url)
        {
            UserInformation.UserInfo tmpUserInfo = null;
            // An empty body yields null, which the caller treats as "keep the cached profile".
            string respJSON = ServerComm.srvComm(url, false, true, username, string.Empty, true, "GET", null, ServerComm.patchContent.PATCH_UNSPECIFIED, false, false).JSON;
            if (!string.IsNullOrEmpty(respJSON))
            {
                tmpUserInfo = UserInfoUtil.formatUserInfoFromServer(respJSON, username);
            }
            return tmpUserInfo;
        }

        /// <summary>
        /// Look up a user and store its information in the UserInfo structure
        /// </summary>
        /// <param name="username">Username to lookup</param>
        /// <returns>UserInfo struct with content or null</returns>
        public static UserInformation.UserInfo getUserInfo(string username)
        {
            ServerComm.srvResponse response = null;
            string jsonData = string.Empty;
            
            

            // Read before contacting the server so it can serve as the fallback.
            UserInformation.UserInfo userInfo = UserInfoUtil.getUserInfo(username);

            response = ServerComm.srvComm(DefaultValues.ConfigURL, false, true, username, string.Empty, true, "GET", null, ServerComm.patchContent.PATCH_UNSPECIFIED, false, false);
           


            // A non-empty body with any status other than 404 is still parsed as a HAL resource
            // below.
            if (response.StatusCode == HttpStatusCode.NotFound || string.IsNullOrEmpty(response.JSON))
            {
                // Only a 500 reply falls back to the cache; a 404 or empty body without that
                // status logs a warning and returns null.
                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    if (userInfo != null && !string.IsNullOrEmpty(userInfo.Uri))
                    {
                        // If we get a internal server error and we have a valid userURI in the user-cfg.json file, go into offline mode (return cached information from local store)
                        return userInfo;
                    }
                }
                else
                {
                    Log.Warning("GetUserInfo: Failed to get userinfo of '{0}', StatusCode = {1}", username, response.StatusCode.ToString());
                }
                return null;
            }

            jsonData = response.JSON;

            string mutableUrl = string.Empty;
            var root = new HalJsonParser().ParseResource(jsonData);
            if (root != null && root.Links != null)
            {
                // Without a "px:currentuser" link the cached profile, if any, is kept and written
                // back unchanged.
                if (root.Links.ContainsKey("px:currentuser"))
                {
                    // Only the first link under this relation is followed.
                    mutableUrl = root.Links["px:currentuser"].First().Href.ToString();
                }
            }

            // Use the returned userData if the URL is not empty
            if (!string.IsNullOrEmpty(mutableUrl))
            {
                // Refresh response
                UserInformation.UserInfo updatedUserInfo = updateUser(username, mutableUrl);
                // A failed or empty refresh keeps the cached profile rather than discarding it.
                if (updatedUserInfo != null)
                {
                    userInfo = updatedUserInfo;
                }
            }

            // Make sure userInfo is not null
            if (userInfo != null)
            {
                // The result is written back to the local store, so the next 500 can be answered
                // from it.
                UserInfoUtil.setUserInfo(username, userInfo);
                return userInfo;
            }
            else
            {
                // Reached only when the server gave a usable reply but neither the cache nor the
                // refresh produced a profile.
                Log.Error("GetUserInfo: Not able to get data from server");
                return null;
            }
        }
    }
}
