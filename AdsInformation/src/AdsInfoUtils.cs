using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PixDefault;
using SimpleLog;

namespace AdsInformation
{
    /// <summary>
    /// The directory records kept in Ads.json in the configuration folder, loaded by the
    /// configuration sync and read by the probe.
    /// </summary>
    public static class AdsInfoUtils
    {
        private static List<AdsInfo> ads = new List<AdsInfo>();
        private static readonly object adsLock = new object();

        /// <summary>
        /// Reads Ads.json into memory. Without the file, or when it cannot be read, the list is
        /// empty and false is returned.
        /// </summary>
        public static bool LoadAds()
        {
            string path = Path.Combine(DefaultValues.ConfPath, "Ads.json");
            List<AdsInfo> loaded = null;
            try
            {
                if (File.Exists(path))
                {
                    loaded = JsonConvert.DeserializeObject<List<AdsInfo>>(File.ReadAllText(path));
                }
                else
                {
                    Log.Debug("AdsInfoUtils: No ads file {0}", path);
                }
            }
            catch (Exception ex)
            {
                Log.Error("AdsInfoUtils: Error reading {0}, ex: {1}", path, ex.Message);
            }

            lock (adsLock)
            {
                ads = loaded ?? new List<AdsInfo>();
                Log.Info("AdsInfoUtils: Loaded {0} ads", ads.Count);
            }
            return loaded != null;
        }

        /// <summary>
        /// A copy of the loaded records; the caller may add to it.
        /// </summary>
        public static List<AdsInfo> getAds()
        {
            lock (adsLock)
            {
                return new List<AdsInfo>(ads);
            }
        }
    }
}
