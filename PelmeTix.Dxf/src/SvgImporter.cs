/*
 * Converts an SVG drawing, plain or gzip-compressed, into the same import result the DXF side
 * produces. The root's viewBox, width and height give a millimetre transform with Y pointing up.
 * Walking the element tree fills a shared Context, which files each segment or contour into cut,
 * fill or marking buckets keyed by layer. Path data is read by Scanner and built by PathBuilder,
 * which flushes each subpath through Emit back into that Context. Import then chains loose
 * segments per layer, moves fill-only and nested layers to engraving, and passes the remaining
 * closed contours to PartBuilder.
 */
using System.Globalization;
using System.Xml;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Localization;
using System.Buffers;
using System.IO.Compression;
using System.Xml.Linq;

namespace PelmeTix.Dxf;

/// <summary>
/// Import SVG souboru – pro vektory exportované z Inkscape/Illustratoru (laserové DXF to neumí, takže se živě posílají jako SVG).
/// </summary>
/// <remarks>
/// Geometrie se převádí na křivky (oblouky zůstávají oblouky) a do milimetrů s Y nahoru – stejných jednotek, které používá DXF import,
/// takže zbytek pipeline (<see cref="ContourChainer"/>, <see cref="PartBuilder"/>, grafické rozhraní) je beze změny. Text se z fontů
/// neřeže – převádí se na čárové obrysy <see cref="StrokeFont"/>, které zůstávají ve vrstvě sady.
/// </remarks>
public static partial class SvgImporter
{
    private const int MaxDepth = 32;

    /// <summary>Milimetry v jednom SVG „pixelu" – definice SVG je 96 pixelů na palec, což neplatí jen pro definici.</summary>
    public const double MillimetersPerPixel = 25.4 / 96.0;

    /// <summary>
    /// DecideLayers skips its nesting analysis when there are more closed contours than this. The
    /// containment search compares each contour with every larger one, so its cost can approach n²
    /// on large drawings.
    /// </summary>
    private const int MaxLayerAnalysis = 20_000;

    /// <summary>
    /// Only the extension is checked, case-insensitively: "Part.SVGZ" qualifies and the file
    /// content is never inspected. Import uses the same ".svgz" test to decide whether to
    /// decompress.
    /// </summary>
    public static bool IsSvg(string filePath) =>
        filePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ||
        filePath.EndsWith(".svgz", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entry point for a file path. A missing file or an I/O, permission or gzip-format error
    /// becomes a Failed result rather than an exception. The file name without extension becomes
    /// the part base name.
    /// </summary>
    public static DxfImportResult Import(string filePath, DxfImportOptions? options = null)
    {
        options ??= DxfImportOptions.Default;
        try
        {
            if (!File.Exists(filePath))
                return Failed(filePath, L.T("Soubor neexistuje: {0}", filePath));
            using var file = File.OpenRead(filePath);
            Stream stream = file;
            // A .svgz file is wrapped in a decompressing GZipStream. Corrupt gzip data surfaces as
            // InvalidDataException during reading, which the inner Import catches as well.
            if (filePath.EndsWith(".svgz", StringComparison.OrdinalIgnoreCase))
                stream = new GZipStream(file, CompressionMode.Decompress);
            // Disposing the outer stream also disposes the gzip wrapper. The using on the
            // FileStream covers the case where no wrapper was created.
            using (stream)
                return Import(stream, Path.GetFileNameWithoutExtension(filePath), options, filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Failed(filePath, L.T("Soubor nelze načíst jako SVG: {0}", ex.Message));
        }
    }

    /// <summary>
    /// Stream overload: the part name doubles as the reported file path, because a bare stream has
    /// none.
    /// </summary>
    public static DxfImportResult Import(Stream stream, string partName, DxfImportOptions? options = null)
        => Import(stream, partName, options ?? DxfImportOptions.Default, partName);

    /// <summary>
    /// Parsing errors are returned as Failed before any geometry work. Every later stage shares the
    /// issues list, so warnings from transform, walk, chaining and part building all end up in the
    /// one result.
    /// </summary>
    private static DxfImportResult Import(Stream stream, string baseName, DxfImportOptions options, string filePath)
    {
        XDocument doc;
        bool illustrator;
        try
        {
            // Bez XmlResolver – SVG, které nepochází od tého, kdo ho prohlíží, nesmí číst místní soubory ani z nich načítat DTD.
            string xml;
            // leaveOpen keeps the caller's stream alive, because disposal belongs to whoever
            // opened it. BOM detection lets UTF-16 files load even though UTF-8 is the default.
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true))
                xml = reader.ReadToEnd();
            // Only the first 8192 characters are searched for the Illustrator markers, which keeps
            // the check cheap on large files. A marker placed later in the file does not switch
            // RootTransform to the point-based scale.
            string head = xml.Length > 8192 ? xml[..8192] : xml;
            illustrator = head.Contains("Adobe Illustrator", StringComparison.OrdinalIgnoreCase) ||
                          head.Contains("enable-background", StringComparison.OrdinalIgnoreCase);
            // DtdProcessing.Ignore with a null resolver means external entities and DTDs are never
            // fetched. Comments are dropped so they do not show up as nodes during the walk.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
            };
            using var xmlReader = XmlReader.Create(new StringReader(xml), settings);
            doc = XDocument.Load(xmlReader);
        }
        catch (Exception ex) when (ex is XmlException or IOException or InvalidDataException)
        {
            return Failed(filePath, L.T("Soubor nelze načíst jako SVG: {0}", ex.Message));
        }

