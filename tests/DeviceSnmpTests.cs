using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceManagement;
using Lextm.SharpSnmpLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SNMP rules the device queries of DeviceManagement rest on, against snmpd standing in for a printer:
    /// status and usage reads over v1, v2c and v3 (SHA + AES), the MIB walk, refusal of a wrong
    /// v3 pass phrase, one resend when out of the time window, and a timeout that loses only its
    /// own OID. getDeviceStatus_V2 (PORT printers) and doDeviceMIBWalk ping the printer first,
    /// which this host cannot (the Pinger has sockets on Windows and macOS only); the tests call
    /// what they run after the ping.
    /// </summary>
    public class DeviceSnmpTests : IClassFixture<SnmpdFixture>
    {
        private const int Timeout = 2000;
        private const int Retry = 5;

        private readonly SnmpdFixture snmpd;

        public DeviceSnmpTests(SnmpdFixture _snmpd)
        {
            snmpd = _snmpd;

            // The cloud's SNMP profiles. A profile is V1 or V3 (any other version text is V3),
            // so the v2c profile is the v1 one switched over in memory.
            DeviceManager.StoreSNMP("{\"_embedded\":{\"px:snmpConfigurationResources\":["
                + profile("snmp-v2c", "V1", "public", "", "", "", "", "")
                + "," + profile("snmp-v3", "V3", "", "AUTHPRIV", "SHA", SnmpdFixture.AuthPhrase, "AES", SnmpdFixture.PrivPhrase)
                + "," + profile("snmp-v3-wrong", "V3", "", "AUTHPRIV", "SHA", "not-the-phrase", "AES", SnmpdFixture.PrivPhrase)
                + "]}}");
            DeviceManager.getSNMP("snmp-v2c").version = VersionCode.V2;
        }

        private static string profile(string id, string version, string community, string level, string auth, string authPhrase, string priv, string privPhrase)
        {
            return "{\"name\":\"" + id + "\",\"version\":\"" + version + "\",\"communityName\":\"" + community + "\",\"user\":\"" + SnmpdFixture.V3User
                + "\",\"authenticationLevel\":\"" + level + "\",\"authentication\":\"" + auth + "\",\"authPhrase\":\"" + authPhrase
                + "\",\"privacy\":\"" + priv + "\",\"privacyPhrase\":\"" + privPhrase + "\",\"contextName\":\"\""
                + ",\"_links\":{\"self\":{\"href\":\"http://127.0.0.1/api/tenants/t1/snmpConfigurations/" + id + "\"}}}";
        }

        /// <summary>What getDeviceStatus_V2 runs for a PORT printer once it answers a ping.</summary>
        private Dictionary<string, string> status(string method, string SNMPuid)
        {
            return new DeviceQuery(snmpd.Address, string.Empty, snmpd.Port, Timeout, Retry, SNMPuid).doDeviceQuery(method);
        }

        /// <summary>What doDeviceMIBWalk runs once the printer answers a ping.</summary>
        private Dictionary<string, snmpData> walk(string SNMPuid, string startOid)
        {
            DeviceManager.DeviceManagementParam parm = SNMPuid == null ? DeviceManager.V1 : DeviceManager.getSNMP(SNMPuid);
            return DeviceManager.Walk(parm, snmpd.Address, startOid, "all", snmpd.Port, Timeout, Retry);
        }

        [Theory]
        [InlineData(null)]          // no profile: the v1 "public" default
        [InlineData("snmp-v2c")]
        [InlineData("snmp-v3")]
        public void StatusAndUsageAreReadFromThePrinter(string SNMPuid)
        {
            Dictionary<string, string> data = status("USAGE", SNMPuid);

            Assert.False(data.ContainsKey("$$EXC$$"));
            // hrPrinterStatus idle, hrPrinterDetectedErrorState lowToner as hex
            Assert.Equal("3", data[CollectData.PRINTER_STATUS.ToString()]);
            Assert.Equal("2000", data[CollectData.PRINTER_ERRORS.ToString()]);
            // An unknown sysObjectID is its own vendor: the generic printer MIB reading, supply
            // level * 100 / max capacity per colorant, and prtMarkerLifeCount
            Assert.False(data.ContainsKey(CollectData.PRINTER_VENDOR.ToString()));
            Assert.Equal("80", data[CollectData.MARKER_BLACK.ToString()]);
            Assert.Equal("75", data[CollectData.MARKER_CYAN.ToString()]);
            Assert.Equal("20", data[CollectData.MARKER_MAGENTA.ToString()]);
            Assert.Equal("5", data[CollectData.MARKER_YELLOW.ToString()]);
            Assert.Equal("12345", data[CollectData.TOTAL_SHEETS.ToString()]);
            Assert.Equal("12345", data[CollectData.TOTAL_IMPRESSIONS.ToString()]);
        }

        [Fact]
        public void WrongV3PassPhraseIsRefused()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Dictionary<string, string> data = status("STATUS", "snmp-v3-wrong");
            watch.Stop();

            // The agent answers each request with a wrong-digest report; no value comes through,
            // which getDeviceStatus_V2 reports as ERROR_PRINTER_TEST_NO_RESULT_FROM_PRINTER
            Assert.NotEmpty(data);
            Assert.All(data.Values, v => Assert.Equal(string.Empty, v));
            // ... at once, not by timing out
            Assert.True(watch.ElapsedMilliseconds < Timeout, "took " + watch.ElapsedMilliseconds + " ms");

            Assert.Empty(DeviceManager.Get(DeviceManager.getSNMP("snmp-v3-wrong"), snmpd.Address, "1.3.6.1.2.1.1.1.0", snmpd.Port, Timeout));
            Assert.Equal("SNMP Stand-in Laser 4000", DeviceManager.Get(DeviceManager.getSNMP("snmp-v3"), snmpd.Address, "1.3.6.1.2.1.1.1.0", snmpd.Port, Timeout)["1.3.6.1.2.1.1.1.0"].objString);
        }

        [Theory]
        [InlineData(null)]          // v1 GetNext
        [InlineData("snmp-v3")]     // v3 GetBulk, retryCount as max-repetitions
        public void MibWalkReturnsTheTreeFromTheStartOid(string SNMPuid)
        {
            Dictionary<string, snmpData> data = walk(SNMPuid, "1.3.6.1.2.1.43.11");

            // The walk runs on to the end of the agent's view: the supplies table, then the
            // colorant table; nothing before the start OID
            string[] expected = SnmpdFixture.Values.Keys.Where(k => k.StartsWith("1.3.6.1.2.1.43.11.") || k.StartsWith("1.3.6.1.2.1.43.12.")).ToArray();
            Assert.Equal(expected.OrderBy(k => k), data.Keys.OrderBy(k => k));

            snmpData black = data["1.3.6.1.2.1.43.11.1.1.6.1.1"];
            Assert.Equal("Black Toner", black.objString);
            Assert.Equal(SnmpType.OctetString, black.objType);
            snmpData level = data["1.3.6.1.2.1.43.11.1.1.9.1.2"];
            Assert.Equal(SnmpType.Integer32, level.objType);
            Assert.Equal(450, level.ToInt());
            Assert.Equal(new byte[] { 0x02, 0x02, 0x01, 0xC2 }, level.objBytes);
        }

        [Fact]
        public void TimeoutLosesOnlyItsOwnOid()
        {
            // snmpd answers the slow OID after SlowSeconds and nothing else meanwhile; the OID
            // after it is asked once the slow one has timed out
            int timeout = SnmpdFixture.SlowSeconds * 1000 * 3 / 4;
            List<string> oids = new List<string> { "1.3.6.1.2.1.1.1.0", SnmpdFixture.SlowOid, "1.3.6.1.2.1.25.3.5.1.1.1" };

            Stopwatch watch = Stopwatch.StartNew();
            Dictionary<string, snmpData> data = DeviceManager.Get(DeviceManager.V1, snmpd.Address, oids, snmpd.Port, timeout);
            watch.Stop();

            Assert.Equal(new[] { "1.3.6.1.2.1.1.1.0", "1.3.6.1.2.1.25.3.5.1.1.1" }, data.Keys.OrderBy(k => k));
            Assert.Equal("3", data["1.3.6.1.2.1.25.3.5.1.1.1"].objString);
            Assert.True(watch.ElapsedMilliseconds >= timeout, "took " + watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void V3RequestOutOfTheTimeWindowIsResentOnce()
        {
            // snmpd restarts while it runs the slow OID, so the request after it carries the
            // engine boots of the discovery before; the agent reports notInTimeWindow and the
            // request is resent once with the engine data of that report
            string asked = Path.Combine(snmpd.Folder, "slow.sh.asked");
            File.Delete(asked);
            List<string> oids = new List<string> { SnmpdFixture.SlowOid, "1.3.6.1.2.1.25.3.5.1.1.1" };
            Task<Dictionary<string, snmpData>> get = Task.Run(() => DeviceManager.Get(DeviceManager.getSNMP("snmp-v3"), snmpd.Address, oids, snmpd.Port, 4000));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(asked), 10000));
            snmpd.Restart();

            Dictionary<string, snmpData> data = get.Result;
            Assert.Equal("3", data["1.3.6.1.2.1.25.3.5.1.1.1"].objString);
            // The restarted agent got the request twice: refused as out of its time window, then resent
            Assert.Equal(2, snmpd.Log.Split("Connection from").Length - 1);
        }
    }
}
