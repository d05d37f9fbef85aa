/*
 * Checks that WSData.getNetwork turns each network resource embedded in a HAL page, as parsed by
 * HalJsonParser, into an srvNetwork with its name, flags, gateways and self link as URL. The two
 * resources differ on purpose, so that a null flag, missing flags, several gateways and a self
 * link given as an array are all covered.
 */
using System.Collections.Generic;
using System.Linq;
using HalClient.Net.Parser;
using WSConfigurationInfo;
using Xunit;

namespace Tests
{
    public class WSDataTests
    {
        [Fact]
        public void NetworksOfAPageOfNetworkResourcesAreRead()
        {
            // The first network sets clientMigratePrintQueues to null. The second omits homeOffice
            // and airPrint and gives its self link as a one-element array instead of an object.
            string json = @"{
                ""page"": 0, ""pageSize"": 100,
                ""_links"": { ""self"": { ""href"": ""https://cloud.test/api/tenants/t1/networks?page=0&pageSize=100"" } },
                ""_embedded"": { ""px:networkResources"": [
                    { ""name"": ""pc1@home"", ""locked"": false, ""homeOffice"": true, ""airPrint"": true,
                      ""clientMigratePrintQueues"": null,
                      ""gateways"": [ { ""ip"": ""192.0.2.1"", ""mac"": ""0A0B0C0D0E0F"" } ],
                      ""_links"": { ""self"": { ""href"": ""https://cloud.test/api/tenants/t1/networks/n-home"" } } },
                    { ""name"": ""office"", ""locked"": true, ""clientMigratePrintQueues"": false,
                      ""gateways"": [ { ""ip"": ""198.51.100.1"", ""mac"": ""001122AABBCC"" }, { ""ip"": ""198.51.100.2"", ""mac"": ""001122AABBCD"" } ],
                      ""_links"": { ""self"": [ { ""href"": ""https://cloud.test/api/tenants/t1/networks/n-office"" } ] } } ] } }";

            RootResourceObject page = new HalJsonParser().ParseResource(json);
            // Each embedded resource is converted on its own, so the list keeps the order of the
            // JSON array.
            List<srvNetwork> networks = page.Embedded["px:networkResources"].Select(n => WSData.getNetwork(n)).ToList();

            Assert.Equal(2, networks.Count);
            srvNetwork home = networks[0];
            Assert.Equal("pc1@home", home.name);
            Assert.Equal("https://cloud.test/api/tenants/t1/networks/n-home", home.URL);
            // The expected ID is the last path segment of the self link.
            Assert.Equal("n-home", PixDefault.DefaultValues.getResourceID(home.URL));
            Assert.True(home.homeOffice);
            Assert.True(home.airPrint);
            Assert.False(home.locked);
            // A JSON null is expected to stay null rather than become false.
            Assert.Null(home.clientMigratePrintQueues);
            Assert.Equal("192.0.2.1", home.gateways.Single().ip);
            Assert.Equal("0A0B0C0D0E0F", home.gateways.Single().mac);

            srvNetwork office = networks[1];
            Assert.Equal("office", office.name);
            // When the self link is an array, the href of its single entry is expected as the URL.
            Assert.Equal("https://cloud.test/api/tenants/t1/networks/n-office", office.URL);
            Assert.True(office.locked);
            // Flags that are missing from the JSON are expected to read as false.
            Assert.False(office.homeOffice);
            Assert.False(office.airPrint);
            Assert.False(office.clientMigratePrintQueues);
            // Both gateways are expected in JSON order.
            Assert.Equal(new[] { "198.51.100.1", "198.51.100.2" }, office.gateways.Select(g => g.ip));
        }
    }
}
