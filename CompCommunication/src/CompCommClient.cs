/*
 * Keeps one TLS connection from this client to a server and exchanges framed messages over it.
 * Connect retries the TCP connection, wraps it in an SslStream checked by
 * ValidateServerCertificate, then sends the user name, session and SID as internal frames, in that
 * order, before setting connected. Each frame starts with a 4-byte length that counts the bytes
 * after it, then a 4-byte command id, then the payload; SendMessage and Read carry application
 * commands inside UserData frames. The client, networkStream and connected fields are shared
 * state: a failed read or send closes and nulls them, so Connect must run again before further
 * traffic.
 */
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using SimpleLog;
using PixDefault;
using WSConfigurationInfo;

using NetworkUtils;
using Newtonsoft.Json;
using System.Security.Principal;

// Client side implementation of COMP_COMM


namespace CompCommunication
{
    public class CompCommClient
    {
        /// <summary>
        /// Set only at the end of a successful Connect; cleared by disConnect and by any failed
        /// Read or send.
        /// </summary>
        private bool connected;
        private TcpClient client;
        /// <summary>
        /// Wraps the TcpClient's stream with leaveInnerStreamOpen false, so closing it also closes
        /// the socket stream; null means no usable connection.
        /// </summary>
        private SslStream networkStream;
        private int serverPort;

        /// <summary>
        /// Assigned only after login succeeds, so log lines written during a first Connect show an
        /// empty name and port 0.
        /// </summary>
        private string serverName = string.Empty;


        public CompCommClient()
        {
        }


        public bool Connected()
        {
            return connected;
        }

        /// <summary>
        /// Accepts a certificate with no policy errors. If chain errors are flagged, it also
        /// accepts one whose subject contains CompCommHeader.subject or this machine's name
        /// (case-insensitive), or whose chain holds an element matching the configured root
        /// thumbprint. Any other error combination without the chain flag, such as a name mismatch
        /// alone, is rejected.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Log.Debug("Client: Certificate OK");
                return true;
            }

