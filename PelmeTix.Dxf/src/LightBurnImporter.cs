/*
 * Turns a LightBurn XML project into importable parts, millimetre contours and marking. Import
 * first maps layer indices to cut settings, then walks the Shape tree through Context, composing
 * each group's transform with its children's, and turns every shape into curve segments. Segments
 * are sorted into closed cut contours, loose open cut pieces per layer, and marking contours
 * (texts always go there). Open pieces are then chained per layer, and the closed contours, marks
 * and any kept cut lines go to PartBuilder. Path shapes may reuse vertex and primitive lists
 * cached by id from shapes earlier in the document, so shapes are read in document order.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Import projektu LightBurn (<c>*.lbrn2</c>, <c>*.lbrn</c>): tvary Rect, Ellipse, Path/Line (seznamy vrcholů a primitiv)
/// a skupiny se svými transformacemi, texty jednotahovým písmem. Vrstva tvaru je jeho <c>CutIndex</c>; vrstvy typu
/// Scan (výplň) a vrstvy se značkovacím názvem se gravírují, pomocné vrstvy T1/T2 (30, 31) se nečtou. Souřadnice jsou v mm.
/// </summary>
public static class LightBurnImporter
{
    /// <summary>
    /// Every number is parsed with the invariant culture, so a decimal point is read the same under
    /// any system locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>First tool layer (T1); tool layers are never output.</summary>
    private const int ToolLayers = 30;

    /// <summary>
    /// Only the extension is tested, case-insensitively; the content is not looked at.
    /// </summary>
    public static bool IsLightBurn(string filePath) =>
        filePath.EndsWith(".lbrn2", StringComparison.OrdinalIgnoreCase) ||
        filePath.EndsWith(".lbrn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Failures from the caught exception types come back as an Error issue with no parts, not as
    /// an exception; the unit label is millimetres and the scale factor is 1.
    /// </summary>
    public static DxfImportResult Import(string filePath, DxfImportOptions? options = null)
    {
        options ??= DxfImportOptions.Default;
        XDocument doc;
        try
        {
            if (!File.Exists(filePath))
                return Failed(filePath, L.T("Soubor neexistuje: {0}", filePath));
            // With DTDs ignored and no resolver, the reader neither processes a DTD nor loads any
            // external reference.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var reader = XmlReader.Create(filePath, settings);
            doc = XDocument.Load(reader);
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            return Failed(filePath, L.T("Soubor nelze načíst jako projekt LightBurn: {0}", ex.Message));
        }
        // Only the local name is compared, so a namespace on the root does not matter.
        if (doc.Root is not { Name.LocalName: "LightBurnProject" } root)
            return Failed(filePath, L.T("Soubor nelze načíst jako projekt LightBurn: {0}", L.T("chybí kořenový prvek LightBurnProject")));

        var issues = new List<ImportIssue>();
        try
        {
            var ctx = new Context(options, issues);
            // Settings must be read before any shape, because Shape looks them up. CutSetting_Img
            // entries come second, so one with the same index overwrites a CutSetting. An entry
            // without a parsable index is skipped, and a missing type counts as Cut.
            foreach (var cut in root.Elements("CutSetting").Concat(root.Elements("CutSetting_Img")))
                if (Value(cut, "index") is { } index && int.TryParse(index, NumberStyles.Integer, Inv, out int layer))
                    ctx.Layers[layer] = ((string?)cut.Attribute("type") ?? "Cut", Value(cut, "name") ?? "");
            // Top-level shapes start from the identity transform at depth 0.
            foreach (var shape in root.Elements("Shape"))
                ctx.Shape(shape, Affine2D.Identity, 0);
            ctx.ReportIgnored();

            // One chainer serves every layer, with the tolerances from the options.
            var chainer = new ContourChainer(options.ChainToleranceMm, options.CloseToleranceMm, options.DuplicateToleranceMm, options.OvershootToleranceMm);
            var closed = new List<Contour>(ctx.CutClosed);
            var open = new List<Contour>();
            // CutOpen is sorted, so layers are chained in ascending order and pieces on different
            // layers are never joined; each resulting contour gets its layer back.
            foreach (var (layer, segments) in ctx.CutOpen)
            {
                var chained = chainer.Chain(segments);
                closed.AddRange(chained.Closed.Select(c => c.WithLayer(layer)));
                open.AddRange(chained.Open.Select(c => c.WithLayer(layer)));
                // Gap and corner warnings are issued once per layer, so gaps on two layers give
                // two warnings.
                if (chained.GapsClosed > 0)
                    issues.Add(new(ImportSeverity.Warning, L.TI("Automaticky uzavřeno mezer v obrysech: {0} (největší {1:0.###} mm).", chained.GapsClosed, chained.MaxClosedGap)));
                if (chained.CornersRepaired > 0)
                    issues.Add(new(ImportSeverity.Warning, L.TI("Opraveno rohů s přetaženými nebo nedotaženými čarami: {0}.", chained.CornersRepaired)));
            }
            var cutLines = new List<Contour>();
            // An open contour is either kept as a cut line or dropped with a warning giving its
            // length and the gap between its two ends.
            foreach (var c in open)
            {
                if (options.OpenCutLines) { cutLines.Add(c); continue; }
                double gap = (c.End - c.Start).Length;
                issues.Add(new(ImportSeverity.Warning, L.TI("Otevřený obrys (délka {0:0.###} mm, mezera {1:0.###} mm mezi body ({2:0.###}; {3:0.###}) a ({4:0.###}; {5:0.###})) byl vynechán.", c.Length, gap, c.Start.X, c.Start.Y, c.End.X, c.End.Y)));
            }

            // The drawing gets a copy of the closed list, all open contours (including those kept
            // as cut lines) and the marks.
            var drawing = new DrawingContours(closed.ToList(), open, ctx.Marks.ToList());
            var parts = PartBuilder.Build(closed, Path.GetFileNameWithoutExtension(filePath), options, issues, ctx.Marks, cutLines);
            // The generic error is added only when no earlier error already explains why there are
            // no parts.
            if (parts.Count == 0 && !issues.Any(i => i.Severity == ImportSeverity.Error))
                issues.Add(new(ImportSeverity.Error, L.T("Výkres neobsahuje žádný uzavřený obrys použitelný jako díl.")));
            return new DxfImportResult(filePath, parts, issues, L.T("LightBurn – mm"), 1) { Drawing = drawing };
        }
        catch (Exception ex) when (ex is FormatException or GeometryException or OverflowException)
        {
            // FormatException comes from unparsable vertex numbers and OverflowException from
            // index digits too long for an int; issues gathered so far are kept.
            issues.Add(new(ImportSeverity.Error, L.T("Soubor nelze načíst jako projekt LightBurn: {0}", ex.Message)));
            return new DxfImportResult(filePath, Array.Empty<ImportedPart>(), issues, "?", 1);
        }
    }

    /// <summary>
    /// A failure before any parsing: one Error issue, no parts, unknown units.
    /// </summary>
    private static DxfImportResult Failed(string path, string message) =>
        new(path, Array.Empty<ImportedPart>(), [new ImportIssue(ImportSeverity.Error, message)], "?", 1);

    /// <summary>The <c>Value</c> attribute of a child element (<c>&lt;index Value="3"/&gt;</c>).</summary>
    private static string? Value(XElement e, string child) => (string?)e.Element(child)?.Attribute("Value");

    /// <summary>
    /// A missing or unparsable attribute reads as 0, so a Rect without W or an Ellipse without Rx
    /// yields no segments.
    /// </summary>
    private static double Num(XElement e, string name) =>
        double.TryParse((string?)e.Attribute(name), NumberStyles.Float, Inv, out double v) ? v : 0;

    /// <summary>
    /// Holds everything the walk shares: layer settings, the three output lists, counts of ignored
    /// shape types, and the vertex and primitive caches keyed by VertID/PrimID.
    /// </summary>
    private sealed class Context(DxfImportOptions options, List<ImportIssue> issues)
    {
        /// <summary>Cut settings by layer index: type (Cut, Scan, Scan+Cut, Image) and name.</summary>
        public Dictionary<int, (string Type, string Name)> Layers { get; } = [];
        public List<Contour> CutClosed { get; } = [];
        /// <summary>
        /// Loose open segments per layer, kept sorted by layer index for chaining.
        /// </summary>
        public SortedDictionary<int, List<CurveSegment>> CutOpen { get; } = [];
        public List<Contour> Marks { get; } = [];
        private readonly Dictionary<string, int> _ignored = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Vertex>> _vertices = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<(bool Bezier, int From, int To)>> _primitives = new(StringComparer.Ordinal);

        /// <summary>
        /// Recursive; group children inherit the combined transform. Every other shape is filtered
        /// by layer and then converted by type.
        /// </summary>
        public void Shape(XElement shape, Affine2D parent, int depth)
        {
            string type = (string?)shape.Attribute("Type") ?? "";
            // The parent transform is combined with the shape's own XForm; a missing XForm element
            // gives the identity.
            var m = parent * XForm(shape.Element("XForm")?.Value);
            // Nesting deeper than 32 levels is dropped silently, which bounds the recursion.
            if (depth > 32) return;
            if (type == "Group")
            {
                foreach (var child in shape.Element("Children")?.Elements("Shape") ?? [])
                    Shape(child, m, depth + 1);
                return;
            }
            // A missing or unparsable CutIndex means layer 0, and a layer without a cut setting
            // counts as Cut with an empty name.
            int layer = int.TryParse((string?)shape.Attribute("CutIndex"), NumberStyles.Integer, Inv, out int l) ? l : 0;
            var (kind, name) = Layers.TryGetValue(layer, out var setting) ? setting : ("Cut", "");
            // Exclusion compares the whole layer name, ignoring case.
            if (layer >= ToolLayers || options.ExcludeLayers.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                return;
            // Only the exact types Scan and Image make a layer marking by type, so Scan+Cut is cut
            // unless its name contains a marking pattern; empty patterns are skipped.
            bool marking = kind == "Scan" || kind == "Image"
                || options.MarkingLayers.Any(p => !string.IsNullOrEmpty(p) && name.Contains(p, StringComparison.OrdinalIgnoreCase));
            switch (type)
            {
                case "Rect":
                    // Rect and Ellipse are built centred on the origin and are always closed; the
                    // shape's transform places them.
                    Add(Rect(Num(shape, "W"), Num(shape, "H"), Num(shape, "Cr")), true, m, layer, marking);
                    break;
                case "Ellipse":
                    Add(Ellipse(Num(shape, "Rx"), Num(shape, "Ry")), true, m, layer, marking);
                    break;
                case "Path" or "Line":
                    foreach (var (segments, isClosed) in Paths(shape))
                        Add(segments, isClosed, m, layer, marking);
                    break;
                case "Text":
                    Text(shape, m, layer);
                    break;
                default:
                    // Unknown types, an empty type included, are only counted for ReportIgnored.
                    _ignored[type] = _ignored.TryGetValue(type, out int n) ? n + 1 : 1;
                    break;
            }
        }

        /// <summary>
        /// Reports one Info issue listing each ignored type with its count, sorted by type name.
        /// </summary>
        public void ReportIgnored()
        {
            if (_ignored.Count > 0)
                issues.Add(new(ImportSeverity.Info, L.T("Ignorované entity (nejsou řezné obrysy): ") +
                    string.Join(", ", _ignored.OrderBy(k => k.Key).Select(k => $"{k.Key} × {k.Value}")) + "."));
        }

        /// <summary>Adds one sub-path in world millimetres: closed cut contours, open cut pieces or marking.</summary>
        private void Add(List<CurveSegment> local, bool isClosed, Affine2D m, int layer, bool marking)
        {
            var segments = Transformed(local, m);
            if (segments.Count == 0) return;
            // A closed mark is filled when its layer type begins with Scan, which includes
            // Scan+Cut layers made marking by name.
            if (marking)
                Marks.Add(new Contour(segments, isClosed) { Layer = layer, Fill = isClosed && Layers.TryGetValue(layer, out var s) && s.Type.StartsWith("Scan", StringComparison.Ordinal) });
            else if (isClosed)
                CutClosed.Add(new Contour(segments, true) { Layer = layer });
            else
            {
                // Open cut pieces are stored as loose segments of their layer; which of them
                // connect is decided later by the chainer.
                if (!CutOpen.TryGetValue(layer, out var list)) CutOpen[layer] = list = [];
                list.AddRange(segments);
            }
        }

        private List<CurveSegment> Transformed(List<CurveSegment> local, Affine2D m)
        {
            var result = new List<CurveSegment>(local.Count);
            // Under a similarity an arc stays an arc; otherwise it cannot stay circular and is
            // flattened.
            bool similar = m.TryGetSimilarity(out var sim);
            foreach (var s in local)
            {
                if (s is ArcSegment arc && !similar)
                {
                    // Pod zkosením nebo nestejným měřítkem zůstane z oblouku lomená čára.
                    var pts = new List<Point2D> { arc.Start };
                    // The arc is flattened in the shape's own coordinates, and each resulting
                    // point is then mapped.
                    arc.AppendFlattened(pts, options.CurveToleranceMm, true);
                    for (int i = 1; i < pts.Count; i++)
                        AddLine(result, m.Apply(pts[i - 1]), m.Apply(pts[i]));
                }
                else if (s is ArcSegment a)
                    result.Add(a.Transformed(sim));
                else
                    AddLine(result, m.Apply(s.Start), m.Apply(s.End));
            }
            return result;
        }

        private static void AddLine(List<CurveSegment> into, Point2D a, Point2D b)
        {
            // Zero-length lines are dropped; this is what removes Rect's straight sides when the
            // radius reaches half a side.
            if ((b - a).Length > 0) into.Add(new LineSegment(a, b));
        }

        /// <summary>Rectangle centred on the origin, corners rounded by <paramref name="radius"/>.</summary>
        private static List<CurveSegment> Rect(double w, double h, double radius)
        {
            // The radius is clamped to half the shorter side; e.g. W=10, H=4, Cr=3 gives x=5, y=2,
            // r=2, so both short sides have zero length and the result is a stadium.
            double x = w / 2, y = h / 2, r = Math.Clamp(radius, 0, Math.Min(x, y));
            if (w <= 0 || h <= 0) return [];
            if (r <= 0)
                return [.. Contour.Rectangle(-x, -y, w, h).Segments];
            var segs = new List<CurveSegment>();
            // Corner centres run counter-clockwise from the lower right, each quarter arc starting
            // where the previous corner's ends (−90°, 0°, 90°, 180°).
            var corners = new[] { (x - r, -y + r, -Math.PI / 2), (x - r, y - r, 0.0), (-x + r, y - r, Math.PI / 2), (-x + r, -y + r, Math.PI) };
            foreach (var (cx, cy, start) in corners)
            {
                var arc = new ArcSegment(new Point2D(cx, cy), r, start, Math.PI / 2);
                if (segs.Count > 0) AddLine(segs, segs[^1].End, arc.Start);
                segs.Add(arc);
            }
            // The last line closes the loop from the lower-left arc back to the first arc's start.
            AddLine(segs, segs[^1].End, segs[0].Start);
            return segs;
        }

        private List<CurveSegment> Ellipse(double rx, double ry)
        {
            if (rx <= 0 || ry <= 0) return [];
            // Radii equal within a relative 1e-9 give one full-circle arc.
            if (Math.Abs(rx - ry) <= 1e-9 * rx)
                return [new ArcSegment(default, rx, 0, Math.Tau)];
            // Elipsa jako lomená čára s průhybem nejvýš CurveToleranceMm.
            double r = Math.Max(rx, ry), tol = Math.Max(1e-4, options.CurveToleranceMm);
            // A chord over angle θ deviates from radius r by r(1−cos(θ/2)), so θ = 2·acos(1−tol/r)
            // keeps it within tol; e.g. r=50, tol=0.01 gives θ≈0.04 and n=158. At least 16 points
            // are used, and the Max(−1, …) keeps Acos defined when tol exceeds 2r.
            int n = Math.Max(16, (int)Math.Ceiling(Math.Tau / (2 * Math.Acos(Math.Max(-1, 1 - tol / r)))));
            var pts = Enumerable.Range(0, n).Select(i => new Point2D(rx * Math.Cos(Math.Tau * i / n), ry * Math.Sin(Math.Tau * i / n))).ToList();
            // The last point joins back to the first through the modulo, closing the polygon.
            return [.. pts.Select((p, i) => (CurveSegment)new LineSegment(p, pts[(i + 1) % n]))];
        }

        /// <summary>
        /// Sub-paths of a path shape: consecutive primitives that share a vertex form one sub-path, closed when
        /// it ends at its first vertex. A shape without its own lists reuses those of an earlier shape with
        /// the same <c>VertID</c>/<c>PrimID</c>.
        /// </summary>
        private IEnumerable<(List<CurveSegment> Segments, bool Closed)> Paths(XElement shape)
        {
            // Lists found in the shape are cached under any non-empty id; without its own list a
            // shape falls back to the cached one or to an empty list.
            string vertId = (string?)shape.Attribute("VertID") ?? "", primId = (string?)shape.Attribute("PrimID") ?? "";
            var vertices = shape.Element("VertList") is { } vl ? Vertices(vl) : _vertices.GetValueOrDefault(vertId) ?? [];
            var prims = shape.Element("PrimList") is { } pl ? Primitives(pl, vertices.Count) : _primitives.GetValueOrDefault(primId) ?? [];
            if (vertId.Length > 0) _vertices[vertId] = vertices;
            if (primId.Length > 0) _primitives[primId] = prims;

            var current = new List<CurveSegment>();
            int first = -1, last = -1;
            foreach (var (bezier, from, to) in prims)
            {
                // An out-of-range primitive is skipped without breaking the current sub-path.
                if (from < 0 || to < 0 || from >= vertices.Count || to >= vertices.Count) continue;
                // A primitive that does not start where the last one ended starts a new sub-path;
                // e.g. L0 1 L1 2 L2 0 L3 4 gives 0→1→2→0 closed and 3→4 open.
                if (from != last && current.Count > 0)
                {
                    // Closure is judged by vertex index, not by position.
                    yield return (current, last == first);
                    current = [];
                }
                if (current.Count == 0) first = from;
                last = to;
                var (a, b) = (vertices[from], vertices[to]);
                // A Bézier without handles at either end is a straight line; a single missing
                // handle is replaced by its own vertex.
                if (bezier && (a.C0 is not null || b.C1 is not null))
                    current.AddRange(Cubic(a.At, a.C0 ?? a.At, b.C1 ?? b.At, b.At));
                else
                    AddLine(current, a.At, b.At);
            }
            if (current.Count > 0)
                yield return (current, last == first);
        }

        /// <summary>A cubic Bézier: one arc when it is a circular arc within tolerance (as LightBurn writes arcs), else chords.</summary>
        private List<CurveSegment> Cubic(Point2D p0, Point2D p1, Point2D p2, Point2D p3)
        {
            // The tolerance is floored so that a zero option cannot divide by zero in the chord
            // count.
            double tol = Math.Max(1e-6, options.CurveToleranceMm);
            Point2D Bez(double t)
            {
                double u = 1 - t;
                return p0 * (u * u * u) + p1 * (3 * u * u * t) + p2 * (3 * u * t * t) + p3 * (t * t * t);
            }
            // A cubic quarter circle is off the circle by up to 2.7e-4 r: that much is still the arc it stands for.
            if (ArcOf(p0, p1, p2, p3) is { } arc
                && (Math.Abs(arc.SweepAngle) <= Math.PI / 2 + 1e-6 ? Math.Max(tol, 3e-4 * arc.Radius) : tol) is var allowed
                && new[] { 0.25, 0.5, 0.75 }.All(t => Math.Abs((Bez(t) - arc.Center).Length - arc.Radius) <= allowed))
                return [arc];
            // Chord count grows with the square root of the control-polygon length over the
            // tolerance; e.g. a 40 mm hull at 0.01 mm gives ceil(63.2/2)=32 chords, capped at 512.
            double hull = (p1 - p0).Length + (p2 - p1).Length + (p3 - p2).Length;
            int n = Math.Clamp((int)Math.Ceiling(Math.Sqrt(hull / tol) / 2), 1, 512);
            var result = new List<CurveSegment>();
            for (int i = 1; i <= n; i++)
                AddLine(result, Bez((i - 1.0) / n), Bez((double)i / n));
            return result;
        }

        /// <summary>The arc tangent to the Bézier's end handles, through both ends, or <c>null</c>.</summary>
        private static ArcSegment? ArcOf(Point2D p0, Point2D p1, Point2D p2, Point2D p3)
        {
            // A zero-length end handle gives no tangent, so no arc.
            Point2D d0 = p1 - p0, d3 = p3 - p2;
            if (d0.Length < 1e-12 || d3.Length < 1e-12) return null;
            // Centre = crossing of the normals at both ends.
            Point2D n0 = new(-d0.Y, d0.X), n3 = new(-d3.Y, d3.X);
            double cross = n0.X * n3.Y - n0.Y * n3.X;
            // Parallel end normals (a half circle or a straight curve) have no single crossing, so
            // no arc is returned.
            if (Math.Abs(cross) < 1e-12 * n0.Length * n3.Length) return null;
            var w = p3 - p0;
            // Solves p0 + n0·t = p3 + n3·s for t by crossing both sides with n3.
            double t = (w.X * n3.Y - w.Y * n3.X) / cross;
            var c = p0 + n0 * t;
            double r = (p0 - c).Length;
            // Both ends must lie at the same distance from the centre, which only a symmetric
            // Bézier satisfies.
            if (!(r > 0) || Math.Abs((p3 - c).Length - r) > 1e-6 * Math.Max(1, r)) return null;
            double a0 = Math.Atan2(p0.Y - c.Y, p0.X - c.X), a3 = Math.Atan2(p3.Y - c.Y, p3.X - c.X);
            // The sign of the cross product of the start tangent and the start radius gives the
            // turning direction: negative means counter-clockwise.
            bool ccw = d0.X * (p0.Y - c.Y) - d0.Y * (p0.X - c.X) < 0;
            double sweep = a3 - a0;
            // The sweep is moved into (0, 2π] for a counter-clockwise arc or [−2π, 0) for a
            // clockwise one.
            if (ccw && sweep <= 0) sweep += Math.Tau;
            if (!ccw && sweep >= 0) sweep -= Math.Tau;
            return Math.Abs(sweep) < 1e-9 ? null : new ArcSegment(c, r, a0, sweep);
        }

        private void Text(XElement shape, Affine2D m, int layer)
        {
            // Texts always become marks, whatever the layer's type.
            string text = (string?)shape.Attribute("Str") ?? "";
            double height = Num(shape, "H");
            if (text.Trim().Length == 0 || height <= 0) return;
            // The square root of the determinant is the transform's mean linear scale, applied to
            // the height.
            double scale = Math.Sqrt(Math.Abs(m.Determinant)), width = StrokeFont.MeasureWidth(text, height);
            // Ah/Av: 0 vlevo/na účaří, 1 na střed, 2 vpravo/nahoře – Render chce střed textu.
            double ah = Num(shape, "Ah"), av = Num(shape, "Av");
            // Render wants the text centre, so the anchor is shifted by half the measured width
            // and half the height: Ah=0 shifts right, Ah=2 shifts left.
            var centre = new Point2D(ah == 1 ? 0 : ah == 2 ? -width / 2 : width / 2, av == 1 ? 0 : av == 2 ? -height / 2 : height / 2);
            // The atan2 result in radians is converted to degrees for Render.
            double angle = Math.Atan2(m.M21, m.M11) * 180 / Math.PI;
            foreach (var c in StrokeFont.Render(text, m.Apply(centre), height * scale, angle))
                Marks.Add(c.WithLayer(layer));
        }

        /// <summary>
        /// Paths uses C0 as the handle leaving this vertex toward the next one, and C1 as the
        /// handle arriving at it.
        /// </summary>
        private readonly record struct Vertex(Point2D At, Point2D? C0, Point2D? C1);

        /// <summary>
        /// Vertices written as text (<c>V10 20c0x12c0y20c1x1</c>: a handle without its y is absent) or as
        /// elements with x/y (vx/vy) and c0x…c1y attributes.
        /// </summary>
        private static List<Vertex> Vertices(XElement list)
        {
            var result = new List<Vertex>();
            if (list.HasElements)
            {
                foreach (var v in list.Elements())
                {
                    // Takes the first attribute present among the given names; a value that is not
                    // a number throws FormatException, which Import catches.
                    double? A(params string[] names) => names.Select(n => (string?)v.Attribute(n)).FirstOrDefault(s => s != null) is { } s
                        ? double.Parse(s, NumberStyles.Float, Inv) : null;
                    Point2D? P(string x, string y) => A(x) is { } px && A(y) is { } py ? new Point2D(px, py) : null;
                    // A missing coordinate reads as 0, and a handle counts only when both of its
                    // coordinates are present.
                    result.Add(new Vertex(new Point2D(A("x", "vx") ?? 0, A("y", "vy") ?? 0), P("c0x", "c0y"), P("c1x", "c1y")));
                }
                return result;
            }
            // A signed decimal with an optional exponent.
            const string Number = @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?";
            // Each V item starts with x and y separated by whitespace or a comma; e.g. "10
            // 20c0x12c0y20c1x1" gives (10, 20), C0 = (12, 20) and no C1. Items without that head
            // are skipped.
            foreach (var item in list.Value.Split('V', StringSplitOptions.RemoveEmptyEntries))
            {
                var head = Regex.Match(item, $@"^\s*({Number})[\s,]+({Number})");
                if (!head.Success) continue;
                var handles = Regex.Matches(item[head.Length..], $@"c([01])([xy])({Number})")
                    .ToDictionary(h => "c" + h.Groups[1].Value + h.Groups[2].Value, h => double.Parse(h.Groups[3].Value, NumberStyles.Float, Inv));
                Point2D? P(string x, string y) => handles.TryGetValue(x, out double px) && handles.TryGetValue(y, out double py) ? new Point2D(px, py) : null;
                result.Add(new Vertex(new Point2D(double.Parse(head.Groups[1].Value, NumberStyles.Float, Inv), double.Parse(head.Groups[2].Value, NumberStyles.Float, Inv)),
                    P("c0x", "c0y"), P("c1x", "c1y")));
            }
            return result;
        }

        /// <summary>
        /// Primitives as text (<c>L0 1B1 2</c>, or <c>LineClosed</c>/<c>BezierOpen</c>… over all vertices) or as
        /// elements with a type (L/B, 0/1) and p0/p1.
        /// </summary>
        private static List<(bool Bezier, int From, int To)> Primitives(XElement list, int vertexCount)
        {
            var result = new List<(bool, int, int)>();
            if (list.HasElements)
            {
                foreach (var p in list.Elements())
                {
                    // T, then type, then L decides the primitive type; "B" or "1" means Bézier,
                    // and missing indices read as 0.
                    string t = (string?)p.Attribute("T") ?? (string?)p.Attribute("type") ?? "L";
                    result.Add((t is "B" or "1", (int)Num(p, "p0"), (int)Num(p, "p1")));
                }
                return result;
            }
            string text = list.Value.Trim();
            // Shorthand forms link every vertex to the next, and the Closed forms add a closing
            // primitive when there are more than two vertices.
            if (text.StartsWith("Line", StringComparison.Ordinal) || text.StartsWith("Bezier", StringComparison.Ordinal))
            {
                bool bezier = text.StartsWith("Bezier", StringComparison.Ordinal), closed = text.EndsWith("Closed", StringComparison.Ordinal);
                for (int i = 0; i + 1 < vertexCount; i++) result.Add((bezier, i, i + 1));
                if (closed && vertexCount > 2) result.Add((bezier, vertexCount - 1, 0));
                return result;
            }
            // Otherwise each L or B is followed by two whitespace-separated indices; any other
            // character is skipped, and a letter with fewer than two indices is dropped.
            int k = 0;
            while (k < text.Length)
            {
                char type = text[k++];
                if (type is not ('L' or 'B')) continue;
                var numbers = new List<int>();
                while (numbers.Count < 2)
                {
                    while (k < text.Length && char.IsWhiteSpace(text[k])) k++;
                    int start = k;
                    while (k < text.Length && char.IsDigit(text[k])) k++;
                    if (k == start) break;
                    numbers.Add(int.Parse(text[start..k], Inv));
                }
                if (numbers.Count == 2) result.Add((type == 'B', numbers[0], numbers[1]));
            }
            return result;
        }

        /// <summary>XForm „a b c d e f": x' = a·x + c·y + e, y' = b·x + d·y + f.</summary>
        private static Affine2D XForm(string? text)
        {
            // Anything but exactly six numbers, a missing XForm included, gives the identity.
            var n = SvgImporter.Numbers(text);
            return n.Count == 6 ? new Affine2D(n[0], n[2], n[1], n[3], n[4], n[5]) : Affine2D.Identity;
        }
    }
}
