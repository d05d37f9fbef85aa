// The cloud stand-in for tests and local runs: print jobs (JobManager). A workstation
// registers every job it keeps (with the user's token) and reports its tracking; a release at a
// printer is the releaseJob the cloud sends the workstation (ReleaseJobJson).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    public class PrintJob
    {
        public string Id;
        /// <summary>The user whose token registered it.</summary>
        public string UserId;
        /// <summary>The workstations that keep it (JobInfo.workstationIds).</summary>
        public readonly List<string> WorkstationIds = new List<string>();
        /// <summary>The JobInfo as the workstation sent it.</summary>
        public JObject JobInfo = new JObject();
        /// <summary>TrackingInfo bodies, in the order received.</summary>
        public readonly List<JObject> Tracking = new List<JObject>();
        /// <summary>The cloud's copy of the document (a CLOUD_JOB release downloads it); null = none.</summary>
        public byte[] Data;
        /// <summary>The signature the download and delete links of the copy carry.</summary>
        public string Sig;
        public bool Deleted;
    }

    public partial class CloudStandIn
    {
        public readonly List<PrintJob> PrintJobs = new List<PrintJob>();

        /// <summary>Tracking states after which a job is no longer one of its workstation's jobs.</summary>
        private static readonly HashSet<string> finalStates = new HashSet<string> { "PRINT_OK", "PRINT_FAILED", "PRINT_CANCELLED" };

        public string PrintJobUrl(string jobId)
        {
            return TenantUrl + "/printjobs/" + jobId;
        }

        private string documentUrl(PrintJob job)
        {
            return PrintJobUrl(job.Id) + "/document?sig=" + job.Sig;
        }

        private JObject printJobJson(PrintJob job)
        {
            JObject json = (JObject)job.JobInfo.DeepClone();
            json["id"] = job.Id;
            json["_links"] = new JObject
            {
                ["self"] = link(PrintJobUrl(job.Id)),
                ["px:tracking"] = link(PrintJobUrl(job.Id) + "/tracking"),
                ["px:owner"] = link(UserUrl(job.UserId))
            };
            return json;
        }

        private PrintJob findPrintJob(string id)
        {
            return PrintJobs.FirstOrDefault(j => j.Id == id && !j.Deleted);
        }

        /// <summary>The job leaves the job lists of its workstations.</summary>
        private void dropFromWorkstations(PrintJob job)
        {
            foreach (Workstation ws in Workstations)
            {
                ws.PrintJobIds.Remove(job.Id);
            }
        }

        /// <summary>
        /// The releaseJob the cloud sends the workstation when the job is released on a queue (id
        /// of the queue): LOCAL_JOB (the workstation prints its copy) or CLOUD_JOB (it downloads
        /// the cloud's copy from downloadUrl, then calls deleteUrl). printjobParameters are sent as
        /// given (null: none). Null for an unknown job or queue.
        /// </summary>
        public JObject ReleaseJobJson(string jobId, string queueId, string jobType = "LOCAL_JOB", JObject printjobParameters = null)
        {
            lock (Sync)
            {
                PrintJob job = findPrintJob(jobId);
                Printer printer = Printers.FirstOrDefault(p => p.Queues.Any(q => q.Id == queueId));
                if (job == null || printer == null)
                {
                    return null;
                }
                JObject release = new JObject
                {
                    ["releaseId"] = PrintJobUrl(job.Id) + "/releases/" + newId(),
                    ["jobType"] = jobType,
                    ["jobInfo"] = job.JobInfo.DeepClone(),
                    ["queue"] = PrinterUrl(printer.Id) + "/queues/" + queueId,
                    ["jobUrl"] = PrintJobUrl(job.Id),
                    ["trackingUrl"] = PrintJobUrl(job.Id) + "/tracking",
                    ["pdl"] = job.JobInfo["pdl"]?.ToString(),
                    ["ownerId"] = job.UserId
                };
                if (job.JobInfo["pdl"] != null)
                {
                    release["enumPdl"] = job.JobInfo["pdl"].DeepClone();
                }
                if (job.Data != null)
                {
                    release["downloadUrl"] = documentUrl(job);
                    release["deleteUrl"] = documentUrl(job);
                }
                if (printjobParameters != null)
                {
                    release["printjobParameters"] = printjobParameters.DeepClone();
                }
                return release;
            }
        }

        private void mapPrintJobs(WebApplication web)
        {
            // A job a workstation keeps (JobInfo; user token): it becomes one of the jobs of the
            // workstations in workstationIds.
            map(web, "POST", "/api/tenants/{tenant}/printjobs", Need.UserToken, call =>
            {
                JObject info = call.Json() as JObject;
                if (info == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "A print job must be a JobInfo object");
                }
                PrintJob job = new PrintJob { Id = newId(), UserId = call.Grant.UserId, JobInfo = info, Sig = newSecret() };
                foreach (string wsId in (info["workstationIds"] as JArray ?? new JArray()).Select(w => lastSegment((string)w)))
                {
                    Workstation ws = findWorkstation(wsId);
                    if (ws == null)
                    {
                        return Answer.Error(400, "WORKSTATION_NOT_FOUND", "Unknown workstation " + wsId);
                    }
                    job.WorkstationIds.Add(ws.Id);
                    ws.PrintJobIds.Add(job.Id);
                }
                PrintJobs.Add(job);
                return Answer.Hal(201, printJobJson(job));
            });

            map(web, "GET", "/api/tenants/{tenant}/printjobs/{id}", Need.AnyToken, call =>
            {
                PrintJob job = findPrintJob(call.Route("id"));
                return job == null ? Answer.Error(404, "PRINTJOB_NOT_FOUND", "Unknown print job") : Answer.Hal(200, printJobJson(job));
            });

            map(web, "DELETE", "/api/tenants/{tenant}/printjobs/{id}", Need.AnyToken, call =>
            {
                PrintJob job = findPrintJob(call.Route("id"));
                if (job == null)
                {
                    return Answer.Error(404, "PRINTJOB_NOT_FOUND", "Unknown print job");
                }
                job.Deleted = true;
                dropFromWorkstations(job);
                return Answer.Empty(204);
            });

            // TrackingInfo: a final printJobStatus ends the job for its workstations.
            map(web, "POST", "/api/tenants/{tenant}/printjobs/{id}/tracking", Need.AnyToken, call =>
            {
                PrintJob job = findPrintJob(call.Route("id"));
                JObject tracking = call.Json() as JObject;
                if (job == null)
                {
                    return Answer.Error(404, "PRINTJOB_NOT_FOUND", "Unknown print job");
                }
                if (tracking == null || tracking["printJobStatus"] == null)
                {
                    return Answer.Error(400, "BAD_REQUEST", "Tracking needs a printJobStatus");
                }
                job.Tracking.Add(tracking);
                if (finalStates.Contains((string)tracking["printJobStatus"]))
                {
                    dropFromWorkstations(job);
                }
                return Answer.Json(201, new JObject { ["printJobStatus"] = tracking["printJobStatus"] });
            });

            // The cloud's copy: the link's signature stands for a token.
            map(web, "GET", "/api/tenants/{tenant}/printjobs/{id}/document", Need.None, call =>
            {
                PrintJob job = findPrintJob(call.Route("id"));
                if (job == null || job.Data == null || call.Query("sig") != job.Sig)
                {
                    return Answer.Error(404, "NOT_FOUND", "No such document");
                }
                return Answer.Bytes(200, job.Data, "application/octet-stream");
            });

            map(web, "DELETE", "/api/tenants/{tenant}/printjobs/{id}/document", Need.None, call =>
            {
                PrintJob job = findPrintJob(call.Route("id"));
                if (job == null || call.Query("sig") != job.Sig)
                {
                    return Answer.Error(404, "NOT_FOUND", "No such document");
                }
                job.Data = null;
                return Answer.Empty(204);
            });
        }
    }
}
