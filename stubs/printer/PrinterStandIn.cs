// Printer stand-in for tests and local runs: a device the client prints to. It listens on
// 127.0.0.1 for RAW (port 9100 style: the whole connection is the job) and LPR (RFC 1179
// "receive a printer job" with control and data files), and keeps every job it received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrinterStandIn
{
    public class ReceivedJob
    {
        /// <summary>"RAW" or "LPR"</summary>
        public string Protocol;
        /// <summary>LPR: the queue named in the receive-job command</summary>
        public string Queue;
        /// <summary>LPR: the control file</summary>
        public string ControlFile;
        /// <summary>The document</summary>
        public byte[] Data;
    }

    public class PrinterStandIn : IDisposable
    {
        public readonly List<ReceivedJob> Jobs = new List<ReceivedJob>();
        public int RawPort { get; private set; }
        public int LprPort { get; private set; }

        private readonly List<TcpListener> listeners = new List<TcpListener>();

        /// <summary>
        /// Starts both listeners; port 0 takes a free port.
        /// </summary>
        public void Start(int rawPort = 0, int lprPort = 0)
        {
            RawPort = listen(rawPort, receiveRaw);
            LprPort = listen(lprPort, receiveLpr);
        }

        public void Stop()
        {
            foreach (TcpListener listener in listeners)
            {
                listener.Stop();
            }
            listeners.Clear();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Waits until count jobs arrived, at most timeoutMs.
        /// </summary>
        public bool WaitForJobs(int count, int timeoutMs)
        {
            return SpinWait.SpinUntil(() => { lock (Jobs) { return Jobs.Count >= count; } }, timeoutMs);
        }

        private int listen(int port, Action<NetworkStream> receive)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listeners.Add(listener);
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() =>
                        {
                            using (client)
                            using (NetworkStream stream = client.GetStream())
                            {
                                try
                                {
                                    receive(stream);
                                }
                                catch (IOException)
                                {
                                }
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stopped
                }
            }) { IsBackground = true };
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void receiveRaw(NetworkStream stream)
        {
            MemoryStream data = new MemoryStream();
            stream.CopyTo(data);
            add(new ReceivedJob() { Protocol = "RAW", Data = data.ToArray() });
        }

        /// <summary>
        /// 02 queue LF, then subcommands 02 (control file) and 03 (data file), each
        /// "count name LF" followed by count bytes and a zero byte; every step is acknowledged
        /// with a zero byte.
        /// </summary>
        private void receiveLpr(NetworkStream stream)
        {
            ReceivedJob job = new ReceivedJob() { Protocol = "LPR" };
            string command = readLine(stream);
            if (command == null || command[0] != '\x02')
            {
                return;
            }
            job.Queue = command.Substring(1);
            stream.WriteByte(0);

            string sub;
            while ((sub = readLine(stream)) != null)
            {
                string[] parts = sub.Substring(1).Split(' ');
                int count = Int32.Parse(parts[0]);
                stream.WriteByte(0);
                byte[] content = new byte[count];
                stream.ReadExactly(content, 0, count);
                stream.ReadByte();
                stream.WriteByte(0);
                if (sub[0] == '\x02')
                {
                    job.ControlFile = Encoding.ASCII.GetString(content);
                }
                else if (sub[0] == '\x03')
                {
                    job.Data = content;
                }
                if (job.ControlFile != null && job.Data != null)
                {
                    add(job);
                    return;
                }
            }
        }

        private static string readLine(NetworkStream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    return line.ToString();
                }
                line.Append((char)b);
            }
            return null;
        }

        private void add(ReceivedJob job)
        {
            lock (Jobs)
            {
                Jobs.Add(job);
            }
        }
    }
}
