using System;

namespace CaptionInformation
{
    public class LanguageManager
    {
        private static CaptionInfo? selectedLanguage;

        /// <summary>
        /// Picks a caption in this order: system UI language, then userLanguage, then "en", then
        /// the first one loaded; does nothing without captions.
        /// </summary>
        public static void SetSelectedLanguage(string userLanguage)
        {
            if (!CaptionInfoUtils.hasCaptions())
            {
                return;
            }
            string uiUserLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // It should identify languages such us "es-ES", "en-US", or "en-GB", we need only the first few chars..
            int separatorIndex = uiUserLanguage.IndexOfAny(['-', '_']);
            if (separatorIndex != -1)
            {
                uiUserLanguage = uiUserLanguage.Substring(0, separatorIndex);
            }
            try
            {
                SimpleLog.Log.Info("LanguageManager: Try UI language {0}", uiUserLanguage);
                selectedLanguage = CaptionInfoUtils.getCaptionInfoForLanguageCode(uiUserLanguage);
                // Found caption information for current language?
                if (selectedLanguage != null)
                {
                    return;
                }
                // Try User language....
                if (!string.IsNullOrEmpty(userLanguage))
                {
                    // What language does the user want to use? If definied take that...
                    SimpleLog.Log.Info("LanguageManager: Try User language {0}", userLanguage);
                    selectedLanguage = CaptionInfoUtils.getCaptionInfoForLanguageCode(userLanguage);
                    if (selectedLanguage != null)
                    {
                        return;
                    }
                }
                // Still not found? Okey, take the English version...
                SimpleLog.Log.Error("LanguageManager: Could not find UI/User language, try using English");
                selectedLanguage = CaptionInfoUtils.getCaptionInfoForLanguageCode("en");
                if (selectedLanguage == null)
                {
                    // Will try anything(just take the first one's caption text...)
                    selectedLanguage = CaptionInfoUtils.getFirstCaptionInfo();
                    SimpleLog.Log.Error("LanguageManager: Could not find english, take first caption: {0}", selectedLanguage == null ? "NotDefined" : selectedLanguage.LanguageCode);
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("LanguageManager(ex): Problems finding language, try using English");
                selectedLanguage = CaptionInfoUtils.getCaptionInfoForLanguageCode("en");
                if (selectedLanguage == null)
                {
                    // Will try anything(just take the first one's caption text...)
                    selectedLanguage = CaptionInfoUtils.getFirstCaptionInfo();
                    SimpleLog.Log.Error("LanguageManager(ex): Could not find english, take first caption: {0}", selectedLanguage == null ? "NotDefined" : selectedLanguage.LanguageCode);
                }
            }

        }

        /// <summary>
        /// Get Current selected language
        /// </summary>
        /// <returns>string holding language code, otherwise empty if not available</returns>
        public static string GetSelectedLanguage()
        {
            string retVal = string.Empty;
            if (selectedLanguage != null)
            {
                retVal = selectedLanguage.LanguageCode;
            }
            return retVal;
        }

        /// <summary>
        /// Translate given Key to a certain language...
        /// </summary>
        /// <param name="key">Caption name, that holds a language translation</param>
        /// <returns>In given language translation, otherwise '[key]' string</returns>
        public static string GetTranslation(string key, params string[] args)
        {
            if (!CaptionInfoUtils.hasCaptions())
            {
                SimpleLog.Log.Debug("LanguageManager: No captions available");
                return "[" + key + "]";
            }
            // With no language chosen yet, the full selection runs with "en" as the user choice;
            // the system UI language still comes first.
            if (selectedLanguage == null)
            {
                // Try defaulting to English...
                            SetSelectedLanguage("en");
            }
            // Try the selected language, to find message translation...
            string translation;
            // A missing key gives "[key]" rather than null, so callers always get text to show.
            if (selectedLanguage != null && selectedLanguage.messages.TryGetValue(key, out translation))
            {
                try
                {
                    // The format runs even with no args, so braces in a text with no matching
                    // argument make it throw and return "[key]".
                    if (args != null)
                    {
                        translation = string.Format(translation, args);
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("LanguageManager: Not able to format Caption, key: {0}, {1}, ex: {2}", key, translation, e.Message);
                    return "[" + key + "]";
                }
            }
            else
            {
                SimpleLog.Log.Debug("LanguageManager: Not able to get Caption, key: {0}, count {1}", key, CaptionInfoUtils.getCaptionsCount());
                return "[" + key + "]";
            }
            return translation;
        }

        /// <summary>
        /// Replace the </br> characters of an caption string with a environment newline
        /// </summary>
        /// <param name="text">text containing </br></param>
        /// <returns>replaced string</returns>
        public static string ConvertToMultiline(string text)
        {
            // Only the exact "</br>" form is replaced; "<br>" or "<br/>" stay as they are.
            return text.Replace("</br>", System.Environment.NewLine);
        }

    }
}
