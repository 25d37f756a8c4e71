/*
 * Turns a project's placed parts into zipped packages of XML documents plus two binary record
 * files, one holding shape records and one holding geometry records. CutContours does the shared
 * work: it resolves placements, groups parts that share cut lines, orders the cutting units by
 * nesting depth and the chosen direction, and emits CutContour records with layer, joints and
 * leads. The single export passes these straight to WriteContours, which picks leads, builds shape
 * and geometry records under matching handles and byte addresses, and writes the package through
 * WriteZip. The nesting export first groups identical sheets, then lets one NestWriter hand out
 * rising handles for master blocks, instance blocks, plates and results, and finally adds the
 * Nest2D folders to the files it shares with the single export.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Writes a cutting layout in the CypCut <c>.lxds</c> format: a zip package with
/// XML documents and geometry stored as little-endian binary payloads
/// (<c>Shapes2D/data.bin</c> and <c>Geometry2D/data.bin</c>).
///
/// The single layout export writes one package per sheet with every contour as its own
/// shape record. The nesting export uses part <b>instances</b>: each distinct part becomes
/// one master block (a <c>NestPart</c> record), every placement is an instance that points
/// to its master and carries position, rotation and mirror, and every group of identical
/// sheets is a <c>NestResult</c> in <c>Nest2D/Results/{n}/</c>.
/// </summary>
public static class LxdsExporter
{
    /// <summary>
    /// Highest layer index that is written: ShapeRecord clamps every layer into 0 to this value, so
    /// layer 20 is stored as 16 and layer -3 as 0.
    /// </summary>
    public const int ProcessLastLayer = 16;

    public const int ProcessFirstLayer = 15;

    /// <summary>
    /// XML declaration placed in front of every XML document in the package; like all text here it
    /// ends with CRLF.
    /// </summary>
    private const string X = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";

    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Read once when the type is initialized. The value "neg" makes ShapeRecord write a reversed
    /// compensation as a negative width with flag 1. Any other value, including the default
    /// "flag2", keeps a positive width with flag 2.
    /// </summary>
    private static readonly string ReverseCompensationMode = Environment.GetEnvironmentVariable("SN_LXDS_COMPREV") ?? "flag2";

    /// <summary>True if common-line cutting is on and any selected sheet of <paramref name="state"/> has parts that share a cut line.</summary>
    public static bool UsesCommonLines(ProjectState state, IReadOnlyList<int>? sheetIndices = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!state.Technology.CommonLineCutting)
            return false;
        var sheets = state.Layout.Sheets;
        // Without an explicit list every sheet index is checked; indices out of range are skipped
        // rather than rejected.
        foreach (int i in sheetIndices ?? [.. Enumerable.Range(0, sheets.Count)])
        {
            if (i < 0 || i >= sheets.Count)
                continue;
            // Only the first transformed contour of each placement is compared, the one
            // CutContours treats as the outline; placements whose part can't be found drop out
            // through OfType.
            var contours = sheets[i].Placements.Select(p =>
            {
                var part = state.FindPart(p.PartId);
                return part == null ? null : part.Geometry.TransformedContours(p).FirstOrDefault();
            }).OfType<Contour>().ToList();
            // A lone contour can't share a line, so Find is not called for it; the first sheet
            // with any common line ends the search with true.
            if (contours.Count > 1 && CommonLines.Find(contours, state.Technology.CommonLineGapMm).Count > 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Writes one <c>.lxds</c> package per sheet (or only the sheets listed in
    /// <c>options.SheetIndices</c>). Returns the paths of the written files; with more than
    /// one sheet each file name carries the two-digit sheet number, counted from 1.
    /// </summary>
    public static IReadOnlyList<string> ExportLayout(ProjectState state, string filePath, LxdsExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        options ??= new LxdsExportOptions();
        var sheets = state.Layout.Sheets;
        // An empty layout throws with a localized message before any file is created.
        if (sheets.Count == 0)
            throw new InvalidOperationException(L.T("Projekt neobsahuje žádný plech s rozmístěním."));

        // The selection is filtered to valid indices, de-duplicated and sorted, so [3, 1, 1, 9] on
        // a four-sheet layout yields 1 and 3.
        var indices = (options.SheetIndices ?? [.. Enumerable.Range(0, sheets.Count)])
            .Where(i => i >= 0 && i < sheets.Count)
            .Distinct()
            .Order()
            .ToList();

        // The directory comes from the full path, so a bare file name is written into the current
        // directory; the extension of filePath is dropped and .lxds is used instead.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".";
        var name = Path.GetFileNameWithoutExtension(filePath);
        var written = new List<string>();
        foreach (var index in indices)
        {
            // Numbering depends on the total number of sheets, not on the selection: exporting
            // only index 2 of five sheets still produces name_03.lxds, while a one-sheet layout
            // gets no number at all.
            var target = sheets.Count == 1
                ? Path.Combine(directory, name + ".lxds")
                : Path.Combine(directory, $"{name}_{index + 1:00}.lxds");
            WriteSheet(state, sheets[index], target, options);
            written.Add(target);
        }
        return written;
    }
    /// <summary>
    /// Box containment that excludes identical boxes, so two placements with equal bounds don't
    /// count each other as enclosing; it is the only test behind the nesting depth.
    /// </summary>
    private static bool Inside(Box2L inner, Box2L outer)
        => inner.MinX >= outer.MinX && inner.MinY >= outer.MinY
        && inner.MaxX <= outer.MaxX && inner.MaxY <= outer.MaxY && inner != outer;

    /// <summary>
    /// Drops steps whose Manhattan length is at most 1e-9, so repeated points make no zero-length
    /// segments; an empty path, a single point or only repeated points gives null.
    /// </summary>
    private static Contour? OpenLine(IReadOnlyList<Point2D> points)
    {
        var segments = new List<CurveSegment>();
        for (int i = 1; i < points.Count; i++)
            if (Math.Abs(points[i].X - points[i - 1].X) + Math.Abs(points[i].Y - points[i - 1].Y) > 1e-9)
                segments.Add(new LineSegment(points[i - 1], points[i]));
        return segments.Count != 0 ? new Contour(segments, false) : null;   // open
    }

    /// <summary>
    /// Keeps c when it already runs in the requested direction and reverses it otherwise: for
    /// clockwise=true a contour that is not counter-clockwise is kept, and for clockwise=false a
    /// counter-clockwise one is kept.
    /// </summary>
    private static Contour Oriented(Contour c, bool clockwise) => c.IsCounterClockwise != clockwise ? c : c.Reversed();

    /// <summary>
    /// One contour to cut. Outer marks a part outline, and a non-null PartShape turns on leads,
    /// compensation and joints. ManualJoints and ManualLead are points in sheet coordinates. Owner
    /// is the placement whose instance block receives the contour in the nesting export, and Common
    /// marks part cut lines and lines shared inside a group.
    /// </summary>
    internal sealed record CutContour(Contour Contour, bool Outer, Shape? PartShape, IReadOnlyList<Point2D>? ManualJoints, int Layer, Placement? Owner = null, bool Common = false, Point2D? ManualLead = null);

    private static void WriteSheet(ProjectState state, SheetLayout sheet, string path, LxdsExportOptions options)
    {
        // The shapes of all parts travel with the contours, because WriteContours checks every
        // lead against them.
        var contours = CutContours(state, sheet, options, out var partShapes);
        WriteContours(contours, partShapes, path, options);
    }

    /// <summary>Builds the cut-contour data for one sheet (without writing it anywhere) — shared by the single-layout export and the nesting export.</summary>
    internal static List<CutContour> CutContours(ProjectState state, SheetLayout sheet, LxdsExportOptions options, out List<Shape> partShapes)
    {
        var result = new List<CutContour>();
        partShapes = [];
        bool outerClockwise = options.OuterClockwise;

        // Placements whose part or placed shape can't be resolved are dropped here; every later
        // index (depth, groupOf, group members) refers to this filtered list and not to
        // sheet.Placements.
        var placed = sheet.Placements
            .Select(p => (p, part: state.FindPart(p.PartId), shape: state.PlacedShape(p)))
            .Where(x => x.part != null && x.shape != null)
            .ToList();
        // Depth = number of other placements whose bounds enclose this one.
        var depth = placed.Select(x => placed.Count(y => !ReferenceEquals(x.shape, y.shape) && Inside(x.shape!.Bounds, y.shape!.Bounds))).ToList();
        // Maps each placed index to its common-line group, or to -1 for a part that is cut on its
        // own.
        var groupOf = new int[placed.Count];
        Array.Fill(groupOf, -1);
        var groups = new List<CommonLines.Group>();
        if (state.Technology.CommonLineCutting && placed.Count > 1)
        {
            // A part with no contours gets an empty open contour, so the indices Find returns
            // still line up with placed.
            var contours = placed.Select(x => x.part!.Geometry.TransformedContours(x.p).FirstOrDefault() ?? new Contour([], false)).ToList();
            groups = CommonLines.Find(contours, state.Technology.CommonLineGapMm);
            for (int g = 0; g < groups.Count; g++)
                foreach (int member in groups[g].Members)
                    groupOf[member] = g;
        }

        // A unit is cut as one step. It is either a single placement, keyed by its index, or a
        // whole group, keyed by its lowest member index and ranked by its deepest member.
        var units = new List<(int depth, int key, int group)>();
        for (int i = 0; i < placed.Count; i++)
            if (groupOf[i] < 0)
                units.Add((depth[i], i, -1));
        for (int g = 0; g < groups.Count; g++)
            units.Add((groups[g].Members.Max(m => depth[m]), groups[g].Members.Min(), g));
        // Deeper units come first, so nested parts are cut before the parts around them, and ties
        // go to the lower key; for HolesBeforeOuter this is the final order.
        units = units.OrderByDescending(u => u.depth).ThenBy(u => u.key).ToList();
        if (options.CutOrder != CutOrder.HolesBeforeOuter && units.Count > 1)
        {
            // Cutting order: the depth stays the major criterion (inner first), the chosen
            // direction sorts inside it; the centre is the bounding-box centre of the unit.
            var centers = units.ToDictionary(u => u, u =>
            {
                // The centre of a unit is the midpoint of the combined bounds of its members, in
                // internal units; the long division rounds toward zero before the conversion to
                // millimetres.
                var members = u.group < 0 ? new List<int> { u.key } : groups[u.group].Members;
                long x0 = long.MaxValue, y0 = long.MaxValue, x1 = long.MinValue, y1 = long.MinValue;
                foreach (int i in members)
                {
                    var b = placed[i].shape!.Bounds;
                    x0 = Math.Min(x0, b.MinX); y0 = Math.Min(y0, b.MinY); x1 = Math.Max(x1, b.MaxX); y1 = Math.Max(y1, b.MaxY);
                }
                return (X: GeoUnits.ToMillimeters((x0 + x1) / 2), Y: GeoUnits.ToMillimeters((y0 + y1) / 2));
            });
            // Reference point for CenterOut and EdgesIn: the mean of all unit centres, replaced by
            // the sheet centre when the stock can be found.
            double avgX = centers.Values.Average(c => c.X), avgY = centers.Values.Average(c => c.Y);
            var stockNest = state.FindSheetStock(sheet.SheetStockId);
            if (stockNest != null)
            {
                avgX = stockNest.WidthMm / 2d;      // sheet centre
                avgY = stockNest.HeightMm / 2d;
            }
            // Directional keys scale the main axis by 10000, so the other axis only breaks
            // near-ties. With BottomToTop, (x 50, y 10) gives 100050 and (x 900, y 10) gives
            // 100900, so that row is cut left to right, while y 11 starts at 110000.
            units = units.OrderByDescending(u => u.depth).ThenBy(u =>
            {
                var c = centers[u];
                return options.CutOrder switch
                {
                    CutOrder.BottomToTop => c.Y * 10000 + c.X,
                    CutOrder.TopToBottom => -c.Y * 10000 + c.X,
                    CutOrder.LeftToRight => c.X * 10000 + c.Y,
                    CutOrder.RightToLeft => -c.X * 10000 + c.Y,
                    CutOrder.CenterOut => Math.Sqrt((c.X - avgX) * (c.X - avgX) + (c.Y - avgY) * (c.Y - avgY)),
                    CutOrder.EdgesIn => -Math.Sqrt((c.X - avgX) * (c.X - avgX) + (c.Y - avgY) * (c.Y - avgY)),
                    _ => u.key,
                };
            }).ThenBy(u => u.key).ToList();
        }

        // Units are emitted in sorted order. For a single part its cut lines come first, then its
        // holes and then its outline, so the outline is always the last contour of the part.
        foreach (var unit in units)
        {
            if (unit.group >= 0)
            {
                AddCommonGroup(result, partShapes, placed, groups[unit.group], options);
                continue;
            }

            int i = unit.key;
            var (placement, part, shape) = placed[i];
            // Every placed shape is collected so that later lead checks see all parts on the
            // sheet, not only those handled so far.
            partShapes.Add(shape!);
            var local = part!.Geometry.TransformedContours(placement).ToList();
            // Maps joint and lead points from the part frame to the sheet with the same rotation,
            // mirror and offset as the contours.
            var toSheet = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);

            AddCutLines(result, part!, placement, options, placement);
            // Index 0 of the transformed contours is the outline and every later index is a hole;
            // holes are oriented opposite to the outline.
            for (int k = 1; k < local.Count; k++)
                result.Add(new CutContour(Oriented(local[k], !outerClockwise), false, shape, ManualJoints(k), options.HoleLayer, placement, ManualLead: ManualLead(k)));
            if (local.Count > 0)
            {
                var outer = Oriented(local[0], outerClockwise);
                if (outer.Segments.Count == 1 && outer.Segments[0] is ArcSegment circle && circle.IsFullCircle)
                {
                    // A full circle is written as two half circles so that the cut
                    // direction is defined.
                    double step = outerClockwise ? -Math.PI : Math.PI;
                    // With a counter-clockwise request the two halves sweep +π from the start
                    // angle a and from a + π; with a clockwise request both sweep -π.
                    outer = new Contour([new ArcSegment(circle.Center, circle.Radius, circle.StartAngle, step), new ArcSegment(circle.Center, circle.Radius, circle.StartAngle + step, step)], true);
                }
                result.Add(new CutContour(outer, true, shape, ManualJoints(0), options.OuterLayer, placement, ManualLead: ManualLead(0)));
            }

            // Gives null when the part has no joints at all, but an empty list when its joints all
            // lie on other contours. MicroConnectsXml treats an empty list as manual and then adds
            // no automatic joints to that contour.
            IReadOnlyList<Point2D>? ManualJoints(int contour) => part!.MicroJoints.IsEmpty
                ? null
                : part!.MicroJoints.Where(j => j.Contour == contour).Select(j => toSheet.Apply(new Point2D(j.X, j.Y))).ToList();

            // Only the first lead start recorded for the contour is used; without one the result
            // is null and ChooseLead searches on its own.
            Point2D? ManualLead(int contour) => part!.LeadStarts
                .Where(j => j.Contour == contour)
                .Select(j => (Point2D?)toSheet.Apply(new Point2D(j.X, j.Y)))
                .FirstOrDefault();
        }
        // Optional remnant separation line and skeleton cuts: open lines without an owning part.
        if (options.IncludeRemnantLine || options.IncludeSkeletonCuts)
        {
            // Without a stock that can be found, neither the remnant line nor the skeleton cuts
            // are added.
            var stock = state.FindSheetStock(sheet.SheetStockId);
            if (stock != null)
            {
                if (options.IncludeRemnantLine)
                {
                    var cut = Domain.SheetGeometry.ComputeRemnantCut(state, sheet, stock, options.Gravity,
                        options.RemnantLineGapMm, options.MinRemnantLengthMm, options.RemnantAlongParts);
                    foreach (var path in cut?.Paths ?? [])
                    {
                        var c = OpenLine(path);
                        // Free lines have no part shape, so WriteContours gives them no lead,
                        // compensation or joints; they also have no owner, so the nesting export
                        // writes them outside every instance block.
                        if (c != null) result.Add(new CutContour(c, false, null, null, options.RemnantLayer));
                    }
                }
                // Skeleton cuts need a positive count as well as the flag.
                if (options.IncludeSkeletonCuts && options.SkeletonCutCount > 0)
                    foreach (var path in Domain.SkeletonCuts.Compute(state, sheet, stock, options.Gravity,
                        options.SkeletonCutCount, options.SkeletonCutDirection))
                    {
                        var c = OpenLine(path);
                        if (c != null) result.Add(new CutContour(c, false, null, null, options.SkeletonLayer));
                    }
            }
        }
        return result;
    }

    /// <summary>
    /// owner can differ from placement: inside a common-line group every member's lines are
    /// credited to the first member, so they end up in that member's instance block.
    /// </summary>
    private static void AddCutLines(List<CutContour> contours, Part part, Placement placement, LxdsExportOptions options, Placement owner)
    {
        foreach (var pl in part.Geometry.TransformedCutLines(placement))
            contours.Add(new CutContour(pl, false, null, null, options.HoleLayer, owner, Common: true));
    }

    /// <summary>Adds a common-line unit: the holes of the member parts, the shared lines (with a lead-in where they start on the outline), the inner loops and the outline — all owned by the first member.</summary>
    private static void AddCommonGroup(List<CutContour> contours, List<Shape> partShapes, List<(Placement p, Part? part, Shape? shape)> placed, CommonLines.Group group, LxdsExportOptions options)
    {
        bool outerClockwise = options.OuterClockwise;
        // Everything in the group is credited to the first member's placement, so the nesting
        // export writes the whole group as a single instance block.
        var owner = placed[group.Members[0]].p;
        // Outline joints of all members are pooled here and later given to the group contours they
        // lie near.
        var joints = new List<Point2D>();
        bool anyJoints = false;
        foreach (int index in group.Members)
        {
            var (placement, part, shape) = placed[index];
            partShapes.Add(shape!);
            var local = part!.Geometry.TransformedContours(placement).ToList();
            var toSheet = Similarity2D.FromPlacement(placement.AngleDegrees, placement.Mirror, placement.X, placement.Y);
            AddCutLines(contours, part!, placement, options, owner);
            for (int k = 1; k < local.Count; k++)
                contours.Add(new CutContour(Oriented(local[k], !outerClockwise), false, shape, ManualJoints(k), options.HoleLayer, owner));
            var outerJoints = ManualJoints(0);
            if (outerJoints != null)
            {
                anyJoints = true;
                joints.AddRange(outerJoints);
            }

            IReadOnlyList<Point2D>? ManualJoints(int contour) => part!.MicroJoints.IsEmpty
                ? null
                : part!.MicroJoints.Where(j => j.Contour == contour).Select(j => toSheet.Apply(new Point2D(j.X, j.Y))).ToList();
        }

        // The group outline and inner loops become one polygon shape, traced with tolerance 0.01,
        // for the lead tests; when the outline yields no polygon, the first member's shape is
        // used.
        var outline = group.Outline.ToPolygon(0.01, true) is { } polygon
            ? new Shape(polygon, group.InnerLoops.Select(l => l.ToPolygon(0.01, false)).OfType<Polygon>())
            : placed[group.Members[0]].shape!;
        foreach (var pl in group.Lines)
        {
            var line = pl;
            // A shared line gets a straight lead only when leads are on, the lead length is
            // positive and the line starts on the group outline within the group gap.
            if (options.LeadIn && options.LeadLengthMm > 0d && CommonLines.OnOutline(line.Start, group.Outline, group.GapMm))
            {
                // The tangent at parameter 0 gives the lead direction; a tangent of near-zero
                // length leaves the line without a lead.
                var (start, tangent) = PointAndTangent(line.Segments[0], 0);
                double length = tangent.Length;
                if (length > 1e-12)
                {
                    var leadDir = new Point2D(-tangent.X / length, -tangent.Y / length);   // backwards, outside
                    double leadLen = options.LeadLengthMm;
                    // The clearance test covers every placed shape on the sheet plus the group
                    // outline.
                    var allShapes = placed.Select(x => x.shape!).Append(outline).ToList();
                    if (LeadIsFree(start, leadDir, leadLen, outline, allShapes, options.LeadClearanceMm))
                        line = new Contour([new LineSegment(start + leadDir * leadLen, start), .. line.Segments], false);
                }
            }
            // Shared lines go on the outer layer without a part shape, so WriteContours adds no
            // lead, compensation or joints to them.
            contours.Add(new CutContour(line, false, null, null, options.OuterLayer, owner, Common: true));
        }
        // Inner loops are the holes formed between members; they run like holes and receive the
        // pooled joints that lie on them.
        foreach (var loop in group.InnerLoops)
            contours.Add(new CutContour(Oriented(loop, !outerClockwise), false, outline, Joints(loop), options.HoleLayer, owner));
        var outerOriented = Oriented(group.Outline, outerClockwise);
        // The group outline is added last, after every member hole, shared line and inner loop.
        contours.Add(new CutContour(outerOriented, true, outline, Joints(outerOriented), options.OuterLayer, owner));
        return;

        // Manual joints of the member parts go to the contour they lie on.
        IReadOnlyList<Point2D>? Joints(Contour contour) => anyJoints ? joints.Where(q => contour.Nearest(q).Item4 < 0.5).ToList() : null;
    }

    private static void WriteContours(List<CutContour> contours, List<Shape> partShapes, string path, LxdsExportOptions options)
    {
        // These three lists stay in step: the k-th entry's handle, shape record and geometry
        // record all describe the same contour, and the addresses returned by DataBin are matched
        // to them by that index.
        var records = new List<byte[]>();
        var geoRecords = new List<byte[]>();
        var entries = new List<(string Class, int Handle, string Extra)>();
        // Handles start at 1010 and go up by one per contour; the value after the last contour is
        // written as HandleSeed in content.xml.
        int seed = 1010;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        foreach (var cut in contours)
        {
            var (x0, y0, x1, y1) = cut.Contour.Bounds;
            minX = Math.Min(minX, x0); minY = Math.Min(minY, y0); maxX = Math.Max(maxX, x1); maxY = Math.Max(maxY, y1);
            bool circle = cut.Contour.Segments.Count == 1 && cut.Contour.Segments[0] is ArcSegment c && c.IsFullCircle;
            // Only part contours get a lead choice and compensation; remnant lines, skeleton cuts
            // and shared lines get neither.
            bool lead = cut.PartShape != null;
            LxdsLead? lxdsLead = options.LeadIn && lead
                ? ChooseLead(cut.Contour, cut.Outer, cut.PartShape!, partShapes, options, cut.ManualLead)
                : null;
            bool comp = cut.PartShape != null;
            // Compensation is reversed for an outline when it is not set outward, and for a hole
            // when it is not set inward.
            bool reverse = comp && (cut.Outer ? !options.CompensationOuterOutward : !options.CompensationHolesInward);
            records.Add(ShapeRecord(circle ? "Circle" : "LwPolyline", seed, cut.Outer, lxdsLead,
                comp ? options.CompensationFor(cut.Outer) : 0, reverse, cut.Layer, options));
            if (circle)
            {
                var arc = (ArcSegment)cut.Contour.Segments[0];
                // Without a lead a circle starts at π/4; a negative sweep marks it as clockwise.
                geoRecords.Add(GeoCircle(arc.Center, arc.Radius, lxdsLead?.Position ?? Math.PI / 4, arc.SweepAngle < 0));
            }
            else
                geoRecords.Add(GeoPolyline(cut.Contour, lxdsLead?.Position ?? 0));
            entries.Add((circle ? "Circle" : "LwPolyline", seed,
                cut.PartShape != null ? MicroConnectsXml(cut.Contour, cut.Outer, circle, lxdsLead, options, cut.ManualJoints) : ""));
            seed++;
        }
        // With no contours the extents would keep their infinite starting values, so they are
        // reset to zero.
        if (contours.Count == 0) minX = minY = maxX = maxY = 0;

        // DataBin returns the byte offset of each record; these are written as DataAddr and
        // GeoAddr next to the matching handle.
        var (dataBin, saddr) = DataBin(records);
        var (geoBin, gaddr) = DataBin(geoRecords);
        // Fresh GUIDs on every export; the model ID ties the Portions element in content.xml to
        // Model2D/content.xml.
        string nestId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        string modelId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";

        // Entries with null data become directory entries in the archive, in list order. The view
        // is centred on the extents, and its height is the drawing height plus 10%, at least 1.1.
        var files = new List<(string Name, byte[]? Data)>
        {
            ("info.xml", Utf(X + "<PackData>\r\n" +
                "\t<DocVersion Major=\"1\"/>\r\n" +
                "\t<Application AppName=\"CypCut\" AppVer=\"6.3.763.11\"/>\r\n" +
                $"\t<SavedBy User=\"WORKSHOP\" UserLangID=\"1029\" Computer=\"WORKSHOP\" SysLangID=\"1033\" SaveTime=\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"/>\r\n</PackData>\r\n")),
            ("content.xml", Utf(X + "<PackData DocType=\"Model2D\">\r\n" +
                $"\t<Header DefaultChannel=\"1\" HandleSeed=\"{seed}\" ID=\"{nestId}\">\r\n\t\t<InsertBase/>\r\n\t</Header>\r\n" +
                "\t<Technical/>\r\n\t<Viewports Handle=\"3\"/>\r\n\t<Layers Handle=\"5\"/>\r\n\t<TextStyles Handle=\"6\"/>\r\n" +
                "\t<Blocks Handle=\"4\"/>\r\n\t<Portions Handle=\"12\" ActiveModelID=\"" + modelId + "\"/>\r\n" +
                "</PackData>\r\n")),
            ("Model2D/", null),
            ("Model2D/content.xml", Utf(X + $"<Model2D Handle=\"13\" Name=\"Primary Doc\" ID=\"{modelId}\">\r\n" +
                $"\t<ExtMin X=\"{F(minX)}\" Y=\"{F(minY)}\"/>\r\n\t<ExtMax X=\"{F(maxX)}\" Y=\"{F(maxY)}\"/>\r\n" +
                $"\t<HomeRef RefType=\"515\" X=\"{F(minX)}\" Y=\"{F(minY)}\"/>\r\n\t<Shapes>\r\n" +
                string.Concat(entries.Select(e => $"\t\t<Shape Class=\"{e.Class}\" Handle=\"{e.Handle}\"/>\r\n")) +
                "\t</Shapes>\r\n</Model2D>\r\n")),
            ("Shapes2D/", null),
            ("Shapes2D/data.bin", dataBin),
            ("Shapes2D/content.xml", Utf(X + "<Shapes2D>\r\n" +
                string.Concat(entries.Select((e, k) => e.Extra.Length == 0
                    ? $"\t<{e.Class} Handle=\"{e.Handle}\" LayerName=\"CUTTING\" DataAddr=\"{saddr[k]}\" GeoAddr=\"{gaddr[k]}\"/>\r\n"
                    : $"\t<{e.Class} Handle=\"{e.Handle}\" LayerName=\"CUTTING\" DataAddr=\"{saddr[k]}\" GeoAddr=\"{gaddr[k]}\">\r\n{e.Extra}\t</{e.Class}>\r\n")) +
                "\t<MD5>" + Md5(dataBin) + "</MD5>\r\n</Shapes2D>\r\n")),
            ("TextStyles/", null),
            ("TextStyles/content.xml", Utf(X + "<TextStyles Handle=\"6\">\r\n\t<TextStyle Handle=\"1009\" Name=\"Standard\" FontName=\"txt.shx\" Flag=\"64\" WidthFactor=\"1\"/>\r\n</TextStyles>\r\n")),
            ("Layers/", null),
            ("Layers/content.xml", Utf(X + "<Layers Handle=\"5\">\r\n\t<Layer Handle=\"1003\" Name=\"CUTTING\" LayerFlag=\"768\" Color=\"16777215\"/>\r\n</Layers>\r\n")),
            ("Viewports/", null),
            ("Viewports/content.xml", Utf(X + "<Viewports Handle=\"3\" Active=\"*Active\">\r\n\t<VPort Handle=\"1001\" Name=\"*Active\">\r\n" +
                $"\t\t<ViewCenter X=\"{F((minX + maxX) / 2)}\" Y=\"{F((minY + maxY) / 2)}\"/>\r\n\t\t<ZoomCoeff>1</ZoomCoeff>\r\n" +
                $"\t\t<ViewHeight>{F(Math.Max(maxY - minY, 1) * 1.1)}</ViewHeight>\r\n\t\t<AspectRatio>1</AspectRatio>\r\n" +
                "\t\t<DisplayRect>\r\n\t\t\t<Right>1024</Right>\r\n\t\t\t<Bottom>768</Bottom>\r\n\t\t</DisplayRect>\r\n\t</VPort>\r\n</Viewports>\r\n")),
            ("Geometry2D/", null),
            ("Geometry2D/data.bin", geoBin),
            ("Geometry2D/content.xml", Utf(X + "<Geometry2D>\r\n\t<MD5>" + Md5(geoBin) + "</MD5>\r\n</Geometry2D>\r\n")),
        };

        // WriteZip writes a temporary file and then moves it onto path.
        WriteZip(path, files);
    }

    private static string MicroConnectsXml(Contour contour, bool outer, bool circle, LxdsLead? lead, LxdsExportOptions options, IReadOnlyList<Point2D>? manual = null)
    {
        // Each joint is a position (a segment index plus fraction, or an angle on a circle) with
        // the XML attributes that follow it.
        var joints = new List<(double Position, string Extra)>();
        // Manual joints take precedence; otherwise the outer contour gets joints by
        // interval or by count.
        string manualExtra = $" Size=\"{options.MicroJointSizeMm.ToString("0.###", CultureInfo.InvariantCulture)}\"";
        // A non-null manual list, even an empty one, replaces both automatic modes; of those two,
        // an interval above zero wins over a count.
        if (manual != null)
            foreach (var p in manual)
                joints.Add((Project(contour, circle, p), manualExtra));
        else if (outer && options.MicroJointIntervalMm > 0)
        {
            string extra = $" Size=\"{options.MicroJointSizeMm.ToString("0.###", CultureInfo.InvariantCulture)}\"";
            foreach (double position in IntervalPositions(contour, circle, lead, options.MicroJointIntervalMm))
                joints.Add((position, extra));
        }
        else if (outer && options.MicroJointCount > 0)
        {
            string extra = $" Size=\"{options.MicroJointSizeMm.ToString("0.###", CultureInfo.InvariantCulture)}\"";
            if (circle)
            {
                // With count 4 and no lead, the joints sit at π/4, 3π/4, 5π/4 and 7π/4, halfway
                // between the quarter points; a lead angle shifts all of them.
                double start = lead?.Position ?? 0;
                for (int k = 0; k < options.MicroJointCount; k++)
                    joints.Add(((start + Math.PI * (2 * k + 1) / options.MicroJointCount) % (2 * Math.PI), extra));
            }
            else
            {
                // Joints go to the longest segments, never to the lead-in segment.
                int leadSegment = lead?.Position is { } leadPosition ? (int)Math.Floor(leadPosition) : -1;
                var candidates = Enumerable.Range(0, contour.Segments.Count)
                    .Where(i => i != leadSegment)
                    .OrderByDescending(i => contour.Segments[i].Length);
                // Equal lengths go to the lower index; a count above the number of candidates
                // gives one joint per remaining segment.
                foreach (int i in candidates.ThenBy(i => i).Take(options.MicroJointCount))
                    joints.Add((i + 0.5, extra));   // mid-segment only, never on a corner
            }
        }
        if (outer && options.EndMicroJoint && !circle)
        {
            // Holding tab at the end of the cut, a little before the lead-in start.
            double start = lead?.Position ?? 0;
            // The end joint sits half a joint size plus 0.2 behind the lead start, so a 1 mm joint
            // lands 0.7 mm back along the contour.
            double shift = options.MicroJointSizeMm / 2 + 0.2;
            joints.Add((AlongContour(contour, start, -shift), $" Size=\"{options.MicroJointSizeMm.ToString("0.###", CultureInfo.InvariantCulture)}\""));
        }
        if (options.CoolingPoints && !circle && contour.Segments.Count > 1)   // cooling points at sharp turns
        {
            int n = contour.Segments.Count;
            // On closed contours the corner between the last and the first segment is checked as
            // well; open contours start at the second segment, because the first has no corner in
            // front of it.
            for (int i = contour.IsClosed ? 0 : 1; i < n; i++)
            {
                var outgoing = PointAndTangent(contour.Segments[(i - 1 + n) % n], 1).Tangent;
                var incoming = PointAndTangent(contour.Segments[i], 0).Tangent;
                // Turn between the end tangent of the previous segment and the start tangent of
                // this one, folded into -180 to 180 degrees; a right-angle corner gives ±90.
                double turn = Math.IEEERemainder(Math.Atan2(incoming.Y, incoming.X) - Math.Atan2(outgoing.Y, outgoing.X), 2 * Math.PI) * 180 / Math.PI;
                if (Math.Abs(turn) >= options.CoolingMinTurnDegrees)
                    joints.Add((i, " Flags=\"2\""));
            }
        }
        // With no joints the contour gets no MicroConnects element at all.
        if (joints.Count == 0) return "";

        var sb = new StringBuilder("\t\t<MicroConnects>\r\n");
        // Joints are sorted by position, and a position of exactly 0 leaves out the Pos attribute.
        foreach (var (position, extra) in joints.OrderBy(i => i.Position))
        {
            string pos = position == 0 ? "" : $" Pos=\"{position.ToString("0.#########", CultureInfo.InvariantCulture)}\"";
            sb.Append($"\t\t\t<MicroConnect{pos}{extra}>\r\n\t\t\t\t<LeadIn/>\r\n\t\t\t</MicroConnect>\r\n");
        }
        sb.Append("\t\t</MicroConnects>\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Parameter position moved <paramref name="distanceMm"/> along the contour
    /// (negative = backwards), wrapping over the closing seam.
    /// </summary>
    public static double AlongContour(Contour contour, double position, double distanceMm)
    {
        var segments = contour.Segments;
        double length = contour.Length;
        // A contour of zero length can't be walked, so the position comes back unchanged.
        if (length <= 0) return position;
        // The position is turned into an arc length: the full segments before its index plus its
        // fraction of the current segment.
        int segment = Math.Clamp((int)Math.Floor(position), 0, segments.Count - 1);
        double offset = 0;
        for (int i = 0; i < segment; i++) offset += segments[i].Length;
        offset += segments[segment].Length * (position - segment);
        // The move wraps around: % keeps the sign, so a negative result gets one length added.
        // Offset 0.3 moved by -0.7 on a 10 mm contour gives 9.6.
        offset = (offset + distanceMm) % length;
        if (offset < 0) offset += length;
        int j = 0;
        // The loop walks back to a segment; the last segment absorbs any rounding remainder.
        while (j < segments.Count - 1 && offset > segments[j].Length)
        {
            offset -= segments[j].Length;
            j++;
        }
        double segLen = segments[j].Length;
        // The fraction is capped just below 1 so the result stays on segment j rather than reading
        // as the start of the next segment.
        return j + (segLen > 0 ? Math.Min(offset / segLen, 0.999999) : 0);
    }

    /// <summary>
    /// Evenly distributed joint positions along the whole contour. With a lead the
    /// distribution starts at the lead position, otherwise at the contour start.
    /// </summary>
    internal static IEnumerable<double> IntervalPositions(Contour contour, bool circle, LxdsLead? lead, double interval)
    {
        double perimeter = contour.Length;
        // count is the number of whole intervals in the perimeter, at least 1, and the step is
        // stretched to divide the perimeter evenly: 1000 mm at interval 300 gives 3 joints spaced
        // 333.3 apart.
        int count = Math.Max(1, (int)Math.Floor(perimeter / interval));
        double step = perimeter / count;
        if (circle)
        {
            double start = lead?.Position ?? 0;
            for (int k = 0; k < count; k++)
                yield return (start + 2 * Math.PI * (k + 0.5) / count) % (2 * Math.PI);
            yield break;
        }
        var segments = contour.Segments;
        double offset = 0;
        // With a lead, distances are measured from the arc length of the lead position, so the
        // spacing starts there.
        if (lead is { } l)
        {
            int segment = Math.Clamp((int)Math.Floor(l.Position), 0, segments.Count - 1);
            for (int i = 0; i < segment; i++) offset += segments[i].Length;
            offset += segments[segment].Length * (l.Position - segment);
        }
        for (int k = 0; k < count; k++)
        {
            // Each joint sits half a step past a multiple of the step; steps of 333.3 from offset
            // 0 put joints at 166.7, 500 and 833.3.
            double d = (offset + step * (k + 0.5)) % perimeter;
            int i = 0;
            while (i < segments.Count - 1 && d > segments[i].Length) { d -= segments[i].Length; i++; }
            double length = segments[i].Length;
            // On segments longer than 4 a joint keeps at least 2 from either end; shorter segments
            // keep the raw distance, and zero-length ones get fraction 0.5.
            if (length > 4) d = Math.Clamp(d, 2, length - 2);
            yield return i + (length > 0 ? d / length : 0.5);
        }
    }

    /// <summary>MicroConnect position of a point on the contour: segment index plus fraction, or the angle on a full circle.</summary>
    public static double Project(Contour contour, bool circle, Point2D q)
    {
        // On a circle the position is the polar angle of q around the centre, mapped into 0 to 2π.
        if (circle && contour.Segments[0] is ArcSegment arc)
        {
            double a = Math.Atan2(q.Y - arc.Center.Y, q.X - arc.Center.X);
            return a < 0 ? a + 2 * Math.PI : a;
        }
        var (index, fraction, _, _) = contour.Nearest(q);
        return index + Math.Min(fraction, 0.999999);   // 1.0 would be the start of the next segment
    }

    /// <summary>
    /// Picks the lead-in position and outward direction: the middle, quarter and
    /// three-quarter points of the segments (preferred kind first, longest first), or
    /// eight directions on a full circle; the first candidate whose lead stays clear of
    /// the other parts wins, shortening the lead if needed.
    /// </summary>
    public static LxdsLead ChooseLead(Contour contour, bool outer, Shape own, IReadOnlyList<Shape> parts, LxdsExportOptions options, Point2D? manual = null)
    {
        // Candidates are tried in the order they are added, so a manual pick is always tried
        // first.
        var candidates = new List<(double Position, Point2D Point, Point2D Outward)>();
        // Full circle: the lead-in faces eight directions — every 45° around — until one
        // of them is clear of the other parts.
        if (contour.Segments.Count == 1 && contour.Segments[0] is ArcSegment circle && circle.IsFullCircle)
        {
            if (manual is { } mp)
            {
                // By a manual click anywhere on the contour — project it onto a direction.
                double angle = Math.Atan2(mp.Y - circle.Center.Y, mp.X - circle.Center.X);
                var out0 = new Point2D(Math.Cos(angle), Math.Sin(angle));
                candidates.Add((angle, circle.PointAt(angle), outer ? out0 : new Point2D(-out0.X, -out0.Y)));
            }
            // Diagonal directions are tried before the axes.
            foreach (double degrees in new[] { 45d, 135, 225, 315, 0, 90, 180, 270 })
            {
                double angle = degrees * Math.PI / 180;
                var point = circle.PointAt(angle);
                var radial = new Point2D(Math.Cos(angle), Math.Sin(angle));
                // Outlines take the lead from outside and holes from inside, so the radial
                // direction is flipped for holes.
                candidates.Add((angle, point, outer ? radial : new Point2D(-radial.X, -radial.Y)));
            }
        }
        else
        {
        // Segment preference from the options: flat segments or arcs first.
        var order = Enumerable.Range(0, contour.Segments.Count)
            .OrderBy(i => options.LeadPlacement switch
            {
                LeadPlacement.Flat => contour.Segments[i] is ArcSegment ? 1 : 0,
                LeadPlacement.Radius => contour.Segments[i] is not ArcSegment ? 1 : 0,
                _ => 0,
            })
            .ThenByDescending(i => contour.Segments[i].Length)
            .ThenBy(i => i)
            .ToList();
        // Outward normal of the tangent: its sign depends on the orientation of the
        // contour and on outer contour versus hole.
        double flip = (contour.IsCounterClockwise ? 1 : -1) * (outer ? -1 : 1);
        // The manual pick is projected onto the nearest point of the contour and tried there, even
        // on a corner.
        if (manual is { } picked)
        {
            var (index, fraction, _, _) = contour.Nearest(picked);
            var (point, tangent) = PointAndTangent(contour.Segments[index], fraction);
            double tangentLength = Math.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
            if (tangentLength > 1e-12)
                candidates.Add((index + fraction, point, new Point2D(-tangent.Y / tangentLength * flip, tangent.X / tangentLength * flip)));
        }
        // Segments are visited by preferred kind, then longest first, then by index; each one
        // offers its middle point, then its quarter and three-quarter points.
        foreach (int i in order)
            foreach (double fraction in new[] { 0.5, 0.25, 0.75 })
            {
                var (point, tangent) = PointAndTangent(contour.Segments[i], fraction);
                double length = Math.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
                if (length < 1e-12) continue;
                candidates.Add((i + fraction, point, new Point2D(-tangent.Y / length * flip, tangent.X / length * flip)));
            }   // corner positions only by a manual pick — never automatically
        }
        // A contour with no usable candidate, such as one with only degenerate segments, gets
        // position 0 with the last flag false.
        if (candidates.Count == 0)
            return new LxdsLead(0, options.LeadLengthMm, false);

        // Every candidate is tried at full length before any is shortened, so a clear full-length
        // lead elsewhere beats a shorter one at the preferred point; a 4 mm lead tries 4, then 2,
        // then 1.
        foreach (double scale in new[] { 1.0, 0.5, 0.25 })   // full length → medium → short
        {
            double length = options.LeadLengthMm * scale;
            foreach (var (position, point, outward) in candidates)
                if (LeadIsFree(point, outward, length, own, parts, options.LeadClearanceMm))
                    return new LxdsLead(position, length, true);
        }
        // When nothing is clear even at a quarter of the length, the first candidate is returned
        // at full length with the flag false.
        return new LxdsLead(candidates[0].Position, options.LeadLengthMm, false);
    }

    /// <summary>
    /// Point at parameter t from 0 to 1, and the tangent there. For arcs the tangent is a unit
    /// vector signed by the sweep direction. Any other segment is treated as straight, and its
    /// tangent is the unnormalized chord End minus Start, which callers normalize.
    /// </summary>
    internal static (Point2D Point, Point2D Tangent) PointAndTangent(CurveSegment segment, double t) => segment switch
    {
        ArcSegment arc => (arc.PointAt(arc.StartAngle + arc.SweepAngle * t),
            new Point2D(-Math.Sin(arc.StartAngle + arc.SweepAngle * t) * Math.Sign(arc.SweepAngle), Math.Cos(arc.StartAngle + arc.SweepAngle * t) * Math.Sign(arc.SweepAngle))),
        var s => (new Point2D(s.Start.X + (s.End.X - s.Start.X) * t, s.Start.Y + (s.End.Y - s.Start.Y) * t), new Point2D(s.End.X - s.Start.X, s.End.Y - s.Start.Y)),
    };

    internal static bool LeadIsFree(Point2D p, Point2D n, double lengthMm, Shape own, IReadOnlyList<Shape> parts, double clearanceMm)
    {
        // The corridor starts at the clearance distance from the contour.
        double inset = clearanceMm + 0.05;   // mm
        // A lead no longer than the inset never leaves the clearance zone, so it is accepted
        // without any test.
        if (lengthMm <= inset) return true;
        // The corridor runs from the inset point to the end of the lead, in internal integer
        // units.
        var a = Point2D.FromMillimeters(p.X + n.X * inset, p.Y + n.Y * inset);
        var b = Point2D.FromMillimeters(p.X + n.X * lengthMm, p.Y + n.Y * lengthMm);
        const long halfWidth = 2;   // a hair's breadth: only the cut line itself must not be crossed
        long dx = b.X - a.X, dy = b.Y - a.Y;
        double length = Math.Sqrt((double)dx * dx + (double)dy * dy);
        // A corridor shorter than one internal unit is degenerate and counts as free.
        if (length < 1) return true;
        // (nx, ny) is the perpendicular scaled to the half width of 2 units, so the corridor is a
        // rectangle 4 units wide around the lead line.
        long nx = (long)Math.Round(-dy / length * halfWidth), ny = (long)Math.Round(dx / length * halfWidth);
        var corridor = new Shape(new Polygon([
            new(a.X - nx, a.Y - ny), new(b.X - nx, b.Y - ny), new(b.X + nx, b.Y + ny), new(a.X + nx, a.Y + ny),
        ]).WithCounterClockwiseOrientation());
        double clearance = GeoUnits.ToInternal(clearanceMm);

        // An inflated bounding-box test skips distant shapes before the exact separation check;
        // the first shape that is not separated by the clearance rejects the lead.
        foreach (var part in parts)
        {
            var box = part.Bounds.Inflate((long)clearance);
            if (!box.Intersects(corridor.Bounds)) continue;
            if (!Collision.IsSeparatedBy(corridor, part, clearance)) return false;
        }
        return true;
    }

    // Pieces of the format ---------------------------------------------------

    /// <summary>Layer colour palette as plain RGB integers.</summary>
    public static IReadOnlyList<int> LayerColors { get; } = [
        0x4DFF4D, 0xFFA6D3, 0xFFFF79, 0xFFA6A6, 0xA64DFF, 0x4DA6A6, 0xFFA679, 0x4DA64D,
        0xFF4DA6, 0x4DA6FF, 0x4DFFA6, 0xFF4DFF, 0x4D4DFF, 0xA6A6FF,
    ];

    // Binary record ----------------------------------------------------------

    private static byte[] NameField(string name)
    {
        // A marker byte 0x53 and a zero, the name length as one byte and a zero, then the ASCII
        // name, padded with zeros to a multiple of 8; "Object" takes 4 + 6 = 10 bytes, padded to
        // 16.
        var bytes = new List<byte> { 0x53, 0, (byte)name.Length, 0 };
        bytes.AddRange(Encoding.ASCII.GetBytes(name));
        while (bytes.Count % 8 != 0) bytes.Add(0);
        return bytes.ToArray();
    }

    private static byte[] Block(int id, string name, byte[] payload)
    {
        // Block layout: start marker, id, size, a zero, the body and an end marker; the size 20 +
        // body counts the four header ints, the body and the end marker.
        var body = NameField(name).Concat(payload).ToArray();
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(0xC1E2FAC1u); bw.Write(id); bw.Write(20 + body.Length); bw.Write(0); bw.Write(body); bw.Write(0xC0D4F5C0u);
        return ms.ToArray();
    }

    private static byte[] Record(string cls, byte[] content)
    {
        // The record body is the name field of "TGks" plus the class name, the content, and a
        // fixed 8-byte trailer.
        var body = NameField("TGks" + cls).Concat(content).Concat(new byte[] { 0xD0, 0xD0, 0xD0, 0xD0, 0, 0, 0, 0 }).ToArray();
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // The size field holds the body length plus 12.
        bw.Write(0xD1E2EAD1u); bw.Write(0); bw.Write(12 + body.Length); bw.Write(0); bw.Write(body);
        return ms.ToArray();
    }

    /// <summary>
    /// Runs the callback on a fresh stream; BinaryWriter always writes little-endian, the byte
    /// order the binary payloads use.
    /// </summary>
    private static byte[] Payload(Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        write(bw);
        return ms.ToArray();
    }

    /// <summary>Shape record: Object, Shape (layer), lead parameters and Curve blocks.</summary>
    private static byte[] ShapeRecord(string cls, int handle, bool outer, LxdsLead? lead, double compensationMm, bool reverseCompensation, int layer, LxdsExportOptions options)
    {
        // Compensation counts only when above zero; zero or a negative value writes flag 0 and a
        // width of 0.
        bool comp = compensationMm > 0;
        // A reversed compensation is written either as flag 2 or as a negative value.
        bool neg = comp && reverseCompensation && ReverseCompensationMode == "neg";
        // Flag 0 without compensation, 2 for a reversed compensation in flag mode, and 1
        // otherwise, which includes a reversed one in "neg" mode.
        int compFlag = !comp ? 0 : reverseCompensation && !neg ? 2 : 1;
        var blocks = new List<byte>();
        blocks.AddRange(Block(1, "Object", Payload(w => w.Write(handle))));
        blocks.AddRange(Block(6, "Shape", Payload(w =>
        {
            // The layer is clamped to 0 to ProcessLastLayer and followed by twelve ints, of which
            // only the eighth is 1, and only when compensation is on.
            w.Write(Math.Clamp(layer, 0, ProcessLastLayer));
            for (int i = 1; i < 13; i++) w.Write(i == 8 && comp ? 1 : 0);
        })));
        if (lead is { } l)
        {
            // The int written before LeadParam is 1 when that block follows and 0 when it doesn't.
            blocks.AddRange(Payload(w => w.Write(1)));
            blocks.AddRange(Block(1, "LeadParam", Payload(w =>
            {
                w.Write(0); w.Write(1); w.Write(0); w.Write(1); w.Write(0);
                // Circles store position 0 here; their lead angle goes into the start angle of the
                // geometry record instead.
                w.Write(cls == "Circle" ? 0d : l.Position);
                // Degrees to radians, so a 90° lead angle is stored as about 1.5708.
                w.Write(options.LeadAngleDegrees * Math.PI / 180);
                w.Write(l.LengthMm);
                w.Write(1d); w.Write(8d);
            })));
        }
        else blocks.AddRange(Payload(w => w.Write(0)));
        blocks.AddRange(Payload(w => w.Write(0)));
        blocks.AddRange(Block(2, "Curve", Payload(w =>
        {
            // The Curve block carries the outer flag, the lead flag, the compensation width
            // (negated in "neg" mode) and the compensation flag.
            w.Write(outer ? 1 : 0); w.Write(0); w.Write(1); w.Write(lead != null ? 1 : 0);
            w.Write(!comp ? 0d : neg ? -compensationMm : compensationMm);
            w.Write(compFlag);
            w.Write(0);
            w.Write(6);
        })));
        return Record(cls, blocks.ToArray());
    }

    private static byte[] GeoPolyline(Contour contour, double start)
    {
        var segs = contour.Segments;
        bool closed = contour.IsClosed;
        return Record("LwPolyline", Block(1, "LwPolyline", Payload(w =>
        {
            // start is the lead position as a segment index plus fraction, or 0 without a lead.
            w.Write(start);
            w.Write(closed ? 1 : 0);
            // A closed contour stores one vertex per segment, with the closing edge implied; an
            // open one adds its end point, so a three-segment open line has four vertices.
            w.Write(segs.Count + (closed ? 0 : 1));
            for (int i = 0; i < segs.Count; i++)
            {
                w.Write(i + 1);                         // vertex ids start at 1
                w.Write(segs[i].Start.X);
                w.Write(segs[i].Start.Y);
                // Each vertex carries the bulge of the segment that starts at it, and 0 for
                // straight segments.
                w.Write(segs[i] is ArcSegment bulge ? bulge.Bulge : 0d);
                w.Write(0);
            }
            if (!closed)
            {
                w.Write(segs.Count + 1);
                w.Write(contour.End.X);
                w.Write(contour.End.Y);
                w.Write(0d);
                w.Write(0);
            }
            w.Write(0);
        })));
    }

    private static byte[] GeoCircle(Point2D center, double radius, double startAngle, bool clockwise)
        => Record("Circle", Block(1, "Circle", Payload(w =>
        {
            w.Write(131088);   // closed contour
            w.Write(center.X); w.Write(center.Y); w.Write(radius);
            // The direction flag is 1 for a clockwise circle, followed by the start angle, which
            // doubles as the lead angle.
            w.Write(clockwise ? 1 : 0);
            w.Write(startAngle);
            w.Write(0d);
        })));

    private static (byte[] Bin, List<int> Addresses) DataBin(List<byte[]> records)
    {
        using var ms = new MemoryStream();
        // A 4096-byte header is reserved at the start, so the first record's address is 4096.
        ms.Write(new byte[4096]);
        var addresses = new List<int>();
        foreach (var r in records)
        {
            // Each address is the byte offset of the record, and every record is padded to an
            // 8-byte boundary, so all addresses are multiples of 8.
            addresses.Add((int)ms.Length);
            ms.Write(r);
            while (ms.Length % 8 != 0) ms.WriteByte(0);
        }
        byte[] bin = ms.ToArray();
        // The reserved header gets an ASCII tag, the total file length and the int 1, written only
        // after the length is known.
        Encoding.ASCII.GetBytes("BCMP").CopyTo(bin, 0);
        BitConverter.GetBytes(bin.Length).CopyTo(bin, 4);
        BitConverter.GetBytes(1).CopyTo(bin, 8);
        return (bin, addresses);
    }

    /// <summary>
    /// The hash covers the finished file including the header DataBin fills in, written as
    /// upper-case hex.
    /// </summary>
    private static string Md5(byte[] data) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(data));

    private static byte[] Utf(string s) => Encoding.UTF8.GetBytes(s);
    // -----------------------------------------------------------------------

    /// <summary>
    /// Writes the sheets as a <b>nesting layout</b>: one NestPlate per sheet stock,
    /// NestPart master blocks with Insert shapes for every placement, and one NestResult
    /// per group of identical sheets. Returns the actual saved path (extension .lxds).
    /// </summary>
    public static string ExportNest(ProjectState state, string filePath, LxdsExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        options ??= new LxdsExportOptions();
        var all = state.Layout.Sheets;
        // An empty layout throws before any handle or file is created.
        if (all.Count == 0) throw new InvalidOperationException(L.T("Projekt neobsahuje žádný plech s rozmístěním."));
        var indices = (options.SheetIndices ?? [.. Enumerable.Range(0, all.Count)])
            .Where(i => i >= 0 && i < all.Count)
            .Distinct()
            .Order()
            .ToList();
        // Sheets are taken in ascending index order after the same filtering as in ExportLayout.
        var sheets = indices.Select(i => all[i]).ToList();
        // Identical sheets (same stock + same placement signature) collapse into one
        // NestResult with Amount.
        var groups = new List<(SheetLayout Sheet, int Amount)>();
        var groupKey = new Dictionary<string, int>();
        foreach (var sheet in sheets)
        {
            // The signature is the stock ID plus the placements, sorted ordinally, each as part
            // ID, angle to three decimals, mirror, and X and Y to two decimals. Sheets whose
            // placements differ only in order, or by less than that rounding, fall into one group.
            var sig = sheet.SheetStockId.ToString() + "|" + string.Join(";", sheet.Placements
                .Select(p => FormattableString.Invariant($"{p.PartId}:{p.AngleDegrees:0.###}:{(int)p.Mirror}:{p.X:0.00}:{p.Y:0.00}"))
                .OrderBy(s => s, StringComparer.Ordinal));
            // The first sheet of a group is kept as its representative and only the count goes up.
            if (groupKey.TryGetValue(sig, out int gi)) groups[gi] = (groups[gi].Sheet, groups[gi].Amount + 1);
            else { groupKey[sig] = groups.Count; groups.Add((sheet, 1)); }
        }

        // A single writer holds every handle, record and block of the package, so handles stay
        // unique across masters, plates and results.
        var w = new NestWriter(options);
        // Placements are counted over all copies: a part placed twice on a group of three
        // identical sheets counts 6.
        var used = new Dictionary<Guid, int>();
        foreach (var (sheet, amount) in groups)
        {
            foreach (var placement in sheet.Placements)
                used[placement.PartId] = (used.TryGetValue(placement.PartId, out int previous) ? previous : 0) + amount;
        }

        // 1) master blocks only for parts actually used (Parts/content.xml)
        var masterBlock = new Dictionary<Guid, int>();        // PartId → BlockID
        var parts = new StringBuilder();
        // Parts are walked in project order, and only those placed on some selected sheet get a
        // master block.
        foreach (var part in state.Parts.Where(p => used.ContainsKey(p.Id)))
        {
            string master = w.MasterBlock(part);
            // MasterBlock draws its own handles first; blk then names the NestPart and nestPart is
            // shared by its Insert and Shape elements.
            int blk = w.Next();
            int nestPart = w.Next();
            masterBlock[part.Id] = blk;
            var insertBody = "\t\t\t<InsertPoint/>\r\n" + $"\t\t\t<BlockName>{Xml(master)}</BlockName>\r\n\t\t\t<XScale>1</XScale>\r\n\t\t\t<YScale>1</YScale>\r\n";
            // Amount is at least the used count, even when the part's quantity is lower.
            parts.Append($"\t<NestPart Handle=\"{blk}\" Name=\"{Xml(part.Name)}\" Amount=\"{Math.Max(part.Quantity, used[part.Id])}\" AmountUsed=\"{used[part.Id]}\" ShapeCls=\"Insert\">\r\n")
                 .Append($"\t\t<Insert Handle=\"{nestPart}\" ChannelPort=\"1\">\r\n{insertBody}\t\t</Insert>\r\n")
                 .Append($"\t\t<Shape Class=\"Insert\" Handle=\"{nestPart}\" ChannelPort=\"1\">\r\n{insertBody}\t\t</Shape>\r\n")
                 .Append("\t\t<ExtShapes/>\r\n\t</NestPart>\r\n");
        }

        // 2) Plates: NestPlate block with outline + per-sheet counts
        var plates = new Dictionary<Guid, (int Block, int Amount, SheetStock Stock)>();
        var platesXml = new StringBuilder();
        // One plate per distinct stock; a stock that can't be found is skipped here, and its sheet
        // groups are skipped again when results are built.
        foreach (var stockId in groups.Select(g => g.Sheet.SheetStockId).Distinct())
        {
            var stock = state.FindSheetStock(stockId);
            if (stock == null) continue;
            // The amount adds up the copies of every group that uses this stock.
            int amount = groups.Where(g => g.Sheet.SheetStockId == stockId).Sum(g => g.Amount);
            int plate = w.Next();
            int outline = w.PlateOutline(stock);
            plates[stockId] = (plate, amount, stock);
            platesXml.Append($"\t<NestPlate Handle=\"{plate}\" Name=\"{Xml(string.IsNullOrWhiteSpace(stock.Name) ? "Rectangle" : stock.Name)}\" Amount=\"{amount}\" AmountUsed=\"{amount}\" ShapeCls=\"LwPolyline\">\r\n")
                .Append($"\t\t<LwPolyline Handle=\"{outline}\" LeadInOptimizeFlag=\"6\" PointCount=\"4\" PolyFlag=\"1\">\r\n\t\t\t<ToolCompensation/>\r\n\t\t\t<Point/>\r\n\t\t\t<Point X=\"{F(stock.WidthMm)}\"/>\r\n\t\t\t<Point X=\"{F(stock.WidthMm)}\" Y=\"{F(stock.HeightMm)}\"/>\r\n\t\t\t<Point Y=\"{F(stock.HeightMm)}\"/>\r\n")
                .Append($"\t\t</LwPolyline>\r\n\t\t<Shape Class=\"LwPolyline\" Handle=\"{outline}\"/>\r\n\t\t<ExtShapes/>\r\n\t</NestPlate>\r\n");
        }

        // 3) Results: one NestResult with instance blocks + standard geometry block per
        // group of identical sheets
        var results = new List<(string Id, int Parts, double Utilization, int Copies, double SizeX, double SizeY, string Xml)>();
        foreach (var (sheet, amount) in groups)
        {
        var stock = state.FindSheetStock(sheet.SheetStockId);
        if (stock == null) continue;

        // The contours are rebuilt with the same order, joints and leads as in the single export.
        var contours = CutContours(state, sheet, options, out var partShapes);
        var instances = new StringBuilder();
        // Owners appear in first-seen order, which is the cutting order; a common-line group
        // appears once, under its first member.
        foreach (var placement in contours.Where(c => c.Owner != null).Select(c => c.Owner!).Distinct())
        {
        // one instance block per placement that owns contours
            var own = contours.Where(x => ReferenceEquals(x.Owner, placement)).ToList();
            // InstanceBlock moves the owner's contours back into the part frame, and the Insert
            // places that block again with the placement's offset, rotation and mirror.
            string block = w.InstanceBlock(placement, own, partShapes);
            int handle = w.Next();
            // NestPart refers to the master of the owner's part; for a common-line group that is
            // the first member's master, although the block holds every member.
            instances.Append($"\t\t<Shape Class=\"Insert\" Handle=\"{handle}\" ChannelPort=\"1\" NestPart=\"{masterBlock[placement.PartId]}\">\r\n")
                     .Append($"\t\t\t<InsertPoint X=\"{F(placement.X)}\" Y=\"{F(placement.Y)}\"/>\r\n\t\t\t<BlockName>{Xml(block)}</BlockName>\r\n");
            // Rotation is written in radians, after RotationPolicy.Normalize.
            double rad = RotationPolicy.Normalize(placement.AngleDegrees) * Math.PI / 180;
            // Axis-aligned placements carry no rotation element.
            if (Math.Abs(rad) > 1e-12)
                instances.Append($"\t\t\t<Rotation>{rad.ToString("0.########", CultureInfo.InvariantCulture)}</Rotation>\r\n");
            // Mirror bit 1 becomes an X scale of -1 and bit 2 a Y scale of -1.
            instances.Append($"\t\t\t<XScale>{(((int)placement.Mirror & 1) != 0 ? -1 : 1)}</XScale>\r\n\t\t\t<YScale>{(((int)placement.Mirror & 2) != 0 ? -1 : 1)}</YScale>\r\n\t\t</Shape>\r\n");
        }

        // Contours without an owner (remnant lines and skeleton cuts) are written directly in
        // sheet coordinates without technology.
        foreach (var cut in contours.Where(c => c.Owner == null))
        {
            int handle = w.Line(cut);
            instances.Append($"\t\t<Shape Class=\"LwPolyline\" Handle=\"{handle}\"/>\r\n");
        }
        // Each result gets its own plate outline shape, linked to the plate entry through
        // NestPlate.
        int standardOutline = w.PlateOutline(stock);
        instances.Append($"\t\t<Shape Class=\"LwPolyline\" Handle=\"{standardOutline}\" NestPlate=\"{plates[stock.Id].Block}\"/>\r\n");

        // Parts that can't be found add no area. Utilization is the part area over the stock area
        // in percent, 0 when the stock area isn't positive: 1.5 m² of parts on a 3 m² sheet gives
        // 50.
        double usedArea = sheet.Placements.Sum(p => state.FindPart(p.PartId)?.Geometry.AreaMm2 ?? 0);
        double utilization = stock.AreaMm2 > 0 ? usedArea / stock.AreaMm2 * 100d : 0;
        string id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        int result = w.Next();
        // Without a material the name is the fixed text; otherwise the material is followed by the
        // thickness with up to two decimals.
        string materialEntry = string.IsNullOrWhiteSpace(stock.Material) ? "Material Name" : stock.Material + " " + stock.ThicknessMm.ToString("0.##", CultureInfo.InvariantCulture);
        string xml = X + $"<NestResult Handle=\"{result}\" Name=\"Nest result\" ID=\"{id}\" PlateAmount=\"{amount}\" Utilization=\"{utilization.ToString("0.#######", CultureInfo.InvariantCulture)}\" MaterialName=\"{Xml(materialEntry)}\">\r\n" +
            $"\t<ExtMin/>\r\n\t<ExtMax X=\"{F(stock.WidthMm)}\" Y=\"{F(stock.HeightMm)}\"/>\r\n\t<HomeRef RefType=\"515\"/>\r\n\t<Shapes>\r\n" + instances + "\t</Shapes>\r\n</NestResult>\r\n";
        results.Add((id, sheet.Placements.Count, utilization, amount, stock.WidthMm, stock.HeightMm, xml));
        }   // foreach (var (sheet, amount) in groups)

        // CommonFiles comes after every block and shape has been added, because it packs the
        // collected records and writes the final handle seed. The first result becomes the active
        // model, or a fresh GUID when there are no results.
        var files = w.CommonFiles(results.Count > 0 ? results[0].Id : "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}");
        files.Add(("Nest2D/", null));
        files.Add(("Nest2D/content.xml", Utf(X + $"<NestInfo>\r\n\t<Parts Count=\"{masterBlock.Count}\"/>\r\n\t<NestGroups Count=\"0\"/>\r\n\t<Plates Count=\"{plates.Count}\"/>\r\n\t<Results Count=\"{results.Count}\"/>\r\n</NestInfo>\r\n")));
        files.Add(("Nest2D/Parts/", null));
        files.Add(("Nest2D/Parts/content.xml", Utf("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Parts>\r\n" + parts + "</Parts>\r\n")));
        files.Add(("Nest2D/Parts/Groups/", null));
        files.Add(("Nest2D/Parts/Groups/content.xml", Utf("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Groups/>\r\n")));
        files.Add(("Nest2D/Plates/", null));
        files.Add(("Nest2D/Plates/content.xml", Utf("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Plates>\r\n" + platesXml + "</Plates>\r\n")));
        files.Add(("Nest2D/Results/", null));
        files.Add(("Nest2D/Results/content.xml", Utf("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<NestResults>\r\n" +
            string.Concat(results.Select((r, k) => $"\t<NestResult Index=\"{k + 1}\" Name=\"Nest result\" PartCount=\"{r.Parts}\" Utilization=\"{r.Utilization.ToString("0.#######", CultureInfo.InvariantCulture)}\" PlanCount=\"{r.Copies}\" SizeX=\"{F(r.SizeX)}\" SizeY=\"{F(r.SizeY)}\" ID=\"{r.Id}\"/>\r\n")) + "</NestResults>\r\n")));
        // One folder per result, numbered from 1 in the same order as the index in
        // Results/content.xml.
        for (int k = 0; k < results.Count; k++)
        {
            files.Add(($"Nest2D/Results/{k + 1}/", null));
            files.Add(($"Nest2D/Results/{k + 1}/content.xml", Utf(results[k].Xml)));
        }

        // The extension is forced to .lxds whatever the caller passed.
        string target = Path.ChangeExtension(Path.GetFullPath(filePath), ".lxds");
        WriteZip(target, files);
        return target;
    }

    /// <summary>
    /// Invariant culture with up to six decimals and no trailing zeros: 12.50 becomes "12.5" and
    /// 0.0000001 becomes "0".
    /// </summary>
    private static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Escapes the five XML special characters so names can go into attributes and elements.
    /// </summary>
    private static string Xml(string s) => SecurityElement.Escape(s) ?? "";
    // -----------------------------------------------------------------------

    private static void WriteZip(string path, List<(string Name, byte[]? Data)> files)
    {
        string? directory = Path.GetDirectoryName(path);
        // Creates the target directory when the path has one.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The package is written to path.tmp and then moved over the target, so a failure leaves
        // any earlier file at path in place. On failure the temporary file is deleted, errors from
        // that delete are ignored, and the original exception is rethrown.
        string temp = path + ".tmp";
        try
        {
            using (var stream = File.Create(temp))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (var (name, data) in files)
                {
                    // Directory entries (null data) are stored uncompressed, and file entries use
                    // optimal compression.
                    var entry = archive.CreateEntry(name, data == null ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                    if (data != null)
                        using (var entryStream = entry.Open()) entryStream.Write(data);
                }
            // The move runs only after the archive and stream are disposed, because ZipArchive
            // writes its central directory on dispose.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
    /// <summary>
    /// True only for a single arc segment that is a full circle.
    /// </summary>
    private static bool IsCircle(Contour c) => c.Segments.Count == 1 && c.Segments[0] is ArcSegment a && a.IsFullCircle;

    /// <summary>A closed circle as two semicircles — the machine reads the cut direction from the start point.</summary>
    private static Contour SplitCircle(Contour outer, bool clockwise)
    {
        // Anything other than a single full circle is returned unchanged.
        if (outer.Segments.Count != 1 || outer.Segments[0] is not ArcSegment a || !a.IsFullCircle) return outer;
        double half = clockwise ? -Math.PI : Math.PI;
        return new Contour([new ArcSegment(a.Center, a.Radius, a.StartAngle, half),
            new ArcSegment(a.Center, a.Radius, a.StartAngle + half, half)], true);
    }

    /// <summary>Inverts a placement transform: sheet frame → part frame (template-local).</summary>
    private static (Similarity2D Undo, Similarity2D Mirror) Inverse(Placement p)
    {
        // tx and ty are the offset (X, Y) rotated by minus the angle and negated; the mirror is a
        // separate transform that Apply and Transform use after the undo.
        double rad = -p.AngleDegrees * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double tx = -(cos * p.X - sin * p.Y), ty = -(sin * p.X + cos * p.Y);
        return (new Similarity2D(-p.AngleDegrees, MirrorMode.None, 1, tx, ty), new Similarity2D(0, p.Mirror, 1, 0, 0));
    }

    private static Point2D Apply((Similarity2D Undo, Similarity2D Mirror) t, Point2D p) => t.Mirror.Apply(t.Undo.Apply(p));

    private static Contour Transform(Contour c, (Similarity2D Undo, Similarity2D Mirror) t) =>
        c.Transformed(t.Undo).Transformed(t.Mirror);

    /// <summary>Collects the shape and geometry records and the block definitions of a nesting package.</summary>
    private sealed class NestWriter
    {
        private readonly LxdsExportOptions _options;
        /// <summary>
        /// Handle counter starting at 1000; each Next call takes a fresh value, and the value left
        /// at the end is written as HandleSeed.
        /// </summary>
        private int _handle = 1000;
        /// <summary>
        /// _shapes, _geo and _entries grow together, index for index, just like the lists in
        /// WriteContours.
        /// </summary>
        private readonly List<byte[]> _shapes = [];
        private readonly List<byte[]> _geo = [];
        private readonly List<(string Class, int Handle, string Extra)> _entries = [];
        /// <summary>
        /// XML of every block definition, written to Blocks/content.xml.
        /// </summary>
        private readonly StringBuilder _blocks = new();
        /// <summary>
        /// Block name of each part's master, so a part is written only once.
        /// </summary>
        private readonly Dictionary<Guid, string> _masters = [];
        /// <summary>
        /// Counter for instance block names.
        /// </summary>
        private int _instance;

        public NestWriter(LxdsExportOptions options) => _options = options;

        public int Next() => _handle++;

        private int Add(string cls, byte[] shape, byte[] geo, string extra, int handle)
        {
            _shapes.Add(shape);
            _geo.Add(geo);
            _entries.Add((cls, handle, extra));
            return handle;
        }

        /// <summary>
        /// With technology false the contour is written bare, with no lead, compensation or joints,
        /// as for master blocks and lines without an owner.
        /// </summary>
        private int Contour(CutContour cc, Contour local, LxdsLead? lead, bool technology)
        {
            int handle = Next();
            bool circle = IsCircle(local);
            bool part = cc.PartShape != null;
            // Reversal follows the same outer/hole rule as in WriteContours.
            bool reverse = part && (cc.Outer ? !_options.CompensationOuterOutward : !_options.CompensationHolesInward);
            byte[] shape = ShapeRecord(circle ? "Circle" : "LwPolyline", handle, cc.Outer, technology ? lead : null,
                technology && part ? _options.CompensationFor(cc.Outer) : 0, reverse, cc.Layer, _options);
            byte[] geo;
            if (circle)
            {
                var arc = (ArcSegment)local.Segments[0];
                geo = GeoCircle(arc.Center, arc.Radius, lead?.Position ?? Math.PI / 4, arc.SweepAngle < 0);
            }
            else
                geo = GeoPolyline(local, lead?.Position ?? 0);
            string extra = technology && part ? MicroConnectsXml(local, cc.Outer, circle, lead, _options, cc.ManualJoints) : "";
            return Add(circle ? "Circle" : "LwPolyline", shape, geo, extra, handle);
        }

        /// <summary>Master block of a part in its own frame, written once per part.</summary>
        public string MasterBlock(Part part)
        {
            // A part gets a single master however often it is requested; names run Part1, Part2 in
            // the order of the first request.
            if (_masters.TryGetValue(part.Id, out var name))
                return name;
            name = "Part" + (_masters.Count + 1).ToString(CultureInfo.InvariantCulture);
            _masters[part.Id] = name;
            // A placement with only the part ID set is used to get the contours in the part's own
            // frame.
            var origin = new Placement { Id = Guid.Empty, PartId = part.Id };
            var local = part.Geometry.TransformedContours(origin).ToList();
            var contours = new List<(CutContour Cut, Contour Local)>();
            // Cut lines are taken straight from the part geometry, without any transform.
            foreach (var line in part.Geometry.CutLines)
                contours.Add((new CutContour(line, false, null, null, _options.HoleLayer), line));
            for (int i = 1; i < local.Count; i++)
            {
                var hole = Oriented(local[i], !_options.OuterClockwise);
                // Holes carry the part shape, but because masters are written without technology
                // they still get no lead or compensation.
                contours.Add((new CutContour(hole, false, part.Geometry.Shape, null, _options.HoleLayer), hole));
            }
            if (local.Count > 0)
            {
                // The outline is oriented and, if it is a full circle, split into two halves, as
                // in CutContours.
                var outer = SplitCircle(Oriented(local[0], _options.OuterClockwise), _options.OuterClockwise);
                contours.Add((new CutContour(outer, true, part.Geometry.Shape, null, _options.OuterLayer), outer));
            }
            // Master contours go out without technology, with the Flags attribute set to "512".
            WriteBlock(name, contours.Select(x => (x.Cut, x.Local, (LxdsLead?)null)).ToList(), false, " Flags=\"512\"");
            return name;
        }

        /// <summary>Block with the technology of one placement, its contours moved back into the part frame.</summary>
        public string InstanceBlock(Placement placement, IReadOnlyList<CutContour> contours, IReadOnlyList<Shape> partShapes)
        {
            // Instance blocks are numbered from Part1000001 upward, one per call.
            string name = "Part" + (1000000 + ++_instance).ToString(CultureInfo.InvariantCulture);
            var inverse = Inverse(placement);
            var items = new List<(CutContour Cut, Contour Local, LxdsLead? Lead)>();
            foreach (var cut in contours)
            {
                // Leads are chosen on the sheet-frame contour against the sheet's shapes and then
                // carried with the contour into the part frame.
                LxdsLead? lead = _options.LeadIn && cut.PartShape != null
                    ? ChooseLead(cut.Contour, cut.Outer, cut.PartShape, partShapes, _options, cut.ManualLead)
                    : null;
                var local = Transform(cut.Contour, inverse);
                // A circle's lead position is an angle, so the sheet-frame lead point is mapped by
                // the inverse transform and its angle around the local centre becomes the new
                // position.
                if (lead is { } l && IsCircle(local))
                {
                    // The lead angle of a circle is re-measured in the part frame.
                    var sheetArc = (ArcSegment)cut.Contour.Segments[0];
                    var localArc = (ArcSegment)local.Segments[0];
                    var p = Apply(inverse, sheetArc.PointAt(l.Position));
                    lead = l with { Position = Math.Atan2(p.Y - localArc.Center.Y, p.X - localArc.Center.X) };
                }
                // Manual joints are mapped into the part frame so that MicroConnectsXml projects
                // them onto the local contour.
                var joints = cut.ManualJoints?.Select(j => Apply(inverse, j)).ToList();
                items.Add((cut with { ManualJoints = joints }, local, lead));
            }
            WriteBlock(name, items, true, "");
            return name;
        }

        private void WriteBlock(string name, List<(CutContour Cut, Contour Local, LxdsLead? Lead)> contours, bool technology, string flags)
        {
            int block = Next();
            int shapes = Next();
            // Contours are written in list order, so the block keeps the cutting order. The
            // outline ID is the handle of the last outer contour; handles start at 1000, so 0
            // means there is none and the attribute is left out.
            var written = contours
                .Select(x => (Class: IsCircle(x.Local) ? "Circle" : "LwPolyline", Handle: Contour(x.Cut, x.Local, x.Lead, technology), Outer: x.Cut.Outer))
                .ToList();
            int outline = written.LastOrDefault(x => x.Outer).Handle;
            string outlineAttribute = outline != 0 ? $" OutlineID=\"{outline}\"" : "";
            _blocks.Append($"\t<Block Handle=\"{block}\" Name=\"{Xml(name)}\"{outlineAttribute}{flags}>\r\n\t\t<BasePoint/>\r\n\t\t<Shapes Handle=\"{shapes}\">\r\n")
                .Append(string.Concat(written.Select(x => $"\t\t\t<Shape Class=\"{x.Class}\" Handle=\"{x.Handle}\"/>\r\n")))
                .Append("\t\t</Shapes>\r\n\t</Block>\r\n");
        }

        public int PlateOutline(SheetStock stock)
        {
            // Rectangle from the origin to the stock width and height, closed and
            // counter-clockwise.
            var rect = new Contour([
                new LineSegment(new Point2D(0d, 0d), new Point2D(stock.WidthMm, 0d)),
                new LineSegment(new Point2D(stock.WidthMm, 0d), new Point2D(stock.WidthMm, stock.HeightMm)),
                new LineSegment(new Point2D(stock.WidthMm, stock.HeightMm), new Point2D(0d, stock.HeightMm)),
                new LineSegment(new Point2D(0d, stock.HeightMm), new Point2D(0d, 0d)),
            ], true);
            int handle = Next();
            // Plate outlines go on layer 0 with no outer flag, lead or compensation.
            return Add("LwPolyline", ShapeRecord("LwPolyline", handle, false, null, 0, false, 0, _options), GeoPolyline(rect, 0), "", handle);
        }

        public int Line(CutContour cc) => Contour(cc, cc.Contour, null, false);

        public List<(string Name, byte[]? Data)> CommonFiles(string activeId)
        {
            // Packs the records collected so far; addresses are matched to _entries by index, just
            // like in WriteContours.
            var (shapesBin, saddr) = DataBin(_shapes);
            var (geoBin, gaddr) = DataBin(_geo);
            // Fixed handles 997 to 999 below lie under the counter's start of 1000, so they can't
            // collide with handles from Next.
            string docId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            return new List<(string Name, byte[]? Data)>
            {
                ("info.xml", Utf(X + "<PackData>\r\n" +
                    "\t<DocVersion Major=\"1\"/>\r\n" +
                    "\t<Application AppName=\"CypCut\" AppVer=\"6.3.763.11\"/>\r\n" +
                    $"\t<SavedBy User=\"WORKSHOP\" UserLangID=\"1029\" Computer=\"WORKSHOP\" SysLangID=\"1033\" SaveTime=\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\"/>\r\n</PackData>\r\n")),
                ("content.xml", Utf(X + "<PackData DocType=\"Model2D\">\r\n" +
                    $"\t<Header DefaultChannel=\"1\" HandleSeed=\"{_handle}\" ID=\"{docId}\">\r\n\t\t<InsertBase/>\r\n\t</Header>\r\n" +
                    "\t<Technical/>\r\n\t<Viewports Handle=\"3\"/>\r\n\t<Layers Handle=\"5\"/>\r\n\t<TextStyles Handle=\"6\"/>\r\n" +
                    "\t<Blocks Handle=\"4\"/>\r\n\t<Portions Handle=\"12\" ActiveModelID=\"" + activeId + "\"/>\r\n" +
                    "</PackData>\r\n")),
                ("TextStyles/", null),
                ("TextStyles/content.xml", Utf(X + "<TextStyles Handle=\"6\">\r\n\t<TextStyle Handle=\"999\" Name=\"Standard\" FontName=\"txt.shx\" Flag=\"64\" WidthFactor=\"1\"/>\r\n</TextStyles>\r\n")),
                ("Layers/", null),
                ("Layers/content.xml", Utf(X + "<Layers Handle=\"5\">\r\n\t<Layer Handle=\"998\" Name=\"CUTTING\" LayerFlag=\"768\" Color=\"16777215\"/>\r\n</Layers>\r\n")),
                ("Viewports/", null),
                ("Viewports/content.xml", Utf(X + "<Viewports Handle=\"3\" Active=\"1\">\r\n\t<VPort Handle=\"997\" Name=\"1\">\r\n" +
                    "\t\t<ViewCenter/>\r\n\t\t<ZoomCoeff>1</ZoomCoeff>\r\n\t\t<ViewHeight>100</ViewHeight>\r\n\t\t<AspectRatio>1</AspectRatio>\r\n" +
                    "\t\t<DisplayRect>\r\n\t\t\t<Right>1024</Right>\r\n\t\t\t<Bottom>768</Bottom>\r\n\t\t</DisplayRect>\r\n\t</VPort>\r\n</Viewports>\r\n")),
                ("Blocks/", null),
                ("Blocks/content.xml", Utf(X + "<Blocks>\r\n" + _blocks + "</Blocks>\r\n")),
                ("Shapes2D/", null),
                ("Shapes2D/data.bin", shapesBin),
                ("Shapes2D/content.xml", Utf(X + "<Shapes2D>\r\n" +
                    string.Concat(_entries.Select((e, k) => e.Extra.Length == 0
                        ? $"\t<{e.Class} Handle=\"{e.Handle}\" LayerName=\"CUTTING\" DataAddr=\"{saddr[k]}\" GeoAddr=\"{gaddr[k]}\"/>\r\n"
                        : $"\t<{e.Class} Handle=\"{e.Handle}\" LayerName=\"CUTTING\" DataAddr=\"{saddr[k]}\" GeoAddr=\"{gaddr[k]}\">\r\n{e.Extra}\t</{e.Class}>\r\n")) +
                    "\t<MD5>" + Md5(shapesBin) + "</MD5>\r\n</Shapes2D>\r\n")),
                ("Geometry2D/", null),
                ("Geometry2D/data.bin", geoBin),
                ("Geometry2D/content.xml", Utf(X + "<Geometry2D>\r\n\t<MD5>" + Md5(geoBin) + "</MD5>\r\n</Geometry2D>\r\n")),
            };
        }
    }
}
