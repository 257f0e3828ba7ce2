/*
 * Reads a Chromium-style preferences JSON document into ChromiumPrefs: the startup restore mode
 * and URLs, the home page, the default search URL, and the extensions under extensions.settings.
 * Merge lays a second parsed document over a first, and the second wins field by field and for
 * extensions that share an id. The computed properties report which startup URLs and home page are
 * actually in effect. ExtensionPolicy separately splits "id;updateUrl" entries and checks whether
 * an update URL's host is one of two store hosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PCSolver.Core.Parse
{
    public class PrefExtension
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool FromWebstore { get; set; }
        public int Location { get; set; }
        public bool Disabled { get; set; }
        public bool IsPolicy => Location == 7 || Location == 9;
        public bool IsBuiltIn => Location == ExtensionLocation.Component || Location == ExtensionLocation.ExternalComponent;
    }

    public class ChromiumPrefs
    {
        /// <summary>
        /// -1 marks a restore mode that was missing or not an integer, and Merge relies on it to
        /// fall back to the other document.
        /// </summary>
        public int RestoreOnStartup { get; set; } = -1;
        public List<string> ConfiguredStartupUrls { get; set; }
        public string HomePage { get; set; }
        public bool? HomePageIsNewTab { get; set; }
        public List<PrefExtension> Extensions { get; set; } = new List<PrefExtension>();

        public string SearchUrl { get; set; }

        /// <summary>
        /// The configured URLs count only when the restore mode is 4. A new list is returned, so
        /// callers cannot change the stored one through it.
        /// </summary>
        public List<string> ActiveStartupUrls =>
            RestoreOnStartup == 4 && ConfiguredStartupUrls != null
                ? new List<string>(ConfiguredStartupUrls)
                : new List<string>();

        /// <summary>
        /// The home page is active only when homepage_is_newtabpage was explicitly false; true or
        /// missing gives null.
        /// </summary>
        public string ActiveHomePage => HomePageIsNewTab == false ? HomePage : null;
    }

    public static class ChromiumPrefsParser
    {
        public static ChromiumPrefs Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new ArgumentException("설정 글이 비어 있음");

            JToken root;
            // A leading byte-order mark is removed. Dates are kept as strings so that date-like
            // text still has the String token type that Str requires.
            using (var strReader = new StringReader(json.TrimStart('\uFEFF')))
            using (var reader = new JsonTextReader(strReader) { DateParseHandling = DateParseHandling.None })
                root = JToken.Load(reader);

            // A top-level array or plain value throws FormatException. Malformed JSON has already
            // thrown from JToken.Load.
            var top = root as JObject;
            if (top == null)
                throw new FormatException("설정 글의 맨 바깥이 객체가 아님");

            var p = new ChromiumPrefs();

            if (top["session"] is JObject se)
            {
                p.RestoreOnStartup = Int(se["restore_on_startup"], -1);
                if (se["startup_urls"] is JArray au)
                    p.ConfiguredStartupUrls = au.Select(Str).Where(u => u != null).ToList();
            }

            p.HomePage = Str(top["homepage"]);
            p.HomePageIsNewTab = Bool(top["homepage_is_newtabpage"]);

            if (top["default_search_provider_data"] is JObject dsp &&
                dsp["template_url_data"] is JObject td)
                p.SearchUrl = Str(td["url"]);

            if (top["extensions"] is JObject exts && exts["settings"] is JObject settings)
            {
                foreach (var kv in settings.Properties())
                {
                    // Entries without an object manifest are skipped, and each settings key
                    // becomes the extension id.
                    if (!(kv.Value is JObject meta) || !(meta["manifest"] is JObject man))
                        continue;
                    p.Extensions.Add(new PrefExtension
                    {
                        Id = kv.Name,
                        Name = Str(man["name"]),
                        FromWebstore = Bool(meta["from_webstore"]) ?? false,
                        Location = Int(meta["location"], 0),
                        Disabled = IsDisabled(meta)
                    });
                }
            }

            return p;
        }

        public static ChromiumPrefs Merge(ChromiumPrefs basic, ChromiumPrefs secure)
        {
            // When one side is null, the other object is returned itself, not copied.
            if (basic == null) return secure;
            if (secure == null) return basic;
            var m = new ChromiumPrefs
            {
                RestoreOnStartup = secure.RestoreOnStartup != -1 ? secure.RestoreOnStartup : basic.RestoreOnStartup,
                ConfiguredStartupUrls = secure.ConfiguredStartupUrls ?? basic.ConfiguredStartupUrls,
                HomePage = secure.HomePage ?? basic.HomePage,
                HomePageIsNewTab = secure.HomePageIsNewTab ?? basic.HomePageIsNewTab,
                SearchUrl = secure.SearchUrl ?? basic.SearchUrl
            };
            var byId = new Dictionary<string, PrefExtension>(StringComparer.Ordinal);
            var order = new List<string>();
            // Extensions keep their first-seen order, but the later entry replaces the earlier
            // one. For example, basic [a,b] and secure [b',c] give [a,b',c].
            foreach (var pe in basic.Extensions.Concat(secure.Extensions))
            {
                if (!byId.ContainsKey(pe.Id)) order.Add(pe.Id);
                byId[pe.Id] = pe;
            }
            m.Extensions = order.Select(id => byId[id]).ToList();
            return m;
        }

        /// <summary>
        /// Counts as disabled when disable_reasons is a non-empty array or a positive integer, or
        /// when state is the integer 0.
        /// </summary>
        private static bool IsDisabled(JObject e)
        {
            var dr = e["disable_reasons"];
            if (dr is JArray dra) { if (dra.Count > 0) return true; }
            else if (Int(dr, 0) > 0) return true;
            var st = e["state"];
            if (st != null && st.Type == JTokenType.Integer && st.Value<int>() == 0) return true;
            return false;
        }

        private static string Str(JToken t)
        {
            if (t == null || t.Type != JTokenType.String) return null;
            var s = t.Value<string>();
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        private static bool? Bool(JToken t) =>
            t != null && t.Type == JTokenType.Boolean ? (bool?)t.Value<bool>() : null;

        /// <summary>
        /// Non-integer tokens, and integers outside the int range, return the fallback instead of
        /// overflowing.
        /// </summary>
        private static int Int(JToken t, int fallback)
        {
            if (t == null || t.Type != JTokenType.Integer) return fallback;
            long v = t.Value<long>();
            return v <= int.MaxValue && v >= int.MinValue ? (int)v : fallback;
        }
    }

    public class ForcedExtension
    {
        public string Id { get; set; }
        public string UpdateUrl { get; set; }
    }

    public static class ExtensionPolicy
    {
        public static ForcedExtension ParseEntry(string entry)
        {
            if (string.IsNullOrWhiteSpace(entry)) return null;
            int semi = entry.IndexOf(';');
            string id = (semi < 0 ? entry : entry.Substring(0, semi)).Trim();
            if (id.Length == 0) return null;
            string url = semi < 0 ? null : entry.Substring(semi + 1).Trim();
            return new ForcedExtension { Id = id, UpdateUrl = string.IsNullOrEmpty(url) ? null : url };
        }

        public static bool IsStoreUpdateUrl(string updateUrl)
        {
            // A blank update URL counts as the store. A URL that is unparsable or not absolute
            // does not.
            if (string.IsNullOrWhiteSpace(updateUrl)) return true;
            if (!Uri.TryCreate(updateUrl.Trim(), UriKind.Absolute, out Uri u)) return false;
            string h = u.Host;
            return string.Equals(h, "clients2.google.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(h, "edge.microsoft.com", StringComparison.OrdinalIgnoreCase);
        }
    }
}
