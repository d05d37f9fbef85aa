// The cloud stand-in for tests and local runs: the WebSocket of Proxy (config.wsEndpoint).
// It takes the client's login, heartbeats, state tokens, ACK/NACK and results, and sends the
// frames a test gives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    /// <summary>One WebSocket of a client and what came over it (read under CloudStandIn.Sync).</summary>
    public class ProxySession
    {
        /// <summary>The id the login reply gives (A|A+|id).</summary>
        public string Id;
        /// <summary>The upgrade request's headers (X-Torrario-Tenant-ID, X-Torrario-WS-ID, ...).</summary>
        public Dictionary<string, string> Headers;
        /// <summary>The login frame's fields: its JSON, the workstation urn and the last connection id.</summary>
        public JObject Login;
        public string Urn;
        public string LastConnectionId;
        public bool LoggedIn;
        /// <summary>The reason of a refused login (A|A-|reason).</summary>
        public string Refused;
        /// <summary>Every frame received, in order.</summary>
        public readonly List<string> Frames = new List<string>();
        public readonly List<DateTime> Heartbeats = new List<DateTime>();
        /// <summary>The login's wsStateToken, then each NC|token.</summary>
        public readonly List<string> StateTokens = new List<string>();
        /// <summary>"ACK" or "NACK" by the id of the frame answered.</summary>
        public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
        public readonly List<ProxyResult> Results = new List<ProxyResult>();
        public bool Closed;

        internal WebSocket Socket;
        internal readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    }

    /// <summary>A result frame C|id|payloadId|json.</summary>
    public class ProxyResult
    {
        public string Id;
        public string PayloadId;
        public string Json;
    }

    public partial class CloudStandIn
    {
        /// <summary>The proxy connections, the latest last.</summary>
        public readonly List<ProxySession> ProxySessions = new List<ProxySession>();

        public static readonly TimeSpan ProxyWait = TimeSpan.FromSeconds(30);

        /// <summary>The latest logged-in connection that is open, else null.</summary>
        public ProxySession ActiveProxySession
        {
            get
            {
                lock (Sync)
                {
                    return ProxySessions.LastOrDefault(c => c.LoggedIn && !c.Closed);
                }
            }
        }

        /// <summary>Waits for a logged-in connection (null on timeout).</summary>
        public ProxySession WaitForProxyLogin(TimeSpan? timeout = null)
        {
            return waitFor(() => ProxySessions.LastOrDefault(c => c.LoggedIn && !c.Closed), timeout);
        }

        /// <summary>
        /// Sends a task (T) or data (D) frame with the proxyDataMsg {payloadId, payloadType,
        /// payload} to the logged-in client; payloadId null: the frame id. Returns the frame id.
        /// </summary>
        public string SendProxyData(string type, string payloadType, string payload, string payloadId = null)
        {
            string id = Guid.NewGuid().ToString();
            JObject msg = new JObject
            {
                ["payloadId"] = payloadId ?? id,
                ["payloadType"] = payloadType,
                ["payload"] = payload ?? String.Empty
            };
            SendProxyFrame(type + "|" + id + "|" + msg.ToString(Formatting.None));
            return id;
        }

        public string SendProxyTask(string payloadType, JToken payload, string payloadId = null)
        {
            return SendProxyData("T", payloadType, payload == null ? null : payload.ToString(Formatting.None), payloadId);
        }

        /// <summary>Sends a frame as it is to the logged-in client.</summary>
        public void SendProxyFrame(string frame)
        {
            ProxySession conn = ActiveProxySession;
            if (conn == null)
            {
                throw new InvalidOperationException("No client is logged in on the proxy");
            }
            send(conn, frame).GetAwaiter().GetResult();
        }

        /// <summary>"ACK" or "NACK" for the frame id, null when none came in time.</summary>
        public string WaitForProxyAnswer(string frameId, TimeSpan? timeout = null)
        {
            return waitFor(() => ProxySessions.Where(c => c.Answers.ContainsKey(frameId)).Select(c => c.Answers[frameId]).FirstOrDefault(), timeout);
        }

        /// <summary>The result JSON for the payloadId, null when none came in time.</summary>
        public JObject WaitForProxyResult(string payloadId, TimeSpan? timeout = null)
        {
            ProxyResult result = waitFor(() => ProxySessions.SelectMany(c => c.Results).FirstOrDefault(r => r.PayloadId == payloadId), timeout);
            return result == null ? null : JObject.Parse(result.Json);
        }

        private T waitFor<T>(Func<T> found, TimeSpan? timeout) where T : class
        {
            DateTime end = DateTime.UtcNow + (timeout ?? ProxyWait);
            lock (Sync)
            {
                T value;
                TimeSpan left;
                while ((value = found()) == null && (left = end - DateTime.UtcNow) > TimeSpan.Zero)
                {
                    Monitor.Wait(Sync, left);
                }
                return value;
            }
        }

        private static async Task send(ProxySession conn, string frame)
        {
            await conn.SendLock.WaitAsync();
            try
            {
                await conn.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                conn.SendLock.Release();
            }
        }

        /// <summary>
        /// The answer to a login frame A|{tenantId,tenantName,token,wsStateToken}|urn|lastConnectionId:
        /// null when the token is a valid access token of this tenant (a client token only for the
        /// urn's workstation), else the reason.
        /// </summary>
        private string checkProxyLogin(ProxySession conn, string frame)
        {
            string[] fields = frame.Split('|', 4);
            if (fields.Length < 2)
            {
                return "Login frame without credentials";
            }
            try
            {
                conn.Login = JObject.Parse(fields[1]);
            }
            catch (JsonException)
            {
                return "Login credentials are no JSON";
            }
            conn.Urn = fields.Length > 2 ? fields[2] : String.Empty;
            conn.LastConnectionId = fields.Length > 3 ? fields[3] : String.Empty;
            conn.StateTokens.Add((string)conn.Login["wsStateToken"]);
            if ((string)conn.Login["tenantId"] != Tenant.Id || Tenant.Gone)
            {
                return "Unknown tenant " + (string)conn.Login["tenantId"];
            }
            Grant grant = FindAccessToken((string)conn.Login["token"]);
            if (grant == null)
            {
                return "Missing, unknown or expired access token";
            }
            if (grant.Kind == GrantKind.Client && !String.IsNullOrEmpty(conn.Urn) && grant.WorkstationId != conn.Urn)
            {
                return "The token is for another workstation";
            }
            return null;
        }

        /// <summary>Records a client frame; the answer to send back, or null.</summary>
        private string takeProxyFrame(ProxySession conn, string frame)
        {
            conn.Frames.Add(frame);
            string[] fields = frame.Split('|');
            switch (fields[0])
            {
                case "A":
                    conn.Refused = checkProxyLogin(conn, frame);
                    conn.LoggedIn = conn.Refused == null;
                    return conn.LoggedIn ? "A|A+|" + conn.Id : "A|A-|" + conn.Refused;

                case "HB":
                    conn.Heartbeats.Add(DateTime.UtcNow);
                    break;

                case "NC":
                    conn.StateTokens.Add(frame.Substring(3));
                    break;

                case "ACK":
                case "NACK":
                    if (fields.Length > 1)
                    {
                        conn.Answers[fields[1]] = fields[0];
                    }
                    break;

                case "C":
                    {
                        string[] result = frame.Split('|', 4);
                        if (result.Length == 4)
                        {
                            conn.Results.Add(new ProxyResult { Id = result[1], PayloadId = result[2], Json = result[3] });
                        }
                    }
                    break;
            }
            return null;
        }

        private void mapProxy(WebApplication web)
        {
            web.UseWebSockets();
            web.Map("/proxy", async (HttpContext ctx) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                ProxySession conn = new ProxySession
                {
                    Id = newId(),
                    Headers = ctx.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase)
                };
                conn.Socket = await ctx.WebSockets.AcceptWebSocketAsync();
                lock (Sync)
                {
                    ProxySessions.Add(conn);
                }

                byte[] buffer = new byte[64 * 1024];
                try
                {
                    while (conn.Socket.State == WebSocketState.Open)
                    {
                        List<byte> message = new List<byte>();
                        WebSocketReceiveResult part;
                        do
                        {
                            part = await conn.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.RequestAborted);
                            message.AddRange(buffer.Take(part.Count));
                        }
                        while (!part.EndOfMessage && part.MessageType != WebSocketMessageType.Close);
                        if (part.MessageType == WebSocketMessageType.Close)
                        {
                            await conn.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                            break;
                        }

                        string reply;
                        lock (Sync)
                        {
                            reply = takeProxyFrame(conn, Encoding.UTF8.GetString(message.ToArray()));
                            Monitor.PulseAll(Sync);
                        }
                        if (reply != null)
                        {
                            await send(conn, reply);
                        }
                    }
                }
                catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
                {
                }
                lock (Sync)
                {
                    conn.Closed = true;
                    Monitor.PulseAll(Sync);
                }
            });
        }
    }
}
