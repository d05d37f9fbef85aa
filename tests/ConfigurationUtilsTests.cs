/*
 * Checks the printer and user caches against a fresh temporary root folder for each test. A
 * printer and queue list in JSON is saved to Printers.json with its ETag, loaded back, and looked
 * up by sign id, by queue resource id and by both together. Empty, malformed or missing input must
 * give error codes, null or false rather than throwing. A user record is cached under its id,
 * found again through the last segment or the whole of its URI, replaced from a server answer and
 * then forgotten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ConfigurationUtils;
using Newtonsoft.Json.Linq;
using PixDefault;
using PrinterInformation;
using UserInformation;
using Xunit;

namespace Tests
{
    public class ConfigurationUtilsTests
    {
        /// <summary>
        /// Prefix for every ID and URI below; the lookups pass only the last segment ("q1", "u7")
        /// and still expect a match.
        /// </summary>
        private const string Tenant = "https://api.torrario.example:443/api/tenants/t1";

        /// <summary>
        /// One printer and one queue that points back to it through printerID; that link is what
        /// lets a looked-up queue report the printer's sign id "A12".
        /// </summary>
        private static string printerListJson()
        {
            JObject list = new JObject
            {
                ["printers"] = new JArray
                {
                    new JObject
                    {
                        ["ID"] = Tenant + "/printers/p1",
                        ["signId"] = "A12",
                        ["name"] = "Lobby",
                        ["ipAddress"] = "10.0.0.5",
                        ["type"] = "network"
                    }
                },
                ["queues"] = new JArray
                {
                    new JObject
                    {
                        ["ID"] = Tenant + "/queues/q1",
                        ["name"] = "Lobby color",
                        ["printerID"] = Tenant + "/printers/p1",
                        ["groups"] = new JArray("g1")
                    }
                }
            };
            return list.ToString();
        }

        [Fact]
        public void PrintersAreSavedAndLoadedBackWithTheirEtag()
        {
            // The new root moves ConfPath into a temporary folder of its own, so no Printers.json
            // or cached list from another test is seen.
            DefaultValues.SetRootPath(Directory.CreateTempSubdirectory().FullName);

            // The first list may come from another tenant than the one known before
            PrinterInfoUtils.SavePrinters(printerListJson(), false);
            // Only the second save of the same list has its result asserted.
            Assert.Equal(DefaultValues.ErrorCodes.NoError, PrinterInfoUtils.SavePrinters(printerListJson(), false));
            // Setting the ETag after the save must also rewrite Printers.json, which the raw file
            // read below checks, quotes included.
            PrinterInfoUtils.setCurrentPrinterEtag("\"etag-1\"");

            string file = Path.Combine(DefaultValues.ConfPath, "Printers.json");
            Assert.Equal("\"etag-1\"", (string)JObject.Parse(File.ReadAllText(file))["ETag"]);

            // LoadPrinters reports true for the file just written; the ETag and the single printer
            // must come back with it.
            Assert.True(PrinterInfoUtils.LoadPrinters());
            Assert.Equal("\"etag-1\"", PrinterInfoUtils.getCurrentPrinterEtag());
            Assert.Single(PrinterInfoUtils.getPrinters());

            // The queue is found by the last segment of its ID, and its printer is resolved
            // through printerID.
            QueueInfo queue = PrinterInfoUtils.GetQueueInfoByResId("q1");
            Assert.NotNull(queue);
            Assert.Equal("Lobby color", queue.name);
            Assert.Equal("A12", queue.printer.signId);
            Assert.Equal("10.0.0.5", PrinterInfoUtils.GetPrinterInfoBySignId("A12").ipAddress);

            string ip;
            string queueName;
            printerType type;
            // Sign id and queue resource id together give the printer's address, the queue's name
            // and the printer type.
            Assert.True(PrinterInfoUtils.getRegistryPQ("A12", "q1", out ip, out queueName, out type));
            Assert.Equal("10.0.0.5", ip);
            Assert.Equal("Lobby color", queueName);
            Assert.Equal(printerType.network, type);

            // A new main list drops the ETag of the old one until the caller sets the new one.
            // The first list may come from another tenant than the one known before
            PrinterInfoUtils.SavePrinters(printerListJson(), false);
            Assert.Equal(DefaultValues.ErrorCodes.NoError, PrinterInfoUtils.SavePrinters(printerListJson(), false));
            // After the new list is saved, the ETag reads as an empty string, not null.
            Assert.Equal(string.Empty, PrinterInfoUtils.getCurrentPrinterEtag());
        }

        [Fact]
        public void EmptyOrMissingPrinterFileAndUnknownIdsGiveNothing()
        {
            DefaultValues.SetRootPath(Directory.CreateTempSubdirectory().FullName);
            // No Printers.json in the new folder gives false.
            Assert.False(PrinterInfoUtils.LoadPrinters());

            File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "Printers.json"), string.Empty);
            // An empty file also gives false.
            Assert.False(PrinterInfoUtils.LoadPrinters());

            // Empty input and unparseable input give two different codes: NoSetup and
            // INVALID_PARAMETER.
            Assert.Equal(DefaultValues.ErrorCodes.NoSetup, PrinterInfoUtils.SavePrinters(string.Empty, false));
            Assert.Equal(DefaultValues.ErrorCodes.INVALID_PARAMETER, PrinterInfoUtils.SavePrinters("{ not json", false));

            Assert.Null(PrinterInfoUtils.GetPrinterInfoBySignId("ZZZ"));
            Assert.Null(PrinterInfoUtils.GetQueueInfoByResId("no-such-queue"));
            string ip;
            string queueName;
            printerType type;
            // An unknown sign id with a null queue id gives false instead of throwing.
            Assert.False(PrinterInfoUtils.getRegistryPQ("ZZZ", null, out ip, out queueName, out type));
        }

        [Fact]
        public void UserIsCachedAndFoundByItsUri()
        {
            DefaultValues.SetRootPath(Directory.CreateTempSubdirectory().FullName);
            UserInfo user = new UserInfo();
            user.Uri = Tenant + "/users/u7";
            user.groups.Add("g1");
            // The user is cached under its id; the later lookups reach it by URI, by URI segment
            // and by the id in other case.
            UserInfoUtil.setUserInfo("alice", user);

            Assert.Equal("alice", UserInfoUtil.getUserIdByUserUri("u7"));
            Assert.Equal(new List<string> { "alice" }, UserInfoUtil.getUserIdsByUserUri(Tenant + "/users/u7"));
            // Same instance: the id is matched ignoring case, and the object handed out is the one
            // that was stored.
            Assert.Same(user, UserInfoUtil.getUserInfo("ALICE"));
            Assert.Contains("g1", UserInfoUtil.getAllUserGroups());

            string fromServer = "{\"name\":\"Alice\",\"groups\":[\"g2\"],\"permissions\":[\"APP_ADMIN_LOGIN\"],\"_links\":{\"self\":{\"href\":\"" + Tenant + "/users/u7\"}}}";
            // The server's answer replaces the cached groups (only "g2" is left), and the
            // APP_ADMIN_LOGIN permission sets isAdmin.
            UserInfo updated = UserInfoUtil.formatUserInfoFromServer(fromServer, "alice");
            Assert.Equal("Alice", updated.name);
            Assert.True(updated.isAdmin);
            Assert.Equal(new List<string> { "g2" }, updated.groups);

            // Forgetting the id also removes it from the URI lookup, as the null that follows
            // shows.
            UserInfoUtil.forgetUserInfo("alice");
            Assert.Null(UserInfoUtil.getUserInfo("alice"));
            Assert.Null(UserInfoUtil.getUserIdByUserUri("u7"));
        }
    }
}
