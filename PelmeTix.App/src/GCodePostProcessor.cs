using System.Text.RegularExpressions;
using PelmeTix.Dxf;

namespace PelmeTix.App;

/// <summary>
/// Náhled postprocesoru v editoru: ukázkový program z <see cref="GCodeExporter.Sample"/>, tedy
/// stejný zápis jako při exportu.
/// </summary>
public static class GCodePostProcessor
{
    /// <summary>
    /// Řádky ukázkového programu pro <paramref name="post"/> a poznámky k němu: značky ve
    /// šablonách, které program nezná a nechá v kódu beze změny, nebo chyba zápisu.
    /// </summary>
    public static (IReadOnlyList<string> Rows, IReadOnlyList<string> Notes) PreviewExample(GCodePost post, GCodeExportOptions options)
    {
        string text;
        try
        {
            text = GCodeExporter.Sample(post, options);
        }
        catch (InvalidOperationException ex)
        {
            return ([], [ex.Message]);
        }
        string[] rows = text.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n');
        // Comments may hold braces of their own; only tokens that look like the placeholders count.
        var notes = Regex.Matches(text, @"\{[A-Z_]+\}")
            .Select(m => m.Value).Distinct()
            .Select(token => L.T("Neznámá značka {0} – zůstane v programu beze změny.", token))
            .ToList();
        return (rows, notes);
    }
}
