using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// WinPlatformSupport's BonjourZeroConf (the Windows library, over the Mono.Zeroconf stand-in) on a link of
    /// its own: a network namespace this test makes (unshare -n, as root) with only lo, up, with
    /// multicast and a multicast route, so that mDNS stays on the machine. Two programs run in it
    /// (BonjourHelper): a peer on Makaretu's own responder that publishes a printer as _ipp._tcp
    /// and listens for _universal._sub._ipps._tcp, and the client, which browses and resolves
    /// that printer and registers a queue, then withdraws it.
    /// </summary>
    public class BonjourTests
    {
        private const string PrinterName = "Stand-in Printer";

        private static List<string> lines(string text)
        {
            return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("@@ ")).Select(l => l.Substring(3)).ToList();
        }

        [Fact]
        public void BrowseFindsAnIppPrinterAndRegisterPublishesTheQueue()
        {
            string folder = Directory.CreateTempSubdirectory("bonjour-").FullName;
            string peerOut = Path.Combine(folder, "peer.out");
            string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            string program = typeof(BonjourHelper).Assembly.Location;
            string script = "ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo || exit 97\n"
                + "\"$0\" \"$1\" bonjour-peer \"$2\" 631 > \"$3\" 2>&1 &\n"
                + "peer=$!\n"
                + "\"$0\" \"$1\" bonjour-client \"$2\" \"$3\"\n"
                + "rc=$?\n"
                + "kill $peer 2>/dev/null; wait $peer\n"
                + "exit $rc\n";
            ProcessStartInfo psi = new ProcessStartInfo("unshare") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { "-n", "--", "sh", "-c", script, dotnet, program, PrinterName, peerOut })
            {
                psi.ArgumentList.Add(arg);
            }
            string output;
            string errors;
            using (Process run = Process.Start(psi))
            {
                System.Threading.Tasks.Task<string> stderr = run.StandardError.ReadToEndAsync();
                output = run.StandardOutput.ReadToEndAsync().GetAwaiter().GetResult();
                if (!run.WaitForExit(150000))
                {
                    run.Kill(true);
                }
                errors = stderr.GetAwaiter().GetResult();
                Assert.True(run.ExitCode == 0, "exit " + run.ExitCode + " (unshare needs root): " + errors + output);
            }
            List<string> client = lines(output);
            List<string> peer = lines(File.ReadAllText(peerOut));
            Directory.Delete(folder, true);

            // Only lo is in the namespace
            Assert.Contains("PEER lo", peer);
            Assert.Contains("AVAILABLE True", client);

            // Browse: the peer's _ipp._tcp printer is found and resolved to its host and address
            Assert.Contains("RESOLVED 127.0.0.1", client);
            Assert.Contains(client, l => l.StartsWith("HOST ") && l.EndsWith(".local"));
            Assert.Contains("IPS 127.0.0.1", client);

            // Register: the queue as the other host hears it, an IPPS printer of the _universal
            // subtype pointing at the AirPrint host, with the TXT record of IPP Everywhere
            Assert.Equal("UIDS q-uid-1", client.First(l => l.StartsWith("UIDS ")));
            JObject registered = JObject.Parse(peer.Single(l => l.StartsWith("IPPS ")).Substring(5));
            Assert.Equal("Queue A", (string)registered["instance"]);
            Assert.Equal("airprint.example.com", ((string)registered["target"]).TrimEnd('.'));
            Assert.Equal(443, (int)registered["port"]);
            JObject txt = (JObject)registered["txt"];
            Assert.Equal("t1/r2/q-uid-1", (string)txt["rp"]);
            Assert.Equal("q-uid-1", (string)txt["UUID"]);
            Assert.Equal("Floor 2", (string)txt["note"]);
            Assert.Equal("T", (string)txt["Color"]);
            Assert.Equal("F", (string)txt["Duplex"]);
            Assert.Equal("1.2", (string)txt["TLS"]);

            // Unregister withdraws it with a goodbye
            Assert.Equal("UIDS ", client.Last(l => l.StartsWith("UIDS ")));
            Assert.Contains("GOODBYE Queue\\032A._ipps._tcp.local", peer);
        }
    }
}
