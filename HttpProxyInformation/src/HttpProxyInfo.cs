using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using PixDefault;

namespace HttpProxyInformation
{
    /// <summary>
    /// This class describes the credentials of a HTTP proxy.
    /// </summary>
    public class HttpProxyCredential
    {
        /// <summary>
        /// Gets or sets the domain name of the Proxy-Account
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the username of the Proxy-Account
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password of the Proxy-Account
        /// </summary>
        public string Password { get; set; }

        public HttpProxyCredential()
        {
            Domain = string.Empty;
            UserName = string.Empty;
            Password = string.Empty;
        }
    }

    /// <summary>
    /// This class describes a HTTP proxy.
    /// </summary>
    public class HttpProxyInfo
    {
        /// <summary>
        /// Gets or sets the HTTP proxy server URL (including port).
        /// </summary>
        public string ProxyServerUrl { get; set; }

        /// <summary>
        /// Gets or sets the flag, if default credentials of the current user are used.
        /// </summary>
        public bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// Gets or sets the flag, if the HTTP proxy is only used if the host is not on the same network (or in the same domain if connected by intranet).
        /// </summary>
        public bool BypassProxyOnLocal { get; set; }

        /// <summary>
        /// Gets or sets the HTTP proxy account, if required. Set UseDefaultCredentials to false to enable this.
        /// </summary>
        public HttpProxyCredential CustomCredential { get; set; }

        /// <summary>
        /// Gets or sets the list of URLs that don't require the use of the HTTP proxy server
        /// </summary>
        public string[] BypassList { get; set; }

        public HttpProxyInfo()
        {
            ProxyServerUrl = string.Empty;
            UseDefaultCredentials = true;
            BypassProxyOnLocal = true;
            CustomCredential = new HttpProxyCredential();
            BypassList = new string[0];
        }
    }

    public class HttpProxyInfoUtils
    {
        static HttpProxyInfo proxyInfo = null;
        static object proxyInfoLock = new object();

        /// <summary>
        ///  This method will set the http proxy settings for all connections made from GWC. This overwrites any settings for the user executing the GWC or from system wide user proxy settings.
        /// </summary>
        /// <param name="proxyInfo">The proxy settings will used for all further connections. Set to null to remove stored proxy settings.</param>
        public static void SetHttpProxyInfo(HttpProxyInfo proxyInfo)
        {
            try
            {
                DefaultValues.setEncryptedHttpProxyConfig(PixSimpleCrypt.SimpleCrypt.SimpleEncryptWithPassword(JsonConvert.SerializeObject(proxyInfo), DefaultValues.TenantID));
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("HttpProxyInfoUtils: Failed to serialize, encrypt and store the proxy config. Exception:", e);
                DefaultValues.setEncryptedHttpProxyConfig(string.Empty);
            }

            lock (proxyInfoLock)
            {
                HttpProxyInfoUtils.proxyInfo = null;
            }
        }


        static void InitializeProxyInfo()
        {
            // Test, if configured
            if (proxyInfo == null)
            {
                try
                {
                    var encryptedConfig = DefaultValues.getEncryptedHttpProxyConfig();
                    if (string.IsNullOrEmpty(encryptedConfig))
                    {
                        proxyInfo = new HttpProxyInfo();
                    }
                    else
                    {
                        var jsonProxyInfo = PixSimpleCrypt.SimpleCrypt.SimpleDecryptWithPassword(encryptedConfig, DefaultValues.TenantID);
                        proxyInfo = JsonConvert.DeserializeObject<HttpProxyInfo>(jsonProxyInfo) ?? new HttpProxyInfo();
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("HttpProxyInfoUtils: Failed to decrypt and deserialize the proxy config. Exception:", e);
                    proxyInfo = new HttpProxyInfo();
                }

                if (string.IsNullOrEmpty(proxyInfo.ProxyServerUrl))
                {
                    SimpleLog.Log.Info("HttpProxyInfoUtils: HTTP proxy will not be used");
                }
                else
                {
                    SimpleLog.Log.Info("HttpProxyInfoUtils: Using HTTP proxy '{0}'", proxyInfo.ProxyServerUrl);
                }
            }
        }


        static WebProxy CreateWebProxyByProxyInfo(HttpProxyInfo proxyInfo)
        {
            var webProxy = new WebProxy
            {
                Address = new Uri(proxyInfo.ProxyServerUrl),
                BypassProxyOnLocal = proxyInfo.BypassProxyOnLocal,
                UseDefaultCredentials = proxyInfo.UseDefaultCredentials,
                BypassList = proxyInfo.BypassList ?? new string[0],
            };

            if (!proxyInfo.UseDefaultCredentials)
            {
                webProxy.Credentials = new NetworkCredential(
                    proxyInfo.CustomCredential.UserName,
                    proxyInfo.CustomCredential.Password,
                    proxyInfo.CustomCredential.Domain);
            }
            return webProxy;
        }


        /// <summary>
        /// Configures the SocketsHttpHandler for usage of the HTTP proxy if configured.
        /// </summary>
        /// <param name="httpHandler">The SocketsHttpHandler.</param>
        public static void ConfigureHttpHandler(SocketsHttpHandler httpHandler)
        {
            lock (proxyInfoLock)
            {
                InitializeProxyInfo();

                try
                {
                    if (!string.IsNullOrEmpty(proxyInfo.ProxyServerUrl))
                    {
                        httpHandler.Proxy = CreateWebProxyByProxyInfo(proxyInfo);
                        httpHandler.UseProxy = true;
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("HttpProxyInfoUtils: Failed set proxy for HttpHandler. Exception:", e);
                }
            }
        }


        /// <summary>
        /// Configures the ClientWebSocketOptions for usage of the HTTP proxy if configured.
        /// </summary>
        /// <param name="options">The ClientWebSocketOptions.</param>
        public static void ConfigureClientWebSocketOptions(ClientWebSocketOptions options)
        {
            lock (proxyInfoLock)
            {
                InitializeProxyInfo();

                try
                {
                    if (!string.IsNullOrEmpty(proxyInfo.ProxyServerUrl))
                    {
                        options.Proxy = CreateWebProxyByProxyInfo(proxyInfo);
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("HttpProxyInfoUtils: Failed set proxy for ClientWebSocketOptions. Exception:", e);
                }
            }
        }


        /// <summary>
        /// Checks, if a custom HTTP proxy is configured.
        /// </summary>
        /// <returns>Returns true, if a HTTP proxy is configured.</returns> 
        public static bool IsCustomProxyConfigured()
        {
            lock (proxyInfoLock)
            {
                InitializeProxyInfo();

                try
                {
                    if (string.IsNullOrEmpty(proxyInfo.ProxyServerUrl))
                    {
                        return false;
                    }

                    return true;
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("HttpProxyInfoUtils: Failed query proxy settings. Exception:", e);
                }

                return false;
            }
        }
    }
}
