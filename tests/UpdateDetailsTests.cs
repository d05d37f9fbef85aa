/*
 * Checks that updateDetails.getUpdateDetails reads a pushed JSON array of update records into a
 * list in array order. Each record keeps its operation and resourceType as given, and its data
 * comes back as text, whether the JSON held an object, a URL string or a string that contains
 * JSON.
 */
using System.Collections.Generic;
using ConfigInformation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class UpdateDetailsTests
    {
        [Fact]
        public void PushedUpdateListIsReadInOrder()
        {
            // The three records cover the three shapes data can take: an embedded object, a plain
            // URL and an escaped JSON string.
            string json = @"[
                { ""operation"": ""UPDATE"", ""resourceType"": ""TENANT"",
                  ""data"": { ""name"": ""Contoso"", ""_links"": { ""self"": { ""href"": ""https://api.example/v1/tenants/t1"" } } } },
                { ""operation"": ""DELETE"", ""resourceType"": ""USER"",
                  ""data"": ""https://api.example/v1/tenants/t1/users/u7"" },
                { ""operation"": ""CREATE"", ""resourceType"": ""SNMP_CONFIGURATION"",
                  ""data"": ""{\""name\"":\""Office\"",\""version\"":\""V1\""}"" }
            ]";

            List<updateDetails> calls = updateDetails.getUpdateDetails(json);

            Assert.Equal(3, calls.Count);

            Assert.Equal("UPDATE", calls[0].operation);
            Assert.Equal("TENANT", calls[0].resourceType);
            // An object in data comes back as JSON text, so it is parsed again to reach its nested
            // fields.
            JObject tenant = JObject.Parse(calls[0].data);
            Assert.Equal("Contoso", (string)tenant["name"]);
            Assert.Equal("https://api.example/v1/tenants/t1", (string)tenant["_links"]["self"]["href"]);

            Assert.Equal("DELETE", calls[1].operation);
            Assert.Equal("USER", calls[1].resourceType);
            Assert.Equal("https://api.example/v1/tenants/t1/users/u7", calls[1].data);

            Assert.Equal("CREATE", calls[2].operation);
            Assert.Equal("SNMP_CONFIGURATION", calls[2].resourceType);
            // A string in data comes back as its plain value, without being parsed or unescaped
            // any further.
            Assert.Equal("{\"name\":\"Office\",\"version\":\"V1\"}", calls[2].data);
        }

    }
}
