using System;
using System.Linq;
using System.Net;
using System.Threading;
using CloudStandIn;
using CloudStatusManagement;
using LookupUser;
using PixAuthenticationHandler;
using PixDefault;
using ServerCommunication;
using Xunit;

namespace Tests
{
    public class CloudLinkTests : IClassFixture<CloudFixture>
    {
        private readonly CloudFixture fixture;
        private CloudStandIn.CloudStandIn cloud { get { return fixture.Cloud; } }

        public CloudLinkTests(CloudFixture fixture)
        {
            this.fixture = fixture;
            CloudFixture.PointAt(cloud);
        }

        private string login(string userName)
        {
            User user = new User() { Id = "u-" + userName, Name = userName, Email = userName + "@example.com" };
            fixture.SignIn(user);
            return user.Id;
        }

        [Fact]
        public void LoginCodeIsExchangedExpiredTokenRefreshedAndClientTokenFetched()
        {
            login("alice");
            string at = PixAuthHandler.GetAT(PixAuthHandler.Auth.USER_TOKEN, "alice");
            Assert.False(string.IsNullOrEmpty(at));
            Assert.False(string.IsNullOrEmpty(PixAuthHandler.GetRT(PixAuthHandler.Auth.USER_TOKEN, "alice")));

            fixture.SignInWorkstation("ws-1");
            Assert.False(string.IsNullOrEmpty(PixAuthHandler.GetAT(PixAuthHandler.Auth.CLIENT_TOKEN, null)));
            // The argument-free GetRT returns the client token's refresh token.
            Assert.Equal(PixAuthHandler.GetRT(PixAuthHandler.Auth.CLIENT_TOKEN, null), PixAuthHandler.GetRT());

            // The cloud expires the token: 401 clears it, the refresh token gives a new one and the
            // call is sent once more.
            cloud.ExpireAccessTokens();
            // After expiry, this one call must see 401, refresh the token and be sent again.
            ServerComm.srvResponse rsp = ServerComm.srvComm(DefaultValues.ConfigURL, false, true, "alice", string.Empty, true, "GET");
            Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
            Assert.NotEqual(at, PixAuthHandler.GetAT(PixAuthHandler.Auth.USER_TOKEN, "alice"));
            // Exactly one refresh_token grant reached /oauth/token, so the refresh ran once.
            Assert.Single(cloud.RequestsTo("/oauth/token"), r => r.Body.Contains("grant_type=refresh_token"));
            // The last two /configuration requests are the rejected first attempt and the
            // successful retry.
            Assert.Equal(new[] { 401, 200 }, cloud.RequestsTo("/configuration").Select(r => r.Status).TakeLast(2));
        }

        [Fact]
        public void CurrentUserIsLookedUp()
        {
            string id = login("bob");
            UserInformation.UserInfo info = findUser.getUserInfo("bob");
            Assert.Equal(cloud.UserUrl(id), info.Uri);
            Assert.Equal(info.Uri, ConfigurationUtils.UserInfoUtil.getUserInfo("bob").Uri);

            // A user without tokens cannot be looked up
            Assert.Null(findUser.getUserInfo("nobody"));
        }

        [Fact]
        public void CloudStatusFileSwitchesTheClientOffline()
        {
            lock (cloud.Sync)
            {
                cloud.CloudStatus["prod"].Offline = true;
                cloud.CloudStatus["prod"].TenantIds.Add(cloud.Tenant.Id);
            }
            CloudStatusManager manager = new CloudStatusManager(new CloudStatusReader(), 5000, 0);
            DefaultValues.CloudStatusProvider = manager;
            try
            {
                manager.Start();
                // The client goes offline because the prod status lists this tenant.
                Assert.True(DefaultValues.GetForceOfflineNoWait());

                lock (cloud.Sync)
                {
                    cloud.CloudStatus["prod"].TenantIds.Clear();
                    cloud.CloudStatus["prod"].TenantIds.Add("another-tenant");
                }
                // A wait may be answered by the signal of the download before, so ask until the new file is read
                Assert.True(SpinWait.SpinUntil(() => !manager.GetForceOfflineWaitWhileStale(), 10000));
                Assert.False(DefaultValues.GetForceOfflineNoWait());
            }
            finally
            {
                manager.Stop();
                DefaultValues.CloudStatusProvider = null;
                lock (cloud.Sync)
                {
                    cloud.CloudStatus["prod"].Offline = false;
                    cloud.CloudStatus["prod"].TenantIds.Clear();
                }
            }
        }

        [Fact]
        public void ThrottledAndFailingServerAnswers()
        {
            login("carol");
            lock (cloud.Sync)
            {
                // The 503 carries a backoff, which the client passes back in backoffMs as 4200.
                cloud.Faults.Add(new Fault() { PathContains = "/configuration", Status = 503, BackoffMs = 4200 });
            }
            ServerComm.srvResponse rsp = ServerComm.srvComm(DefaultValues.ConfigURL, false, true, "carol", string.Empty, true, "GET");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, rsp.StatusCode);
            Assert.Equal(4200, rsp.backoffMs);

            // A 500 makes the client wait for the server: calls fail at once without reaching it
            // until the availability check sees the server again.
            lock (cloud.Sync)
            {
                // The "/api/tenants" path also covers /configuration, which makes the next call
                // fail with 500.
                cloud.Faults.Add(new Fault() { PathContains = "/api/tenants", Status = 500, Count = 2 });
            }
            Assert.Equal(HttpStatusCode.InternalServerError, ServerComm.srvComm(DefaultValues.ConfigURL, false, true, "carol", string.Empty, true, "GET").StatusCode);
            int sent = cloud.RequestsTo("/configuration").Count;
            Assert.Equal(HttpStatusCode.InternalServerError, ServerComm.srvComm(DefaultValues.ConfigURL, false, true, "carol", string.Empty, true, "GET").StatusCode);
            Assert.Equal(sent, cloud.RequestsTo("/configuration").Count);

            // Once the availability check is no longer running, the client sends calls again and
            // the configuration call succeeds.
            Assert.True(SpinWait.SpinUntil(() => !NetworkUtils.serverAvailable.isTestingForServerAvailabilityInProgress(), 30000));
            Assert.Equal(HttpStatusCode.OK, ServerComm.srvComm(DefaultValues.ConfigURL, false, true, "carol", string.Empty, true, "GET").StatusCode);
        }
    }
}
