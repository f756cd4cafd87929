using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Melvorio.Shared;

// Lines in the game's languages, read from bundled json and fed to the game through its own AddWord, again on each language change.
internal static class Translations
{
    public static readonly string[] Shipped = { "English", "Russian", "German", "Chinese", "Portuguese_Brazilian", "Spanish", "French", "Polish", "Turkish" };

    /// <summary>
    /// Keyed by resource file name without extension, ignoring case, so "german.json" still matches
    /// a selected language of "German".
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty until Load runs, so T before Load returns the key itself.
    /// </summary>
    private static Dictionary<string, string> _english = new Dictionary<string, string>();
    private static string _overrideDir;
    /// <summary>
    /// Stops Apply being subscribed twice when Load runs again.
    /// </summary>
    private static bool _hooked;

    public static void Load(BaseUnityPlugin plugin)
    {
        Languages.Clear();
        var assembly = plugin.GetType().Assembly;
        // For example "translations/German.json" becomes the key "German"; a second resource with
        // the same name overwrites the first.
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("translations/") && n.EndsWith(".json")))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
            Languages[Path.GetFileNameWithoutExtension(name.Substring("translations/".Length))] = Parse(reader.ReadToEnd());
        }

        _english = Languages.TryGetValue("English", out var english) ? english : new Dictionary<string, string>();
        // For example config/translations/<plugin GUID>/German.json.
        _overrideDir = Path.Combine(Paths.ConfigPath, "translations", plugin.Info.Metadata.GUID);
        if (!_hooked)
        {
            Localization.OnLanguageChange += Apply;
            _hooked = true;
        }

        // The event only fires on later changes, so the current language is applied here.
        Apply();
    }

    // Only the hook: the dictionaries are replaced wholesale on each load.
    public static void Unload()
    {
        if (_hooked)
        {
            Localization.OnLanguageChange -= Apply;
            _hooked = false;
        }
    }

    // Falls back to English, then to the key itself; a format that fails falls back to the English one.
    public static string T(string key, params object[] args)
    {
        // A missing word comes back as the key in square brackets, which the check below treats
        // like no text.
        string text = Localization.instance != null ? Localization.instance.Localize("$" + key) : null;
        if (string.IsNullOrEmpty(text) || text == "[" + key + "]")
        {
            text = _english.TryGetValue(key, out var fallback) ? fallback : key;
        }

        if (args == null || args.Length == 0)
        {
            return text;
        }

        // A translation with a bad placeholder, such as "{2}" when only one argument is given,
        // throws here.
        try
        {
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            // If the English format fails too, SafeFormat returns the English text unformatted.
            return _english.TryGetValue(key, out var clean) ? SafeFormat(clean, args) : text;
        }
    }

    private static string SafeFormat(string text, object[] args)
    {
        try
        {
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>
    /// Apply does nothing when AddWord isn't found; a missing cache field only skips the eviction.
    /// </summary>
    private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), nameof(Localization.AddWord));
    private static readonly FieldInfo Cache = AccessTools.Field(typeof(Localization), "m_cache");

    private static void Apply()
    {
        var loc = Localization.instance;
        if (loc == null || AddWord == null)
        {
            return;
        }

        var current = loc.GetSelectedLanguage();
        // A copy, so keys the selected language lacks still show English rather than the raw key.
        var words = new Dictionary<string, string>(_english);
        if (Languages.TryGetValue(current, out var theirs))
        {
            foreach (var pair in theirs)
            {
                words[pair.Key] = pair.Value;
            }
        }

        // A file the player dropped in the config folder wins over a file that shipped with the mod.
        try
        {
            // The selected language name is used as the file name.
            var file = Path.Combine(_overrideDir, current + ".json");
            if (File.Exists(file))
            {
                foreach (var pair in Parse(File.ReadAllText(file)))
                {
                    words[pair.Key] = pair.Value;
                }
            }
        }
        catch (Exception e)
        {
            // Parse runs before any pair is merged, so a failed read leaves the shipped words
            // untouched.
            Debug.LogWarning("Translations: couldn't read the player's " + current + " file: " + e.Message);
        }

        foreach (var pair in words)
        {
            // Every word is written each time, English ones included.
            AddWord.Invoke(loc, new object[] { pair.Key, pair.Value });
        }

        // Cached lookups are evicted so the new words show.
        if (Cache?.GetValue(loc) is { } cached)
        {
            // The method is found by name on the cache's own type; if there is none, nothing is
            // evicted.
            cached.GetType().GetMethod("EvictAll")?.Invoke(cached, null);
        }
    }

    // Flat json, `{"Key": "Text", ...}`.
    private static Dictionary<string, string> Parse(string json)
    {
        var lines = new Dictionary<string, string>();
        // Matches each "string": "string" pair anywhere in the text, so nesting is ignored, values
        // that aren't strings are skipped, escaped quotes stay inside a string, and a repeated key
        // keeps its last value.
        foreach (Match pair in Regex.Matches(json, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
        {
            lines[Unescape(pair.Groups[1].Value)] = Unescape(pair.Groups[2].Value);
        }

        return lines;
    }

    private static string Unescape(string s) => Regex.Replace(s, "\\\\(u[0-9a-fA-F]{4}|.)", m =>
    {
        switch (m.Groups[1].Value[0])
        {
            case 'n': return "\n";
            case 't': return "\t";
            case 'u': return ((char)Convert.ToInt32(m.Groups[1].Value.Substring(1), 16)).ToString();
            default: return m.Groups[1].Value;
        }
    });
}
