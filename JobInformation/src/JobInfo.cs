using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JobInformation
{

    [JsonConverter(typeof(StringEnumConverter))]
    public enum JobPDL
    {
        /// <summary>
        /// Members after PCL5 count upward from 1. Because StringEnumConverter writes names,
        /// renaming a member breaks stored JSON.
        /// </summary>
        PCL5 = 1,
        PCLXL,
        POSTSCRIPT,
        XPS,
        PDF,
        TEXT,
        UFRII,
        ZJ_STREAM,
        ESC_P2,
        ESC_PR,
        ESC_PAGE,
        RPCS,
        BJL,
        UNKNOWN,
    }

    public class JobInfo
    {
        /// <summary>
        /// Printer is never written to JSON, so it is lost on a round trip. printerId is the field
        /// that gets persisted.
        /// </summary>
        [JsonIgnore]
        public string Printer;
        public string printerId;
        public string queueId;
        public ModeType mode;
        public List<System.String> workstationIds;
        public DateTime submitTime;
        public DateTime restoreTime;
        public string jobName;
        public string documentName;
        public string tenantUserId;
        public string orientation;
        public string compression;
        public int? pageCount;
        public int? copies;
        public PaperSize? paperSize;
        public bool? duplex;
        public bool? color;
        public bool collate;
        public int requestedCopies;
        public printDuplex extDuplex;
        public JobPDL pdl;
        public encryptionType encryption;
        public long printJobSize;                       // Size of the printJob on disk
        public Dictionary<string, string> extJobIDs;    //Ex. "print_server_id","1"

        //main constructor
        public JobInfo()
        {
            mode = ModeType.LATER;
            encryption = encryptionType.AES;
            workstationIds = new List<string>();
            // requestedCopies starts at 1 while copies stays null, so a missing copy count means
            // one copy.
            requestedCopies = 1; //Set default value to 1
            printJobSize = 0;
            extJobIDs = new Dictionary<string, string>();
        }

        /// <summary>
        /// Newtonsoft calls this method by naming convention. A null or empty extJobIDs is left out
        /// of the JSON completely.
        /// </summary>
        public bool ShouldSerializeextJobIDs()
        {
            if (extJobIDs == null)
                return false;
            if (extJobIDs.Count == 0)
                return false;
            return true;
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PrintJobStatus
    {
        AWAIT_PRINT = 0,            // before the printer sends print start event

        PRINTING,                   // after the printer sends print start event

        PRINT_OK,                   // after the printer sends print end event               

        PRINT_FAILED,               // after the printer sends print error event                          

        SENDING_TO_QUEUE,           // before sending to print queue

        SENT_TO_QUEUE_OK,           // after sending to print queue

        SENT_TO_QUEUE_FAILED,       // after sending to print queue

        CONVERTING,                 // job is being converted

        CONVERTED_OK,               // job conversion has completed

        CONVERTED_FAILED,           // job conversion failed

        SENDING_TO_WORKSTATION,     // before sending it to gateway

        SENT_TO_WORKSTATION_OK,     // Release gateway sends the event

        SENT_TO_WORKSTATION_FAILED, // Release gateway sends the event

        SENDING_TO_SERVER,          // Move to JS_to_print_Queue after copy completed

        SENT_TO_SERVER_OK,          // judge whichever is delivered first in DB, event or next job state 

        SENT_TO_SERVER_FAILED,      // Move to JS_to_print_Queue if copy failed

        RECEIVED_FROM_WORKSTATION_OK, // Copy to JS_to_print_Queue  after the client success file copy event

        RECEIVED_FROM_WORKSTATION_FAILED, // Copy to JS_to_print_Queue after the client failed file copy event

        IN_CLOUD_STORAGE,             // Move to JS_to_print_Queue after the gateway uploaded the print job to cloud

        PRINT_CANCELLED,              // Set by the cancel event

        PRINT_OK_SENT_TO_QUEUE,       // PRINT_OK && SENT_TO_QUEUE_OK

        PRINT_OK_SENT_TO_SERVER,

        PRINT_FAILED_SENT_TO_QUEUE,   // PRINT_FAILED && SENT_TO_QUEUE_OK

        PRINT_FAILED_SENT_TO_SERVER,
    }
    public class TrackingInfo
    {
        public string printerId;
        public DateTime updateTime;
        public int? pageCount;
        public int? copies;
        public PaperSize? paperSize;
        public bool? duplex;
        public bool? color;
        public bool collate;
        public PageCountStatus? pageCountStatus;
        public PrintJobStatus printJobStatus;
        public bool? printRuleForcedBw;
        public bool? printRuleForcedDuplex;
        //main constructor
        public TrackingInfo()
        {
            printJobStatus = PrintJobStatus.AWAIT_PRINT;
        }
    }

    public class TrackingInfoMin
    {
        public DateTime updateTime;
        public PrintJobStatus printJobStatus;

        //main constructor
        public TrackingInfoMin(PrintJobStatus status)
        {
            // This is local time, not UTC.
            updateTime = DateTime.Now;
            printJobStatus = status;
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum printDuplex
    {
        NONE = 0,
        LONG_EDGE,
        SHORT_EDGE,
        simplex = NONE,
        duplex = LONG_EDGE,
        LongEdge = LONG_EDGE,
        ShortEdge = SHORT_EDGE
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum printOrientation
    {
        PORTRAIT = 0,
        LANDSCAPE,
        AUTO,
        Portrait = PORTRAIT,
        Landscape = LANDSCAPE
    }

    public class printJobParameters
    {
        public bool? color;
        public printDuplex? duplex;
        public printOrientation? orientation;
        public int? copies;
        public PaperSize? paperSize;
        public string scaling;
        public bool collate;

        //Main constructor
        public printJobParameters()
        {
            color = false;
            duplex = printDuplex.NONE;
            orientation = printOrientation.AUTO;
            paperSize = PaperSize.UNKNOWN;
            copies = 1;
            scaling = "NoScale";
            collate = true;
        }

        /// <summary>
        /// The orientation text is compared without regard to case. An empty value, or anything
        /// other than portrait or landscape, gives AUTO. The nullable color, paperSize and copies
        /// fields are copied as they are, so they can be null here, unlike after the default
        /// constructor.
        /// </summary>
        public printJobParameters(JobInfo ji)
        {
            color = ji.color;
            // This uses extDuplex and not the boolean duplex field, so the edge choice is kept.
            duplex = ji.extDuplex;
            orientation = printOrientation.AUTO;
            if (!String.IsNullOrEmpty(ji.orientation))
            {
                if (ji.orientation.ToLower() == "portrait")
                    orientation = printOrientation.PORTRAIT;
                if (ji.orientation.ToLower() == "landscape")
                    orientation = printOrientation.LANDSCAPE;
            }
            paperSize = ji.paperSize;
            copies = ji.copies;
            scaling = "NoScale";
            collate = ji.collate;
        }
    }
    
    public class UPParameters
    {
        public string taskUrl;
        public string upDisplayName;
        public upConfig configuration; 
    }

    public class upConfig
    {
        public string quality;
        public int? dpi;
        public string orientation;
        public string duplexMode;
        public int? copies;
        public string colorMode;
        public string outputBin;
        public string mediaSize;
        public string mediaType;
        public bool? collate;
    }
    
    public class redirectorParameters
    {
        public string userName;
        public string userLoginName;
        public string loginSource;
        public string accessToken;
        public string printjobName;
    }

    public class jobTransferInfo
    {
        public string userName;
        public string userLoginName;
        public string loginSource;
        public string userRT;
        public string userAT;
        public string printjobName;

        public jobTransferInfo (string _user,string _userLogin,string _source, string _userRT, 
                                string _userAT, string _printjobName)
        {
            userName = _user;
            userLoginName = _userLogin;
            loginSource = _source;
            userRT = _userRT;
            userAT = _userAT;
            printjobName = _printjobName;
        }
    }

    public class jobDownloadParameters
    {
        public string downloadUrl { get; set; }
        public string deleteUrl { get; set; }
        public string pdl { get; set; } //needed to support legacy exchange format
        public JobPDL enumPdl { get; set; }  //used  at the download & print components to determine 
                                             //the type of the processing and conversion required. 
                                             //It also provides a constant and optimized format
                                             //for storage usage

        //main constructor
        public jobDownloadParameters(string _downloadUrl, string _deleteUrl, string _pdl, JobPDL _enumPdl)
        {
            downloadUrl = _downloadUrl;
            deleteUrl = _deleteUrl;
            pdl = _pdl; 
            enumPdl = _enumPdl;
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum jobReleaseType
    {
        /// <summary>
        /// The numbering starts at 1, so default(jobReleaseType), which is 0, is not a named
        /// member.
        /// </summary>
        LOCAL_JOB = 1, // local copy is available for direct printing
        CLOUD_JOB      // only cloud url is available for printing
    }
    
    public class releaseJob
    {
        public string releaseId;

        /// <summary>
        /// Newtonsoft throws on deserialisation when jobType is missing from the JSON.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public jobReleaseType jobType;

        public printJobParameters printjobParameters;

        public redirectorParameters redirectorParameters;

        public UPParameters upPrintjob;

        public JobInfo jobInfo;
        
        public string userName;

        public string userLoginName;

        public string loginSource;

        public string userRT;

        public string printjobName;

        // To be set when downloading job info from cloud job spooler
        [JsonProperty(Required = Required.Always)]
        public string queue { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string jobUrl { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string trackingUrl { get; set; }   // where to send tracking status

        // Support for multi-pdl downloads
        public string downloadUrl { get; set; } // where to download the data
        public string deleteUrl { get; set; }   // after download, tell back the js this can be deleted
        public string pdl { get; set; }         // kept for legacy support
        public JobPDL enumPdl { get; set; }     // the same thing in upcased enum form

        public string ownerId { get; set; }
        public List<string> ownerGroups { get; set; }
    }
    [JsonConverter(typeof(StringEnumConverter))]
    public enum jobReleaseState
    {
        READY = 0,
        CONVERTED = 1, //successfully converted first or second time
        FAILED = 2, //failed conversion
        AWAIT_REPRINT = 3, //converted but needs additional input from WS at actual print;
        AWAIT_SERVER = 4, //converted but we need the server to host the converted file;
        INIT = 5  //when we first see the job- for recovery
    }
    public class releaseItem
    {
        public string releaseId;
        public jobReleaseState releaseState;
        /// <summary>
        /// The action queue is private but still serialised. Going through the Add and Remove
        /// methods keeps it free of duplicates.
        /// </summary>
        [JsonProperty]
        private List<JobServerActions> serverActions;
        public jobReleaseType releaseType;
        public string queueId;

        public TrackingInfo trackinfo { get; set; }

        public string unpackedJobLocation { get; set; }
        public string JSONfilename { get; set; }
        public string jobLocation { get; set; }

        public string trackId;
        public jobTransferInfo transferInfo { get; set; }
        public DateTime conversionStartTime;

        public printJobParameters printJobParms { get; set; }
        public UPParameters upPrintjob;

        public jobDownloadParameters downloadParms { get; set; }
        public JobData jd;

        [JsonIgnore]
        public bool SerializeJobDataDetails;   // To transfer information about the JobData
                                               // associated in this releaseItem.
        public bool ShouldSerializejd()
        {
            return SerializeJobDataDetails;
        }

        public bool bwPrintRuleAppliedAtRelease { get; set; }
        public bool duplexPrintRuleAppliedAtRelease { get; set; }

        public releaseItem(string _releaseId, string _queueId, string _trackId, JobData _jd)
        {
            // Every new item starts in INIT, the state used for recovery, until a later step
            // changes it.
            releaseState = jobReleaseState.INIT;

            releaseId = _releaseId;
            queueId = _queueId;
            trackId = _trackId;
            jd = _jd;
            // With a null JobData, JSONfilename and jobLocation stay null.
            if (jd != null)
            {
                JSONfilename = jd.jdJSONfilename;
                jobLocation = jd.jdJobLocation;
            }
            trackinfo = new TrackingInfo();
            // This fixed date stands for a conversion that has not started yet.
            conversionStartTime = new DateTime(1999, 01, 01); //starting value
            serverActions = new List<JobServerActions>();
            bwPrintRuleAppliedAtRelease = false;
            duplexPrintRuleAppliedAtRelease = false;
        }

        public void AddAction(JobServerActions act)
        {
            // Each action is queued at most once, so adding one that is already pending keeps its
            // original place in the order.
            if (!serverActions.Contains(act))
                serverActions.Add(act);
        }

        public void RemoveFirstAction()
        {
            if (serverActions.Count > 0)
                serverActions.RemoveAt(0);
        }

        public void RemoveAction(int index)
        {
            // An index past the end is ignored without an error. A negative index is not checked
            // here.
            if (serverActions.Count > index)
                serverActions.RemoveAt(index);
        }

        public void RemoveAction(JobServerActions act)
        {
            if (ContainAction(act))
                serverActions = serverActions.FindAll(a => a != act);
        }

        public void ClearAction()
        {
            serverActions.Clear();
        }

        public JobServerActions GetFirstAction()
        {
            // The actions are handled in insertion order. EOF is returned when nothing is pending,
            // so callers can loop until they see EOF instead of checking the count.
            if (serverActions.Count > 0)
                return serverActions[0];
            else
                return JobServerActions.EOF;
        }

        public bool ContainAction(JobServerActions act)
        {
            return serverActions.Contains(act);
        }

        /// <summary>
        /// This copies every field unconditionally, so null values in parms overwrite existing
        /// values in ji.
        /// </summary>
        public static void translatePrintParameters(JobInfo ji,printJobParameters parms)
        {
            ji.color = parms.color;
            ji.duplex = parms.duplex != printDuplex.NONE;
            // Any duplex value other than NONE, including null, sets duplex to true. When the
            // value is null, extDuplex on the next line still becomes NONE, so the two fields can
            // disagree.
            ji.extDuplex = (parms.duplex == null) ? printDuplex.NONE : (printDuplex) parms.duplex;
            // A null copy count becomes 1, the same default the JobInfo constructor uses. The
            // nullable copies field of the JobInfo is left untouched here.
            ji.requestedCopies = (parms.copies == null) ? 1 : (int)parms.copies;
            // A null orientation gives an empty string, since a nullable enum's ToString returns
            // "" when it has no value. The printJobParameters(JobInfo) constructor reads
            // "portrait" and "landscape" back without regard to case and treats anything else as
            // AUTO, so PORTRAIT and LANDSCAPE survive the round trip.
            ji.orientation = parms.orientation.ToString();
            ji.paperSize = parms.paperSize;
        }

        public static void translateUPParameters(JobInfo ji,UPParameters parms)
        {
            // Each setting overwrites the JobInfo only when it is present, so missing values keep
            // whatever was set before.
            if (parms.upDisplayName != null)
                ji.jobName = parms.upDisplayName;
            if (parms.configuration != null)
            {
                if (!string.IsNullOrEmpty(parms.configuration.colorMode))
                {
                    // Only "monochrome" and "grayscale", in any case, turn colour off. Every other
                    // non-empty value means colour, and an empty or null value leaves ji.color
                    // unchanged.
                    if ((parms.configuration.colorMode.ToLower() == "monochrome") ||
                        (parms.configuration.colorMode.ToLower() == "grayscale"))
                        ji.color = false;
                    else
                        ji.color = true;
                }

                if (parms.configuration.collate != null)
                    ji.collate = parms.configuration.collate.Value;
                
                // Zero or negative counts are ignored, so the earlier copies and requestedCopies
                // stay in force. For example, a copies value of 3 sets both fields to 3.
                if ((parms.configuration.copies != null) && (parms.configuration.copies > 0))
                {   
                    ji.copies = parms.configuration.copies;
                    ji.requestedCopies = (int)parms.configuration.copies;
                }
                if (!string.IsNullOrEmpty(parms.configuration.duplexMode))
                {
                    // Only "onesided", in any case, means simplex. Every other non-empty value
                    // means duplex, and any value other than "twosidedlongedge" falls back to
                    // SHORT_EDGE.
                    if (parms.configuration.duplexMode.ToLower() == "onesided")
                    {
                        ji.extDuplex = printDuplex.NONE;
                        ji.duplex = false;
                    }
                    else
                    {
                        ji.duplex = true;
                        if (parms.configuration.duplexMode.ToLower() == "twosidedlongedge")
                            ji.extDuplex = printDuplex.LONG_EDGE;
                        else
                            ji.extDuplex = printDuplex.SHORT_EDGE;
                    }
                }
                if (!string.IsNullOrEmpty(parms.configuration.mediaSize))
                {
                    // This match is case-sensitive, unlike the other settings. Both "A4" and
                    // "ISOA4" map to A4, so the ISOA* members are never produced here.
                    switch (parms.configuration.mediaSize)
                    {
                        case "A0":
                        case "ISOA0":
                            ji.paperSize = PaperSize.A0;
                            break;
                        case "A1":
                        case "ISOA1":
                            ji.paperSize = PaperSize.A1;
                            break;
                        case "A2":
                        case "ISOA2":
                            ji.paperSize = PaperSize.A2;
                            break;
                        case "A3":
                        case "ISOA3":
                            ji.paperSize = PaperSize.A3;
                            break;
                        case "A4":
                        case "ISOA4":
                            ji.paperSize = PaperSize.A4;
                            break;
                        case "A5":
                        case "ISOA5":
                            ji.paperSize = PaperSize.A5;
                            break;
                        default:
                            {
                                // The default branch looks for a substring without regard to case,
                                // so "NorthAmericaLetter" and "letter" both map to LETTER. Letter
                                // is tested before legal and legal before executive, and the first
                                // match wins.
                                string paperSize = parms.configuration.mediaSize.ToLower();
                                if (paperSize.Contains("letter"))
                                {
                                    ji.paperSize = PaperSize.LETTER;
                                }
                                else if (paperSize.Contains("legal"))
                                {
                                    ji.paperSize = PaperSize.LEGAL;
                                }
                                else if (paperSize.Contains("executive"))
                                {
                                    ji.paperSize = PaperSize.EXECUTIVE;
                                }
                                else
                                {
                                    // Any size not recognised here, such as A6 or B5, becomes
                                    // UNKNOWN instead of keeping the earlier paperSize.
                                    ji.paperSize = PaperSize.UNKNOWN;
                                }
                            }
                        break;
                    }
                }
            }
        }
    }

    public class JobData
    {
        [JsonProperty(Required = Required.Default)]
        public string JobID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string JobTrkID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string newJobTrkID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string QueueID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string QueueResID { get; set; } // so we can cancel queue job if needed    

        /// <summary>
        /// A JobData whose JSON lacks this field, jdJobLocation or jobinfo fails to deserialise.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string jdJSONfilename { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string jdJobLocation { get; set; }

        [JsonProperty(Required = Required.Always)]
        public JobInfo jobinfo { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string JobRelayID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string JobRequestRelayID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string JobCloudUploadID { get; set; }  //job_id returned from UPloadMethod when job uploaded

        public Dictionary<string,string> uploadHeaders; // Headers to be used with upload to cloud

        public string JobStorageType { get; set; }

        [JsonProperty(Required = Required.Default)]
        public bool NotifiedUserAboutOfflineMode { get; set; }
        
        [JsonProperty(Required = Required.Default)]
        public bool AskedUserForPrintMethod { get; set; }

        public JobServerState serverState;


        public PrintJobStatus printJobStatus;
        public DateTime? downloadTime;

        //OLD- internal ID is used for offline job reporting
        public string InternalJobID { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string ContentCheckSum { get; set; }

        //main constructor
        public JobData()
        {
            //init variables
            jobinfo = new JobInfo();
            JobRelayID = string.Empty;
            JobRequestRelayID = string.Empty;
            JobCloudUploadID = string.Empty;
            JobStorageType = string.Empty;
            uploadHeaders = new Dictionary<string,string>();
            downloadTime = null; 
            NotifiedUserAboutOfflineMode = false;
            AskedUserForPrintMethod = false;
        }

        //copy constructor
        protected JobData(JobData other)
        {
            //init variables
            JobID = other.JobID;
            JobTrkID = other.JobTrkID;
            newJobTrkID = other.newJobTrkID;
            QueueID = other.QueueID;
            QueueResID = other.QueueResID;
            jdJSONfilename = other.jdJSONfilename;
            jdJobLocation = other.jdJobLocation;
            // jobinfo and uploadHeaders are shared with the source object, not cloned, so a change
            // made through either object shows in both. ContentCheckSum is not copied.
            jobinfo = other.jobinfo;
            JobRelayID = other.JobRelayID;
            JobRequestRelayID = other.JobRequestRelayID;
            JobCloudUploadID = other.JobCloudUploadID;
            uploadHeaders = other.uploadHeaders;
            JobStorageType = other.JobStorageType;
            NotifiedUserAboutOfflineMode = other.NotifiedUserAboutOfflineMode;
            AskedUserForPrintMethod = other.AskedUserForPrintMethod;
            serverState = other.serverState;
            printJobStatus = other.printJobStatus;
            InternalJobID = other.InternalJobID;
            downloadTime = other.downloadTime;
        }
    }
    /// <summary>
    /// JobDataForUI is derrived from JobData and it's used for the communication to the UI
    /// The difference is that it contains descriptive QueueName, PrinterName and PrinterSignId.
    /// In the JobData those names are located in Printers/<Printer UID>/Hib_Queues/<Queue UID>/
    /// </summary>
    public class JobDataForUI : JobData
    {
        public string PrinterSignID { get; set; }
        public string PrinterName { get; set; }
        public string QueueName { get; set; }

        //main constructor
        public JobDataForUI() : base()
        {
            //init variables
            PrinterSignID = string.Empty;
            PrinterName = string.Empty;
            QueueName = string.Empty;
        }
        /// <summary>
        /// copy constructor
        /// Used when we take the latest version of the jobdata and need to add UI info-printer and queue names
        /// </summary>
        /// <param name="jobdata"></param>
        public JobDataForUI(JobData jobdata) : base(jobdata)
        {
            //init variables
            PrinterSignID = string.Empty;
            PrinterName = string.Empty;
            QueueName = string.Empty;
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ModeType
    {
        UNKNOWN = 0,
        NOW = 1,
        LATER = 2,
        O = 3,
        S = NOW,
        H = LATER,
        EvvivioMode_EStoreDirect = NOW
    }
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PageCountStatus
    {
        SW_COUNT = 1,
        HW_COUNT = 2
    }
    [JsonConverter(typeof(StringEnumConverter))]
    public enum encryptionType
    {
        AES = 1,
        simple = 2,
        OLD = 999
    }

    /*
    * Server State reflects what the server has done with the print job.
    */
    [JsonConverter(typeof(StringEnumConverter))]
    public enum JobServerState
    {
        CREATE_PENDING = 1,		 // We have a file, but don't know where the job went on the server
        CREATED = 2,		      // Server told us where the job went on the server
        DONE = 3,		      // Job is for some reason done, it is not on the server
        Deleted = 4		      // Job was deleted on the server
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PaperSize
    {
        /// <summary>
        /// Values are given explicitly, so new members must not reuse or renumber existing values.
        /// </summary>
        A0 = 1, 
        A1 = 2, 
        A2 = 3, 
        A3 = 4, 
        A4 = 5, 
        A5 = 6, 
        A6 = 7, 
        B4 = 8, 
        B5 = 9, 
        ISOA0 = 10,
        ISOA1 = 11,
        ISOA2 = 12,
        ISOA3 = 13,
        ISOA4 = 14,
        ISOA5 = 15,
        ISOA6 = 16,
        ISOB4 = 17,
        ISOB5 = 18,
        LETTER = 19,
        LEGAL = 20,
        EXECUTIVE = 21,
        EXEC = 22,
        COM10 = 23,
        MONARCH = 24,
        DL = 25,
        ANSIC = 26,
        ANSID = 27,
        ANSIE = 28,
        ARCHC = 29,
        ARCHD = 30,
        ARCHE = 31,
        TABLOID = 32,
        JISB5 = 33,
        JISB4 = 34,
        STATEMENT = 35,
        UNKNOWN = 36,
        A0_4 = 37,
        A1_4 = 38,
        A2_4 = 39,
        A3_4 = 40,
        A4_4 = 41,
        A5_4 = 42,
        A6_4 = 43,
        A0_5 = 44,
        A1_5 = 45,
        A2_5 = 46,
        A3_5 = 47,
        A4_5 = 48,
        A5_5 = 49,
        A6_5 = 50,
        Unknown1 = 51,
        Unknown2 = 52,
        Unknown5 = 53,
        Unknown6 = 54,
        Letter = LETTER,
        Legal = LEGAL,
        Tabloid = TABLOID,
        Statement = STATEMENT
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum JobServerActions
    {
        // For backward compatibility make sure new values are added at the end.
        CREATE_JOB = 1,

        UPDATE_JOB,

        TRACK_JOB,

        DONE,

        EOF, 		// End of list of actions

        TrackingDeleted
    }
}
