/*
 * Keeps release items for print jobs in two places: per-printer queues keyed by sign id and one
 * list of released items. Both sit behind a single lock and are written to Releases.json under
 * DefaultValues.ConfPath after each change. At startup, readStatusFromDisk loads the file, relinks
 * every item to its JobData by JSON file name, ignoring case, and purges items whose job is gone.
 * Items move between states only through setReleaseItemReleased and removeReleaseItem, which match
 * stored items by substring of their ids rather than by reference. Lookups hand back the stored
 * item objects, while the list getters return new lists.
 */
#nullable enable
using JobInformation;
using Newtonsoft.Json;
using PixDefault;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JobManagement
{
    /// <summary>
    /// PersistedReleaseItems saves the collections of ReleaseItem(s)
    /// </summary>
    public class PersistedReleaseItems
    {
        /// <summary>
        /// Key is the printer sign id passed to addNewReleaseItemToPrinter; the public setters let
        /// JsonConvert fill both collections when the file is read.
        /// </summary>
        public Dictionary<String, List<releaseItem>> ReleaseJobs { get; set; } = new Dictionary<String, List<releaseItem>>();
        public List<releaseItem> ReleasedItems { get; set; } = new List<releaseItem>();
    }

    public class ReleaseItemManager
    {
        /// <summary>
        /// Guards both collections and the file. The private helpers take no lock and rely on their
        /// callers holding it; C# locks are reentrant, so cleanUpReleaseItems can call
        /// removeReleaseItem while already inside it.
        /// </summary>
        private object usageLock = new object();

        Dictionary<String, List<releaseItem>> releaseJobs = new Dictionary<String, List<releaseItem>>();
        List<releaseItem> releasedItems = new List<releaseItem>();

        /// <summary>
        /// Serializes both collections and replaces the whole file, since FileMode.Create truncates
        /// it. Any exception is only logged, so callers never learn the write failed and the
        /// in-memory state stays as it is.
        /// </summary>
        void WriteToDisk()
        {
            try
            {
                PersistedReleaseItems persisted = new PersistedReleaseItems();
                persisted.ReleaseJobs = releaseJobs;
                persisted.ReleasedItems = releasedItems;

                String pr_statusFilePath = System.IO.Path.Combine(DefaultValues.ConfPath, "Releases.json");
                using (FileStream fileStream = System.IO.File.Open(pr_statusFilePath, FileMode.Create, FileAccess.Write))
                {
                    byte[] b = new UTF8Encoding(true).GetBytes(JsonConvert.SerializeObject(persisted));
                    fileStream.Write(b, 0, b.Length);
                }
            }
            catch (Exception e)
            {
                Log.Error("ReleaseItemManager: WriteToDisk: ERROR writing status to disk", e);
            }
        }

        void ReadFromDisk()
        {
            PersistedReleaseItems persisted = new PersistedReleaseItems();
            String pr_statusFilePath = System.IO.Path.Combine(DefaultValues.ConfPath, "Releases.json");
            // A missing file leaves the collections empty, because persisted still holds its
            // freshly created, empty lists.
            if (System.IO.File.Exists(pr_statusFilePath) == true)
            {
                try
                {
                    String pr_releaseJson = System.IO.File.ReadAllText(pr_statusFilePath);
                    // An empty file is skipped and treated like a missing one.
                    if (pr_releaseJson != null && pr_releaseJson.Length > 0)
                    {
                        persisted = JsonConvert.DeserializeObject<PersistedReleaseItems>(pr_releaseJson);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("ReleaseItemManager: ReadFromDisk: ERROR reading status from disk", e);
                    // The unreadable file is removed so the next start does not fail on it again.
                    // persisted is still the empty instance here.
                    System.IO.File.Delete(pr_statusFilePath);
                }
            }
            // Replaces the collection references outright; lists handed out earlier by the getters
            // are copies and do not follow this change.
            this.releaseJobs = persisted.ReleaseJobs;
            this.releasedItems = persisted.ReleasedItems;
        }

        /// <summary>
        /// Each item gets a fresh reference to the JobData whose jdJSONfilename equals its
        /// JSONfilename, ignoring case. With 5 items and 100 jobs that is up to 500 comparisons. An
        /// item with no match ends up with a null jd.
        /// </summary>
        void SetJobDataOfReleaseItems(List<JobData> allJobs)
        {
            foreach (releaseItem releasedItem in releasedItems)
            {
                releasedItem.jd = allJobs.Find(j => String.Compare(j.jdJSONfilename, releasedItem.JSONfilename, true) == 0);
            }
            foreach (KeyValuePair<String, List<releaseItem>> jlPair in releaseJobs)
            {
                foreach (releaseItem jpItem in jlPair.Value)
                {
                    jpItem.jd = allJobs.Find(j => String.Compare(j.jdJSONfilename, jpItem.JSONfilename, true) == 0);
                }
            }
        }

        /// <summary>
        /// For callers that changed a stored item in place, since nothing else persists such edits.
        /// </summary>
        public void onReleaseItemModified()
        {
            lock (usageLock)
            {
                WriteToDisk();
            }
        }

        public void readStatusFromDisk(List<JobData> allJobs)
        {
            lock (usageLock)
            {
                // Order matters: the items must be linked to job data before cleanup, because
                // cleanup judges each item by its jd.
                ReadFromDisk();
                SetJobDataOfReleaseItems(allJobs); // make sure the jobdata are in sync
                // Writes to disk again only if something was purged; the nested lock is fine
                // because the same thread already holds it.
                cleanUpReleaseItems(allJobs); // now clean up those items which have no jobdata anymore
                int releasedCount = this.releasedItems.Count;
                int queuedCount = 0;
                foreach (KeyValuePair<String, List<releaseItem>> jlPair in releaseJobs)
                {
                    queuedCount += jlPair.Value.Count;
                }
                Log.Debug("ReleaseItemManager: readStatusFromDisk: Found {0} queued, {1} released", queuedCount, releasedCount);
            }
        }

        public void cleanUpReleaseItems(List<JobData> allJobs)
        {
            lock (usageLock)
            {
                // Collected first, because removing from a list while a foreach enumerates it
                // throws InvalidOperationException.
                List<releaseItem> itemsToPurge = new List<releaseItem>(); // catch all expired or faulty

                // search released collection
                foreach (releaseItem item in releasedItems)
                {
                    // Purged when there is no job data, the JobID is null or empty, or no job in
                    // allJobs has exactly the same JobID (case-sensitive).
                    if (item.jd == null || String.IsNullOrEmpty(item.jd.JobID) == true || allJobs.Find(j => j.JobID == item.jd.JobID) == null)
                    {
                        itemsToPurge.Add(item);
                    }
                }

                // search queues per printer
                foreach (KeyValuePair<String, List<releaseItem>> jlPair in releaseJobs)
                {
                    foreach (releaseItem item in jlPair.Value)
                    {
                        if (item.jd == null || String.IsNullOrEmpty(item.jd.JobID) == true || allJobs.Find(j => j.JobID == item.jd.JobID) == null)
                        {
                            itemsToPurge.Add(item);
                        }
                    }
                }

                foreach (releaseItem item in itemsToPurge)
                {
                    Log.Debug("ReleaseItemManager: cleanUpReleaseItems: Purging {0}", DefaultValues.getResourceID(item.releaseId));
                    // Each removal also rewrites the file, so purging n items writes it n times
                    // plus once more below.
                    this.removeReleaseItem(item);
                }

                if (itemsToPurge.Count > 0)
                    WriteToDisk();
            }
        }

        /// <summary>
        /// Search a ReleaseItem in the collection of released jobs. The search matches
        /// parts of the ReleaseID and the JobID.
        /// </summary>
        /// <param name="releaseId">String that contains a part of a ReleaseID</param>
        /// <returns>Found ReleaseItem, if not found then null</returns>
        public releaseItem? findReleasedItemById(String releaseId, String jobId)
        {
            lock (usageLock)
            {
                // Case-sensitive substring match on both ids, returning the first hit in list
                // order; unlike findReleaseById there is no fallback to the release id alone.
                releaseItem? rli = releasedItems.Find(i => i.releaseId.Contains(releaseId) && i.jd.JobID.Contains(jobId));
                return rli;
            }
        }

        /// <summary>
        /// Search a ReleaseItem in the printer queues. The search matches parts of the ReleaseID
        /// and JobID first, then parts of the ReleaseID only, ignoring case.
        /// </summary>
        /// <param name="releaseId">String that contains a part of a ReleaseID</param>
        /// <returns>Found ReleaseItem, if not found then null</returns>
        public releaseItem? findReleaseById(String releaseId, String jobId)
        {
            lock (usageLock)
            {
                // Lowercasing both sides turns Contains into a case-insensitive substring test.
                String releaseId_lower = releaseId.ToLower();
                String jobId_lower = jobId.ToLower();
                foreach (var jlPair in releaseJobs)
                {
                    foreach (releaseItem item in jlPair.Value)
                    {
                        String rli_releaseId_lower = item.releaseId.ToLower();
                        String rli_JobId_lower = item.jd.JobID.ToLower();
                        if (rli_releaseId_lower.Contains(releaseId_lower) && rli_JobId_lower.Contains(jobId_lower))
                            return item;
                    }
                }
                // The second pass ignores the job id. For example, with releaseId "ab" and jobId
                // "x", an item with release "abc" and job "y" fails the first pass but is returned
                // here when no item matches both ids.
                foreach (var jlPair in releaseJobs)
                {
                    foreach (releaseItem item in jlPair.Value)
                    {
                        if (item.releaseId.ToLower().Contains(releaseId_lower))
                            return item;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Search a ReleaseItem in all collections, no matter if released or just queued. The search
        /// is performed for an exact match.
        /// </summary>
        /// <param name="JSONFileName">JSON file name of the original print job that is referenced in the ReleaseItem</param>
        /// <returns>Found ReleaseItem, if not found then null</returns>
        public releaseItem? findReleaseByJobJSON(String JSONFileName)
        {
            // Exact match ignoring case. Queues are searched before the released list, so if the
            // same file name is in both, the queued item wins.
            lock (usageLock)
            {
                foreach (var jlPair in releaseJobs)
                {
                    foreach (releaseItem item in jlPair.Value)
                    {
                        if (String.Compare(JSONFileName, item.JSONfilename, true) == 0)
                            return item;
                    }
                }
                foreach (releaseItem item in releasedItems)
                {
                    if (String.Compare(JSONFileName, item.JSONfilename, true) == 0)
                        return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Queued items come first, then released ones. Items without job data, whose job is
        /// deleted on the server, or whose first action is TrackingDeleted are left out. The list
        /// is new, but the items are the stored objects.
        /// </summary>
        public List<releaseItem> getPendingReleaseItems()
        {
            lock (usageLock)
            {
                List<releaseItem> pendingItems = new List<releaseItem>();
                foreach (var jlPair in releaseJobs)
                {
                    foreach (releaseItem item in jlPair.Value)
                    {
                        JobData? j = item.jd;
                        if (j != null)
                        {
                            if (j.serverState != JobServerState.Deleted && item.GetFirstAction() != JobServerActions.TrackingDeleted)
                                pendingItems.Add(item);
                        }
                    }
                }
                foreach (releaseItem item in releasedItems)
                {
                    JobData? j = item.jd;
                    if (j != null)
                    {
                        if (j.serverState != JobServerState.Deleted && item.GetFirstAction() != JobServerActions.TrackingDeleted)
                            pendingItems.Add(item);
                    }
                }
                return pendingItems;
            }
        }


        /// <summary>
        /// The queue for a sign id is created with its first item; adding the same item twice is
        /// not prevented.
        /// </summary>
        public void addNewReleaseItemToPrinter(releaseItem item, String signId)
        {
            lock (usageLock)
            {
                if (releaseJobs.ContainsKey(signId) == true)
                {
                    releaseJobs[signId].Add(item);
                }
                else
                {
                    releaseJobs.Add(signId, new List<releaseItem>() { item });
                }
                WriteToDisk();
            }
            // Logged after the lock is released, so the file write above is not held up by
            // logging.
            Log.Debug("ReleaseItemManager: addNewReleaseItemToPrinter: {0} [{1} {2}]", signId, DefaultValues.getResourceID(item.releaseId), DefaultValues.getResourceID(item.jd.JobID));
        }

        /// <summary>
        /// Remove a single ReleaseItem from all collections. Use this only if the ReleaseItem is not needed
        /// anymore, for example if it has been released successfully.
        /// </summary>
        /// <param name="item">ReleaseItem to remove</param>
        public void removeReleaseItem(releaseItem item)
        {
            // Both ids are computed before locking. jobId is null when the item has no job data;
            // then only stored items that also lack job data can match.
            String releaseId = DefaultValues.getResourceID(item.releaseId);
            String? jobId = (item.jd == null ? null : DefaultValues.getResourceID(item.jd.JobID));

            lock (usageLock)
            {
                // Matching is by Contains, not by reference: every item whose release id contains
                // releaseId and whose JobID contains jobId is removed, both from the released list
                // and from each queue.
                this.releasedItems.RemoveAll(ri => ri.releaseId.Contains(releaseId)
                    && ((jobId == null && ri.jd == null) || (jobId != null && ri.jd != null && ri.jd.JobID.Contains(jobId))));

                // Queues emptied here stay in the dictionary, so their sign ids are still returned
                // by getPrinterSignIds.
                foreach (var jlPair in releaseJobs)
                {
                    jlPair.Value.RemoveAll(ri => ri.releaseId.Contains(releaseId)
                        && ((jobId == null && ri.jd == null) || (jobId != null && ri.jd != null && ri.jd.JobID.Contains(jobId))));
                }

                this.WriteToDisk();
            }

            Log.Debug("ReleaseItemManager: removeReleaseItem: [{0} {1}]", releaseId, jobId ?? "(N/A)");
        }

        /// <summary>
        /// Sets the ReleaseItem as "released", that means it becomes a member of the released job list
        /// and it is removed from all release item queues. Job release happens when the print job has
        /// finished successfully.
        /// </summary>
        /// <param name="item">ReleaseItem to set as released</param>
        public void setReleaseItemReleased(releaseItem item)
        {
            // Same id computation and null-job rule as in removeReleaseItem.
            String releaseId = DefaultValues.getResourceID(item.releaseId);
            String? jobId = (item.jd == null ? null : DefaultValues.getResourceID(item.jd.JobID));

            lock (usageLock)
            {
                // Removes the item, and any item whose ids contain the same ids, from every
                // printer queue.
                foreach (var jlPair in releaseJobs)
                {
                    jlPair.Value.RemoveAll(ri => ri.releaseId.Contains(releaseId)
                        && ((jobId == null && ri.jd == null) || (jobId != null && ri.jd != null && ri.jd.JobID.Contains(jobId))));
                }

                // Older matching entries are dropped first, so that after the Add below the
                // released list holds one entry for these ids: the object passed in.
                releasedItems.RemoveAll(ri => ri.releaseId.Contains(releaseId)
                    && ((jobId == null && ri.jd == null) || (jobId != null && ri.jd != null && ri.jd.JobID.Contains(jobId))));
                releasedItems.Add(item);

                this.WriteToDisk();
            }

            Log.Debug("ReleaseItemManager: setReleaseItemReleased: [{0} {1}]", releaseId, jobId ?? "(N/A)");
        }


        /// <summary>
        /// Lists every key, including sign ids whose queue is now empty.
        /// </summary>
        public List<String> getPrinterSignIds()
        {
            lock (usageLock)
            {
                List<String> signIds = new List<string>();
                foreach (var jlPair in releaseJobs)
                {
                    signIds.Add(jlPair.Key);
                }
                return signIds;
            }
        }

        /// <summary>
        /// A copy, so callers can iterate without holding the lock; the items in it are still the
        /// shared objects. An unknown sign id gives an empty list, not null.
        /// </summary>
        public List<releaseItem> getReleaseItemsOfPrinter(String signId)
        {
            lock (usageLock)
            {
                if (releaseJobs.ContainsKey(signId) == false)
                    return new List<releaseItem>();
                else
                    return new List<releaseItem>(this.releaseJobs[signId]);
            }
        }

    }
}
