using System.Globalization;

namespace VeltaRio.Localization;

/// <summary>
/// The UI text: one string table per language, chosen by <see cref="SetCulture"/>.
/// </summary>
public static class LocalizationService
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new()
    {
        ["en"] = Strings.En,
        ["ja"] = Strings.Ja,
    };

    private static IReadOnlyDictionary<string, string> _table = Strings.En;

    /// <summary>The language in use: "en" or "ja".</summary>
    public static string CurrentCulture { get; private set; } = "en";

    /// <summary>
    /// The text for <paramref name="key"/> in the current language, formatted with
    /// <paramref name="args"/>. A key the table lacks falls back to English, then to the key itself.
    /// </summary>
    public static string L(string key, params object[] args)
    {
        string format = _table.TryGetValue(key, out string? text) || Strings.En.TryGetValue(key, out text)
            ? text
            : key;
        // Invariant formatting: both tables write numbers the same way, whatever the OS region.
        return args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// Switches the language. A region-qualified name such as "ja-JP" maps to its language; an
    /// unknown one gives English.
    /// </summary>
    public static void SetCulture(string culture)
    {
        string language = culture.Split('-')[0].ToLowerInvariant();
        if (!Tables.TryGetValue(language, out IReadOnlyDictionary<string, string>? table))
        {
            language = "en";
            table = Strings.En;
        }

        _table = table;
        CurrentCulture = language;
    }

    /// <summary>Japanese when the system UI language is Japanese, else English.</summary>
    public static string PreferredCultureForSystem() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? "ja" : "en";
}
