using System.Runtime.Versioning;
using Newtonsoft.Json;
using AdsInformation;
using SimpleLog;

namespace ZalnoNix
{
    public partial class Probe
    {
        /// <summary>
        /// Takes the directory (AD) records the Windows UI reported, as loaded now, into the probe
        /// result and writes each to the log. Only the Windows UI reports such records.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void doShowADInfo()
        {
            ad = AdsInfoUtils.getAds();

            Log.Info("Probe: {0} AD records", ad.Count);
            foreach (AdsInfo info in ad)
            {
                Log.Info("Probe: AD: {0}", JsonConvert.SerializeObject(info));
            }
        }
    }
}
