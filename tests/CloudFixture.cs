// Test helper around the cloud stand-in for tests and local runs: starts a CloudStandIn on
// 127.0.0.1 and points the client's DefaultValues URLs and ports at it.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using CloudStandIn;
using PixAuthenticationHandler;
using PixDefault;
using Newtonsoft.Json.Linq;
using ServerCommunication;
using WSConfigurationInfo;
using WSManagement;

namespace Tests
{
    /// <summary>
    /// Starts a cloud stand-in on a free port, points every DefaultValues URL and port at it
    /// (same paths as the real cloud) and gives the client a fresh root folder. Use it as an
    /// xunit class fixture or in a using block; Dispose stops the stand-in.
    /// </summary>
    public class CloudFixture : IDisposable
    {
        public CloudStandIn.CloudStandIn Cloud { get; }

        /// <summary>The client's root data folder (ConfPath, JobPath, ... below it).</summary>
        public string RootPath { get; }

        public CloudFixture()
        {
            Cloud = new CloudStandIn.CloudStandIn();
            Cloud.Start();
            // Tokens issued by the stand-in of another test class are unknown to this one
            string userName;
            while (!string.IsNullOrEmpty(PixAuthHandler.getAnyUserRT(out userName)) || !string.IsNullOrEmpty(userName = PixAuthHandler.getAnyUserAT()))
            {
                PixAuthHandler.forgetUserTokens(userName);
            }
            PixAuthHandler.SetRT(PixAuthHandler.Auth.CLIENT_TOKEN, string.Empty);
            PixAuthHandler.SetAT(PixAuthHandler.Auth.CLIENT_TOKEN, string.Empty, -1);
            PointAt(Cloud);
            RootPath = Directory.CreateTempSubdirectory("cloud-standin-").FullName;
            DefaultValues.SetRootPath(RootPath);
        }

        /// <summary>The DefaultValues the client derives from ServerURL, for the stand-in's port and tenant.</summary>
        public static void PointAt(CloudStandIn.CloudStandIn cloud)
        {
            string host = "http://127.0.0.1:" + cloud.Port.ToString();
            DefaultValues.TenantID = cloud.Tenant.Id;
            DefaultValues.ApiServer = "127.0.0.1:" + cloud.Port.ToString();
            DefaultValues.ServerPort = cloud.Port.ToString();
            DefaultValues.authPort = cloud.Port.ToString();
            DefaultValues.ServerURL = "http://127.0.0.1:{0}/api/tenants/{1}";
            DefaultValues.TokenURL = "http://127.0.0.1:{0}/oauth/token";
            DefaultValues.ClientAuthURL = "http://127.0.0.1:{0}/oauth/clienttoken";
            DefaultValues.AuthOnBehalf = host + "/api/tenants/{0}/oauth/token";
            DefaultValues.AuthSucces = host + "/{0}/loginsuccess";
            DefaultValues.CloudStatusRootUrl = host + "/cloudstatus";

            string tenantUrl = String.Format(DefaultValues.ServerURL, DefaultValues.ServerPort, DefaultValues.TenantID);
            DefaultValues.ConfigURL = tenantUrl + "/configuration";
            DefaultValues.PrinterURL = tenantUrl + "/printers";
            DefaultValues.WSURL = tenantUrl + "/workstations";
            DefaultValues.CertURL = tenantUrl + "/certificates";
            DefaultValues.ScanURL = tenantUrl + "/scans";
            DefaultValues.ScanErrorURL = tenantUrl + "/scans/errors";
            DefaultValues.SoftwareDownloadURL = tenantUrl + "/software";
        }

        /// <summary>
        /// A user of the stand-in (added when new), signed in with an authorization code as the
        /// OAuth callback does.
        /// </summary>
        public void SignIn(User user)
        {
            lock (Cloud.Sync)
            {
                if (!Cloud.Users.Exists(u => u.Id == user.Id))
                {
                    Cloud.Users.Add(user);
                }
            }
            string redirect = "https://localhost:21340/oauth/authorize";
            HttpStatusCode status = ServerComm.srvGetToken(Cloud.IssueAuthorizationCode(user.Id, redirect), redirect, false, PixAuthHandler.Auth.USER_TOKEN, user.Name);
            if (status != HttpStatusCode.OK)
            {
                throw new InvalidOperationException("sign-in of " + user.Name + ": " + status);
            }
        }

