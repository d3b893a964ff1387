/*
 * Loads a map from English text to translated text once, using a JSON file picked by the game's
 * current language, and uses it to translate plain strings, format strings and game localization
 * strings. Initialize must run first: until it does, or if no file loads, every lookup returns its
 * input unchanged. Loc wraps a translated text in a LocStr kept in a cache, so the same text
 * reuses one LocStr.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mafi.Localization;

namespace KeybindFramework {
    internal static class ModTranslation {
        /// <summary>
        /// Starts empty and is replaced as a whole by the parsed file, so Get falls back to the
        /// English text until then.
        /// </summary>
        static Dictionary<string, string> s_translations = new Dictionary<string, string>();
        /// <summary>
        /// Set before loading, so a failed or empty load is never retried on later calls.
        /// </summary>
        static bool s_initialized;

        public static void Initialize(string modRootPath) {
            if (s_initialized) {
                return;
            }
            s_initialized = true;

            try {
                string culture = LocalizationManager.CurrentLangInfo.CultureInfoId;
                // For example, a culture id of "de-DE" gives "de", so the file used is
                // translations/de.json.
                string lang = culture.Length >= 2 ? culture.Substring(0, 2) : "en";

                string dir = Path.Combine(modRootPath, "translations");
                string file = Path.Combine(dir, lang + ".json");

                // If no file exists for the language, en.json is used; if that is also missing,
                // the map stays empty.
                if (!File.Exists(file)) {
                    file = Path.Combine(dir, "en.json");
                }

                if (File.Exists(file)) {
                    s_translations = ParseJson(File.ReadAllText(file));
                }
            } catch {
            }
        }

        public static string Get(string englishText) {
            string translated;
            if (s_translations.Count > 0 && s_translations.TryGetValue(englishText, out translated)) {
                return translated;
            }
            return englishText;
        }

        /// <summary>
        /// If the translated template does not fit the arguments, it retries with the English
        /// template, and if that fails too it returns the template unformatted. For example, "Key
        /// {0}" translated as "Taste {1}" with one argument throws, so the English "Key {0}" is
        /// formatted instead.
        /// </summary>
        public static string Fmt(string template, params object[] args) {
            string translated = Get(template);
            try {
                return string.Format(translated, args);
            } catch {
                try {
                    return string.Format(template, args);
                } catch {
                    return template;
                }
            }
        }

        // LocStr instances are cached per key so repeated lookups reuse the same localized string.
        static readonly Dictionary<string, LocStr> s_locCache = new Dictionary<string, LocStr>();

        public static LocStrFormatted Loc(string text) {
            string translated = Get(text);
            // The key comes from the hash of the translated text, so equal texts map to the same
            // cached LocStr.
            string key = "KBF_" + translated.GetHashCode().ToString("X");
            LocStr str;
            if (!s_locCache.TryGetValue(key, out str)) {
                str = LocalizationManager.CreateAlreadyLocalizedStr(key, translated);
                s_locCache[key] = str;
            }
            return str.AsFormatted;
        }

        static Dictionary<string, string> ParseJson(string json) {
            var dict = new Dictionary<string, string>();
            // Matches each quoted "key": "value" pair anywhere in the text, allowing backslash
            // escapes inside the quotes; numbers, nesting and other JSON values are not read. A
            // repeated key keeps its last value.
            var regex = new Regex(@"""((?:[^""\\]|\\.)*)""\s*:\s*""((?:[^""\\]|\\.)*)""");
            foreach (Match match in regex.Matches(json)) {
                string key = Unescape(match.Groups[1].Value);
                string val = Unescape(match.Groups[2].Value);
                dict[key] = val;
            }
            return dict;
        }

        static string Unescape(string s) {
            // Only escaped quotes, backslashes, \n and \t are turned back into characters; any
            // other escape stays as written.
            return s.Replace("\\\"", "\"")
                    .Replace("\\\\", "\\")
                    .Replace("\\n", "\n")
                    .Replace("\\t", "\t");
        }
    }
}
