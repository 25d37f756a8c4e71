using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using System.Runtime.CompilerServices;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Nesting;
using PelmeTix.Dxf;
using PelmeTix.Editor;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>One technology's process settings, exposed as editable text for the grid. Parsing is unit‑
/// agnostic (the fields are plain numbers) and bounds‑checked so a bad entry never reaches the file.</summary>
public sealed class GCodeTechRow : ObservableObject
{
    private readonly Func<GCodeTechnology> _get;
    private readonly Action<GCodeTechnology> _set;

    internal GCodeTechRow(string label, string tooltip,
        Func<GCodeTechnology> get, Action<GCodeTechnology> set)
    {
        Label = label;
        Tooltip = tooltip;
        _get = get;
        _set = set;
    }

    public string Label { get; }
    public string Tooltip { get; }

    public string FeedText
    {
        get => Format(_get().FeedMmPerMin);
        set => Update(value, 1, 200000, v => _get() with { FeedMmPerMin = v });
    }

    public string PowerText
    {
        get => Format(_get().Power);
        set => Update(value, 0, 1000000, v => _get() with { Power = v });
    }

    public string PierceText
    {
        get => Format(_get().PierceSeconds);
        set => Update(value, 0, 60, v => _get() with { PierceSeconds = v });
    }

    public string NumberText
    {
        get => _get().Number.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // The number is parsed as a double and rounded, so "12.6" stores 13. The range check runs
        // before rounding, so 99999.4 passes and becomes 99999.
        set => Update(value, 0, 99999, v => _get() with { Number = (int)Math.Round(v) });
    }

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, so all four texts
    /// re-read after the technology is replaced outside this row.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Rejects text that fails to parse or falls outside [min, max] and leaves the value unchanged.
    /// The change callback builds from a fresh _get(), so only the edited field differs from the
    /// stored technology.
    /// </summary>
    private void Update(string text, double min, double max, Func<double, GCodeTechnology> change,
        [CallerMemberName] string? name = null)
    {
        if (UnitFormatter.TryParseNumber(text, out var value) && value >= min && value <= max)
        {
            var updated = change(value);
            // The setter is skipped when the record is unchanged, so re-entering the same value
            // does not write back.
            if (updated != _get())
                _set(updated);
        }
        // Raised on every path, including rejected input, so the grid re-reads the stored value
        // and overwrites an invalid entry with the last good one.
        OnPropertyChanged(name);
    }

    /// <summary>
    /// At most three decimals with trailing zeros dropped: 1500.25 shows as "1500.25" and 0.5000
    /// shows as "0.5", using the current culture's decimal separator.
    /// </summary>
    private static string Format(double v) =>
        v.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
}

/// <summary>
/// A layer offered by the LXDS reader: its name and its colour, carrying the colour as foreground text
/// so a layer reads as its own colour.
/// </summary>
/// <param name="Name">The layer name.</param>
/// <param name="Color">The layer's colour; <c>null</c> leaves the text the system's own.</param>
public sealed record LxdsLayerChoice(string Name, Brush? Color)
{
    /// <inheritdoc/>
    public override string ToString() => Name;
}

/// <summary>One row of the attempt ledger. The numbers are formatted once here, at the UI's culture; the
/// run's own <see cref="NestingAttempt"/> stays available through <see cref="Attempt"/>.</summary>
public sealed class AttemptRowViewModel
{
    public AttemptRowViewModel(NestingAttempt attempt, UnitFormatter units)
    {
        Attempt = attempt;
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        NumberText = attempt.Number.ToString(culture);
        StrategyText = OptimizationChoices.DisplayName(attempt.Strategy);
        UtilizationText = attempt.Utilization.ToString("P2", culture);
        WasteText = attempt.Waste.ToString("P2", culture);
        SheetsText = attempt.Sheets.ToString(culture);
        CutText = units.FormatLong(attempt.CutLengthMm);
        PiercesText = attempt.Pierces.ToString("N0", culture);
        TimeText = MainViewModel.FormatClock(attempt.Elapsed);
        // An empty string rather than null, so the column binds to plain text either way.
        RecordMark = attempt.IsRecord ? "★" : "";
    }

    public NestingAttempt Attempt { get; }

    public string NumberText { get; }
    public string StrategyText { get; }
    public string UtilizationText { get; }
    public string WasteText { get; }
    public string SheetsText { get; }
    public string CutText { get; }
    public string PiercesText { get; }
    public string TimeText { get; }
    public string RecordMark { get; }

    /// <summary>Whether this attempt has a layout that can be shown on the sheet.</summary>
    public bool HasLayout => Attempt.Layout != null;
}

/// <summary>Helpers for building immutable arrays.</summary>
internal static class CollectionCompat
{
    public static ImmutableArray<double> ToImmutableArrayCompat(this IEnumerable<double> items) =>
        ImmutableArray.CreateRange(items);
}

/// <summary>A sheet size offered by the size dropdown.</summary>
public sealed record SheetPreset(double WidthMm, double HeightMm)
{
    /// <summary>"W × H", both whole millimetres.</summary>
    public string Label => FormattableString.Invariant($"{WidthMm:0} × {HeightMm:0}");
}

/// <summary>One candidate for an item in the orientation‑compare panel: a rotation (and optionally a
/// mirror) of the item's shape, with its label and whether it is the preferred one.</summary>
public sealed record OrientationPreview(
    Part Part, double Angle, MirrorMode Mirror, string Label, bool IsPreferred);
