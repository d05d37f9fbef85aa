using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdsInformation
{
    /// <summary>
    /// One directory (ADS) record the UI reported for the user; the probe passes it on to the
    /// cloud. No caller reads a field of it, so it keeps whatever the record holds as it came.
    /// </summary>
    public class AdsInfo
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> values = new Dictionary<string, JToken>();
    }
}
