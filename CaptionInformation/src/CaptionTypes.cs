/*
 * Data shapes that caption JSON is deserialized into: CaptionInfoAll holds one CaptionInfo per
 * language, whose messages map caption keys to text that LanguageManager looks up.
 */
using System.Collections.Generic;

namespace CaptionInformation
{
    public class CaptionTypes
    {
        public string NativeName {  get; set; }
        public string EnglishName { get; set; }
        public string LanguageCode { get; set; }
        public string Version { get; set; }
    }

    public class CaptionTypesAll
    {
        public List<CaptionTypes> Languages { get; set; }
        public CaptionTypesAll()
        {
            Languages = new List<CaptionTypes>();
        }
    }

    // Actual Caption
    public class CaptionInfo
    {
        public string LanguageCode { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Values may hold string.Format placeholders that GetTranslation fills from its args.
        /// </summary>
        public Dictionary<string, string> messages { get; set; }

        public CaptionInfo()
        {
            messages = new Dictionary<string, string>();
        }
    }

    public class CaptionInfoAll
    {
        public List<CaptionInfo> Captions { get; set; }

        /// <summary>
        /// The empty list lets hasCaptions read Count on a fresh instance without a null check.
        /// </summary>
        public CaptionInfoAll()
        {
            Captions = new List<CaptionInfo>();
        }
    }
}
