/*
 * Immutable row for one import problem. It holds a severity with its label text and a display
 * string built from an optional source and an optional part name.
 */
using PelmeTix.Dxf;

namespace PelmeTix.App;

/// <summary>Řádek panelu Problémy.</summary>
public sealed class IssueRowViewModel
{
    public IssueRowViewModel(ImportSeverity severity, string message, string? partName, string? source)
    {
        Severity = severity; Message = message; PartName = partName; Source = source;
    }

    public ImportSeverity Severity { get; }
    /// <summary>
    /// Warning and Error each get their own label text. Any other severity falls back to the fixed
    /// text "Info".
    /// </summary>
    public string SeverityText => Severity switch { ImportSeverity.Warning => L.T("Varování"), ImportSeverity.Error => L.T("Chyba"), _ => "Info" };
    public string Message { get; }
    public string? PartName { get; }
    public string? Source { get; }

    /// <summary>
    /// Each missing piece is dropped together with its separator. For example, source "a", a null
    /// part and message "m" give "a: m".
    /// </summary>
    public string Display => (Source == null ? "" : Source + ": ") + (PartName == null ? "" : PartName + " – ") + Message;
}
