// Stand-in for the game's Localization: the words of the chosen language, keyed without their $,
// and Localize, which puts them into a text. The game has no words of its own here; mods add
// theirs through the private AddWord.
using System;
using System.Collections.Generic;
using System.Text;

public class Localization
{
    // The game's small cache of localized texts: what Localize worked out for a text, until
    // words change and the cache is emptied.
    public class TextCache
    {
        readonly Dictionary<string, string> m_items = new Dictionary<string, string>();
        readonly int m_capacity;

        public TextCache(int capacity) { m_capacity = capacity; }

        public int Count => m_items.Count;

        public bool TryGet(string key, out string value) => m_items.TryGetValue(key, out value);

        public void Put(string key, string value)
        {
            // A full cache starts over rather than growing without end.
            if (m_items.Count >= m_capacity) m_items.Clear();
            m_items[key] = value;
        }

        public void EvictAll() => m_items.Clear();
    }

    static Localization m_instance;

    // Raised after SetupLanguage, when the words of the new language are in place.
    public static event Action OnLanguageChange;

    readonly string m_language;
    Dictionary<string, string> m_translations = new Dictionary<string, string>();
    TextCache m_cache = new TextCache(500);

    // There is always one; before the game chooses, it is English.
    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization("English");
            return m_instance;
        }
    }

    Localization(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
    }

    public static void SetupLanguage(string language)
    {
        m_instance = new Localization(language);
        OnLanguageChange?.Invoke();
    }

    public string GetSelectedLanguage() => m_language;

    void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Each $key (letters, digits, underscores) becomes its word, or [key] when there is none;
    // the rest of the text stays as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (m_cache.TryGet(text, out string cached)) return cached;

        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int end = i + 1;
            while (c == '$' && end < text.Length && IsKeyChar(text[end])) end++;
            if (c != '$' || end == i + 1)
            {
                sb.Append(c);
                i++;
                continue;
            }
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(m_translations.TryGetValue(key, out string word) ? word : "[" + key + "]");
            i = end;
        }
        string result = sb.ToString();
        m_cache.Put(text, result);
        return result;
    }

    static bool IsKeyChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
