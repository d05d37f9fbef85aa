// The cloud stand-in for tests and local runs: tenant configuration, users, SNMP profiles,
// captions and error reports (findUser, ConfigSync, ErrorContent).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public partial class CloudStandIn
    {
        public string UserUrl(string userId)
        {
            return TenantUrl + "/users/" + userId;
        }

        /// <summary>
        /// The tenant configuration: Tenant.Configuration plus the stand-in's own URLs, the asked
        /// embeds, and a px:currentuser link when a user token asks.
        /// </summary>
        private JObject configurationJson(Call call)
        {
            JObject cfg = (JObject)Tenant.Configuration.DeepClone();
            Dictionary<string, string> own = new Dictionary<string, string>
            {
                ["id"] = Tenant.Id,
                ["name"] = Tenant.Name,
                ["wsEndpoint"] = WebSocketUrl,
                ["Networks"] = TenantUrl + "/networks",
                ["Printers"] = TenantUrl + "/printers",
                ["SNMPsettings"] = TenantUrl + "/snmpconfigurations",
                ["driverUpload"] = TenantUrl + "/drivers/uploads"
            };
            foreach (KeyValuePair<string, string> value in own)
            {
                if (!cfg.ContainsKey(value.Key))
                {
                    cfg[value.Key] = value.Value;
                }
            }

            JObject embedded = new JObject();
            foreach (string embed in embeds(call.Ctx))
            {
                if (embed == "groups")
                {
                    cfg["groups"] = JArray.FromObject(Tenant.Groups);
                }
                else if (Tenant.Embedded.ContainsKey(embed))
                {
                    embedded[embed] = Tenant.Embedded[embed].DeepClone();
                }
            }
            if (embedded.Count > 0)
            {
                cfg["_embedded"] = embedded;
            }

            JObject links = new JObject { ["self"] = link(TenantUrl + "/configuration") };
            if (call.Grant != null && call.Grant.Kind == GrantKind.User)
            {
                links["px:currentuser"] = link(UserUrl(call.Grant.UserId));
            }
            cfg["_links"] = links;
            return cfg;
        }

        private JObject userJson(User user)
        {
            JObject json = (JObject)user.Properties.DeepClone();
            json["id"] = user.Id;
            json["name"] = user.Name;
            json["email"] = user.Email;
            json["language"] = user.Language;
            json["groups"] = new JArray(user.Groups);
            json["permissions"] = user.IsAdmin ? new JArray("APP_ADMIN_LOGIN") : new JArray();
            json["_links"] = new JObject { ["self"] = link(UserUrl(user.Id)) };
            return json;
        }

        private void mapConfiguration(WebApplication web)
        {
            // ConfigSync reads it with a bodyless POST (srvComm's default method), findUser with GET.
            foreach (string method in new[] { "GET", "POST" })
            {
                map(web, method, "/api/tenants/{tenant}/configuration", Need.AnyToken, call =>
                {
                    return Answer.Hal(200, configurationJson(call));
                });
            }

            map(web, "GET", "/api/tenants/{tenant}/users/{id}", Need.AnyToken, call =>
            {
                User user = findUser(call.Route("id"));
                return user == null ? Answer.Error(404, "USER_NOT_FOUND", "Unknown user") : Answer.Hal(200, userJson(user));
            });

            // ConfigSync reads the profiles with a bodyless POST too.
            foreach (string method in new[] { "GET", "POST" })
            {
                map(web, method, "/api/tenants/{tenant}/snmpconfigurations", Need.AnyToken, call =>
                {
                    JArray profiles = new JArray();
                    foreach (JObject profile in SnmpConfigurations)
                    {
                        JObject item = (JObject)profile.DeepClone();
                        item["_links"] = new JObject { ["self"] = link(TenantUrl + "/snmpconfigurations/" + (string)profile["id"]) };
                        profiles.Add(item);
                    }
                    return Answer.Hal(200, new JObject
                    {
                        ["_links"] = new JObject { ["self"] = link(TenantUrl + "/snmpconfigurations") },
                        ["_embedded"] = new JObject { ["px:snmpConfigurationResources"] = profiles }
                    });
                });
            }

            map(web, "GET", "/captions/Caption_Client_ALL.json", Need.None, call =>
            {
                string text = Captions.ToString(Formatting.None);
                string tag = tagOf(text);
                Answer answer = bareTag(call.Header("If-None-Match")) == bareTag(tag)
                    ? Answer.Empty(304)
                    : Answer.Text(200, text, "application/json");
                answer.Headers["ETag"] = tag;
                return answer;
            });

            // ErrorURL (relative to ServerURL).
            map(web, "POST", "/api/tenants/{tenant}/errors", Need.AnyToken, call =>
            {
                JObject error = call.Json() as JObject;
                if (error == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "An error report must be a JSON object");
                }
                Errors.Add(error);
                return Answer.Json(201, new JObject { ["id"] = (string)error["id"] });
            });
        }
    }
}
