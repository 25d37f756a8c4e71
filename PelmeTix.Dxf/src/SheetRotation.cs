using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Orienta i fogli del progetto ruotandoli di 90° quando non rispettano l'orientamento richiesto:
/// le parti posizionate seguono il foglio. Gli export (DXF, SVG, LightBurn, G-code, LXDS) usano
/// il progetto così orientato.
/// </summary>
public static class SheetRotation
{
    public static bool NeedsRotation(SheetStock stock, SheetOrientation orientation)
    {
        // Square sheets never need rotation, and any orientation other than Landscape or Portrait
        // leaves the sheet as it is.
        return orientation switch
        {
            SheetOrientation.Landscape => stock.WidthMm < stock.HeightMm,
            SheetOrientation.Vertical => stock.WidthMm > stock.HeightMm,
            _ => false
        };
    }

    /// <summary>
    /// Direzione di impaccamento dopo la rotazione del foglio di 90° (antioraria, come in
    /// <see cref="Rotate"/>): Left diventa Bottom, Bottom diventa Right, Right diventa Top, Top
    /// diventa Left.
    /// </summary>
    public static NestingGravity Rotated(NestingGravity gravity)
    {
        // Applying this four times returns to the start.
        return gravity switch
        {
            NestingGravity.Left => NestingGravity.Bottom,
            NestingGravity.Bottom => NestingGravity.Right,
            NestingGravity.Right => NestingGravity.Top,
            _ => NestingGravity.Left,
        };
    }

    /// <summary>
    /// <paramref name="state"/> con i fogli che non rispettano l'orientamento ruotati di 90°:
    /// foglio e posizionamenti traslati nel rettangolo [0,H]×[0,W]; fogli già nel verso giusto
    /// (quadrati inclusi) invariati.
    /// </summary>
public static ProjectState Rotate(ProjectState state, SheetOrientation orientation)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (orientation is SheetOrientation.Unchanged)
        {
            return state;
        }

        // Keyed by stock id: a duplicate id in SheetStocks makes ToDictionary throw.
        var rotated = state.SheetStocks
            .Where(s => NeedsRotation(s, orientation))
            .ToDictionary(s => s.Id);
        // When no sheet needs turning, the same instance is returned, so callers can compare by
        // reference.
        if (rotated.Count == 0)
        {
            return state;
        }

        var stocks = state.SheetStocks
            .Select(s => rotated.ContainsKey(s.Id) ? RotateStock(s) : s)
            .ToImmutableList();
        // A placement at (x, y) is turned a quarter turn to (-y, x) and then shifted by the
        // stock's original height, matching RotateStock; with H = 1000, (100, 200) becomes (800,
        // 100). The new angle is the old one plus 90, kept in [0, 360).
        var sheets = state.Layout.Sheets
            .Select(sh => rotated.TryGetValue(sh.SheetStockId, out var stock)
                ? sh with
                {
                    Placements = sh.Placements
                        .Select(p => p with
                        {
                            AngleDegrees = Normalize(p.AngleDegrees + 90d),
                            X = stock.HeightMm - p.Y,
                            Y = p.X,
                        })
                        .ToImmutableList(),
                }
                : sh)
            .ToImmutableList();

