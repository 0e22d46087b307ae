/*
 * Translates Chinese source strings into the selected UI language from an optional JSON catalog
 * keyed by source text, and formats dates in that language's culture. The current language sits
 * behind a lock, while the catalog and the regex patterns built from its templated entries are
 * loaded once during static initialisation. T tries an exact entry with English as fallback, and
 * for argument-free text it then tries the patterns, so text with values already filled in can
 * still be translated. Without a catalog every string comes back as its source.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivizo;

public static class Localization
{
    public record Language(string Code, string Name);
    /// <summary>
    /// Codes follow the app's own scheme, such as jp and tw rather than ja or zh-TW, and
    /// CultureNames maps them to real culture names.
    /// </summary>
    public static readonly Language[] Languages =
    [
        new("zh", "简体中文"),
        new("tw", "繁體中文"),
        new("en", "English"),
        new("jp", "日本語"),
        new("ru", "Русский"),
        new("tr", "Türkçe"),
        new("de", "Deutsch"),
        new("id", "Bahasa Indonesia"),
        new("ar", "العربية"),
        new("es", "Español"),
        new("pt", "Português"),
        new("vi", "Tiếng Việt"),
        new("fr", "Français"),
        new("ms", "Melayu"),
        new("hi", "हिन्दी"),
        new("ko", "한국어"),
        new("it", "Italiano"),
        new("pl", "Polski"),
        new("th", "ไทย")
    ];
    public static readonly HashSet<string> Supported = Languages.Select(l => l.Code).ToHashSet();
    private static readonly object Gate = new();
    /// <summary>
    /// Static fields initialise in textual order, so Supported must stay above this line because
    /// DefaultLanguage reads it, and Patterns must stay below Strings.
    /// </summary>
    private static string language = DefaultLanguage;
    private static readonly Dictionary<string, Dictionary<string, string>>? Strings = Load()?.Strings;
    private static readonly List<(Regex Pattern, Dictionary<string, string> Values)> Patterns = BuildPatterns();
    private static readonly Dictionary<string, string> CultureNames = new()
    {
        ["zh"] = "zh-CN", ["tw"] = "zh-TW", ["en"] = "en-US", ["jp"] = "ja-JP", ["ru"] = "ru-RU", ["tr"] = "tr-TR", ["de"] = "de-DE", ["id"] = "id-ID", ["ar"] = "ar-EG", ["es"] = "es-ES", ["pt"] = "pt-BR", ["vi"] = "vi-VN", ["fr"] = "fr-FR", ["ms"] = "ms-MY", ["hi"] = "hi-IN", ["ko"] = "ko-KR", ["it"] = "it-IT", ["pl"] = "pl-PL", ["th"] = "th-TH"
    };

    public static string DefaultLanguage
    {
        get
        {
            // For example, zh-Hant-HK becomes zh-hant-hk and maps to tw, ja-JP maps to jp, and an
            // unsupported nl-NL falls back to en.
            var culture = CultureInfo.CurrentUICulture.Name.Replace('_', '-').ToLowerInvariant();
            var language = culture.Split('-')[0];
            if (language == "zh")
                return culture.Contains("hant") || culture.Contains("-tw") || culture.Contains("-hk") || culture.Contains("-mo") ? "tw" : "zh";
            if (language == "ja") return "jp";
            return Supported.Contains(language) ? language : "en";
        }
    }

    public static string Current
    {
        get { lock (Gate) return language; }
    }

    public static void SetLanguage(string code)
    {
        var normalized = Normalize(code);
        lock (Gate) language = normalized;
    }

    public static string Normalize(string? code)
    {
        var normalized = (code ?? "").Trim().ToLowerInvariant();
        if (normalized == "ja") return "jp";
        // Unknown or empty codes fall back to the system default, not straight to English.
        return Supported.Contains(normalized) ? normalized : DefaultLanguage;
    }

    public static bool IsRightToLeft(string? code = null) => Normalize(code ?? Current) == "ar";
    /// <summary>
    /// A new CultureInfo is built on every access, and it follows the current language at that
    /// moment.
    /// </summary>
    public static CultureInfo Culture => new(CultureNames.TryGetValue(Normalize(Current), out var name) ? name : "en-US");
    public static string FormatShortDate(DateTime value) => value.ToString("d", Culture);
    public static string FormatDateTime(DateTime value) => value.ToString("g", Culture);

    /// <summary>
    /// Source strings are Chinese, so zh only fills placeholders. With arguments the entry is a
    /// template and patterns are not tried; without arguments an exact entry wins, then a pattern
    /// match, then the untranslated source.
    /// </summary>
    public static string T(string source, params object[] args)
    {
        var lang = Current;
        if (lang == "zh") return Format(source, args);
        if (args.Length > 0)
        {
            if (Strings != null && Strings.TryGetValue(source, out var template))
            {
                if (template.TryGetValue(lang, out var localized) || template.TryGetValue("en", out localized))
                    return Format(localized, args);
            }
            return Format(source, args);
        }
        if (Strings != null && Strings.TryGetValue(source, out var values))
        {
            if (values.TryGetValue(lang, out var value) || values.TryGetValue("en", out value)) return value;
        }
        return Match(source, lang, 0) ?? source;
    }

    private static string? Match(string source, string lang, int depth)
    {
        // Recursion stops past five levels, and text with no character at or above U+2E80, where
        // the CJK blocks begin, goes to the caller's fallback.
        if (depth > 5 || !source.Any(c => c >= 0x2E80)) return null;
        // Patterns are ordered longest first, so the most specific matching template wins, and one
        // with no entry for the language or English is passed over.
        foreach (var item in Patterns)
        {
            var match = item.Pattern.Match(source);
            if (!match.Success) continue;
            if (!item.Values.TryGetValue(lang, out var result) && !item.Values.TryGetValue("en", out result)) continue;
            // Each captured part is looked up as a whole string first, then as a template.
            for (var group = 1; group < match.Groups.Count; group++)
            {
                var part = match.Groups[group].Value;
                // Strings is non-null here because Patterns stays empty without a catalog.
                var whole = Strings!.TryGetValue(part, out var entry) && (entry.TryGetValue(lang, out var text) || entry.TryGetValue("en", out text)) ? text : null;
                // Capture group n fills placeholder {n-1}, and a part with no translation is
                // inserted as captured.
                result = result.Replace("{" + (group - 1) + "}", whole ?? Match(part, lang, depth + 1) ?? part);
            }
            return result;
        }
        return null;
    }

    private static string Format(string source, object[] args)
    {
        var result = source;
        for (var index = 0; index < args.Length; index++)
            result = result.Replace("{" + index + "}", Convert.ToString(args[index], CultureInfo.CurrentCulture) ?? "");
        return result;
    }

    private static Catalog? Load()
    {
        var candidates = new List<string>();
        // An environment override is tried first, then locations beside the executable, then one
        // under the working directory. The first existing file that parses wins; a malformed one is skipped.
        var configured = Environment.GetEnvironmentVariable("BRIVIZO_I18N_PATH");
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "i18n", "strings.json"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "strings.json"));
        candidates.Add(Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "native", "i18n", "strings.json")));
        foreach (var path in candidates)
        {
            // A null result here leaves Strings null, so T then returns source text for every
            // language.
            try { if (File.Exists(path)) return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch { /* ignore malformed optional catalogs */ }
        }
        return null;
    }

    private static List<(Regex Pattern, Dictionary<string, string> Values)> BuildPatterns()
    {
        var result = new List<(Regex, Dictionary<string, string>)>();
        if (Strings == null) return result;
        foreach (var (source, values) in Strings)
        {
            if (!source.Contains('{')) continue;
            // Example: 第{0}页 escapes to 第\{0}页, the brace is restored, and {0} becomes a lazy
            // group, giving ^第(.+?)页$.
            var pattern = Regex.Escape(source).Replace("\\{", "{").Replace("\\}", "}");
            var count = 0;
            // Placeholders are replaced from {0} upward and stop at the first missing index, so a
            // template without {0} is skipped.
            while (pattern.Contains("{" + count + "}"))
            {
                pattern = pattern.Replace("{" + count + "}", "(.+?)");
                count++;
            }
            if (count == 0) continue;
            try { result.Add((new Regex("^" + pattern + "$", RegexOptions.Singleline), values)); } catch { /* ignore invalid patterns */ }
        }
        // Longer patterns are tried first, before shorter ones that could also match the same
        // text.
        result.Sort((a, b) => b.Item1.ToString().Length.CompareTo(a.Item1.ToString().Length));
        return result;
    }

    /// <summary>
    /// Shape of the JSON catalog, matched case-insensitively, where Strings maps source text to
    /// language code to translation.
    /// </summary>
    private class Catalog
    {
        public Dictionary<string, string>? Languages { get; set; }
        public List<string>? Order { get; set; }
        public Dictionary<string, Dictionary<string, string>>? Strings { get; set; }
    }
}

/// <summary>
/// Short alias that forwards straight to Localization.T.
/// </summary>
public static class L
{
    public static string T(string source, params object[] args) => Localization.T(source, args);
}
