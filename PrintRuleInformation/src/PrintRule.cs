/*
 * Defines the print-rule data model, stored and loaded as JSON, in which a configuration holds a
 * global enable flag and a list of typed rules.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrintRuleInformation
{
    /// <summary>
    /// StringEnumConverter makes the rule type read and write as its member name, such as
    /// "DUPLEX_MODE", instead of a number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrintRuleType
    {
        BLACK_AND_WHITE,
        DUPLEX_MODE,
    }


    public class PrintRule
    {
        public bool enabled = false;
        public PrintRuleType type = PrintRuleType.BLACK_AND_WHITE;
        /// <summary>
        /// 0 means no page minimum, since the matcher checks the threshold only when it is above
        /// zero.
        /// </summary>
        public int threshold = 0;
        public List<String> groups = new List<String>();
    }

    public class PrintRuleConfiguration
    {
        public bool enabledPrintRules = false;
        public List<PrintRule> ruleList = new List<PrintRule>();
    }
}
