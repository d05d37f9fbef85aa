/*
 * Holds the size, MIME type and optional page count of a finished upload; Newtonsoft.Json omits a
 * null page count from the JSON.
 */
using PixDefault;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ScanInformation
{
    public class ScanFinishUploadData
    {
        public long fileSize;
        public string mimeType;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? pageCount;
    }
}
