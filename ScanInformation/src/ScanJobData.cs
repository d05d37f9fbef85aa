/*
 * Holds the state of one scan job: identifiers, secret, content metadata, encryption and storage
 * details, upload headers, and error and status information. The constructor gives each job a new
 * GUID as scanID, sets most strings to empty and sets the state to INIT. ScanJobID, pageCount and
 * scanJobDone stay null. ScanJobState values are serialized as their names.
 */
using System;
using System.Collections.Generic;
using System.Net;
using PixDefault;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ScanInformation
{
    public class ScanJobData
    {
        public string scanID { get; set; }
        public string ScanJobID { get; set; }
        public string scanSecret { get; set; }
        public string mimeType { get; set; }
        public long originalContentLength { get; set; }

        public long? pageCount { get; set; }

        public string encryptedScanJobLocation { get; set; }

        public string encryptionKey { get; set; }

        public string JobCloudUploadID { get; set; }

        public string JobStorageType { get; set; }

        public string scanJobDone { get; set; }

        public Dictionary<string, string> uploadHeaders;
        public ScanJobState scanState;
        public DateTime uploadStartTime;
        public string errorText;
        public DefaultValues.ErrorCodes error;
        public HttpStatusCode status;

        public ScanJobData()
        {
            this.scanID = Guid.NewGuid().ToString();
            this.JobCloudUploadID = string.Empty;
            this.JobStorageType = string.Empty;
            this.scanSecret = string.Empty;
            this.originalContentLength = 0;
            this.encryptedScanJobLocation = string.Empty;
            this.encryptionKey = string.Empty;
            this.mimeType = string.Empty;
            this.uploadHeaders = new Dictionary<string, string>();
            this.scanState = ScanJobState.INIT;
            this.errorText = string.Empty;
            this.error = default(DefaultValues.ErrorCodes);
            this.status = HttpStatusCode.OK;
        }
    }

    /// <summary>
    /// StringEnumConverter makes Newtonsoft.Json write and read these values as names such as
    /// "UPLOADING" rather than as integers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ScanJobState
    {
        /// <summary>
        /// Numbering starts at 1, so an unset ScanJobState (zero) matches no named member. Later
        /// members count up from there, so UPLOADING is 4.
        /// </summary>
        INIT = 1,
        AWAIT_VALIDATION,
        VALIDATED,
        UPLOADING,
        FAILED,
        DONE,
        PendingValidationFromScanner,
        Validating,
        Validated,
        TransferedFromScanner,
        UploadingFromScanner,
        SendingErrorToBackend
    }
}
