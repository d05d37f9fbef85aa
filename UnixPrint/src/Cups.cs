using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using NetworkUtils;
using PrinterInformation;
using SimpleLog;

namespace UnixPrint
{
    /// <summary>
    /// CUPS on macOS: its command line tools (lpstat, lpoptions, ...) and the queue PPDs.
    /// </summary>
    public static class Cups
    {
        private const string PPDPath = "/etc/cups/ppd";

        // Device URI schemes that address a device on the network (usb, file, smb shares do not)
        private static readonly string[] NetworkSchemes = { "socket", "ipp", "ipps", "http", "https", "lpd", "dnssd", "mdns" };

        /// <summary>
        /// The CUPS name of a Torrario queue: "signId_resId", with the characters CUPS refuses in
        /// queue names (blanks, controls, / \ # ? ' ") made '_', at most 127 characters.
        /// </summary>
        public static string makeCupsID(string signId, string resId)
        {
            StringBuilder id = new StringBuilder();
            foreach (char c in string.Format("{0}_{1}", signId, resId))
            {
                bool refused = c <= ' ' || c == 127 || c == '/' || c == '\\' || c == '#' || c == '?' || c == '\'' || c == '"';
                id.Append(refused ? '_' : c);
            }
            return id.Length > 127 ? id.ToString(0, 127) : id.ToString();
        }

        /// <summary>
        /// Runs "cmd args" through /bin/sh, so "~" and quotes work as in a terminal, as the
        /// calling user; returns its standard output.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static string executeCmd(string cmd, string args)
        {
            return run("/bin/sh", "-c", cmd + " " + args);
        }

        /// <summary>
        /// The lines of the queue's PPD; empty when the queue has none or it cannot be read.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static string[] getCupsPPD(string cupsID)
        {
            string path = Path.Combine(PPDPath, cupsID + ".ppd");
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception ex)
            {
                Log.Error("Cups: PPD {0} not read, ex: {1}", path, ex.Message);
                return new string[0];
            }
        }

        /// <summary>
        /// Every CUPS queue: name, device URI (portName), the device's address (for network URIs),
        /// location, PPD lines, and whether it prints to this client's local IPP server.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public static List<PrinterDetails> getCupsPrinters()
        {
            List<PrinterDetails> printers = new List<PrinterDetails>();
            Dictionary<string, string> locations = getLocations();

            // "device for NAME: URI"
            foreach (string line in run("lpstat", "-v").Split('\n'))
            {
                const string prefix = "device for ";
                int colon = line.IndexOf(": ", StringComparison.Ordinal);
                if (!line.StartsWith(prefix) || colon < prefix.Length)
                {
                    continue;
                }
                PrinterDetails prt = new PrinterDetails();
                prt.name = line.Substring(prefix.Length, colon - prefix.Length);
                prt.portName = line.Substring(colon + 2).Trim();
                prt.ipAddress = uriAddress(prt.portName);
                prt.isTorrarioQueue = isTorrarioURI(prt.portName);
                prt.location = locations.ContainsKey(prt.name) ? locations[prt.name] : string.Empty;
                prt.ppd = getCupsPPD(prt.name);
                printers.Add(prt);
                Log.Debug("Cups: Queue {0}, uri: {1}, Torrario: {2}", prt.name, prt.portName, prt.isTorrarioQueue);
            }
            return printers;
        }

        /// <summary>
        /// Queue name to location, from "lpstat -l -p": a "printer NAME ..." line, then indented
        /// lines such as "Location: ...".
        /// </summary>
        private static Dictionary<string, string> getLocations()
        {
            Dictionary<string, string> locations = new Dictionary<string, string>();
            string current = null;
            foreach (string line in run("lpstat", "-l", "-p").Split('\n'))
            {
                string text = line.Trim();
                if (line.StartsWith("printer "))
                {
                    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    current = words.Length > 1 ? words[1] : null;
                }
                else if (current != null && text.StartsWith("Location:"))
                {
                    locations[current] = text.Substring("Location:".Length).Trim();
                }
            }
            return locations;
        }

        /// <summary>
        /// The host of a network device URI (IP, host name or Bonjour service name); null for
        /// local devices.
        /// </summary>
        private static NetworkAddress uriAddress(string uri)
        {
            int start = uri.IndexOf("://", StringComparison.Ordinal);
            if (start < 0 || Array.IndexOf(NetworkSchemes, uri.Substring(0, start).ToLowerInvariant()) < 0)
            {
                return null;
            }
            string host = hostPart(uri.Substring(start + 3));
            return string.IsNullOrEmpty(host) ? null : NetworkAddress.Parse(host);
        }

        /// <summary>
        /// The host of "[user@]host[:port][/path][?query]", without brackets for IPv6.
        /// </summary>
        private static string hostPart(string authority)
        {
            int end = authority.IndexOfAny(new char[] { '/', '?' });
            string host = end >= 0 ? authority.Substring(0, end) : authority;
            host = host.Substring(host.LastIndexOf('@') + 1);
            if (host.StartsWith("["))
            {
                int close = host.IndexOf(']');
                return close > 0 ? host.Substring(1, close - 1) : host;
            }
            int colon = host.IndexOf(':');
            return colon >= 0 ? host.Substring(0, colon) : host;
        }

        /// <summary>
        /// Torrario queues print to this client's web server: scheme://localhost:port/ipp/signId/resId.
        /// </summary>
        private static bool isTorrarioURI(string uri)
        {
            int start = uri.IndexOf("://", StringComparison.Ordinal);
            if (start < 0)
            {
                return false;
            }
            string[] parts = uri.Substring(start + 3).Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4 || parts[1] != "ipp")
            {
                return false;
            }
            string host = hostPart(parts[0]);
            return host == "localhost" || host == "127.0.0.1" || host == "::1";
        }

        /// <summary>
        /// Runs a program with C locale messages (lpstat output is parsed) and returns its
        /// standard output; empty when it cannot start.
        /// </summary>
        private static string run(string fileName, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.Environment["LC_ALL"] = "C";
            try
            {
                using (Process process = Process.Start(info))
                {
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        Log.Debug("Cups: {0} {1}, cc: {2}, {3}", fileName, string.Join(" ", args), process.ExitCode, error.Result);
                    }
                    return output;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cups: {0} {1} failed, ex: {2}", fileName, string.Join(" ", args), ex.Message);
                return string.Empty;
            }
        }
    }
}
