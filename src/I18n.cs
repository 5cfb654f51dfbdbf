/*
 * holds one key-to-text catalog per locale, de and en, each read from tab-separated text assets,
 * and picks the active locale from a saved choice or the device's language tag. T looks up a key
 * in the active catalog, falls back to #one or #other plural variants, and fills {name}
 * placeholders from the arguments. Def caches namespaced lookups per locale, and Duration, Number
 * and ApiError build on these lookups. Init must run first; until then Locale is de with no
 * catalogs, and T and Def return the key itself.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// German and English text catalogs, loaded from Resources/I18n.
    /// </summary>
    public static class I18n
    {
        static readonly Dictionary<string, Dictionary<string, string>> Catalogs = new Dictionary<string, Dictionary<string, string>>();
        public static string Locale { get; private set; } = "de";

        public static void Init()
        {
            // both catalogs load up front, so SetLocale switches without reloading.
            Load("de");
            Load("en");
            var saved = PlayerPrefs.GetString("locale", "");
            // only de or en is accepted from the saved value; anything else falls back to the
            // device's language tag.
            if (saved == "de" || saved == "en") Locale = saved;
            else Locale = LocaleFor(DeviceTag());
        }

        public static void SetLocale(string locale)
        {
            // other locales are ignored and the current one stays.
            if (locale != "de" && locale != "en") return;
            Locale = locale;
            PlayerPrefs.SetString("locale", locale);
        }

        static void Load(string locale)
        {
            var dict = new Dictionary<string, string>();
            // pending-* is loaded after the main catalog, so for the same key its text replaces the main one.
            var files = new List<TextAsset> {
                Resources.Load<TextAsset>("I18n/" + locale),
                Resources.Load<TextAsset>("I18n/pending-" + locale),
            };
            foreach (var asset in files)
            {
            if (asset == null) continue;
            foreach (var line in asset.text.Split('\n'))
            {
                var tab = line.IndexOf('\t');
                // each line is the key, a tab, then the text. lines with no tab or starting with a
                // tab are skipped, and a repeated key keeps its last text. the name is replaced in
                // the text, and escaped \n and \\ become a newline and a backslash.
                if (tab > 0) dict[line.Substring(0, tab)] = line.Substring(tab + 1).TrimEnd('\r').Replace("SELBEVAN", "PRIVIRIA").Replace("Selbevan", "Priviria").Replace("\\n", "\n").Replace("\\\\", "\\");
            }
            }
            Catalogs[locale] = dict;
            // cached Def results may belong to the catalog that was just replaced.
            defCache.Clear();
        }

        /// <summary>
        /// a German language tag answers de; otherwise the first two-letter subtag decides (DE, AT, CH, LI answer de).
        /// </summary>
        public static string LocaleFor(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return "en";
            var parts = tag.Replace('_', '-').Split('-');
            // for example, de_AT gives de from its first part. en-CH gives de from CH, zh-Hant-TW
            // skips Hant and gives en from TW, and fr gives en.
            if (parts[0].ToLowerInvariant() == "de") return "de";
            for (var i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length != 2) continue; // 4-letter script codes are not countries
                var c = parts[i].ToUpperInvariant();
                return c == "DE" || c == "AT" || c == "CH" || c == "LI" ? "de" : "en";
            }
            return "en";
        }

        static string DeviceTag()
        {
            string tag = "";
            try
            {
                tag = Application.platform == RuntimePlatform.WebGLPlayer
                    ? WebDevice.LocaleTag
                    : CultureInfo.CurrentCulture.Name;
            }
            catch (System.Exception) { tag = ""; }
            // a failed or empty tag falls back to the system language, which gives only de or en.
            if (string.IsNullOrEmpty(tag)) tag = Application.systemLanguage == SystemLanguage.German ? "de" : "en";
            return tag;
        }

        public static string Duration(long seconds)
        {
            // rounds to the nearest unit: 5400 s gives 2 hours and 89 s gives 1 minute. negative
            // input shows as 0 seconds.
            if (seconds >= 3600) return T("ui.duration.hours", ("count", (seconds + 1800) / 3600));
            if (seconds >= 60) return T("ui.duration.minutes", ("count", (seconds + 30) / 60));
            return T("ui.duration.seconds", ("count", System.Math.Max(0L, seconds)));
        }

        public static bool Has(string key) => Catalogs.TryGetValue(Locale, out var d) && d.ContainsKey(key);

        public static string T(string key, params (string, object)[] args)
        {
            if (!Catalogs.TryGetValue(Locale, out var dict)) return key;
            if (!dict.TryGetValue(key, out var s))
            {
                var one = false;
                // with no exact key, a count argument equal to 1 chooses the #one variant; any
                // other count, or no count, chooses #other.
                foreach (var (k, v) in args) if (k == "count") one = System.Convert.ToInt64(v, CultureInfo.InvariantCulture) == 1;
                if (!dict.TryGetValue(key + (one ? "#one" : "#other"), out s)) return key;
            }
            if (args.Length == 0) return s;
            return Placeholder.Replace(s, m =>
            {
                // a placeholder with no matching argument stays as written, braces included.
                foreach (var (k, v) in args) if (k == m.Groups[1].Value) return System.Convert.ToString(v, CultureInfo.InvariantCulture);
                return m.Value;
            });
        }

        // names looked up as ns.key, cached per locale; a missing key shows as it is
        static readonly Dictionary<(string, string, string), string> defCache = new Dictionary<(string, string, string), string>();
        public static string Def(string ns, string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (defCache.TryGetValue((Locale, ns, key), out var hit)) return hit;
            var s = Catalogs.TryGetValue(Locale, out var dict) && dict.TryGetValue(ns + "." + key, out var v)
                ? v : key;
            // results are cached only when the locale's catalog exists, so lookups before Init are
            // not stored.
            if (Catalogs.ContainsKey(Locale)) defCache[(Locale, ns, key)] = s;
            return s;
        }

        public static string ApiError(string code)
        {
            var k = "apiError." + code;
            // unknown codes show the generic error text.
            return Has(k) ? T(k) : T("apiError.UNKNOWN_ERROR");
        }

        public static string Number(long n)
        {
            // groups digits by locale: 1234567 gives 1.234.567 in de and 1,234,567 in en.
            return n.ToString("N0", Locale == "de" ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.GetCultureInfo("en-US"));
        }

        static readonly Regex Placeholder = new Regex(@"\{(\w+)\}", RegexOptions.Compiled);
    }
}
