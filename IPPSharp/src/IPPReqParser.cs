/*
 * IPP Request Parser
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SimpleLog;

namespace IPPSharp;

/// <summary>
/// Turns one IPP request read from a stream into an IPPServerResponse. ParseRequest decodes the
/// request, sends it to one handler per supported operation, and turns validation failures and
/// exceptions into error responses. Handlers read and change the shared IPPPrinter: its job list,
/// its state and its attribute list. Job ids come from a counter that this parser keeps.
/// </summary>
public class IPPReqParser {
   private IPPPrinter prt;
   /// <summary>
   /// Next job id to hand out. Only PrintJob and CreateJob advance it, by post-increment;
   /// SendDocument reads it without advancing it when the request has no job-id.
   /// </summary>
   private int nextJobId = 0;

   public IPPReqParser (IPPPrinter prt, int initialjobid) {

      // Ids start at 1 or higher. This leaves -1 free as the "no job-id given" marker that the
      // handlers use.
      if (initialjobid<1)
         throw new Exception ("Invalid initial job-id");

      this.prt = prt;
      nextJobId = initialjobid;
   }

   /// <summary>
   /// Returns the response together with the parsed request and, for job operations, the job
   /// details the handlers store in the result. Every path, including the exception paths, ends
   /// with an end-of-attributes group appended to the response.
   /// </summary>
   public IPPServerResponse ParseRequest (Stream instream) {

      IPPServerResponse result = new();


      try {
         // The IPPRequest constructor does the decoding. An operation code it does not know makes
         // it throw "Unknown operation type", which the catch below handles.
         IPPRequest request = new IPPRequest (instream);
         // Stored before dispatch, so the caller still gets the parsed request when a handler
         // throws and the catch builds the response.
         result.ippRequest=request;

         if (request.IsValid) {
            switch (request.Operation) {

               case IPPOperation.GetPrinterAttributes: {

                     result.ippResponse = GetPrinterAttributes (request);
                     break;
                  }
               case IPPOperation.SendDocument: {

                     // The job handlers take the result object as well as the request. They fill
                     // in jobId, jobName, printerUri and copies there for the caller.
                     result.ippResponse = SendDocument (request, result);
                     break;
                  }
               case IPPOperation.PrintJob: {

                     result.ippResponse = PrintJob (request, result);
                     break;
                  }
               case IPPOperation.CreateJob: {

                     result.ippResponse = CreateJob (request, result);
                     break;
                  }
               case IPPOperation.JobAttributes: {

                     result.ippResponse = JobAttributes (request);
                     break;
                  }
               case IPPOperation.ValidateJob: {

                     result.ippResponse = ValidateJob (request);
                     break;
                  }
               case IPPOperation.GetJobs: {

                     result.ippResponse = GetJobs (request);
                     break;
                  }
               case IPPOperation.PausePrinter: {

                     result.ippResponse = PausePrinter (request);
                     break;
                  }
               case IPPOperation.ResumePrinter: {

                     result.ippResponse = ResumePrinter (request);
                     break;
                  }

               // The default label shares the PurgeJobs body, so any operation without its own
               // case gets server-error-operation-not-supported.
               default:
               case IPPOperation.PurgeJobs: {

                     Log.Debug ("IPP request (not supp): {0}, Groups: {1} ", request.Operation,
                        request.Groups.Count ());

                     // The reply copies the request's own attributes-charset and
                     // attributes-natural-language attribute objects into the response's operation
                     // group. They are found in the request's operation attributes group.
                     result.ippResponse = new IPPResponse (request.RequestID,
                        IPPStatus.ServerErrorOperationNotSupported,
                        new List<IPPGroup> ()
                           { new (IPPGroupType.OperationAttributes,
                              new List<IPPAttribute> () {
                                 // add "attributes-charset" and "attributes-natural-language" attribute;  uses, value-in-request
                                 request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                                    .Attributes.Find (a => a.Name.Equals ("attributes-charset")),
                                 request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                                    .Attributes.Find (a => a.Name.Equals ("attributes-natural-language"))
                              })
                           }
                     );
                     break;
                  }
            }
            // Echoes the client's version, but only for requests that passed validation and
            // reached a handler.
            result.ippResponse.Version = request.Version;
         }
         else {
            Log.Debug ("IPP isNotValid request: {0}", request.Operation);

            // Invalid requests get client-error-bad-request. The charset and language attributes
            // are copied from the request the same way as in the unsupported-operation reply.
            result.ippResponse = new IPPResponse (request.RequestID,
               IPPStatus.ClientErrorBadRequest, new List<IPPGroup> () {
                  new (IPPGroupType.OperationAttributes, new List<IPPAttribute> () {
                     request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                        .Attributes.Find (a => a.Name.Equals ("attributes-charset")),
                     request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                        .Attributes.Find (a => a.Name.Equals ("attributes-natural-language"))
                  })
               }
            );
         }
      }
      catch (Exception e) {
         // The operation was not recognized. The request-id is taken from the exception's Data
         // entry, so the parsing code has to store it there as an int before it throws.
         if (e.Message.Equals ("Unknown operation type")) {
            Log.Debug ("IPP Exception request (not supp): {0}", e);

            // Fixed utf-8 / en-us attributes are used here because no parsed request exists to
            // copy them from.
            result.ippResponse = new IPPResponse ((int) e.Data["request-id"],
               IPPStatus.ServerErrorOperationNotSupported, new List<IPPGroup> () {
                  new (IPPGroupType.OperationAttributes, new List<IPPAttribute> () {
                     new (IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                     new (IPPAttributeType.NaturalLanguage, "attributes-natural-language", "en-us"),
                     new (IPPAttributeType.TextWithoutLanguage, "status-message", e.Message)
                  }) }
            );
         }
         else {
            Log.Debug ("IPP Exception(1) request (not supp): {0}", e);

            // Any other exception, including one thrown from a handler, becomes
            // server-error-internal-error with request-id 0. The exception message and stack trace
            // go to the client as status messages.
            result.ippResponse = new IPPResponse (0, IPPStatus.ServerErrorInternalError, new List<IPPGroup> () {
               new (IPPGroupType.OperationAttributes, new List<IPPAttribute> () {
                  new (IPPAttributeType.Charset, "attributes-charset", "utf-8"),
                  new (IPPAttributeType.NaturalLanguage, "attributes-natural-language", "en-us"),
                  new (IPPAttributeType.TextWithoutLanguage, "status-message", e.Message),
                  new (IPPAttributeType.TextWithoutLanguage, "detailed-status-message", e.StackTrace)
               })
            });
         }
      }

      // Added last, after every group the handlers appended, so the end-of-attributes tag closes
      // the encoded response.
      result.ippResponse.Groups.Add (new IPPGroup (IPPGroupType.EndOfAttributes));

      return result;
   }

   /// <summary>
   /// Stops the printer: state Stopped, reason "paused", not accepting jobs. The requesting user
   /// name is read only for the log line.
   /// </summary>
   private IPPResponse PausePrinter (IPPRequest request) {

      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;

      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  break;
               }
            case "requesting-user-name": {
                  // A zero-length user name is logged as "Unknown User" rather than an empty
                  // string.
                  if (a.Length>0) {
                     requestingusername = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }
         }
      }


      // Uses the operation attributes group that the IPPResponse(request, status) constructor
      // creates. The status-message is added to that group.
      IPPGroup operationGroup = ippResponse.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes));

      prt.setPrinterState (IPPPrinterState.Stopped);
      prt.setPrinterStateReason ("paused");
      prt.setPrinterAcceptingJob (false);

      IPPAttribute statusMessage = new (IPPAttributeType.TextWithoutLanguage, "status-message", "OK");
      operationGroup.AddAttribute (statusMessage);

      Log.Debug ("IPP: PausePrinter, user: {0}", requestingusername);

      return ippResponse;
   }

   /// <summary>
   /// Reverses PausePrinter: state Idle, reason "none", accepting jobs again. The user name is read
   /// only for logging.
   /// </summary>
   private IPPResponse ResumePrinter (IPPRequest request) {

      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;

      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  break;
               }
            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }
         }
      }


      IPPGroup operationGroup = ippResponse.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes));

      prt.setPrinterState (IPPPrinterState.Idle);
      prt.setPrinterStateReason ("none");
      prt.setPrinterAcceptingJob (true);

      IPPAttribute statusMessage = new (IPPAttributeType.TextWithoutLanguage, "status-message", "OK");
      operationGroup.AddAttribute (statusMessage);

      Log.Debug ("IPP: ResumePrinter, user: {0}", requestingusername);

      return ippResponse;
   }

   /// <summary>
   /// Checks a proposed job without creating one. The format and compression checks run only when
   /// the client asks for attribute fidelity.
   /// </summary>
   private IPPResponse ValidateJob (IPPRequest request) {

      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;
      // Defaults used when the request leaves out compression or document-format, so they are
      // checked against the printer's lists like any sent value.
      string compression = "none";
      string docFormat = "application/octet-stream";
      bool ippAttributeFidelity = false;

      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "compression": {
                  if (a.Length>0) {
                     compression = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     // A present but empty value becomes a placeholder string instead of the
                     // default, so it is still compared against the supported lists.
                     compression = "Unknown compression";
                  }

                  break;
               }
            case "document-format": {
                  if (a.Length>0) {
                     docFormat = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     docFormat = "Unknown DocumentFormat";
                  }

                  break;
               }

            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }
            case "ipp-attribute-fidelity": {
                  if (a.Length>0) {
                     // The boolean is read from the first value byte: any non-zero byte counts as
                     // true.
                     ippAttributeFidelity = a.Value[0]!=0x00;
                  }
                  else {
                     ippAttributeFidelity = false;
                  }

                  break;
               }
         }
      }

      // Held while the printer's attribute list is searched, the same lock GetPrinterAttributes
      // takes on this list.
      lock (prt.printerAttributes) {
         if (ippAttributeFidelity) {
            // ipp-attribute-fidelity is true, validate docFormat and compression with printer attr
            IPPAttribute? accFormats = prt.printerAttributes.Find (a => a.Name.Equals ("document-format-supported"));

            // If the printer does not publish document-format-supported, no format check is made.
            if (accFormats!=null) {
               if (!accFormats.CompareValue
                      (docFormat)) {
                  ippResponse.Status = IPPStatus.ClientErrorDocumentFormatError;
               }
            }

            IPPAttribute? accCompressions
               = prt.printerAttributes.Find (a =>
                  a.Name.Equals ("compression-supported"));

            if (accCompressions!=null) {
               // Runs after the format check and sets Status unconditionally. When both checks
               // fail, the response ends up with ClientErrorCompressionNotSupported.
               if (!accCompressions.CompareValue (compression)) {
                  ippResponse.Status = IPPStatus.ClientErrorCompressionNotSupported;
               }
            }
         }
      }

      Log.Debug ("IPP: ValidateJob, user: {0}", requestingusername);
      return ippResponse;
   }


   /// <summary>
   /// Reports the requested attributes of one job. Side effects: a Pending job is moved to
   /// Processing, and a Completed job is removed from the printer after its attributes are read.
   /// </summary>
   private IPPResponse JobAttributes (IPPRequest request) {

      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;
      string printerUri = string.Empty;
      string strMsgRequestedJobAttributes = string.Empty;
      // Stays -1 when the request has no job-id, and the lookup below is then made with -1.
      int jobId = -1;

      List<string> JobAttrList = new ();

      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  if (a.Length>0) {
                     // Unlike the UTF-8 reads in other handlers, values here go through
                     // DecodeValue for their tag type and are then cast. A value of a different
                     // type than the cast would throw into ParseRequest's catch.
                     printerUri = (string) a.DecodeValue (a.Type, a.Value);
                  }

                  break;
               }

            case "job-id": {
                  if (a.Length>0) {
                     jobId = (int) a.DecodeValue (a.Type, a.Value);
                  }

                  break;
               }

            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = (string) a.DecodeValue (a.Type, a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }

            case "requested-attributes": {
                  // Each entry of subAttr adds one requested attribute name.
                  if (a.subAttr.Count>0) {
                     foreach (IPPAttribute s in a.subAttr) {
                        JobAttrList.Add (Encoding.UTF8.GetString (s.Value));
                     }
                  }
                  break;
               }
         }
      }

      IPPJob prtJob = prt.getJob (jobId);

      if (prtJob==null) {
         // An unknown job id returns client-error-not-found with no job group.
         ippResponse.Status = IPPStatus.ClientErrorNotFound;
         return ippResponse;
      }

      // To inform the client more about the job...tell the printer to return a job-state-reasons if it is completed
      string jobStateReasons = "none";

      int jobImpressionsCompleted = 0;
      int jobMediaSheetsCompleted = 0;

      if (prtJob.state==IPPJobState.Completed) {
         jobStateReasons = "job-complete";
         // A completed job is reported with one impression and one sheet done; any other state
         // reports 0.
         jobMediaSheetsCompleted = jobImpressionsCompleted = 1;
      }

      // Have the printer sent the the job to the printer
      if (prtJob.state==IPPJobState.Pending) {
         // The job is updated both in this object and through its printer before the attributes
         // are built, so a Pending job is already reported with job-state Processing.
         prtJob.state = IPPJobState.Processing;
         prtJob.prt.updateJob (prtJob.jobId, IPPJobState.Processing);
      }

      IPPGroup jobAttrG = new (IPPGroupType.JobAttributes);
      if (JobAttrList.Count>0) {
         foreach (string AttrName in JobAttrList) { // Create attribute for each requested attribute
            IPPAttribute jobAtt;

            // Switch for only requested attributes
            switch (AttrName) {
               case "job-id":
                  jobAtt = new (IPPAttributeType.Integer, AttrName, prtJob.jobId);
                  break;
               case "job-name":
                  jobAtt = new (IPPAttributeType.OctetString, AttrName, prtJob.jobName);
                  break;
               case "job-originating-user-name":
                  jobAtt = new (IPPAttributeType.OctetString, AttrName, prtJob.userName);
                  break;
               case "job-state-reasons":
                  jobAtt = new (IPPAttributeType.OctetString, AttrName, jobStateReasons);
                  break;
               case "job-state":
                  jobAtt = new (IPPAttributeType.Enum, AttrName, prtJob.state);
                  break;
               case "job-impressions-completed":
                  jobAtt = new (IPPAttributeType.Integer, AttrName, jobImpressionsCompleted);
                  break;
               case "job-media-sheets-completed":
                  jobAtt = new (IPPAttributeType.Integer, AttrName, jobMediaSheetsCompleted);
                  break;
               default:
                  // Any other requested name gets an attribute with only a name and the type
                  // NameToType gives it; no value is set here.
                  jobAtt = new IPPAttribute (IPPAttribute.NameToType (AttrName), AttrName);
                  break;
            }

            jobAttrG.Attributes.Add (jobAtt);
         }
      }

      // With no requested-attributes, no job group is added, and the response carries only what
      // the IPPResponse constructor puts in it.
      if (jobAttrG.Attributes.Count>0) {
         ippResponse.Groups.Add (jobAttrG);
      }

      if (prtJob.state==IPPJobState.Completed) {
         // Done after the response group is built, so the client still sees the completed job's
         // state in this reply.
         prtJob.prt.removeJob (jobId);
      }

      Log.Debug ("IPP: JobAttributes, user: {0}, job: {1}, prt: {2}, state: {3}", requestingusername, prtJob.jobId,
         printerUri, prtJob.state);

      return ippResponse;
   }

   /// <summary>
   /// Lists the printer's jobs. Completed jobs are dropped from the printer first, so only jobs not
   /// yet completed are listed.
   /// </summary>
   private IPPResponse GetJobs (IPPRequest request) {

      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;
      string printerUri = string.Empty;
      string whichjobs = string.Empty;
      List<string> JobAttrList = new ();

      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  if (a.Length>0) {
                     printerUri = Encoding.UTF8.GetString (a.Value);
                  }

                  break;
               }

            case "which-jobs": {
                  if (a.Length>0) {
                     whichjobs = Encoding.UTF8.GetString (a.Value);
                  }

                  break;
               }

            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }

            case "requested-attributes": {
                  if (a.subAttr.Count>0) {
                     foreach (IPPAttribute s in a.subAttr) {
                        JobAttrList.Add (Encoding.UTF8.GetString (s.Value));
                     }
                  }

                  // A single "all" is expanded to job-id, job-state and job-uri. When "all" comes
                  // with other names it stays in the list and the loop below skips it.
                  if (JobAttrList.Count()==1) {
                     if (JobAttrList[0].Equals ("all")) {
                        JobAttrList.Remove ("all");
                        JobAttrList.Add ("job-id");
                        JobAttrList.Add ("job-state");
                        JobAttrList.Add ("job-uri");
                     }
                  }
                  break;
               }
         }
      }

      IPPJob[] jobList = prt.getJobList();

      // No jobs returns plain successful-ok with no job groups.
      if (jobList.Count() == 0) // No jobs found
         return ippResponse;

      // Remove completed jobs - so it can not be send to clients with "not-completed".
      foreach (IPPJob job in jobList) {
         if (job.state == IPPJobState.Completed) {
            Log.Debug ("IPP: Getjobs, remove jobid : {0}", job.jobId);
            // Removes the job from the printer's list, not just from this reply. After a Get-Jobs,
            // a completed job can no longer be looked up by later requests.
            prt.removeJob (job.jobId);
         }

      }
      // Fetched again because the removals above change the printer's list and the earlier array
      // still holds the removed jobs.
      jobList = prt.getJobList();

      if (jobList.Count() == 0) // No jobs found
         return ippResponse;

      Log.Debug ("IPP: Getjobs, user: {0}, jobs: {1}", requestingusername, jobList.Count());

      foreach (IPPJob job in jobList) {

         // Each job gets its own job attributes group. If building one throws, that job is left
         // out and the remaining jobs are still listed.
         try {
            // Always add job id and uri for each job in collection
            IPPGroup jobAttrG = new (IPPGroupType.JobAttributes);

            // Send return attributes for each job otherwise - jobid and job-uri is returned.
            if (JobAttrList.Count>0) {
               // Create attribute for each requested attribute
               foreach (string AttrName in JobAttrList) {
                  IPPAttribute? jobAtt = null;

                  // Switch for only requested attributes
                  switch (AttrName) {
                     case "job-id":
                        jobAtt = new (IPPAttributeType.Integer, AttrName, job.jobId);
                        break;
                     case "job-state":
                        jobAtt = new (IPPAttributeType.Enum, AttrName, job.state);
                        break;
                     case "job-uri":
                        jobAtt = new (IPPAttributeType.URI, AttrName, job.jobUri);
                        break;
                     case "all":
                        break;
                     default:
                        // Other names get an attribute with no value, typed by NameToType, the
                        // same as in JobAttributes.
                        jobAtt = new IPPAttribute (IPPAttribute.NameToType (AttrName), AttrName);
                        break;
                  }

                  if (jobAtt != null) {
                     jobAttrG.Attributes.Add (jobAtt);
                  }
               }
            }
            else {
               // Default job id and uri
               IPPAttribute jobAtt = new (IPPAttributeType.Integer, "job-id", job.jobId);
               jobAttrG.Attributes.Add (jobAtt);

               jobAtt = new (IPPAttributeType.URI, "job-uri", job.jobUri);
               jobAttrG.Attributes.Add (jobAtt);
            }

            ippResponse.Groups.Add (jobAttrG);
         }
         catch (Exception) {
         }
      }

      Log.Debug ("IPP: Getjobs, user: {0}", requestingusername);

      return ippResponse;
   }

   /// <summary>
   /// Creates a job that already has its document, in state Processing. The result object carries
   /// its id, name, printer URI and copies so the caller can hand the document data to the printer.
   /// </summary>
   private IPPResponse PrintJob (IPPRequest request, IPPServerResponse srvRsp) {
      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;
      string jobUri = string.Empty;
      // Reset first so the caller never sees values left over from an earlier use of the result
      // object. jobName is not reset here, unlike in CreateJob.
      srvRsp.jobId = -1;
      srvRsp.printerUri = string.Empty;

      // get job-name and requestingusername
      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  if (a.Length>0) {
                     srvRsp.printerUri = Encoding.UTF8.GetString (a.Value);
                  }

                  break;
               }
            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }
            case "job-name": {
                  if (a.Length>0) {
                     srvRsp.jobName = Encoding.UTF8.GetString (a.Value);
                  }

                  break;
               }
         }
      }

      // copies is read from the job attributes group, not the operation group. The "?." covers
      // requests without a job group; when copies is missing, srvRsp.copies keeps its current
      // value.
      IPPAttribute copiesAttr = request.Groups.Find (g => g.Type.Equals (IPPGroupType.JobAttributes))?.Attributes.Find (a => a.Name=="copies");
      if (copiesAttr!=null && copiesAttr.Length>0) {
         srvRsp.copies = (int) copiesAttr.DecodeValue ();
      }

      // The response from the IPPResponse constructor normally has no job group, so one is created
      // and appended after the operation group.
      IPPGroup jobAttrG = ippResponse.Groups.Find (g => g.Type.Equals (IPPGroupType.JobAttributes));
      if (jobAttrG==null) { // if none are available, create groups "jobs"  to get attributes
         jobAttrG = new (IPPGroupType.JobAttributes);
         ippResponse.Groups.Add (jobAttrG);
      }

      // Post-increment: the job gets the current counter value, and the counter moves on. For
      // example, with an initial id of 1 the first job is 1 and the counter becomes 2.
      srvRsp.jobId = nextJobId++;
      // The printer's job URI template is expected to hold a {0} placeholder for the id.
      jobUri = String.Format (prt.incomingPrinterjobURItemplate, srvRsp.jobId);

      jobAttrG.Attributes.Add (new (IPPAttributeType.Integer, "job-id", srvRsp.jobId));
      jobAttrG.Attributes.Add (new (IPPAttributeType.URI, "job-uri", jobUri));
      jobAttrG.Attributes.Add (new (IPPAttributeType.Enum, "job-state", IPPJobState.Processing));
      jobAttrG.Attributes.Add (new (IPPAttributeType.Keyword, "job-state-reasons", "none"));

      // Registered as Processing right away, since the document arrived with this request.
      prt.addJob (srvRsp.jobId, jobUri, srvRsp.jobName, requestingusername, srvRsp.copies, IPPJobState.Processing);

      Log.Debug ("IPP: Printjob, user: {0}, jobId: {1}", requestingusername, srvRsp.jobId);

      return ippResponse;
   }

   /// <summary>
   /// Creates a job without document data, in state Pending with reason job-data-insufficient. A
   /// later Send-Document for this job-id moves it to Processing.
   /// </summary>
   private IPPResponse CreateJob (IPPRequest request, IPPServerResponse srvRsp) {
      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;
      string jobUri = string.Empty;
      // Copies are kept locally and stored only in the printer's job record. SendDocument later
      // reads them from there into the result.
      int copies = 1;

      srvRsp.jobId = -1;
      srvRsp.printerUri = string.Empty;
      // jobName is reset here, so a Create-Job without job-name leaves the job with an empty name.
      srvRsp.jobName = string.Empty;

      // get job-name and requestingusername
      IPPGroup reqGrp = request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes));
      foreach (IPPAttribute a in reqGrp.Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  if (a.Length>0) {
                     srvRsp.printerUri = Encoding.UTF8.GetString (a.Value);
                  }

                  break;
               }
            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = Encoding.UTF8.GetString (a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }
            case "job-name": {
                  if (a.Length>0) {
                     srvRsp.jobName = Encoding.UTF8.GetString (a.Value);
                  }

                  break;
               }
         }
      }

      reqGrp = request.Groups.Find (g => g.Type.Equals (IPPGroupType.JobAttributes));
      if (reqGrp!=null) {
         foreach (IPPAttribute a in reqGrp.Attributes) {
            if (a.Name=="copies") {
               if (a.Length>0) {
                  copies = (int) a.DecodeValue();
               }
            }
         }
      }


      IPPGroup jobAttrG = ippResponse.Groups.Find (g => g.Type.Equals (IPPGroupType.JobAttributes));
      if (jobAttrG==null) { // if none are available, create groups "jobs"  to get attributes
         jobAttrG = new (IPPGroupType.JobAttributes);
         ippResponse.Groups.Add (jobAttrG);
      }

      // Shares the id counter with PrintJob, so ids stay unique across both operations within this
      // parser.
      srvRsp.jobId = nextJobId++;
      jobUri = String.Format (prt.incomingPrinterjobURItemplate, srvRsp.jobId);

      jobAttrG.Attributes.Add (new (IPPAttributeType.Integer, "job-id", srvRsp.jobId));
      jobAttrG.Attributes.Add (new (IPPAttributeType.URI, "job-uri", jobUri));
      jobAttrG.Attributes.Add (new (IPPAttributeType.Enum, "job-state", (IPPJobState.Pending)));
      jobAttrG.Attributes.Add (new (IPPAttributeType.Keyword, "job-state-reasons", "job-data-insufficient"));

      prt.addJob (srvRsp.jobId, jobUri, srvRsp.jobName, requestingusername, copies, IPPJobState.Pending);

      Log.Debug ("IPP: Createjob, user: {0}, jobId: {1}", requestingusername, srvRsp.jobId);

      return ippResponse;
   }

   /// <summary>
   /// Attaches a document to a job made by CreateJob. The job is marked Processing, and its name
   /// and copies are copied into the result for the caller.
   /// </summary>
   private IPPResponse SendDocument (IPPRequest request, IPPServerResponse srvRsp) {
      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      string requestingusername = string.Empty;
      string jobUri = string.Empty;
      srvRsp.jobId = -1;
      srvRsp.printerUri = string.Empty;

      foreach (IPPAttribute a in request.Groups.Find (g => g.Type.Equals (IPPGroupType.OperationAttributes))
                  .Attributes) {
         switch (a.Name) {
            case "printer-uri": {
                  if (a.Length>0) {
                     srvRsp.printerUri = (string) a.DecodeValue (a.Type, a.Value);
                  }

                  break;
               }
            case "job-id": {
                  if (a.Length>0) {
                     srvRsp.jobId = (int) a.DecodeValue (a.Type, a.Value);
                  }

                  break;
               }

            case "requesting-user-name": {
                  if (a.Length>0) {
                     requestingusername = (string) a.DecodeValue (a.Type, a.Value);
                  }
                  else {
                     requestingusername = "Unknown User";
                  }

                  break;
               }
         }
      }

      IPPGroup jobAttrG = new (IPPGroupType.JobAttributes);
      // Without a job-id in the request, this falls back to the id the next Create-Job or
      // Print-Job would get. The counter is not advanced.
      if (srvRsp.jobId==-1) {
         srvRsp.jobId = nextJobId;
      }

      jobUri = string.Format (prt.incomingPrinterjobURItemplate, srvRsp.jobId);

      jobAttrG.Attributes.Add (new IPPAttribute (IPPAttributeType.Integer, "job-id", srvRsp.jobId));
      jobAttrG.Attributes.Add (new IPPAttribute (IPPAttributeType.URI, "job-uri", jobUri));
      jobAttrG.Attributes.Add (new IPPAttribute (IPPAttributeType.Enum, "job-state", IPPJobState.Processing));
      jobAttrG.Attributes.Add (new IPPAttribute (IPPAttributeType.Keyword, "job-state-reasons", "none"));

      // Runs before the lookup below, so an existing job is already Processing when its record is
      // read.
      prt.updateJob (srvRsp.jobId, IPPJobState.Processing);
      // Jobname, copies is needed to send to printer.
      IPPJob queuedJob = prt.getJob (srvRsp.jobId);
      // If no job with that id exists, the response still reports success and Processing, and
      // jobName and copies in the result are left unchanged.
      if (queuedJob!=null) {
         srvRsp.jobName = queuedJob.jobName;
         // Only counts from 2 to 998 are copied. For example, 3 is copied, while 1 or 999 leave
         // srvRsp.copies as it was.
         if (queuedJob.copies>1 && queuedJob.copies<999)
            srvRsp.copies = queuedJob.copies;
      }

      ippResponse.Groups.Add (jobAttrG);

      Log.Debug ("IPP: SendDocument, user: {0}, jobId: {1}, copies: {2}", requestingusername, srvRsp.jobId,
         srvRsp.copies);

      return ippResponse;
   }

   /// <summary>
   /// Fills prtGroup with the printer attributes the client asked for, and unsupGroup with names
   /// that match none of them. prtAttr is only read; its attribute objects are added to the groups
   /// by reference.
   /// </summary>
   private void getRequestedAttributes (List<IPPAttribute> prtAttr, IPPRequest request, IPPGroup prtGroup,
      IPPGroup unsupGroup) {
      IPPAttribute? reqA = request.Groups.Find (g => g.Type==IPPGroupType.OperationAttributes)
         .Attributes.Find (a => a.Name.Equals ("requested-attributes"));

      if (reqA!=null)
      {
         // Throws out of the handler, so ParseRequest answers with server-error-internal-error.
         if (reqA.subAttr==null) {
            throw new Exception ("Invalid attribute. SubAttr = null. Name: " + reqA.Name + " Type: "
                                                                             + reqA.Type);
         }

         List<string> notMatching = new();

         foreach (IPPAttribute s in reqA.subAttr) {
            string aName = (string) s.DecodeValue (s.Type, s.Value);
            // "all" adds every printer attribute. Names listed next to "all" are added a second
            // time.
            if (aName.Equals ("all")) {
               foreach (IPPAttribute attr in prtAttr)
                  prtGroup.Attributes.Add (attr);
               continue;
            }
            IPPAttribute? prtA = prtAttr.Find (a => a.Name.Equals (aName));

            if (prtA!=null)
               prtGroup.Attributes.Add (prtA);
            else
               notMatching.Add (aName);
         }


         // Unmatched names are returned in one requested-attributes keyword attribute. For
         // example, unmatched ["a","b","c"] gives value "a", plus two additional values "b" and
         // "c" with empty names.
         if (notMatching.Count>0) {
            IPPAttribute notFoundAttr
               = new (IPPAttributeType.Keyword, "requested-attributes", notMatching[0]);
            for (int i = 1; i<notMatching.Count; i++) {
               byte[] data = Encoding.UTF8.GetBytes (notMatching.ElementAt (i));

               IPPAttribute ipData = new (string.Empty, IPPAttributeType.Keyword, data.Length, data);
               notFoundAttr.subAttr.Add (ipData);
            }

            unsupGroup.Attributes.Add (notFoundAttr);
         }
      }
      else {
         // Without requested-attributes, a printer attributes group in the request picks which
         // attributes to return: only names the printer also has. With no such group, everything
         // in prtAttr is returned.
         IPPGroup? prtG = request.Groups.Find (x => x.Type==IPPGroupType.PrinterAttributes);

         if (prtG!=null) {
            foreach (IPPAttribute attr in prtG.Attributes) {
               IPPAttribute? prtA = prtAttr.Find (a => a.Name.Equals (attr.Name));
               if (prtA!=null)
                  prtGroup.Attributes.Add (prtA);
            }
         }
         else {
            foreach (IPPAttribute attr in prtAttr) {
               prtGroup.Attributes.Add (attr);
            }
         }
      }
   }

   /// <summary>
   /// Answers Get-Printer-Attributes from the printer's current attribute list, or from the default
   /// queue list when that list is empty.
   /// </summary>
   private IPPResponse GetPrinterAttributes (IPPRequest request) {

      IPPResponse ippResponse = new (request, IPPStatus.SuccessOK);
      IPPGroup prtGroup = new (IPPGroupType.PrinterAttributes);
      IPPGroup unsuppGroup = new (IPPGroupType.UnsupportedAttributes);

      // The count is checked before the lock is taken; the list is read under the lock.
      if (prt.printerAttributes.Count()>0) {
         lock (prt.printerAttributes) {
            getRequestedAttributes (prt.printerAttributes, request, prtGroup, unsuppGroup);

            // The stored printer-uri-supported is swapped for one built from incomingPrinterUri,
            // on the response group only. The new attribute goes to the end of the group.
            IPPAttribute? prtUri = prtGroup.Attributes.Find (a => a.Name.Equals ("printer-uri-supported"));
            if (prtUri!=null) {
               prtGroup.Attributes.Remove (prtUri);
               prtGroup.Attributes.Add (new (IPPAttributeType.URI , "printer-uri-supported",
                  prt.incomingPrinterUri));
            }
         }
      }
      else
         getRequestedAttributes (prt.defaultQueueAttributes, request, prtGroup, unsuppGroup);

      // The unsupported-attributes group is added before the printer group, and each is added only
      // when it has something in it.
      if (unsuppGroup.Attributes.Count>0) {
         ippResponse.Groups.Add (unsuppGroup);
      }
      if (prtGroup.Attributes.Count>0) {
         ippResponse.Groups.Add (prtGroup);
      }

      return ippResponse;
   }
}
