/*
 * Starts a private dbus-daemon on a Unix socket in a fresh temp folder, waits for its socket file,
 * then picks a free loopback port and starts ippeveprinter with that socket as its system bus
 * address, polling until the port accepts TCP connections. The bus must be up first because the
 * printer's environment names its socket. The printer's stderr is collected in log and put into
 * the exception if the process exits during startup. Dispose kills the printer, then the bus, and
 * deletes the whole temp folder with every received document.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Debian's ippeveprinter as the IPP printer of the tests, on 127.0.0.1 on a free port; it
    /// keeps each document it receives in SpoolDir. It opens a DNS-SD client even with -r off,
    /// which needs a D-Bus system bus: a private one in the temp folder serves.
    /// </summary>
    public class IppEvePrinter : IDisposable
    {
        /// <summary>
        /// Chosen by the probe listener in the constructor; it is only valid once construction has
        /// returned.
        /// </summary>
        public int Port { get; private set; }
        public string SpoolDir { get; private set; }
        /// <summary>
        /// The temp folder that holds the bus socket, the bus config and the spool folder; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string root;
        private readonly Process bus;
        private readonly Process printer;
        /// <summary>
        /// Lines arrive on the process reader thread, so every append takes a lock on the builder
        /// itself.
        /// </summary>
        private readonly StringBuilder log = new StringBuilder();

        public IppEvePrinter()
        {
            // The temp subfolder gets a unique name under the prefix, so two instances never share
            // a socket or a spool folder.
            root = Directory.CreateTempSubdirectory("ippeve-").FullName;
            SpoolDir = Path.Combine(root, "spool");
            Directory.CreateDirectory(SpoolDir);

            string busSocket = Path.Combine(root, "bus");
            // The bus listens only on the socket inside root, and the policy allows any send,
            // eavesdrop and name ownership, so the printer's DNS-SD client can register with no
            // system-wide D-Bus policy.
            File.WriteAllText(Path.Combine(root, "bus.conf"),
                "<!DOCTYPE busconfig PUBLIC \"-//freedesktop//DTD D-Bus Bus Configuration 1.0//EN\" \"http://www.freedesktop.org/standards/dbus/1.0/busconfig.dtd\">\n" +
                "<busconfig><type>session</type><listen>unix:path=" + busSocket + "</listen>" +
                "<policy context=\"default\"><allow send_destination=\"*\" eavesdrop=\"true\"/><allow eavesdrop=\"true\"/><allow own=\"*\"/></policy></busconfig>\n");
            ProcessStartInfo busStart = new ProcessStartInfo("dbus-daemon") { UseShellExecute = false };
            busStart.ArgumentList.Add("--config-file=" + Path.Combine(root, "bus.conf"));
            busStart.ArgumentList.Add("--nofork");
            bus = Process.Start(busStart);
            // Without this wait, ippeveprinter could start before the socket exists and fail to
            // reach the bus.
            waitFor(() => File.Exists(busSocket));

            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped again
            // so that ippeveprinter can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // -n localhost: it listens on 127.0.0.1 and ::1. -k keeps the documents.
            ProcessStartInfo printerStart = new ProcessStartInfo("/usr/sbin/ippeveprinter") { UseShellExecute = false, RedirectStandardError = true };
            printerStart.Environment["DBUS_SYSTEM_BUS_ADDRESS"] = "unix:path=" + busSocket;
            foreach (string arg in new[] { "-r", "off", "-k", "-d", SpoolDir, "-p", Port.ToString(), "-n", "localhost", "-f", "application/octet-stream,application/postscript,application/pdf", "-v", "TestIppPrinter" })
            {
                printerStart.ArgumentList.Add(arg);
            }
            printer = Process.Start(printerStart);
            // The handler is attached before BeginErrorReadLine so no line is lost; the null Data
            // that ends the stream appends only an empty line.
            printer.ErrorDataReceived += (s, e) => { lock (log) { log.AppendLine(e.Data); } };
            printer.BeginErrorReadLine();
            // A successful connect means ready; an exited printer throws at once with its stderr
            // instead of waiting out the 15 s timeout.
            waitFor(() =>
            {
                if (printer.HasExited)
                {
                    throw new InvalidOperationException("ippeveprinter ended: " + log);
                }
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, Port);
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Calls ready straight away, then every 100 ms, for at most 15 s; any exception thrown by
        /// ready propagates as is. The timeout message is the same whether the bus or the printer
        /// is being waited for.
        /// </summary>
        private static void waitFor(Func<bool> ready)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!ready())
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(15))
                {
                    throw new TimeoutException("ippeveprinter did not start");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The printer goes first because it is the bus's client; WaitForExit ensures neither
            // process still holds files in root when it is deleted.
            foreach (Process p in new[] { printer, bus })
            {
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
                p.Dispose();
            }
            Directory.Delete(root, true);
        }
    }
}
