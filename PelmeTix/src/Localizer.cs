namespace PelmeTix;

using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// Runtime translation API. Holds two frozen catalogs (the current language and an English
/// fallback) that <see cref="SetLanguage"/> replaces; a missing key falls back to the key itself.
/// </summary>
public static class Localizer
{
    /// <summary>The language the keys are written in; it is never loaded as a catalog.</summary>
    public const string SourceLanguage = "cs";
    /// <summary>Catalog that missing keys fall back to.</summary>
    public const string DefaultLanguage = "en";

    /// <summary>Languages the user can pick, as code and native name.</summary>
    public static IReadOnlyList<(string Code, string Name)> Languages { get; } =
    [
        ("en", "English"),
        ("cs", "\u010ce\u0161tina"),
        ("de", "Deutsch"),
        ("es", "Espa\u00f1ol"),
        ("fr", "Fran\u00e7ais"),
        ("it", "Italiano"),
        ("pl", "Polski"),
        ("pt", "Portugu\u00eas"),
        ("ru", "\u0420\u0443\u0441\u0441\u043a\u0438\u0439"),
        ("sk", "Slovenčina"),
        ("tr", "Türkçe"),
    ];

    /// <summary>Activates <paramref name="code"/> (normalized to a supported language).</summary>
    public static void SetLanguage(string code)
    {
        // Normalizing first means an unknown or null code loads English rather than a missing
        // resource.
        code = Normalize(code);
        Language = code;
        // The source language has no catalog because the keys already are its text; lookups miss
        // and return the key.
        _catalog = code == SourceLanguage ? FrozenDictionary<string, string>.Empty : Load(code);
        // English and the source language need no fallback; every other language falls back to
        // English for keys it lacks.
        _fallback = code is SourceLanguage or DefaultLanguage
            ? FrozenDictionary<string, string>.Empty
            : Load(DefaultLanguage);
    }

    /// <summary>The active 2-letter code — <see cref="SourceLanguage"/> until
    /// <see cref="SetLanguage"/> runs.</summary>
    public static string Language { get; private set; } = SourceLanguage;

    /// <summary>Maps a code to one of the supported languages. Unknown codes land on
    /// <see cref="DefaultLanguage"/>.</summary>
    public static string Normalize(string? code)
    {
        // Matching is case- and whitespace-insensitive: " DE " becomes "de".
        code = (code ?? "").Trim().ToLowerInvariant();

        foreach (var (Code, _) in Languages)
        {
            if (Code == code)
            {
                return Code;
            }
        }

        return DefaultLanguage;
    }

    /// <summary>
    /// The translation from the active catalog, then from the fallback catalog, otherwise the key itself.
    /// </summary>
    public static string Translate(string key)
    {
        // The active catalog wins over the fallback; if neither has the key, the key is returned
        // unchanged.
        return _catalog.TryGetValue(key, out var value) || _fallback.TryGetValue(key, out value) ? value : key;
    }

    /// <summary>Translates and substitutes positional <c>{0}</c>-style placeholders with the active
    /// culture.</summary>
    public static string Translate(string key, params object[] args)
    {
        // A translation whose placeholders exceed the supplied arguments makes string.Format throw
        // a FormatException.
        return string.Format(CultureInfo.CurrentCulture, Translate(key), args);
    }

    /// <summary>
    /// Translates and substitutes positional placeholders with the invariant culture.
    /// </summary>
    public static string TranslateInvariant(string key, params object[] args)
    {
        return string.Format(CultureInfo.InvariantCulture, Translate(key), args);
    }

    /// <summary>The catalog for <paramref name="code"/>. Malformed JSON throws.</summary>
    public static IReadOnlyDictionary<string, string> Catalog(string code)
    {
        return Load(code);
    }

    private static FrozenDictionary<string, string> _catalog = FrozenDictionary<string, string>.Empty;
    private static FrozenDictionary<string, string> _fallback = FrozenDictionary<string, string>.Empty;

    /// <summary>Loads an embedded catalog with the generated JSON context, skipping empty
    /// translations.</summary>
    private static FrozenDictionary<string, string> Load(string code)
    {
        using var stream = typeof(Localizer).Assembly.GetManifestResourceStream($"i18n.{code}.json");
        // A language without an embedded resource yields an empty catalog, so every key falls
        // through to the fallback or the key.
        if (stream is null)
        {
            return FrozenDictionary<string, string>.Empty;
        }

        // A JSON literal null deserializes to null and is treated as an empty catalog.
        var values = JsonSerializer.Deserialize(stream, CatalogJsonContext.Default.DictionaryStringString)
            ?? new Dictionary<string, string>();

        // Entries with a null or empty value are dropped, so Translate falls through to the
        // English catalog or the key instead of showing blank text.
        return values.Where(kv => !string.IsNullOrEmpty(kv.Value))
            .ToFrozenDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }
}
