// Test helper: the printer's SNMP agent for tests is Debian's snmpd (apt-get install -y snmpd),
// started on 127.0.0.1 with a config of its own that sets the printer's values.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Starts snmpd in the foreground on a free UDP port of 127.0.0.1, with its config file, data
    /// directory and log under a temp folder (no system service). It answers community "public"
    /// (v1/v2c) and a v3 user (SHA + AES, authPriv), both restricted to the printer's subtrees.
    /// The printer values are set with override lines; one OID (SlowOid) answers only after
    /// SlowSeconds. Dispose stops snmpd and removes the folder.
    /// </summary>
    public class SnmpdFixture : IDisposable
    {
        public const string Community = "public";
        public const string V3User = "printer-v3";
        public const string AuthPhrase = "auth-phrase-1";
        public const string PrivPhrase = "priv-phrase-1";
        public const string SysObjectId = "1.3.6.1.4.1.424242.1";
        public const string SlowOid = "1.3.6.1.4.1.424242.9.1.0";
        public const int SlowSeconds = 2;

        /// <summary>The printer's values by OID, as override lines give them: (type, value).</summary>
        public static readonly SortedDictionary<string, (string type, string value)> Values = new SortedDictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            // hrDeviceDescr.1, hrPrinterStatus.1 (3 = idle), hrPrinterDetectedErrorState.1 (lowToner)
            { "1.3.6.1.2.1.25.3.2.1.3.1", ("octet_str", "\"SNMP Stand-in Laser 4000\"") },
            { "1.3.6.1.2.1.25.3.5.1.1.1", ("integer", "3") },
            { "1.3.6.1.2.1.25.3.5.1.2.1", ("octet_str", "0x2000") },
            // prtMarkerLifeCount.1.1
            { "1.3.6.1.2.1.43.10.2.1.4.1.1", ("counter", "12345") },
            // prtMarkerSupplies rows 1-4: colorant index, type (3 = toner), description, max capacity, level
            { "1.3.6.1.2.1.43.11.1.1.3.1.1", ("integer", "1") },
            { "1.3.6.1.2.1.43.11.1.1.3.1.2", ("integer", "2") },
            { "1.3.6.1.2.1.43.11.1.1.3.1.3", ("integer", "3") },
            { "1.3.6.1.2.1.43.11.1.1.3.1.4", ("integer", "4") },
            { "1.3.6.1.2.1.43.11.1.1.5.1.1", ("integer", "3") },
            { "1.3.6.1.2.1.43.11.1.1.5.1.2", ("integer", "3") },
            { "1.3.6.1.2.1.43.11.1.1.5.1.3", ("integer", "3") },
            { "1.3.6.1.2.1.43.11.1.1.5.1.4", ("integer", "3") },
            { "1.3.6.1.2.1.43.11.1.1.6.1.1", ("octet_str", "\"Black Toner\"") },
            { "1.3.6.1.2.1.43.11.1.1.6.1.2", ("octet_str", "\"Cyan Toner\"") },
            { "1.3.6.1.2.1.43.11.1.1.6.1.3", ("octet_str", "\"Magenta Toner\"") },
            { "1.3.6.1.2.1.43.11.1.1.6.1.4", ("octet_str", "\"Yellow Toner\"") },
            { "1.3.6.1.2.1.43.11.1.1.8.1.1", ("integer", "1000") },
            { "1.3.6.1.2.1.43.11.1.1.8.1.2", ("integer", "600") },
            { "1.3.6.1.2.1.43.11.1.1.8.1.3", ("integer", "500") },
            { "1.3.6.1.2.1.43.11.1.1.8.1.4", ("integer", "200") },
            { "1.3.6.1.2.1.43.11.1.1.9.1.1", ("integer", "800") },
            { "1.3.6.1.2.1.43.11.1.1.9.1.2", ("integer", "450") },
            { "1.3.6.1.2.1.43.11.1.1.9.1.3", ("integer", "100") },
            { "1.3.6.1.2.1.43.11.1.1.9.1.4", ("integer", "10") },
            // prtMarkerColorantValue.1.1-4
            { "1.3.6.1.2.1.43.12.1.1.4.1.1", ("octet_str", "\"black\"") },
            { "1.3.6.1.2.1.43.12.1.1.4.1.2", ("octet_str", "\"cyan\"") },
            { "1.3.6.1.2.1.43.12.1.1.4.1.3", ("octet_str", "\"magenta\"") },
            { "1.3.6.1.2.1.43.12.1.1.4.1.4", ("octet_str", "\"yellow\"") },
        };

        private Process snmpd;

        public string Folder { get; }
        public int Port { get; }

        public SnmpdFixture()
        {
            Folder = Directory.CreateTempSubdirectory("snmpd-").FullName;
            Directory.CreateDirectory(Path.Combine(Folder, "data"));
            Port = freeUdpPort();

            // The slow OID: snmpd runs pass programs synchronously, so it answers nothing else
            // meanwhile. GetNext gets no answer from it, so walks pass over it.
            string slow = Path.Combine(Folder, "slow.sh");
            File.WriteAllText(slow, "#!/bin/sh\nif [ \"$1\" = \"-g\" ]; then\n  : > \"$0.asked\"\n  sleep " + SlowSeconds + "\n  if [ \"$2\" = \"." + SlowOid + "\" ]; then echo \"$2\"; echo integer; echo 7; fi\nfi\n");
            File.SetUnixFileMode(slow, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            StringBuilder conf = new StringBuilder();
            // Also on ::1: status reads of an IPv6 printer go out without the ping
            conf.AppendLine("agentaddress udp:127.0.0.1:" + Port + ",udp6:[::1]:" + Port);
            conf.AppendLine("view printer included .1.3.6.1.2.1.1");
            conf.AppendLine("view printer included .1.3.6.1.2.1.25.3.2.1.3.1");
            conf.AppendLine("view printer included .1.3.6.1.2.1.25.3.5");
            conf.AppendLine("view printer included .1.3.6.1.2.1.43");
            conf.AppendLine("view printer included .1.3.6.1.4.1.424242");
            conf.AppendLine("rocommunity " + Community + " 127.0.0.1 -V printer");
            conf.AppendLine("rocommunity6 " + Community + " ::1 -V printer");
            conf.AppendLine("createUser " + V3User + " SHA " + AuthPhrase + " AES " + PrivPhrase);
            conf.AppendLine("rouser " + V3User + " priv -V printer");
            conf.AppendLine("sysdescr SNMP Stand-in Laser 4000");
            conf.AppendLine("sysobjectid ." + SysObjectId);
            conf.AppendLine("sysname standin-printer");
            foreach (KeyValuePair<string, (string type, string value)> v in Values)
            {
                conf.AppendLine("override ." + v.Key + " " + v.Value.type + " " + v.Value.value);
            }
            conf.AppendLine("pass .1.3.6.1.4.1.424242.9 " + slow);
            File.WriteAllText(Path.Combine(Folder, "snmpd.conf"), conf.ToString());

            start();
        }

        /// <summary>
        /// Starts snmpd and waits for it. Its persistent folder is also its configuration path
        /// (instead of -C), so that it reads back its engine boots and counts them up.
        /// </summary>
        private void start()
        {
            string log = Path.Combine(Folder, "snmpd.log");
            // Each start writes the log anew
            File.Delete(log);
            ProcessStartInfo psi = new ProcessStartInfo("snmpd")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in new[] { "-f", "-c", Path.Combine(Folder, "snmpd.conf"), "-Lf", log, "-p", Path.Combine(Folder, "snmpd.pid"), "--persistentDir=" + Path.Combine(Folder, "data") })
            {
                psi.ArgumentList.Add(arg);
            }
            psi.Environment["SNMPCONFPATH"] = Path.Combine(Folder, "data");
            // No MIB files: the agent needs none, and loading them only fills the log.
            psi.Environment["MIBS"] = string.Empty;
            psi.Environment["MIBDIRS"] = Path.Combine(Folder, "no-mibs");
            snmpd = Process.Start(psi);

            DateTime until = DateTime.UtcNow.AddSeconds(15);
            while (!(File.Exists(log) && File.ReadAllText(log).Contains("NET-SNMP version")))
            {
                if (snmpd.HasExited || DateTime.UtcNow > until)
                {
                    string text = File.Exists(log) ? File.ReadAllText(log) : string.Empty;
                    Dispose();
                    throw new InvalidOperationException("snmpd did not start: " + text);
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A restart of the agent: its engine boots go up, its engine id stays. A pass program
        /// still running holds the port until it ends.
        /// </summary>
        public void Restart()
        {
            snmpd.Kill();
            snmpd.WaitForExit(5000);
            snmpd.Dispose();
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        s.Bind(new IPEndPoint(IPAddress.Loopback, Port));
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 10000);
            start();
        }

        public IPAddress Address
        {
            get { return IPAddress.Loopback; }
        }

        /// <summary>The log so far (connections, errors such as failed decryption).</summary>
        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Folder, "snmpd.log")); }
        }

        private static int freeUdpPort()
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        public void Dispose()
        {
            if (snmpd != null && !snmpd.HasExited)
            {
                snmpd.Kill();
                snmpd.WaitForExit(5000);
            }
            snmpd?.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