        return state with
        {
            SheetStocks = stocks,
            Layout = state.Layout with { Sheets = sheets },
        };
    }

    /// <summary>
    /// Export DXF con i fogli orientati: i fogli da ruotare sono esportati ruotati con la gravità
    /// ruotata, gli altri con quella originale. Con un unico file (o se tutti i fogli vanno ruotati)
    /// si esegue un solo export; altrimenti i file dei due gruppi sono uniti e ordinati per nome.
    /// </summary>
    public static IReadOnlyList<string> ExportDxf(
        ProjectState state,
        string filePath,
        DxfExportOptions options,
        SheetOrientation orientation)
        => ExportOriented(state, filePath, options, orientation, DxfExporter.ExportLayout);

    public static IReadOnlyList<string> ExportSvg(
        ProjectState state,
        string filePath,
        DxfExportOptions options,
        SheetOrientation orientation)
        => ExportOriented(state, filePath, options, orientation, SvgExporter.ExportLayout);

    public static IReadOnlyList<string> ExportLightBurn(
        ProjectState state,
        string filePath,
        DxfExportOptions options,
        SheetOrientation orientation)
        => ExportOriented(state, filePath, options, orientation, LightBurnExporter.ExportLayout);

    private static IReadOnlyList<string> ExportOriented(
        ProjectState state,
        string filePath,
        DxfExportOptions options,
        SheetOrientation orientation,
        Func<ProjectState, string, DxfExportOptions, IReadOnlyList<string>> export)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        if (orientation is SheetOrientation.Unchanged)
        {
            return export(state, filePath, options);
        }

        var oriented = Rotate(state, orientation);
        var sheets = state.Layout.Sheets;
        var indices = options.SheetIndices ?? [.. Enumerable.Range(0, sheets.Count)];
        // Indices outside the sheet list, or whose stock is not found, fall into the other group,
        // so they reach the exporter unchanged and are never given the rotated gravity.
        var landscape = indices.Where(i => i >= 0 && i < sheets.Count
            && state.FindSheetStock(sheets[i].SheetStockId) is { } s
            && NeedsRotation(s, orientation)).ToList();
        var portrait = indices.Where(i => !(i >= 0 && i < sheets.Count
            && state.FindSheetStock(sheets[i].SheetStockId) is { } s
            && NeedsRotation(s, orientation))).ToList();

        if (landscape.Count == 0)
        {
            return export(state, filePath, options);
        }

        // With a single output file the sheets cannot be split by gravity: the rotated gravity is
        // used only when every selected sheet was turned, otherwise the original one is kept for
        // all.
        if (portrait.Count == 0 || options.Mode is DxfSheetLayoutMode.AllSheetsInOneFile)
        {
            return export(oriented, filePath, options with
            {
                Gravity = portrait.Count == 0 ? Rotated(options.Gravity) : options.Gravity,
            });
        }

        // Both groups are exported from the oriented project, since sheets that were not turned
        // are identical in both states; each export receives only its own indices.
        var files = export(
            oriented,
            filePath,
            options with { SheetIndices = landscape, Gravity = Rotated(options.Gravity) }).ToList();
        files.AddRange(export(oriented, filePath, options with { SheetIndices = portrait }));
        // Files from the two exports are merged and ordered by name, ignoring case, so the result
        // does not depend on which group was exported first.
        return files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static GCodeExportResult ExportGCode(
        ProjectState state,
        string filePath,
        GCodeExportOptions options,
        SheetOrientation orientation)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        if (orientation is SheetOrientation.Unchanged)
        {
            return GCodeExporter.ExportLayout(state, filePath, options);
        }

        var oriented = Rotate(state, orientation);
        var sheets = state.Layout.Sheets;
        var indices = options.Technology.SheetIndices ?? [.. Enumerable.Range(0, sheets.Count)];
        var landscape = indices.Where(i => i >= 0 && i < sheets.Count
            && state.FindSheetStock(sheets[i].SheetStockId) is { } s
            && NeedsRotation(s, orientation)).ToList();
        var portrait = indices.Where(i => !(i >= 0 && i < sheets.Count
            && state.FindSheetStock(sheets[i].SheetStockId) is { } s
            && NeedsRotation(s, orientation))).ToList();

        if (landscape.Count == 0)
        {
            return GCodeExporter.ExportLayout(state, filePath, options);
        }

        var lxds = options.Technology;
        var first = GCodeExporter.ExportLayout(
            oriented,
            filePath,
            options with { Technology = lxds with { SheetIndices = landscape, Gravity = Rotated(lxds.Gravity) } });
        // When every selected sheet was turned, the first export already covers them all, and its
        // warnings and statistics are returned as they are.
        if (portrait.Count == 0)
        {
            return first;
        }

        var second = GCodeExporter.ExportLayout(
            oriented,
            filePath,
            options with { Technology = lxds with { SheetIndices = portrait } });
        // Files are merged and ordered by name like the other exports; warnings are concatenated
        // and statistics are added together.
        return new(
            [.. first.Files.Concat(second.Files).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)],
            [.. first.Warnings.Concat(second.Warnings)],
            first.Stats + second.Stats);
    }

    /// <summary>
    /// Stessa logica di <see cref="ExportDxf"/> per l'export LXDS; come nest unico il progetto
    /// viene orientato in portrait e esportato in un solo file.
    /// </summary>
    public static IReadOnlyList<string> ExportLxds(
        ProjectState state,
        string filePath,
        LxdsExportOptions options,
        SheetOrientation orientation)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(options);
        // Sheets with common lines are exported one by one in portrait, whatever orientation was
        // requested; this check comes before the nest branch so that branch is skipped.
        if (options.AsNest && LxdsExporter.UsesCommonLines(state, options.SheetIndices))
        {
            // Fogli con linee comuni: export foglio per foglio, orientato in portrait.
            options = options with { AsNest = false };
            orientation = SheetOrientation.Vertical;
        }

        if (options.AsNest)
        {
            // Nest unico in portrait: se più della metà dei fogli va ruotata si usa la gravità ruotata.
            orientation = SheetOrientation.Vertical;
            var nestIndices = options.SheetIndices ?? [.. Enumerable.Range(0, state.Layout.Sheets.Count)];
            var rotatedCount = nestIndices.Count(i => i >= 0 && i < state.Layout.Sheets.Count
                && state.FindSheetStock(state.Layout.Sheets[i].SheetStockId) is { } s
                && NeedsRotation(s, orientation));
            // The gravity follows the majority: it is rotated only when strictly more than half of
            // the selected indices were turned, so with 2 out of 4 the original one is kept.
            // Invalid indices count in the total but never as turned.
            var gravity = rotatedCount * 2 > nestIndices.Count ? Rotated(options.Gravity) : options.Gravity;
            return [LxdsExporter.ExportNest(
                Rotate(state, orientation),
                filePath,
                options with { Gravity = gravity })];
        }

        // Only reachable outside nest mode when the caller asked for no change and no common lines
        // forced portrait.
        if (orientation is SheetOrientation.Unchanged)
        {
            return LxdsExporter.ExportLayout(state, filePath, options);
        }

        var oriented = Rotate(state, orientation);
        var sheets = state.Layout.Sheets;
        var indices = options.SheetIndices ?? [.. Enumerable.Range(0, sheets.Count)];
        var landscape = indices.Where(i => i >= 0 && i < sheets.Count
            && state.FindSheetStock(sheets[i].SheetStockId) is { } s
            && NeedsRotation(s, orientation)).ToList();
        var portrait = indices.Where(i => !(i >= 0 && i < sheets.Count
            && state.FindSheetStock(sheets[i].SheetStockId) is { } s
            && NeedsRotation(s, orientation))).ToList();

        if (landscape.Count == 0)
        {
            return LxdsExporter.ExportLayout(state, filePath, options);
        }

        var files = LxdsExporter.ExportLayout(
            oriented,
            filePath,
            options with { SheetIndices = landscape, Gravity = Rotated(options.Gravity) });
        var result = files.ToList();
        if (portrait.Count > 0)
        {
            result.AddRange(LxdsExporter.ExportLayout(
                oriented,
                filePath,
                options with { SheetIndices = portrait }));
        }

        return result.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Width and height are swapped, and the outline, if any, is rebuilt with the same tolerance
    /// through the same transform the placements use, so parts stay aligned with the sheet. A sheet
    /// without an outline keeps a null one.
    /// </summary>
    private static SheetStock RotateStock(SheetStock s)
    {
        // 90° attorno all'origine + traslazione lungo X di H: il contorno finisce in [0,H]×[0,W].
        var t = new Similarity2D(90.0, MirrorMode.None, 1.0, s.HeightMm, 0.0);
        return s with
        {
            WidthMm = s.HeightMm,
            HeightMm = s.WidthMm,
            Outline = s.Outline is { } o
                ? Domain.PartGeometry.Create(
                    o.Outer.Transformed(t), o.Holes.Select(h => h.Transformed(t)), o.ToleranceMm)
                : null,
        };
    }

    /// <summary>
    /// The % operator keeps the sign of the dividend, so -90 gives -90 and is then moved to 270;
    /// 450 gives 90. The result is always in [0, 360).
    /// </summary>
    private static double Normalize(double a)
    {
        a %= 360.0;
        if (a < 0.0)
        {
            a += 360.0;
        }

        return a;
    }
}

/// <summary>Orientation the exported sheets are turned to (in the order of the app's choice list). Stored by name in the settings.</summary>
public enum SheetOrientation
{
    Unchanged,
    /// <summary>Longer side along X.</summary>
    Landscape,
    /// <summary>Longer side along Y (portrait).</summary>
    Vertical,
}
