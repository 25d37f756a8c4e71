using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

// Assembles importable parts from closed contours. Nesting parts are the
// outer boundaries (even nesting depth); any further nesting level is a
// part inside a cutout of another part and is imported as a separate
// part. CUTOUT-class contours attach to the containing part's cut list;
// MARKING-class contours (texts, engraving layers) attach to their
// part's marking list, which exports as a separate engraving layer
// rather than a cut (cncsx.md §12.2).
internal static class PartBuilder
{
    internal static List<ImportedPart> Build(
        List<Contour> closed, string baseName, DxfImportOptions options,
        List<ImportIssue> issues, List<Contour>? marking = null,
        List<Contour>? cutLines = null)
    {
        marking ??= [];
        cutLines ??= [];
        var unique = new List<(Contour Contour, Polygon Polygon, double Area)>();
        foreach (var contour in closed)
        {
            // Below 1e-9 mm² the contour has no usable area; orientation is ignored because only
            // magnitude matters here.
            double area = Math.Abs(contour.SignedArea);
            if (area < 1e-9)
            {
                issues.Add(new ImportIssue(ImportSeverity.Warning, L.T("Uzavřený obrys s nulovou plochou byl vynechán."), null));
                continue;
            }
            var polygon = contour.ToPolygon(
                Math.Max(options.ArcToleranceMm, 0.001), true);
            if (polygon is null)
            {
                continue;
            }
            unique.Add((contour, polygon, area));
        }

        // Drop duplicate geometry before nesting analysis: double-drawn
        // outlines are common in CAD files and would create phantom
        // cutout layers.
        var deduped = new List<(Contour Contour, Polygon Polygon, double Area)>();
        int duplicates = 0;
        // Largest first, so the first copy kept is the one compared against; this order is also
        // what the containment search below relies on.
        foreach (var item in unique.OrderByDescending(i => i.Area))
        {
            if (deduped.Any(d =>
                    Math.Abs(d.Area - item.Area) <= Math.Max(1e-6, item.Area * 1e-9
                        + options.DuplicateToleranceMm * item.Contour.Length)
                    && SameBounds(d.Polygon.Bounds, item.Polygon.Bounds, options.DuplicateToleranceMm)))
            {
                duplicates++;
                continue;
            }
            deduped.Add(item);
        }
        if (duplicates > 0)
            issues.Add(new ImportIssue(ImportSeverity.Info, L.T("Odstraněno duplicitních uzavřených obrysů: {0}.", duplicates), null));
        unique = deduped;

        // From here indices refer to the deduped list, which stays sorted by descending area.
        int n = unique.Count;
        var parent = new int[n];
        var depthOf = new int[n];
        for (int i = 0; i < n; i++)
        {
            parent[i] = -1;
            var probe = InteriorProbe(unique[i].Polygon);
            // Only earlier contours (larger or equal area) can contain it.
            for (int j = i - 1; j >= 0; j--)
            {
                if (!unique[j].Polygon.Bounds.Contains(unique[i].Polygon.Bounds))
                    continue;
                if (unique[j].Polygon.Locate(probe) != PointLocation.Inside)
                    continue;
                // The smallest enclosing contour is the direct parent, since every larger
                // container is an ancestor of it too.
                if (parent[i] < 0 || unique[j].Area < unique[parent[i]].Area)
                    parent[i] = j;
            }
            // Parents always have smaller indices, so their depth is already final when the child
            // is processed.
            depthOf[i] = parent[i] < 0 ? 0 : depthOf[parent[i]] + 1;
        }

        // Bounding-box frames (common in engraving-style DXF exports) are
        // skipped, and contours directly below them become the outer
        // level.
        if (options.SkipFrame
            && IsFrame(unique.Select(u => (u.Contour, u.Area)).ToList(), parent, depthOf))
        {
            // IsFrame only inspects index 0, the largest contour, so only its children are
            // promoted to top level.
            for (int i = 0; i < n; i++)
                if (parent[i] == 0) parent[i] = -1;
            // Depth -1 excludes the frame itself from the outer-index selection below, which
            // requires depth >= 0.
            depthOf[0] = -1;
            for (int i = 1; i < n; i++)
                depthOf[i] = parent[i] < 0 ? 0 : depthOf[parent[i]] + 1;
            issues.Add(new ImportIssue(
                ImportSeverity.Info,
                L.T("Rámeček kolem všech dílů byl přeskočen – jeho otvory jsou importovány jako díly."),
                null));
        }

        var parts = new List<ImportedPart>();
        // Even depth means a part boundary: depth 0 is a top-level part, depth 2 a part lying in a
        // hole of another part.
        var outerIndices = Enumerable.Range(0, n)
            .Where(i => depthOf[i] >= 0 && depthOf[i] % 2 == 0)
            .ToList();

        // Assign each marking contour to the smallest part that holds its
        // centre or its start point.
        var markingOf = outerIndices.ToDictionary(o => o, _ => new List<Contour>());
        int stray = 0;
        foreach (var text in marking)
        {
            var box = text.Bounds;
            var center = Point2D.FromMillimeters(
                (box.Item1 + box.Item3) / 2, (box.Item2 + box.Item4) / 2);
            var start = text.Start;
            var fallback = Point2D.FromMillimeters(start.X, start.Y);
            int home = -1;
            foreach (int o in outerIndices)
            {
                // A label over a cutout lies outside the part polygon,
                // whose bounding box may be larger than the part.
                var poly = unique[o].Polygon;
                // A point on the boundary counts as held, because only Outside is rejected.
                if (poly.Locate(center) != PointLocation.Outside
                    || poly.Locate(fallback) != PointLocation.Outside)
                {
                    // Nested parts are smaller than their hosts, so picking the smallest area
                    // gives text to the innermost part.
                    if (home < 0 || unique[o].Area < unique[home].Area)
                        home = o;
                }
            }
            if (home < 0)
                stray++;
            else
                markingOf[home].Add(text);
        }
        if (stray > 0)
            issues.Add(new ImportIssue(
                ImportSeverity.Warning,
                L.T("{0} prvků značení (TEXT, MTEXT, hladiny gravírování) neleží v žádném dílu – byly vynechány.", stray),
                null));

        // Open contours (after chaining) drawn over a part are saw cuts
        // (cncsx.md §12.4); ones over no part – tooling geometry, dimension
        // lines – are reported and dropped.
        var cutsOf = outerIndices.ToDictionary(o => o, _ => new List<Contour>());
        foreach (var line in cutLines)
        {
            // Segment starts, segment midpoints and the end point serve
            // as probes.
            var probes = Samples(line).Select(p =>
                Point2D.FromMillimeters(p.X, p.Y)).ToList();
            int owner = -1;
            foreach (int o in outerIndices)
            {
                // Every probe must be inside or on the part; a single outside probe rules the part
                // out.
                if (probes.Any(p => unique[o].Polygon.Locate(p) == PointLocation.Outside))
                    continue;
                // A line reaching into a hole of the part does not cut it;
                // of the remaining parts the smallest one owns the line.
                if (Enumerable.Range(0, n).Any(h => parent[h] == o
                        && probes.Any(p => unique[h].Polygon.Locate(p) == PointLocation.Inside)))
                    continue;
                if (owner < 0 || unique[o].Area < unique[owner].Area)
                    owner = o;
            }
            if (owner >= 0)
            {
                cutsOf[owner].Add(line);
                continue;
            }
            // The gap is the straight distance between the open ends, which helps find a chain
            // that nearly closed.
            var extent = line.End - line.Start;
            double gap = extent.Length;
            issues.Add(new ImportIssue(
                ImportSeverity.Error,
                L.TI("Otevřený obrys (délka {0:0.###} mm, mezera {1:0.###} mm mezi body ({2:0.###}; {3:0.###}) a ({4:0.###}; {5:0.###})) byl vynechán.",
                    line.Length, gap, line.Start.X, line.Start.Y, line.End.X, line.End.Y),
                null));
        }
        int cutCount = cutsOf.Values.Sum(l => l.Count);
        if (cutCount > 0)
            issues.Add(new ImportIssue(
                ImportSeverity.Info,
                L.T("Perforace / otevřené řezy uvnitř dílů: {0} čar – řežou se naskrz, díl drží můstky.", cutCount),
                null));
        int markingCount = markingOf.Values.Sum(l => l.Count);
        if (markingCount > 0)
            issues.Add(new ImportIssue(
                ImportSeverity.Info,
                L.T("Značení / gravírování: {0} prvků (texty a čáry z hladin značení) – exportuje se do samostatné hladiny.", markingCount),
                null));
        int level = 0;
        foreach (int i in outerIndices)
        {
            var children = Enumerable.Range(0, n)
                .Where(k => parent[k] == i)
                .Select(k => unique[k].Contour)
                .ToList();
            // Incremented before the name is built and undone on skip, so kept parts are numbered
            // 1, 2, 3 without gaps.
            level++;
            // A single part keeps the base name with no suffix.
            string name = outerIndices.Count == 1 ? baseName : $"{baseName}-{level}";
            var partIssues = new List<ImportIssue>();
            try
            {
                var geometry = PartGeometry.Create(
                    unique[i].Contour, children, options.ArcToleranceMm,
                    markingOf[i], cutsOf[i]);
                if (geometry.AreaMm2 < options.MinPartAreaMm2)
                {
                    issues.Add(new ImportIssue(ImportSeverity.Info, L.TI("Díl {0} má plochu {1:0.####} mm² (pod minimem) a byl vynechán.", name, geometry.AreaMm2), null));
                    level--;
                    continue;
                }
                foreach (var g in ShapeValidation.Validate(geometry.Shape, 0))
                {
                    partIssues.Add(new ImportIssue(
                        g.Kind <= GeometryIssueKind.SelfIntersection ? ImportSeverity.Error : ImportSeverity.Warning,
                        g.Message,
                        name));
                }
                var box = unique[i].Contour.Bounds;
                parts.Add(new ImportedPart(name, geometry, partIssues)
                {
                    Origin = (box.Item1, box.Item2),
                });
            }
            catch (GeometryException error)
            {
                issues.Add(new ImportIssue(ImportSeverity.Error, L.T("Díl {0} nelze vytvořit: {1}", name, error.Message), name));
            }
        }

        // This counts nested contours before the area filter, so it can include parts that were
        // later skipped.
        int nestedParts = Enumerable.Range(0, n)
            .Count(i => depthOf[i] >= 2 && depthOf[i] % 2 == 0);
        if (nestedParts > 0)
        {
            issues.Add(new ImportIssue(
                ImportSeverity.Info,
                L.T("Výkres obsahuje {0} samostatných dílů uvnitř otvorů – importovány jako další díly.", nestedParts),
                null));
        }
        return parts;
    }

