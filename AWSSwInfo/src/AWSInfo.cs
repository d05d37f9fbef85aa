using System;
using Newtonsoft.Json.Linq;
using SimpleLog;

namespace AWSSwInfo
{
    public enum fileType
    {
        EXE_WIN,
        DMG_64
    }

    /// <summary>
    /// Reads the software load answer of the software download URL: the download path and the
    /// version of the newest client package of a file type.
    /// </summary>
    public class AWSInfo
    {
        /// <summary>
        /// The download URL, or an empty string when the answer is not for this file type or
        /// cannot be read; version gets the package's version.
        /// </summary>
        public static string getSWLoadPath(string json, fileType type, out string version)
        {
            version = string.Empty;
            try
            {
                JObject load = JObject.Parse(json);
                if ((string)load["fileType"] != type.ToString())
                {
                    Log.Error("AWSInfo: Software load is for {0}, not {1}", (string)load["fileType"], type);
                    return string.Empty;
                }
                version = (string)load["version"] ?? string.Empty;
                return (string)load["url"] ?? string.Empty;
            }
            catch (Exception e)
            {
                Log.Error("AWSInfo: Not able to read software load: {0}", e.Message);
                return string.Empty;
            }
        }
    }
}