            // The bitwise test passes even when other error flags are set alongside chain errors.
            if ( (sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors)== SslPolicyErrors.RemoteCertificateChainErrors) { 

                // verify if certificate subject is CompCommHeader.subject
                if ( certificate.Subject.Contains(CompCommHeader.subject) || certificate.Subject.ToLower().Contains(System.Environment.MachineName.ToLower()))
                {
                    Log.Debug("Client: Certificate OK (Chain)");
                    return true;
                }

                string rootHash = WSConfigurationInfo.WSConfigInfo.WSRootCertHash;
                if (!string.IsNullOrEmpty(rootHash))
                {
                    foreach (var elem in chain.ChainElements)
                    {
                        // The final argument makes the thumbprint comparison ignore case.
                        if (string.Compare(elem.Certificate.Thumbprint, rootHash, true) == 0)
                        {
                            Log.Debug("Client: Certificate OK (Same Root)");
                            return true;
                        }
                    }
                }
            }
            Log.Debug("Client: Certificate error: {0}", sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Returns true only after TCP connect, TLS authentication and all three login frames
        /// succeed. At least one attempt is always made: each failure increments retryCount, and
        /// the loop stops once it reaches retry, so retry 3 gives three attempts and retry 0 or
        /// less gives one.
        /// </summary>
        public bool Connect(string server, int port, int retry, int timeout)
        {
            int retryCount = 0;
            Stopwatch sw = new Stopwatch();
            Log.Debug("CompCommClient[{0}:{1}]: Client connect", server, port);

            while (true)
            {
                connected = false;
                sw.Start();
                try
                {

                    // for some reasons, MacOS still stops trying to connect
                    // at the 20s timeout, even with non-blocking code
                    // using a simple "blocking" code
                    if (OperatingSystem.IsMacOS())
                    {
                        // On macOS the blocking constructor is used, so timeout does not limit the
                        // attempt itself and only paces the waits between retries.
                        client = new TcpClient(server, port);
                    }
                    else {
                        client = new TcpClient();
                        // Shared with the completion callback so it can see whether the waiting
                        // thread gave up.
                        TcpClientConnectionState cs = new TcpClientConnectionState { Client = client, Success = true };
                        // The callback closes the socket when the connect failed or when the wait
                        // below already timed out, so a late completion does not leave a stray
                        // open socket.
                        var result = client.BeginConnect(server, port, delegate (IAsyncResult arParam)
                        {
                            TcpClientConnectionState State = (TcpClientConnectionState)arParam.AsyncState;
                            try
                            {
                                State.Client.EndConnect(arParam);
                            }
                            catch { };

                            if (!State.Client.Connected || (!State.Success))
                            {
                                State.Client.Close();
                            }
                        }, cs);

                        // Wait for connect with timeout milliseconds
                        cs.Success = result.AsyncWaitHandle.WaitOne(timeout, false);
                        if (!cs.Success)
                        {
                            throw new Exception("Timed out while trying to connect.");
                        }

                        if (!client.Connected)
                        {
                            throw new Exception("Failed to connect.");
                        }
                    }

                    // connected: leave the retry loop
                    break;

                }
                catch (SocketException sex)
                {
                    Log.Error("CompCommClient[{0}:{1}]: Connection error, CC = {2}. Retry = {3}", server, port, sex.ErrorCode, retryCount++);
                }
                catch (Exception ex)
                {
                    Log.Error("CompCommClient[{0}:{1}]: Connection Exception. Retry = {2}", server, port, retryCount++);
                    Log.Error("CompCommClient: Exception:", ex);
                }

                if (retryCount >= retry)
                {
                    return false;
                }
                sw.Stop();
                // Each attempt plus its wait spans roughly timeout ms: with timeout 5000 and a
                // failure after 1200 ms, the loop sleeps 3800 ms, and never less than 100 ms.
                var pending = timeout - sw.ElapsedMilliseconds;
                if( pending < 100)
                {
                    pending = 100;
                }
                sw.Reset();
                Log.Debug("CompCommClient[{0}:{1}]: Waiting {2} msecs before next try", server, port, pending);
                Thread.Sleep((int)pending);
            }

            var stream = new SslStream(client.GetStream(), false,
                        new RemoteCertificateValidationCallback(ValidateServerCertificate),
                        null);
            if ((stream == null) || (!client.Connected))
            {
                Log.Error("CompCommClient[{0}:{1}]: ssl Stream error", server, port);
                return false;
            }

            try
            {
                // Short timeouts bound only the TLS handshake; they are replaced after
                // authentication succeeds.
                stream.ReadTimeout = 5000;
                stream.WriteTimeout = 5000;
                Log.Debug("CompCommClient[{0}:{1}]: Client connect : DEBUG : AuthenticateAsClient", server, port);
                // SslProtocols.None lets the operating system choose the TLS version; the last
                // argument enables certificate revocation checking.
                stream.AuthenticateAsClient(DefaultValues.MachineName(), null, System.Security.Authentication.SslProtocols.None, true);
            }
            catch (Exception ex)
            {
                Log.Error("CompCommClient[{0}:{1}]: Exception: {2}", server, port, ex.Message);
                if (ex.InnerException != null)
                {
                    Log.Error("Inner exception: {0}", ex.InnerException.Message);
                }
                Log.Error("Authentication failed - closing the connection.");
                stream.Close();
                client.Close();
                client = null;
                return false;
            }
            networkStream = stream;
            // An infinite read timeout lets Read block until the server sends something, while
            // writes may wait up to five minutes.
            networkStream.ReadTimeout = -1;
            networkStream.WriteTimeout = 300000;

            // login
            // Send username, computer, session
            // if ident is not recognized, send empty
            int sessId = 0;
            // in MacOS, avoid checking session as it's allways on X pending
            if (OperatingSystem.IsMacOS())
            {
                Thread.Sleep(1000);
            }
            // A process in session 0 runs outside any interactive session, so the active console
            // session id is sent instead.
            if (OperatingSystem.IsWindows())
            {
                // get user data
                Process currentProcess = Process.GetCurrentProcess();
                sessId = currentProcess.SessionId;
                if (currentProcess.SessionId == 0)
                {
                    sessId = NetworkUtils.Win32Utils.WTSGetActiveConsoleSessionId();
                }
            }

            Log.Debug("CompCommClient[{0}:{1}]: Client connected, username: {2}, sess: {3}", server, port, DefaultValues.CurrentSessName, sessId);

            // The session payload is "0" on macOS, for example "2:9000" on Windows for session 2
            // and port 9000, and "unknown" on other systems.
            string sessionData = "unknown";
            if (OperatingSystem.IsMacOS())
            {
                sessionData = JsonConvert.SerializeObject(sessId);
            }
            if (OperatingSystem.IsWindows()) {
                sessionData = JsonConvert.SerializeObject(sessId) + ":" + port.ToString();
            }

            byte[] data = Encoding.UTF8.GetBytes(DefaultValues.CurrentSessName);
            // The server receives the three login frames in the order user name, session, SID; a
            // failed send has already torn down the connection.
            if (!SendInternalMessage((int)CompCommHeader.CompCommCommand.UserName, data)) return false;
            data = Encoding.UTF8.GetBytes(sessionData);
            if (!SendInternalMessage((int)CompCommHeader.CompCommCommand.UserSession, data)) return false;

            string sid = string.Empty;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    sid = new NTAccount(DefaultValues.CurrentSessName).Translate(typeof(SecurityIdentifier)).ToString();
                }
                catch (Exception ex)
                {
                    Log.Error("CompCommClient[{0}:{1}]: Client connect, Exception (SID): {2}", server, port, ex.Message);
                }
            }
            // An empty SID, on non-Windows systems or after a failed lookup, is still sent as a
            // frame with a 4-byte length of 4.
            data = Encoding.UTF8.GetBytes(sid);
            if (!SendInternalMessage((int)CompCommHeader.CompCommCommand.UserSID, data)) return false;

