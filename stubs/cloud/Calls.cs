// The cloud stand-in for tests and local runs: the request/answer plumbing of its endpoints
// (token and tenant checks, HAL and error answers).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    /// <summary>Which token an endpoint wants in "Authorization: Bearer".</summary>
    public enum Need
    {
        None,
        AnyToken,
        UserToken,
        ClientToken
    }

    /// <summary>One request as an endpoint handler sees it.</summary>
    internal class Call
    {
        public readonly CloudStandIn Cloud;
        public readonly HttpContext Ctx;
        public readonly byte[] BodyBytes;
        public readonly string Body;
        /// <summary>The access token the request carried (set by Check when a token is needed).</summary>
        public Grant Grant;

        public Call(CloudStandIn cloud, HttpContext ctx)
        {
            Cloud = cloud;
            Ctx = ctx;
            BodyBytes = (ctx.Items["body"] as byte[]) ?? new byte[0];
            Body = Encoding.UTF8.GetString(BodyBytes);
        }

        public string Route(string name)
        {
            object value;
            return Ctx.Request.RouteValues.TryGetValue(name, out value) ? Convert.ToString(value) : null;
        }

        public string Query(string name)
        {
            return Ctx.Request.Query.ContainsKey(name) ? Ctx.Request.Query[name].ToString() : null;
        }

        /// <summary>A query value decoded without turning '+' into a space (for base64 values sent unescaped).</summary>
        public string RawQuery(string name)
        {
            foreach (string pair in (Ctx.Request.QueryString.Value ?? String.Empty).TrimStart('?').Split('&'))
            {
                if (pair.StartsWith(name + "="))
                {
                    return Uri.UnescapeDataString(pair.Substring(name.Length + 1));
                }
            }
            return null;
        }

        public string Header(string name)
        {
            return Ctx.Request.Headers.ContainsKey(name) ? Ctx.Request.Headers[name].ToString() : null;
        }

        public JToken Json()
        {
            if (String.IsNullOrWhiteSpace(Body))
            {
                return null;
            }
            try
            {
                return JToken.Parse(Body);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Null when the call may go on; else the answer: 404 for another tenant id in the path,
        /// 401 for a missing, unknown or expired token, 403 for a token of the wrong kind.
        /// </summary>
        public Answer Check(Need need)
        {
            string tenant = Route("tenant");
            if (tenant != null && tenant != Cloud.Tenant.Id)
            {
                return Answer.Error(404, "TENANT_NOT_FOUND", "Unknown tenant " + tenant);
            }
            if (need == Need.None)
            {
                return null;
            }

            string auth = Header("Authorization") ?? String.Empty;
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
            Grant = Cloud.FindAccessToken(token);
            if (Grant == null)
            {
                Answer unauthorized = Answer.Error(401, "INVALID_TOKEN", "Missing, unknown or expired access token");
                unauthorized.Headers["WWW-Authenticate"] = "Bearer error=\"invalid_token\"";
                return unauthorized;
            }
            if (need == Need.UserToken && Grant.Kind != GrantKind.User)
            {
                return Answer.Error(403, "USER_TOKEN_REQUIRED", "This call needs a user token");
            }
            if (need == Need.ClientToken && Grant.Kind != GrantKind.Client)
            {
                return Answer.Error(403, "CLIENT_TOKEN_REQUIRED", "This call needs a client (workstation) token");
            }
            return null;
        }
    }

    /// <summary>What an endpoint answers.</summary>
    internal class Answer
    {
        public int Status;
        public string ContentType;
        public byte[] Content;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Answer Json(int status, JToken body)
        {
            return new Answer
            {
                Status = status,
                ContentType = "application/json",
                Content = Encoding.UTF8.GetBytes(body.ToString(Formatting.None))
            };
        }

        public static Answer Hal(int status, JToken body)
        {
            Answer answer = Json(status, body);
            answer.ContentType = "application/hal+json";
            return answer;
        }

        /// <summary>An error body as the client logs it: {id, errorCode, errorText}.</summary>
        public static Answer Error(int status, string errorCode, string errorText)
        {
            return Json(status, new JObject
            {
                ["id"] = null,
                ["errorCode"] = errorCode,
                ["errorText"] = errorText
            });
        }

        public static Answer Empty(int status)
        {
            return new Answer { Status = status };
        }

        public static Answer Bytes(int status, byte[] content, string contentType)
        {
            return new Answer { Status = status, Content = content, ContentType = contentType };
        }

        public static Answer Text(int status, string content, string contentType)
        {
            return Bytes(status, Encoding.UTF8.GetBytes(content), contentType);
        }

        public static Answer Redirect(string location)
        {
            Answer answer = Empty(302);
            answer.Headers["Location"] = location;
            return answer;
        }

        public Task Write(HttpContext ctx)
        {
            ctx.Response.StatusCode = Status;
            foreach (KeyValuePair<string, string> header in Headers)
            {
                ctx.Response.Headers[header.Key] = header.Value;
            }
            if (Content == null)
            {
                return Task.CompletedTask;
            }
            byte[] content = Content;
            if (ContentType == "application/json" && Status >= 400)
            {
                // Error bodies carry the request id that is in the header.
                JObject body = JObject.Parse(Encoding.UTF8.GetString(content));
                if (body.ContainsKey("id") && body["id"].Type == JTokenType.Null)
                {
                    body["id"] = ctx.Response.Headers[CloudStandIn.RequestIdHeader].ToString();
                    content = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                }
            }
            ctx.Response.ContentType = ContentType;
            return ctx.Response.Body.WriteAsync(content, 0, content.Length);
        }
    }
}
