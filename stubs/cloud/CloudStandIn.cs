// The cloud stand-in for tests and local runs: a plain replacement of the cloud service that
// answers, on http://127.0.0.1, the endpoints the client calls, from its own data and from what
// the client sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    /// <summary>
    /// The stand-in server. Its data are public members a test sets before Start or, while it
    /// runs, under lock (Sync); every request is handled under the same lock.
    /// </summary>
    public partial class CloudStandIn
    {
        /// <summary>Held by every request handler; hold it to change or read data while running.</summary>
        public readonly object Sync = new object();

        /// <summary>Every request received, in order (read under Sync).</summary>
        public readonly List<ReceivedRequest> Requests = new List<ReceivedRequest>();

        /// <summary>Failures to answer instead of the real answer, see Fault.</summary>
        public readonly List<Fault> Faults = new List<Fault>();

        public const string RequestIdHeader = "X-Torrario-Request-Id";

        private WebApplication app;

        public int Port { get; private set; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port.ToString(); }
        }

        /// <summary>The tenant root every tenant resource hangs below.</summary>
        public string TenantUrl
        {
            get { return BaseUrl + "/api/tenants/" + Tenant.Id; }
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0 = a free port, read back into Port).
        /// </summary>
        public void Start(int port = 0)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.ClearProviders();
            // No console lifetime: the stand-in leaves Ctrl+C and SIGTERM to its process.
            builder.Services.AddSingleton<IHostLifetime, NoHostLifetime>();
            builder.WebHost.UseKestrel(options =>
            {
                options.Listen(IPAddress.Loopback, port);
                // Scan blocks and driver zips come in one body each.
                options.Limits.MaxRequestBodySize = null;
            });

            app = builder.Build();
            app.Use(recordAndFilter);

            mapAuth(app);
            mapConfiguration(app);
            mapPrinters(app);
            mapWorkstations(app);
            mapCertificates(app);
            mapScans(app);
            mapDrivers(app);
            mapSoftware(app);
            mapPrintJobs(app);
            mapProxy(app);

            app.StartAsync().GetAwaiter().GetResult();

            Port = new Uri(app.Urls.First()).Port;
        }

        public void Stop()
        {
            if (app != null)
            {
                app.StopAsync().GetAwaiter().GetResult();
                app.DisposeAsync().AsTask().GetAwaiter().GetResult();
                app = null;
            }
        }

        /// <summary>The URL the client's Proxy connects to (config.wsEndpoint, see Proxy.cs).</summary>
        public string WebSocketUrl
        {
            get { return "ws://127.0.0.1:" + Port.ToString() + "/proxy"; }
        }

        private class NoHostLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        #region Request log, request id and faults
        /// <summary>
        /// Records the request (body buffered), stamps every answer with a request id, answers a
        /// matching Fault or a gone tenant instead of the endpoint, and records the status.
        /// </summary>
        private async Task recordAndFilter(HttpContext ctx, Func<Task> next)
        {
            MemoryStream body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            byte[] bodyBytes = body.ToArray();
            ctx.Items["body"] = bodyBytes;

            ReceivedRequest rec = new ReceivedRequest
            {
                Time = DateTime.UtcNow,
                Method = ctx.Request.Method,
                PathAndQuery = ctx.Request.Path.Value + ctx.Request.QueryString.Value,
                Headers = ctx.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
                BodyBytes = bodyBytes,
                Body = Encoding.UTF8.GetString(bodyBytes)
            };

            Fault fault;
            bool gone;
            lock (Sync)
            {
                Requests.Add(rec);
                fault = Faults.FirstOrDefault(f => f.Matches(rec.Method, rec.PathAndQuery));
                if (fault != null && fault.Count > 0 && --fault.Count == 0)
                {
                    Faults.Remove(fault);
                }
                gone = Tenant.Gone && ctx.Request.Path.StartsWithSegments("/api/tenants/" + Tenant.Id);
            }

            string requestId = Guid.NewGuid().ToString();
            if (fault == null || !fault.OmitRequestId)
            {
                ctx.Response.Headers[RequestIdHeader] = requestId;
            }

            if (fault != null)
            {
                await Answer.Json(fault.Status, faultBody(fault, requestId)).Write(ctx);
            }
            else if (gone)
            {
                await Answer.Json(410, goneBody(requestId)).Write(ctx);
            }
            else
            {
                await next();
            }
            rec.Status = ctx.Response.StatusCode;
        }

        private JObject faultBody(Fault fault, string requestId)
        {
            if (fault.Status == 410)
            {
                return goneBody(requestId);
            }
            JObject body = new JObject
            {
                ["id"] = requestId,
                ["errorCode"] = fault.ErrorCode ?? (fault.Status == 503 ? "API_THROTTLED" : "INTERNAL_ERROR"),
                ["errorText"] = String.Format("Stand-in fault {0}", fault.Status)
            };
            if (fault.Status == 503)
            {
                body["backoffMs"] = fault.BackoffMs;
            }
            return body;
        }

        private JObject goneBody(string requestId)
        {
            return new JObject
            {
                ["id"] = requestId,
                ["errorCode"] = "TENANT_DELETED",
                ["errorText"] = String.Format("Tenant {0} has been deleted", Tenant.Id),
                ["tenantId"] = Tenant.Id
            };
        }

        /// <summary>The requests whose path and query contain the text (a copy, taken under Sync).</summary>
        public List<ReceivedRequest> RequestsTo(string pathPart, string method = null)
        {
            lock (Sync)
            {
                return Requests.Where(r => r.PathAndQuery.Contains(pathPart) && (method == null || r.Method == method)).ToList();
            }
        }
        #endregion

        #region Helpers for the endpoints
        /// <summary>
        /// Maps one endpoint; its handler runs under Sync once the tenant in the path and the token
        /// need asks for are checked.
        /// </summary>
        private void map(WebApplication web, string method, string pattern, Need need, Func<Call, Answer> handler)
        {
            web.MapMethods(pattern, new[] { method }, async (HttpContext ctx) =>
            {
                Answer answer;
                lock (Sync)
                {
                    Call call = new Call(this, ctx);
                    answer = call.Check(need) ?? handler(call);
                }
                await answer.Write(ctx);
            });
        }

        private static string newId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        private static string newSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }

        private static JObject link(string href)
        {
            return new JObject { ["href"] = href };
        }

        /// <summary>The embed list of the query (?embed=a,b,c).</summary>
        private static HashSet<string> embeds(HttpContext ctx)
        {
            return new HashSet<string>(ctx.Request.Query["embed"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        private static bool flag(HttpContext ctx, string name)
        {
            return ctx.Request.Query.ContainsKey(name) && ctx.Request.Query[name].ToString() != "false";
        }

        /// <summary>Strips quotes and a weak prefix, so tags compare as the client stores them.</summary>
        private static string bareTag(string tag)
        {
            tag = (tag ?? String.Empty).Trim();
            if (tag.StartsWith("W/"))
            {
                tag = tag.Substring(2);
            }
            return tag.Trim('"');
        }

        private static string tagOf(string text)
        {
            return "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 32).ToLowerInvariant() + "\"";
        }
        #endregion
    }
}
