using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyleVel.Shared
{
    // Loads a mod's translations from JSON in its embedded resources: English is the fallback
    // for any text the language files don't have, and the player's language is used when
    // it is one of ours.
    internal static class Translations
    {
        public static readonly string[] Shipped =
        {
            "English", "Russian", "German", "Chinese", "Portuguese_Brazilian", "Spanish", "French", "Polish", "Turkish",
        };

        /// <summary>
        /// The lookup is case-insensitive, so a resource name and the game's language name match
        /// whatever their case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _english = new Dictionary<string, string>();

        /// <summary>
        /// These are private members of the game's Localization, found by reflection. Each may be
        /// null, and every use checks for that.
        /// </summary>
        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");
        private static readonly FieldInfo Cache = AccessTools.Field(typeof(Localization), "m_cache");
        private static readonly FieldInfo GameWords = AccessTools.Field(typeof(Localization), "m_translations");
        /// <summary>
        /// This is the full set last given to the game. It is kept unfilled so the blanks can be
        /// filled again from it.
        /// </summary>
        private static Dictionary<string, string> _given = new Dictionary<string, string>();
        /// <summary>
        /// This is the same set without other mods' words. Unload puts these back.
        /// </summary>
        private static Dictionary<string, string> _files = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> Runtime =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        /// <summary>
        /// This holds every key any group has given that went into the game's table, so that
        /// Unload can put back or remove each one.
        /// </summary>
        private static readonly HashSet<string> _runtimeGiven = new HashSet<string>();

        // Texts with values filled in while the game runs — a keybind, an amount — keyed by the
        // token in the text, so a setting the player changes is reflected the next time the text
        // shows.
        private sealed class Blank
        {
            public string Tag;
            public Func<string> Value;
            public Action Unhook;
        }

        private static readonly Dictionary<string, List<Blank>> Fills = new Dictionary<string, List<Blank>>();
        private static string _overrideDir;
        private static bool _hooked;

        public static void Load(BaseUnityPlugin plugin)
        {
            Languages.Clear();
            Assembly self = plugin.GetType().Assembly;
            // Only resources named translations/<language>.json are read. The file name without
            // its extension becomes the language name.
            foreach (string resource in self.GetManifestResourceNames().Where(n => n.StartsWith("translations/") && n.EndsWith(".json")))
            {
                using (StreamReader reader = new StreamReader(self.GetManifestResourceStream(resource)))
                    Languages[Path.GetFileNameWithoutExtension(resource.Substring("translations/".Length))] = Parse(reader.ReadToEnd());
            }
            // Without an English file, T falls back to the key itself.
            _english = Languages.TryGetValue("English", out Dictionary<string, string> en) ? en : new Dictionary<string, string>();
            // There is one override folder per plugin GUID under BepInEx's config path, holding
            // <language>.json files.
            _overrideDir = Path.Combine(Paths.ConfigPath, "translations", plugin.Info.Metadata.GUID);

            // Load may run more than once, and this flag keeps Apply from being subscribed twice.
            if (!_hooked)
            {
                Localization.OnLanguageChange += Apply;
                _hooked = true;
            }
            // Apply does nothing until the game's Localization exists. A later language change or
            // AddWords call applies the texts then.
            Apply();
        }

        public static void Unload()
        {
            if (_hooked)
            {
                Localization.OnLanguageChange -= Apply;
                _hooked = false;
            }
            // Detaching the handlers stops later setting changes from writing to the game's table.
            foreach (List<Blank> blanks in Fills.Values)
                foreach (Blank blank in blanks) blank.Unhook?.Invoke();
            Fills.Clear();
            Runtime.Clear();

            // Each runtime word we gave the game goes back to what our own files have for it,
            // or out of the game's table if they have nothing.
            Localization l = _runtimeGiven.Count > 0 ? Localization.instance : null;
            // This runs only when there are runtime words to undo.
            if (l != null && AddWord != null)
            {
                Dictionary<string, string> gameWords = GameWords?.GetValue(l) as Dictionary<string, string>;
                foreach (string key in _runtimeGiven)
                {
                    // Words whose key isn't in our own files are removed from the table instead.
                    if (_files.TryGetValue(key, out string original)) AddWord.Invoke(l, new object[] { key, original });
                    else gameWords?.Remove(key);
                }
                EvictCache(l);
            }
            _runtimeGiven.Clear();
        }

        public static string T(string key, params object[] args)
        {
            string text = Localization.instance != null ? Localization.instance.Localize("$" + key) : null;
            // An empty result, or one equal to [key], counts as not found. The English text,
            // filled in, is used instead, or failing that the key itself.
            if (string.IsNullOrEmpty(text) || text == "[" + key + "]")
                text = _english.TryGetValue(key, out string en) ? FillIn(key, en) : key;
            if (args == null || args.Length == 0) return text;
            // If a translation's placeholders don't fit the arguments, the English text is used
            // instead. If that fails too, the English text comes back unformatted, or the
            // translation does when there is no English.
            try { return string.Format(text, args); }
            catch (FormatException)
            {
                return _english.TryGetValue(key, out string fallback) ? SafeFormat(FillIn(key, fallback), args) : text;
            }
        }

        private static string SafeFormat(string text, object[] args)
        {
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        // A text the player needs for a setting to mean anything — what a keybind is
        // actually bound to, what a revive costs — filled in with however it stands, and again
        // whenever that setting changes, so a rebind shows without a restart.
        public static void Fill<TValue>(string key, string placeholder, ConfigEntry<TValue> setting, Func<TValue, string> format = null)
        {
            if (setting == null) return;
            // Without a format, numbers show in invariant culture.
            Fill(key, placeholder, () => format != null ? format(setting.Value) : Text(setting.Value), setting);
        }

        public static void Fill(string key, string placeholder, Func<string> value, params ConfigEntryBase[] settings)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(placeholder) || value == null) return;
            // Leading $ signs are dropped so keys match how they are stored.
            if (key.StartsWith("$")) key = key.TrimStart('$');
            // A placeholder of "amount" becomes "{amount}". One that already starts with a brace
            // is used as it is.
            string tag = placeholder.StartsWith("{") ? placeholder : "{" + placeholder + "}";

            if (!Fills.TryGetValue(key, out List<Blank> blanks)) Fills[key] = blanks = new List<Blank>();
            int earlier = blanks.FindIndex(b => b.Tag == tag);
            // Filling the same tag again replaces the earlier blank and detaches its handlers.
            if (earlier >= 0) { blanks[earlier].Unhook?.Invoke(); blanks.RemoveAt(earlier); }

            Blank blank = new Blank { Tag = tag, Value = value };
            if (settings != null)
            {
                // One delegate serves all the settings, so Unhook removes exactly what was added.
                EventHandler changed = (s, e) => Show(key);
                foreach (ConfigEntryBase setting in settings.Where(s => s != null).Distinct())
                {
                    // The event is looked up on the setting's own type. A setting without a
                    // SettingChanged event still gets filled, just not refreshed when it changes.
                    EventInfo ev = setting.GetType().GetEvent("SettingChanged");
                    if (ev == null) continue;
                    ev.AddEventHandler(setting, changed);
                    blank.Unhook += () => ev.RemoveEventHandler(setting, changed);
                }
            }
            blanks.Add(blank);
            // Nothing shows until Apply has run, since Show needs the text to be in _given.
            Show(key);
        }

        // Redoes all the filled texts on the game's translations table, for when the values
        // they show weren't there yet the first time.
        public static void Refresh()
        {
            Localization l = Localization.instance;
            if (l == null || AddWord == null) return;
            // Only keys that also have a text in the current set are redone.
            foreach (string key in Fills.Keys)
                if (_given.TryGetValue(key, out string text)) AddWord.Invoke(l, new object[] { key, FillIn(key, text) });
            EvictCache(l);
        }

        // Puts one filled text straight on the game's translations table and clears the
        // game's cache so it shows.
        private static void Show(string key)
        {
            Localization l = Localization.instance;
            if (l == null || AddWord == null || !_given.TryGetValue(key, out string text)) return;
            AddWord.Invoke(l, new object[] { key, FillIn(key, text) });
            EvictCache(l);
        }

        private static string FillIn(string key, string text)
        {
            // Blanks apply in the order they were added. If a value itself contains a later
            // blank's tag, that tag gets filled too.
            if (text == null || !Fills.TryGetValue(key, out List<Blank> blanks)) return text;
            foreach (Blank blank in blanks)
                if (text.IndexOf(blank.Tag, StringComparison.Ordinal) >= 0)
                {
                    // A null value fills in as empty.
                    try { text = text.Replace(blank.Tag, blank.Value() ?? ""); }
                    // Whatever it was — a binding that isn't loaded, a setting with
                    // nothing in it — the text shows as it stands rather than not at all.
                    catch (Exception e) { UnityEngine.Debug.LogWarning($"Translations: filling {blank.Tag} in {key}: {e.Message}"); }
                }
            return text;
        }

        /// <summary>
        /// Invariant culture keeps a value such as 1.5 from turning into 1,5 under a player's
        /// system settings.
        /// </summary>
        private static string Text(object value) => value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        // Words another mod gives for one language, kept apart under a group name of the
        // caller's choosing. No words takes that language out of the group.
        public static void AddWords(string group, string language, IDictionary<string, string> words)
        {
            if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(language)) return;
            SetWords(group, language, words);
            Apply();
        }

        // Several languages at once, keyed by language name; replaces whatever the group had.
        public static void AddWords(string group, IDictionary<string, Dictionary<string, string>> languages)
        {
            if (string.IsNullOrEmpty(group)) return;
            // The group is emptied first, so languages left out of the new set are gone.
            Runtime.Remove(group);
            if (languages != null)
                foreach (var pair in languages)
                    if (!string.IsNullOrEmpty(pair.Key)) SetWords(group, pair.Key, pair.Value);
            Apply();
        }

        public static void RemoveWords(string group)
        {
            // Apply runs only if the group was there.
            if (group != null && Runtime.Remove(group)) Apply();
        }

        /// <summary>
        /// Null or empty input gives an empty table.
        /// </summary>
        public static Dictionary<string, string> ParseJson(string json) => string.IsNullOrEmpty(json) ? new Dictionary<string, string>() : Parse(json);

        private static void SetWords(string group, string language, IDictionary<string, string> words)
        {
            if (!Runtime.TryGetValue(group, out Dictionary<string, Dictionary<string, string>> byLanguage))
                Runtime[group] = byLanguage = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // The group entry stays even when its last language is removed.
            if (words == null || words.Count == 0) { byLanguage.Remove(language); return; }

            Dictionary<string, string> clean = new Dictionary<string, string>();
            foreach (var pair in words)
                if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null) clean[pair.Key.TrimStart('$')] = pair.Value;
            byLanguage[language] = clean;
        }

        private static void AddRuntime(Dictionary<string, string> words, string language)
        {
            // Every group's words for this one language are written over what is already there.
            foreach (Dictionary<string, Dictionary<string, string>> byLanguage in Runtime.Values)
                if (byLanguage.TryGetValue(language, out Dictionary<string, string> single))
                    foreach (var pair in single) words[pair.Key] = pair.Value;
        }

        private static void Apply()
        {
            Localization l = Localization.instance;
            if (l == null || AddWord == null) return;

            string language = l.GetSelectedLanguage();

            // English first, then the chosen language's own texts and the words other mods
            // gave for it. The player's override file for the language goes over all of that.
            Dictionary<string, string> shown = new Dictionary<string, string>(_english);
            // This set leaves out runtime words, so Unload can restore what our own files say.
            Dictionary<string, string> files = new Dictionary<string, string>(_english);
            // English runtime words go in before the chosen language, so the chosen language's own
            // texts override them.
            AddRuntime(shown, "English");
            if (!string.Equals(language, "English", StringComparison.OrdinalIgnoreCase))
            {
                if (Languages.TryGetValue(language, out Dictionary<string, string> chosen))
                    foreach (var pair in chosen) { shown[pair.Key] = pair.Value; files[pair.Key] = pair.Value; }
                AddRuntime(shown, language);
            }
            try
            {
                string file = Path.Combine(_overrideDir ?? "", language + ".json");
                // _overrideDir stays null until Load has run.
                if (_overrideDir != null && File.Exists(file))
                    foreach (var pair in Parse(File.ReadAllText(file))) { shown[pair.Key] = pair.Value; files[pair.Key] = pair.Value; }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning($"Translations: couldn't read the player's {language} file: {e.Message}"); }

            // Runtime words given before that nothing shown has any more come out of the
            // game's table; then note which keys the runtime words are now.
            Dictionary<string, string> gameWords = GameWords?.GetValue(l) as Dictionary<string, string>;
            // Keys no longer shown at all are removed. The rest get overwritten below.
            foreach (string stale in _runtimeGiven)
                if (!shown.ContainsKey(stale)) gameWords?.Remove(stale);
            _runtimeGiven.Clear();
            // Only keys written below count: a key given just for a language not selected never
            // reaches the game's table.
            foreach (Dictionary<string, Dictionary<string, string>> byLanguage in Runtime.Values)
                foreach (Dictionary<string, string> words in byLanguage.Values)
                    foreach (string key in words.Keys) if (shown.ContainsKey(key)) _runtimeGiven.Add(key);

            // The set is stored unfilled, so Show and Refresh can fill the blanks again with
            // current values.
            _given = shown;
            _files = files;
            // Every key goes in, English fallbacks included, with its blanks filled as they stand
            // now.
            foreach (var pair in shown) AddWord.Invoke(l, new object[] { pair.Key, FillIn(pair.Key, pair.Value) });
            EvictCache(l);
        }

        /// <summary>
        /// The game's cache is cleared by reflection so new words show. If the field or an EvictAll
        /// method isn't found, nothing happens.
        /// </summary>
        private static void EvictCache(Localization loc)
        {
            object cache = Cache?.GetValue(loc);
            cache?.GetType().GetMethod("EvictAll")?.Invoke(cache, null);
        }

        private static Dictionary<string, string> Parse(string json)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // This picks out every string-to-string "key": "value" pair anywhere in the text.
            // Other values and nesting are ignored, and a repeated key keeps its last value.
            foreach (Match m in Regex.Matches(json, @"""((?:[^""\\]|\\.)*)""\s*:\s*""((?:[^""\\]|\\.)*)"""))
                dict[Unescape(m.Groups[1].Value)] = Unescape(m.Groups[2].Value);
            return dict;
        }

        private static string Unescape(string s) => Regex.Replace(s, @"\\(u[0-9a-fA-F]{4}|.)", m =>
        {
            string e = m.Groups[1].Value;
            switch (e[0])
            {
                case 'n': return "\n";
                case 't': return "\t";
                case 'r': return "\r";
                case 'b': return "\b";
                case 'f': return "\f";
                case 'u': return ((char)Convert.ToInt32(e.Substring(1), 16)).ToString();
                default: return e;
            }
        });
    }
}
