/*
 * Converts a DXF file or stream into cut parts measured in millimetres, plus the drawing
 * identification (number, material, thickness). The path overload first hands SVG and LightBurn
 * files to their own importers. Otherwise the reader's warnings go into a shared issue list, and
 * ImportDocument picks a unit scale and walks every entity through ConvertEntity. That walk
 * recurses into block inserts with composed affine transforms and fills a ConversionContext with
 * cut, perforation and marking geometry, plus texts. Open pieces are then chained into contours,
 * PartBuilder builds the parts, and the collected texts are matched to parts. Failures return a
 * result with an error, no parts and scale 1.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using System.Globalization;
using System.Text;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Dxf;

/// <summary>
/// DXF → geometrie. Projde modelový prostor, rozloží bloky (INSERT), poskládá otevřené úsečky
/// do obrysů, normalizuje a vrátí <see cref="ImportedPart"/> pro každý uzavřený obrys.
/// </summary>
public static class DxfImporter
{
    /// <summary>
    /// Recursion limit for nested INSERTs; AddInsert warns and stops at this depth, so a block that
    /// inserts itself ends after 16 levels instead of recursing forever.
    /// </summary>
    private const int MaxInsertDepth = 16;

    public static DxfImportResult Import(string filePath, DxfImportOptions? options = null)
    {
        // A null options argument means defaults, so all later code can read options without null
        // checks.
        options ??= DxfImportOptions.Default;
        // Rozpoznání SVG a projektů LightBurn – mají vlastní čtení.
        if (SvgImporter.IsSvg(filePath))
            return SvgImporter.Import(filePath, options);
        if (LightBurnImporter.IsLightBurn(filePath))
            return LightBurnImporter.Import(filePath, options);
        var issues = new List<ImportIssue>();
        CadDocument doc;
        try
        {
            // The existence check gives its own message instead of surfacing the reader's
            // exception text through the catch below.
            if (!File.Exists(filePath))
                return Failed(filePath, L.T("Soubor neexistuje: {0}", filePath));
            // Reader notifications are added to the same issues list that ImportDocument extends,
            // so reader warnings come before conversion messages in the result.
            doc = DxfReader.Read(filePath, (_, e) => CollectNotification(e, issues));
        }
        catch (Exception ex)
        {
            return Failed(filePath, L.T("Soubor nelze načíst jako DXF: {0}", ex.Message));
        }
        // The file name without extension is the base for part names, e.g. "C:\\jobs\\plate.dxf"
        // gives "plate".
        string baseName = Path.GetFileNameWithoutExtension(filePath);
        var r = ImportDocument(doc, filePath, baseName, options, issues);
        // Only the path overload passes the result and the loaded document to the colour step; the
        // stream overload returns the ImportDocument result directly.
        return Sketching.SketchDxf.ColorsFromDocument(r, doc);           // cesty podle barev (kresba)
    }

    /// <summary>DXF načtené z datového proudu (např. po převodu z SVG) – plná míra, duplicity, vrstvy.</summary>
    public static DxfImportResult Import(Stream stream, string partName, DxfImportOptions? options = null)
    {
        // The stream overload does not check for SVG or LightBurn, and partName serves as both the
        // result path and the base name for parts.
        options ??= DxfImportOptions.Default;
        var issues = new List<ImportIssue>();
        CadDocument doc;
        try
        { doc = DxfReader.Read(stream, (_, e) => CollectNotification(e, issues)); }
        catch (Exception ex)
        { return Failed(partName, L.T("Data nelze načíst jako DXF: {0}", ex.Message)); }
        // Reader exceptions are caught above, so ImportDocument always receives a loaded document.
        return ImportDocument(doc, partName, partName, options, issues);
    }

    /// <summary>
    /// Runs conversion, chaining, part building and info assignment in that order; any exception is
    /// caught, and a result with no parts and the issues gathered so far is returned.
    /// </summary>
    private static DxfImportResult ImportDocument(CadDocument doc, string filePath, string baseName,
        DxfImportOptions options, List<ImportIssue> issues)
    {
        try
        {
            // Scale converts drawing units to mm, e.g. inches give 25.4, so a line of length 2
            // becomes 50.8 mm.
            var (scale, unitsText) = ResolveUnits(doc, options, issues);      // ×scale → mm
            var ctx = new ConversionContext(options, issues);
            // The root transform; every point passes through it, so all later geometry, tolerances
            // and texts are in mm.
            var toWorld = Affine2D.Scale(scale, scale);

            // Modelový prostor: entity přímo; je-li bez nich, projde se obsah pojmenovaných bloků.
            foreach (var entity in doc.Entities)
                ConvertEntity(entity, toWorld, 0, ctx);
            // Block definitions are used only when model space is empty. Names beginning with '*'
            // cover the layout and anonymous blocks, and those and '$' names are skipped.
            if (!doc.Entities.Any())
                foreach (var block in doc.BlockRecords.Where(b => !b.Name.StartsWith('*') && !b.Name.StartsWith('$')))
                    foreach (var entity in block.Entities)
                        ConvertEntity(entity, toWorld, 0, ctx);

            // Reported after the whole walk so the counts of ignored and 3D entities are complete.
            ctx.ReportIgnored();

            // Skládání řezných otevřených úseček (a otevřených polyčárek/oblouků) do obrysů.
            var chainer = new ContourChainer(options.ChainToleranceMm, options.CloseToleranceMm, options.DuplicateToleranceMm, options.OvershootToleranceMm);
            // The chain statistics below become issues: duplicates are Info; closed gaps, repaired
            // corners and branch points are Warnings.
            var cut = chainer.Chain(ctx.CutOpen);

            if (cut.DuplicatesRemoved > 0)
                issues.Add(new ImportIssue(ImportSeverity.Info,
                    L.T("Odstraněno duplicitních nebo nulových úseků: {0}.", cut.DuplicatesRemoved)));
            if (cut.GapsClosed > 0)
                issues.Add(new ImportIssue(ImportSeverity.Warning,
                    L.TI("Automaticky uzavřeno mezer v obrysech: {0} (největší {1:0.###} mm).", cut.GapsClosed, cut.MaxClosedGap)));
            if (cut.CornersRepaired > 0)
                issues.Add(new ImportIssue(ImportSeverity.Warning,
                    L.TI("Opraveno rohů s přetaženými nebo nedotaženými čarami: {0}.", cut.CornersRepaired)));
            if (cut.BranchPoints > 0)
                issues.Add(new ImportIssue(ImportSeverity.Warning,
                    L.T("Výkres obsahuje {0} bodů, kde se stýkají víc než 2 úseky – obrysy mohou být spojeny nejednoznačně.", cut.BranchPoints)));

            // Perforace: otevřené úseky jdou mezi otevřené řezy, uzavřené mezi řezné obrysy.
            var openCuts = new List<Contour>();
            // Perforation is chained with zero close and overshoot tolerance, so it is never
            // auto-closed. Its open chains become open cuts even when OpenCutLines is off, and its
            // closed loops join the closed cuts.
            if (ctx.PerfOpen.Count > 0)
            {
                var perf = new ContourChainer(options.ChainToleranceMm, 0, options.DuplicateToleranceMm, 0).Chain(ctx.PerfOpen);
                openCuts.AddRange(perf.Open);
                ctx.CutClosed.AddRange(perf.Closed);
            }
            // An open cut contour is kept only when OpenCutLines is set. Otherwise it is dropped
            // with an error giving its end-to-end gap, e.g. ends (0; 0) and (0; 0.5) give a gap of
            // 0.5 mm.
            foreach (var c in cut.Open)
            {
                if (options.OpenCutLines)
                    openCuts.Add(c);
                else
                {
                    double gap = (c.End - c.Start).Length;
                    issues.Add(new ImportIssue(ImportSeverity.Error,
                        L.TI("Otevřený obrys (délka {0:0.###} mm, mezera {1:0.###} mm mezi body ({2:0.###}; {3:0.###}) a ({4:0.###}; {5:0.###})) byl vynechán.", c.Length, gap, c.Start.X, c.Start.Y, c.End.X, c.End.Y)));
                }
            }

            // Contours that were closed at the source (circles, closed polylines, closed ellipses
            // and splines, closed perforation) come first, then the chained ones.
            var closedCuts = new List<Contour>(ctx.CutClosed);
            closedCuts.AddRange(cut.Closed);

            // Vodicí čáry: uzavřené, pak složené z otevřených úseků a nakonec texty.
            var markClosed = new List<Contour>(ctx.MarkClosed);
            // Marking pieces are chained without closing, and both the closed and the still-open
            // results become marking contours, since marks are kept whether or not they close.
            if (ctx.MarkOpen.Count > 0)
            {
                var mc = new ContourChainer(options.ChainToleranceMm, 0, options.DuplicateToleranceMm, 0)
                    .Chain(ctx.MarkOpen);
                markClosed.AddRange(mc.Closed);
                markClosed.AddRange(mc.Open);
            }
            // Stroked text contours are added after all line marks.
            markClosed.AddRange(ctx.MarkTexts);

            // PartBuilder gets closed cuts as part candidates, with marks and open cuts passed
            // separately.
            var parts = PartBuilder.Build(closedCuts, baseName, options, issues, markClosed, openCuts);

            // An empty result gets a generic error only when no earlier error already explains it.
            if (parts.Count == 0)
            {
                bool hasError = issues.Any(i => i.Severity == ImportSeverity.Error);
                if (!hasError)
                    issues.Add(new ImportIssue(ImportSeverity.Error, L.T("Výkres neobsahuje žádný uzavřený obrys použitelný jako díl.")));
            }

            // Identifikace výkresu (číslo, materiál, tloušťka) z textů výkresu a z cesty souboru.
            var (assigned, info) = AssignDrawingInfo(parts, ctx.InfoTexts, filePath);
            if (!info.IsEmpty)
                issues.Add(new ImportIssue(ImportSeverity.Info, L.T("Z výkresu: {0}.", info.Describe())));
            return new DxfImportResult(filePath, assigned, issues, unitsText, scale) { Info = info };
        }
        catch (Exception ex)
        {
            // The issues from before the failure are kept, so the user still sees reader and
            // conversion messages.
            issues.Add(new ImportIssue(ImportSeverity.Error, L.T("Neočekávaná chyba při zpracování výkresu: {0}", ex.Message)));
            return new DxfImportResult(filePath, Array.Empty<ImportedPart>(), issues, "?", 1);
        }
    }

    /// <summary>
    /// Z textů výkresu a z cesty souboru sestaví identifikaci výkresu (texty mají přednost).
    /// Text v dosahu obrysu dílu se přiřadí nejbližšímu dílu; díly bez vlastního údaje dědí
    /// materiál a tloušťku výkresu.
    /// </summary>
    internal static (System.Collections.Generic.IReadOnlyList<ImportedPart> Parts, DrawingInfo Info) AssignDrawingInfo(
        System.Collections.Generic.IReadOnlyList<ImportedPart> parts,
        System.Collections.Generic.IReadOnlyList<(string Value, Point2D At)> texts,
        string path)
    {
        // Values from texts take priority and the path fills missing fields through Or, for the
        // drawing-level info as well as for each part.
        var fromPath = DrawingInfo.FromPath(path);
        var info = DrawingInfo.FromTexts(texts.Select(t => t.Value)).Or(fromPath);
        if (parts.Count == 0)
            return (parts, info);
        // With one part there is nothing to decide, so the part gets the whole info, drawing
        // number included.
        if (parts.Count == 1)                            // jeden díl: čísla z textů jsou jeho
            return (new[] { parts[0] with { Info = info } }, info);

        // obálky dílů; text patří nejbližšímu dílu, je-li od něj nejvýš max(20 mm, polovina jeho velikosti)
        var boxes = parts.Select(p => { var b = p.Geometry.Outer.Bounds; return (minX: p.Origin.X + b.MinX, minY: p.Origin.Y + b.MinY, maxX: p.Origin.X + b.MaxX, maxY: p.Origin.Y + b.MaxY); }).ToList();
        // Per-part text lists, indexed in parallel with parts and boxes.
        var own = parts.Select(_ => new System.Collections.Generic.List<string>()).ToList();
        foreach (var (value, at) in texts)
        {
            // Each text goes to at most one part; a text out of range of every part only affects
            // the drawing-level info.
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                // The distance from the point to the box is zero inside it. For a box 0..100 ×
                // 0..50 and a text at (110; 60), dx = dy = 10 and d ≈ 14.1. The limit is max(20,
                // 100 × 0.5) = 50, so the text is accepted.
                double dx = Math.Max(0, Math.Max(b.minX - at.X, at.X - b.maxX));
                double dy = Math.Max(0, Math.Max(b.minY - at.Y, at.Y - b.maxY));
                double d = Math.Sqrt(dx * dx + dy * dy);
                double size = Math.Max(b.maxX - b.minX, b.maxY - b.minY);
                // The strict comparison means that when two parts are equally close, the earlier
                // part wins.
                if (d <= Math.Max(20, size * 0.5) && d < bestDist)
                { bestDist = d; best = i; }
            }
            if (best >= 0)
                own[best].Add(value);
        }
        // číslo dílu se nesdílí, jen materiál a tloušťka
        var shared = new DrawingInfo(null, info.Material, info.ThicknessMm);
        // A part's own texts override, and shared material and thickness fill the gaps; its part
        // number comes only from its own texts, never from the drawing.
        var assigned = parts.Select((p, i) => p with { Info = DrawingInfo.FromTexts(own[i]).Or(shared) })
                            .ToList();
        // The drawing-level info is returned unchanged so the caller can report it.
        return (assigned, info);
    }

    /// <summary>
    /// Units "?" and scale 1 mark a result in which no geometry was read.
    /// </summary>
    private static DxfImportResult Failed(string path, string message) =>
        new(path, Array.Empty<ImportedPart>(), new[] { new ImportIssue(ImportSeverity.Error, message) }, "?", 1);

    private static void CollectNotification(NotificationEventArgs e, List<ImportIssue> issues)
    {
        // Only reader warnings become issues; other notification types are dropped.
        if (e.NotificationType != NotificationType.Warning)
            return;
        // Hlášky mapperu (nepřiřazená vlastnost výkresu) se opakují po tisících; nahradí je
        // jedna informace, geometrii neovlivňují.
        if (e.Message.Contains("assigning a property using mapper", StringComparison.OrdinalIgnoreCase))
        {
            // Mapper warnings are collapsed into one Info issue, matched by message text, so
            // thousands of repeats give one line.
            if (!issues.Any(i => i.Message == MapperInfo))
                issues.Add(new ImportIssue(ImportSeverity.Info, MapperInfo));
            return;
        }
        issues.Add(new ImportIssue(ImportSeverity.Warning, L.T("Čtení DXF: {0}", e.Message)));
    }

    /// <summary>
    /// Rebuilt on every access; the duplicate check above compares the text, so it must translate
    /// the same way each time.
    /// </summary>
    private static string MapperInfo =>
        L.T("Čtení DXF: některá nepodstatná vlastnost výkresu se nenačetla (geometrie je v pořádku).");

    // ------------------------------------------------------------------ units

    private static (double Scale, string Text) ResolveUnits(CadDocument doc, DxfImportOptions options, List<ImportIssue> issues)
    {
        // Explicit units skip the header and are shown with a "given" suffix.
        if (options.Units != DrawingUnits.Auto)
            return (ScaleOf(options.Units), Describe(options.Units) + L.T(" (zadáno)"));

        // Factors convert one header unit to mm, e.g. feet give 304.8, so 2 ft → 609.6 mm.
        switch (doc.Header.InsUnits)
        {
            case UnitsType.Millimeters: return (1, "mm");
            case UnitsType.Centimeters: return (10, "cm");
            case UnitsType.Meters: return (1000, "m");
            case UnitsType.Decimeters: return (100, "dm");
            case UnitsType.Microns: return (0.001, L.T("µm"));
            case UnitsType.Inches: return (25.4, L.T("palce"));
            case UnitsType.Feet: return (304.8, L.T("stopy"));
            case UnitsType.Mils: return (0.0254, "mil");
            case UnitsType.Yards: return (914.4, L.T("yardy"));
            // US survey units differ slightly from the international inch and foot.
            case UnitsType.USSurveyInch: return (25.4000508, L.T("palce (US survey)"));
            case UnitsType.USSurveyFeet: return (304.8006096, L.T("stopy (US survey)"));
            // A unitless drawing falls back quietly with Info; an unknown unit code falls back
            // with a Warning that includes the code.
            case UnitsType.Unitless:
                issues.Add(new ImportIssue(ImportSeverity.Info,
                    L.T("Výkres nemá uvedené jednotky – předpokládají se {0}.", Describe(options.FallbackUnits))));
                return (ScaleOf(options.FallbackUnits), Describe(options.FallbackUnits) + L.T(" (předpoklad)"));
            default:
                issues.Add(new ImportIssue(ImportSeverity.Warning,
                    L.T("Nepodporované jednotky výkresu ({0}) – předpokládají se {1}.", doc.Header.InsUnits, Describe(options.FallbackUnits))));
                return (ScaleOf(options.FallbackUnits), Describe(options.FallbackUnits) + L.T(" (předpoklad)"));
        }
    }

    /// <summary>
    /// Only four choices have factors; millimetres, Auto and any other value give 1.
    /// </summary>
    internal static double ScaleOf(DrawingUnits u) => u switch
    {
        DrawingUnits.Centimeters => 10,
        DrawingUnits.Meters => 1000,
        DrawingUnits.Inches => 25.4,
        DrawingUnits.Feet => 304.8,
        _ => 1,
    };

    /// <summary>
    /// Mirrors ScaleOf, so any unit ScaleOf treats as 1 is named "mm".
    /// </summary>
    private static string Describe(DrawingUnits u) => u switch
    {
        DrawingUnits.Centimeters => "cm",
        DrawingUnits.Meters => "m",
        DrawingUnits.Inches => L.T("palce"),
        DrawingUnits.Feet => L.T("stopy"),
        _ => "mm"
    };

    // ------------------------------------------------------------------ conversion

    /// <summary>Kontext průchodu: rozptyluje entity na řez / perforaci / vodící čáry.</summary>
    private sealed class ConversionContext(DxfImportOptions options, List<ImportIssue> issues)
    {
        public DxfImportOptions Options { get; } = options;
        public List<ImportIssue> Issues { get; } = issues;
        /// <summary>
        /// Include and exclude lists match whole layer names, ignoring case, while marking and
        /// perforation lists match substrings.
        /// </summary>
        public HashSet<string> Include { get; } = new(options.IncludeLayers, StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Exclude { get; } = new(options.ExcludeLayers, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These flags are set for each entity in ConvertEntity and restored afterwards, so they
        /// act as a stack across INSERT recursion.
        /// </summary>
        public bool Marking { get; set; }            // dědí se vnořením do bloků
        public bool Perforation { get; set; }

        // ---- podklady pro identifikaci výkresu: všechny texty se světovou pozicí
        public readonly List<(string Value, Point2D At)> InfoTexts = new();

        // segmenty otevřených obrysů podle role
        public List<CurveSegment> PerfOpen { get; } = new();
        public List<CurveSegment> CutOpen { get; } = new();
        public List<Contour> CutClosed { get; } = new();         // uzavřené řezné (kružnice, uzavřené polyčárky, …)
        public List<CurveSegment> MarkOpen { get; } = new();
        public List<Contour> MarkTexts { get; } = new();         // texty převedené na čáry
        public List<Contour> MarkClosed { get; } = new();        // uzavřené vodící obrysy

        /// <summary>
        /// Counts skipped entities by DXF object name for the summary in ReportIgnored.
        /// </summary>
        public Dictionary<string, int> Ignored { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// A substring match ignoring case, e.g. entry "mark" matches layer "ENGRAVE_MARK". Empty
        /// entries are skipped, since an empty string would match every layer.
        /// </summary>
        public bool IsMarkingLayer(string layer)
        {
            foreach (var m in Options.MarkingLayers)
                if (!string.IsNullOrEmpty(m) && layer.Contains(m, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public bool IsPerforationLayer(string layer) =>
            Options.PerforationLayers.Any(p => !string.IsNullOrEmpty(p) && layer.Contains(p, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Marking wins over perforation. Closed geometry has no perforation branch, so closed
        /// perforation shapes (circles, closed polylines) land in CutClosed.
        /// </summary>
        public List<CurveSegment> OpenSegments => Marking ? MarkOpen : (Perforation ? PerfOpen : CutOpen);
        public List<Contour> ClosedContours => Marking ? MarkClosed : CutClosed;

        public int Unsupported3D { get; set; }

        /// <summary>
        /// Creates the key with 1 on first use and increments it after that.
        /// </summary>
        public void Ignore(string kind) => Ignored[kind] = Ignored.TryGetValue(kind, out var n) ? n + 1 : 1;

        public void ReportIgnored()
        {
            if (Ignored.Count > 0)
            {
                // Sorted by name so the message is the same from run to run, e.g. "DIMENSION × 3,
                // HATCH × 2".
                var parts = Ignored.OrderBy(k => k.Key).Select(k => $"{k.Key} × {k.Value}");
                Issues.Add(new ImportIssue(ImportSeverity.Info,
                    L.T("Ignorované entity (nejsou řezné obrysy): ") + string.Join(", ", parts) + "."));
            }
            if (Unsupported3D > 0)
                Issues.Add(new ImportIssue(ImportSeverity.Warning,
                    L.T("Vynecháno {0} entit mimo rovinu XY (3D).", Unsupported3D)));
        }
    }

    /// <summary>Propustí entitu podle seznamů zahrnutých a vynechaných vrstev.</summary>
    private static bool LayerAccepted(Entity e, ConversionContext ctx)
    {
        // An entity with no layer is treated as layer "0". Exclude is checked first, so a layer in
        // both lists is dropped; an empty include list accepts every layer.
        string layer = e.Layer?.Name ?? "0";
        if (ctx.Exclude.Contains(layer)) return false;
        if (ctx.Include.Count > 0 && !ctx.Include.Contains(layer)) return false;
        return true;
    }

    /// <summary>
    /// Transformace ze souřadnic entity do OCS podle normály extruze.
    /// Vrací false pro vyloženě 3D extruze (normála v rovině XY) – ty se v 2D neřežou korektně.
    /// </summary>
    private static bool TryOcs(XYZ normal, out Affine2D ocs)
    {
        // A zero-length normal is treated as the default +Z, giving identity.
        ocs = Affine2D.Identity;
        double len = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
        if (len < 1e-12)
            return true;
        double nx = normal.X / len, ny = normal.Y / len, nz = normal.Z / len;
        // Any tilt out of +Z/−Z fails, and callers count the entity as 3D instead of drawing it.
        if (Math.Abs(nx) > 1e-9 || Math.Abs(ny) > 1e-9)
            return false;                          // extruze mimo rovinu XY → 3D plocha
        // For a −Z normal the DXF arbitrary-axis rule reverses the OCS X axis, so X is mirrored.
        if (nz < 0)
            ocs = Affine2D.Scale(-1, 1);           // normála −Z: zrcadlení osy X
        return true;
    }

    private static void ConvertEntity(Entity entity, Affine2D toWorld, int depth, ConversionContext ctx)
    {
        // Invisible and layer-rejected entities are dropped before anything else, including text
        // collection.
        if (entity.IsInvisible)
            return;
        if (!LayerAccepted(entity, ctx))
            return;

        // Parent roles are saved here and restored in finally, so a sibling never inherits a role
        // set for an earlier entity.
        bool savedMarking = ctx.Marking, savedPerf = ctx.Perforation;
        string layer = entity.Layer?.Name ?? "0";

        // Texty (TEXT i MTEXT) se se světovou pozicí ukládají pro identifikaci výkresu.
        try
        {
            // Text is collected before role flags and ImportTexts are looked at; a failure while
            // decoding text is ignored so geometry conversion still runs.
            switch (entity)
            {
                case TextEntity te2:
                    ctx.InfoTexts.Add((DecodeText(te2.Value), toWorld.Apply(ToPoint(te2.InsertPoint))));
                    break;
                case MText mtext:
                    ctx.InfoTexts.Add((string.Join("\n", mtext.GetPlainTextLines().Select(DecodeText)), toWorld.Apply(ToPoint(mtext.InsertPoint))));
                    break;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
        }

        // Block content on layer "0" inherits the role of the INSERT that holds it; e.g. an insert
        // on a marking layer makes its layer-0 lines marks. At depth 0, layer "0" inherits
        // nothing.
        ctx.Marking = ctx.IsMarkingLayer(layer) || (depth > 0 && savedMarking && layer == "0");
        // Perforation is only possible when the entity is not marking.
        ctx.Perforation = !ctx.Marking && (ctx.IsPerforationLayer(layer) || (depth > 0 && savedPerf && layer == "0"));

        try
        {
            switch (entity)
            {
                // With ImportTexts off these cases don't match, so texts fall to default and are
                // counted as ignored.
                case TextEntity te when ctx.Options.ImportTexts:
                    AddText(te, toWorld, ctx);
                    break;
                case MText mt when ctx.Options.ImportTexts:
                    AddMText(mt, toWorld, ctx);
                    break;
                case Line line:
                    AddLine(ToPoint(line.StartPoint), ToPoint(line.EndPoint), toWorld, ctx);
                    break;
                case Arc arc:
                    // The OCS transform is applied first and the world transform after it.
                    if (!TryOcs(arc.Normal, out var ocsArc))
                        ctx.Unsupported3D++;
                    else
                        AddArc(arc, toWorld * ocsArc, ctx);
                    break;
                case Circle circle:
                    if (!TryOcs(circle.Normal, out var ocsCircle))
                        ctx.Unsupported3D++;
                    else
                        AddCircle(circle, toWorld * ocsCircle, ctx);
                    break;
                case LwPolyline lw:
                    if (!TryOcs(lw.Normal, out var ocsLw))
                        ctx.Unsupported3D++;
                    else
                        AddPolyline(lw.Vertices.Select(v => (new Point2D(v.Location.X, v.Location.Y), v.Bulge)).ToList(),
                                    lw.IsClosed, toWorld * ocsLw, ctx);
                    break;
                case Polyline2D pl2:
                    if (!TryOcs(pl2.Normal, out var ocsPl2))
                        ctx.Unsupported3D++;
                    else
                    {
                        // Spline frame control points are left out, so a spline-fit polyline uses
                        // only the curve's own vertices.
                        var verts = pl2.Vertices
                            .Where(v => (v.Flags & VertexFlags.SplineFrameControlPoint) == 0)
                            .Select(v => (new Point2D(v.Location.X, v.Location.Y), v.Bulge))
                            .ToList();
                        AddPolyline(verts, pl2.IsClosed, toWorld * ocsPl2, ctx);
                    }
                    break;
                case Polyline3D pl3:
                    // A 3D polyline has no OCS; AddPolyline3D checks flatness itself.
                    AddPolyline3D(pl3, toWorld, ctx);
                    break;
                case Ellipse ellipse:
                    AddEllipse(ellipse, toWorld, ctx);
                    break;
                case Spline spline:
                    AddSpline(spline, toWorld, ctx);
                    break;
                case Insert insert:
                    AddInsert(insert, toWorld, depth, ctx);
                    break;
                default:
                    // Unhandled entity types (hatches, dimensions, points…) are counted only.
                    ctx.Ignore(entity.ObjectName);
                    break;
            }
        }
        catch (Exception ex) when (ex is GeometryException or ArgumentException or InvalidOperationException)
        {
            // One bad entity gives a warning with its hex handle and the walk goes on; other
            // exception types leave this method.
            ctx.Issues.Add(new ImportIssue(ImportSeverity.Warning,
                L.T("Entitu {0} (handle {1:X}) nelze převést: {2}", entity.ObjectName, entity.Handle, ex.Message)));
        }
        finally
        {
            // Runs even after a failure, so the parent's roles always come back.
            ctx.Marking = savedMarking;
            ctx.Perforation = savedPerf;
        }
    }

    /// <summary>
    /// Jednořádkový text: dekóduje se, šířka se odhadne podle čárového písma a podle zarovnání
    /// se řádek posune ke středu; vykreslené čáry jdou do <see cref="ConversionContext.MarkTexts"/>.
    /// </summary>
    private static void AddText(TextEntity text, Affine2D m, ConversionContext ctx)
    {
        // Blank text or a non-positive height makes no strokes.
        string value = DecodeText(text.Value).Trim();
        if (value.Length == 0 || text.Height <= 0)
            return;
        double height = text.Height;
        // Despite the name this is the measured width of the line at this height, used for the
        // horizontal offset.
        double aspect = PelmeTix.Geometry.StrokeFont.MeasureWidth(value, height);

        // Left/baseline text is placed at the insert point; any other alignment uses the alignment
        // point.
        Point2D at = text.HorizontalAlignment == TextHorizontalAlignment.Left &&
                     text.VerticalAlignment == TextVerticalAlignmentType.Baseline
            ? ToPoint(text.InsertPoint) : ToPoint(text.AlignmentPoint);
        // Offset from the anchor to the line centre, e.g. width 30 gives +15 for left alignment, 0
        // for centre and −15 for right.
        double ax = text.HorizontalAlignment switch
        {
            TextHorizontalAlignment.Center or TextHorizontalAlignment.Middle => 0,
            TextHorizontalAlignment.Right => -aspect / 2,
            _ => aspect / 2,
        };
        // Vertical offset to mid-height: +h/2 above a baseline or bottom anchor, −h/2 below a top
        // anchor.
        double ay = text.VerticalAlignment switch
        {
            TextVerticalAlignmentType.Middle => 0,
            TextVerticalAlignmentType.Top => -height / 2,
            _ => height / 2,                                  // Baseline a Bottom: patička ~ y0
        };
        // Middle is centred both ways, so the vertical offset is forced to zero.
        if (text.HorizontalAlignment == TextHorizontalAlignment.Middle)
            ay = 0;

        AddTextLine(value, at, ax, ay, height, text.Rotation, m, ctx);
    }

    /// <summary>Víceřádkový text (MText), stejné odhady jako u <see cref="AddText"/>.</summary>
    private static void AddMText(MText mtext, Affine2D m, ConversionContext ctx)
    {
        if (mtext.Height <= 0)
            return;
        List<string> rawLines = mtext.GetPlainTextLines().Select(l => DecodeText(l).Trim()).ToList();
        if (rawLines.All(l => l.Length == 0))
            return;
        double charHeight = mtext.Height;
        // The line spacing is fixed at 1.6 × the character height; the MText spacing settings are
        // not read.
        double lineStep = charHeight * 1.6;
        var ap = mtext.AttachmentPoint;
        // Attachment points 1..9 go row by row from top-left, e.g. 5 → column 1, row 1 (middle
        // centre), and 9 → column 2, row 2 (bottom right).
        int col = ((int)ap - 1) % 3;
        int row = ((int)ap - 1) / 3;
        // Three lines at height 10 give totalH = 10 + 2 × 16 = 42.
        double totalH = charHeight + (rawLines.Count - 1) * lineStep;
        double oy = row switch { 0 => 0, 1 => totalH / 2, _ => totalH };
        Point2D anchor = ToPoint(mtext.InsertPoint);
        for (int l = 0; l < rawLines.Count; l++)
        {
            // An empty line draws nothing but still takes its slot, so the lines below keep their
            // spacing.
            if (rawLines[l].Length == 0) continue;
            double width = PelmeTix.Geometry.StrokeFont.MeasureWidth(rawLines[l], charHeight);
            double ax = col switch { 0 => width / 2, 1 => 0, _ => -width / 2 };
            double ay = oy - l * lineStep - charHeight / 2;
            AddTextLine(rawLines[l], anchor, ax, ay, charHeight, mtext.Rotation, m, ctx);
        }
    }

    /// <summary>Dekódování řídicích kódů AutoCADu (\U+XXXX a %%d/%%c).</summary>
    public static string DecodeText(string value)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // The check i + 6 < Length makes sure all seven characters "\U+XXXX" exist, e.g.
            // "\U+00B0" → '°'. The index moves 6 and the loop adds 1 more.
            if (c == '\\' && i + 6 < value.Length && (value[i + 1] == 'U' || value[i + 1] == 'u') &&
                value[i + 2] == '+' &&
                int.TryParse(value.AsSpan(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
            { sb.Append((char)code); i += 6; continue; }
            // "%%" codes: d, p, c and % give symbols, and k, o, u give nothing. Unknown codes keep
            // '%' and go on at the next character.
            if (c == '%' && i + 2 < value.Length && value[i + 1] == '%')
            {
                string? sym = char.ToLowerInvariant(value[i + 2]) switch
                {
                    'd' => "°", 'p' => "±", 'c' => L.T("Ø"), '%' => "%",
                    'k' or 'o' or 'u' => "",
                    _ => null
                };
                if (sym is not null) { sb.Append(sym); i += 2; continue; }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Jeden řádek textu = sada otevřených úseček do otevřených obrysů.</summary>
    private static void AddTextLine(string value, Point2D anchor, double dx, double dy, double height,
        double rotation, Affine2D m, ConversionContext ctx)
    {
        // Rotation is in radians. The centre offset (dx, dy) is rotated with the text and added to
        // the anchor, and the font gets the angle in degrees.
        double cs = Math.Cos(rotation), sn = Math.Sin(rotation);
        var origin = new Point2D(anchor.X + dx * cs - dy * sn, anchor.Y + dx * sn + dy * cs);
        foreach (var g in PelmeTix.Geometry.StrokeFont.Render(value, origin, height, rotation * 180 / Math.PI))
        {
            // Strokes are drawn in entity units and only then transformed, so scale, mirroring and
            // insert transforms apply to text like any other geometry; zero-length strokes are
            // dropped.
            var segs = g.Segments.Select(s => (CurveSegment)new LineSegment(m.Apply(s.Start), m.Apply(s.End)))
                                 .Where(s => s.Length > 0).ToList();
            if (segs.Count > 0)
                ctx.MarkTexts.Add(new Contour(segs, isClosed: g.IsClosed));
        }
    }

    private static Point2D ToPoint(CSMath.XYZ p) => new(p.X, p.Y);

    private static void AddLine(Point2D a, Point2D b, Affine2D m, ConversionContext ctx)
    {
        var s = m.Apply(a);
        var e = m.Apply(b);
        // Length is checked after the transform, so lines that the transform collapses are dropped
        // too.
        if ((e - s).Length > 0)
            ctx.OpenSegments.Add(new LineSegment(s, e));
    }

    private static void AddArc(Arc arc, Affine2D m, ConversionContext ctx)
    {
        // The sweep is normalised into (0, 2π]. For example, 350° → 10° gives −340°, then +20°,
        // and equal angles give a full circle.
        double start = arc.StartAngle, sweep = arc.EndAngle - arc.StartAngle;
        while (sweep <= 0) sweep += 2 * Math.PI;
        if (sweep > 2 * Math.PI) sweep = 2 * Math.PI;          // oblouk ≤ 360°
        var local = new ArcSegment(ToPoint(arc.Center), arc.Radius, start, sweep);
        AddSegmentTransformed(local, m, ctx, isClosedCircle: false);
    }

    private static void AddCircle(Circle circle, Affine2D m, ConversionContext ctx)
    {
        // A non-positive radius makes no geometry.
        if (circle.Radius <= 0) return;
        var local = new ArcSegment(ToPoint(circle.Center), circle.Radius, 0, 2 * Math.PI);
        AddSegmentTransformed(local, m, ctx, isClosedCircle: true);
    }

    /// <summary>
    /// Transformuje segment. Pro podobnostní transformace (i se zrcadlením) zůstává kružnicí/obloukem;
    /// jinak se nahradí lomenou čárou s odchylkou v mezích <c>CurveToleranceMm</c>.
    /// </summary>
    private static void AddSegmentTransformed(ArcSegment local, Affine2D m, ConversionContext ctx, bool isClosedCircle)
    {
        // A similarity keeps the curve an exact arc; other transforms, such as unequal insert
        // scales, make it flatten.
        if (m.TryGetSimilarity(out var sim))
        {
            var t = (ArcSegment)local.Transformed(in sim);
            if (isClosedCircle)
                ctx.ClosedContours.Add(new Contour(new[] { t }, isClosed: true));
            else
                ctx.OpenSegments.Add(t);
            return;
        }

        // Tolerance v mm vztáhnutá k poloměru: převedení na lokální měřítko transformace.
        double mag = Math.Sqrt(Math.Abs(m.Determinant));
        double tol = ctx.Options.CurveToleranceMm / Math.Max(1e-9, mag);
        var pts = CurveFlattening.Arc(local.Center, local.Radius, local.StartAngle, local.SweepAngle,
                                      Math.Max(1e-6, tol), ArcApproximation.Outside);
        var segs = new List<CurveSegment>();
        for (int i = 1; i < pts.Count; i++)
        {
            var a = m.Apply(pts[i - 1]);
            var b = m.Apply(pts[i]);
            if ((b - a).Length > 0)
                segs.Add(new LineSegment(a, b));
        }
        // If all flattened pieces are zero-length after the transform, nothing is added.
        if (segs.Count == 0)
            return;
        if (isClosedCircle)
            ctx.ClosedContours.Add(new Contour(segs, isClosed: true));
        else
            ctx.OpenSegments.AddRange(segs);
    }

    private static void AddPolyline(List<(Point2D p, double bulge)> vertices, bool closed, Affine2D m, ConversionContext ctx)
    {
        // odstraň duplicitní po sobě jdoucí body
        var v = new List<(Point2D p, double bulge)>(vertices.Count);
        // Repeated points are merged. The surviving vertex takes the later bulge, which belongs to
        // the segment leaving that point.
        foreach (var (p, b) in vertices)
        {
            if (v.Count > 0 && (v[^1].p - p).Length < 1e-12)
            { v[^1] = (v[^1].p, b); continue; }
            v.Add((p, b));
        }
        // A closed polyline that repeats its first point would make a zero-length closing segment,
        // so the copy is removed.
        if (closed && v.Count > 1 && (v[^1].p - v[0].p).Length < 1e-12)
            v.RemoveAt(v.Count - 1);

        if (v.Count < 2)
            return;

        var segs = new List<CurveSegment>();
        // An open polyline with k vertices has k − 1 segments; a closed one has k, the last
        // wrapping through the modulo.
        int n = closed ? v.Count : v.Count - 1;
        for (int i = 0; i < n; i++)
        {
            var (p0, bulge) = v[i];
            var (p1, _) = v[(i + 1) % v.Count];
            // Zero bulge, or FromBulge returning nothing, gives a straight segment.
            if (bulge is not 0 && ArcSegment.FromBulge(p0, p1, bulge) is ArcSegment lowerArc)
            {
                if (m.TryGetSimilarity(out var sim))
                    segs.Add(lowerArc.Transformed(in sim));
                else
                {
                    // As in AddSegmentTransformed, the tolerance is scaled to the transform's mean
                    // scale.
                    double mag = Math.Sqrt(Math.Abs(m.Determinant));
                    double tol = ctx.Options.CurveToleranceMm / Math.Max(1e-9, mag);
                    var pts = CurveFlattening.Arc(lowerArc.Center, lowerArc.Radius, lowerArc.StartAngle,
                                                  lowerArc.SweepAngle, Math.Max(1e-6, tol), ArcApproximation.Outside);
                    for (int k = 1; k < pts.Count; k++)
                        segs.Add(new LineSegment(m.Apply(pts[k - 1]), m.Apply(pts[k])));
                }
            }
            else
                segs.Add(new LineSegment(m.Apply(p0), m.Apply(p1)));
        }
        // Removes pieces that the transform or flattening reduced to nothing.
        segs.RemoveAll(s => s.Length <= 0);
        if (segs.Count == 0)
            return;
        if (closed)
            ctx.ClosedContours.Add(new Contour(segs, isClosed: true));
        else
            ctx.OpenSegments.AddRange(segs);
    }

    private static void AddPolyline3D(Polyline3D pl, Affine2D m, ConversionContext ctx)
    {
        var points = pl.Vertices.Select(v => v.Location).ToList();
        if (points.Count < 2)
            return;
        // Flat only if every Z matches the first within 1e-9; otherwise it counts as 3D. Bulges
        // are zero and no OCS is applied.
        double z0 = points[0].Z;
        if (points.Any(p => Math.Abs(p.Z - z0) > 1e-9))
        { ctx.Unsupported3D++; return; }
        var verts = points.Select(p => (new Point2D(p.X, p.Y), 0.0)).ToList();
        AddPolyline(verts, pl.IsClosed, m, ctx);
    }

    private static void AddEllipse(Ellipse e, Affine2D m, ConversionContext ctx)
    {
        // An ellipse whose normal is tilted is counted as 3D and skipped.
        if (Math.Abs(e.Normal.X) > 1e-9 || Math.Abs(e.Normal.Y) > 1e-9)
        { ctx.Unsupported3D++; return; }                       // 3D eliptická plocha

        var c = ToPoint(e.Center);
        var major = new Point2D(e.MajorAxisEndPoint.X, e.MajorAxisEndPoint.Y);
        double ratio = e.RadiusRatio;
        if (major.Length <= 0 || ratio <= 0)
            return;
        // Vedlejší poloosa; pro normálu −Z zrcadlená.
        double zSense = e.Normal.Z < 0 ? -1 : 1;
        // The minor axis is the major axis turned +90° and scaled by the ratio. Major (10; 0) with
        // ratio 0.5 gives (0; 5), or (0; −5) for a −Z normal.
        var minor = new Point2D(-major.Y * ratio * zSense, major.X * ratio * zSense);
        Point2D At(double t)
        {
            var (sin, cos) = Math.SinCos(t);
            return new Point2D(c.X + major.X * cos + minor.X * sin, c.Y + major.Y * cos + minor.Y * sin);
        }

        // The end parameter is pushed past the start, so equal parameters mean a full ellipse.
        double t0 = e.StartParameter, t1 = e.EndParameter;
        while (t1 <= t0) t1 += 2 * Math.PI;
        bool closed = Math.Abs(t1 - t0 - 2 * Math.PI) < 1e-9;

        double halfMajor = major.Length;
        double mag = Math.Sqrt(Math.Abs(m.Determinant));
        double tol = Math.Max(1e-6, ctx.Options.CurveToleranceMm / Math.Max(1e-9, mag));
        // The step is the angle whose chord on a circle of the major radius deviates by tol. With
        // r = 10 and tol = 0.1, 2·acos(0.99) ≈ 0.283 rad, so a full ellipse gives ⌈2π / 0.283⌉ =
        // 23 steps.
        double angLimit = tol >= halfMajor ? Math.PI / 4 : 2 * Math.Acos(1 - tol / halfMajor);
        int minSteps = closed ? 16 : 4;
        // The step is capped at 2π/16, with at least 16 steps for a closed ellipse and 4 for an
        // arc.
        int steps = Math.Max(minSteps, (int)Math.Ceiling((t1 - t0) / Math.Min(angLimit, 2 * Math.PI / 16)));

        var segs = new List<CurveSegment>(steps);
        var prev = m.Apply(At(t0));
        for (int i = 1; i <= steps; i++)
        {
            var cur = m.Apply(At(t0 + (t1 - t0) * i / steps));
            if ((cur - prev).Length > 0)
                segs.Add(new LineSegment(prev, cur));
            prev = cur;
        }
        if (segs.Count == 0)
            return;
        if (closed)
            ctx.ClosedContours.Add(new Contour(segs, isClosed: true));
        else
            ctx.OpenSegments.AddRange(segs);
    }

    private static void AddSpline(Spline s, Affine2D m, ConversionContext ctx)
    {
        // Planar splines away from Z = 0 are accepted; only differing Z values count as 3D, and
        // those are compared exactly.
        bool z3d = s.ControlPoints.Any(p => Math.Abs(p.Z) > 1e-9);
        if (z3d && s.ControlPoints.Select(p => p.Z).Distinct().Count() > 1)
        { ctx.Unsupported3D++; return; }

        List<Point2D> pts;
        // tolerance mm → lokální měřítko transformace (podobně jako u oblouků)
        double mag = Math.Sqrt(Math.Abs(m.Determinant));
        double tol = Math.Max(1e-6, ctx.Options.CurveToleranceMm / Math.Max(1e-9, mag));
        // NURBS data needs degree + 1 control points and n + p + 1 knots, e.g. 4 points of degree
        // 3 need 8 knots; otherwise the fit points become a polyline.
        if (s.ControlPoints.Count >= s.Degree + 1 && s.Knots.Count == s.ControlPoints.Count + s.Degree + 1)
        {
            var nurbs = new Nurbs(s.ControlPoints.Select(ToPoint).ToList(), s.Knots, s.Weights, s.Degree);
            pts = nurbs.Flatten(tol);
        }
        else if (s.FitPoints.Count >= 2)
        {
            ctx.Issues.Add(new ImportIssue(ImportSeverity.Warning,
                L.T("Splajn bez řídicích bodů – použita lomená čára přes body proložení.")));
            pts = s.FitPoints.Select(ToPoint).ToList();
        }
        else
        {
            ctx.Issues.Add(new ImportIssue(ImportSeverity.Warning,
                L.T("Splajn nemá platná data a byl vynechán.")));
            return;
        }

        // A spline is closed if it is flagged closed or periodic, or if it has more than two
        // points and its ends, before transforming, are closer than ChainToleranceMm.
        bool closed = (s.Flags & (SplineFlags.Closed | SplineFlags.Periodic)) != 0 ||
                      (pts.Count > 2 && (pts[^1] - pts[0]).Length < ctx.Options.ChainToleranceMm);
        var segs = new List<CurveSegment>(pts.Count);
        for (int i = 1; i < pts.Count; i++)
        {
            var a = m.Apply(pts[i - 1]);
            var b = m.Apply(pts[i]);
            if ((b - a).Length > 0)
                segs.Add(new LineSegment(a, b));
        }
        if (segs.Count == 0)
            return;
        if (closed)
        {
            // zajisti spojitost uzavřené křivky (doplň spojovací úsek)
            if ((segs[^1].End - segs[0].Start).Length > 0)
                segs.Add(new LineSegment(segs[^1].End, segs[0].Start));
            ctx.ClosedContours.Add(new Contour(segs, isClosed: true));
        }
        else
            ctx.OpenSegments.AddRange(segs);
    }

    private static void AddInsert(Insert insert, Affine2D toWorld, int depth, ConversionContext ctx)
    {
        // The depth guard runs before the block is read, so content past the limit is skipped with
        // one warning per cut-off insert.
        if (depth >= MaxInsertDepth)
        {
            ctx.Issues.Add(new ImportIssue(ImportSeverity.Warning, L.T("Příliš hluboké vnoření bloků – část výkresu byla vynechána.")));
            return;
        }
        if (insert.Block is null)
            return;

        // Atributy bloku („tag: hodnota“) se se světovou pozicí ukládají pro identifikaci výkresu.
        try
        {
            // Attributes are stored as "tag: value"; blank values are skipped and read failures
            // are ignored.
            foreach (var a in insert.Attributes)
                if (!string.IsNullOrWhiteSpace(a.Value))
                    ctx.InfoTexts.Add((a.Tag + ": " + DecodeText(a.Value), toWorld.Apply(ToPoint(a.InsertPoint))));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NullReferenceException)
        { }

        if (!TryOcs(insert.Normal, out var ocs))
        {
            ctx.Unsupported3D++;
            return;
        }
        // Block content is shifted so the block's base point lands on the insert point.
        var blockCs = insert.Block.BlockEntity?.BasePoint ?? CSMath.XYZ.Zero;
        // Column and row counts below 1 are treated as 1, so a plain insert runs exactly once.
        int cols = Math.Max(1, insert.ColumnCount);
        int rows = Math.Max(1, insert.RowCount);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // The array offset turns with the insert, e.g. column spacing 50 at 90° puts the
                // second copy at (0; 50) from the insert point.
                var arrayOffset = new Point2D(c * insert.ColumnSpacing, r * insert.RowSpacing);
                // Order of application: remove the base point, scale, rotate, then move to the
                // insert point plus the offset.
                var local = Affine2D.Translation(insert.InsertPoint.X + Affine2D.Rotation(insert.Rotation).Apply(arrayOffset).X,
                                                 insert.InsertPoint.Y + Affine2D.Rotation(insert.Rotation).Apply(arrayOffset).Y)
                          * Affine2D.Rotation(insert.Rotation)
                          * Affine2D.Scale(insert.XScale, insert.YScale)
                          * Affine2D.Translation(-blockCs.X, -blockCs.Y);
                // The OCS goes between world and block transforms; children get depth + 1, which
                // turns on layer-0 role inheritance.
                var composed = toWorld * ocs * local;
                foreach (var e in insert.Block.Entities)
                    ConvertEntity(e, composed, depth + 1, ctx);
            }
    }
}
