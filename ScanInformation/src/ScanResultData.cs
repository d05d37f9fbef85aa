/*
 * Holds the outcome of a scan: content metadata, the encrypted file name and key, the HTTP status
 * and error details. The constructor sets sendToScanManager to true and the strings to empty, and
 * leaves error, created and getFileOperation at their defaults. copyImageReleatedParameters copies
 * only the content fields from another result. ToString writes a subset of the fields as one line.
 */
using System;
using System.Net;
using PixDefault;

namespace ScanInformation
{
    public class scanResultData
    {
        public bool sendToScanManager;
        public long originalContentLength;
        public long? pageCount;
        public string mimeType;
        public string scanSecret;
        public string encryptedScanDataFileName;
        public string encryptionKey;
        public HttpStatusCode status;
        public string errorText;
        public DefaultValues.ErrorCodes error;
        public DateTime created;
        public bool getFileOperation;

        public scanResultData()
        {
            this.sendToScanManager = true;
            this.originalContentLength = 0;
            this.pageCount = null;
            this.mimeType = string.Empty;
            this.scanSecret = string.Empty;
            this.encryptedScanDataFileName = string.Empty;
            this.encryptionKey = string.Empty;
            this.status = HttpStatusCode.OK;
            this.errorText = string.Empty;
        }
        /// <summary>
        /// Copies only mimeType, encryptionKey, encryptedScanDataFileName and
        /// originalContentLength; pageCount, scanSecret, status and the error fields keep their
        /// values. A null from throws NullReferenceException.
        /// </summary>
        public void copyImageReleatedParameters(scanResultData from)
        {
            mimeType = from.mimeType;
            encryptionKey = from.encryptionKey;
            encryptedScanDataFileName = from.encryptedScanDataFileName;
            originalContentLength = from.originalContentLength;
        }
        /// <summary>
        /// Leaves out scanSecret, encryptionKey, error and created. A null pageCount prints as
        /// nothing, giving "pageCount: mimeType: ...".
        /// </summary>
        public override string ToString()
        {
            return "sendToScanManager: " + sendToScanManager +
                " originalContentLength:" + originalContentLength +
                " pageCount:" + pageCount +
                " mimeType: " + mimeType +
                " encryptedScanDataFileName:" + encryptedScanDataFileName +
                " status:" + status +
                " errorText:" + errorText;
        }
    }
}
