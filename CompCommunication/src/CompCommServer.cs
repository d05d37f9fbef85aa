/*
 * Runs a TLS-over-TCP server on one port that makes each connecting client log on with three
 * frames (user name, session, SID) and then hands its data frames to a callback. Start loads a
 * server certificate and starts one listen thread. That thread accepts, authenticates, filters and
 * logs on each connection in turn, adds it to the shared clients list and starts a read thread for
 * it. Read threads pass UserData frames to the dataReceived callback and remove their client on
 * disconnect, while SendMessage writes frames to one or all clients under the same list lock. Stop
 * stops the listener so the listen thread leaves its loop, closes every client and signals the
 * waiting Stop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using SimpleLog;
using CertManagement;
using System.Linq;
using PixDefault;

namespace CompCommunication
{
    /// <summary>
    /// One instance serves one port; Start must run before changeCallbacks, and Stop ends both the
    /// listen thread and all client connections.
    /// </summary>
    public class CompCommServer
    {
        /// <summary>
        /// Passed as the handle to SendMessage, it sends the frame to every logged-on client;
        /// handles come from a counter starting at 1, so this never equals a real one.
        /// </summary>
        public const int ALLClients = -1;
        /// <summary>
        /// Negative like ALLClients, so it can never equal a handle given out by the counter.
        /// </summary>
        public const int NotValid = -2;
        // A logon frame holds a user name, a session or a SID.
        private const int MaxLogonFrameSize = 4096;
        /// <summary>
        /// Called on a read thread with (handle, cmd, payload) for each UserData frame; the return
        /// value is ignored, and each call holds a lock on the delegate object itself.
        /// </summary>
        Func<int, int, byte[], bool> dataReceived;
        /// <summary>
        /// Called with (handle, user name, true) once logon is done and with false after the client
        /// is removed; the return value is ignored.
        /// </summary>
        Func<int, string, bool, bool> clientConnection;
        /// <summary>
        /// Given the local and remote endpoints after the TLS handshake; false rejects and closes
        /// the connection, and null lets every connection through.
        /// </summary>
        Func<IPEndPoint, IPEndPoint, bool> incomingConnectionFilter;

        /// <summary>
        /// Per-connection state; the user fields come from the logon frames, and an instance joins
        /// the clients list only after all three frames are read.
        /// </summary>
        public class Client
        {
            public int handle { get; set; }
            public TcpClient client { get; set; }
            public SslStream stream { get; set; }
            public string username { get; set; }
            public int userSession { get; set; }
            public string userSID { get; set; }
            /// <summary>
            /// Set only through setUserKey and looked up by getHandleUsingKey; null until then.
            /// </summary>
            public string key { get; set; }

            /// <summary>
            /// Handle and session start at -1, the same value the lookup methods return for no
            /// match.
            /// </summary>
            public Client()
            {
                client = null;
                stream = null;
                username = null;
                userSID = null;
                key = null;
                handle = -1;
                userSession = -1;
            }
            /// <summary>
            /// Closes the TLS stream before the TCP client and nulls both, so a second call does
            /// nothing.
            /// </summary>
            public void clear()
            {
                if (stream != null)
                {
                    stream.Close();
                    stream = null;
                }
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
        }

        private int listenPort;
        /// <summary>
        /// Static, so all instances share one certificate; CertEvent can swap it, which affects
        /// only handshakes done after the swap.
        /// </summary>
        private static X509Certificate2 cert;
        /// <summary>
        /// Only the listen thread reads and bumps this, and it is taken before logon, so rejected
        /// connections also use up numbers.
        /// </summary>
        int clientNo = 1;
        private Thread listenThread;
        private TcpListener tcpListener;
        /// <summary>
        /// Guarded by locking the list itself; it only ever holds fully logged-on clients.
        /// </summary>
        List<Client> clients;
        /// <summary>
        /// Static and shared by every instance, so stopping one server clears it for all; isRunning
        /// and changeCallbacks read it.
        /// </summary>
        public static bool running {get; set;}
        /// <summary>
        /// Loop flag for this instance's listen thread; volatile so a Stop on another thread is
        /// seen by the loop.
        /// </summary>
        private volatile bool instanceRunning;

        public CompCommServer()
        {
            clients = new List<Client>();
        }

        /// <summary>
        /// Handles certificate change events from CertManager: an empty hash is ignored, and a hash
        /// with no matching server certificate leaves the current one in place.
        /// </summary>
        void CertEvent(object sender, CertManager.certEventArgs e)
        {
            if (string.IsNullOrEmpty(e.hash))
            {
                return;
            }

            X509Certificate2 c = CertManager.FindServerCertificateByHash(e.hash);

            if (c != null)
            {
                Log.Info("CompCommServer: Received new certificate");
                cert = c;
            }
        }

        /// <summary>
        /// The certificate must exist before the listen thread starts, since each accepted
        /// connection handshakes with it. If neither a stored nor a self-signed certificate is
        /// available, the method returns before storing callbacks or starting the thread. The port
        /// reaches the thread as its start argument.
        /// </summary>
        public void Start(int port, bool keepAlive, Func<int, string, bool, bool> _clientConnection, Func<int, int, byte[], bool> _dataReceived, Func<IPEndPoint, IPEndPoint, bool> _incomingConnectionFilter)
        {
            Log.Info("Starting Component Server [{0}]", port);
            listenPort = port;
            running = true;
            instanceRunning = true;
            // Each Start call adds one more handler to this static event.
            CertManagement.CertManager.CertEventH += CertEvent;
            cert = CertManager.GetServerCertificate();
            if (cert == null)
            {
                Log.Info("CompCommServer: Server certificate is not available, generating a self-signed certificate");
                cert = CertManagement.CertManager.Create2048RsaCertificate(CompCommHeader.subject);
            }
            if (cert == null)
            {
                Log.Error("CompCommServer: ERROR -- ERROR -- ERROR: No certificate");
                return;
            }
            // Callbacks are stored before the thread starts, so the first connection already sees
            // them.
            dataReceived = _dataReceived;
            clientConnection = _clientConnection;
            incomingConnectionFilter = _incomingConnectionFilter;

            listenThread = new Thread(ListenForClients);
            listenThread.Name = "CompCommServer Listen Thread(" + port.ToString() + ")";
            listenThread.Start(port);

            Log.Info("CompCommServer started [{0}]", port);
        }

        /// <summary>
        /// Set by the listen thread as its last step, after every client is closed; Stop waits on
        /// it.
        /// </summary>
        AutoResetEvent _awaitStop = new AutoResetEvent(false);

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which is how the listen
        /// thread leaves its loop. Stop then waits at most 2 s for that thread's cleanup and
        /// returns either way; if no listener was created, the wait simply times out.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping CompCommServer[{0}]", listenPort);
            running = false;
            instanceRunning = false;
            try
            {
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                }
                _awaitStop.WaitOne(2000);
            }
            catch (SocketException e)
            {
                Log.Debug("CompCommServer: failed stopping", e);
            }
            Log.Info("CompCommServer[{0}] stopped", listenPort);
        }

        /// <summary>
        /// Only the data and connection callbacks can be swapped; the filter stays as given to
        /// Start. Each old delegate is locked while it is replaced, so a replacement waits for a
        /// call that currently holds that delegate's lock to end.
        /// </summary>
        public void changeCallbacks(Func<int, string, bool, bool> _clientConnection, Func<int, int, byte[], bool> _dataReceived)
        {
            if (!running)
            {
                Log.Error("CompCommServer: ERROR -- ERROR -- ERROR: Not running");
                return;
            }
            Log.Info("CompCommServer[{0}]: Changing callback", listenPort);
            if (dataReceived == null)
            {
                dataReceived = _dataReceived;
            }
            else
            {
                lock (dataReceived)
                {
                    dataReceived = _dataReceived;
                }
            }
            if (clientConnection == null)
            {
                clientConnection = _clientConnection;
            }
            else
            {
                lock (clientConnection)
                {
                    clientConnection = _clientConnection;
                }
            }
        }
        public bool isRunning()
        {
            return running;
        }
        /// <summary>
        /// Reads the count without taking the list lock.
        /// </summary>
        public bool isConnected()
        {
            return clients.Count() > 0;
        }
        /// <summary>
        /// Linear search under the list lock; string.Empty, not null, means no match.
        /// </summary>
        public string getUserName(int handle)
        {
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    if (handle == client.handle)
                    {
                        return client.username;
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Exact, case-sensitive comparison; -1 when no client holds the key, and a null key
        /// matches the first client with no key set.
        /// </summary>
        public int getHandleUsingKey(string key)
        {
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    if (key == client.key)
                    {
                        return client.handle;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Handles are unique, so at most one client changes; an unknown handle changes nothing and
        /// reports nothing.
        /// </summary>
        public void setUserKey(int handle, string key)
        {
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    if (handle == client.handle)
                    {
                        client.key = key;
                    }
                }
            }
        }
        /// <summary>
        /// Builds a new list under the lock, so callers can use it while clients come and go; a
        /// name repeats if that user has several connections.
        /// </summary>
        public List<string> getUserNames()
        {
            List<string> users = new List<string>();
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    users.Add(client.username);
                }
            }
            return users;
        }

        /// <summary>
        /// Returns the name of the first client whose parsed session number matches.
        /// </summary>
        public string getUserNameSession(int session)
        {
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    if (session == client.userSession)
                    {
                        return client.username;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Case-insensitive match that returns the earliest-added matching client, while getHandles
        /// returns all of them.
        /// </summary>
        public int getHandle(string userName)
        {
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    if (client.username.Equals(userName, StringComparison.OrdinalIgnoreCase))
                    {
                        return client.handle;
                    }
                }
            }
            return -1;
        }

        public List<int> getHandles(string userName)
        {
            List<int> result = new List<int>();

            lock (clients)
            {
                foreach (Client client in clients)
                {
                    if (client.username.Equals(userName, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Add(client.handle);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the handle of the earliest-added client still connected, or -1 when the list is
        /// empty.
        /// </summary>
        public int getFirstHandle()
        {
            lock (clients)
            {
                foreach (Client client in clients)
                {
                    return client.handle;
                }
            }
            return -1;
        }

        #region Read
        /// <summary>
        /// Runs on the listen thread, where each pass takes one connection from accept to logon:
        /// TLS handshake, filter, then the UserName, UserSession and UserSID frames in that order.
        /// Any failed step uses continue, and the finally block closes that connection because
        /// okToClose is still false. Logon runs on this thread, so no other client is accepted
        /// while one logs on; the 30 s read timeout bounds that wait.
        /// </summary>
        private void ListenForClients(object _port)
        {
            int port = (int)_port;
            CompCommHeader.CompCommCommand cmd;
            int internaldata = 0;
            byte[] data = new byte[1];
            try
            {

                // macOS listens on IPv4 only; Windows uses an IPv6 socket with IPv6Only off, so it
                // also takes IPv4 clients as mapped addresses. On any other system no listener is
                // made, and the Start call below throws into the outer catch.
                if (OperatingSystem.IsMacOS())
                {
                    tcpListener = new TcpListener(IPAddress.Any, port);
                }
                else if (OperatingSystem.IsWindows())
                {
                    tcpListener = new TcpListener(IPAddress.IPv6Any, port);
                    tcpListener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
                }

                tcpListener.Start();

                while (instanceRunning)
                {
                    TcpClient tcpClient = null;
                    SslStream stream = null;
                    // Set only after the client is handed to its read thread; until then the
                    // finally block owns closing the stream and socket.
                    bool okToClose = false;
                    try
                    {
                        Log.Debug("CompCommServer[{0}]: Await Client connect. Active connections = {1}", port, clients.Count);
                        try
                        {
                            tcpClient = tcpListener.AcceptTcpClient();
                            // Stop may come while Accept was waiting; a connection accepted then
                            // is dropped.
                            if (!instanceRunning)
                            {
                                Log.Debug("CompCommServer[{0}]: Detected stop request", port);
                                tcpClient.Close();
                                tcpClient = null;
                                continue;
                            }
                            // In VDI mode on the pipe port, a further UI connection is only logged
                            // and is still accepted.
                            if (DefaultValues.runningAsVDI && (port == DefaultValues.pipePort) && (clients.Count() > 0))
                            {
                                Log.Debug("CompCommServer[{0}]: Running as VDI. We're running UI connections: {1}.", port, clients.Count());
                            }
                        }
                        catch (SocketException se)
                        {
                            // Stop lands here: stopping the listener makes Accept throw, and the
                            // loop condition then ends the loop.
                            Log.Error("CompCommServer[{0}]: SException: {1}", port, se.Message);
                            if (se.InnerException != null)
                            {
                                Log.Error("Inner exception: {0}", se.InnerException.Message);
                            }
                            if (!instanceRunning)
                            {
                                Log.Debug("CompCommServer[{0}]: Detected stop request", port);
                            }
                            else
                            {
                                Log.Error("CompCommServer[{0}]: Connection setup failed", port);
                            }
                            if (tcpClient != null)
                            {
                                tcpClient = null;
                            }
                            continue;
                        }

                        // With false, closing the SslStream also closes the underlying network
                        // stream.
                        stream = new SslStream(tcpClient.GetStream(), false);
                        // Until its logon is done a read waits 30 s at most, so a client that stays
                        // silent frees the listen thread.
                        stream.ReadTimeout = 30000;

                        try
                        {
                            // No client certificate is required and revocation is not checked; the
                            // allowed protocols come from DefaultValues.
                            stream.AuthenticateAsServer(cert, false, DefaultValues.EnabledSslProtocols, false);
                        }
                        catch (AuthenticationException e)
                        {
                            Log.Error("CompCommServer[{0}]: AException: {1}", port, e.Message);
                            if (e.InnerException != null)
                            {
                                Log.Error("Inner exception: {0}", e.InnerException.Message);
                            }
                            Log.Error("Authentication failed - closing the connection.");
                            continue;
                        }
                        // The filter runs after the handshake, so a rejected peer has already
                        // completed TLS when it is closed.
                        if (incomingConnectionFilter != null)
                        {
                            lock (incomingConnectionFilter)
                            {
                                Log.Debug("CompCommServer[{0}]: Executing connection filter for incoming connection: Local: {1}, Remote: {2}", port, ((IPEndPoint)tcpClient.Client.LocalEndPoint).Address.ToString(), ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString());
                                if (incomingConnectionFilter(tcpClient.Client.LocalEndPoint as IPEndPoint, tcpClient.Client.RemoteEndPoint as IPEndPoint) == false)
                                {
                                    Log.Debug("CompCommServer[{0}]: Client rejected by connection filter", port);
                                    continue;
                                }
                                else
                                {
                                    Log.Debug("CompCommServer[{0}]: Client allowed by connection filter", port);
                                }
                            }
                        }

                        // The handle is assigned here, before logon, so every accepted and
                        // filtered connection takes a number even if its logon then fails.
                        Client client = new Client
                        {
                            handle = clientNo++,
                            client = tcpClient,
                            stream = stream
                        };


                        string remote = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();
                        Log.Debug("CompCommServer[{0}:{1}]: Client connected, Remote: {2}", port, client.handle, remote);


                        // First logon frame: its payload is the UTF-8 user name.
                        if (!InternalRead(client, out cmd, out internaldata, out data))
                        {
                            Log.Debug("CompCommServer: Client logon failed");
                            continue;
                        }
                        if (cmd != CompCommHeader.CompCommCommand.UserName)
                        {
                            Log.Debug("CompCommServer: Client logon wrong data type(name), {0}", cmd);
                            continue;
                        }
                        client.username = Encoding.UTF8.GetString(data);

                        if (!InternalRead(client, out cmd, out internaldata, out data))
                        {
                            Log.Debug("CompCommServer: Client logon failed (sess)");
                            continue;
                        }
                        if (cmd != CompCommHeader.CompCommCommand.UserSession)
                        {
                            Log.Debug("CompCommServer: Client logon wrong data type (sess), {0}", cmd);
                            continue;
                        }

                        // The session payload is either "number:other" or a bare number. For
                        // "3:abc" the split gives two parts and session 3; for "7" the whole text
                        // parses to 7; "1:2:3" has three parts, takes the bare-number path and
                        // fails.
                        string[] sessdata = Encoding.UTF8.GetString(data).Split(':');

                        int session = -1;

                        if(sessdata.Count() == 2)
                        {
                            if (int.TryParse(sessdata[0], out session))
                            {
                                client.userSession = session;
                            }
                            else
                            {
                                Log.Debug("CompCommServer: Client logon wrong Win session value: {0}", Encoding.UTF8.GetString(data));
                                continue;
                            }
                        }
                        else
                        {
                            if (int.TryParse(Encoding.UTF8.GetString(data), out session))
                            {
                                client.userSession = session;
                            }
                            else
                            {
                                Log.Debug("CompCommServer: Client logon wrong MacOS session value: {0}", Encoding.UTF8.GetString(data));
                                continue;
                            }
                        }
                        // Third frame, the SID; storing it below also lifts the 4096-byte frame
                        // limit in InternalRead for this client.
                        if (!InternalRead(client, out cmd, out internaldata, out data))
                        {
                            Log.Debug("CompCommServer: Client logon failed (sess)");
                            continue;
                        }
                        if (cmd != CompCommHeader.CompCommCommand.UserSID)
                        {
                            Log.Debug("CompCommServer: Client logon wrong data type (sess), {0}", cmd);
                            continue;
                        }

                        client.userSID = Encoding.UTF8.GetString(data);

                        Log.Debug("CompCommServer[{0}:{1}]: Client connected, username: {2}, sess: {3}", port, client.handle, client.username, client.userSession);
                        // Reads now block without limit, since a logged-on client may stay idle.
                        stream.ReadTimeout = Timeout.Infinite;

                        // The client is added before its read thread starts and before the connect
                        // callback, so SendMessage can already reach it from inside that callback.
                        lock (clients)
                        {
                            clients.Add(client);
                        }

                        Thread readThread = new Thread(Read);
                        readThread.Name = "CompCommServer Read Thread (" + port.ToString() + ":" + client.handle.ToString() + ")";
                        readThread.Start(client);
                        // The connect callback runs on the listen thread, so a slow callback
                        // delays accepting the next client.
                        if (clientConnection != null)
                        {
                            lock (clientConnection)
                            {
                                clientConnection(client.handle, client.username, true);
                            }
                        }
                        okToClose = true;
                    }
                    catch (Exception e)
                    {
                        // Logs and moves on; the finally block then closes the connection.
                        Log.Debug("CompCommServer: While Expection {0}", e.Message);
                        if (tcpClient == null)
                        {
                            Log.Debug("CompCommServer: Client null");
                        }
                        else if (tcpClient.Client != null)
                        {
                            Log.Debug("CompCommServer: Client {0}", tcpClient.Client.LocalEndPoint.ToString());
                        }
                        if (e.InnerException != null)
                        {
                            Log.Error("Inner while exception: {0}", e.InnerException.Message);
                        }
                    }
                    finally
                    {
                        // A client that was not handed off is closed here, stream first; a
                        // handed-off client is closed later by its read thread or the listener
                        // cleanup.
                        if (!okToClose)
                        {
                            if (stream != null)
                            {
                                stream.Close();
                                stream = null;
                            }
                            if (tcpClient != null)
                            {
                                tcpClient.Close();
                                tcpClient = null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("CompCommServer: Expection {0}", e.Message);
            }
            finally
            {
                // Runs after the loop ends or a listener error: every logged-on client is closed
                // and dropped, so their read threads' reads fail and those threads exit.
                Log.Debug("CompCommServer[{0}]: Stopping and cleaning up listener", port);
                lock (clients)
                {
                    foreach (Client client in clients)
                    {
                        client.clear();
                    }
                    clients.Clear();
                }
                tcpListener?.Stop();
                tcpListener?.Server.Close();
                Log.Debug("CompCommServer[{0}]: Listener stopped", port);
            }

            // Signals Stop only after cleanup, also when the loop ended on an error.
            _awaitStop.Set();
        }

        /// <summary>
        /// One read thread per client loops until a read fails or the peer closes. Only UserData
        /// frames reach dataReceived; other internal commands are read and dropped. On exit the
        /// client is closed and removed under the list lock, then the disconnect callback runs
        /// without the delegate lock that the other callback calls take.
        /// </summary>
        void Read(object clientObj)
        {
            Client client = (Client)clientObj;
            CompCommHeader.CompCommCommand internalcmd;

            int cmd = 0;
            byte[] data;

            Log.Debug("CompCommServer[{0}:{1}]: Read thread", listenPort, client.handle);
            while (InternalRead(client, out internalcmd, out cmd, out data))
            {
                if (internalcmd == CompCommHeader.CompCommCommand.UserData)
                {
                    if (dataReceived != null)
                    {
                        lock (dataReceived)
                        {
                            dataReceived(client.handle, cmd, data);
                        }
                    }
                }
            }
            Log.Debug("CompCommServer[{0}:{1}]: Client disconnected", listenPort, client.handle);
            lock(clients)
            {
                client.clear();
                clients.Remove(client);
            }
            if (clientConnection != null)
            {
                clientConnection(client.handle, client.username, false);
            }
        }

        /// <summary>
        /// Loops because SslStream.Read may return fewer bytes than asked. Returns 0 when the
        /// stream ends before size bytes arrive, and also when size is 0, so callers only ask for
        /// positive sizes.
        /// </summary>
        private int bufferRead(SslStream stream, byte[] buffer, int size)
        {
            int total = 0;
            while (total < size)
            {
                int read = stream.Read(buffer, total, size - total);
                if (read == 0)
                {
                    return 0;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Frame layout: a 4-byte size, a 4-byte internal command, for UserData a 4-byte cmd, then
        /// the payload; size counts all bytes after itself. For a UserData frame with 5 payload
        /// bytes, size is 13: minus 4 for the command and 4 for cmd leaves 5 to read. Any
        /// exception, including the logon read timeout, yields false.
        /// </summary>
        bool InternalRead(Client client, out CompCommHeader.CompCommCommand internalCmd, out int cmd, out byte[] data)
        {
            int size;
            // Ten bytes hold each 4-byte header field; it is replaced by a buffer of the payload
            // size later.
            byte[] readBuffer = new byte[10];

            cmd = 0;
            internalCmd = CompCommHeader.CompCommCommand.UserData;
            data = new byte[0];

            try
            {
                if (bufferRead(client.stream, readBuffer, 4) == 0)
                {
                    return (false);
                }
                // BitConverter uses the machine's byte order, which must match the sender's.
                size = BitConverter.ToInt32(readBuffer, 0);
                // Before its logon is done (no SID yet) a client sends only short logon frames.
                if (client.userSID == null && size > MaxLogonFrameSize)
                {
                    return false;
                }
                if (bufferRead(client.stream, readBuffer, 4) == 0)
                {
                    return (false);
                }
                internalCmd = (CompCommHeader.CompCommCommand)BitConverter.ToInt32(readBuffer, 0);
                // The command field is counted in size.
                size -= 4;
                switch (internalCmd)
                {
                    case CompCommHeader.CompCommCommand.UserData:
                        if (bufferRead(client.stream, readBuffer, 4) == 0)
                        {
                            return (false);
                        }
                        cmd = BitConverter.ToInt32(readBuffer, 0);
                        size -= 4;
                        break;
                }
                // A remainder of 0 or less, for example from a declared size under 4, skips the
                // payload read and gives an empty payload.
                if (size > 0)
                {
                    readBuffer = new byte[size];
                    if (bufferRead(client.stream, readBuffer, size) == 0)
                    {
                        return false;
                    }
                }
                else
                {
                    readBuffer = new byte[0];
                }
            }
            catch (Exception e)
            {
                Log.Debug("CompCommServer[{0}:{1}]: Read Expection: {2}", listenPort, client.handle, e.Message);
                return false;
            }
            // On success data holds only the payload; on failure it stays empty.
            data = readBuffer;
            return true;
        }

        #endregion

        #region Send data
        /// <summary>
        /// Writes one UserData frame whose size is 8 plus the payload, for the internal command and
        /// cmd fields. With ALLClients every client is tried and a failed write on one does not
        /// stop the rest; true means at least one write succeeded. Writes happen under the list
        /// lock, so they are serialized with each other and with logon additions and disconnect
        /// removals.
        /// </summary>
        public bool SendMessage(int clientHandle, int cmd, byte[] data)
        {
            bool result = false;
            int size = 8 + (data != null ? data.Length : 0);

            lock (clients)
            {
                try
                {
                    foreach (Client client in clients)
                    {
                        if ((clientHandle == ALLClients) || (clientHandle == client.handle))
                        {
                            try
                            {
                                client.stream.Write(BitConverter.GetBytes(size), 0, 4);
                                client.stream.Write(BitConverter.GetBytes((int)CompCommHeader.CompCommCommand.UserData), 0, 4);
                                client.stream.Write(BitConverter.GetBytes(cmd), 0, 4);
                                if (data != null)
                                {
                                    client.stream.Write(data, 0, data.Length);
                                }
                                client.stream.Flush();
                                result = true;
                            }
                            catch (Exception e)
                            {
                                Log.Debug("CompCommServer[{0}:{1}]: Send Expection: {2}", listenPort, client.handle, e.Message);
                            }
                            // A specific handle is unique, so the search stops at its match.
                            if(clientHandle == client.handle)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("CompCommServer[{0}:{1}]: Send Expection: {2}", listenPort, clientHandle, e.Message);
                }
                return result;
            }
        }

        /// <summary>
        /// Frame without the cmd field, so size is 4 plus the payload; it takes no lock of its own.
        /// </summary>
        bool SendInternalMessage(Client client, CompCommHeader.CompCommCommand internalcmd, byte[] data)
        {
            bool result = false;
            int size = 4 + (data != null ? data.Length : 0);

            try
            {
                Log.Debug("CompCommServer[{0}:{1}]: Sending Internal cmd {2}, data = {3}", listenPort, client.handle, internalcmd, size);
                client.stream.Write(BitConverter.GetBytes(size), 0, 4);
                client.stream.Write(BitConverter.GetBytes((int)internalcmd), 0, 4);
                if (data != null)
                {
                    client.stream.Write(data, 0, data.Length);
                }
                client.stream.Flush();
                result = true;
            }
            catch (Exception e)
            {
                Log.Debug("CompCommServer[{0}:{1}]: Send Internal Expection: {2}", listenPort, client.handle, e.Message);
            }
            return result;
        }
        #endregion
    }
}