        /// <summary>
        /// This machine's workstation at the stand-in (added when new), with its client token.
        /// </summary>
        public void SignInWorkstation(string wsId)
        {
            lock (Cloud.Sync)
            {
                if (!Cloud.Workstations.Exists(w => w.Id == wsId))
                {
                    Workstation ws = new Workstation() { Id = wsId };
                    ws.Data["name"] = Environment.MachineName;
                    Cloud.Workstations.Add(ws);
                }
            }
            UseWorkstation(Cloud.WorkstationUrl(wsId));
            HttpStatusCode status = ServerComm.srvGetClientRF();
            if (status != HttpStatusCode.OK)
            {
                throw new InvalidOperationException("client token: " + status);
            }
        }

        /// <summary>
        /// The workstation id that the registry holds on Windows and macOS. This machine has no
        /// registry, so it is put where WSConfigInfo keeps what it read from it.
        /// </summary>
        public static void UseWorkstation(string wsUrl)
        {
            setWSConfigInfo("_wsId", wsUrl);
            setWSConfigInfo("_wsUId", DefaultValues.getResourceID(wsUrl));
        }

        private static void setWSConfigInfo(string field, object value)
        {
            typeof(WSConfigInfo).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        /// <summary>The host part WSManager needs (WinPlatformSupport's is the Windows one).</summary>
        private class TestWorkstation : IWSManagerPlatformSpecific
        {
            public void GetWorkstationInfo(out WSData.WSType wsType, out WSData.PowerState powerState)
            {
                wsType = WSData.WSType.ProofingStation;
                powerState = WSData.PowerState.PluggedIn;
            }
        }

        /// <summary>
        /// Before CommProcess.Start: the client at this stand-in and this root, free local ports
        /// and the host part of WSManager.
        /// </summary>
        public void PrepareService()
        {
            PointAt(Cloud);
            DefaultValues.SetRootPath(RootPath);
            DefaultValues.IppPrintPort = SlapdFixture.FreePort();
            DefaultValues.WebServerSecurePort = SlapdFixture.FreePort();
            DefaultValues.pipePort = SlapdFixture.FreePort();
            WSManager.PlatformSpecificImplementation = new TestWorkstation();
        }

        /// <summary>
        /// A workstation whose adapter has its gateway (127.0.0.1) in a network of its own; call
        /// inside a lock of Cloud.Sync.
        /// </summary>
        public void AddOfficeWorkstation(string wsId, string networkId)
        {
            Workstation ws = new Workstation() { Id = wsId, StateToken = "state-" + wsId };
            ws.Data = JObject.Parse("{\"name\": \"" + Environment.MachineName + "\", \"networking\": {\"adapters\": [{\"mac\": \"AABBCCDDEEFF\", \"gateway\": {\"ip\": \"127.0.0.1\", \"mac\": \"001122334455\"}}]}}");
            Cloud.Workstations.Add(ws);
            Network office = new Network() { Id = networkId, Name = "office" };
            office.Gateways.Add(new Gateway() { ip = "127.0.0.1", mac = "001122334455" });
            Cloud.Networks.Add(office);
        }

        public static bool Until(Func<bool> condition, int ms = 30000)
        {
            return SpinWait.SpinUntil(() => { try { return condition(); } catch (Exception) { return false; } }, ms);
        }

        public static string ServiceLog()
        {
            using (FileStream file = new FileStream(Path.Combine(DefaultValues.LogPath, "Service.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return new StreamReader(file).ReadToEnd();
            }
        }

        /// <summary>
        /// Stops the stand-in; the root folder stays, as the client's temp folder is fixed below
        /// the first root it used in this process.
        /// </summary>
        public void Dispose()
        {
            Cloud.Stop();
        }
    }
}