        var issues = new List<ImportIssue>();
        try
        {
            var root = doc.Root;
            // The check uses the local name only, so an <svg> root in any namespace prefix is
            // accepted.
            if (root == null || root.Name.LocalName != "svg")
                return Failed(filePath, L.T("Soubor nelze načíst jako SVG: {0}", L.T("chybí kořenový prvek svg")));

            // The transform maps SVG user units to millimetres with Y up. unitsPerPixel is the X
            // factor and is stored in the result as its scale.
            var (transform, source, unitsPerPixel) = RootTransform(root, options, issues, illustrator);

            var ctx = new Context(options, issues, doc);
            // The walk starts with marking off, at depth 0 and with rendering on. Its output lands
            // only in ctx's buckets, which the steps below read.
            Walk(root, transform, false, 0, ctx, render: true);
            ctx.ReportIgnored();

            // Obrysy – tolerance se bere jako jediná maximální mezera: jednu mezeru zalepí slevením koncových tečen
            // (bezešvé sdružování, díly se netrhají), jinak obvyklá šablona, druhou pouhý návrh k opravě.
            var chainer = new ContourChainer(options.ChainToleranceMm, options.CloseToleranceMm, options.DuplicateToleranceMm, options.OvershootToleranceMm);
            // ChainLayers keeps each layer's segments apart, so a gap is never bridged between two
            // different layers inside the first pass.
            ContourChainer.Result chainedCut = ChainLayers(chainer, ctx.CutOpen);
            if (chainedCut.DuplicatesRemoved > 0)
                issues.Add(new(ImportSeverity.Info, L.T("Odstraněno duplicitních nebo nulových úseků: {0}.", chainedCut.DuplicatesRemoved)));
            if (chainedCut.GapsClosed > 0)
                issues.Add(new(ImportSeverity.Warning, L.TI("Automaticky uzavřeno mezer v obrysech: {0} (největší {1:0.###} mm).", chainedCut.GapsClosed, chainedCut.MaxClosedGap)));
            if (chainedCut.CornersRepaired > 0)
                issues.Add(new(ImportSeverity.Warning, L.TI("Opraveno rohů s přetaženými nebo nedotaženými čarami: {0}.", chainedCut.CornersRepaired)));
            if (chainedCut.BranchPoints > 0)
                issues.Add(new(ImportSeverity.Warning, L.T("Výkres obsahuje {0} bodů, kde se stýkají víc než 2 úseky – obrysy mohou být spojeny nejednoznačně.", chainedCut.BranchPoints)));

            // Contours that arrived already closed from the walk are combined with those the
            // chainer closed. Any later layer decision treats both kinds alike.
            var closed = new List<Contour>(ctx.CutClosed);
            closed.AddRange(chainedCut.Closed);
            var fills = new List<Contour>(ctx.FillClosed);
            var openFills = new List<Contour>();
            // Fill-only open segments are chained only when there are any, and they get no issue
            // messages of their own. Their leftovers stay separate as openFills.
            if (ctx.FillOpen.Count > 0)
            {
                ContourChainer.Result chainedFill = ChainLayers(chainer, ctx.FillOpen);
                fills.AddRange(chainedFill.Closed);
                openFills.AddRange(chainedFill.Open);
            }

            // Vrstva, v níž je všechno čára (bez jediného výplňového obrysu), musí jít řezat celá – tak ji učí
            // každý program pro řezání. Jen vrstvy s plochami nebo texty bez čáry zůstávají gravírovací.
            var strokeLayers = new HashSet<int>(closed.Select(c => c.Layer).Concat(chainedCut.Open.Select(c => c.Layer)).Where(l => l >= 0));
            if (strokeLayers.Count > 0)
            {
                // A fill on a layer that also carries stroked geometry becomes cut geometry.
                // Example: a filled square on layer 3 next to a stroked circle on layer 3 is cut
                // with it, while a filled square on layer 7 with no strokes stays a fill.
                closed.AddRange(fills.Where(c => strokeLayers.Contains(c.Layer)));
                fills.RemoveAll(c => strokeLayers.Contains(c.Layer));
                chainedCut = chainedCut with { Open = [.. chainedCut.Open, .. openFills.Where(c => strokeLayers.Contains(c.Layer))] };
                openFills.RemoveAll(c => strokeLayers.Contains(c.Layer));
            }

            // Výkres z plošek bez jediné čáry (typický export CAD z laserové DXF): jeden typ obrysů je deska, druhý
            // výřezy, takže pokud deska existuje a ostatní plošky leží v její ploše, je deska dílem a výřezy se
            // na ní gravírují – přesně tak, jak defaultní pravidlo nakládá s plnými obrysy uvnitř jiných.
            var markAllFilled = false;
            // This applies only when there is no stroked geometry at all, whether closed,
            // chained-open or raw open, and at least two fills exist.
            if (closed.Count == 0 && chainedCut.Open.Count == 0 && ctx.CutOpen.Count == 0 && fills.Count >= 2)
            {
                // The plate is the fill with the largest flattened shoelace area, not the largest
                // bounding box.
                Contour plate = fills.OrderByDescending(PolyArea).First();
                var pb = plate.Bounds;
                // Each other fill must lie on a different layer from the plate and fit inside its
                // bounding box with 0.1 mm slack. One fill on the plate's own layer, or one
                // sticking out by more than 0.1 mm, cancels the rule.
                bool fitsOnPlate = fills.All(c => c == plate || (c.Layer != plate.Layer &&
                    c.Bounds.MinX >= pb.MinX - 0.1 && c.Bounds.MinY >= pb.MinY - 0.1 &&
                    c.Bounds.MaxX <= pb.MaxX + 0.1 && c.Bounds.MaxY <= pb.MaxY + 0.1));
                if (fitsOnPlate)
                {
                    closed.Add(plate);
                    fills.Remove(plate);
                    markAllFilled = true;
                    // The count covers the fills and open fills that remain after the plate has
                    // been moved to closed.
                    issues.Add(new(ImportSeverity.Info, L.T("Kresba z výplní: největší plocha je díl, ostatní plochy ({0}) se na něm gravírují.", fills.Count + openFills.Count)));
                }
            }

            // The second return value is true only when fills exist, stroked cut geometry (or the
            // plate rule) is present, and some closed contour lies on a layer that stays cut.
            var (engraved, strokedCut) = DecideLayers(closed, fills.Count + openFills.Count > 0,
                ctx.StrokedCut || markAllFilled, options, issues, [.. fills, .. openFills]);

            // Obrysy značkové vrstvy a popisky se nikdy neřežou – ani ta vrstva, kde jsou značky obrysy z nástroje
            // file na laserové DXF (ctx.Marking je za ní zapnuté, i když je ještě vymezená podle jména).
            var marks = new List<Contour>(ctx.MarkClosed);
            if (fills.Count + openFills.Count > 0)
            {
                // With stroked cut geometry present, the remaining fills become engraving marks
                // flagged as filled. Without it, fills are treated as cut shapes like the strokes
                // would be.
                if (strokedCut)
                {
                    marks.AddRange(fills.Select(c => c.WithFill(true)));  // plocha bez čáry patří k výkresu, který se jen gravíruje
                    marks.AddRange(openFills);
                    issues.Add(new(ImportSeverity.Info, L.T("Plochy jen s výplní (bez čáry) se gravírují: {0}.", fills.Count + openFills.Count)));
                }
                else
                {
                    // V ostatních programech plocha bez čáry také znamená řezaný tvar.
                    closed.AddRange(fills);
                    // Open fill chains join the open cut chains, so the loop below reports them as
                    // skipped or routes them to marks.
                    chainedCut = chainedCut with { Open = [.. chainedCut.Open, .. openFills] };
                }
            }
            // Closed contours on engraved layers move to marks before parts are built, so
            // PartBuilder never sees them.
            marks.AddRange(closed.Where(c => engraved.Contains(c.Layer)));
            closed.RemoveAll(c => engraved.Contains(c.Layer));
            var cut = new List<Contour>();
            // Each open chain on an engraved layer becomes a mark. Any other open chain is kept in
            // the drawing as a cut outline but produces a warning, because it cannot become a
            // part.
            foreach (Contour c in chainedCut.Open)
            {
                if (engraved.Contains(c.Layer))
                    marks.Add(c);
                else
                {
                    cut.Add(c);
                    // gap is the straight distance between the chain's two free ends. Example: a
                    // chain from (0; 0) to (3; 4) reports a gap of 5 mm.
                    double gap = (c.End - c.Start).Length;
                    issues.Add(new(ImportSeverity.Warning, L.TI("Otevřený obrys (délka {0:0.###} mm, mezera {1:0.###} mm mezi body ({2:0.###}; {3:0.###}) a ({4:0.###}; {5:0.###})) byl vynechán.", c.Length, gap, c.Start.X, c.Start.Y, c.End.X, c.End.Y)));
                }
            }

            // Obrysy značkové vrstvy se za dílce nepovažují – zůstanou jen v podkladové vrstvě sady.
            if (ctx.MarkOpen.Count > 0)
            {
                // Marking segments get zero close and overshoot tolerance, so only segments that
                // really touch are joined. Gaps in engraving are neither closed nor repaired and
                // produce no issues.
                ContourChainer.Result chainedMark = ChainLayers(new ContourChainer(options.ChainToleranceMm, 0, options.DuplicateToleranceMm, 0), ctx.MarkOpen);
                marks.AddRange(chainedMark.Closed);
                marks.AddRange(chainedMark.Open);
            }
            // Text outlines from StrokeFont are appended last and never take part in chaining or
            // layer decisions.
            marks.AddRange(ctx.MarkTexts);

            // The drawing gets copies of the closed and marks lists, so PartBuilder's use of the
            // originals does not change what the drawing view shows.
            var drawing = new DrawingContours(closed.ToList(), cut, marks.ToList());

            var parts = PartBuilder.Build(closed, baseName, options, issues, marks);
            // A generic error is added only when no part came out and no earlier stage has already
            // reported an error, so the user sees the specific cause first.
            if (parts.Count == 0 && !issues.Any(i => i.Severity == ImportSeverity.Error))
                issues.Add(new(ImportSeverity.Error, L.T("Výkres neobsahuje žádný uzavřený obrys použitelný jako díl.")));

            return new(filePath, parts, issues, source, unitsPerPixel) { Drawing = drawing };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            issues.Add(new(ImportSeverity.Error, L.T("Neočekávaná chyba při zpracování výkresu: {0}", ex.Message)));
            return new DxfImportResult(filePath, Array.Empty<ImportedPart>(), issues, UnitsDescription: "?", ScaleToMillimeters: 1);
        }