    // A frame is a single bounding rectangle around a layout: practically
    // all of its area and at least three other parts inside it. The
    // extra-parts condition distinguishes the frame from a part that
    // legitimately spans the whole drawing.
    private static bool IsFrame(List<(Contour Contour, double Area)> items, int[] parent, int[] depthOf)
    {
        int n = items.Count;
        // A frame plus at least three direct children and one nested contour needs at least five
        // contours.
        if (n < 5)
            return false;
        var box = items[0].Contour.Bounds;
        double bboxArea = (box.Item3 - box.Item1) * (box.Item4 - box.Item2);
        // The outline must fill at least 99.5% of its own bounding box, meaning it is practically
        // a rectangle.
        if (bboxArea <= 0 || items[0].Area < 0.995 * bboxArea)
            return false;
        int direct = 0;
        double directArea = 0;
        bool nested = false;
        for (int i = 1; i < n; i++)
        {
            // Every other contour must lie inside the candidate frame, or it is not a frame around
            // the whole layout.
            if (parent[i] < 0)
                return false;
            if (parent[i] == 0)
            {
                direct++;
                directArea += items[i].Area;
            }
            if (depthOf[i] == 2)
                nested = true;
        }
        return direct >= 3 && nested && directArea >= 0.4 * items[0].Area;
    }

