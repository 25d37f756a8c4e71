/*
 * Writes nested sheet layouts, single parts and free drawings as SVG, and, through the same writer
 * interface, as LightBurn project files. ExportLayout chooses the sheets and creates a document
 * through a factory. WriteSheet then draws each sheet at a horizontal offset, and Save writes the
 * result through a temporary file. Every element is emitted by layer key ("parts", "holes",
 * "marking", …) through ILayoutWriter. SvgDocument buffers each layer and flips Y on output, while
 * LightBurnDocument collects shapes by role and assigns cut indices only when it is serialized.
 * Both documents are built in memory and rendered only when Save calls ToBytes.
 */
using System.Globalization;
using System.Security;
using System.Text;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf;

public static class SvgExporter
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in written numbers, whatever the user's
    /// locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Group stroke colour for each SVG layer key. SVG text also takes its fill from here, so a
    /// Text call with a key that is missing from this table throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string> LayerColors = new()
    {
        ["parts"] = "#00A000", ["holes"] = "#0090C0", ["sheet"] = "#000000",
        ["labels"] = "#B08000", ["margin"] = "#808080", ["remnant"] = "#FF0000",
        ["marking"] = "#C000C0", ["skeleton"] = "#0000FF",
    };

    /// <summary>
    /// Null options fall back to the defaults, and each document is an SvgDocument with the width
    /// and height that ExportLayout computes.
    /// </summary>
    public static IReadOnlyList<string> ExportLayout(ProjectState state, string filePath, DxfExportOptions? options = null) => ExportLayout(
        state, filePath, options ?? DxfExportOptions.Default, (w, h, o) => new SvgDocument(w, h, o), ".svg");

    /// <summary>
    /// Sdílený vzor tří variant exportu rozmístění (jeden soubor / per-sheet / jen plech N):
    /// vytvoří dokument daného formátu, vykreslí plechy [create] a uloží je
    /// [filePath] s přidanou příponou [extension]. Používá jej i export do LightBurnu.
    /// </summary>
    internal static IReadOnlyList<string> ExportLayout(
        ProjectState state, string filePath, DxfExportOptions options,
        Func<double, double, DxfExportOptions, ILayoutWriter> create, string extension)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Null options behave as the defaults for internal callers too.
        options ??= DxfExportOptions.Default;
        var sheets = state.Layout.Sheets;
        if (sheets.Count == 0)
            throw new InvalidOperationException(L.T("Projekt neobsahuje žádný plech s rozmístěním."));

        // A null index list means every sheet. Requested indices are kept only when in range, then
        // deduplicated and sorted. With 4 sheets, [3, 0, 3, 9] becomes [0, 3].
        var selected = (options.SheetIndices ?? Enumerable.Range(0, sheets.Count).ToList())
            .Where(i => i >= 0 && i < sheets.Count).Distinct().OrderBy(i => i).ToList();
        // Reached when every requested index was out of range.
        if (selected.Count == 0)
            throw new InvalidOperationException(L.T("Nebyl vybrán žádný plech k exportu."));

        var written = new List<string>();
        if (options.Mode == DxfSheetLayoutMode.AllSheetsInOneFile)
        {
            // Sheets whose stock id does not resolve are dropped without notice. If none remain,
            // the same error as for an empty selection is raised.
            var pairs = selected.Select(i => (Index: i, Stock: state.FindSheetStock(sheets[i].SheetStockId)))
                .Where(x => x.Stock is not null).ToList();
            if (pairs.Count == 0)
                throw new InvalidOperationException(L.T("Nebyl vybrán žádný plech k exportu."));
            // All sheets sit side by side in one document. Its width is the sum of the sheet
            // widths plus one spacing between each pair of neighbours, and its height is the
            // tallest sheet. For example, widths 2000 and 1500 with 20 mm spacing give a width of
            // 3520.
            var totalW = pairs.Sum(x => x.Stock!.WidthMm) + options.SheetSpacingMm * (pairs.Count - 1);
            var maxH = pairs.Max(x => x.Stock!.HeightMm);
            var doc = create(totalW, maxH, options);
            // ox is the left edge of the sheet being drawn. Label numbers use idx + 1, the
            // position in the project's sheet list, not the position in the selection.
            double ox = 0;
            foreach (var (idx, stock) in pairs)
            {
                WriteSheet(doc, state, sheets[idx], stock!, ox, idx + 1, options);
                ox += stock!.WidthMm + options.SheetSpacingMm;
            }
            Save(doc, filePath); written.Add(filePath);
        }
        else
        {
            // Per-sheet files go into the folder of filePath. The extension of filePath is
            // replaced by the one passed in.
            var dir = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".";
            var baseName = Path.GetFileNameWithoutExtension(filePath);
            foreach (var idx in selected)
            {
                var stock = state.FindSheetStock(sheets[idx].SheetStockId);
                // A sheet without resolvable stock produces no file and no entry in the result.
                if (stock is null) continue;
                var doc = create(stock.WidthMm, stock.HeightMm, options);
                WriteSheet(doc, state, sheets[idx], stock, 0, idx + 1, options);
                // The suffix depends on the project's sheet count, not on the selection. A
                // one-sheet project keeps the plain name. Otherwise the name gets a two-digit
                // 1-based suffix, so index 2 of "plan.svg" becomes "plan_03.svg".
                var path = sheets.Count == 1
                    ? Path.Combine(dir, baseName + extension)
                    : Path.Combine(dir, baseName + $"_{idx + 1:00}" + extension);
                Save(doc, path); written.Add(path);
            }
        }
        // Paths are returned in write order, possibly fewer than were selected.
        return written;
    }

    /// <summary>
    /// The part is moved so that the minimum corner of its outer and hole bounds lands at (1, 1).
    /// The canvas is 2 mm larger in each direction, leaving a 1 mm border. For example, X bounds
    /// 10..110 give a shift of -9 and a width of 102.
    /// </summary>
    public static void ExportPart(PartGeometry geometry, string filePath, DxfExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        options ??= DxfExportOptions.Default;
        // Only the outer contour and the holes take part in the bounds.
        var bounds = geometry.Outer.Bounds;
        foreach (var h in geometry.Holes)
        { var hb = h.Bounds; bounds = (Math.Min(bounds.MinX, hb.MinX), Math.Min(bounds.MinY, hb.MinY), Math.Max(bounds.MaxX, hb.MaxX), Math.Max(bounds.MaxY, hb.MaxY)); }
        var shift = new Similarity2D(0, MirrorMode.None, 1, 1 - bounds.MinX, 1 - bounds.MinY);
        var doc = new SvgDocument(bounds.MaxX - bounds.MinX + 2, bounds.MaxY - bounds.MinY + 2, options);
        WritePart(doc, geometry, shift, options);
        Save(doc, filePath);
    }

    /// <summary>One part's contours, moved by <paramref name="shift"/>, into a document (SVG, DXF).</summary>
    internal static void WritePart(ILayoutWriter doc, PartGeometry geometry, Similarity2D shift, DxfExportOptions options)
    {
        // When HolesClockwise is unset, holes wind opposite to the outer contour. Drawing order is
        // cut lines, holes, the outer contour, then optional marking.
        bool outerCw = options.OuterClockwise, holeCw = options.HolesClockwise ?? !outerCw;
        // Cut lines share the hole layer when holes are separated, otherwise the parts layer.
        foreach (var c in geometry.CutLines) doc.Contour(options.SeparateHolesLayer ? "holes" : "parts", c.Transformed(shift));
        foreach (var h in geometry.Holes) doc.Contour(options.SeparateHolesLayer ? "holes" : "parts", Directed(h.Transformed(shift), holeCw));
        doc.Contour("parts", Directed(geometry.Outer.Transformed(shift), outerCw));
        if (options.IncludeMarking)
            foreach (var c in geometry.Marking) doc.Contour("marking", c.Transformed(shift));
    }

    /// <summary>
    /// Vykreslení nesestavené (editovatelné) vrstvy do SVG, [lightBurn] → LightBurn
    /// prvky. Kontury [item2 = true] jsou markací a vykreslují se jako první.
    /// </summary>
    public static void ExportDrawing(IReadOnlyList<(Contour contour, bool marking)> contours, string filePath, bool lightBurn)
    {
        // Bounds come from every segment of every contour, with the same 1 mm border as
        // ExportPart. The LightBurn document has no canvas size, but its coordinates are still
        // shifted.
        ArgumentNullException.ThrowIfNull(contours);
        if (contours.Count == 0)
            throw new InvalidOperationException(L.T("Výkres je prázdný."));
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var (c, _) in contours)
            foreach (var s in c.Segments)
                s.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
        var shift = new Similarity2D(0, MirrorMode.None, 1, 1 - minX, 1 - minY);
        ILayoutWriter doc = lightBurn
            ? new LightBurnDocument()
            : new SvgDocument(maxX - minX + 2, maxY - minY + 2, DxfExportOptions.Default);
        // OrderBy is stable, so marking contours come first and each group keeps its input order.
        foreach (var (c, marking) in contours.OrderBy(x => x.marking ? 0 : 1))
            doc.Contour(marking ? "marking" : "parts", c.Transformed(shift));
        Save(doc, filePath);
    }

    /// <summary>
    /// Draws one sheet at offsetX in this order: boundary, margin, remnant, title and statistics,
    /// placements, skeleton cuts. Contours are moved by the shift transform, while polylines and
    /// text positions get offsetX added directly.
    /// </summary>
    private static void WriteSheet(ILayoutWriter doc, ProjectState state, SheetLayout sheet, SheetStock stock,
        double offsetX, int sheetNumber, DxfExportOptions options)
    {
        var shift = new Similarity2D(0, MirrorMode.None, 1, offsetX, 0);
        if (options.IncludeSheetBoundary)
            foreach (var c in SheetGeometry.BoundaryContours(stock))
                doc.Contour("sheet", c.Transformed(shift));

        double margin = state.Technology.SheetMarginMm;
        if (options.IncludeMargin && margin > 0)
        {
            // Rectangular stock gets an inset rectangle only when the margin leaves a positive
            // size. A 1000 × 500 sheet with a 300 mm margin draws nothing, because 500 is not
            // greater than 600.
            if (stock.Outline is null)
            {
                if (stock.WidthMm > 2 * margin && stock.HeightMm > 2 * margin)
                    doc.Contour("margin", Contour.Rectangle(offsetX + margin, margin, stock.WidthMm - 2 * margin, stock.HeightMm - 2 * margin));
            }
            else
            {
                // Shaped stock is offset inward by the margin in internal units with mitred joins.
                // Each resulting ring is converted back to millimetres and moved by offsetX. The
                // offset can yield several regions or none.
                foreach (var region in PolygonOps.Offset(stock.Outline.Shape, -GeoUnits.ToInternal(margin),
                      OffsetJoin.Miter, 100))
                    foreach (var ring in region.Rings)
                    {
                        var ringPoints = new List<Point2D>(ring.Count);
                        foreach (var v in ring.Points)
                            ringPoints.Add(new Point2D(GeoUnits.ToMillimeters(v.X) + offsetX, GeoUnits.ToMillimeters(v.Y)));
                        doc.Contour("margin", Contour.FromPoints(ringPoints));
                    }
            }
        }

        // The remnant cut is computed once, and only when the line or the engraving needs it.
        var remnant = (options.IncludeRemnantLine || options.EngraveRemnant)
            ? SheetGeometry.ComputeRemnantCut(state, sheet, stock, options.Gravity, options.RemnantLineGapMm,
                options.MinRemnantLengthMm, options.RemnantAlongParts)
            : null;
        if (options.IncludeRemnantLine && remnant is not null)
            foreach (var path in remnant.Paths) doc.Polyline("remnant", path, offsetX);
        if (options.EngraveRemnant && remnant is not null)
        {
            if (options.EngraveAsText)
            {
                // The spot is null when no position is found, and then no text is written. The
                // text is centred on the spot.
                if (DxfExporter.RemnantLabelSpot(remnant, stock, options) is var (txt, spot, spotHeight))
                    doc.Text("marking", txt, new Point2D(spot.X + offsetX, spot.Y), spotHeight, true);
            }
            else
                foreach (var c in DxfExporter.RemnantLabel(remnant, stock, options))
                    doc.Contour("marking", c.Transformed(shift));
        }

        // The title sits below the sheet at negative Y, at -max(10, 2 % of height), with a text
        // height of 1.5 % of the sheet height clamped to 5..40. A 1500 mm sheet gives y = -30 and
        // height 22.5.
        if (options.IncludeLabels)
            doc.Text("labels", L.T("Plech {0}: {1}, {2} {3:0.##} mm", sheetNumber, stock.Name, stock.Material, stock.ThicknessMm),
                new Point2D(offsetX, -Math.Max(10, stock.HeightMm * 0.02)), Math.Max(5, Math.Min(40, stock.HeightMm * 0.015)));
        if (options.IncludeStatistics)
        {
            double th = Math.Max(5, Math.Min(40, stock.HeightMm * 0.015));
            // Part area is summed per placement, so repeated parts count each time. A part that is
            // not found adds 0.
            var area = sheet.Placements.Sum(p => state.FindPart(p.PartId)?.Geometry.AreaMm2 ?? 0);
            var stockArea = stock.WidthMm * stock.HeightMm;
            string[] lines =
            [
                L.T("Formát {0:0.##} x {1:0.##} mm, {2} {3:0.##} mm", stock.WidthMm, stock.HeightMm, stock.Material, stock.ThicknessMm),
                L.T("Kusů: {0}, dílů: {1}", sheet.Placements.Count, sheet.Placements.Select(p => p.PartId).Distinct().Count()),
                L.T("Využití: {0:0.0} %, plocha dílů {1:0.###} m²", stockArea > 0 ? 100.0 * area / stockArea : 0, area / 1e6),
            ];
            // Statistics start below the title, two title heights lower when titles are drawn.
            // Each line is 0.8 th high and the next starts 1.6 th further down.
            double y = -Math.Max(10, stock.HeightMm * 0.02) - (options.IncludeLabels ? 2 * th : 0);
            foreach (var line in lines) { doc.Text("labels", line, new Point2D(offsetX, y), th * 0.8); y -= th * 1.6; }
        }

        // labelCounts numbers the placements of each part in sheet order. engraveIndex counts only
        // placements whose part was found, because the missing-part skip comes before its
        // increment.
        var labelCounts = new Dictionary<Guid, int>();
        int engraveIndex = 0;
        bool outerCw = options.OuterClockwise, holeCw = options.HolesClockwise ?? !outerCw;
        // commonOf[i] is the common-cut group of placement i, or negative when the part is cut on
        // its own.
        var (commonLines, commonOf) = CommonLines.ForSheet(state, sheet);
        for (int i = 0; i < sheet.Placements.Count; i++)
        {
            var placement = sheet.Placements[i];
            var part = state.FindPart(placement.PartId);
            if (part is null) continue;
            var pg = part.Geometry;
            int gi = commonOf[i];
            // A part cut on its own may go in as one reference to the part's drawing (DXF blocks); a
            // common-cut member is drawn here, since its outline belongs to the group.
            bool asBlock = gi < 0 && doc.Place(part, placement, offsetX);
            // contours[0] is treated as the outer loop and the rest as holes. A block placement
            // leaves the list empty, so nothing below draws its geometry.
            var contours = asBlock ? [] : pg.TransformedContours(placement).Select(c => c.Transformed(shift)).ToList();
            if (!asBlock)
                foreach (var c in pg.TransformedCutLines(placement))
                    doc.Contour(options.SeparateHolesLayer ? "holes" : "parts", c.Transformed(shift));
            // Holes are drawn for common-cut members too. Only their outer loop is replaced by the
            // group's lines.
            for (int hi = 1; hi < contours.Count; hi++)
                doc.Contour(options.SeparateHolesLayer ? "holes" : "parts", Directed(contours[hi], holeCw));
            // A group's shared lines are drawn once, when the loop reaches the group's highest
            // member index. With members {2, 5, 7}, they are drawn at i = 7.
            if (gi < 0)
            {
                if (contours.Count > 0) doc.Contour("parts", Directed(contours[0], outerCw));
            }
            else if (commonLines[gi].Members.Max() == i)
            {
                // The group's order matches a single part: shared lines, inner loops as holes,
                // then the outline with the outer winding.
                foreach (var c in commonLines[gi].Lines) doc.Contour("parts", c.Transformed(shift));
                foreach (var c in commonLines[gi].InnerLoops) doc.Contour(options.SeparateHolesLayer ? "holes" : "parts", Directed(c.Transformed(shift), holeCw));
                doc.Contour("parts", Directed(commonLines[gi].Outline.Transformed(shift), outerCw));
            }
            if (options.IncludeMarking && !asBlock)
                foreach (var c in pg.TransformedMarking(placement))
                    doc.Contour("marking", c.Transformed(shift));
            if (options.EngraveLabels)
            {
                // engraveIndex is incremented before use, so numbering starts at 1.
                engraveIndex++;
                // Any other content value engraves the name alone.
                var text = options.EngraveLabelContent switch
                {
                    EngraveLabelContent.NameAndNumber => $"{part.Name} {engraveIndex}",
                    EngraveLabelContent.NumberOnly => engraveIndex.ToString(Inv),
                    _ => part.Name,
                };
                if (options.EngraveAsText)
                {
                    if (DxfExporter.EngravedLabelSpot(pg, placement, text, options) is var (spot, h))
                        doc.Text("marking", text, new Point2D(spot.X + offsetX, spot.Y), h, true);
                }
                else
                    foreach (var c in DxfExporter.EngravedLabel(pg, placement, text, options))
                        doc.Contour("marking", c.Transformed(shift));
            }
            if (options.IncludeLabels)
            {
                // Each label shows the part name and its running count on this sheet, for example
                // "Bracket #3".
                labelCounts[part.Id] = labelCounts.TryGetValue(part.Id, out var n) ? n + 1 : 1;
                var outer = pg.Outer;
                // The bounds of the placed outer contour, with offsetX folded straight into the
                // placement transform, give the label centre.
                var t = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X + offsetX, placement.Y);
                var b = outer.Transformed(t).Bounds;
                // Label height is one sixth of the shorter bounds side, clamped to 1.5..20. A 300
                // × 90 part gives 15.
                double th = Math.Clamp(Math.Min(b.MaxX - b.MinX, b.MaxY - b.MinY) / 6, 1.5, 20);
                doc.Text("labels", $"{part.Name} #{labelCounts[part.Id]}", new Point2D((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2), th, true);
            }
        }

        // Skeleton cuts are computed only when enabled with a positive count.
        if (options.IncludeSkeletonCuts && options.SkeletonCutCount > 0)
            foreach (var path in SkeletonCuts.Compute(state, sheet, stock, options.Gravity, options.SkeletonCutCount, options.SkeletonCutDirection))
                doc.Polyline("skeleton", path, offsetX);
    }

    /// <summary>
    /// A closed contour is reversed when its winding differs from the requested one. Open contours
    /// are returned unchanged.
    /// </summary>
    private static Contour Directed(Contour c, bool clockwise)
        => c.IsClosed && c.IsCounterClockwise == clockwise ? c.Reversed() : c;

    /// <summary>
    /// The bytes go to "&lt;path&gt;.tmp" first and are then moved over the target. An existing
    /// file is therefore replaced only after a complete write.
    /// </summary>
    internal static void Save(ILayoutWriter doc, string path)
    {
        var full = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(full);
        // Missing folders are created first. A bare file name has no folder part and skips this
        // step.
        if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
        var temp = full + ".tmp";
        try
        {
            File.WriteAllBytes(temp, doc.ToBytes());
            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            // On failure the temporary file is removed where possible, ignoring IO and access
            // errors, and the first exception is rethrown.
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// Collects SVG elements per layer key in separate builders, whatever order the calls come in.
    /// ToString then wraps each non-empty layer in a group.
    /// </summary>
    private sealed class SvgDocument : ILayoutWriter
    {
        private readonly double _width, _height;
        private readonly DxfExportOptions _options;
        private readonly Dictionary<string, StringBuilder> _layers = new();
        /// <summary>
        /// Output order of the layer groups. A key that is not listed is buffered but never
        /// emitted.
        /// </summary>
        private readonly List<string> _order = new() { "sheet", "margin", "holes", "parts", "marking", "remnant", "skeleton", "labels" };
        /// <summary>
        /// Lowest world Y passed through Y(). It starts at 0, so only negative coordinates, such as
        /// titles, enlarge the canvas.
        /// </summary>
        private double _minY;

        public SvgDocument(double width, double height, DxfExportOptions options)
        { _width = width; _height = height; _options = options; }

        /// <summary>
        /// Maps a layer key to the configured layer name. Any unknown key gets the skeleton layer
        /// name.
        /// </summary>
        private string LayerName(string key) => key switch
        {
            "parts" => _options.PartsLayer, "holes" => _options.HolesLayer, "sheet" => _options.SheetLayer,
            "labels" => _options.LabelsLayer, "margin" => _options.MarginLayer, "remnant" => _options.RemnantLayer,
            "marking" => _options.MarkingLayer, _ => _options.SkeletonLayer,
        };

        private StringBuilder Layer(string key)
        {
            if (!_layers.TryGetValue(key, out var sb)) _layers[key] = sb = new StringBuilder();
            return sb;
        }

        /// <summary>SVG má osu Y dolů – světové souřadnice (Y nahoru) překlápíme podle výšky plechu; negativní Y (popisky) padnou pod něj.</summary>
        private string X(double x) => Fmt(x);

        /// <summary>
        /// Y is flipped against the sheet height while the minimum is recorded. With height 1250, y
        /// = -30 becomes 1280, below the sheet, and _minY becomes -30.
        /// </summary>
        private string Y(double y)
        {
            _minY = Math.Min(_minY, y);
            return Fmt(_height - y);
        }

        /// <summary>
        /// Rounds to 4 decimals and drops trailing zeros, so 12.50004 becomes "12.5". The
        /// comparison turns -0 into 0 so that "-0" is never written.
        /// </summary>
        private static string Fmt(double v)
        {
            v = Math.Round(v, 4);
            if (v == 0) v = 0; // -0 → 0
            return v.ToString("0.####", Inv);
        }

        /// <summary>
        /// A contour with a palette layer overrides the group stroke colour. A closed, filled
        /// marking contour is filled with that colour and has no stroke.
        /// </summary>
        public void Contour(string layer, Contour c)
        {
            var sb = Layer(layer);
            sb.Append("    <path");
            if (c.Layer >= 0)
            {
                var hex = LightBurnPalette.Hex(c.Layer);
                if (layer == "marking" && c.IsClosed && c.Fill) sb.Append(" fill=\"").Append(hex).Append("\" stroke=\"none\"");
                else sb.Append(" stroke=\"").Append(hex).Append('"');
            }
            sb.Append(" d=\"");
            AppendPath(sb, c);
            sb.Append("\"/>\n");
        }

        private void AppendPath(StringBuilder sb, Contour c)
        {
            var segs = c.Segments;
            // A lone full circle is split into two half arcs, from the rightmost point to the
            // leftmost and back, because one SVG arc cannot end where it starts. The sweep flag is
            // inverted because Y is flipped.
            if (segs.Count == 1 && segs[0] is ArcSegment full && full.IsFullCircle)
            {
                var p0 = new Point2D(full.Center.X + full.Radius, full.Center.Y);
                var p1 = new Point2D(full.Center.X - full.Radius, full.Center.Y);
                string large = "0", sweep = full.SweepAngle > 0 ? "0" : "1", r = Fmt(full.Radius);
                sb.Append("M").Append(X(p0.X)).Append(' ').Append(Y(p0.Y));
                sb.Append(" A").Append(r).Append(' ').Append(r).Append(" 0 ").Append(large).Append(' ').Append(sweep).Append(' ').Append(X(p1.X)).Append(' ').Append(Y(p1.Y));
                sb.Append(" A").Append(r).Append(' ').Append(r).Append(" 0 ").Append(large).Append(' ').Append(sweep).Append(' ').Append(X(p0.X)).Append(' ').Append(Y(p0.Y));
                sb.Append(" Z");
                return;
            }
            var start = c.Start;
            sb.Append("M").Append(X(start.X)).Append(' ').Append(Y(start.Y));
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                // Marks the last segment of a closed contour, whose line may only return to the
                // start.
                bool closingLine = i == segs.Count - 1 && c.IsClosed;
                if (s is ArcSegment arc)
                {
                    // A full-circle segment inside a longer path is split at its angular midpoint
                    // into two arcs.
                    if (arc.IsFullCircle)
                    {
                        var mid = arc.PointAt(arc.StartAngle + arc.SweepAngle / 2);
                        string r = Fmt(arc.Radius), sweep = arc.SweepAngle > 0 ? "0" : "1";
                        var e = arc.End;
                        sb.Append(" A").Append(r).Append(' ').Append(r).Append(" 0 0 ").Append(sweep).Append(' ').Append(X(mid.X)).Append(' ').Append(Y(mid.Y));
                        sb.Append(" A").Append(r).Append(' ').Append(r).Append(" 0 0 ").Append(sweep).Append(' ').Append(X(e.X)).Append(' ').Append(Y(e.Y));
                    }
                    else
                    {
                        string r = Fmt(arc.Radius);
                        // Arcs sweeping more than π need the large-arc flag. A 270° arc gets "1",
                        // a 90° arc gets "0".
                        string large = Math.Abs(arc.SweepAngle) > Math.PI ? "1" : "0";
                        string sweep = arc.SweepAngle > 0 ? "0" : "1"; // obrácená Y → opačný smysl
                        var e = arc.End;
                        sb.Append(" A").Append(r).Append(' ').Append(r).Append(" 0 ").Append(large).Append(' ').Append(sweep).Append(' ').Append(X(e.X)).Append(' ').Append(Y(e.Y));
                    }
                }
                else
                {
                    // A closing line that returns to the start within 1e-9 is skipped, because "
                    // Z" draws it.
                    if (closingLine && s is LineSegment && (s.End - start).Length < 1e-9) continue;
                    sb.Append(" L").Append(X(s.End.X)).Append(' ').Append(Y(s.End.Y));
                }
            }
            if (c.IsClosed) sb.Append(" Z");
        }

        public void Polyline(string layer, IReadOnlyList<Point2D> points, double offsetX)
        {
            // Fewer than two points write nothing. offsetX is added here because the points are
            // not transformed beforehand.
            if (points.Count < 2) return;
            var sb = Layer(layer);
            sb.Append("    <polyline points=\"");
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(X(points[i].X + offsetX)).Append(',').Append(Y(points[i].Y));
            }
            sb.Append("\"/>\n");
        }

        public void Text(string layer, string text, Point2D position, double height, bool centered = false)
        {
            var sb = Layer(layer);
            // Font size is the requested height divided by 0.7, so height 7 gives font-size 10.
            // The text fill comes from LayerColors.
            sb.Append("    <text x=\"").Append(X(position.X)).Append("\" y=\"").Append(Y(position.Y))
              .Append("\" font-size=\"").Append(Fmt(height / 0.7)).Append("\" fill=\"").Append(LayerColors[layer])
              .Append("\" stroke=\"none\" font-family=\"Arial, sans-serif\"");
            // Centred text is anchored at its middle both horizontally and vertically.
            if (centered) sb.Append(" text-anchor=\"middle\" dominant-baseline=\"central\"");
            // Text is escaped so that characters such as '<' or '&' stay valid XML.
            sb.Append('>').Append(SecurityElement.Escape(text)).Append("</text>\n");
        }

        public override string ToString()
        {
            // The view extends below the sheet by the depth of the lowest element plus 2 mm. For
            // height 1000 and _minY = -45 this gives 1047. This reflects only the drawing calls
            // made before serialization.
            double titleDepth = Math.Max(0, -_minY), dy = 0.0;
            double viewHeight = _height + titleDepth + (titleDepth > 0 ? 2 : 0);
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n");
            sb.Append("<!-- ALVOVIK – rozmístění v mm -->\n");
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:inkscape=\"http://www.inkscape.org/namespaces/inkscape\" version=\"1.1\"")
              .Append(" width=\"").Append(Fmt(_width)).Append("mm\" height=\"").Append(Fmt(viewHeight)).Append("mm\"")
              .Append(" viewBox=\"0 ").Append(Fmt(dy)).Append(' ').Append(Fmt(_width)).Append(' ').Append(Fmt(viewHeight)).Append("\">\n");
            foreach (var key in _order)
            {
                // Layers that were never written or are empty produce no group.
                if (!_layers.TryGetValue(key, out var content) || content.Length == 0) continue;
                var name = SecurityElement.Escape(LayerName(key));
                var color = LayerColors[key];
                sb.Append("  <g id=\"").Append(name).Append("\" inkscape:groupmode=\"layer\" inkscape:label=\"").Append(name).Append('"');
                // Each group sets no fill, its key's stroke colour and a 0.2 stroke width. The
                // contour attributes written in Contour override these per element.
                sb.Append(" fill=\"none\" stroke=\"").Append(color).Append("\" stroke-width=\"0.2\" stroke-linejoin=\"round\" stroke-linecap=\"round\"");
                sb.Append(">\n").Append(content).Append("  </g>\n");
            }
            sb.Append("</svg>\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Drawing target shared by the SVG and LightBurn documents. Layer arguments are the keys
    /// "parts", "holes", "sheet", "margin", "labels", "marking", "remnant" and "skeleton".
    /// </summary>
    internal interface ILayoutWriter
    {
        void Contour(string layer, Contour c);
        void Polyline(string layer, IReadOnlyList<Point2D> points, double offsetX);
        void Text(string layer, string text, Point2D position, double height, bool centered = false);

        /// <summary>
        /// Writes a placement as a reference to its part's drawing (shifted by <paramref name="offsetX"/>);
        /// false when the document draws the contours of each placement instead.
        /// </summary>
        bool Place(Part part, Placement placement, double offsetX) => false;

        /// <summary>The file content; text documents are written as UTF-8 without a byte-order mark.</summary>
        byte[] ToBytes() => new UTF8Encoding(false).GetBytes(ToString()!);
    }

    /// <summary>
    /// The factory ignores the computed width and height, because the LightBurn document has no
    /// canvas size.
    /// </summary>
    internal static IReadOnlyList<string> ExportLightBurn(ProjectState state, string filePath, DxfExportOptions options)
        => ExportLayout(state, filePath, options, (w, h, o) => new LightBurnDocument(), ".lbrn2");

    /// <summary>
    /// Each contour, polyline or text becomes an Item holding a role, a requested palette layer (-1
    /// for none) and XML with a "{0}" placeholder. ToString replaces the placeholder with the cut
    /// index that Resolve chose.
    /// </summary>
    private sealed class LightBurnDocument : ILayoutWriter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The declaration order matters. ToString sorts layers by the highest role value among
        /// their items, so engraving layers come before cut, remnant and skeleton layers. Tool1 and
        /// Tool2 are fixed to 30 and 31.
        /// </summary>
        private enum Role { EngraveFill, EngraveLine, Cut, Remnant, Skeleton, Tool1, Tool2 }

        private sealed record Item(Role Role, int Layer, string Xml);
        private readonly List<Item> _items = new();
        /// <summary>
        /// Counter that gives each path shape consecutive VertID and PrimID values, starting at 0.
        /// </summary>
        private int _id;

        private static int DefaultLayer(Role role) => role switch
        {
            Role.Cut => 0, Role.EngraveFill => 1, Role.EngraveLine => 2,
            Role.Remnant => 3, Role.Skeleton => 4, Role.Tool1 => 30, _ => 31,
        };

        /// <summary>
        /// The fill flag only matters for marking. Keys without their own role, such as sheet and
        /// margin, fall to Tool1.
        /// </summary>
        private static Role For(string key, bool fill) => key switch
        {
            "parts" or "holes" => Role.Cut,
            "marking" => fill ? Role.EngraveFill : Role.EngraveLine,
            "remnant" => Role.Remnant,
            "skeleton" => Role.Skeleton,
            "labels" => Role.Tool2,
            _ => Role.Tool1,
        };

        /// <summary>
        /// Builds a vertex list and a primitive list. Lines become "L from to" and Bézier arcs "B
        /// from to". A closing segment points back to vertex 0 instead of repeating the start.
        /// </summary>
        public void Contour(string layer, Contour c)
        {
            // A contour without segments adds no shape and consumes no id.
            if (c.Segments.Count == 0) return;
            var verts = new List<(Point2D Point, Point2D? C0, Point2D? C1)> { (c.Start, null, null) };
            var prims = new StringBuilder();

            // control0 becomes the outgoing handle (C0) of the segment's start vertex, and
            // control1 the incoming handle (C1) of its end vertex. When closing, the end vertex is
            // vertex 0.
            void To(Point2D end, Point2D? control0, Point2D? control1, bool closing)
            {
                int from = verts.Count - 1;
                int to = closing ? 0 : verts.Count;
                if (control0.HasValue)
                {
                    var last = verts[from];
                    last.C0 = control0;
                    verts[from] = last;
                }
                if (closing)
                {
                    if (control1.HasValue)
                    {
                        var first = verts[0];
                        first.C1 = control1;
                        verts[0] = first;
                    }
                }
                else
                    verts.Add((end, null, control1));
                prims.Append(control0.HasValue ? 'B' : 'L').Append(from.ToString(Inv)).Append(' ').Append(to.ToString(Inv));
            }

            var segs = c.Segments;
            for (int i = 0; i < segs.Count; i++)
            {
                bool lastSegment = i == segs.Count - 1;
                if (segs[i] is ArcSegment arc)
                {
                    // Arcs are split into pieces of at most 90°. A 200° arc gives ceil(2.22) = 3
                    // pieces of about 66.7°. The 1e-9 keeps exactly 90° at one piece, and a zero
                    // sweep still yields one.
                    int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.SweepAngle) / (Math.PI / 2) - 1e-9));
                    double step = arc.SweepAngle / pieces;
                    // A handle length of 4/3·tan(θ/4)·r approximates a circular arc with one cubic
                    // curve, giving about 0.552 r for 90°. A negative sweep makes the handle
                    // negative, which turns the handles around.
                    double handle = 4.0 / 3.0 * Math.Tan(step / 4) * arc.Radius;
                    for (int j = 0; j < pieces; j++)
                    {
                        double a0 = arc.StartAngle + j * step;
                        double a1 = a0 + step;
                        var p0 = arc.PointAt(a0);
                        var p1 = arc.PointAt(a1);
                        // (-sin a, cos a) is the counter-clockwise tangent. The first handle
                        // leaves p0 along it and the second reaches p1 against it.
                        var ctrl0 = new Point2D(p0.X - handle * Math.Sin(a0), p0.Y + handle * Math.Cos(a0));
                        var ctrl1 = new Point2D(p1.X + handle * Math.Sin(a1), p1.Y - handle * Math.Cos(a1));
                        To(p1, ctrl0, ctrl1, c.IsClosed && lastSegment && j == pieces - 1);
                    }
                }
                else
                    To(segs[i].End, null, null, c.IsClosed && lastSegment);
            }

            var vertText = new StringBuilder();
            foreach (var (point, c0, c1) in verts)
            {
                vertText.Append('V').Append(F(point.X)).Append(' ').Append(F(point.Y));
                // A vertex without a handle is written in the fixed short form instead of
                // coordinates.
                vertText.Append(c0 is { } in0 ? "c0x" + F(in0.X) + "c0y" + F(in0.Y) : "c0x1");
                vertText.Append(c1 is { } in1 ? "c1x" + F(in1.X) + "c1y" + F(in1.Y) : "c1x1");
            }
            // A contour counts as a fill only when it is both closed and flagged Fill.
            Shape(For(layer, c.Fill && c.IsClosed), c.Layer, vertText.ToString(), prims.ToString());
        }

        public void Polyline(string layer, IReadOnlyList<Point2D> points, double offsetX)
        {
            if (points.Count < 2) return;
            var verts = new StringBuilder();
            var prims = new StringBuilder();
            for (int i = 0; i < points.Count; i++)
            {
                // Polyline vertices carry no handles and are joined by consecutive line
                // primitives. Layer -1 lets Resolve pick the role's layer.
                verts.Append('V').Append(F(points[i].X + offsetX)).Append(' ').Append(F(points[i].Y)).Append("c0x1c1x1");
                if (i > 0) prims.Append('L').Append((i - 1).ToString(Inv)).Append(' ').Append(i.ToString(Inv));
            }
            Shape(For(layer, false), -1, verts.ToString(), prims.ToString());
        }

        public void Text(string layer, string text, Point2D position, double height, bool centered = false)
        {
            // The same flag sets both horizontal and vertical alignment.
            string ah = centered ? "1" : "0";
            var xml = new StringBuilder();
            xml.Append("    <Shape Type=\"Text\" CutIndex=\"{0}\" Font=\"Arial,-1,100,5,50,0,0,0,0,0\" Str=\"").Append(SecurityElement.Escape(text))
                .Append("\" H=\"").Append(F(height))
                .Append("\" LS=\"0\" LnS=\"0\" Ah=\"").Append(ah).Append("\" Av=\"").Append(ah)
                .Append("\" Weld=\"1\">\n        <XForm>1 0 0 1 ")
                .Append(F(position.X)).Append(' ').Append(F(position.Y)).Append("</XForm>\n    </Shape>\n");
            // Text requests no layer. Its role decides the index, and labels always go to 31.
            _items.Add(new Item(For(layer, false), -1, xml.ToString()));
        }

        private void Shape(Role role, int layer, string verts, string prims)
        {
            int id = _id++;
            var xml = new StringBuilder();
            xml.Append("    <Shape Type=\"Path\" CutIndex=\"{0}\" VertID=\"").Append(id.ToString(Inv))
               .Append("\" PrimID=\"").Append(id.ToString(Inv)).Append("\">\n        <XForm>1 0 0 1 0 0</XForm>\n        <VertList>")
               .Append(verts).Append("</VertList>\n        <PrimList>").Append(prims).Append("</PrimList>\n    </Shape>\n");
            // Tool roles drop any requested layer, so their items always resolve to 30 or 31.
            _items.Add(new Item(role, role is Role.Tool1 or Role.Tool2 ? -1 : layer, xml.ToString()));
        }

        /// <summary>
        /// Same scheme as the SVG Fmt, but rounding to 5 decimals.
        /// </summary>
        private static string F(double v)
        {
            v = Math.Round(v, 5);
            if (v == 0) v = 0;
            return v.ToString("0.#####", Inv);
        }

        /// <summary>
        /// For each role, the explicit layer used by the most items of that role (ties go to the
        /// lowest index) becomes the layer for items without one. If no item of the role has a
        /// layer, DefaultLayer decides. For example, Cut items on 5, 5 and 2 plus two unassigned
        /// ones put the unassigned ones on 5.
        /// </summary>
        private (int[] Layers, Dictionary<int, bool> Order) Resolve()
        {
            var defaults = new Dictionary<Role, int>();
            foreach (Role role in Enum.GetValues<Role>())
            {
                var predominant = _items.Where(it => it.Role == role && it.Layer >= 0)
                    .GroupBy(it => it.Layer).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).FirstOrDefault();
                defaults[role] = predominant?.Key ?? DefaultLayer(role);
            }
            var layers = _items.Select(it => it.Role is Role.Tool1 or Role.Tool2 ? DefaultLayer(it.Role)
                : it.Layer < 0 ? defaults[it.Role] : it.Layer).ToArray();

            // Every resolved layer below 30 gets an entry. It stays true only if all of its items
            // are EngraveFill, so one line or cut item makes the whole layer a cut. Layers 30 and
            // 31 get no setting.
            var order = new Dictionary<int, bool>();
            for (int i = 0; i < _items.Count; i++)
                if (layers[i] < 30)
                {
                    bool fill = _items[i].Role == Role.EngraveFill;
                    order[layers[i]] = order.TryGetValue(layers[i], out var f) ? f && fill : fill;
                }
            return (layers, order);
        }

        public override string ToString()
        {
            var (layers, order) = Resolve();

            // The position in this list becomes the priority. Layers are ranked by the highest
            // role value among their items, then by layer number, so a layer holding both fill and
            // cut items ranks as a cut layer.
            var nums = order.Keys
                .OrderBy(layer => Enumerable.Range(0, _items.Count).Where(i => layers[i] == layer)
                    .Select(i => (int)_items[i].Role).DefaultIfEmpty(99).Max())
                .ThenBy(layer => layer).ToList();
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<LightBurnProject AppVersion=\"1.0.00\" FormatVersion=\"1\" MaterialHeight=\"0\" MirrorX=\"False\" MirrorY=\"False\">\n");
            // Cut settings are written in layer-number order. Layers whose items are all fills are
            // written as "Scan", the others as "Cut".
            foreach (int layer in order.Keys.Order())
            {
                sb.Append("    <CutSetting type=\"").Append(order[layer] ? "Scan" : "Cut").Append("\">\n");
                sb.Append("        <index Value=\"").Append(layer.ToString(Inv)).Append("\"/>\n");
                sb.Append("        <name Value=\"C").Append(layer.ToString("00", Inv)).Append("\"/>\n");
                sb.Append("        <priority Value=\"").Append(nums.IndexOf(layer).ToString(Inv)).Append("\"/>\n");
                sb.Append("    </CutSetting>\n");
            }
            // Items are written in insertion order, each with its placeholder replaced by the
            // resolved layer.
            for (int i = 0; i < _items.Count; i++)
                sb.Append(_items[i].Xml.Replace("{0}", layers[i].ToString(Inv), StringComparison.Ordinal));
            sb.Append("</LightBurnProject>\n");
            return sb.ToString();
        }
    }
}
