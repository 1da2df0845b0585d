/*
 * Translates UI text whose catalog keys are the Chinese source, each entry holding English then
 * French. The catalog is read once from an embedded JSON resource, and from it come a reverse
 * index from translations back to keys and one anchored regex per placeholder key and translation.
 * Format keeps the caller's format specifiers inside a translated pattern, and Message re-renders
 * text already in any supported language, filled-in templates included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace TellaDex.Localization;

internal static partial class UiText
{
    /// <summary>
    /// Static initializers run in textual order, so Catalog must precede SourceText and Placeholder
    /// must precede MessageTemplates; a missing or invalid resource surfaces as a
    /// TypeInitializationException on first use.
    /// </summary>
    static Dictionary<string, string[]> Catalog { get; } = ReadCatalog();
    static Dictionary<string, string> SourceText { get; } = BuildSourceIndex();
    /// <summary>
    /// Matches a format item's index, optional alignment and optional spec, e.g. "{0,-5:N2}" with
    /// index 0.
    /// </summary>
    static readonly Regex Placeholder = new(@"\{(\d+)(?:,(-?\d+))?(?::([^{}]*))?\}", RegexOptions.CultureInvariant);
    static readonly (string Key, Regex Pattern)[] MessageTemplates = BuildMessageTemplates();

    public static string Language { get; private set; } = Normalize(null);
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language switch { "zh" => "zh-CN", "fr" => "fr-FR", _ => "en-US" });
    public static IReadOnlyList<(string Code, string Name)> Languages { get; } =
        [("zh", "中文"), ("en", "English"), ("fr", "Français")];

    /// <summary>
    /// A supported code wins after trimming and lowercasing ("  FR " gives "fr"); otherwise a
    /// Chinese or French system UI culture is used, else English.
    /// </summary>
    public static string Normalize(string? language, CultureInfo? systemCulture = null)
    {
        var value = language?.Trim().ToLowerInvariant();
        if (value is "zh" or "en" or "fr") return value;
        var system = (systemCulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        return system is "zh" or "fr" ? system : "en";
    }

    public static bool IsSupported(string? language) => language is "zh" or "en" or "fr";
    public static string ResolveLanguage(string? saved, string? installed, CultureInfo? systemCulture = null)
        => Normalize(IsSupported(saved) ? saved : installed, systemCulture);
    public static string PreferredLanguage(IEnumerable<string> languages)
    {
        foreach (var value in languages)
        {
            // Keeps the primary subtag, so "zh_Hans_CN" gives "zh"; unsupported entries are
            // skipped and an empty list yields English.
            var code = value.Trim().Replace('_', '-').Split('-')[0].ToLowerInvariant();
            if (IsSupported(code)) return code;
        }
        return "en";
    }
    public static void Select(string? language) => Language = Normalize(language);
    /// <summary>
    /// Chinese is the source text; a key missing from the table comes back as given.
    /// </summary>
    public static string T(string source) =>
        Language == "zh" || !Catalog.TryGetValue(source, out var values) ? source : values[Language == "en" ? 0 : 1];
    public static string Format(FormattableString value)
    {
        var format = value.Format;
        // Drops alignment and spec, so "{0:N0}" looks up a catalog "{0}".
        var key = Placeholder.Replace(format, static m => "{" + m.Groups[1].Value + "}");
        var translated = T(key);
        if (translated == key) return value.ToString(Culture);
        var specs = Placeholder.Matches(format).Cast<Match>().GroupBy(static m => m.Groups[1].Value)
            .ToDictionary(static g => g.Key, static g => g.First().Value);
        // Restores the caller's full item on each index, e.g. "{0}" becomes "{0:N0}"; other
        // indexes stay as written.
        translated = Placeholder.Replace(translated, m => specs.TryGetValue(m.Groups[1].Value, out var spec) ? spec : m.Value);
        return string.Format(Culture, translated, value.GetArguments());
    }
    public static string Message(string source)
    {
        if (string.IsNullOrEmpty(source)) return source ?? "";
        // Exact Chinese key first, then English or French text mapped back to its key, then
        // templates.
        if (Catalog.ContainsKey(source)) return T(source);
        if (SourceText.TryGetValue(source, out var known)) return T(known);
        // Longer text skips template matching.
        if (source.Length > 8192) return source;
        foreach (var (key, pattern) in MessageTemplates)
        {
            var match = pattern.Match(source);
            // The first matching template wins; each placeholder takes the text its group
            // captured, and for one key that text is translated too.
            if (match.Success) return Placeholder.Replace(T(key), m => {
                var value = match.Groups["p" + m.Groups[1].Value].Value;
                if (key != "连接未完成：{0}") return value;
                return T(SourceText.TryGetValue(value, out var inner) ? inner : value); });
        }
        return source;
    }
    static Dictionary<string, string[]> ReadCatalog()
    {
        using var stream = typeof(UiText).Assembly.GetManifestResourceStream("TellaDex.Localization.Strings")
            ?? throw new InvalidDataException("Missing UI translations");
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream) ?? throw new InvalidDataException("Invalid UI translations");
    }
    static Dictionary<string, string> BuildSourceIndex()
    {
        // Empty translations are skipped, and TryAdd keeps the first key when two entries share a
        // translation.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in Catalog)
            foreach (var source in entry.Value)
                if (source.Length > 0) values.TryAdd(source, entry.Key);
        return values;
    }
    static (string, Regex)[] BuildMessageTemplates()
    {
        var templates = new List<(string, Regex)>();
        foreach (var entry in Catalog.Where(static e => Placeholder.IsMatch(e.Key)))
        {
            // The key and every translation each get a pattern mapping back to the key.
            foreach (var source in entry.Value.Prepend(entry.Key))
            {
                var last = 0;
                var builder = new StringBuilder(@"\A");
                foreach (Match match in Placeholder.Matches(source))
                {
                    builder.Append(Regex.Escape(source[last..match.Index]));
                    // Literals are escaped and each placeholder becomes a lazy group named by
                    // index, so "Saved {0} items" becomes \ASaved (?<p0>.*?) items\z.
                    builder.Append("(?<p" + match.Groups[1].Value + ">.*?)");
                    last = match.Index + match.Length;
                }
                builder.Append(Regex.Escape(source[last..])).Append(@"\z");
                // NonBacktracking keeps matching time linear in input length; Singleline lets
                // captures span newlines.
                templates.Add((entry.Key, new Regex(builder.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)));
            }
        }
        return [.. templates];
    }
    internal static IReadOnlyDictionary<string, string[]> Entries => Catalog;
}