            serverName = server;
            serverPort = port;
            connected = true;
            return true;
        }

        // disconnect with server
        public void disConnect()
        {
            // Safe to call repeatedly or after a failed Read or send, since each field is
            // null-checked before closing.
            if (networkStream != null)
            {
                networkStream.Close();
            }
            if (client != null)
            {
                client.Close();
            }
            networkStream = null;
            client = null;
            connected = false;
            Log.Debug("CompCommClient[{0}:{1}]: Client disConnected, username: {2}", serverName, serverPort, DefaultValues.CurrentSessName);
        }

        // auxiliary buffered read proccedure
        private int bufferRead(SslStream stream, byte[] buffer, int size)
        {

            // Returns size when all bytes arrive, or 0 when the stream ends early, even after a
            // partial read; callers treat 0 as a closed connection.
            int tot = 0;

            while (tot < size)
            {
                int read = stream.Read(buffer, tot, size - tot);
                if (read == 0) return 0;
                tot += read;
            }
            return tot;
        }


        // Read command (messages from SERVER)
        public bool Read(out int cmd, out byte[] data)
        {
            // Holds each 4-byte header field; it is replaced by a payload-sized array for
            // UserData.
            byte[] buffer = new byte[4 * 5];

            int size = 0;
            cmd = 0;
            data = null;

            if (networkStream == null)
            {
                return false;
            }
            try
            {
                // A frame sent by SendMessage with 10 data bytes has length 18; after the command
                // id 14 remain, and after the inner cmd 10 bytes of payload are read.
                if (bufferRead(networkStream, buffer, 4) == 0)
                {
                    throw new Exception();
                }
                int total = BitConverter.ToInt32(buffer, 0);
                if (bufferRead(networkStream, buffer, 4) == 0)
                {
                    throw new Exception();
                }
                // Integers are read in host byte order through BitConverter, matching how the send
                // methods write them.
                CompCommHeader.CompCommCommand com = (CompCommHeader.CompCommCommand)BitConverter.ToInt32(buffer, 0);

                total -= 4;
                switch (com)
                {

                    // Only UserData frames fill cmd and data; for the other commands the method
                    // returns true with cmd 0 and data null.
                    case CompCommHeader.CompCommCommand.UserData:
                        // read cmd
                        if (bufferRead(networkStream, buffer, 4) == 0)
                        {
                            throw new Exception();
                        }
                        cmd = BitConverter.ToInt32(buffer, 0);
                        total -= 4;
                        if ((size = total) > 0)
                        {
                            buffer = new byte[size];
                            if (bufferRead(networkStream, buffer, size) == 0)
                            {
                                throw new Exception();
                            }
                            data = buffer;
                        }
                        else
                        {
                            data = null;
                        }
                        break;
                    case CompCommHeader.CompCommCommand.UserSettings:
                        break;
                    case CompCommHeader.CompCommCommand.UserSID:
                        break;
                    case CompCommHeader.CompCommCommand.KeepAlive:
                        // keep alive to avoid connection blocking
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any read failure, including end of stream, closes the connection and clears
                // connected so the caller knows to reconnect.
                Log.Debug("CompCommClient[{0}:{1}]: Read Exception ", serverName, serverPort);
                Log.Debug("CompCommClient: Read Exception ", ex);
                networkStream.Close();
                client.Close();
                networkStream = null;
                client = null;
                connected = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps an application command in a UserData frame; for 10 data bytes it writes length 18,
        /// id 6, cmd, then the bytes, 22 bytes in all.
        /// </summary>
        public bool SendMessage(int cmd, byte[] data)
        {

            if (networkStream == null)
            {
                return false;
            }

            bool ret = true;
            // Send CMD 
            int total = 4 + 4 + (data != null ? data.Length : 0);
            try
            {
                // Send total = data + sizeof (cmd)
                networkStream.Write(BitConverter.GetBytes(total), 0, 4);
                networkStream.Write(BitConverter.GetBytes((int)CompCommHeader.CompCommCommand.UserData), 0, 4);
                networkStream.Write(BitConverter.GetBytes(cmd), 0, 4);
                if (data != null)
                {
                    networkStream.Write(data, 0, data.Length);
                }
                networkStream.Flush();
            }
            catch (Exception ex)
            {
                Log.Debug("CompCommClient: Send Expection ", ex);
                connected = false;
                networkStream.Close();
                client.Close();
                networkStream = null;
                client = null;
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// Writes a frame whose command id is cmd itself, with no inner command, so its length is 4
        /// plus the payload; Connect uses it for the login frames.
        /// </summary>
        private bool SendInternalMessage(int cmd, byte[] data)
        {
            if (networkStream == null)
            {
                return false;
            }

            bool ret = true;
            // Send CMD 
            int total = 4 + (data != null ? data.Length : 0);
            try
            {
                Log.Debug("CompCommClient[{0}:{1}]: Sending Internal cmd {2}, data = {3} ", serverName, serverPort, cmd, total);

                // Send total = data + sizeof (cmd)
                networkStream.Write(BitConverter.GetBytes(total), 0, 4);
                networkStream.Write(BitConverter.GetBytes(cmd), 0, 4);
                if (data != null)
                {
                    networkStream.Write(data, 0, data.Length);
                }
                networkStream.Flush();
            }
            catch (Exception ex)
            {
                Log.Debug("CompCommClient: Send Internal Exception ", ex);
                connected = false;
                networkStream.Close();
                client.Close();
                networkStream = null;
                client = null;
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Lets the connect callback reach the client and learn whether the waiting thread timed
        /// out.
        /// </summary>
        private class TcpClientConnectionState
        {
            public TcpClient Client { get; set; }
            public bool Success { get; set; }
        }
    }
}
