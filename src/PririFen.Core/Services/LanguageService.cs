/*
 * Translates UI text keys for Czech and English, loading each language's JSON table lazily from
 * embedded resources and caching it. All state is static, so every LanguageService instance shares
 * both the current language and the cache. ApplyLanguage sets the language that Translate reads.
 * Unknown or blank codes fall back to Czech, and a key missing from a table comes back unchanged.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace PririFen.Services;

public sealed class LanguageOption
{
    public string Code { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string MetadataLanguage { get; init; } = "";

    public override string ToString() => DisplayName;
}

public sealed class LanguageService
{
    private const string DefaultLanguage = "cs";

    private static readonly IReadOnlyList<LanguageOption> Languages =
    [
        new LanguageOption { Code = "cs", DisplayName = "Čeština", MetadataLanguage = "cs-CZ" },
        new LanguageOption { Code = "en", DisplayName = "English", MetadataLanguage = "en-US" }
    ];

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Translations =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static and volatile, so a language applied through one instance is seen by Translate calls
    /// on any instance or thread.
    /// </summary>
    private static volatile string _currentLanguage = DefaultLanguage;

    public IReadOnlyList<LanguageOption> GetAvailableLanguages() => Languages;

    public void ApplyLanguage(string code)
    {
        _currentLanguage = NormalizeLanguage(code);
    }

    public string Translate(string key)
    {
        // A missing key yields the key itself, so untranslated text shows its key instead of
        // failing.
        return GetTranslations(_currentLanguage).TryGetValue(key, out var text) ? text : key;
    }

    public IReadOnlyDictionary<string, string> LoadTranslations(string language, IEnumerable<string> keys)
    {
        var translations = GetTranslations(NormalizeLanguage(language));
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            result[key] = translations.TryGetValue(key, out var text) ? text : key;
        }

        return result;
    }

    public IReadOnlyDictionary<string, string> LoadTranslationsByPrefix(string language, string prefix)
    {
        return GetTranslations(NormalizeLanguage(language))
            .Where(entry => entry.Key.StartsWith(prefix, StringComparison.Ordinal))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces and returns the canonical code, so " EN "
    /// becomes "en", while "de" or null becomes "cs".
    /// </summary>
    private static string NormalizeLanguage(string? code)
    {
        var value = code?.Trim() ?? "";
        return Languages.FirstOrDefault(option => option.Code.Equals(value, StringComparison.OrdinalIgnoreCase))?.Code
            ?? DefaultLanguage;
    }

    private static IReadOnlyDictionary<string, string> GetTranslations(string language)
    {
        // Under a race GetOrAdd may run the loader more than once, but only one table is stored
        // and handed to all callers.
        return Translations.GetOrAdd(language, LoadFromResource);
    }

    private static IReadOnlyDictionary<string, string> LoadFromResource(string language)
    {
        var assembly = typeof(LanguageService).Assembly;
        var suffix = $".Languages.{language}.json";
        // Takes the first resource whose name ends with .Languages.<code>.json; First throws when
        // no resource matches.
        var resourceName = assembly.GetManifestResourceNames()
            .First(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
