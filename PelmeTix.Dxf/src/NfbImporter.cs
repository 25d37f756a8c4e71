/*
 * Reads a Solid Edge 2D Nesting job, gzip-compressed or plain XML, and turns it into a project
 * state plus one candidate layout per stored result. Import works through the XML in a fixed
 * order. The NestProblem header gives spacing, margin and the common-line flag. Parts are then
 * built and indexed by GeomID together with the lower-left corner of their outer contour, and
 * sheets are indexed by GeomID in the same way. Each result is mapped through both indexes into
 * sheet layouts. A bad part becomes an issue and is skipped, while a missing header, a bad sheet
 * or no sheets at all aborts with FormatException.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Import zakázky Solid Edge 2D Nesting (<c>*.nfb</c>). Soubor bývá komprimován gzipem.
/// Každé úplné rozmístění se převede na rozvrh; <see cref="NfbJob.Best"/> vrací
/// úplné rozmístění s nejnižším hodnocením.
/// </summary>
public sealed record NfbJob(ProjectState State, IReadOnlyList<NfbResult> Results, bool CommonLines,
    IReadOnlyList<ImportIssue> Issues)
{
    /// <summary>Rozmístění bez nezařazených dílů s nejlepším (nejnižším) hodnocením Solid Edge.</summary>
    public NfbResult? Best => Results
        .Where(r => r.Unplaced == 0 && r.Layout.Sheets.Count > 0)
        .MinBy(r => r.Evaluation);
}

/// <summary>
/// Unplaced is the larger of the count listed under UnplacedParts and the shortfall between the
/// requested quantities and the placements actually made.
/// </summary>
public sealed record NfbResult(double Evaluation, NestingLayout Layout, int Unplaced);

public static class NfbImporter
{
    /// <summary>
    /// Invariant culture makes decimal points parse the same whatever the machine locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only the extension is checked; the file content is not inspected.
    /// </summary>
    public static bool IsNfb(string path) => path.EndsWith(".nfb", StringComparison.OrdinalIgnoreCase);

    public static NfbJob Import(string path, double arcToleranceMm = 0.01)
    {
        XElement root;
        using (var file = File.OpenRead(path))
        {
            Stream stream = file;
            // The first two bytes are peeked; 0x1f 0x8b is the gzip signature. A file shorter than
            // two bytes gets -1 from ReadByte and is parsed as plain XML.
            int b0 = file.ReadByte(), b1 = file.ReadByte();
            // The file is rewound so that either the decompressor or the XML parser reads from the
            // first byte.
            file.Position = 0;
            if (b0 == 0x1f && b1 == 0x8b)
                stream = new GZipStream(file, CompressionMode.Decompress);
            root = XElement.Load(stream);
        }
        var issues = new List<ImportIssue>();

        var head = root.Element("NestProblem")
                   ?? throw new FormatException(L.T("Soubor není zakázka Solid Edge 2D Nesting."));
        // PartSpacing is required: Attr throws here, outside any catch, so the whole import fails
        // without it.
        double partSpacing = Attr(head, "PartSpacing");
        // The largest of the four sheet spacings becomes the margin, and a missing one counts as
        // 0; for example Left 5 and Top 10 give 10.
        double margin = new[] { "SheetSpacingLeft", "SheetSpacingRight", "SheetSpacingTop", "SheetSpacingBottom" }
            .Select(a => head.Attribute(a) is null ? 0.0 : Attr(head, a)).Max();
        bool commonLines = string.Equals((string?)head.Attribute("UsingCommonLines"), "True", StringComparison.OrdinalIgnoreCase);

        // --- díly ------------------------------------------------------------
        var partBuilder = System.Collections.Immutable.ImmutableList.CreateBuilder<Part>();
        // Results refer to parts by GeomID, so this index is what links placements back to parts;
        // a repeated GeomID keeps the last part.
        var partByGeomId = new Dictionary<int, (Part Part, Point2D Ref)>();
        foreach (var item in root.Element("Parts")?.Elements("ImportedGeometryInfo") ?? Enumerable.Empty<XElement>())
        {
            // The part shape is the first AtlasManaged.* child of the first NestingGeometry found
            // anywhere in the item.
            var managed = item.Descendants("NestingGeometry").FirstOrDefault()?.Elements()
                .FirstOrDefault(e => e.Name.LocalName.StartsWith("AtlasManaged.", StringComparison.Ordinal));
            // Items without such a shape are skipped silently, with no issue recorded.
            if (managed is null) continue;
            string name = (string?)item.Element("Name") ?? (string?)managed.Attribute("Name") ?? "?";
            try
            {
                // ToList runs the lazy iterator inside the try, so a FormatException from a
                // malformed member is caught below and becomes an issue for this part.
                var contours = ShapeContours(managed).ToList();
                if (contours.Count == 0) { issues.Add(new(ImportSeverity.Warning, L.T("Díl {0} nemá žádný obrys a byl vynechán.", name), name)); continue; }
                // The contour with the largest absolute area is the outline and every other
                // contour becomes a hole; on a tie MaxBy keeps the first.
                var outer = contours.MaxBy(c => Math.Abs(c.SignedArea))!;
                var holes = contours.Where(c => !ReferenceEquals(c, outer)).ToList();
                var (x1, y1, x2, y2) = outer.Bounds;
                var geometry = PartGeometry.Create(outer, holes, arcToleranceMm);
                // The cast truncates, so a Quantity of 2.7 becomes 2.
                int quantity = (int)Attr(managed, "Quantity");
                var angles = managed.Element("AvailableAngles")?.Elements("Angle")
                    .Select(a => double.Parse(a.Value, Inv)).ToList() ?? [];
                var part = Part.Create(name, geometry, Math.Max(0, quantity)) with
                {
                    Rotation = RotationFrom(angles),
                    Mirror = string.Equals((string?)managed.Attribute("AllowMirror"), "True", StringComparison.OrdinalIgnoreCase)
                        ? new MirrorPolicy(true, false) : MirrorPolicy.Disabled,
                };
                // Parts with zero or negative quantity are neither kept nor indexed, so any result
                // that places them is later treated as incomplete.
                if (quantity > 0)
                {
                    partBuilder.Add(part);
                    partByGeomId[(int)Attr(managed, "GeomID")] = (part, new Point2D(x1, y1));
                }
            }
            catch (Exception ex) when (ex is GeometryException or FormatException)
            {
                // Only geometry and format errors become per-part issues; any other exception ends
                // the import.
                issues.Add(new(ImportSeverity.Error, L.T("Díl {0} nelze vytvořit: {1}", name, ex.Message), name));
            }
        }

        // --- plechy ----------------------------------------------------------
        var sheetBuilder = System.Collections.Immutable.ImmutableList.CreateBuilder<SheetStock>();
        var sheetByGeomId = new Dictionary<int, SheetStock>();
        foreach (var item in root.Element("Sheets")?.Elements("ImportedGeometryInfo") ?? Enumerable.Empty<XElement>())
        {
            // Unlike parts, the sheet shape is a direct child of the item.
            var managed = item.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("AtlasManaged.", StringComparison.Ordinal));
            if (managed is null) continue;
            // Only the bounding box of the sheet contour is used, and errors here are not caught.
            var (x1, y1, x2, y2) = PolygonContour(managed).Bounds;
            int quantity = (int)Attr(managed, "Quantity");
            string stockName = (string?)item.Element("Name") ?? "";
            // Sizes are rounded to three decimals, so bounds from 0 to 3000.0004 give 3000;
            // thickness and material are fixed values.
            var stock = SheetStock.Create(Math.Round(x2 - x1, 3), Math.Round(y2 - y1, 3), 2.0, "Mild Steel",
                // alespoň 100 kusů = neomezené
                quantity >= 100 ? 0 : quantity) with { Name = stockName };
            sheetBuilder.Add(stock);
            sheetByGeomId[(int)Attr(managed, "GeomID")] = stock;
        }
        if (sheetBuilder.Count == 0)
            throw new FormatException(L.T("Zakázka neobsahuje žádný plech."));

        // --- výsledky --------------------------------------------------------
        var results = new List<NfbResult>();
        // Every child of Results is treated as one result, whatever its element name.
        foreach (var result in root.Element("Results")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            // A missing Evaluation counts as 0, which ranks that result first in Best if it is
            // complete.
            double evaluation = double.Parse((string?)result.Element("Evaluation") ?? "0", Inv);
            var sheetsBuilder = System.Collections.Immutable.ImmutableList.CreateBuilder<SheetLayout>();
            bool complete = true;
            foreach (var sheet in result.Descendants("Sheet"))
            {
                // An unknown sheet id marks the whole result incomplete.
                if (!sheetByGeomId.TryGetValue((int)Attr(sheet, "id"), out var stock)) { complete = false; break; }
                // The sheet reference point is subtracted from each placement's reference so
                // positions become relative to the sheet.
                double rx = Attr(sheet, "refX"), ry = Attr(sheet, "refY");
                var placements = System.Collections.Immutable.ImmutableList.CreateBuilder<Placement>();
                foreach (var p in sheet.Descendants("Placement"))
                {
                    // This break leaves only the placement loop; the check after the loop then
                    // leaves the sheet loop.
                    if (!partByGeomId.TryGetValue((int)Attr(p, "id"), out var src)) { complete = false; break; }
                    // Solid Edge udává natočení v radiánech; zaokrouhlení po převodu na stupně potlačí šum převodu.
                    double rot = Math.Round(Attr(p, "angle") * 180 / Math.PI, 6);
                    var m = string.Equals((string?)p.Attribute("IsMirrored"), "True", StringComparison.OrdinalIgnoreCase)
                        ? MirrorMode.Horizontal : MirrorMode.None;
                    // Referenční bod dílu (levý dolní roh vnějšího obrysu) se natočí a zrcadlí spolu s dílem
                    // a připočte se k poloze udané relativně k plechu.
                    var refPoint = Similarity2D.FromPlacement(rot, m, 0, 0).Apply(src.Ref);
                    placements.Add(Placement.Create(src.Part.Id,
                        Attr(p, "refX") - rx + refPoint.X, Attr(p, "refY") - ry + refPoint.Y, rot, m));
                }
                if (!complete) break;
                // qty udává, kolikrát se totéž rozložení opakuje na dalších deskách.
                int copies = Math.Max(1, sheet.Attribute("qty") is null ? 1 : (int)Attr(sheet, "qty"));
                // Every copy uses the same stock; only copies after the first get placements with
                // new IDs.
                for (int i = 0; i < copies; i++)
                    // každá další deska dostane položky s novými ID
                    sheetsBuilder.Add(SheetLayout.Create(stock.Id) with
                    {
                        Placements = i == 0 ? placements.ToImmutable() : FreshOrder(placements),
                    });
            }
            // Incomplete results are dropped without recording an issue.
            if (!complete) continue;
            // Díly, které Solid Edge sám uvádí jako nezařazené (oddíl UnplacedParts)
            int unplacedCount = result.Element("UnplacedParts") is { } u
                ? u.Descendants().Count(e => e.Name.LocalName == "Placement" || e.Name.LocalName.StartsWith("AtlasManaged.", StringComparison.Ordinal))
                : 0;
            var layout = new NestingLayout { Sheets = sheetsBuilder.ToImmutable() };
            // Rozdíl mezi požadovaným počtem kusů a počtem rozmístěných položek.
            var unplaced = partBuilder.Sum(p => p.Quantity) - layout.PlacementCount;
            // The larger count is kept, so a result counts as having unplaced parts if either
            // source reports them, and Best then excludes it.
            unplacedCount = Math.Max(unplacedCount, unplaced);
            results.Add(new NfbResult(evaluation, layout, unplacedCount));
        }

        // The state is built even when no result survived, in which case Results is empty and Best
        // is null.
        var state = ProjectState.Empty with
        {
            Name = Path.GetFileNameWithoutExtension(path),
            Parts = partBuilder.ToImmutable(),
            SheetStocks = sheetBuilder.ToImmutable(),
            Technology = new TechnologySettings(partSpacing, margin),
        };
        return new NfbJob(state, results, commonLines, issues);
    }

    /// <summary>
    /// Vytvoří kopii položek s novými ID, aby opakované desky neměly společné položky.
    /// </summary>
    private static System.Collections.Immutable.ImmutableList<Placement> FreshOrder(IEnumerable<Placement> placements)
        => System.Collections.Immutable.ImmutableList.ToImmutableList(
            placements.Select(p => p with { Id = System.Guid.NewGuid() }));

    /// <summary>
    /// Převede povolené úhly ze Solid Edge na politiku rotace. Bez úhlů nebo se záporným úhlem (<c>-1</c>)
    /// zůstane volná rotace; jediný úhel 0 znamená pevnou orientaci, jinak se použijí zadané úhly včetně 0.
    /// </summary>
    private static RotationPolicy RotationFrom(List<double> angles)
    {
        // Any negative angle, or none at all, means free rotation.
        if (angles.Count == 0 || angles.Any(a => a < 0)) return RotationPolicy.Default with { Mode = RotationMode.Free };
        var normalised = angles.Select(RotationPolicy.Normalize).Distinct().Order().ToList();
        // Only the single angle 0 means a fixed orientation.
        if (normalised.Count == 1 && normalised[0] == 0) return RotationPolicy.Fixed;
        // 0 is always allowed, so [90, 180] becomes [0, 90, 180].
        if (!normalised.Contains(0)) normalised.Insert(0, 0);
        return RotationPolicy.Default with { Mode = RotationMode.List, Angles = [.. normalised] };
    }

    /// <summary>
    /// This is a lazy iterator; member kinds other than polygon and circle are ignored, and any
    /// shape that is not a composite or a circle is read as a polygon.
    /// </summary>
    private static IEnumerable<Contour> ShapeContours(XElement shape)
    {
        switch (shape.Name.LocalName)
        {
            case "AtlasManaged.ManagedShape":
                foreach (var member in shape.Element("Members")?.Elements() ?? Enumerable.Empty<XElement>())
                {
                    switch (member.Name.LocalName)
                    {
                        case "AtlasManaged.ManagedPolygon": yield return PolygonContour(member); break;
                        case "AtlasManaged.ManagedCircle": yield return Contour.Circle(new(Attr(member, "CentreX"), Attr(member, "CentreY")), Attr(member, "Radius")); break;
                    }
                }
                break;
            case "AtlasManaged.ManagedCircle":
                yield return Contour.Circle(new(Attr(shape, "CentreX"), Attr(shape, "CentreY")), Attr(shape, "Radius"));
                break;
            default:
                yield return PolygonContour(shape);
                break;
        }
    }

    /// <summary>
    /// Solid Edge popisuje obrys členy s počátečním a koncovým bodem; <c>ManagedArc</c>
    /// navíc udává střed, poloměr a příznak <c>Convex</c>. Orientace obrysu se určí z jeho plochy,
    /// u téměř nulové plochy z oblouků.
    /// </summary>
    private static Contour PolygonContour(XElement poly)
    {
        var vs = new List<(Point2D A, Point2D B, XElement Start)>();
        foreach (var member in poly.Element("Members")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            // A circle member replaces the whole contour, and members read before or after it are
            // discarded.
            if (member.Name.LocalName == "AtlasManaged.ManagedCircle")
                return Contour.Circle(new(Attr(member, "CentreX"), Attr(member, "CentreY")), Attr(member, "Radius"));
            vs.Add((new(Attr(member, "StartX"), Attr(member, "StartY")), new(Attr(member, "EndX"), Attr(member, "EndY")), member));
        }
        // For a part this is caught as an issue; for a sheet it aborts the import.
        if (vs.Count == 0) throw new FormatException(L.T("Prázdný obrys."));

        double shoelace = 0, convexitySum = 0;
        foreach (var (a, b, element) in vs)
        {
            // This sums twice the signed area of the chord polygon, positive for counter-clockwise
            // order; the unit square in that order gives 2.
            shoelace += a.X * b.Y - b.X * a.Y;
            if (element.Name.LocalName == "AtlasManaged.ManagedArc")
            {
                var centre = new Point2D(Attr(element, "CentreX"), Attr(element, "CentreY"));
                // The sign of the cross product tells on which side of the chord the centre lies,
                // and each arc votes +1 when that side agrees with its Convex flag.
                double cross = (b.X - a.X) * (centre.Y - a.Y) - (b.Y - a.Y) * (centre.X - a.X);
                bool convex = IsTrue(element, "Convex");
                convexitySum += (cross > 0) == convex ? 1 : -1;
            }
        }
        double perimeter = vs.Sum(r => (r.B - r.A).Length);
        // The area decides only when |shoelace| exceeds 1e-6 × perimeter², which is 0.01 for a
        // perimeter of 100; two arcs sharing endpoints have zero chord area, so the arc vote
        // decides, and a tie counts as counter-clockwise.
        bool ccw = Math.Abs(shoelace) > 1e-6 * perimeter * perimeter ? shoelace > 0 : convexitySum >= 0;

        var segments = new List<CurveSegment>(vs.Count);
        foreach (var (a, b, element) in vs)
        {
            // Zero-length lines are dropped, but zero-length arcs are kept because they become
            // full circles below.
            if ((b - a).Length < 1e-9 && element.Name.LocalName != "AtlasManaged.ManagedArc") continue;
            if (element.Name.LocalName == "AtlasManaged.ManagedArc")
            {
                var centre = new Point2D(Attr(element, "CentreX"), Attr(element, "CentreY"));
                double r = Attr(element, "Radius");
                double start = Math.Atan2(a.Y - centre.Y, a.X - centre.X);
                // Span is the counter-clockwise sweep from start to end, brought into (0, 2π].
                double span = Math.Atan2(b.Y - centre.Y, b.X - centre.X) - start;
                while (span <= 1e-12) span += 2 * Math.PI;
                bool convex = IsTrue(element, "Convex") == ccw; // totéž vztažené na orientaci obrysu
                // An arc convex relative to the contour direction sweeps counter-clockwise by
                // span; otherwise it goes the other way. From 0 to π/2 this gives π/2 or -3π/2.
                double delta = convex ? span : span - 2 * Math.PI;
                // When the endpoints coincide, span is 2π, and the concave case would give 0, so
                // it becomes a full clockwise circle.
                if (Math.Abs(delta) < 1e-12) delta = convex ? 2 * Math.PI : -2 * Math.PI;
                // A non-positive radius is replaced by the distance from the centre to the start
                // point.
                if (r <= 0) r = (a - centre).Length;
                segments.Add(new ArcSegment(centre, r, start, delta));
            }
            else segments.Add(new LineSegment(a, b));
        }
        return new Contour(segments, isClosed: true);
    }

    private static bool IsTrue(XElement m, string name)
    {
        // A child element is checked before an attribute of the same name, and surrounding
        // whitespace is ignored.
        string? value = (string?)m.Element(name) ?? (string?)m.Attribute(name);
        return string.Equals(value?.Trim(), "True", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The attribute comes before a child element, NumberStyles.Float accepts exponents, and a
    /// missing value throws FormatException naming the value.
    /// </summary>
    private static double Attr(XElement e, string name)
        => ((string?)e.Attribute(name) ?? (string?)e.Element(name)) is { } value
            ? double.Parse(value, NumberStyles.Float, Inv)
            : throw new FormatException(L.T("Chybí hodnota {0}.", name));
}