    private static IEnumerable<Point2D> Samples(Contour c)
    {
        for (int i = 0; i < c.Segments.Count; i++)
        {
            yield return c.Segments[i].Start;
            yield return c.PointAt(i, 0.5);
        }
        yield return c.End;
    }

    private static bool SameBounds(Box2L a, Box2L b, double tolMm)
    {
        // Tolerance is given in internal units with a floor of 1 plus 2 units of slack for
        // rounding when converting to integer coordinates.
        long tol = Math.Max(1, GeoUnits.ToInternal(tolMm)) + 2;
        return Math.Abs(a.MinX - b.MinX) <= tol
            && Math.Abs(a.MinY - b.MinY) <= tol
            && Math.Abs(a.MaxX - b.MaxX) <= tol
            && Math.Abs(a.MaxY - b.MaxY) <= tol;
    }

    // A point inside the shape, slightly off an edge midpoint along the
    // inward normal.
    private static Point2L InteriorProbe(Polygon p)
    {
        var ccw = p.WithCounterClockwiseOrientation();
        for (int i = 0; i < ccw.Count; i++)
        {
            var (a, b) = ccw.Edge(i);
            double mx = ((double)a.X + b.X) / 2, my = ((double)a.Y + b.Y) / 2;
            double dx = (double)b.X - a.X, dy = (double)b.Y - a.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Edges shorter than 4 internal units are skipped because the rounded offset point
            // would barely leave the edge.
            if (length < 4)
                continue;
            // With counter-clockwise orientation the left normal (-dy, dx) points inward; the
            // offset is a quarter of the edge, capped at 50 units.
            double offset = Math.Min(length / 4, 50.0);
            var candidate = new Point2D(mx - dy / length * offset, my + dx / length * offset).Round();
            if (ccw.Locate(candidate) == PointLocation.Inside)
                return candidate;
        }
        // Fallback is a vertex, which lies on the boundary, so containment tests against it may
        // report a boundary location rather than Inside.
        return ccw[0];
    }
}
