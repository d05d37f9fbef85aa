using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using LDAPManager;
using Novell.Directory.Ldap;
using PixDefault;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The LDAP user lookup of LDAPManager (LDAPmgr.LoginGetInfo) against slapd: bind as the user,
    /// read the RootDSE's defaultNamingContext, find the user by sAMAccountName and return the
    /// requested attributes; failures come back as "$error_user$" or "$error$".
    /// </summary>
    public class LdapTests : IClassFixture<SlapdFixture>
    {
        private static readonly List<string> Attrs = new List<string> { "mail", "givenName", "objectGUID" };

        private readonly SlapdFixture slapd;

        public LdapTests(SlapdFixture slapd)
        {
            this.slapd = slapd;
        }

        private class Outcome
        {
            public DefaultValues.ErrorCodes Started;
            public string TaskID;
            public DefaultValues.ErrorCodes Code;
            public Dictionary<string, string> Result;
        }

        private static Outcome Lookup(string method, int port, string user, string password)
        {
            TaskCompletionSource<Outcome> done = new TaskCompletionSource<Outcome>();
            Outcome outcome = new Outcome();
            outcome.Started = new LDAPmgr().LoginGetInfo("task-1", method, "127.0.0.1", port, user, password, Attrs, (taskID, code, result) =>
            {
                outcome.TaskID = taskID;
                outcome.Code = code;
                outcome.Result = result;
                done.SetResult(outcome);
                return true;
            });
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "no callback");
            return outcome;
        }

        [Fact]
        public void LoginGetInfo_RightPassword_ReturnsTheRequestedAttributes()
        {
            Outcome outcome = Lookup("LDAP", slapd.Port, SlapdFixture.UserDn, SlapdFixture.Password);

            Assert.Equal(DefaultValues.ErrorCodes.EC_OK, outcome.Started);
            Assert.Equal("task-1", outcome.TaskID);
            Assert.Equal(DefaultValues.ErrorCodes.EC_OK, outcome.Code);
            Assert.Equal(3, outcome.Result.Count);
            Assert.Equal(SlapdFixture.Mail, outcome.Result["mail"]);
            Assert.Equal(SlapdFixture.GivenName, outcome.Result["givenName"]);
            // The 16 raw bytes of objectGUID come back as a Guid string.
            Assert.Equal("03020100-0504-0706-0809-0a0b0c0d0e0f", outcome.Result["objectGUID"]);
        }

        [Fact]
        public void LoginGetInfo_Failures_ComeBackAsErrorKeys()
        {
            // Wrong password: the server's invalid credentials (49) is a user error.
            Outcome wrong = Lookup("LDAP", slapd.Port, SlapdFixture.UserDn, "wrong");
            Assert.Equal(DefaultValues.ErrorCodes.EC_OK, wrong.Started);
            Assert.Equal(DefaultValues.ErrorCodes.EC_BadUserNamePassword, wrong.Code);
            Assert.True(wrong.Result.ContainsKey("$error_user$"));

            // No password: refused, not taken as an anonymous bind.
            Outcome empty = Lookup("LDAP", slapd.Port, SlapdFixture.UserDn, string.Empty);
            Assert.Equal(DefaultValues.ErrorCodes.EC_BadUserNamePassword, empty.Code);

            // Nothing listens: the server is down, a lookup failure.
            Outcome down = Lookup("LDAP", SlapdFixture.FreePort(), SlapdFixture.UserDn, SlapdFixture.Password);
            Assert.Equal(DefaultValues.ErrorCodes.EC_LdapSearchNoResults, down.Code);
            Assert.True(down.Result.ContainsKey("$error$"));

            // LDAPS to a self-signed certificate: LDAPmgr's handler rejects the chain error.
            Outcome untrusted = Lookup("ldaps", slapd.SslPort, SlapdFixture.UserDn, SlapdFixture.Password);
            Assert.Equal(DefaultValues.ErrorCodes.EC_LdapSearchNoResults, untrusted.Code);
            Assert.True(untrusted.Result.ContainsKey("$error$"));
        }

    }
}
