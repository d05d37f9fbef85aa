/*
 * Rewrites printer queue DACLs so that the domain groups assigned to each queue get access. Both
 * public entry points first need a domain PrincipalContext and at least one configured domain, and
 * return otherwise. setPermissionQueue matches the queue's group ids to configuration groups,
 * records the group names per queue in queueGroups and resolves each group's SID into the Sids
 * cache; both caches are static, shared across calls and locked separately. Only when either cache
 * changes does setPrinterSecurity read the queue's SDDL, parse its ACEs with doAnalyzeAce, filter
 * and extend them in doBuildAce, and write the result back.
 */
using System;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using ConfigInformation;
using PrinterInformation;
using ConfigurationUtils;
using PixDefault;
using SimpleLog;
using WindowsPrintersUtils;

namespace WinPlatformSupport
{
    [SupportedOSPlatform("windows")]
    public class PrinterPermissionUtils
    {
        // Adding prefix to accept these sids: 
        //  BA - BUILTIN\Administrators
        //  AC - ALL APPLICATION PACKAGES
        //  https://learn.microsoft.com/en-us/windows/win32/secauthz/sid-strings
        private static List<string> allowed = new List<string> { "S-1-5-32-544", "S-1-15-2-1", "S-1-15-3" };

        // Static variables
        //  Sid cache for groups found
        //  queueGroups caches groups pr queue
        private static Dictionary<string, domainSids> Sids = new Dictionary<string, domainSids>();
        /// <summary>
        /// Maps a queue name to the group names last applied to it. setPermissionQueue compares
        /// against it to decide whether the DACL needs rewriting, and clearing an entry makes the
        /// next call treat every group as new. Sids, above, maps a group name to its domain and
        /// SID; this class only ever adds to it.
        /// </summary>
        private static Dictionary<string, List<string>> queueGroups = new Dictionary<string, List<string>>();


        // Helper classes

        private class domainSids
        {
            /// <summary>
            /// Set to the group's onPremDomain or to the first configured domain;
            /// setPrinterSecurity reads only sid.
            /// </summary>
            public string domain;
            public SecurityIdentifier sid;

            public domainSids(string _domain, SecurityIdentifier _sid)
            {
                domain = _domain;
                sid = _sid;

            }
        }
        /// <summary>
        /// Wraps one SID string for doBuildAce, which adds three ACEs for each entry.
        /// </summary>
        private class queueSids
        {
            public bool found;
            public string sid;

            public queueSids(string _sid)
            {
                sid = _sid;
                found = false;
            }
        }

        /// <summary>
        /// Holds the six semicolon-separated fields of one SDDL ACE string, in the order type,
        /// flags, rights, object GUID, inherited object GUID and trustee.
        /// </summary>
        private class ACE
        {
            public string aceType;
            public string aceFlags;
            public string acePermissions;
            public string aceObject;
            public string aceInheritedObject;
            public string aceTrustee;

            public ACE(string aceString)
            {
                // Drops the first and last characters (the parentheses) and splits on ';', so
                // "(A;;RC;;;BA)" gives ["A", "", "RC", "", "", "BA"]. With any other part count
                // every field stays null, and a string shorter than two characters throws, which
                // doAnalyzeAce catches.
                string[] strings = aceString.Substring(1, aceString.Length - 2).Split(';');
                if (strings.Count() == 6)
                {
                    aceType = strings[0];
                    aceFlags = strings[1];
                    acePermissions = strings[2];
                    aceObject = strings[3];
                    aceInheritedObject = strings[4];
                    aceTrustee = strings[5];
                }
            }
            /// <summary>
            /// Builds an allow ("A") ACE with empty object fields; flags CIIO, rights RC and
            /// trustee S give "(A;CIIO;RC;;;S)" from toString.
            /// </summary>
            public ACE(string flags, string permissions, string trustee)
            {
                aceType = "A";
                aceFlags = flags;
                acePermissions = permissions;
                aceObject = string.Empty;
                aceInheritedObject = string.Empty;
                aceTrustee = trustee;
            }
            /// <summary>
            /// Reverses the parsing constructor, rebuilding the parenthesised form from the six
            /// fields.
            /// </summary>
            public string toString()
            {
                return $"({aceType};{aceFlags};{acePermissions};{aceObject};{aceInheritedObject};{aceTrustee})";
            }
        }

        const long Read = 0x00020000;
        const long ManageDocuments = 0x000F0030;
        const long Print = 0x000F0008;


        //
        // Public API
        //

