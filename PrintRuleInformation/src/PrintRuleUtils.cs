/*
 * Keeps one print-rule configuration in a static field shared by every caller, guarded by a lock,
 * and mirrors it to PrintRules.json in the configured folder. The first locked use loads the file
 * lazily. UpdatePrintRules replaces the configuration from plain JSON.
 * UpdatePrintRulesFromTenantConfig extracts it from a HAL tenant resource.
 * GetPrintRulesMatchingUserAndJob reads the configuration to count black-and-white and duplex
 * rules that apply to a user's groups and a job's page count. Each replacement is written back to
 * disk.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using HalClient.Net.Parser;
using SimpleLog;
using PixDefault;

namespace PrintRuleInformation
{
    public class PrintRuleUtils
    {
        /// <summary>
        /// Each public method that reads or replaces CurrentPrintRuleConfig, or reaches disk, takes
        /// this lock first, so the read-modify-write of the field and file is serialized.
        /// </summary>
        private static object printRuleConfigLock = new object();
        /// <summary>
        /// null means not loaded yet; LoadPrintRulesFromDiskIfNotInMemory fills it on first use.
        /// </summary>
        private static PrintRuleConfiguration CurrentPrintRuleConfig = null;

        private static void WriteToDisk()
        {
            // FileMode.Create truncates an existing file, so a shorter configuration leaves no
            // stale trailing bytes.
            using (FileStream fw = System.IO.File.Open(Path.Combine(PixDefault.DefaultValues.ConfPath, "PrintRules.json"), FileMode.Create, FileAccess.Write))
            {
                byte[] cb = new UTF8Encoding(true).GetBytes(JsonConvert.SerializeObject(CurrentPrintRuleConfig));
                fw.Write(cb, 0, cb.Length);
            }
        }

        private static void ReadFromDisk()
        {
            // Starting from an empty configuration, with rules disabled, means a missing, empty or
            // unreadable file gives a working no-rules state instead of null.
            CurrentPrintRuleConfig = new PrintRuleConfiguration(); // Safety measure if rules are totally broken.
            string path = Path.Combine(PixDefault.DefaultValues.ConfPath, "PrintRules.json");
            if (System.IO.File.Exists(path))
            {
                try
                {
                    string jsonData = System.IO.File.ReadAllText(path);
                    if (!string.IsNullOrEmpty(jsonData))
                    {
                        CurrentPrintRuleConfig = JsonConvert.DeserializeObject<PrintRuleConfiguration>(jsonData);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("PrintRuleUtils: ReadFromDisk: ERROR reading rules from disk", ex);
                    // An unparsable file is removed and the in-memory default stays empty, so the
                    // next successful update recreates the file from scratch.
                    System.IO.File.Delete(path);
                }
            }
            else
            {
                Log.Debug("PrintRuleUtils: ReadFromDisk: Rules file not on disk: {0}", path);
            }
        }

        /// <summary>
        /// Once a read has produced a configuration the field is non-null, so later calls skip the
        /// disk and use memory.
        /// </summary>
        private static void LoadPrintRulesFromDiskIfNotInMemory()
        {
            if (CurrentPrintRuleConfig == null)
            {
                ReadFromDisk();
            }
        }

        /// <summary>
        /// ToLower makes matching case-insensitive, so "TRUE", "T" and "1" give true. "", "null",
        /// "false", "0" and "f" give false, and any other text throws InvalidCastException.
        /// </summary>
        public static bool ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                case "1":
                case "t":
                    return true;
                case "null":
                case "false":
                case "0":
                case "f":
                case "":
                    return false;
                default:
                    throw new InvalidCastException("You can't cast a weird value to a bool!");
            }
        }

        private static bool getBool(ResourceObjectBase res, string attrib)
        {
            // A missing key gives false without calling ToBoolean. A present but unrecognized
            // value throws.
            return res.State.ContainsKey(attrib) && ToBoolean(res.State[attrib].Value);
        }

        private static int getInt(ResourceObjectBase res, string attrib)
        {
            int v = 0;
            if (res.State.ContainsKey(attrib))
            {
                // TryParse leaves v at 0 on failure, so a missing or non-numeric value both give
                // 0.
                int.TryParse(res.State[attrib].Value, out v);
            }
            return v;
        }

        private static string getString(ResourceObjectBase res, string attrib)
        {
            if (res.State.ContainsKey(attrib))
            {
                return res.State[attrib].Value;
            }
            // null marks an absent key, so the caller can tell it apart from an empty value.
            return null;
        }

        /// <summary>
        /// Turns each non-empty href in the named link section into a resource ID, keeping
        /// first-seen order and dropping repeats. Two links to the same resource yield one ID.
        /// </summary>
        private static List<string> getListOfStrings(ResourceObjectBase groups, string section)
        {
            var groupIDs = new List<string>();
            if (groups.Links.ContainsKey(section))
            {
                foreach (LinkObject item in groups.Links[section])
                {
                    string sHref = item.Href.ToString();
                    if (!String.IsNullOrEmpty(sHref))
                    {
                        string sID = PixDefault.DefaultValues.getResourceID(sHref);
                        if (!groupIDs.Contains(sID))
                        {
                            groupIDs.Add(sID);
                        }
                    }
                }
            }
            return groupIDs;
        }

        /// <summary>
        /// Builds a rule from HAL resource state. A missing type keeps the default BLACK_AND_WHITE,
        /// while a type name Enum.TryParse cannot read makes the whole rule null.
        /// </summary>
        private static PrintRule CreatePrintRule(ResourceObjectBase res)
        {
            var rule = new PrintRule();
            rule.enabled = getBool(res, "enabled");
            rule.threshold = getInt(res, "threshold");

            rule.groups = getListOfStrings(res, "groups");

            string typeStr = getString(res, "type");
            if (typeStr != null)
            {
                if (!Enum.TryParse(typeStr, out rule.type))
                {
                    Log.Warning("PrintRuleUtils: Ignoring rule with invalid rule type: {0}", typeStr);
                    return null;
                }
            }

            return rule;
        }

        /// <summary>
        /// Only the exact, case-sensitive operations CREATE and UPDATE are accepted, and both
        /// replace the whole configuration. Anything else returns false and leaves the current
        /// rules untouched.
        /// </summary>
        public static bool UpdatePrintRules(string data, string operation)
        {
            Log.Debug("PrintRuleUtils: UpdatePrintRules: {0}", operation);
            lock (printRuleConfigLock)
            {
                LoadPrintRulesFromDiskIfNotInMemory();
                if (operation.Equals("CREATE") || operation.Equals("UPDATE"))
                {
                    PrintRuleConfiguration newPrintRuleConfig = null;
                    try
                    {
                        // A malformed payload returns false here, leaving the previous
                        // configuration in memory and on disk.
                        newPrintRuleConfig = JsonConvert.DeserializeObject<PrintRuleConfiguration>(data);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("PrintRuleUtils: UpdatePrintRules(): Failed to parse print rule config: {0}", data);
                        Log.Error("PrintRuleUtils: Exception:", ex);
                        return false;
                    }

                    // The JSON literal null deserializes to null without throwing, so it is
                    // rejected separately.
                    if (newPrintRuleConfig == null)
                    {
                        Log.Error("PrintRuleUtils: UpdatePrintRules(): Print rule data not OK: {0}", data);
                        return false;
                    }

                    CurrentPrintRuleConfig = newPrintRuleConfig;
                    // Persisted only after the new configuration has been accepted, so the file
                    // matches what matching now uses.
                    WriteToDisk();
                    Log.Debug("PrintRuleUtils: UpdatePrintRules(): Got {0} rules", CurrentPrintRuleConfig.ruleList.Count);
                    return true;
                }

                Log.Error("PrintRuleUtils: UpdatePrintRules(): Unknown operation: {0}", operation);
                return false;
            }
        }

        /// <summary>
        /// Empty input and tenant resources with no embedded printRuleConfiguration change nothing.
        /// Only the first embedded resource is used, and its state entry holds the configuration as
        /// a nested JSON string.
        /// </summary>
        public static void UpdatePrintRulesFromTenantConfig(string JSON)
        {
            if (string.IsNullOrEmpty(JSON))
            {
                return;
            }
            lock (printRuleConfigLock)
            {
                try
                {
                    var HALParser = new HalJsonParser();
                    var tenantConfigRes = HALParser.ParseResource(JSON);

                    if (tenantConfigRes.Embedded.ContainsKey("printRuleConfiguration"))
                    {
                        var printConfigRes = tenantConfigRes.Embedded["printRuleConfiguration"].First();
                        // Resetting first means a missing state entry or a failed inner parse
                        // leaves an empty, rules-disabled configuration, which is then also
                        // written to disk.
                        CurrentPrintRuleConfig = new PrintRuleConfiguration();

                        try
                        {
                            if (printConfigRes.State.ContainsKey("printRuleConfiguration"))
                            {
                                CurrentPrintRuleConfig = JsonConvert.DeserializeObject<PrintRuleConfiguration>(printConfigRes.State["printRuleConfiguration"].Value);
                            }
                        }
                        catch (Exception Ex)
                        {
                            Log.Error("PrintRuleUtils: UpdatePrintRulesFromTenantConfig, Failed to parse rules, ex: {0}, JSON: {1}", Ex.Message, JSON);
                        }
                        Log.Debug("PrintRuleUtils: UpdatePrintRulesFromTenantConfig: Got {0} rules", CurrentPrintRuleConfig.ruleList.Count);
                        WriteToDisk();
                    }
                }
                catch (Exception Ex)
                {
                    // HAL parse errors land here before any reset, so the previous configuration
                    // survives.
                    Log.Error("PrintRuleUtils: UpdatePrintRulesFromTenantConfig, ex: {0}, JSON: {1}", Ex.Message, JSON);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any group in groupList appears in userGroups. A null or empty
        /// groupList, or null userGroups, gives false.
        /// </summary>
        private static bool IsUserMemberOf(List<string> userGroups, List<string> groupList)
        {
            bool result = false;
            if (groupList != null && groupList.Count > 0)
            {
                foreach (var group in groupList)
                {
                    if (userGroups != null && userGroups.Contains(group))
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Counts enabled rules whose threshold and groups fit the job. With a threshold of 10, a
        /// 9-page job skips the rule and a 10-page job counts it. A rule with no groups applies to
        /// every user. Both counts stay 0 when rules are globally disabled.
        /// </summary>
        public static void GetPrintRulesMatchingUserAndJob(List<string> userGroups, int numPages, out int numMatchingBWRules, out int numMatchingDuplexRules)
        {
            numMatchingBWRules = 0;
            numMatchingDuplexRules = 0;

            lock (printRuleConfigLock)
            {
                LoadPrintRulesFromDiskIfNotInMemory();
                try
                {
                    if (CurrentPrintRuleConfig.enabledPrintRules)
                    {
                        foreach (var rule in CurrentPrintRuleConfig.ruleList)
                        {
                            if (rule.enabled == false)
                                continue;

                            // A rule applies only when numPages is at least its threshold.
                            if ((rule.threshold > 0) && (rule.threshold > numPages))
                                continue;

                            // An empty group list means the rule is not restricted by group.
                            if ((rule.groups.Count > 0) && !IsUserMemberOf(userGroups, rule.groups))
                                continue;

                            switch (rule.type)
                            {
                                case PrintRuleType.BLACK_AND_WHITE:
                                    numMatchingBWRules++;
                                    break;
                                case PrintRuleType.DUPLEX_MODE:
                                    numMatchingDuplexRules++;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // An exception mid-loop is logged, and the out values keep whatever counts
                    // were reached before it.
                    Log.Error("PrintRuleUtils: GetPrintRulesMatchingUserAndJob, Caught exception:", Ex);
                }
            }
        }
    }
}
