using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using ACadSharp.XData;
using CSMath;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Převod skici na DXF a zpět. Geometrie se kreslí na vrstvy (řez OBRYS, gravírování GRAV, kóty KOTY,
/// konstrukce KONSTRUKCE, perforace PERFORACE), metadata skici (identifikátory, vazby, perforace) se ukládají do XDATA.
/// </summary>
public static class SketchDxf
{
    /// <summary>Vrstva pro řez.</summary>
    public const string CutLayer = "OBRYS";

    /// <summary>Vrstva pro gravírování (popisky, značky).</summary>
    public const string MarkingLayer = "GRAV";

    /// <summary>Vrstva pro kótovací vazby (kóty se uloží jako kóty).</summary>
    public const string DimensionLayer = "KOTY";

    /// <summary>Vrstva pro konstrukční čáry — kreslí se, ale nikdy se neřežou.</summary>
    public const string ConstructionLayer = "KONSTRUKCE";

    /// <summary>Vrstva pro čárky perforace.</summary>
    public const string PerforationLayer = "PERFORACE";

    /// <summary>Výška textu kóty v mm (modelový prostor).</summary>
    public const double DimensionTextHeight = 3.5;

    /// <summary>Název rozšiřující aplikace pro metadata v XDATA.</summary>
    public const string AppName = "ALVOVIK";

    /// <summary>Skica jako CAD dokument; kóty na vrstvě KOTY, metadata skici v XDATA.</summary>
    public static CadDocument ToDocument(Sketch sketch)
    {
        // Units are set to millimetres, which Load's unit switch maps to a scale of 1, so
        // coordinates read back unchanged.
        var document = new CadDocument(ACadVersion.AC1027);
        document.Header.InsUnits = UnitsType.Millimeters;
        // Layer colors are ACI indices passed to AddLayer; only layers for existing content are
        // created here, because the perforation layer is added on demand below.
        var cut = AddLayer(document, CutLayer, 7);
        var mark = AddLayer(document, MarkingLayer, 6);
        var dimension = AddLayer(document, DimensionLayer, 3);
        var construction = AddLayer(document, ConstructionLayer, 8);

        // Čárkovaný typ čáry pro konstrukční vrstvu
        var dashed = new LineType("DASHED") { Description = "Dashed __ __ __" };
        // In a DXF linetype a positive segment length is drawn and a negative one is a gap, so
        // this pattern repeats 4 units of line and 2 units of gap.
        dashed.AddSegment(new LineType.Segment { Length = 4 });
        dashed.AddSegment(new LineType.Segment { Length = -2 });
        document.LineTypes.Add(dashed);
        construction.LineType = dashed;
        // Stays null until the first perforated cut entity appears, so sketches without
        // perforation get no PERFORACE layer.
        ACadSharp.Tables.Layer? convexPerforation = null;

        // Styl kót: výška textu 3.5 mm, šipky 2.5 mm, přesah vynášecí čáry 1.5 mm, dvě desetinná místa
        var style = new DimensionStyle(AppName)
        {
            TextHeight = DimensionTextHeight,
            ArrowSize = 2.5,
            ExtensionLineExtension = 1.5,
            ExtensionLineOffset = 1,
            DecimalPlaces = 2,
            ZeroHandling = ZeroHandling.SuppressDecimalTrailingZeroes
        };
        // The style is named after AppName and must be in the document's table before dimensions
        // reference it in ToDimension.
        document.DimensionStyles.Add(style);

        // Dvojice zdroj–entita pro zápis XDATA
        var written = new List<(SketchEntity Source, Entity Target)>();
        // Every DXF entity created here goes through AddToSketch, which records the source/target
        // pair that WriteSketchData later uses to attach XDATA.
        foreach (var source in sketch.Entities)
        {
            switch (source)
            {
                // A perforated cut line becomes one DXF Line per dash, and every dash is paired
                // with the same source, so all of them carry identical XDATA. Load then keeps only
                // the first entity with that Id.
                case SketchLine perforated when source.IsPerforation && source.Layer == SketchLayer.Cut:
                    convexPerforation ??= AddLayer(document, PerforationLayer, 1);
                    var dashes = perforated.Dashes();
                    foreach (var (a, b) in dashes) AddToSketch(source, new Line { StartPoint = Xyz(a), EndPoint = Xyz(b), Layer = convexPerforation }, document, written);
                    // With no dashes, the whole line is drawn on the construction layer, so the
                    // entity still exists in the file and can carry its PERF record.
                    if (dashes.Count == 0) AddToSketch(source, new Line { StartPoint = Xyz(perforated.A), EndPoint = Xyz(perforated.B), Layer = construction }, document, written);
                    continue;
                // Non-perforated lines, and perforated lines outside the cut layer, are drawn as
                // ordinary lines on their own layer.
                case SketchLine line:
                    AddToSketch(source, new Line { StartPoint = Xyz(line.A), EndPoint = Xyz(line.B), Layer = LayerOf(source, cut, mark, construction) }, document, written);
                    break;
                case SketchCircle or SketchArc when source.IsPerforation && source.Layer == SketchLayer.Cut:
                    convexPerforation ??= AddLayer(document, PerforationLayer, 1);
                    // The circle and arc branches differ only in which DashArcs overload is
                    // called; both yield arc pieces with center, radius, start and sweep.
                    var arcs = source is SketchCircle dashedCircle ? dashedCircle.DashArcs() : ((SketchArc)source).DashArcs();
                    if (arcs.Count == 0)
                    {
                        // As with lines, a dashless perforation is kept as a whole circle or arc
                        // on the construction layer so that its PERFC record has a carrier.
                        if (source is SketchCircle wholeCircle)
                            AddToSketch(source, new Circle { Center = Xyz(wholeCircle.Center), Radius = wholeCircle.Radius, Layer = construction }, document, written);
                        else if (source is SketchArc wholeArc)
                            AddToSketch(source, new Arc { Center = Xyz(wholeArc.Center), Radius = wholeArc.Radius, StartAngle = SketchMath.NormalizeAngle(wholeArc.StartAngle), EndAngle = SketchMath.NormalizeAngle(wholeArc.StartAngle + wholeArc.SweepAngle), Layer = construction }, document, written);
                    }
                    // Each dash becomes a DXF arc on the perforation layer, using the same start
                    // and end conversion as a plain arc.
                    foreach (var dash in arcs)
                        AddToSketch(source, new Arc { Center = Xyz(dash.Center), Radius = dash.Radius, StartAngle = SketchMath.NormalizeAngle(dash.StartAngle), EndAngle = SketchMath.NormalizeAngle(dash.StartAngle + dash.SweepAngle), Layer = convexPerforation }, document, written);
                    continue;
                case SketchCircle circle:
                    AddToSketch(source, new Circle { Center = Xyz(circle.Center), Radius = circle.Radius, Layer = LayerOf(source, cut, mark, construction) }, document, written);
                    break;
                case SketchArc arc:
                    // DXF arcs run counterclockwise from StartAngle to EndAngle, so the end is the
                    // start plus the sweep, wrapped. For example, a start of 350° with a 20° sweep
                    // gives 370°, which wraps to 10°.
                    AddToSketch(source, new Arc { Center = Xyz(arc.Center), Radius = arc.Radius, StartAngle = SketchMath.NormalizeAngle(arc.StartAngle), EndAngle = SketchMath.NormalizeAngle(arc.StartAngle + arc.SweepAngle), Layer = LayerOf(source, cut, mark, construction) }, document, written);
                    break;
                case SketchText text:
                    // The sketch stores rotation in degrees and the DXF entity takes radians. Only
                    // cut text lands on the cut layer; marking and construction text both go to
                    // the marking layer.
                    AddToSketch(source, new TextEntity { Value = text.Text, InsertPoint = Xyz(text.Position), Height = text.Height, Rotation = text.RotationDegrees * Math.PI / 180, Layer = text.Layer == SketchLayer.Cut ? cut : mark }, document, written);
                    break;
                case SketchDimension dim:
                    // A null result means the dimension kind has no DXF form; nothing is added and
                    // the entity gets no XDATA.
                    var entity = ToDimension(dim, style);
                    if (entity == null) break;
                    entity.Layer = dimension;
                    AddToSketch(source, entity, document, written);
                    try
                    {
                        // UpdateBlock generates the dimension's anonymous block with its rendered
                        // text. For diameters, each text child in that block gets a Ø prefix
                        // unless it already contains one.
                        entity.UpdateBlock();
                        if (dim.Kind == DimensionKind.Diameter && entity.Block != null)
                        {
                            foreach (var child in entity.Block.Entities)
                            {
                                if (child is MText mt && !mt.Value.Contains('Ø')) mt.Value = "Ø" + mt.Value;
                                else if (child is TextEntity te && !te.Value.Contains('Ø')) te.Value = "Ø" + te.Value;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException or ArgumentException or NotImplementedException) { }
                    break;
            }
        }
        // Metadata is written only after every entity exists, because constraint records are
        // attached to the entity that owns them.
        WriteSketchData(document, sketch, written);
        return document;
    }

    /// <summary>Do XDATA doplní identifikátory, barvy, skupiny, písma, perforace, data kót a vazby.</summary>
    private static void WriteSketchData(CadDocument document, Sketch sketch, List<(SketchEntity Source, Entity Target)> written)
    {
        // A single AppId is registered, and every record list in the loop below is stored under
        // it; SketchData reads records back by this name.
        var appId = new AppId(AppName);
        document.AppIds.Add(appId);
        // Each constraint is stored once, on the record list of its first referenced entity. A
        // constraint whose first id is Guid.Empty is not stored at all.
        var constraintData = new Dictionary<Guid, List<string>>();
        foreach (var constraint in sketch.Constraints)
        {
            var owner = constraint.Entities().FirstOrDefault();
            if (owner == Guid.Empty) continue;
            if (!constraintData.TryGetValue(owner, out var data)) constraintData[owner] = data = [];
            // Six '|' separated fields: kind, constraint id, two point references and two entity
            // ids, with empty strings for nulls. ReadSketchData accepts a "C" record only when it
            // has exactly six fields.
            data.Add($"C={constraint.Kind}|{constraint.Id:N}|{Ref(constraint.P1)}|{Ref(constraint.P2)}|{Id(constraint.E1)}|{Id(constraint.E2)}");
        }
        foreach (var (source, target) in written)
        {
            // ID always comes first, so ReadSketchData restores the Id before any later record
            // (such as PERFC) copies it.
            var records = new List<ExtendedDataRecord> { new ExtendedDataString($"ID={source.Id:N}") };
            if (source.ColorLayer >= 0)
            {
                // A non-negative ColorLayer is a palette index. It is stored as text and also
                // applied as the visible true color, with the index clamped into the palette
                // range.
                records.Add(new ExtendedDataString($"LB={source.ColorLayer.ToString(CultureInfo.InvariantCulture)}"));
                int rgb = LightBurnPalette.Colors[Math.Clamp(source.ColorLayer, 0, LightBurnPalette.Colors.Count - 1)];
                // The palette entry is packed as 0xRRGGBB; for example, 0x00FF80 splits into R 0,
                // G 255 and B 128.
                target.Color = new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
            }
            if (source.Group is { } grp) records.Add(new ExtendedDataString($"GRP={grp:N}"));
            if (source.Fill) records.Add(new ExtendedDataString("FILL=1"));
            if (source is SketchText outline && outline.IsOutlineFont)
                records.Add(new ExtendedDataString($"FONT={outline.Font}|{(outline.Bold ? "1" : "0")}|{(outline.Italic ? "1" : "0")}|{outline.Spacing.ToString("R", CultureInfo.InvariantCulture)}|{(outline.Weld ? "1" : "0")}|{(outline.Layer == SketchLayer.Cut ? "C" : "M")}"));
            if (source is SketchLine plainDash && source.IsPerforation)
                records.Add(new ExtendedDataString($"PERF={string.Join(";", new[] { plainDash.A.X, plainDash.A.Y, plainDash.B.X, plainDash.B.Y, plainDash.Dash, plainDash.Gap }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))};{(plainDash.GapAtEnds ? "1" : "0")}{PhaseData(source)}"));
            if (source is SketchCircle or SketchArc && source.IsPerforation)
            {
                // A circle is written as an arc with start 0 and sweep 2π; the reader turns any
                // sweep of at least 2π − 1e-9 back into a circle.
                var c = source is SketchCircle cc ? cc.Center : ((SketchArc)source).Center;
                var radius = source is SketchCircle rr ? rr.Radius : ((SketchArc)source).Radius;
                var start = source is SketchCircle ? 0.0 : ((SketchArc)source).StartAngle;
                var sweep = source is SketchCircle ? Math.PI * 2 : ((SketchArc)source).SweepAngle;
                // Seven numbers plus the flag give 8 fields, or 10 with the phase pair, matching
                // the PERFC check in ReadSketchData.
                records.Add(new ExtendedDataString($"PERFC={string.Join(";", new[] { c.X, c.Y, radius, start, sweep, source.Dash, source.Gap }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))};{(source.GapAtEnds ? "1" : "0")}{PhaseData(source)}"));
            }
            if (source is SketchDimension driving)
            {
                // DRV is written for every dimension. NAME and FRM are written only when set, and
                // REF only when at least one of Ref1 or Target is set.
                records.Add(new ExtendedDataString($"DRV={(driving.Driving ? "1" : "0")}"));
                if (driving.Name != null) records.Add(new ExtendedDataString($"NAME={driving.Name}"));
                if (driving.Formula != null) records.Add(new ExtendedDataString($"FRM={driving.Formula}"));
                if (driving.Ref1 != null || driving.Target != null)
                    records.Add(new ExtendedDataString($"REF={Ref(driving.Ref1)}|{Ref(driving.Ref2)}|{Id(driving.Target)}|{Id(driving.Target2)}"));
            }
            if (constraintData.TryGetValue(source.Id, out var cs))
                foreach (var c in cs) records.Add(new ExtendedDataString(c));
            // All records for one target go into a single extended data entry; the dashes of one
            // perforation each receive the same list contents.
            target.ExtendedData.Add(appId, records);
        }
    }

    /// <summary>
    /// A point reference is serialized as "entityGuidN:Role"; null becomes the empty string, which
    /// ParseRef turns back into null.
    /// </summary>
    private static string Ref(SketchPointRef? r) => r is { } p ? p.Entity.ToString("N") + ":" + p.Role : "";
    private static string Id(Guid? g) => g?.ToString("N") ?? "";
    private static SketchPointRef? ParseRef(string s)
    {
        // The colon must exist after at least one character. Both the Guid and the PointRole must
        // parse, otherwise the result is null instead of an exception.
        int at = s.IndexOf(':');
        return at > 0 && Guid.TryParse(s[..at], out var eid) && Enum.TryParse<PointRole>(s[(at + 1)..], out var role) ? new SketchPointRef(eid, role) : null;
    }
    private static Guid? ParseId(string s) => Guid.TryParse(s, out var g) ? g : null;
    /// <summary>
    /// Appends ";phase;backward" only when DashPhase is set, which is what changes the PERF and
    /// PERFC field counts by two.
    /// </summary>
    private static string PhaseData(SketchEntity e) => e.DashPhase is { } phase ? $";{phase.ToString("R", CultureInfo.InvariantCulture)};{(e.DashBackward ? "1" : "0")}" : "";
    /// <summary>
    /// The phase is applied only when exactly two fields follow index `at` and the first of them
    /// parses. For a 9-field PERF record, at = 7 reads v[7] as the phase and v[8] as the backward
    /// flag.
    /// </summary>
    private static SketchEntity WithPhase(SketchEntity e, string[] v, int at) => v.Length == at + 2 && double.TryParse(v[at], NumberStyles.Float, CultureInfo.InvariantCulture, out var phase)
        ? e with { DashPhase = phase, DashBackward = v[at + 1] == "1" }
        : e;

    /// <summary>
    /// Records are applied in stored order, each producing a new entity through `with`, so later
    /// records see what earlier ones set. Constraint records are not applied to the entity; they go
    /// into the shared dictionary.
    /// </summary>
    private static SketchEntity ReadSketchData(SketchEntity e, List<string> data, Dictionary<Guid, SketchConstraint> constraints)
    {
        foreach (var item in data)
        {
            var at = item.IndexOf('=');
            // Items without '=' or with an empty key are skipped. Splitting at the first '=' lets
            // values such as formulas contain '='.
            if (at <= 0) continue;
            var key = item[..at];
            var value = item[(at + 1)..];
            switch (key)
            {
                case "ID" when Guid.TryParse(value, out var id):
                    e = e with { Id = id };
                    break;
                case "FONT" when e is SketchText text:
                    var p = value.Split('|');
                    // FONT is applied only when all six fields are present and the spacing parses;
                    // otherwise the text keeps what it had.
                    if (p.Length >= 6 && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var spacing)) e = text with { Font = p[0], Bold = p[1] == "1", Italic = p[2] == "1", Spacing = spacing, Weld = p[4] == "1", Layer = p[5] == "C" ? SketchLayer.Cut : SketchLayer.Marking };
                    break;
                case "FILL":
                    e = e with { Fill = value == "1" };
                    break;
                case "GRP" when Guid.TryParse(value, out var gid):
                    e = e with { Group = gid };
                    break;
                case "LB" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li):
                    // The index is clamped to the range from -1 up to the last palette index, so
                    // an out-of-range value still yields a usable color or "no color".
                    e = e with { ColorLayer = Math.Clamp(li, -1, LightBurnPalette.Colors.Count - 1) };
                    break;
                case "PERF" when e is SketchLine dashedLine:
                    var p0 = value.Split(';');
                    // The record is ignored unless it has 7 or 9 fields and the first six parse as
                    // numbers, which makes the Num calls below safe.
                    if (p0.Length is not (7 or 9) || !p0.Take(6).All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) break;
                    // The line's geometry is replaced by the stored full line, and its layer is
                    // forced to cut. Every dash loaded from the file therefore rebuilds the same
                    // perforated line.
                    e = WithPhase(dashedLine with { A = new Point2D(Num(0, p0), Num(1, p0)), B = new Point2D(Num(2, p0), Num(3, p0)), Dash = Num(4, p0), Gap = Num(5, p0), GapAtEnds = p0[6] == "1", Layer = SketchLayer.Cut }, p0, 7);
                    break;
                case "PERFC":
                    var p1 = value.Split(';');
                    if (p1.Length is not (8 or 10) || !p1.Take(7).All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) break;
                    var dashCenter = new Point2D(Num(0, p1), Num(1, p1));
                    // The entity is rebuilt as a circle or arc from the stored parameters; a sweep
                    // of at least 2π − 1e-9 means the writer's full circle.
                    SketchEntity dashed = Num(4, p1) >= Math.PI * 2 - 1e-9 ? new SketchCircle(dashCenter, Num(2, p1)) : new SketchArc(dashCenter, Num(2, p1), Num(3, p1), Num(4, p1));
                    // Because PERFC replaces the entity, Id, ColorLayer and Group are copied from
                    // the current entity; the writer places ID, LB and GRP before PERFC so they
                    // are already restored.
                    e = WithPhase(dashed with { Id = e.Id, ColorLayer = e.ColorLayer, Group = e.Group, Dash = Num(5, p1), Gap = Num(6, p1), GapAtEnds = p1[7] == "1", Layer = SketchLayer.Cut }, p1, 8);
                    break;
                case "DRV" when e is SketchDimension drivingCommand:
                    e = drivingCommand with { Driving = value == "1" };
                    break;
                case "NAME" when e is SketchDimension namedDimension:
                    e = namedDimension with { Name = value };
                    break;
                case "FRM" when e is SketchDimension formulaDimension:
                    e = formulaDimension with { Formula = value };
                    break;
                case "REF" when e is SketchDimension refedDimension:
                    var refs = value.Split('|');
                    // Malformed REF records, meaning anything other than four fields, leave the
                    // dimension's references untouched.
                    if (refs.Length == 4) e = refedDimension with { Ref1 = ParseRef(refs[0]), Ref2 = ParseRef(refs[1]), Target = ParseId(refs[2]), Target2 = ParseId(refs[3]) };
                    break;
                case "C":
                    var c = value.Split('|');
                    // Entries are keyed by constraint id, so the same constraint stored on several
                    // entities (for example, perforation dashes) collapses to one. Unknown kinds
                    // or bad ids are ignored.
                    if (c.Length == 6 && Enum.TryParse<ConstraintKind>(c[0], out var kind) && Guid.TryParse(c[1], out var cid))
                        constraints[cid] = new SketchConstraint(kind) { Id = cid, P1 = ParseRef(c[2]), P2 = ParseRef(c[3]), E1 = ParseId(c[4]), E2 = ParseId(c[5]) };
                    break;
            }
        }
        return e;
    }

    /// <summary>XDATA ALVOVIKu jako texty.</summary>
    private static List<string> SketchData(Entity e)
    {
        // Collects only string records under an app name equal to AppName, ignoring case; records
        // of other types and other apps are ignored.
        var data = new List<string>();
        foreach (var (appId, xdata) in e.ExtendedData)
            if (string.Equals(appId.Name, AppName, StringComparison.OrdinalIgnoreCase))
                foreach (var record in xdata.Records)
                    if (record is ExtendedDataString s) data.Add(s.Value);
        return data;
    }

    /// <summary>Perforace, ze které nevznikne žádná čárka.</summary>
    private static bool HasNoDash(SketchEntity e) => e.IsPerforation && e switch
    {
        SketchLine l => l.Dashes().Count == 0,
        SketchCircle c => c.DashArcs().Count == 0,
        SketchArc a => a.DashArcs().Count == 0,
        _ => false
    };

    /// <summary>Načte DXF soubor jako skicu; <paramref name="skipped"/> je počet nepodporovaných entit.</summary>
    public static Sketch Load(string path, out int skipped)
    {
        // The stream is disposed when the method returns, after the document has been fully read.
        using var stream = File.OpenRead(path);
        return Load(stream, out skipped);
    }

    /// <summary>Obdoba k <see cref="Load(string,out int)"/> ze streamu.</summary>
    public static Sketch Load(Stream stream, out int skipped)
        => Load(DxfReader.Read(stream), out skipped);

    /// <summary>
    /// Barva entity jako index palety LightBurnu (nejbližší barva); černá, bílá a entity bez vlastní barvy dávají -1.
    /// </summary>
    internal static int ColorLayerOf(Entity e, int blockColor)
    {
        // A ByBlock color takes the color passed down from the enclosing insert, and ByLayer
        // resolves through the entity's layer. If a ByLayer or ByBlock color still remains, the
        // result is -1.
        var c = e.Color;
        if (c.IsByBlock) return blockColor;
        if (c.IsByLayer) c = e.Layer?.Color ?? Color.ByLayer;
        if (c.IsByLayer || c.IsByBlock) return -1;
        // ACI indices 0, 7 and 255 count as "no color", as do true colors that are pure black or
        // white. Every other color maps to the nearest palette entry.
        if (!c.IsTrueColor && c.Index is (0 or 7 or 255)) return -1;
        int rgb = c.R << 16 | c.G << 8 | c.B;
        return rgb == 0 || rgb == 0xFFFFFF ? -1 : LightBurnPalette.NearestRgb(rgb);
    }

    internal static DxfImportResult ColorsFromDocument(DxfImportResult result, CadDocument document)
    {
        // A result without parts has nothing to color, so the document is not reloaded.
        if (result.Parts.Count == 0) return result;
        try
        {
            // The document is reloaded as a sketch only when some model or block entity has a
            // usable color. The wider 0.05 tolerance in WithColors allows for geometry that the
            // importer has changed slightly.
            bool colored = document.Entities.Concat(document.BlockRecords.SelectMany(r => r.Entities)).Any(e => ColorLayerOf(e, -1) >= 0);
            if (!colored) return result;
            var sketch = Load(document, out _);
            return WithColors(result, sketch, 0.05);
        }
        catch (Exception) { return result; }
    }

    /// <summary>Sestaví skicu z CAD dokumentu: bloky se rozloží, jednotky převedou na mm a metadata obnoví z XDATA.</summary>
    public static Sketch Load(CadDocument doc, out int skipped)
    {
        // Rozměry v jiných jednotkách se převádějí do mm
        double unitScale = doc.Header.InsUnits switch { UnitsType.Inches => 25.4, UnitsType.Meters => 1000, UnitsType.Centimeters => 10, UnitsType.Feet => 304.8, _ => 1 };

        var list = new List<SketchEntity>();
        var constraints = new Dictionary<Guid, SketchConstraint>();
        int skippedCount = 0;

        // Recursive local function: m is the accumulated transform from the entity's own
        // coordinates to sketch millimetres, depth counts insert nesting, and blockColor is the
        // color that ByBlock entities inherit.
        void Add(Entity e, Affine2D m, int depth, int blockColor = -1)
        {
            int color = ColorLayerOf(e, blockColor);
            // scale is the uniform scale factor and angle is the rotation of the transformed x
            // axis. similarity holds when both columns have equal length, are perpendicular and
            // are not mirrored; only then can circles and arcs stay exact.
            double scale = Math.Sqrt(Math.Abs(m.Determinant));
            double angle = Math.Atan2(m.M21, m.M11);
            bool similarity = Math.Abs(Math.Sqrt(m.M11 * m.M11 + m.M21 * m.M21) - Math.Sqrt(m.M12 * m.M12 + m.M22 * m.M22)) < 1e-9 * Math.Max(1, scale) && Math.Abs(m.M11 * m.M12 + m.M21 * m.M22) < 1e-9 * Math.Max(1, scale * scale) && m.Determinant > 0;
            // Entities added from here on come from e; the index lets the color and XDATA steps
            // below touch only those entities.
            int before = list.Count;
            // A layer named KONSTRUKCE gives construction, a layer whose name contains a marking
            // name gives marking, and anything else, including PERFORACE, gives cut.
            var layer = string.Equals(e.Layer?.Name, ConstructionLayer, StringComparison.OrdinalIgnoreCase) ? SketchLayer.Construction : IsMarking(e.Layer?.Name) ? SketchLayer.Marking : SketchLayer.Cut;
            switch (e)
            {
                case Line line:
                    list.Add(new SketchLine(P(line.StartPoint), P(line.EndPoint)) { Layer = layer });
                    break;
                // ACadSharp's Arc derives from Circle, so arcs are excluded here to reach their
                // own case.
                case Circle circle when e is not Arc:
                    if (similarity) list.Add(new SketchCircle(P(circle.Center), circle.Radius * scale) { Layer = layer });
                    else AddPoints(Sample(circle.Center, circle.Radius, 0, Math.PI * 2), false);
                    break;
                case Arc arc:
                    double sweep = SketchMath.NormalizeAngle(arc.EndAngle - arc.StartAngle);
                    // Equal start and end angles mean a full turn, not an empty arc.
                    if (sweep < 1e-12) sweep = Math.PI * 2;
                    if (similarity) list.Add(new SketchArc(P(arc.Center), arc.Radius * scale, arc.StartAngle + angle, sweep) { Layer = layer });
                    else AddPoints(Sample(arc.Center, arc.Radius, arc.StartAngle, sweep), false);
                    break;
                case LwPolyline pl:
                    // Mirroring reverses the turning direction, so bulges are negated when the
                    // determinant is negative.
                    AddPolyline(list, [.. pl.Vertices.Select(v => (m.Apply(new Point2D(v.Location.X, v.Location.Y)), m.Determinant < 0 ? -v.Bulge : v.Bulge))], pl.IsClosed, layer);
                    break;
                case Polyline2D p2:
                    // Spline frame control points are not on the curve, so they are dropped before
                    // the vertices are converted.
                    AddPolyline(list, [.. p2.Vertices.Where(v => (v.Flags & VertexFlags.SplineFrameControlPoint) == 0).Select(v => (P(v.Location), m.Determinant < 0 ? -v.Bulge : v.Bulge))], p2.IsClosed, layer);
                    break;
                case Polyline3D p3:
                    // 3D polylines are projected onto XY and joined with straight segments.
                    AddPoints([.. p3.Vertices.Select(v => P(v.Location))], p3.IsClosed);
                    break;
                case Ellipse ellipse:
                    var major = new Point2D(ellipse.MajorAxisEndPoint.X, ellipse.MajorAxisEndPoint.Y);
                    if (major.Length <= 0 || ellipse.RadiusRatio <= 0) break;
                    // The minor axis is the major axis turned 90° and scaled by the ratio; a
                    // negative normal Z mirrors it.
                    double normal = ellipse.Normal.Z < 0 ? -1 : 1;
                    var minor = new Point2D(-major.Y * ellipse.RadiusRatio * normal, major.X * ellipse.RadiusRatio * normal);
                    var sweepE = ellipse.StartParameter;
                    var endE = ellipse.EndParameter;
                    while (endE <= sweepE) endE += Math.PI * 2;
                    // The parameter range is first made increasing, then split into steps of at
                    // most π/48 with at least 24 of them. A full ellipse therefore gets 96
                    // segments.
                    int countE = Math.Max(24, (int)Math.Ceiling((endE - sweepE) / (Math.PI / 48)));
                    var pointsE = new List<Point2D>(countE + 1);
                    for (int i = 0; i <= countE; i++)
                    {
                        var (st, ct) = Math.SinCos(sweepE + (endE - sweepE) * i / countE);
                        pointsE.Add(m.Apply(new Point2D(ellipse.Center.X + major.X * ct + minor.X * st, ellipse.Center.Y + major.Y * ct + minor.Y * st)));
                    }
                    AddPoints(pointsE, false);
                    break;
                case Spline spline:
                    // Tolerance zploštění v mm po transformaci
                    var tol = 0.01 / Math.Max(1e-9, scale);
                    List<Point2D> flat;
                    // A valid NURBS needs at least degree + 1 control points and exactly control
                    // points + degree + 1 knots. Otherwise fit points are joined by straight
                    // lines, and if neither is usable the spline counts as skipped.
                    if (spline.ControlPoints.Count >= spline.Degree + 1 && spline.Knots.Count == spline.ControlPoints.Count + spline.Degree + 1)
                        flat = new Nurbs([.. spline.ControlPoints.Select(c => new Point2D(c.X, c.Y))], spline.Knots, spline.Weights, spline.Degree).Flatten(tol);
                    else if (spline.FitPoints.Count >= 2)
                        flat = [.. spline.FitPoints.Select(c => new Point2D(c.X, c.Y))];
                    else { skippedCount++; break; }
                    AddPoints([.. flat.Select(m.Apply)], (spline.Flags & (SplineFlags.Periodic | SplineFlags.Closed)) != 0);
                    break;
                // Nesting deeper than 8 levels, or an insert without a block, falls through to the
                // default case and is counted as skipped.
                case Insert { Block: not null } insert when depth < 8:
                    var basePoint = insert.Block.BlockEntity?.BasePoint ?? XYZ.Zero;
                    int columns = Math.Max(1, insert.ColumnCount), rows = Math.Max(1, insert.RowCount);
                    for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        var local = Affine2D.Rotation(insert.Rotation);
                        var offset = local.Apply(new Point2D(c * insert.ColumnSpacing, r * insert.RowSpacing));
                        // Each array cell maps block coordinates by moving the base point to the
                        // origin, scaling, rotating, and then translating to the insert point plus
                        // the rotated cell offset.
                        var placement = Affine2D.Translation(insert.InsertPoint.X + offset.X, insert.InsertPoint.Y + offset.Y) * local * Affine2D.Scale(insert.XScale, insert.YScale) * Affine2D.Translation(-basePoint.X, -basePoint.Y);
                        // Children inherit this insert's color for ByBlock. Because depth grows,
                        // their own XDATA is never read.
                        foreach (var child in insert.Block.Entities) Add(child, m * placement, depth + 1, color);
                    }
                    break;
                case TextEntity text:
                    list.Add(new SketchText(P(text.InsertPoint), text.Height * scale, DxfImporter.DecodeText(text.Value), (text.Rotation + angle) * 180 / Math.PI));
                    break;
                case DimensionLinear dimension:
                    // Rotace kóty určuje směr měření
                    bool vertical = Math.Abs(Math.Sin(dimension.Rotation)) > 0.7;
                    list.Add(new SketchDimension(vertical ? DimensionKind.Vertical : DimensionKind.Horizontal, P(dimension.FirstPoint), P(dimension.SecondPoint), P(dimension.DefinitionPoint)));
                    break;
                case DimensionOrdinate ordinate:
                    var leaderEnd = P(ordinate.LeaderEndpoint);
                    list.Add(new SketchDimension(ordinate.IsOrdinateTypeX ? DimensionKind.Horizontal : DimensionKind.Vertical, P(ordinate.DefinitionPoint), P(ordinate.FeatureLocation), leaderEnd) { Ordinate = true });
                    break;
                case DimensionAligned dimension:
                    list.Add(new SketchDimension(DimensionKind.Aligned, P(dimension.FirstPoint), P(dimension.SecondPoint), P(dimension.DefinitionPoint)));
                    break;
                case DimensionRadius dimension:
                    list.Add(new SketchDimension(DimensionKind.Radius, P(dimension.DefinitionPoint), P(dimension.AngleVertex), P(dimension.TextMiddlePoint)));
                    break;
                case DimensionDiameter dimension:
                    var rimD = P(dimension.DefinitionPoint);
                    var opposite = P(dimension.AngleVertex);
                    // The sketch stores the circle's center, which is the midpoint between the rim
                    // point and the opposite point; ToDimension writes the opposite point back as
                    // AngleVertex.
                    list.Add(new SketchDimension(DimensionKind.Diameter, new Point2D((opposite.X + rimD.X) / 2, (opposite.Y + rimD.Y) / 2), rimD, P(dimension.TextMiddlePoint)));
                    break;
                case DimensionAngular3Pt dimension:
                    list.Add(new SketchDimension(DimensionKind.Angle, P(dimension.AngleVertex), P(dimension.FirstPoint), P(dimension.DefinitionPoint)) { P3 = P(dimension.SecondPoint) });
                    break;
                default:
                    skippedCount++;
                    // Returning here skips the color and XDATA steps for unsupported entities.
                    return;
            }

            // Barva entity platí pro všechny entity skici, které z ní vznikly
            if (color >= 0)
                for (int j = before; j < list.Count; j++)
                    if (list[j] is not SketchDimension && list[j].ColorLayer < 0) list[j] = list[j] with { ColorLayer = color };

            // XDATA se čtou jen u entit modelu, ze kterých vznikla právě jedna entita skici
            if (depth == 0 && list.Count == before + 1)
                list[^1] = ReadSketchData(list[^1], SketchData(e), constraints);

            Point2D P(XYZ p) => m.Apply(new Point2D(p.X, p.Y));

            // Segments shorter than 1e-9 are dropped. A closing segment is added only for more
            // than two points whose ends are not already equal.
            void AddPoints(List<Point2D> pts, bool closed)
            {
                for (int i = 1; i < pts.Count; i++)
                    if ((pts[i] - pts[i - 1]).Length > 1e-9) list.Add(new SketchLine(pts[i - 1], pts[i]) { Layer = layer });
                if (closed && pts.Count > 2 && (pts[0] - pts[^1]).Length > 1e-9)
                    list.Add(new SketchLine(pts[^1], pts[0]) { Layer = layer });
            }

            List<Point2D> Sample(XYZ center, double r, double a0, double sweep)
            {
                const double da = Math.PI / 36;
                // The step is 5° with at least 8 steps, so a full circle becomes 72 segments.
                int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / da));
                var pts = new List<Point2D>(steps + 1);
                for (int i = 0; i <= steps; i++)
                {
                    var a = a0 + sweep * i / steps;
                    pts.Add(m.Apply(new Point2D(center.X + r * Math.Cos(a), center.Y + r * Math.Sin(a))));
                }
                return pts;
            }
        }

        var perforations = new HashSet<Guid>();
        // HashSet.Add returns false for an Id already seen, so every repeat of a perforation Id is
        // flagged and only the first occurrence survives.
        bool Known(SketchEntity x) => x.IsPerforation && !perforations.Add(x.Id);

        foreach (var e in doc.Entities) Add(e, Affine2D.Scale(unitScale, unitScale), 0);
        // Anonymous blocks (names starting with '*') and those starting with '$' are excluded from
        // this fallback.
        if (list.Count == 0) // Některé DXF drží celý výkres v definicích bloků místo modelu
            foreach (var block in doc.BlockRecords.Where(b => !b.Name.StartsWith('*') && !b.Name.StartsWith('$')))
                foreach (var e in block.Entities) Add(e, Affine2D.Scale(unitScale, unitScale), 0);
        skipped = skippedCount;
        // Čárky jedné perforace nesou stejné Id — ponechá se první z nich
        list.RemoveAll(Known);
        var known = list.Select(x => x.Id).ToHashSet();
        // Constraints are kept only when every entity they reference survived loading;
        // SketchSolver.Prune then processes the resulting sketch.
        return SketchSolver.Prune(Sketch.Empty.AddRange(list).AddConstraints(constraints.Values.Where(c => c.Entities().All(known.Contains))));
    }

    /// <summary>Vrstva, jejíž název obsahuje některý ze značkovacích názvů importu.</summary>
    private static bool IsMarking(string? layer)
        => layer != null && DxfImportOptions.Default.MarkingLayers.Any(m => layer.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Lomená čára s výdutěmi (bulge) jako úsečky a oblouky skici.</summary>
    private static void AddPolyline(List<SketchEntity> list, List<(Point2D Position, double Bulge)> v, bool closed, SketchLayer layer)
    {
        int n = v.Count;
        // A closed polyline has n segments, with the last one wrapping to vertex 0 through the
        // modulo; an open one has n − 1. An empty open list gives −1 and no iterations.
        for (int i = 0, segments = closed ? n : n - 1; i < segments; i++)
        {
            var (a, bulge) = v[i];
            var b = v[(i + 1) % n].Position;
            if ((b - a).Length < 1e-9) continue;
            if (Math.Abs(bulge) < 1e-12) list.Add(new SketchLine(a, b) { Layer = layer });
            else
            {
                // Bulge is tan(θ/4), so θ = 4·atan(bulge). For example, bulge 1 gives θ = π, and a
                // chord of 10 gives radius 5 with h = 0, so the center is the chord's midpoint.
                double theta = 4 * Math.Atan(bulge), chord = (b - a).Length;
                double radius = Math.Abs(chord / (2 * Math.Sin(theta / 2)));
                var mid = new Point2D((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                double h = Math.Sqrt(Math.Max(0, radius * radius - chord * chord / 4));
                var u = (b - a) * (1 / chord);
                var left = new Point2D(-u.Y, u.X);
                // The center lies left of a→b for a positive bulge with less than a half turn; the
                // side flips for negative bulges and for turns beyond π.
                double side = (bulge > 0) == (Math.Abs(theta) < Math.PI) ? 1 : -1;
                var center = mid + left * (side * h);
                // Sketch arcs sweep counterclockwise, so a positive bulge starts at a, and a
                // negative bulge sweeps the same angle starting from b.
                var arc = bulge > 0 ? SketchArcFrom(center, radius, a, Math.Abs(theta)) : SketchArcFrom(center, radius, b, Math.Abs(theta));
                list.Add(arc with { Layer = layer });
            }
        }
    }

    /// <summary>Oblouk podle středu, poloměru, startu a úhlovýho rozpětí.</summary>
    private static SketchArc SketchArcFrom(Point2D c, double r, Point2D start, double sweep)
        => new(c, r, Math.Atan2(start.Y - c.Y, start.X - c.X), sweep);

    /// <summary>Převede skicu na díly přes import DXF v mm; konstrukce, kóty a perforace bez čárek se vynechají.</summary>
    public static DxfImportResult ToParts(Sketch sketch, string name, DxfImportOptions? options = null)
    {
        bool engraved = false;
        // When promotion happens, the promoted engraving becomes cut, and the import result gets
        // an informational issue.
        var promote = EngravingToPromote(sketch);
        if (promote.Count > 0)
        {
            sketch = sketch with { Entities = [.. sketch.Entities.Select(e => promote.Contains(e.Id) ? e with { Layer = SketchLayer.Cut } : e)] };
            engraved = true;
        }
        // Texty se rozloží na křivky
        sketch = SketchFonts.ExpandTexts(sketch);
        // Construction, dimensions and dashless perforations are removed, so only cuttable and
        // engraved geometry reaches the importer.
        var cad = sketch with { Entities = sketch.Entities.RemoveAll(e => e.Layer == SketchLayer.Construction || e is SketchDimension || HasNoDash(e)) };
        using var stream = new MemoryStream(ToBytes(cad));
        var result = DxfImporter.Import(stream, name, (options ?? DxfImportOptions.Default) with { Units = DrawingUnits.Millimetres, OpenCutLines = true });
        if (engraved) result = result with { Issues = [.. result.Issues, new ImportIssue(ImportSeverity.Info, L.T("Výkres neměl řezný obrys (jen gravírování) – tvary se použily jako obrys dílu."))] };
        return WithColors(result, cad);
    }

    /// <summary>Gravírované tvary, které se použijí jako řez: značky spojené s řeznou geometrií
    /// a uzavřené tvary bez řezu, které neleží uvnitř jiného obrysu.</summary>
    private static HashSet<Guid> EngravingToPromote(Sketch sketch)
    {
        // Perforations are excluded, and if nothing is on the marking layer there is nothing to
        // promote.
        var geometry = sketch.Entities.Where(SketchRefs.IsGeometry).Where(e => !e.IsPerforation).ToList();
        var promoted = new HashSet<Guid>();
        if (!geometry.Any(e => e.Layer == SketchLayer.Marking)) return promoted;
        int n = geometry.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Union-find with path halving; each entity index starts as its own root.
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }

        var byEnd = new Dictionary<(long, long), List<int>>();
        var endCount = new Dictionary<(long, long), int>[n];
        // Segment endpoints snap to a 0.02 mm grid; full circles add no endpoints and remain their
        // own component.
        const double s = 0.02;
        for (int i = 0; i < n; i++)
        {
            endCount[i] = new Dictionary<(long, long), int>();
            foreach (var seg in geometry[i].Segments())
            {
                if (seg is ArcSegment { IsFullCircle: true }) continue;
                foreach (var p in new[] { seg.Start, seg.End })
                {
                    var key = ((long)Math.Round(p.X / s), (long)Math.Round(p.Y / s));
                    endCount[i][key] = endCount[i].GetValueOrDefault(key) + 1;
                    if (!byEnd.TryGetValue(key, out var l)) byEnd[key] = l = [];
                    l.Add(i);
                }
            }
        }
        // Endpoints in neighboring cells are joined too, so two points that straddle a cell
        // boundary still connect.
        foreach (var (key, ids) in byEnd)
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
                if (byEnd.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var nearby))
                    foreach (var a in ids)
                    foreach (var b in nearby)
                        if (a != b) parent[Find(a)] = Find(b);

        var components = Enumerable.Range(0, n).GroupBy(Find)
            .Select(g =>
            {
                var m = g.Select(i => geometry[i]).ToList();
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var x in m) x.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
                var counts = new Dictionary<(long, long), int>();
                foreach (var i in g)
                    foreach (var (key, c) in endCount[i]) counts[key] = counts.GetValueOrDefault(key) + c;
                // Uzavřený tvar: každý konec sdílí alespoň dva konce segmentů
                bool closed = counts.Keys.All(c =>
                {
                    int t = 0;
                    for (long dx = -1; dx <= 1; dx++)
                        for (long dy = -1; dy <= 1; dy++) t += counts.GetValueOrDefault((c.Item1 + dx, c.Item2 + dy));
                    return t >= 2;
                });
                return (Members: m, MinX: minX, MinY: minY, MaxX: maxX, MaxY: maxY, Closed: closed, HasCut: m.Any(x => x.Layer == SketchLayer.Cut), Area: (maxX - minX) * (maxY - minY));
            }).ToList();

        // Marking connected to cut geometry becomes cut, so the outline is joined into one shape.
        foreach (var child in components.Where(c => c.HasCut))
            foreach (var m in child.Members.Where(e => e.Layer == SketchLayer.Marking)) promoted.Add(m.Id);
        var enclosing = components.Where(p => p.HasCut).ToList();
        // Marking-only closed shapes are processed largest first. A shape whose box lies within a
        // larger enclosing box (from a cut or an already promoted shape) is treated as inner
        // engraving. For example, of two nested marking rectangles, only the outer one is
        // promoted.
        foreach (var child in components.Where(c => !c.HasCut && c.Closed && c.Members.Any(e => e.Layer == SketchLayer.Marking)).OrderByDescending(c => c.Area))
        {
            if (enclosing.Any(p => p.MinX <= child.MinX + 0.01 && p.MinY <= child.MinY + 0.01 && p.MaxX >= child.MaxX - 0.01 && p.MaxY >= child.MaxY - 0.01
                                 && p.Area > child.Area + 0.01)) continue;
            enclosing.Add(child);
            foreach (var m in child.Members.Where(e => e.Layer != SketchLayer.Construction)) promoted.Add(m.Id);
        }
        return promoted;
    }

    /// <summary>Přenese barvy palety LightBurnu a výplň z entit skici na obrysy importovaných dílů.</summary>
    private static DxfImportResult WithColors(DxfImportResult result, Sketch sketch, double tolerance = 0.001)
    {
        // Dimensions never provide colors. Without any colored or filled entity, the result is
        // returned unchanged.
        if (sketch.Entities.Where(e => (e.ColorLayer >= 0 || e.Fill) && e is not SketchDimension).ToList() is not { Count: > 0 } driving) return result;
        var parts = result.Parts.Select(part =>
        {
            // Adding the part's origin converts contour coordinates back into sketch coordinates
            // before distances are measured.
            var shift = new Point2D(part.Origin.Item1, part.Origin.Item2);
            try
            {
                var g = part.Geometry;
                return part with { Geometry = PartGeometry.FromNormalized(Apply(g.Outer), [.. g.Holes.Select(Apply)], g.ToleranceMm, [.. g.Marking.Select(Apply)], [.. g.CutLines.Select(Apply)]) };
            }
            catch (GeometryException) { return part; }

            Contour Apply(Contour c)
            {
                if (c.Segments.Count == 0) return c;
                // A single probe point from PointAt(0, 0.5) decides the contour; the nearest
                // non-dimension entity must lie within the tolerance, otherwise the contour keeps
                // its attributes.
                var probe = c.PointAt(0, 0.5) + shift;
                var entity = sketch.Entities.Where(e => e is not SketchDimension).MinBy(e => e.DistanceTo(probe));
                if (entity == null || entity.DistanceTo(probe) >= tolerance) return c;
                // Barva a výplň se převezmou z nejbližší entity skici
                var layered = entity.ColorLayer >= 0 ? c.WithLayer(entity.ColorLayer) : c;
                return entity.Fill ? layered.WithFill(true) : layered;
            }
        });
        return result with { Parts = [.. parts] };
    }

    /// <summary>
    /// Throws on malformed input; callers validate every field they read before calling it.
    /// </summary>
    private static double Num(int i, string[] v) => double.Parse(v[i], NumberStyles.Float, CultureInfo.InvariantCulture);

    private static void AddToSketch(SketchEntity source, Entity target, CadDocument document, List<(SketchEntity, Entity)> written)
    {
        document.Entities.Add(target);
        written.Add((source, target));
    }

    private static ACadSharp.Tables.Layer LayerOf(SketchEntity e, ACadSharp.Tables.Layer cut, ACadSharp.Tables.Layer mark, ACadSharp.Tables.Layer construction)
        => e.Layer switch { SketchLayer.Marking => mark, SketchLayer.Construction => construction, _ => cut };

    private static ACadSharp.Tables.Layer AddLayer(CadDocument document, string name, short color)
    {
        var layer = new ACadSharp.Tables.Layer(name) { Color = new Color(color) };
        document.Layers.Add(layer);
        return layer;
    }

    private static XYZ Xyz(Point2D p) => new(p.X, p.Y, 0);
    private static Point2D Pt(XYZ p) => new(p.X, p.Y);

    /// <summary>Kóta skici jako DXF kóta; <c>null</c> pro nepodporovaný druh.</summary>
    private static Dimension? ToDimension(SketchDimension d, DimensionStyle style)
    {
        // start and end are the ends of the sketch's dimension line; ordinate and linear
        // dimensions anchor at end, diameters at start.
        var (start, end) = d.DimensionLine;
        Dimension entity = d.Kind switch
        {
            DimensionKind.Horizontal or DimensionKind.Vertical when d.Ordinate => new DimensionOrdinate
            {
                DefinitionPoint = Xyz(d.P1),
                FeatureLocation = Xyz(d.P2),
                LeaderEndpoint = Xyz(end),
                IsOrdinateTypeX = d.Kind == DimensionKind.Horizontal
            },
            DimensionKind.Horizontal or DimensionKind.Vertical => new DimensionLinear
            {
                FirstPoint = Xyz(d.P1),
                SecondPoint = Xyz(d.P2),
                DefinitionPoint = Xyz(end),
                Rotation = d.Kind == DimensionKind.Vertical ? Math.PI / 2 : 0
            },
            DimensionKind.Aligned => new DimensionAligned(Xyz(d.P1), Xyz(d.P2))
            {
                DefinitionPoint = Xyz(end)
            },
            DimensionKind.Radius => new DimensionRadius { DefinitionPoint = Xyz(d.P1), AngleVertex = Xyz(d.P2) },
            DimensionKind.Diameter => new DimensionDiameter { DefinitionPoint = Xyz(d.P2), AngleVertex = Xyz(start) },
            DimensionKind.Angle => new DimensionAngular3Pt { AngleVertex = Xyz(d.P1), FirstPoint = Xyz(d.P2), SecondPoint = Xyz(d.P3), DefinitionPoint = Xyz(d.Location) },
            _ => null!
        };
        // Unsupported kinds produce null from the switch and are reported to ToDimension's caller
        // as null.
        if (entity == null) return null;
        entity.Style = style;
        // In DXF dimension text, "<>" stands for the measured value, so the prefix is added in
        // front of the computed number.
        if (d.Kind == DimensionKind.Radius) entity.Text = "R<>";
        else if (d.Kind == DimensionKind.Diameter) entity.Text = "Ø<>";
        entity.TextMiddlePoint = Xyz(d.Ordinate ? end : d.Location);
        // Marking the text location as user-defined makes TextMiddlePoint hold the stored location
        // rather than a generated default.
        entity.IsTextUserDefinedLocation = true;
        return entity;
    }

    /// <summary>Uloží DXF. Nejdřív do dočasného souboru, aby přerušený zápis nezničil originál.</summary>
    public static void Save(Sketch sketch, string path)
    {
        // The document is written to path + ".tmp" and only moved over path once writing succeeds;
        // the finally block removes the temporary file if it is still there.
        var temp = path + ".tmp";
        try
        {
            using (var stream = File.Create(temp)) DxfWriter.Write(stream, ToDocument(sketch), false);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Skica jako bytes (DXF přímo do paměti, bez souboru).</summary>
    public static byte[] ToBytes(Sketch sketch)
    {
        using var stream = new MemoryStream();
        // The same document as Save, written to memory; ToParts feeds these bytes to the importer.
        DxfWriter.Write(stream, ToDocument(sketch), false);
        return stream.ToArray();
    }
}