        //
        // SetPrinterDetailPermissions
        public static void SetPrinterDetailPermissions(PrinterInformation.PrinterDetails details)
        {
            // Returns without any change when there is no domain context or no configured domain.
            PrincipalContext ctx = getContext();
            List<string> domains = getDomains();
            if (ctx == null || domains.Count()==0)
            {
                return;
            }
            // Get queue from cache (resId)
            QueueInfo q = PrinterInfoUtils.GetQueueInfoByResId(details.resId);
            // Read with the argument false; when the result is false, setPermissionQueue resets
            // the queue instead of applying groups.
            bool useQueuePermission = PixDefault.DefaultValues.getUseQueuePermission(false);

            if (q != null)
            {
                // Clear the cache for the details, if existing.
                lock (queueGroups)
                {
                    // Clears the entry stored under q.name so that every group found counts as new
                    // and the DACL is rewritten. setPermissionQueue keys by details.name, so this
                    // forces a rewrite only when the two names are equal.
                    if (queueGroups.ContainsKey(q.name))
                    {
                        queueGroups[q.name].Clear();
                    }
                }
                setPermissionQueue(details.name, q, ctx, domains, useQueuePermission);
            }
            else
            {
                SimpleLog.Log.Debug("SetPrinterDetailPermissions:, Not able to lookup queue, Name: {0}, id: {1}", details.name, details.resId);
            }
        }

        //
        // SetQueuePermissions
        public static void SetQueuePermissions(List<QueueInfo> installedQueues)
        {
            PrincipalContext ctx = getContext();
            List<string> domains = getDomains();
            if (ctx == null || domains.Count() == 0)
            {
                return;
            }
            bool useQueuePermission = DefaultValues.getUseQueuePermission(false);
            foreach (var q in installedQueues)
            {
                // Each queue is keyed by the name built from printer type, queue name and sign id,
                // and the same name is passed to WindowsPrinters to read and write its security.
                setPermissionQueue(PrinterInfoUtils.makeNameWithSignId(q.printer.type, q.name, q.printer.signId), q, ctx, domains, useQueuePermission);
            }
        }

        //
        // Private part


        private static PrincipalContext getContext()
        {
            PrincipalContext ctx = null;
            try
            {
                // Throws when no domain can be reached; the null returned then makes both public
                // methods stop.
                ctx = new PrincipalContext(ContextType.Domain);
                SimpleLog.Log.Debug("setPrinterSecurity: Context, server: {0}, container: {1}, name: {2}", ctx.ConnectedServer, ctx.Container, ctx.Name );
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Debug("setPrinterSecurity:, no Domain Context: ex: {0}", ex.Message);
            }
            return ctx;
        }
        /// <summary>
        /// Takes every azure provider's primary_domain and uses google provider names only when
        /// azure yields none. Later code reads only domains[0], as the fallback domain for groups
        /// without an onPremDomain.
        /// </summary>
        private static List<string> getDomains()
        {
            ConfigInfo cfg = ConfigInfoUtils.getConfiguration();
            List<string> domains = new List<string>();
            if (cfg.providers.ContainsKey("azure"))
            {
                foreach (var dom in cfg.providers["azure"])
                {
                    domains.Add(dom.primary_domain);
                }
            }
            if (domains.Count() == 0 && cfg.providers.ContainsKey("google"))
            {
                foreach (var dom in cfg.providers["google"])
                {
                    domains.Add(dom.name);
                }
            }
            if (domains.Count() == 0)
            {
                SimpleLog.Log.Debug("setPrinterSecurity: Nothing to do, no domains");
            }
            return domains;
        }

