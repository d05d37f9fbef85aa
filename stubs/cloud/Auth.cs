// The cloud stand-in for tests and local runs: OAuth. Authorization codes, access and refresh
// tokens are issued per request and checked on later requests (AuthenticationComm).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        public string ClientId = "torrario.net";
        public string ClientSecret = "1234";
        /// <summary>Lifetime of new access tokens (sent as expires_in).</summary>
        public TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        public TimeSpan AuthorizationCodeLifetime = TimeSpan.FromMinutes(5);

        public readonly Dictionary<string, Grant> AccessTokens = new Dictionary<string, Grant>();
        public readonly Dictionary<string, Grant> RefreshTokens = new Dictionary<string, Grant>();
        public readonly Dictionary<string, AuthorizationCode> AuthorizationCodes = new Dictionary<string, AuthorizationCode>();

        /// <summary>
        /// What the sign-in page does for a user: a one-time code the client trades at TokenURL
        /// (with the same redirect_uri when one is given here).
        /// </summary>
        public string IssueAuthorizationCode(string userId, string redirectUri = null)
        {
            lock (Sync)
            {
                AuthorizationCode code = new AuthorizationCode
                {
                    Code = newSecret(),
                    UserId = userId,
                    RedirectUri = redirectUri,
                    ExpiresUtc = DateTime.UtcNow + AuthorizationCodeLifetime
                };
                AuthorizationCodes[code.Code] = code;
                return code.Code;
            }
        }

        /// <summary>A user refresh token, as the sign-in hands it to the client's callback.</summary>
        public string IssueRefreshToken(string userId)
        {
            lock (Sync)
            {
                Grant refresh = new Grant { Token = newSecret(), Kind = GrantKind.User, UserId = userId };
                RefreshTokens[refresh.Token] = refresh;
                return refresh.Token;
            }
        }

        /// <summary>Makes every access token issued so far expired (refresh tokens stay valid).</summary>
        public void ExpireAccessTokens()
        {
            lock (Sync)
            {
                foreach (Grant grant in AccessTokens.Values)
                {
                    grant.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
                }
            }
        }

        /// <summary>The valid access token of that value, else null (unknown or expired).</summary>
        internal Grant FindAccessToken(string token)
        {
            Grant grant;
            if (token == null || !AccessTokens.TryGetValue(token, out grant) || grant.ExpiresUtc <= DateTime.UtcNow)
            {
                return null;
            }
            return grant;
        }

        private User findUser(string userId)
        {
            return Users.FirstOrDefault(u => u.Id == userId);
        }

        private Workstation findWorkstation(string id)
        {
            return Workstations.FirstOrDefault(w => w.Id == id);
        }

        /// <summary>A new access token for the refresh token's subject: {access_token, refresh_token, expires_in}.</summary>
        private JObject issueAccessToken(Grant refresh)
        {
            Grant access = new Grant
            {
                Token = newSecret(),
                Kind = refresh.Kind,
                UserId = refresh.UserId,
                WorkstationId = refresh.WorkstationId,
                ExpiresUtc = DateTime.UtcNow + AccessTokenLifetime
            };
            AccessTokens[access.Token] = access;
            return new JObject
            {
                ["access_token"] = access.Token,
                ["refresh_token"] = refresh.Token,
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds
            };
        }

        private JObject issueTokens(GrantKind kind, string userId, string workstationId)
        {
            Grant refresh = new Grant { Token = newSecret(), Kind = kind, UserId = userId, WorkstationId = workstationId };
            RefreshTokens[refresh.Token] = refresh;
            return issueAccessToken(refresh);
        }

        private static Answer oauthError(int status, string error, string description)
        {
            return Answer.Json(status, new JObject
            {
                ["id"] = null,
                ["error"] = error,
                ["error_description"] = description
            });
        }

        /// <summary>The form fields of the body; null answer when the client is known.</summary>
        private Answer checkClient(Call call, out Dictionary<string, StringValues> form)
        {
            form = QueryHelpers.ParseQuery(call.Body);
            string tenant = call.Header("X-Torrario-Tenant-ID");
            if (tenant != null && tenant != Tenant.Id)
            {
                return oauthError(400, "invalid_request", "Unknown tenant " + tenant);
            }
            if (tenant != null && Tenant.Gone)
            {
                return Answer.Json(410, goneBody(null));
            }
            if (form.GetValueOrDefault("client_id").ToString() != ClientId || form.GetValueOrDefault("client_secret").ToString() != ClientSecret)
            {
                return oauthError(401, "invalid_client", "Unknown client or wrong secret");
            }
            return null;
        }

        private void mapAuth(WebApplication web)
        {
            // TokenURL: authorization_code (+redirect_uri) and refresh_token grants.
            map(web, "POST", "/oauth/token", Need.None, call =>
            {
                Dictionary<string, StringValues> form;
                Answer refused = checkClient(call, out form);
                if (refused != null)
                {
                    return refused;
                }
                string grantType = form.GetValueOrDefault("grant_type").ToString();
                if (grantType == "authorization_code")
                {
                    AuthorizationCode code;
                    string value = form.GetValueOrDefault("code").ToString();
                    if (!AuthorizationCodes.TryGetValue(value, out code))
                    {
                        return oauthError(401, "invalid_grant", "Unknown or used authorization code");
                    }
                    AuthorizationCodes.Remove(value);
                    if (code.ExpiresUtc <= DateTime.UtcNow)
                    {
                        return oauthError(401, "invalid_grant", "Expired authorization code");
                    }
                    if (code.RedirectUri != null && code.RedirectUri != form.GetValueOrDefault("redirect_uri").ToString())
                    {
                        return oauthError(401, "invalid_grant", "redirect_uri differs from the authorization request");
                    }
                    if (findUser(code.UserId) == null)
                    {
                        return oauthError(401, "invalid_grant", "Unknown user");
                    }
                    return Answer.Json(200, issueTokens(GrantKind.User, code.UserId, null));
                }
                if (grantType == "refresh_token")
                {
                    Grant refresh;
                    if (!RefreshTokens.TryGetValue(form.GetValueOrDefault("refresh_token").ToString(), out refresh)
                        || (refresh.Kind == GrantKind.User && findUser(refresh.UserId) == null)
                        || (refresh.Kind == GrantKind.Client && findWorkstation(refresh.WorkstationId) == null))
                    {
                        return oauthError(401, "invalid_grant", "Unknown or revoked refresh token");
                    }
                    return Answer.Json(200, issueAccessToken(refresh));
                }
                return oauthError(400, "unsupported_grant_type", "Unsupported grant_type " + grantType);
            });

            // ClientAuthURL: a workstation (client) token, asked with a user access token.
            map(web, "POST", "/oauth/clienttoken", Need.UserToken, call =>
            {
                Dictionary<string, StringValues> form;
                Answer refused = checkClient(call, out form);
                if (refused != null)
                {
                    return refused;
                }
                if (form.GetValueOrDefault("grant_type").ToString() != "client_token")
                {
                    return oauthError(400, "unsupported_grant_type", "Expected client_token");
                }
                string wsId = lastSegment(form.GetValueOrDefault("ws_resource_uri").ToString());
                if (findWorkstation(wsId) == null)
                {
                    return Answer.Error(404, "WORKSTATION_NOT_FOUND", "Unknown workstation " + wsId);
                }
                return Answer.Json(200, issueTokens(GrantKind.Client, call.Grant.UserId, wsId));
            });

            // AuthOnBehalf: user tokens for a signed-in OS user, asked with the client refresh token.
            map(web, "POST", "/api/tenants/{tenant}/oauth/token", Need.None, call =>
            {
                if (call.Query("grant_type") != "on_behalf_of")
                {
                    return oauthError(400, "unsupported_grant_type", "Expected on_behalf_of");
                }
                Grant client;
                if (!RefreshTokens.TryGetValue(call.Query("assertion") ?? String.Empty, out client) || client.Kind != GrantKind.Client
                    || findWorkstation(client.WorkstationId) == null)
                {
                    return oauthError(401, "invalid_grant", "The assertion is not a valid client refresh token");
                }
                Dictionary<string, string> scope = onBehalfScope(call.Ctx.Request.QueryString.Value);
                string userName = scope.GetValueOrDefault("userName");
                string domain = scope.GetValueOrDefault("domain");
                User user = Users.FirstOrDefault(u => sameUser(u, userName)
                    && (u.Domain == null || String.Equals(u.Domain, domain, StringComparison.OrdinalIgnoreCase)));
                if (user == null)
                {
                    return oauthError(403, "access_denied", String.Format("No user {0} in domain {1}", userName, domain));
                }
                JObject tokens = issueTokens(GrantKind.User, user.Id, null);
                tokens["scopes"] = new JArray(new JObject { ["tenantId"] = Tenant.Id, ["userId"] = user.Id });
                return Answer.Json(200, tokens);
            });

            // The sign-in page: sends the browser back to the client's callback with a code.
            map(web, "GET", "/oauth/authorize", Need.None, call =>
            {
                string redirect = call.Query("redirect_uri");
                if (String.IsNullOrEmpty(redirect))
                {
                    return oauthError(400, "invalid_request", "redirect_uri missing");
                }
                string state = Uri.EscapeDataString(call.Query("state") ?? String.Empty);
                string separator = redirect.Contains('?') ? "&" : "?";
                User user = Users.FirstOrDefault(u => sameUser(u, call.Query("user")));
                if (user == null)
                {
                    return Answer.Redirect(redirect + separator + "error=INVALID_CREDENTIALS&errorMessage=Unknown%20user&state=" + state);
                }
                AuthorizationCode code = new AuthorizationCode
                {
                    Code = newSecret(),
                    UserId = user.Id,
                    RedirectUri = redirect,
                    ExpiresUtc = DateTime.UtcNow + AuthorizationCodeLifetime
                };
                AuthorizationCodes[code.Code] = code;
                return Answer.Redirect(redirect + separator + "code=" + code.Code + "&state=" + state);
            });

            // AuthSucces: where the client's callback sends the browser after a sign-in.
            map(web, "GET", "/{tenantName}/loginsuccess", Need.None, call =>
            {
                return Answer.Text(200, "<html><body>Signed in to " + WebUtility.HtmlEncode(call.Route("tenantName")) + "</body></html>", "text/html");
            });
        }

        private static bool sameUser(User user, string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }
            return String.Equals(user.Id, name, StringComparison.OrdinalIgnoreCase)
                || String.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase)
                || String.Equals(user.Email, name, StringComparison.OrdinalIgnoreCase)
                || (user.Email != null && String.Equals(user.Email.Split('@')[0], name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The scope of an on-behalf-of query: the client URL-encodes each name=value pair as a
        /// whole ('=' as %3d, a space as '+') and joins the pairs with a literal '+', so a piece
        /// without an encoded '=' continues the value before it.
        /// </summary>
        private static Dictionary<string, string> onBehalfScope(string rawQuery)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string raw = (rawQuery ?? String.Empty).TrimStart('?').Split('&').FirstOrDefault(p => p.StartsWith("scope=")) ?? "scope=";
            string lastKey = null;
            foreach (string piece in raw.Substring(6).Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                string text = Uri.UnescapeDataString(piece);
                int eq = piece.IndexOf("%3d", StringComparison.OrdinalIgnoreCase);
                if (eq >= 0)
                {
                    lastKey = Uri.UnescapeDataString(piece.Substring(0, eq));
                    result[lastKey] = Uri.UnescapeDataString(piece.Substring(eq + 3));
                }
                else if (lastKey != null)
                {
                    result[lastKey] += " " + text;
                }
            }
            return result;
        }

        /// <summary>The last path segment of a resource URL (as the client's getResourceID).</summary>
        private static string lastSegment(string url)
        {
            string path = (url ?? String.Empty).Split('?')[0].TrimEnd('/');
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }
}
