/*
 * Checks the process-wide text language: the same layout validation message comes out in English
 * or in Czech, the Czech text serving as the key, and other codes fall back to English text and
 * then to the key. Each test restores Czech in a finally block because the setting is shared by
 * every test in the process.
 */
using PelmeTix.Nesting;

namespace PelmeTix.Tests;

/// <summary>The language is process-wide, so these tests run alone.</summary>
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
[Collection(nameof(LanguageTests))]
public class LanguageTests
{
    /// <summary>
    /// A 100 × 50 part placed at (5, 20) lies within the 10 mm margin the messages name;
    /// Assert.Single fails if validation reports no problem or more than one.
    /// </summary>
    private static string MarginMessage()
    {
        var (state, part) = TestData.OnePart(100, 50);
        var sheet = TestData.WithSheet(state, Domain.Placement.Create(part.Id, 5, 20));
        return Assert.Single(LayoutAnalysis.Validate(sheet)).Message;
    }

    [Fact]
    public void LibraryTextsComeInEnglishAndInCzechAsTheKey()
    {
        try
        {
            L.SetLanguage("en");
            Assert.Equal("The part extends into the sheet margin (10 mm) or outside the sheet.", MarginMessage());
            L.SetLanguage("cs");
            Assert.Equal("Díl zasahuje do okraje plechu (10 mm) nebo mimo plech.", MarginMessage());
        }
        finally
        {
            L.SetLanguage("cs");
        }
    }

    [Fact]
    public void OtherLanguagesFallBackToEnglishThenToTheKey()
    {
        try
        {
            // " DE " is stored as "de", so codes are trimmed and lower-cased; texts without a
            // German entry come from English.
            L.SetLanguage(" DE ");
            Assert.Equal("de", L.Language);
            Assert.Equal("The part extends into the sheet margin (10 mm) or outside the sheet.", MarginMessage());
            // A key with no entry is formatted with its arguments as is, here {0} becoming 7.
            Assert.Equal("Žádný katalog nezná 7", L.T("Žádný katalog nezná {0}", 7));
            // Unlike "de", "xx" is not kept and the language becomes "en".
            L.SetLanguage("xx");
            Assert.Equal("en", L.Language);
        }
        finally
        {
            L.SetLanguage("cs");
        }
    }
}