        //
        // setPermissionQueue - builds the list of groups, for the specific queue (look'd up by queue id) and then apply new permissons
        //
        private static void setPermissionQueue(string qName, QueueInfo queue, PrincipalContext ctx, List<string> domains, bool useGroups)
        {
            // With queue permissions turned off, every call empties the cache entry and passes
            // null security for the queue, whether or not groups were applied before.
            if (useGroups == false)
            {
                lock (queueGroups)
                {
                    if (queueGroups.ContainsKey(qName))
                    {
                        queueGroups[qName].Clear();
                    }
                }
                WindowsPrinters.setPrinterSecurity(qName, null);
                return;
            }

            // build up a List of groups for the queue
            if (queue.groups == null || queue.groups.Count() == 0)
            {
                // No groups from queueInfo - revert to default Queue Permissions is *anything* in Queues Groups...

                lock (queueGroups)
                {
                    // Resets only when groups were applied earlier, so a queue that never had
                    // groups is left untouched on every call.
                    if (queueGroups.ContainsKey(qName) && queueGroups[qName].Count() > 0)
                    {
                        SimpleLog.Log.Debug("setPrinterSecurity: setPermissionQueue, no groups, setting default permissions, queue: {0}", qName);
                        queueGroups[qName].Clear();
                        WindowsPrintersUtils.WindowsPrinters.setPrinterSecurity(qName, null);
                    }
                }
                return;
            }

            // Build list of groupInfos for the queue
            List<groupInfo> groups = new List<groupInfo>();
            ConfigInfo cfg = ConfigInfoUtils.getConfiguration();

            // queue.groups holds group ids; each is matched to a configuration groupInfo by Id,
            // and each groupInfo is added once.
            foreach (string group in queue.groups)
            {
                foreach (groupInfo gr in cfg.groups)
                {
                    if (gr.Id == group && !groups.Contains(gr))
                    {
                        groups.Add(gr);
                    }
                }
            }
            if (groups.Count() == 0)
            {
                // Missing members, so queue is not yet updated...
                return;
            }
            // changed becomes true when the cached name set gains or loses a name, or when a new
            // SID is resolved. For example, cache {A, B} and groups {B, C} first add C, then drop
            // A, leaving {B, C} with changed true.
            bool changed = false;
            lock (queueGroups)
            {
                if (!queueGroups.ContainsKey(qName))
                {
                    queueGroups.Add(qName, new List<string>());
                }
                // Add/remove groups for queue, to ensure it is up-to-date
                // First add new groups
                foreach (var grp in groups)
                {
                    if (!queueGroups[qName].Contains(grp.name))
                    {
                        queueGroups[qName].Add(grp.name);
                        changed = true;
                    }
                }
                // Next remove groups
                List<string> tmpGroups = new List<string>();
                foreach(var grp in queueGroups[qName])
                {
                    if (groups.Exists(g => g.name == grp))
                    {
                        tmpGroups.Add(grp);
                    }
                    else
                    {
                        changed = true;
                    }
                }
                queueGroups[qName] = tmpGroups;
            }

            lock (Sids)
            {
                // Add missing sids to our sid cache
                foreach (var grp in groups)
                {
                    // A group's SID is looked up once per process, and later calls reuse the
                    // cached entry.
                    if (!Sids.ContainsKey(grp.name))
                    {
                        // The group name is resolved in the domain context first; onPremSID is
                        // used only when that search finds nothing.
                        GroupPrincipal tmpGrp = GroupPrincipal.FindByIdentity(ctx, grp.name);
                        if (tmpGrp != null)
                        {
                            string tmpDom;
                            if (!string.IsNullOrEmpty(grp.onPremDomain))
                            {
                                tmpDom = grp.onPremDomain;
                            }
                            else
                            {
                                tmpDom = domains[0];
                            }
                            domainSids sid = new domainSids(tmpDom, tmpGrp.Sid);
                            Sids.Add(grp.name, sid);
                            changed = true;
                        }
                        else
                        {
                            // Returning here ends the whole queue update: SIDs resolved earlier in
                            // this loop stay cached and queueGroups has already been updated
                            // above, but no security is written on this call.
                            if (string.IsNullOrEmpty(grp.onPremSID))
                            {
                                SimpleLog.Log.Debug("setPrinterSecurity: setPermissionQueue, groupName not found: {0}", grp.name);
                                // Still not populated...
                                //  Should not happen, as the sync server should ensure that groupinfo is updated
                                return;
                            }
                            string tmpDom;
                            if (!string.IsNullOrEmpty(grp.onPremDomain))
                            {
                                tmpDom = grp.onPremDomain;
                            }
                            else
                            {
                                tmpDom = domains[0];
                            }
                            SecurityIdentifier sid = null;
                            try
                            {
                                // A malformed onPremSID makes the constructor throw; the catch
                                // logs the error and returns, so again no security is written for
                                // this queue on this call.
                                sid = new SecurityIdentifier(grp.onPremSID);
                            }
                            catch (Exception ex)
                            {
                                SimpleLog.Log.Debug("setPrinterSecurity: setPermissionQueue, Failed to create SID from onPremSid '{0}' for group '{1}', exception details:", grp.onPremSID, grp.name);
                                SimpleLog.Log.Debug(ex);
                                return; // if this happen for a group - so we ignore it
                            }
                            domainSids domSid = new domainSids(tmpDom, sid);
                            Sids.Add(grp.name, domSid);
                            changed = true;
                        }
                    }
                }
            }
            // Skips the write when neither the group set nor any SID changed, so repeated calls
            // with the same groups touch the printer only once.
            if (!changed)
            {
                return;
            }
            // At this point queueGroups has an entry for qName and every name in it has a Sids
            // entry, which setPrinterSecurity depends on because it indexes both directly.
            setPrinterSecurity(qName, domains, groups);
        }

