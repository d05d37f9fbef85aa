/*
 * Tests two configuration lookups through static client state. One checks caption translations
 * chosen by the selected language, including a fallback and the marker for a missing key. The
 * other loads print rules from a tenant configuration and matches them against a user's groups and
 * a job's page count. Both tests change process-wide settings: the UI culture, the selected
 * language and the root path.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CaptionInformation;
using PixDefault;
using PrintRuleInformation;
using Xunit;

namespace Tests
{
    public class CaptionAndPrintRuleTests
    {
        [Fact]
        public void CaptionIsLookedUpInTheChosenLanguage()
        {
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            CaptionInfoUtils.WriteCaptionInfo(@"{ ""Captions"": [
                { ""LanguageCode"": ""en"", ""messages"": { ""PrintTo"": ""Printing {0}"" } },
                { ""LanguageCode"": ""de"", ""messages"": { ""PrintTo"": ""Drucke {0}"" } } ] }");

            LanguageManager.SetSelectedLanguage("de");
            Assert.Equal("de", LanguageManager.GetSelectedLanguage());
            // The {0} in "Drucke {0}" is filled with the extra argument, giving "Drucke Bericht".
            Assert.Equal("Drucke Bericht", LanguageManager.GetTranslation("PrintTo", "Bericht"));
            // A key missing from the selected language comes back as its name in brackets instead
            // of throwing.
            Assert.Equal("[Missing]", LanguageManager.GetTranslation("Missing"));

            // "sv" has no captions, so the selected language falls back to "en".
            LanguageManager.SetSelectedLanguage("sv");
            Assert.Equal("en", LanguageManager.GetSelectedLanguage());
        }

        [Fact]
        public void PrintRulesOfTheTenantConfigurationApplyToAJob()
        {
            // A fresh temporary root lets the test check that PrintRules.json is written under its
            // ConfPath.
            DefaultValues.SetRootPath(Directory.CreateTempSubdirectory().FullName);
            PrintRuleUtils.UpdatePrintRulesFromTenantConfig(@"{
                ""name"": ""Tenant"",
                ""_embedded"": { ""printRuleConfiguration"": [ {
                    ""printRuleConfiguration"": { ""enabledPrintRules"": true, ""ruleList"": [
                        { ""enabled"": true, ""type"": ""DUPLEX_MODE"", ""threshold"": 10, ""groups"": [] },
                        { ""enabled"": true, ""type"": ""BLACK_AND_WHITE"", ""threshold"": 0, ""groups"": [ ""g-students"" ] },
                        { ""enabled"": false, ""type"": ""BLACK_AND_WHITE"", ""threshold"": 0, ""groups"": [] } ] } } ] } }");

            int bw, duplex;
            // A student group and 12 pages select both the group-bound BLACK_AND_WHITE rule and
            // the DUPLEX_MODE rule (threshold 10, no groups), giving 1 and 1. The disabled third
            // rule adds nothing.
            PrintRuleUtils.GetPrintRulesMatchingUserAndJob(new List<string> { "g-students" }, 12, out bw, out duplex);
            Assert.Equal(1, bw);
            Assert.Equal(1, duplex);

            // With another group and 9 pages, neither enabled rule matches, so both outputs are 0.
            PrintRuleUtils.GetPrintRulesMatchingUserAndJob(new List<string> { "g-staff" }, 9, out bw, out duplex);
            Assert.Equal(0, bw);
            Assert.Equal(0, duplex);
            Assert.True(File.Exists(Path.Combine(DefaultValues.ConfPath, "PrintRules.json")));
        }
    }
}