        // Shoelace formula over the outline flattened at 0.1 mm. Example: a square with corners
        // (0,0), (10,0), (10,10), (0,10) sums to 200, giving an area of 100.
        static double PolyArea(Contour c)
        {
            var poly = c.Flatten(tolerance: 0.1);
            double area = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                area += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
            return Math.Abs(area) / 2;
        }
    }

    /// <summary>
    /// Failure results carry no parts, a single error issue, "?" as unit text and a scale of 1.
    /// </summary>
    private static DxfImportResult Failed(string path, string message) =>
        new(path, Array.Empty<ImportedPart>(), [new ImportIssue(ImportSeverity.Error, message)], UnitsDescription: "?", ScaleToMillimeters: 1);

    /// <summary>
    /// Rozhodne, které plochy se nebudou řezat, ale gravírovat: obrys uvnitř jiného obrysu té samé vrstvy, která je zase
    /// uvnitř jiného obrysu (typicky kresba v plném obdélníku na fólii). Samostatně ležícím plochám s továrním řezem se
    /// nedotkne nikdy. Poté se budou řezat jen plochy, které stojí za to (<see cref="ContourChainer.SignificantArea"/>) –
    /// drobné čtverečky a pod nimi ležící „rámeček" kresby by jinak ze stolu nevypadly.
    /// </summary>
    private static (HashSet<int> Engraved, bool StrokedCut) DecideLayers(
        List<Contour> closed, bool hasFill, bool strokedCut, DxfImportOptions options, List<ImportIssue> issues,
        IReadOnlyList<Contour>? fills = null)
    {
        // Engraved layers are found only when at least two distinct layers exist, with -1 counting
        // as one, and only under the contour limit. Otherwise the set stays empty and everything
        // is cut.
        var engraved = new HashSet<int>();
        var layers = closed.Select(c => c.Layer).Distinct().ToList();
        if (layers.Count >= 2 && closed.Count <= MaxLayerAnalysis)
        {
            // Polygons flattened at 0.1 mm serve only the point-in-polygon tests. The size order
            // uses bounding-box areas, which are cheaper and good enough for ranking.
            var polys = closed.Select(c => c.Flatten(tolerance: 0.1)).ToList();
            var boxes = closed.Select(c => c.Bounds).ToList();
            var area = boxes.Select(b => (b.MaxX - b.MinX) * (b.MaxY - b.MinY)).ToList();
            // Contours are visited from the largest box to the smallest, so every possible parent
            // is placed before its children.
            var order = Enumerable.Range(0, closed.Count).OrderByDescending(k => area[k]).ToList();
            var parent = new int[closed.Count];
            Array.Fill(parent, -1);
            var children = new List<int>[closed.Count];

            // Rodič obrysu je nejmenší plochý obrys, v němž leží: bere se od největších k menším, díky tomu se při každé
            // hledané ploše ptáme jen těch, které se jí vejdou – O(n · rodič) místo O(n²).
            bool Contains(int inner, int outer)
            {
                // A contour can only be inside one with a strictly larger box area. Degenerate
                // outer polygons with fewer than 3 points are rejected. After a box-in-box check,
                // only the inner contour's first flattened point is tested against the outer
                // polygon.
                if (inner == outer || area[outer] <= area[inner] ||
                    polys[outer].Count < 3 || polys[inner].Count == 0)
                    return false;
                var o = boxes[outer];
                var i = boxes[inner];
                if (i.MinX < o.MinX || i.MinY < o.MinY || i.MaxX > o.MaxX || i.MaxY > o.MaxY)
                    return false;
                return PointInPolygon(polys[outer], polys[inner][0]);
            }

            for (int oi = 0; oi < order.Count; oi++)
            {
                int k = order[oi];
                // The search walks back from the next-larger contour toward the largest and stops
                // at the first container. That is usually the tightest one, which makes it the
                // parent.
                for (int pi = oi - 1; pi >= 0; pi--)
                {
                    if (Contains(k, order[pi]))
                    {
                        parent[k] = order[pi];
                        (children[order[pi]] ??= []).Add(k);
                        break;
                    }
                }
            }
            // cutLayers holds every layer that has at least one top-level contour with no parent.
            // Those layers are never engraved.
            var cutLayers = new HashSet<int>(
                Enumerable.Range(0, closed.Count).Where(k => parent[k] < 0).Select(k => closed[k].Layer));
            // Candidate layers are named layers whose contours all sit inside something. Layer -1
            // is never a candidate.
            bool Cut(int l) => l >= 0 && !cutLayers.Contains(l); // vrstva bez názvu může být jen jedna, ta se počítá zvlášť

            foreach (int layer in layers.Where(Cut))
            {
                // Uvnitř obrysu se díl už nemůže nacházet, pokud má opačný směr a na stejné vrstvě nese vlastní řezané
                // obrysy – to by dala LIFO pravidla do hry (otvor v otvoru) a „otevřený“ kotouč by se gravíroval.
                bool hole = Enumerable.Range(0, closed.Count).Any(k =>
                    closed[k].Layer == layer && children[k] is { } c &&
                    c.Any(i => !cutLayers.Contains(closed[i].Layer)));
                // Plná výplňová plocha nemusí ležet v žádném obrysu vlastní řezané vrstvy (pokrývá celou fólii),
                // přesto je to gravírovaný podklad, nikdy deska.
                if (!hole && fills != null && fills.Count > 0)
                    hole = Enumerable.Range(0, closed.Count).Any(k =>
                        closed[k].Layer == layer && polys[k].Count >= 3 &&
                        fills.Any(f =>
                        {
                            // The second test engraves a layer if a fill's box fits inside one of
                            // the layer's contour boxes and the fill's start point is inside that
                            // contour's polygon.
                            if (f.Segments.Count == 0) return false;
                            var fb = f.Bounds;
                            var cb = boxes[k];
                            return fb.MinX >= cb.MinX && fb.MinY >= cb.MinY && fb.MaxX <= cb.MaxX && fb.MaxY <= cb.MaxY &&
                                   PointInPolygon(polys[k], f.Start);
                        }));
                if (hole)
                    engraved.Add(layer);
            }
            // Once any layer is engraved, one info line per layer in ascending order says whether
            // it is cut or engraved. Layer 5 shows as "C05" and layer -1 as "?".
            if (engraved.Count > 0)
                foreach (int layer in layers.Order())
                {
                    int n = closed.Count(c => c.Layer == layer);
                    string name = layer >= 0 ? $"C{layer:00}" : "?";
                    issues.Add(new(ImportSeverity.Info, engraved.Contains(layer)
                        ? L.T("Vrstva {0} ({1} obrysů) leží uvnitř dílů a obklopuje další kresbu – gravíruje se.", name, n)
                        : L.T("Vrstva {0} ({1} obrysů) se řeže.", name, n)));
                }
        }
        bool markAllFilled = hasFill && strokedCut && closed.Any(c => !engraved.Contains(c.Layer));
        return (engraved, markAllFilled);
    }

    /// <summary>
    /// Even-odd ray casting: a horizontal ray from p toward +X is tested against each edge, and
    /// inside flips at every crossing. Example: for square (0,0)-(10,10) and p = (5,5), only the
    /// right edge at x = 10 is crossed, so the result is true.
    /// </summary>
    private static bool PointInPolygon(List<Point2D> poly, Point2D p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            // The half-open test (a.Y > p.Y) != (b.Y > p.Y) skips horizontal edges and counts a
            // vertex shared by two edges once, so it also guards the division against a zero
            // denominator.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Holds loose segments grouped by layer number, where -1 is the unnamed layer. Count sums over
    /// all layers.
    /// </summary>
    private sealed class LayeredSegments
    {
        public Dictionary<int, List<CurveSegment>> ByLayer { get; } = [];
        public int Count => ByLayer.Values.Sum(l => l.Count);

        /// <summary>
        /// Lists are created on first request, so For never returns null. A layer asked for but
        /// never filled stays as an empty list, which ChainLayers filters out.
        /// </summary>
        public List<CurveSegment> For(int layer)
        {
            if (!ByLayer.TryGetValue(layer, out var list))
                ByLayer[layer] = list = [];
            return list;
        }

        /// <summary>
        /// Appends the other holder's segments layer by layer into this one's lists, creating any
        /// that are missing.
        /// </summary>
        public void AddRange(LayeredSegments other)
        {
            foreach (var (layer, list) in other.ByLayer)
                For(layer).AddRange(list);
        }
    }

    /// <summary>Obrysy pod daným názvem vrstvy; vrstva bez názvu není „0", ale vlastní vrstva (-1).</summary>
    private readonly struct ContourSink(List<Contour> target, int layer)
    {
        /// <summary>
        /// Every contour added through the sink is stamped with the sink's layer, whatever layer it
        /// carried before.
        /// </summary>
        public void Add(Contour contour) => target.Add(contour.WithLayer(layer));
    }

    /// <summary>
    /// With zero or one non-empty layer, a single chain call is made and its results are stamped
    /// with that layer, or -1 when there are none. With more layers, each is chained alone, and
    /// their leftover open segments are pooled into one more cross-layer pass.
    /// </summary>
    private static ContourChainer.Result ChainLayers(ContourChainer chainer, LayeredSegments segments)
    {
        // Každá vrstva se skládá zvlášť – segmenty jiných vrstev jsou od sebe per definitionem nespojené.
        var groups = segments.ByLayer.Where(g => g.Value.Count > 0).ToList();
        if (groups.Count <= 1)
        {
            var single = chainer.Chain(groups.Count == 0 ? [] : groups[0].Value);
            int layer = groups.Count == 0 ? -1 : groups[0].Key;
            return single with { Closed = single.Closed.Select(c => c.WithLayer(layer)).ToList(), Open = single.Open.Select(c => c.WithLayer(layer)).ToList() };
        }
        // Counters from the per-layer passes are summed. The pooled pass below adds only gaps, the
        // maximum gap and repaired corners, so duplicates and branch points come from the
        // per-layer passes alone.
        var closed = new List<Contour>();
        var open = new List<CurveSegment>();
        int duplicates = 0, gaps = 0, branches = 0, repaired = 0;
        double maxGap = 0;
        foreach (var (layer, list) in groups)
        {
            var r = chainer.Chain(list);
            closed.AddRange(r.Closed.Select(c => c.WithLayer(layer)));
            // Open chains are broken back into segments so the pooled pass can join pieces that
            // only meet across a layer boundary.
            foreach (var c in r.Open)
                open.AddRange(c.Segments); // segmenty se sloučí jednou celkovou snahou níže, přes vrstvy
            duplicates += r.DuplicatesRemoved;
            gaps += r.GapsClosed;
            maxGap = Math.Max(maxGap, r.MaxClosedGap);
            branches += r.BranchPoints;
            repaired += r.CornersRepaired;
        }
        var openChains = new List<Contour>();
        // Closed and open contours from the pooled pass are not stamped with a layer here.
        if (open.Count > 0)
        {
            var r = chainer.Chain(open);
            closed.AddRange(r.Closed);
            openChains.AddRange(r.Open);
            gaps += r.GapsClosed;
            maxGap = Math.Max(maxGap, r.MaxClosedGap);
            repaired += r.CornersRepaired;
        }
        return new(closed, openChains, duplicates, gaps, maxGap, branches, repaired);
    }

    /// <summary>
    /// Chooses one millimetre factor per axis, in priority order: units given in the options, then
    /// Illustrator points, then the width/height to viewBox ratio, then 96 px per inch. It then
    /// builds the flip that moves the viewBox top edge to Y = 0 with Y growing upward.
    /// </summary>
    private static (Affine2D Transform, string Source, double UnitsPerPixel) RootTransform(XElement root, DxfImportOptions options, List<ImportIssue> issues, bool illustrator)
    {
        var viewBox = ParseViewBox(Attr(root, "viewBox"));
        var widthMm = LengthMm(Attr(root, "width"));
        var heightMm = LengthMm(Attr(root, "height"));

        double toMmX, toMmY;
        string source;
        if (options.Units != DrawingUnits.Auto)
        {
            // Explicit units treat one SVG user unit as one unit of that kind, and the viewBox is
            // ignored for scale. Example: Inches gives 25.4 mm per user unit.
            double k = options.Units switch { DrawingUnits.Centimeters => 10d, DrawingUnits.Meters => 1000d, DrawingUnits.Inches => 25.4, DrawingUnits.Feet => 304.8, _ => 1d };
            toMmX = toMmY = k;
            source = L.T("SVG – jednotky zadány ({0} na jednotku)", UnitName(options.Units));
        }
        else if (illustrator && !AbsoluteUnit(Attr(root, "width")))
        {
            // Illustrator píše width v bodech (1/72 palce) a zároveň bez viewBox – jeho definice je tedy přesně ta vlastní.
            toMmX = toMmY = 25.4 / 72;
            // When the viewBox width differs from the numeric width, the factor is rescaled.
            // Example: width "1224" with viewBox width 612 gives 1224·25.4/72/612, about 0.7056 mm
            // per unit, twice the plain point size.
            if (viewBox != null && viewBox.Value.Width > 0 &&
                LengthNumber(Attr(root, "width")) is { } artboard)
                toMmX = toMmY = artboard * 25.4 / 72 / viewBox.Value.Width;
            source = L.T("SVG z Adobe Illustratoru – 72 bodů na palec");
        }
        else if (viewBox != null && widthMm.HasValue && viewBox.Value.Width > 0)
        {
            // Example: width="210mm" with viewBox width 210 gives 1 mm per unit. Height is used
            // only when it parses and the viewBox height is positive; otherwise Y takes the X
            // factor.
            toMmX = widthMm.Value / viewBox.Value.Width;
            toMmY = heightMm.HasValue && viewBox.Value.Height > 0 ? heightMm.Value / viewBox.Value.Height : toMmX;
            // Unequal factors collapse to the smaller one, which keeps shapes undistorted.
            // Example: 210/210 = 1 and 297/300 = 0.99 both become 0.99.
            if (Math.Abs(toMmX - toMmY) > 1e-9 * Math.Max(toMmX, toMmY))
                toMmX = toMmY = Math.Min(toMmX, toMmY);   // škálu nikdy nenatahuji
            source = L.TI("SVG – {0:0.####} mm na jednotku (width/height a viewBox)", toMmX);
        }
        else
        {
            // The info issue is raised only when both viewBox and an absolute width are missing. A
            // viewBox without width, or a width without viewBox, silently falls back to 96 px per
            // inch.
            toMmX = toMmY = MillimetersPerPixel;
            source = L.T("SVG – 96 px na palec (bez rozměrů v mm)");
            if (viewBox == null && !widthMm.HasValue)
                issues.Add(new(ImportSeverity.Info, L.T("SVG nemá rozměry ani viewBox – předpokládá se 96 px na palec. Případně zadejte jednotky importu.")));
        }

        // The variable named maxY actually holds the viewBox MinY, the top edge in SVG
        // coordinates.
        double minX = viewBox?.MinX ?? 0, maxY = viewBox?.MinY ?? 0;
        // Výška sloužila jen k jejímu zrcadlení: y' = maxY·k − Y·k je totéž zrcadlení kolem osy YA = (maxY − height)·k.
        var transform = new Affine2D(toMmX, 0, 0, -toMmY, -toMmX * minX, toMmY * maxY);
        return (transform, source, toMmX);
    }

    /// <summary>
    /// Short unit names for the source text. Millimetres and anything unknown print as "mm".
    /// </summary>
    private static string UnitName(DrawingUnits u) => u switch
    {
        DrawingUnits.Centimeters => "cm",
        DrawingUnits.Meters => "m",
        DrawingUnits.Inches => L.T("palce"),
        DrawingUnits.Feet => L.T("stopy"),
        _ => "mm",
    };

    /// <summary>
    /// Returns null unless there are exactly four numbers and width and height are positive.
    /// Example: "0 0 100" and "0 0 -5 5" both give null.
    /// </summary>
    private static (double MinX, double MinY, double Width, double Height)? ParseViewBox(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = Numbers(s);
        if (parts.Count != 4 || parts[2] <= 0 || parts[3] <= 0) return null;
        return (parts[0], parts[1], parts[2], parts[3]);
    }

    /// <summary>
    /// True only for a trailing mm, cm, in, pt or pc after trimming and lowercasing. "612pt" is
    /// true, while "612", "612px" and "100%" are false, and those false cases send Illustrator
    /// files to the point-based scale.
    /// </summary>
    private static bool AbsoluteUnit(string? s) =>
        !string.IsNullOrWhiteSpace(s) && s.Trim().ToLowerInvariant() is var v &&
        (v.EndsWith("mm") || v.EndsWith("cm") || v.EndsWith("in") || v.EndsWith("pt") || v.EndsWith("pc"));

    /// <summary>
    /// Returns the positive number with any trailing letters removed. Example: "612pt" gives 612
    /// and "100%" gives null.
    /// </summary>
    private static double? LengthNumber(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Trim().EndsWith('%')) return null;
        s = s.Trim();
        int n = s.Length;
        while (n > 0 && char.IsLetter(s[n - 1])) n--;
        return double.TryParse(s[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : null;
    }

    /// <summary>Délka ve spěcích SVG v milimetrech. Procenta (a většinu dalších relativních jednotek) neumí vyřešit samo.</summary>
    internal static double? LengthMm(string? s)
    {
        // Example: "8.5in" gives 215.9, "100" gives about 26.458, and "2em" gives null because em
        // is not in the table.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.EndsWith('%')) return null;
        int n = s.Length;
        while (n > 0 && char.IsLetter(s[n - 1])) n--;
        // The unit is whatever letters follow the last non-letter, so "10 mm" leaves "10 " as the
        // number part. Invariant float parsing tolerates that leading and trailing whitespace.
        string unit = s[n..].ToLowerInvariant();
        if (!double.TryParse(s[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0) return null;
        return unit switch
        {
            "mm" => v,
            "cm" => v * 10,
            "m" => v * 1000,
            "in" => v * 25.4,
            "pt" => v * 25.4 / 72,
            "pc" => v * 25.4 / 6,
            "px" or "" => v * MillimetersPerPixel,
            _ => null,
        };
    }

    /// <summary>Maluje se jen atribut „fill" a stejnojmenná vlastnost ve stylu – to je vrstvení „plocha v ploše” (rámeček kresby), ne styl obrysu, nejde-li o styl čáry.</summary>
    private static string? Paint(XElement e, string property)
    {
        // A matching style declaration takes priority over the attribute. When the property is
        // declared twice, the last one wins.
        string? value = null;
        var style = Attr(e, "style");
        if (style != null)
            foreach (var decl in style.Split(';'))
            {
                int c = decl.IndexOf(':');
                if (c > 0 && decl[..c].Trim() == property)
                    value = decl[(c + 1)..].Trim();
            }
        // The attribute is consulted only when the style has no declaration for the property.
        value ??= Attr(e, property)?.Trim();
        // "inherit" and a missing value both give null. Everything else is lowercased, so
        // "#FF0000" and "#ff0000" compare equal afterwards.
        return value is null or "inherit" ? null : value.ToLowerInvariant();
    }

    /// <summary>
    /// Expands a &lt;use&gt; reference: the xlink:href is read first, then a plain href, and only
    /// same-document "#id" targets found in ctx.Ids are drawn. Other references are dropped without
    /// an issue.
    /// </summary>
    private static void WalkUse(XElement e, Affine2D m, bool marking, int depth, Context ctx)
    {
        string? href = e.Attribute(System.Xml.Linq.XName.Get("href", "http://www.w3.org/1999/xlink"))?.Value ??
                       Attr(e, "href");
        if (string.IsNullOrEmpty(href) || !href.StartsWith('#') || !ctx.Ids.TryGetValue(href[1..], out var target))
            return;
        // Atributy <use> nejsou atributy šablony – vloží se do ní.
        var t = m * Affine2D.Translation(Num(e, "x"), Num(e, "y"));
        // The <use> x and y become a translation applied before the parent matrix m. A symbol's
        // children are walked one level deeper with render off, and the symbol element itself is
        // skipped.
        if (target.Name.LocalName == "symbol")
        {
            foreach (XElement child in target.Elements()) // <symbol> je pouhá šablona, sama se nekreslí
                Walk(child, t, marking, depth + 1, ctx, render: false);
            return;
        }
        // Any other target element is walked as a whole under the translated matrix, also with
        // render off and one level deeper.
        Walk(target, t, marking, depth + 1, ctx, render: false);
    }

    /// <summary>
    /// Recognises only Inkscape layer groups: a &lt;g&gt; whose inkscape:groupmode is "layer".
    /// </summary>
    private static bool IsLayer(XElement e) =>
        e.Name.LocalName == "g" &&
        e.Attribute(System.Xml.Linq.XName.Get("groupmode", "http://www.inkscape.org/namespaces/inkscape"))?.Value == "layer";

    /// <summary>
    /// Name lookup order: inkscape:label, then data-name, then id.
    /// </summary>
    private static string? LayerName(XElement e) =>
        e.Attribute(System.Xml.Linq.XName.Get("label", "http://www.inkscape.org/namespaces/inkscape"))?.Value ??
        Attr(e, "data-name") ?? Attr(e, "id");

    /// <summary>
    /// Hidden is decided by display:none or visibility hidden/collapse, either as attributes or as
    /// style declarations.
    /// </summary>
    private static bool Hidden(XElement e)
    {
        if (Attr(e, "display") == "none" || Attr(e, "visibility") is "hidden" or "collapse")
            return true;
        var style = Attr(e, "style");
        if (style == null) return false;
        // Declarations without a colon are skipped. Names and values are trimmed but stay
        // case-sensitive, so "NONE" does not hide an element.
        foreach (var decl in style.Split(';'))
        {
            int c = decl.IndexOf(':');
            if (c < 0) continue;
            string name = decl[..c].Trim(), value = decl[(c + 1)..].Trim();
            if (name == "display" && value == "none" || name == "visibility" && value is "hidden" or "collapse")
                return true;
        }
        return false;
    }

    private static string? Attr(XElement e, string name) => e.Attribute(name)?.Value;

    /// <summary>Číselný atribut ve <b>viewBoxu</b>, převedený do milimetrů (SVG 1.1 v ní nemá jiné jednotky – ani procenta).</summary>
    private static double Num(XElement e, string name)
    {
        // The result is in SVG user units (px), not millimetres. A missing, blank, percentage or
        // unparsable value gives 0.
        string? s = Attr(e, name);
        if (string.IsNullOrWhiteSpace(s)) return 0;
        s = s.Trim();
        if (s.EndsWith('%')) return 0;
        int n = s.Length;
        while (n > 0 && char.IsLetter(s[n - 1])) n--;
        string unit = s[n..].ToLowerInvariant();
        if (!double.TryParse(s[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return 0;
        // Example: "10mm" gives about 37.795 and "1in" gives 96. Units missing from the table,
        // such as "em", keep the bare number.
        return unit switch
        {
            "mm" => v / MillimetersPerPixel,
            "cm" => v * 10 / MillimetersPerPixel,
            "in" => v * 96,
            "pt" => v * 96 / 72,
            "pc" => v * 16,
            _ => v,
        };
    }

    /// <summary>
    /// CSS transform: <c>translate</c>, <c>scale</c>, <c>rotate</c>, <c>skewX</c>, <c>skewY</c> a matice.
    /// Oddělovače pocházejí ze strojového exportu, takže se neověřují přísně jako v DXF.
    /// </summary>
    internal static Affine2D ParseTransform(string? s)
    {
        // Functions are multiplied left to right as result · t, so the rightmost function in the
        // list acts on a point first, as SVG prescribes.
        var result = Affine2D.Identity;
        if (string.IsNullOrWhiteSpace(s)) return result;
        int i = 0;
        while (i < s.Length)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
            int st = i;
            while (i < s.Length && char.IsLetter(s[i])) i++;
            string fn = s[st..i];
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            // A missing function name, a missing "(" or an unclosed ")" stops parsing and returns
            // what has been combined so far.
            if (fn.Length == 0 || i >= s.Length || s[i] != '(') break;
            int close = s.IndexOf(')', i);
            if (close < 0) break;
            // Arguments are read by Numbers, so commas and spaces both separate them, and reading
            // stops at the first non-numeric token.
            var p = Numbers(s[(i + 1)..close]);
            i = close + 1;
            Affine2D t;
            switch (fn)
            {
                case "matrix":
                    // An unknown function name or a wrong argument count skips just that function.
                    // i has already moved past its ")", so parsing goes on with the next one.
                    if (p.Count != 6) continue;
                    // SVG's matrix(a b c d e f) maps x' = a·x + c·y + e and y' = b·x + d·y + f,
                    // which is why the constructor gets p0, p2, p1, p3.
                    t = new Affine2D(p[0], p[2], p[1], p[3], p[4], p[5]);
                    break;
                case "translate":
                    if (p.Count < 1) continue;
                    t = Affine2D.Translation(p[0], p.Count > 1 ? p[1] : 0);
                    break;
                case "scale":
                    if (p.Count < 1) continue;
                    t = Affine2D.Scale(p[0], p.Count > 1 ? p[1] : p[0]);
                    break;
                case "rotate":
                    if (p.Count < 1) continue;
                    t = Affine2D.Rotation(p[0] * Math.PI / 180);
                    // Rotation about (cx, cy): move the pivot to the origin, rotate, move back.
                    // Example: rotate(90 5 5) sends (10, 5) to (5, 10).
                    if (p.Count >= 3) // otočení kolem (x, y)
                        t = Affine2D.Translation(p[1], p[2]) * t * Affine2D.Translation(-p[1], -p[2]);
                    break;
                case "skewX":
                    if (p.Count < 1) continue;
                    // skewX(α) shifts x by tan(α)·y and skewY(α) shifts y by tan(α)·x, both with
                    // the angle given in degrees.
                    t = new Affine2D(1, Math.Tan(p[0] * Math.PI / 180), 0, 1, 0, 0);
                    break;
                case "skewY":
                    if (p.Count < 1) continue;
                    t = new Affine2D(1, 0, Math.Tan(p[0] * Math.PI / 180), 1, 0, 0);
                    break;
                default:
                    continue;
            }
            result = result * t;
        }
        return result;
    }

    /// <summary>
    /// Example: "1,2 3-4" gives 1, 2, 3 and −4. A token that is not a number ends the list there,
    /// so "1 a 2" gives only 1.
    /// </summary>
    public static List<double> Numbers(string? s)
    {
        var result = new List<double>();
        var p = new Scanner(s ?? "");
        while (p.TryNumber(out double v))
            result.Add(v);
        return result;
    }

    /// <summary>Tolerance zploštění v lokálních souřadnicích (v UR souřadnicích ji výkres vidí zvětšenou škálou).</summary>
    private static double LocalTolerance(Affine2D m, Context ctx) =>
        Math.Max(1e-7, ctx.Options.CurveToleranceMm / Math.Max(1e-12, Math.Sqrt(Math.Abs(m.Determinant))));

    /// <summary>
    /// Both ends are transformed first. A segment whose transformed points coincide exactly is
    /// dropped.
    /// </summary>
    private static void AddLine(Point2D a, Point2D b, Affine2D m, Context ctx)
    {
        var pa = m.Apply(a);
        var pb = m.Apply(b);
        if ((pb - pa).Length > 0)
            ctx.OpenSegments.Add(new LineSegment(pa, pb));
    }

    /// <summary>
    /// n holds x,y pairs, and an odd trailing value is ignored. Zero-length edges are left out, and
    /// a closed polyline gets a final edge back to its first point unless the two already coincide.
    /// </summary>
    private static void AddPoly(List<double> n, bool closed, Affine2D m, Context ctx)
    {
        var points = new List<Point2D>();
        for (int i = 0; i + 1 < n.Count; i += 2)
            points.Add(m.Apply(new(n[i], n[i + 1])));
        // Fewer than two points make no segment, so a single-point polyline draws nothing.
        if (points.Count < 2) return;
        var segs = new List<CurveSegment>();
        for (int i = 1; i < points.Count; i++)
            if ((points[i] - points[i - 1]).Length > 0)
                segs.Add(new LineSegment(points[i - 1], points[i]));
        if (closed && (points[^1] - points[0]).Length > 0)
            segs.Add(new LineSegment(points[^1], points[0]));
        Emit(segs, closed, ctx);
    }

    /// <summary>
    /// Drops non-positive-length segments. A closed list becomes one contour in the current closed
    /// bucket; anything else goes as loose segments into the current open bucket, where Import's
    /// chaining later joins them.
    /// </summary>
    private static void Emit(List<CurveSegment> segs, bool closed, Context ctx)
    {
        segs.RemoveAll(s => s.Length <= 0);
        if (segs.Count == 0)
            return;
        if (closed && segs.Count >= 1)
            ctx.ClosedContours.Add(new Contour(segs, isClosed: true));
        else
            ctx.OpenSegments.AddRange(segs);
    }

    /// <summary>
    /// x, y, width and height come from Num in user units. A rectangle with zero or negative width
    /// or height draws nothing.
    /// </summary>
    private static void AddRect(XElement e, Affine2D m, Context ctx)
    {
        double x = Num(e, "x"), y = Num(e, "y");
        double w = Num(e, "width"), h = Num(e, "height");
        if (w <= 0 || h <= 0) return;
        double rx = Num(e, "rx"), ry = Num(e, "ry");
        // SVG rule: when only one corner radius is given, the other copies it. Each is then
        // clamped to half the matching side, so rx="100" on a 40-wide rect becomes 20.
        bool hasRx = Attr(e, "rx") != null, hasRy = Attr(e, "ry") != null;
        if (hasRx && !hasRy) ry = rx;
        if (hasRy && !hasRx) rx = ry;
        rx = Math.Clamp(rx, 0, w / 2);
        ry = Math.Clamp(ry, 0, h / 2);
        // If either radius ends up 0, the rect is a plain closed four-point polygon and
        // PathBuilder is not used.
        if (rx <= 0 || ry <= 0)
        {
            AddPoly([x, y, x + w, y, x + w, y + h, x, y + h], true, m, ctx);
            return;
        }
        // The rounded outline runs clockwise in SVG coordinates (Y down): top edge first, then one
        // quarter arc with sweep true at each corner. Close joins it back to the start so Flush
        // can emit a closed contour.
        var p = new PathBuilder(m, ctx);
        p.MoveTo(new Point2D(x + rx, y));
        p.LineTo(new Point2D(x + w - rx, y));
        p.ArcTo(rx, ry, 0, false, true, new Point2D(x + w, y + ry));
        p.LineTo(new Point2D(x + w, y + h - ry));
        p.ArcTo(rx, ry, 0, false, true, new Point2D(x + w - rx, y + h));
        p.LineTo(new Point2D(x + rx, y + h));
        p.ArcTo(rx, ry, 0, false, true, new Point2D(x, y + h - ry));
        p.LineTo(new Point2D(x, y + ry));
        p.ArcTo(rx, ry, 0, false, true, new Point2D(x + rx, y));
        p.Close();
        p.Finish();
    }

    private static void AddEllipse(double cx, double cy, double rx, double ry, Affine2D m, Context ctx)
    {
        if (rx <= 0 || ry <= 0) return;
        // A true circle under a similarity transform becomes one exact full-turn arc. An ellipse,
        // or a transform with shear or unequal scale, goes through the polygon path below.
        if (Math.Abs(rx - ry) <= 1e-12 * Math.Max(rx, ry) && m.TryGetSimilarity(out var sim))
        {
            var arc = new ArcSegment(new Point2D(cx, cy), rx, 0, 2 * Math.PI).Transformed(sim);
            ctx.ClosedContours.Add(new Contour([arc], isClosed: true));
            return;
        }
        // The step angle keeps the sagitta under the local tolerance: 2·acos(1 − tol/r). Example:
        // tol = 0.01 and r = 10 give about 0.0894 rad, so ceil(2π/0.0894) = 71 points. Steps are
        // also capped at π/8, so an ellipse always gets at least 16 points.
        double tol = LocalTolerance(m, ctx);
        double r = Math.Max(rx, ry);
        double maxStep = tol >= r ? Math.PI / 4 : 2 * Math.Acos(1 - tol / r);
        int n = Math.Max(16, (int)Math.Ceiling(2 * Math.PI / Math.Min(maxStep, Math.PI / 8)));
        var pts = new List<Point2D>(n);
        for (int i = 0; i < n; i++)
        {
            double t = 2 * Math.PI * i / n;
            var (s, c) = Math.SinCos(t);
            pts.Add(m.Apply(new(cx + rx * c, cy + ry * s)));
        }
        var segs = new List<CurveSegment>(n);
        // The last segment wraps from the final point back to point 0, closing the ring without a
        // repeated point.
        for (int i = 0; i < n; i++)
            segs.Add(new LineSegment(pts[i], pts[(i + 1) % n]));
        Emit(segs, true, ctx);
    }

    /// <summary>
    /// Renders text as StrokeFont stroke outlines into MarkTexts, so text is never cut. All
    /// descendant text nodes, including those inside nested tspans, are joined and runs of
    /// whitespace collapse to single spaces.
    /// </summary>
    private static void AddText(XElement e, Affine2D m, Context ctx)
    {
        string s = string.Concat(e.DescendantNodes().OfType<XText>().Select(t => t.Value));
        s = string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (s.Length == 0)
            return;
        // První tspan nese souřadnice a velikost fontu typického Inkscape textu.
        var span = e.Elements().FirstOrDefault(c => c.Name.LocalName == "tspan");
        // Position comes from the text element's own x/y, then the first tspan's, then 0. Font
        // size falls back the same way, with 16 when neither element has one.
        double ax = Attr(e, "x") != null ? Num(e, "x") : span != null ? Num(span, "x") : 0;
        double ay = Attr(e, "y") != null ? Num(e, "y") : span != null ? Num(span, "y") : 0;
        double size = FontSize(e) ?? (span != null ? FontSize(span) : null) ?? 16;
        double cap = 0.7 * size; // výška velkých písmen fontu StrokeFont
        // The anchor is read from style first, then the attribute, and defaults to "start".
        string anchor = StyleValue(e, "text-anchor") ?? "start";
        // scale is the linear size factor of m. Cap height and width are measured in output units
        // and then divided back to local units. Example: with scale 0.5, a local cap of 14 becomes
        // 7.
        double scale = Math.Sqrt(Math.Abs(m.Determinant));
        double capLocal = cap * scale;
        double widthLocal = StrokeFont.MeasureWidth(s, capLocal) / Math.Max(1e-12, scale);
        // x is the horizontal centre of the text: half the width to the right of a start anchor,
        // half to the left of an end anchor, and the anchor itself for middle.
        double x = anchor switch { "middle" => ax, "end" => ax - widthLocal / 2, _ => ax + widthLocal / 2 };
        // The point passed on lies half a cap height above the SVG baseline in local coordinates,
        // before m flips and scales it.
        double baseline = ay - cap / 2; // SVG text se umísťuje podle základní čáry, jeho UR jejím spodním okrajem
        var p = m.Apply(new Point2D(x, baseline));
        // The text angle is taken from the direction in which m maps the local X axis, in degrees.
        double angle = Math.Atan2(m.M21, m.M11) * 180 / Math.PI;
        foreach (var c in StrokeFont.Render(s, p, capLocal, angle))
            if (c.Segments.Count > 0)
                ctx.MarkTexts.Add(c);
    }

    /// <summary>
    /// Only "pt" is converted, by 96/72, so "12pt" becomes 16. Any other unit suffix keeps its bare
    /// number, and a non-positive or unparsable size gives null.
    /// </summary>
    private static double? FontSize(XElement e)
    {
        string? s = StyleValue(e, "font-size");
        if (s == null) return null;
        s = s.Trim();
        int n = s.Length;
        while (n > 0 && char.IsLetter(s[n - 1])) n--;
        if (!double.TryParse(s[..n], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0) return null;
        return s[n..].ToLowerInvariant() == "pt" ? v * 96 / 72 : v;
    }

    /// <summary>
    /// Unlike Paint, the first matching style declaration wins and the value is returned exactly as
    /// written, neither lowercased nor trimmed of "inherit". The attribute is used only when the
    /// style has no match.
    /// </summary>
    private static string? StyleValue(XElement e, string key)
    {
        var style = Attr(e, "style");
        if (style != null)
            foreach (var decl in style.Split(';'))
            {
                int c = decl.IndexOf(':');
                if (c > 0 && decl[..c].Trim() == key)
                    return decl[(c + 1)..].Trim();
            }
        return Attr(e, key);
    }

    /// <summary>
    /// Parses SVG path data into PathBuilder calls. cmd stays set between coordinate groups, so
    /// repeated numbers repeat the last command. current, subpathStart and the last cubic or
    /// quadratic control point track the state that relative and smooth commands need.
    /// </summary>
    private static void AddPath(string? d, Affine2D m, Context ctx)
    {
        if (string.IsNullOrWhiteSpace(d)) return;
        var pb = new PathBuilder(m, ctx);
        var p = new Scanner(d);
        char cmd = '\0';
        var current = new Point2D(0, 0);
        Point2D subpathStart = current;
        Point2D? lastControl = null, lastQuad = null;

        while (!p.AtEnd)
        {
            // A number where a command letter would be means the previous command repeats. After Z
            // there is nothing to repeat, so the parse stops.
            if (!p.NextIsNumber())
            {
                cmd = p.NextCommand();
                // Z closes the subpath, returns the current point to its start and forgets
                // smooth-curve control points, so a following S or T starts from the current
                // point.
                if (cmd is 'Z' or 'z')
                {
                    pb.Close();
                    current = subpathStart;
                    lastControl = lastQuad = null;
                    continue;
                }
                // An unknown command letter ends parsing. Whatever was built up to that point is
                // still flushed by Finish.
                if ("MmLlHhVvCcSsQqTtAa".IndexOf(cmd) < 0)
                    break;
            }
            else if (cmd is '\0' or 'Z' or 'z')
                break; // číslo bez příkazu za Z – už nedá odvodit nic rozumného
            // The case of the command letter decides relative or absolute for every coordinate in
            // this group.
            bool rel = char.IsLower(cmd);

            // Souřadnice příkazu jsou podle vlastního příznaku – jinak by „L0,0 h5 0 0 A …" otočilo svou souřadnicí o jeden um dál,
            // takže by H nebral 5 (to, že je H absolutní), sám by ale táhl bod směrem, kterým je L relativní.
            Point2D P(double px, double py) => rel ? new Point2D(current.X + px, current.Y + py) : new Point2D(px, py);

            // When a command runs out of numbers, the method returns at once and Finish is not
            // reached.
            switch (char.ToUpperInvariant(cmd))
            {
                case 'M':
                    {
                        // Dvojice navíc v M jsou čáry (výklad specifikovaný SVG).
                        if (!p.TryNumber(out double mx) || !p.TryNumber(out double my)) return;
                        // Extra coordinate pairs after M are handled as L or l by switching cmd,
                        // so "M0 0 10 0" draws a line to (10, 0).
                        current = P(mx, my);
                        subpathStart = current;
                        pb.MoveTo(current);
                        cmd = rel ? 'l' : 'L';
                        lastControl = lastQuad = null;
                        break;
                    }
                case 'L':
                    {
                        if (!p.TryNumber(out double lx) || !p.TryNumber(out double ly)) return;
                        current = P(lx, ly);
                        pb.LineTo(current);
                        lastControl = lastQuad = null;
                        break;
                    }
                case 'H':
                    {
                        if (!p.TryNumber(out double hx)) return;
                        current = new Point2D(rel ? current.X + hx : hx, current.Y);
                        pb.LineTo(current);
                        lastControl = lastQuad = null;
                        break;
                    }
                case 'V':
                    {
                        if (!p.TryNumber(out double vy)) return;
                        current = new Point2D(current.X, rel ? current.Y + vy : vy);
                        pb.LineTo(current);
                        lastControl = lastQuad = null;
                        break;
                    }
                case 'C':
                    {
                        if (!p.TryNumber(out double c1x) || !p.TryNumber(out double c1y) ||
                            !p.TryNumber(out double c2x) || !p.TryNumber(out double c2y) ||
                            !p.TryNumber(out double ex) || !p.TryNumber(out double ey)) return;
                        // All three points are computed before current moves, so in a relative c
                        // each of them is relative to the same start point.
                        var c1 = P(c1x, c1y);
                        var c2 = P(c2x, c2y);
                        var end = P(ex, ey);
                        pb.CubicTo(c1, c2, end);
                        // The absolute second control point is kept so a following S or s can
                        // mirror it.
                        lastControl = c2;
                        lastQuad = null;
                        current = end;
                        break;
                    }
                case 'S':
                    {
                        if (!p.TryNumber(out double c2x) || !p.TryNumber(out double c2y) ||
                            !p.TryNumber(out double ex) || !p.TryNumber(out double ey)) return;
                        // S mirrors the previous cubic control point through the current point, or
                        // uses the current point when the previous command was not a cubic.
                        // Example: current (10,0) and previous c2 (8,2) give c1 (12,−2).
                        var c1 = lastControl is { } lc ? new Point2D(2 * current.X - lc.X, 2 * current.Y - lc.Y) : current;
                        var c2 = P(c2x, c2y);
                        var end = P(ex, ey);
                        pb.CubicTo(c1, c2, end);
                        lastControl = c2;
                        lastQuad = null;
                        current = end;
                        break;
                    }
                case 'Q':
                    {
                        if (!p.TryNumber(out double qx) || !p.TryNumber(out double qy) ||
                            !p.TryNumber(out double ex) || !p.TryNumber(out double ey)) return;
                        var c = P(qx, qy);
                        var end = P(ex, ey);
                        pb.QuadTo(c, end);
                        lastQuad = c;
                        lastControl = null;
                        current = end;
                        break;
                    }
                case 'T':
                    {
                        if (!p.TryNumber(out double ex) || !p.TryNumber(out double ey)) return;
                        // T mirrors the previous quadratic control point in the same way, and the
                        // computed control point is kept so a chain of T commands continues the
                        // reflection.
                        var c = lastQuad is { } lq ? new Point2D(2 * current.X - lq.X, 2 * current.Y - lq.Y) : current;
                        var end = P(ex, ey);
                        pb.QuadTo(c, end);
                        lastQuad = c;
                        lastControl = null;
                        current = end;
                        break;
                    }
                case 'A':
                    {
                        // Arc flags are read by TryFlag as single characters, so compact data such
                        // as "a10 10 0 1110 10" reads the flags 1 and 1 followed by the number 10.
                        if (!p.TryNumber(out double rx) || !p.TryNumber(out double ry) || !p.TryNumber(out double rot) ||
                            !p.TryFlag(out bool large) || !p.TryFlag(out bool sweep) ||
                            !p.TryNumber(out double ex) || !p.TryNumber(out double ey)) return;
                        var end = P(ex, ey);
                        pb.ArcTo(rx, ry, rot, large, sweep, end);
                        current = end;
                        lastControl = lastQuad = null;
                        break;
                    }
            }
        }
        pb.Finish();
    }

    /// <summary>
    /// Elementy, které do geometrie nepatří nikdy: masky, filtry a gradienty a definice samy o sobě
    /// (příslušné <c>use</c> je bere jako šablonu, jejich děti se nekreslí). Nic z toho ale nezahodí něco náhodou –
    /// každý druh se do reportu dostane s počtem, aby se poznalo, co a zda je to vůbec třeba znovu namalovat.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "defs", "symbol", "clipPath", "mask", "pattern", "marker", "metadata", "title", "desc", "style", "script",
        "linearGradient", "radialGradient", "filter", "namedview", "font", "font-face", "cursor", "view",
        "animate", "animateTransform", "animateMotion", "set",
    };

    /// <summary>
    /// Walk state shared across the whole tree: the id table, the output buckets and the current
    /// paint, layer and marking flags. The bucket properties look at those flags on each access, so
    /// changes made by the caller decide where the next geometry goes.
    /// </summary>
    private sealed class Context
    {
        /// <summary>Šablony i kusy ukradené barvám – obojí se pak maluje pod místem, kam je vložil <c>use</c>, ne kde seděly v šabloně.</summary>
        public Dictionary<string, XElement> Ids { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Cut, marking and fill each get a per-layer holder for loose segments and a flat list for
        /// ready closed contours. MarkTexts holds only text outlines.
        /// </summary>
        public LayeredSegments CutOpen { get; } = new();
        public List<Contour> CutClosed { get; } = [];
        public LayeredSegments MarkOpen { get; } = new();
        public List<Contour> MarkClosed { get; } = [];
        public List<Contour> MarkTexts { get; } = [];
        public LayeredSegments FillOpen { get; } = new();
        public List<Contour> FillClosed { get; } = [];

        /// <summary>Barva obrysu a výplně aktuální skupiny – dědí se do dětí, jak je jejich styl nepřepíše.</summary>
        public string Stroke { get; set; } = "none";

        /// <summary>
        /// Counts ignored element kinds by name. ReportIgnored turns them into a single sorted info
        /// line.
        /// </summary>
        public Dictionary<string, int> Ignored { get; } = new(StringComparer.Ordinal);

        /// <summary>Declarations of the <c>.class</c> rules in the document's <c>&lt;style&gt;</c> elements.</summary>
        public Dictionary<string, string> ClassStyles { get; } = new(StringComparer.Ordinal);

        public Context(DxfImportOptions options, List<ImportIssue> issues, XDocument doc)
        {
            Options = options;
            Issues = issues;
            // Ids are collected from every element in the document before the walk, so a <use> may
            // refer forward. With duplicate ids, the first element keeps the entry.
            foreach (var e in doc.Descendants())
            {
                string? id = Attr(e, "id");
                if (id is { Length: > 0 })
                    Ids.TryAdd(id, e);
                if (e.Name.LocalName == "style")
                    AddClassStyles(e.Value, ClassStyles);
            }
        }
        public DxfImportOptions Options { get; }
        public List<ImportIssue> Issues { get; }

        /// <summary>True uvnitř značkové vrstvy – kresba se tam řeže nebo nenese obrys jako výkres, ale značkuje.</summary>
        public bool Marking { get; set; }
        /// <summary>Aktuální výplň obrysu – <c>null</c> znamená atribut nebo vlastnost <c>fill</c> nenastaveny (nedědí nic).</summary>
        public string? Fill { get; set; }
        /// <summary>Byl v obrazu někde skutečný obrys obrazu (ne plocha)? Jen tehdy je třeba obrátit pravidlo plošek.</summary>
        public bool StrokedCut { get; set; }

        /// <summary>Je obrys jen vyplněná plocha (typické vrstvení kresby v plném obdélníku)? Pak je z něj výplňový obrys, ne řezaný.</summary>
        private bool FillOnly => !Marking && IsNone(Stroke) && Fill != null && !IsNone(Fill);

        /// <summary>
        /// Skutečný název vrstvy (<c>layer="C12"</c>, vrstva LightBurn) – ten je konvence sady, na posuzování barev nezáleží.
        /// Vrstva bez názvu se pro řezání pozná podle barvy: každý program vrací vrstvu 0 zpět na obrys podle barvy,
        /// takže barva je pro všechna pravidla LIFO, dress-up i řezání jedno a totéž.
        /// </summary>
        public int? LayerAttr { get; set; }
        /// <summary>
        /// An explicit layer number wins. Otherwise the colour picks the nearest palette layer: the
        /// fill colour for fill-only or stroke-less shapes, the stroke colour for everything else.
        /// </summary>
        public int CurrentLayer => LayerAttr ?? LightBurnPalette.Nearest(FillOnly || IsNone(Stroke) ? Fill : Stroke);

        /// <summary>
        /// Marking geometry bypasses Take, so it never sets StrokedCut. Every non-marking read of
        /// this property or ClosedContours may set it.
        /// </summary>
        public List<CurveSegment> OpenSegments =>
            (Marking ? MarkOpen : Take(FillOnly ? FillOpen : CutOpen)).For(CurrentLayer);

        /// <summary>
        /// A new sink is made on each access, bound to the bucket and layer current at that moment.
        /// </summary>
        public ContourSink ClosedContours =>
            new(Marking ? MarkClosed : Take(FillOnly ? FillClosed : CutClosed), CurrentLayer);

        /// <summary>Výplňové obrysy se nepočítají jako řezaný obraz, ani value ve složené barvě s výplní, kterou neřežou.</summary>
        private T Take<T>(T list)
        {
            // Reading a bucket records that real stroked cut geometry exists, as long as the
            // element has a visible stroke and is not a fill-only shape.
            if (!FillOnly && !IsNone(Stroke)) StrokedCut = true;
            return list;
        }

        /// <summary>
        /// Missing, empty, "none" and "transparent" paint all count as no paint.
        /// </summary>
        private static bool IsNone(string? paint) => paint is null or "none" or "transparent" || paint.Length == 0;

        /// <summary>
        /// Adds one to the count for this kind, starting at 1 for a kind not seen before.
        /// </summary>
        public void Ignore(string kind)
        {
            Ignored[kind] = Ignored.TryGetValue(kind, out int n) ? n + 1 : 1;
        }

        /// <summary>
        /// A layer name counts as marking when it contains any non-empty configured pattern,
        /// ignoring case, so "Engrave" matches "Top engrave text".
        /// </summary>
        public bool IsMarkingName(string? name) =>
            !string.IsNullOrEmpty(name) && Options.MarkingLayers.Any(p => !string.IsNullOrEmpty(p) && name.Contains(p, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Exclusion needs an exact name match, ignoring case, unlike the substring rule used for
        /// marking names.
        /// </summary>
        public bool LayerExcluded(string? name) =>
            !string.IsNullOrEmpty(name) && Options.ExcludeLayers.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));

        public void ReportIgnored()
        {
            if (Ignored.Count > 0)
                Issues.Add(new(ImportSeverity.Info, L.T("Ignorované entity (nejsou řezné obrysy): ") +
                    string.Join(", ", Ignored.OrderBy(k => k.Key).Select(k => $"{k.Key} × {k.Value}")) + "."));
        }
    }

    /// <summary>
    /// A forward-only cursor over path or list text in which whitespace and commas both act as
    /// separators. Being a struct, it must be kept in one local variable and not copied, or the
    /// read position is lost.
    /// </summary>
    private struct Scanner
    {
        private readonly string _s;
        private int _i;
        public Scanner(string s)
        {
            _s = s;
            _i = 0;
        }

        public bool AtEnd { get { SkipSeparators(); return _i >= _s.Length; } }

        public char Peek()
        {
            SkipSeparators();
            return _i < _s.Length ? _s[_i] : '\0';
        }

        public char NextCommand()
        {
            SkipSeparators();
            return _i < _s.Length ? _s[_i++] : '\0';
        }

        /// <summary>
        /// True for a digit, sign or dot, so "-" or "." alone also counts as a number start.
        /// TryNumber then decides whether the number really parses.
        /// </summary>
        public bool NextIsNumber()
        {
            SkipSeparators();
            return _i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] is '+' or '-' or '.');
        }

        private void SkipSeparators()
        {
            while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ','))
                _i++;
        }

        /// <summary>
        /// Reads a sign, digits and at most one dot, so "1.5.5" reads as 1.5 followed by .5 and
        /// "10-5" as 10 followed by −5. Without any digit, the position is restored and false is
        /// returned.
        /// </summary>
        public bool TryNumber(out double value)
        {
            value = 0;
            SkipSeparators();
            int start = _i;
            bool digits = false, dot = false;
            if (_i < _s.Length && _s[_i] is '+' or '-')
                _i++;
            while (_i < _s.Length)
            {
                char c = _s[_i];
                if (char.IsDigit(c)) { digits = true; _i++; }
                else if (c == '.' && !dot) { dot = true; _i++; }
                else break;
            }
            if (!digits)
            {
                _i = start;
                return false;
            }
            // An exponent is taken only when digits follow it. In "2e" the "e" is left in place
            // and the number reads as 2.
            if (_i < _s.Length && _s[_i] is 'E' or 'e')
            {
                int save = _i;
                _i++;
                if (_i < _s.Length && _s[_i] is '+' or '-')
                    _i++;
                int exp = _i;
                while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                if (_i == exp) _i = save;
            }
            return double.TryParse(_s.AsSpan(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Reads exactly one '0' or '1' character, which is how SVG arc flags may be written with
        /// no separator.
        /// </summary>
        public bool TryFlag(out bool flag)
        {
            flag = false;
            SkipSeparators();
            if (_i >= _s.Length || _s[_i] is not ('0' or '1')) return false;
            flag = _s[_i] == '1';
            _i++;
            return true;
        }
    }

    /// <summary>
    /// Collects one subpath at a time as transformed segments. MoveTo and Finish flush it as open,
    /// while Close flushes it as closed when its ends meet. Curves are flattened against a
    /// tolerance in local units, and circular arcs stay exact when m is a similarity.
    /// </summary>
    private sealed class PathBuilder
    {
        private readonly Affine2D _m;
        private readonly Context _ctx;
        private readonly bool _similar;
        private readonly Similarity2D _sim;
        private readonly double _tol;

        private Point2D _current;
        private Point2D _start;
        /// <summary>
        /// _open tracks whether a subpath has a start point. Begin uses it to start one implicitly
        /// when drawing begins without a MoveTo.
        /// </summary>
        private bool _open;
        private readonly List<CurveSegment> _segs = [];

        public PathBuilder(Affine2D m, Context ctx)
        {
            _m = m;
            _ctx = ctx;
            // The similarity is worked out once per element, and the local tolerance divides the
            // millimetre tolerance by m's linear scale. Example: 0.01 mm at 0.2646 mm per unit
            // gives about 0.0378 local units.
            _similar = m.TryGetSimilarity(out _sim);
            _tol = LocalTolerance(m, ctx);
        }

        /// <summary>
        /// Whatever was built before is flushed as open, so a MoveTo never joins two subpaths.
        /// </summary>
        public void MoveTo(Point2D p)
        {
            Flush(false);
            _current = _start = p;
            _open = true;
        }

        public void LineTo(Point2D p)
        {
            Begin();
            Add(_current, p);
            _current = p;
        }

        /// <summary>
        /// The flattened points arrive without the start point, so consecutive pairs starting from
        /// _current become line segments.
        /// </summary>
        public void CubicTo(Point2D c1, Point2D c2, Point2D end)
        {
            Begin();
            var pts = new List<Point2D>();
            FlattenCubic(_current, c1, c2, end, _tol, pts, 0);
            var prev = _current;
            foreach (var pt in pts)
            {
                Add(prev, pt);
                prev = pt;
            }
            _current = end;
        }

        public void QuadTo(Point2D c, Point2D end)
        {
            // Kvadratickou převedu na kubickou – <see cref="CubicTo"/> zajistí flattening pro libovolný viewBox.
            var c1 = new Point2D(_current.X + 2.0 / 3 * (c.X - _current.X), _current.Y + 2.0 / 3 * (c.Y - _current.Y));
            // Degree elevation: each cubic control lies two thirds of the way from an endpoint
            // toward the quadratic control. Example: p0 (0,0), c (3,3) and end (6,0) give c1 (2,2)
            // and c2 (4,2).
            var c2 = new Point2D(end.X + 2.0 / 3 * (c.X - end.X), end.Y + 2.0 / 3 * (c.Y - end.Y));
            CubicTo(c1, c2, end);
        }

        /// <summary>Oblouk podle SVG (konec–střed parametrizace; vzorec z Implementation Notes, F.6.5).</summary>
        public void ArcTo(double rx, double ry, double rotationDeg, bool large, bool sweep, Point2D end)
        {
            Begin();
            var p0 = _current;
            // An arc that ends where it starts draws nothing. A zero radius after taking absolute
            // values turns the arc into a straight line, as SVG specifies.
            if ((end - p0).Length < 1e-12)
                return;
            rx = Math.Abs(rx);
            ry = Math.Abs(ry);
            if (rx <= 0 || ry <= 0)
            {
                LineTo(end);
                return;
            }
            double phi = rotationDeg * Math.PI / 180;
            var (sinPhi, cosPhi) = Math.SinCos(phi);
            // The endpoints are halved and rotated into the ellipse's own axes, giving (x1p, y1p)
            // as the start point relative to the chord midpoint.
            double dx = (p0.X - end.X) / 2, dy = (p0.Y - end.Y) / 2;
            double x1p = cosPhi * dx + sinPhi * dy;
            double y1p = -sinPhi * dx + cosPhi * dy;
            // lambda > 1 means the radii are too small to reach the end point. Both are scaled by
            // sqrt(lambda) so the ellipse just fits. Example: a chord of 20 with rx = ry = 5 gives
            // lambda 4, and the radii become 10.
            double lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            if (lambda > 1)
            {
                double k = Math.Sqrt(lambda);
                rx *= k;
                ry *= k;
            }
            // num can dip below zero through rounding when the radii were just scaled, which is
            // why it is clamped before the square root. The sign then picks the centre on the side
            // required by the two flags.
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            double factor = den > 0 ? Math.Sqrt(Math.Max(0, num / den)) : 0;
            if (large == sweep) factor = -factor;
            double cxp = factor * rx * y1p / ry;
            double cyp = -factor * ry * x1p / rx;
            double cx = cosPhi * cxp - sinPhi * cyp + (p0.X + end.X) / 2;
            double cy = sinPhi * cxp + cosPhi * cyp + (p0.Y + end.Y) / 2;
            // Vektor od středu do bodu počátečního/koncového, změřený ve vlastní elipse (jednotkový kruh); bez toho by oblouk
            // na elipse dostal úhel podle opačného rohu.
            double theta1 = Math.Atan2((y1p - cyp) / ry, (x1p - cxp) / rx);
            // Both angles are measured on the unit circle after dividing by the radii. delta is
            // then forced positive for sweep and negative otherwise, so a large arc really covers
            // more than π.
            double delta = Math.Atan2((-y1p - cyp) / ry, (-x1p - cxp) / rx) - theta1;
            if (sweep && delta < 0) delta += 2 * Math.PI;
            else if (!sweep && delta > 0) delta -= 2 * Math.PI;

            // A circle under a similarity becomes one exact arc. Its start angle adds the ellipse
            // rotation, which is a no-op for circles.
            if (Math.Abs(rx - ry) <= 1e-9 * Math.Max(rx, ry) && _similar)
            {
                var arc = new ArcSegment(new Point2D(cx, cy), rx, theta1 + phi, delta).Transformed(_sim);
                _segs.Add(arc); // stejnolehlost (bez zrcadlení) ho zachová jako přesný oblouk
                _current = end;
                return;
            }

            double tolWorld = _tol;
            double rMax = Math.Max(rx, ry);
            // Same sagitta rule as AddEllipse, with steps capped at π/8 and at least two segments.
            // Example: tol 0.01 on r = 10 over a quarter turn gives ceil(1.5708/0.0894) = 18
            // segments.
            double step = tolWorld >= rMax ? Math.PI / 4 : 2 * Math.Acos(1 - tolWorld / rMax);
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(delta) / Math.Min(step, Math.PI / 8)));
            var prev = p0;
            for (int i = 1; i <= n; i++)
            {
                Point2D pt;
                // The last point is the exact end rather than a computed one, so rounding cannot
                // leave a gap before the next command.
                if (i == n)
                    pt = end;
                else
                {
                    double t = theta1 + delta * i / n;
                    var (st, ct) = Math.SinCos(t);
                    double xe = rx * ct, ye = ry * st;
                    pt = new Point2D(cosPhi * xe - sinPhi * ye + cx, sinPhi * xe + cosPhi * ye + cy);
                }
                Add(prev, pt);
                prev = pt;
            }
            _current = end;
        }

        public void Close()
        {
            if (!_open)
                return;
            // The closing edge is added only when the current point is away from the start, which
            // avoids a zero-length segment.
            if ((_current - _start).Length > 0)
                Add(_current, _start);
            _current = _start;
            Flush(true);
            // The subpath stays open at the same start point, so drawing after Z without a new M
            // continues from there, as SVG allows.
            _open = true;
        }

        public void Finish() => Flush(false);

        /// <summary>
        /// A subpath started without MoveTo begins at the current point.
        /// </summary>
        private void Begin()
        {
            if (!_open)
            {
                _start = _current;
                _open = true;
            }
        }

        /// <summary>
        /// Points are transformed here, so stored segments are already in millimetres. Pairs that
        /// coincide after the transform are dropped.
        /// </summary>
        private void Add(Point2D a, Point2D b)
        {
            var pa = _m.Apply(a);
            var pb = _m.Apply(b);
            if ((pb - pa).Length > 0)
                _segs.Add(new LineSegment(pa, pb));
        }

        /// <summary>
        /// Merges arcs and empties the buffer. A Z-closed subpath becomes a closed contour only if
        /// every segment ends within ChainToleranceMm of the next one's start, last to first
        /// included; otherwise it goes out as open segments.
        /// </summary>
        private void Flush(bool closed)
        {
            if (_segs.Count == 0) return;
            var segs = MergeArcs(_segs, closed);
            _segs.Clear();
            if (closed)
            {
                // Uzavřenost se rozhoduje souřadnicemi, ne jen příznakem Z – plná kružnice, která končí tam, kde začala,
                // sama o sobě spojená je, a jen kvůli té nedopatřené rychlosti by se pak exportovala jako otevřená a zanikla.
                bool coincide = true;
                for (int i = 0; i < segs.Count && coincide; i++)
                    coincide = (segs[i].End - segs[(i + 1) % segs.Count].Start).Length <= _ctx.Options.ChainToleranceMm;
                if (coincide)
                {
                    SvgImporter.Emit(segs, true, _ctx);
                    return;
                }
            }
            SvgImporter.Emit(segs, false, _ctx);
        }

        /// <summary>Slité oblouky téže kružnice (krug na stroji se pošle jako jeden útvar 381 oblouků).</summary>
        private static List<CurveSegment> MergeArcs(List<CurveSegment> segs, bool closed)
        {
            // Two arcs count as one circle when their radius and centre agree within 1e-4 +
            // 1e-6·r, they turn the same way and the first ends where the second begins.
            bool SameCircle(ArcSegment i, ArcSegment j)
            {
                double eps = 1e-4 + 1e-6 * i.Radius;
                if (Math.Abs(i.Radius - j.Radius) > eps) return false;
                if ((i.Center - j.Center).Length > eps) return false;
                if (Math.Sign(i.SweepAngle) != Math.Sign(j.SweepAngle)) return false;
                return (i.End - j.Start).Length <= eps;
            }
            // Neighbouring arcs of the same circle are merged as long as the combined sweep stays
            // within one full turn. Example: four quarter arcs in a row become a single arc of 2π.
            var result = new List<CurveSegment>(segs.Count);
            foreach (var s in segs)
            {
                if (result.Count > 0 && result[^1] is ArcSegment a && s is ArcSegment b && SameCircle(a, b) &&
                    Math.Abs(a.SweepAngle + b.SweepAngle) <= 2 * Math.PI + 1e-9)
                    result[^1] = new ArcSegment(a.Center, a.Radius, a.StartAngle, a.SweepAngle + b.SweepAngle);
                else
                    result.Add(s);
            }
            // V kružnici se slije i spoj konce a začátku – jinak by sdružovač vzal první oblouk a stočil se opačným směrem.
            if (closed && result.Count > 1 && result[^1] is ArcSegment last && result[0] is ArcSegment first &&
                SameCircle(last, first) && Math.Abs(last.SweepAngle + first.SweepAngle) <= 2 * Math.PI + 1e-9)
            {
                // In a closed subpath, the last arc is folded into the first when they continue
                // one another. A split circle then also becomes one arc, starting at the last
                // arc's start angle. A merged sweep within 1e-3 of a full turn is then snapped to
                // exactly ±2π.
                result[0] = new ArcSegment(last.Center, last.Radius, last.StartAngle, last.SweepAngle + first.SweepAngle);
                result.RemoveAt(result.Count - 1);
            }
            // Celá kružnice jedním obloukem má úhel 2π, a zatímco zálivka končí v bodě, kterým počínala
            // (<see cref="Flush"/>, <see cref="ArcSegment"/> právě zavedené výjimky), <see cref="Contour.IsClosed"/>
            // ten oblouk samostatně nespojí – ringy by ale nešly jeho měřit. Stejnou koincidenci si ověřuje i tento druh konturu.
            if (closed && result.Count == 1 && result[0] is ArcSegment round && Math.Abs(Math.Abs(round.SweepAngle) - 2 * Math.PI) < 1e-3)
                result[0] = new ArcSegment(round.Center, round.Radius, round.StartAngle, Math.Sign(round.SweepAngle) * 2 * Math.PI);
            return result;
        }

        /// <summary>
        /// Recursive de Casteljau subdivision that appends only segment end points: p3 of each flat
        /// piece. The caller already holds p0.
        /// </summary>
        private static void FlattenCubic(Point2D p0, Point2D p1, Point2D p2, Point2D p3, double tol, List<Point2D> output, int depth)
        {
            // Flatness is the larger distance of the two control points from the chord line. For a
            // chord of zero length, their distance from p0 is used instead.
            double dx = p3.X - p0.X, dy = p3.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            double d1, d2;
            if (len > 1e-12)
            {
                d1 = Math.Abs((p1.X - p0.X) * dy - (p1.Y - p0.Y) * dx) / len;
                d2 = Math.Abs((p2.X - p0.X) * dy - (p2.Y - p0.Y) * dx) / len;
            }
            else
            {
                d1 = (p1 - p0).Length;
                d2 = (p2 - p0).Length;
            }
            // A piece is accepted when 0.75 times that distance is within tolerance, or at depth
            // 18. Output is therefore capped at 2^18 points per curve.
            if (depth >= 18 || 0.75 * Math.Max(d1, d2) <= tol)
            {
                output.Add(p3);
                return;
            }
            // The curve is split at t = 0.5: mid lies on the curve, and the two halves reuse the
            // intermediate midpoints as their control points.
            var m01 = Mid(p0, p1);
            var m12 = Mid(p1, p2);
            var m23 = Mid(p2, p3);
            var m012 = Mid(m01, m12);
            var m123 = Mid(m12, m23);
            var mid = Mid(m012, m123);
            FlattenCubic(p0, m01, m012, mid, tol, output, depth + 1);
            FlattenCubic(mid, m123, m23, p3, tol, output, depth + 1);
        }

        private static Point2D Mid(Point2D a, Point2D b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    }
}
