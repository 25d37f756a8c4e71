namespace PelmeTix.Localization;

using System.Collections.Generic;

/// <summary>
/// Short facade over <see cref="Localizer"/> that the whole code calls: <c>L.T</c> translates
/// with the current culture, <c>L.TI</c> with the invariant culture.
/// </summary>
public static class L
{
    public static string T(string key) => Localizer.Translate(key);

    public static string T(string key, params object[] args) => Localizer.Translate(key, args);

    public static string TI(string key, params object[] args) => Localizer.TranslateInvariant(key, args);

    public static string Language => Localizer.Language;

    public static IReadOnlyList<(string Code, string Name)> Languages => Localizer.Languages;

    public static void SetLanguage(string code) => Localizer.SetLanguage(code);

    public static string Normalize(string? code) => Localizer.Normalize(code);
}
