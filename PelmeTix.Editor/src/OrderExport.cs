using System.Text;
using PelmeTix.Dxf;
using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Order-structured export of an already nested project. Sheets reuse the single-shot exports
/// of <see cref="SheetRotation"/> with <see cref="DxfExportOptions.SheetIndices"/>/<see cref="LxdsExportOptions.SheetIndices"/>;
/// a sheet shared between several orders lands in the <see cref="SharedFolderName"/> folder. The report
/// is the project's protocol (<see cref="JobReport"/>), restricted per order. No UI, no I/O
/// beyond writing the folders and files.
/// </summary>
public static class OrderExport
{
    /// <summary>Folder name for parts without an order.</summary>
    public static readonly string NoOrderName = L.T("Bez zakázky");
    /// <summary>Folder name for sheets shared by several orders.</summary>
    public static readonly string SharedFolderName = L.T("Společné plechy");

    /// <summary>Distinct order numbers of the project (case-insensitive), sorted.</summary>
    public static IReadOnlyList<string> Orders(ProjectState state) => state.Parts.Select(p => p.Order.Trim())
                                                                             .Distinct(StringComparer.OrdinalIgnoreCase)
                                                                             .OrderBy(o => o, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Order of a sheet: the one common order of all its placements ("" when its parts have no order);
    /// null when mixed or when the sheet is empty (→ shared folder).</summary>
    public static string? SheetOrder(ProjectState state, SheetLayout sheet)
    {
        var orders = sheet.Placements.Select(pl => state.FindPart(pl.PartId)?.Order.Trim() ?? "")
                                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty sheet yields no orders and a mixed sheet yields several; both return null and
        // go to the shared bucket. A placement whose part is not found counts as "", the same as a
        // part without an order.
        return orders.Count == 1 ? orders[0] : null;
    }

    /// <summary>
    /// Writes the export to <paramref name="rootFolder"/>: one folder per
    /// distinct order with its sheets from <paramref name="dxfOptions"/> (+ <paramref name="lxdsOptions"/>
    /// when not null) and a per-order <see cref="JobReport"/>; sheets shared by several orders go to
    /// <see cref="SharedFolderName"/>; one overall protocol in the root folder.
    /// </summary>
    public static IReadOnlyList<OrderExportResult> Export(ProjectState state, string rootFolder,
                                                          DxfExportOptions dxfOptions, JobReportOptions reportOptions,
                                                          LxdsExportOptions? lxdsOptions = null,
                                                          SheetOrientation orientation = SheetOrientation.Unchanged,
                                                          bool svg = false,
                                                          GCodeExportOptions? gcodeOptions = null,
                                                          bool lightBurn = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(dxfOptions);
        ArgumentNullException.ThrowIfNull(reportOptions);
        // This check runs before anything is created, so a project without sheets leaves no empty
        // folders behind.
        if (state.Layout.Sheets.Count == 0) throw new InvalidOperationException(L.T("Projekt neobsahuje žádný plech s rozmístěním."));
        Directory.CreateDirectory(rootFolder);

        // The order of every sheet is uniform or mixed (→ shared bucket).
        var sheetOrders = state.Layout.Sheets.Select(sh => SheetOrder(state, sh)).ToList();

        IReadOnlyList<string> WriteSheets(string stem, IReadOnlyList<int> sheets)
        {
            // LightBurn takes precedence over SVG, and DXF is the fallback. Only one of these
            // cutting formats is written per call.
            if (lightBurn)
                // One .lbrn2 project file with all sheets.
                return SheetRotation.ExportLightBurn(state, stem + ".lbrn2", dxfOptions with { SheetIndices = sheets },
                                                     orientation);
            if (svg)
                // One file with all sheets.
                return SheetRotation.ExportSvg(state, stem + ".svg", dxfOptions with { SheetIndices = sheets },
                                               orientation);
            return SheetRotation.ExportDxf(state, stem + ".dxf", dxfOptions with { SheetIndices = sheets },
                                           orientation);
        }

        // This is called only under a gcodeOptions null check, which is what the null-forgiving
        // operator relies on.
        IReadOnlyList<string> WriteGcode(string stem, IReadOnlyList<int> sheets) =>
            SheetRotation.ExportGCode(state, stem + gcodeOptions!.Post.Extension,
                                      gcodeOptions with { Technology = gcodeOptions.Technology with { SheetIndices = sheets } },
                                      orientation).Files;

        var results = new List<OrderExportResult>();
        // Orders are compared case-insensitively after trimming, here and in the sheet matching
        // below, so "A1" and "a1 " share one folder.
        foreach (var order in Orders(state))
        {
            // A blank order number maps to the no-order folder. Every other name is passed through
            // SafeName before it becomes a folder.
            var folder = Path.Combine(rootFolder, SafeName(string.IsNullOrWhiteSpace(order) ? NoOrderName : order));
            Directory.CreateDirectory(folder);
            var stem = Path.Combine(folder, L.T("Plech"));

            // Exported sheets of this order: those whose (uniform) order matches.
            var sheetIdx = Enumerable.Range(0, sheetOrders.Count)
                                     .Where(i => sheetOrders[i] is { } so
                                                 && string.Equals(so, order, StringComparison.OrdinalIgnoreCase)).ToList();
            var files = new List<string>();
            // An order with no uniform sheet, for example one whose parts all sit on mixed sheets,
            // still gets its folder and protocol but no cutting files.
            if (sheetIdx.Count > 0)
            {
                files.AddRange(WriteSheets(stem, sheetIdx));
                if (lxdsOptions is not null)
                    files.AddRange(SheetRotation.ExportLxds(state, stem + ".lxds", lxdsOptions with { SheetIndices = sheetIdx }, orientation));
                if (gcodeOptions is not null)
                    files.AddRange(WriteGcode(stem, sheetIdx));
            }

            var html = Path.Combine(folder, L.T("Protokol") + ".html");
            // The protocol is written as UTF-8 without a byte-order mark. Each order's report is
            // restricted to that order, while the root report passes null to cover all orders.
            File.WriteAllText(html, JobReport.BuildHtml(state, reportOptions with { Order = order }), new UTF8Encoding(false));
            files.Add(html);

            var ids = state.Parts.Where(p => string.Equals(p.Order.Trim(), order, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToHashSet();
            // This counts mixed sheets holding at least one part of this order. Those sheets are
            // written to the shared folder, not to this order's folder.
            var placedSheets = Enumerable.Range(0, sheetOrders.Count)
                                         .Count(i => sheetOrders[i] is null
                                                     && state.Layout.Sheets[i].Placements.Any(pl => ids.Contains(pl.PartId)));
            results.Add(new OrderExportResult(order, folder, files, placedSheets));
        }

        // Empty sheets also have a null order, so the placement check keeps them out of the shared
        // folder. They are never exported anywhere.
        var sharedIdx = Enumerable.Range(0, sheetOrders.Count)
                                  .Where(i => sheetOrders[i] is null && state.Layout.Sheets[i].Placements.Count > 0).ToList();
        if (sharedIdx.Count > 0)
        {
            var folder = Path.Combine(rootFolder, SharedFolderName);
            Directory.CreateDirectory(folder);
            var files = WriteSheets(Path.Combine(folder, L.T("Plech")), sharedIdx).ToList();
            if (lxdsOptions is not null)
                files.AddRange(SheetRotation.ExportLxds(state, Path.Combine(folder, L.T("Plech") + ".lxds"), lxdsOptions with { SheetIndices = sharedIdx }, orientation));
            if (gcodeOptions is not null)
                files.AddRange(WriteGcode(Path.Combine(folder, L.T("Plech")), sharedIdx));
            // The shared entry reports 0 placed sheets, because this count belongs only to order
            // results.
            results.Add(new OrderExportResult(SharedFolderName, folder, files, 0));
        }

        // One overall protocol for the whole project.
        File.WriteAllText(Path.Combine(rootFolder, SafeName(L.T("Protokol – všechny zakázky")) + ".html"),
                          JobReport.BuildHtml(state, reportOptions with { Order = null }), new UTF8Encoding(false));
        return results;
    }

    /// <summary>Replace characters that are invalid in an order-number folder name.</summary>
    public static string SafeName(string name)
    {
        // The Windows-invalid characters are added explicitly because on other platforms
        // GetInvalidFileNameChars returns a much shorter set. This keeps folder names the same on
        // every platform.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var sb = new StringBuilder();
        foreach (var ch in name.Trim())
            sb.Append(invalid.Contains(ch) || char.IsControl(ch) ? '_' : ch);
        var clean = sb.ToString().Trim().TrimEnd('.');   // a trailing dot is invalid on Windows
        // A name made only of invalid characters or dots, such as "...", ends up empty and falls
        // back to the no-order name.
        return clean.Length > 0 ? clean : NoOrderName;
    }
}