        // Analyze ACE, returning a list of 
        private static List<ACE> doAnalyzeAce(string ace)
        {
            List<ACE> res = new List<ACE>();
            if (string.IsNullOrEmpty(ace) || ace.IndexOf('(') < 0)
            {
                return res;
            }
            // Parsing starts at the first '(', so a leading "D:" and any text before the first ACE
            // are dropped. Each pass cuts one "(...)" and continues after its ')':
            // "D:(A;;RC;;;BA)(A;;RC;;;AC)" gives two ACEs.
            string dta = ace.Substring(ace.IndexOf('('));

            if (string.IsNullOrEmpty(dta))
            {
                return res;
            }

            try
            {
                do
                {
                    // With no ')' left, IndexOf returns -1, the slice is empty and the ACE
                    // constructor throws on it. The catch then clears the list, so a malformed
                    // string yields no ACEs and nothing is written.
                    string aceString = dta.Substring(0, dta.IndexOf(')') + 1);
                    dta = dta.Substring(dta.IndexOf(')') + 1);

                    ACE _ace = new ACE(aceString);
                    res.Add(_ace);

                } while (!string.IsNullOrEmpty(dta));
            }
            catch (Exception ex)
            {
                // erroneous ACE string, as the decode went outside boundaries
                SimpleLog.Log.Error("setPrinterSecurity: Analyze ACE string, ex: {0}, String: {1}", ex.Message, ace);
                res.Clear();
            }
            return res;
        }

        /// <summary>
        /// Keeps ACEs for BA and AC and for SID trustees that start with an allowed prefix, drops
        /// WD, CO and any other alias trustee, then appends the queue's groups. The result holds
        /// only a DACL, "D:" followed by each ACE, with no DACL flags.
        /// </summary>
        private static string doBuildAce(List<ACE> aces, List<queueSids> sids)
        {
            List<ACE> newAces = new List<ACE>();

            foreach (var ace in aces)
            {
                switch (ace.aceTrustee)
                {
                    case "WD":
                    case "CO":
                        // Remove all world and anonymous, as they blur the security...
                        break;
                    case "BA":
                    case "AC":
                        // Keep administrator and AC Generic to give driver installation permissions
                        newAces.Add(ace);
                        break;
                    default:
                        // other Ace's SID - keep, if in list.
                        if (ace.aceTrustee.StartsWith(@"S-1-"))
                        {
                            bool found = false;
                            foreach (var tstStr in allowed)
                            {
                                if (ace.aceTrustee.StartsWith(tstStr))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (found)
                            {
                                newAces.Add(ace);
                            }
                        }

                        break;
                }
            }
            // Add our group sids
            foreach (var sid in sids)
            {
                // Each group SID gets three allow ACEs: SWRC with no flags, RC with CIIO and
                // RPWPSDRCWDWO with OIIO. One SID S adds
                // "(A;;SWRC;;;S)(A;CIIO;RC;;;S)(A;OIIO;RPWPSDRCWDWO;;;S)".
                ACE addAce = new ACE("", "SWRC", sid.sid);
                newAces.Add(addAce);
                addAce = new ACE("CIIO", "RC", sid.sid);
                newAces.Add(addAce);
                addAce = new ACE("OIIO", "RPWPSDRCWDWO", sid.sid);
                newAces.Add(addAce);
            }


            // Now build ACE string
            string aceString = "D:";
            foreach (var ace in newAces)
            {
                aceString += ace.toString();
            }
            return aceString;
        }


        //
        // Main work function
        //
        //
        // 
        //  Algorithm is as follows
        //      Get Printer Acl
        //      analyze both D: (dacl and S: (sacl)
        //      if analyze errors - do nothing
        //      Build ACE list containing  -  groups/SIDS
        //          Remove WD and CO permissions
        //      Rebuild ACE string and SET
        private static void setPrinterSecurity(string queueName, List<string> domains, List<groupInfo> groups)
        {
            SimpleLog.Log.Debug("setPrinterSecurity: Testing queue: {0}, domains: {1}, groups: {2}", queueName, domains.Count, groups.Count);

            // Fix Dacl

            List<ACE> aces = doAnalyzeAce(WindowsPrinters.getPrinterSecurity(queueName));
            // An empty or unparseable descriptor stops here, leaving the printer's security as it
            // was.
            if (aces == null || aces.Count() == 0)
            {
                return;
            }

            // Find the domain-sid el
            List<queueSids> dSids = new List<queueSids>();

            // Only SIDs of the names currently cached for this queue are added; queueGroups and
            // Sids are indexed directly, so both must hold the entries setPermissionQueue has just
            // stored.
            foreach (var grp in queueGroups[queueName])
            {
                dSids.Add(new queueSids(Sids[grp].sid.ToString()));
                SimpleLog.Log.Debug("setPrinterSecurity: Adding SID to list, sid: {0}", Sids[grp].sid.ToString());
            }
            string tmpNewAce = doBuildAce(aces, dSids);

            WindowsPrintersUtils.WindowsPrinters.setPrinterSecurity(queueName, tmpNewAce);
        }
    }
}
