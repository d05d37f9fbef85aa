using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CaptionInformation
{
    public static class CaptionInfoUtils
    {
        /// <summary>
        /// Every read and swap of translations goes through this lock, since WriteCaptionInfo and
        /// ReadCaptionInfo replace the whole object.
        /// </summary>
        private static object useTranslations = new object();
        private static CaptionInfoAll translations = new CaptionInfoAll();

        public static bool hasCaptions()
        {
            bool retVal = false;
            lock (useTranslations)
            {
                if (translations != null && translations.Captions.Count > 0)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        public static int getCaptionsCount()
        {
            int retVal = 0;
            lock (useTranslations)
            {
                if (translations != null)
                {
                    retVal = translations.Captions.Count;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Find Caption information relates to a language...
        /// </summary>
        /// <param name="languageCode">Whish language code that's being asked</param>
        /// <returns>CaptionInfo object otherwise null if not found</returns>
        public static CaptionInfo getCaptionInfoForLanguageCode(string languageCode)
        {
            lock (useTranslations)
            {
                if (translations == null)
                {
                    return null;
                }
                // SingleOrDefault throws when two captions share a language code, so codes must be
                // unique in the JSON.
                return translations.Captions.SingleOrDefault(t => t.LanguageCode == languageCode);
            }
        }

        /// <summary>
        /// Get the first available Caption information...
        /// </summary>
        /// <returns>CaptionInfo object otherwise null if no captions loaded</returns>
        public static CaptionInfo getFirstCaptionInfo()
        {
            lock (useTranslations)
            {
                if (translations == null)
                {
                    return null;
                }
                // First throws on an empty list, so callers must check hasCaptions beforehand.
                return translations.Captions.First();
            }
        }

        /// <summary>
        /// Read Etag for current Captions
        ///  Used to determine if caption information is out of date...
        /// </summary>
        /// <returns>
        /// Will return empty string when...
        ///  - Captions not found or not filled (minimum 10 chars...)
        ///  - Caption Etag String not part of Windows registry
        /// </returns>
        public static string getCurrentCaptionEtag()
        {
            string retVal = string.Empty;
            try
            {
                string filenameCaptions = Path.Combine(PixDefault.DefaultValues.ConfPath, "CaptionInfo.json");
                if (!File.Exists(filenameCaptions))
                {
                    return retVal;
                }
                FileInfo fi = new FileInfo(filenameCaptions);
                // A file under 10 bytes counts as unfilled, so no stored tag is reported and the
                // captions look out of date.
                if (fi.Length < 10)
                {
                    return retVal;
                }
                retVal = PixDefault.DefaultValues.getCVRegistry("CaptionEtag");
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("CaptionsUtil: ex: {0}", e.Message);
            }
            return retVal;
        }

        public static void setCurrentCaptionEtag(string Etag)
        {
            PixDefault.DefaultValues.setCVRegistry("CaptionEtag", Etag);
        }

        /// <summary>
        /// Convert Caption info JSON string into Textual items
        /// </summary>
        /// <param name="JSONinfo">JSON string holding Captions</param>
        /// <param name="toDisk">true... Write also to disk, false... just to memory </param>
        public static void WriteCaptionInfo(string JSONinfo, bool toDisk = false)
        {
            lock (useTranslations)
            {
                // Replaces all captions at once; a JSON text of "null" leaves translations null,
                // which the readers below treat as no captions.
                translations = Newtonsoft.Json.JsonConvert.DeserializeObject<CaptionInfoAll>(JSONinfo);
                // Should we write this to local disk also?
                if (toDisk)
                {
                    using FileStream fs = File.Open(Path.Combine(PixDefault.DefaultValues.ConfPath, "CaptionInfo.json"), FileMode.Create, FileAccess.Write);
                    var info = Encoding.UTF8.GetBytes(JSONinfo);
                    fs.Write(info, 0, info.Length);
                }
            }
        }

        /// <summary>
        /// Loads captions from disk into memory and returns the raw JSON, or an empty string when
        /// the file is missing or reading fails.
        /// </summary>
        public static string ReadCaptionInfo()
        {
            string tmpJSONinfo = string.Empty;
            try
            {
                if (File.Exists(Path.Combine(PixDefault.DefaultValues.ConfPath, "CaptionInfo.json")))
                {
                    // Read from File...
                    tmpJSONinfo = File.ReadAllText(Path.Combine(PixDefault.DefaultValues.ConfPath, "CaptionInfo.json"));
                    lock (useTranslations)
                    {
                        // A null result from the JSON is swapped for an empty set, so a bad file
                        // leaves no captions instead of a null reference.
                        translations = Newtonsoft.Json.JsonConvert.DeserializeObject<CaptionInfoAll>(tmpJSONinfo);
                        if (translations == null)
                        {
                            translations = new CaptionInfoAll();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // On failure the earlier captions stay in place, as translations is only
                // reassigned after a successful read.
                SimpleLog.Log.Error("Captions: ERROR reading captions from disk", e);
            }
            return tmpJSONinfo;
        }
    }
}
