/*
 * Turns a project's nested sheets into G-code text files, one per selected sheet or per group of
 * identical sheets. ExportLayout picks and groups the sheets, then calls Program for each group.
 * Program gets ordered tool paths from Paths, computes statistics and a bounds warning from them,
 * and then drives a Writer through the post's templates and motion blocks. Paths takes cut
 * contours from the LXDS exporter and turns closed ones into leads, offset or controller
 * compensation, micro-joint gaps and cooling stops. Writer carries modal state across every block
 * of one program: line number, last G word, last feed and current position.
 */
using System.Globalization;
using System.Text;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Exportuje rozmístění jako G-kód pro CNC laserové řezačky. Používá obrysy, nájezdy a mikrospojky
/// jako export LXDS a může doplnit značení a gravírované štítky samostatnou technologií.
/// </summary>
public static class GCodeExporter
{
    /// <summary>Vypíše program pro každý vybraný plech; stejné plechy lze sloučit do jednoho programu.</summary>
    public static GCodeExportResult ExportLayout(ProjectState state, string filePath, GCodeExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        options ??= new GCodeExportOptions();
        var layout = state.Layout;
        if (layout.Sheets.Count == 0) throw new InvalidOperationException(L.T("Projekt neobsahuje žádný plech s rozmístěním."));
        // A null SheetIndices means every sheet. Out-of-range entries are dropped, duplicates
        // removed and the rest sorted, so [3, 0, 0, 9] on a four-sheet layout becomes [0, 3].
        var selected = (options.Technology.SheetIndices ?? Enumerable.Range(0, layout.Sheets.Count).ToList())
            .Where(i => i >= 0 && i < layout.Sheets.Count).Distinct().Order().ToList();
        // This also throws when every requested index was out of range, not only when none was
        // given.
        if (selected.Count == 0) throw new InvalidOperationException(L.T("Nebyl vybrán žádný plech k exportu."));
        // Stejné plechy se sloučí do jednoho programu s počtem opakování; pořadí odpovídá prvnímu výskytu.
        var groups = Groups(state, selected, options.MergeIdenticalSheets);

        // The full path is resolved first, so a relative file name lands in the current directory
        // and every output file goes beside it.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(filePath);
        // A configured extension gets a leading dot if it lacks one, so "tap" becomes ".tap". An
        // empty or missing extension falls back to ".nc".
        var extension = options.Post.Extension is { Length: > 0 } e
            ? (e.StartsWith('.') ? e : "." + e) : ".nc";
        // The program name feeds the PROGRAM template variable. When none is given it comes from
        // the file name without extension.
        var program = string.IsNullOrWhiteSpace(options.ProgramName) ? baseName : options.ProgramName.Trim();
        var files = new List<string>();
        var convertedTexts = new List<string>();
        var total = new GCodeStats();
        // Groups come in first-occurrence order, so files are written in ascending order of each
        // group's first sheet.
        foreach (var (sheetIndex, count) in groups)
        {
            var (text, stats, warnings) = Program(state, sheetIndex, count, options, program);
            // A one-sheet layout uses the base name unchanged. Otherwise the name gets the 1-based
            // two-digit sheet number, plus the repeat count for merged groups: base "job", sheet
            // index 2 merged three times gives "job_03_3x".
            var suffix = layout.Sheets.Count == 1 ? baseName
                : count > 1 ? $"{baseName}_{sheetIndex + 1:00}_{count}x" : $"{baseName}_{sheetIndex + 1:00}";
            var path = Path.Combine(directory, suffix + extension);
            // Each program is written before the next one is generated, so files for earlier
            // groups already exist if a later group throws.
            Save(path, text);
            files.Add(path);
            convertedTexts.AddRange(warnings);
            // The group's statistics are passed through Times with the repeat count before being
            // added, so totals follow the number of sheets the program stands for.
            total += stats.Times(count);
        }
        return new GCodeExportResult(files, convertedTexts, total);
    }

    /// <summary>Ukázkový program pro jeden malý plech se dvěma díly.</summary>
    public static string Sample(GCodePost post, GCodeExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(post);
        options ??= new GCodeExportOptions();
        // The sample part is a 120 × 80 rectangle with a 20 mm radius hole at (40, 40) and a 3 mm
        // radius hole at (95, 40). The second hole lets the small-hole and centre-pierce settings
        // show up in the preview.
        var geometry = PartGeometry.Create(
            Contour.Rectangle(0, 0, 120, 80),
            [Contour.Circle(new Point2D(40, 40), 20), Contour.Circle(new Point2D(95, 40), 3)],
            0.01);
        var part = Part.Create(L.T("Příruba"), geometry, quantity: 2, colorArgb: 0xFF4A90D9);
        var stock = SheetStock.Create(300, 200, 3, "S235");
        // Two copies are placed 140 mm apart at x 15 and 155, so both 120 mm wide parts fit on the
        // 300 × 200 stock.
        var sheet = SheetLayout.Create(stock.Id) with
        {
            Placements =
            [
                Placement.Create(part.Id, 15, 15),
                Placement.Create(part.Id, 155, 15),
            ],
        };
        var sample = ProjectState.Empty with
        {
            Parts = [part],
            SheetStocks = [stock],
            Layout = new NestingLayout { Sheets = [sheet] },
        };
        // The options are copied with the record `with` syntax, so the caller's options keep their
        // own post and technology settings.
        var convertedOptions = options with
        {
            Post = post,
            Technology = options.Technology with
            {
                // Ukázka nezávisí na výběru plechů a neobsahuje rozřez zbytku ani kostry.
                SheetIndices = null,
                IncludeRemnantLine = false,
                IncludeSkeletonCuts = false,
            },
        };
        // Sheet index 0 with a repeat count of 1 is used, and the sample's statistics and warnings
        // are discarded because only the text is shown.
        var (text, _, _) = Program(sample, 0, 1, convertedOptions, L.T("UKAZKA"));
        return text;
    }

    /// <summary>
    /// Each group is (first sheet index, number of matching sheets), and the first index is the
    /// sheet whose program is generated. With merge on, indices [0, 1, 2] where sheets 0 and 2
    /// share a key give [(0, 2), (1, 1)]. With merge off, every index gets its own count of 1.
    /// </summary>
    internal static List<(int Index, int Count)> Groups(ProjectState state, IReadOnlyList<int> indices, bool merge)
    {
        // Dictionary drží index první skupiny daného klíče, takže výstupní pořadí = pořadí indices.
        var result = new List<(int, int)>();
        var byKey = new Dictionary<string, int>();
        foreach (var index in indices)
        {
            if (!merge) { result.Add((index, 1)); continue; }
            var key = SheetKey(state.Layout.Sheets[index]);
            // A repeated key only raises the stored count, so sheets after the first in a group
            // are never generated themselves.
            if (byKey.TryGetValue(key, out var at)) result[at] = (result[at].Item1, result[at].Item2 + 1);
            else
            {
                byKey[key] = result.Count;
                result.Add((index, 1));
            }
        }
        return result;
    }

    /// <summary>
    /// Two sheets get the same key only when they use the same stock id and hold the same
    /// placements, with the same angles and mirror flags. Placements are sorted first, so their
    /// order in the list does not matter.
    /// </summary>
    private static string SheetKey(SheetLayout sheet)
    {
        var key = new StringBuilder(sheet.SheetStockId.ToString());
        // X and Y are rounded to four decimals both for sorting and in the key text, so float
        // noise below 0.0001 mm does not split otherwise identical sheets.
        foreach (var p in sheet.Placements.OrderBy(p => p.PartId).ThenBy(p => Math.Round(p.X, 4))
                     .ThenBy(p => Math.Round(p.Y, 4)).ThenBy(p => p.AngleDegrees))
            key.Append(CultureInfo.InvariantCulture, $"|{p.PartId}:{p.X:0.####}:{p.Y:0.####}:{p.AngleDegrees:0.####}:{(int)p.Mirror}");
        return key.ToString();
    }

    /// <summary>
    /// The text goes to a ".tmp" file beside the target and is then moved over it. An existing
    /// program is replaced only after the new text has been written in full.
    /// </summary>
    private static void Save(string path, string text)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        if (directory is { Length: > 0 }) Directory.CreateDirectory(directory);
        var temp = full + ".tmp";
        try
        {
            // UTF-8 is written without a byte-order mark, so the file does not begin with extra
            // bytes ahead of the first block.
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            // Removing the temporary file is best effort. Its IO and access errors are swallowed
            // so that the original exception is what gets rethrown.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    internal static (string Text, GCodeStats Stats, List<string> Warnings) Program(
        ProjectState state, int sheetIndex, int count, GCodeExportOptions options, string program)
    {
        var sheet = state.Layout.Sheets[sheetIndex];
        // A sheet whose stock id matches no stock format stops the export, because sheet size and
        // origin offsets depend on the stock.
        var stock = state.FindSheetStock(sheet.SheetStockId)
            ?? throw new InvalidOperationException(L.T("Plech {0} nemá formát.", sheetIndex + 1));
        var warnings = new List<string>();
        // Paths, statistics and the bounds check all run before any text is written, because the
        // header variables need the cut length, pierce count and time.
        var paths = Paths(state, sheet, stock, options, warnings);
        var stats = Stats(paths, options);
        CheckBounds(paths, stock, sheetIndex, warnings);

        var post = options.Post;
        // The machine transform only moves points by an offset. The right-hand origins subtract
        // the sheet width, the top origins subtract the height, and then the user offsets are
        // added: for TopRight on a 300 × 200 sheet, the sheet point (0, 0) becomes (-300, -200)
        // plus the offsets.
        var writer = new Writer(post, p =>
            new Point2D(p.X - (options.Origin is GCodeOrigin.BottomRight or GCodeOrigin.TopRight ? stock.WidthMm : 0)
                + options.OffsetXMm,
                p.Y - (options.Origin is GCodeOrigin.TopLeft or GCodeOrigin.TopRight ? stock.HeightMm : 0)
                + options.OffsetYMm));
        var inv = CultureInfo.InvariantCulture;
        // These variables serve the header and footer and are copied into every contour's
        // variables. DATE and CLOCK use local time when the program is generated, and TIME is the
        // estimated seconds turned into minutes with one decimal.
        var vars = new Dictionary<string, string>
        {
            ["PROGRAM"] = program,
            ["DATE"] = DateTime.Now.ToString("yyyy-MM-dd", inv),
            ["CLOCK"] = DateTime.Now.ToString("HH:mm", inv),
            ["SHEET"] = (sheetIndex + 1).ToString(inv),
            ["SHEETS"] = state.Layout.Sheets.Count.ToString(inv),
            ["COUNT"] = count.ToString(inv),
            ["SHEET_W"] = post.Length(stock.WidthMm),
            ["SHEET_H"] = post.Length(stock.HeightMm),
            ["THICKNESS"] = stock.ThicknessMm.ToString("0.##", inv),
            ["MATERIAL"] = stock.Material ?? "",
            ["STOCK"] = stock.Name ?? "",
            ["PARTS"] = sheet.Placements.Count.ToString(inv),
            ["CUT_LENGTH"] = stats.CutLengthMm.ToString("0", inv),
            ["PIERCES"] = stats.Pierces.ToString(inv),
            ["TIME"] = (stats.Seconds / 60).ToString("0.0", inv),
            ["UNITS"] = post.Inches ? "INCH" : "MM",
            ["G_UNITS"] = post.Inches ? "G20" : "G21",
            ["G_UNITS_SIEMENS"] = post.Inches ? "G70" : "G71",
        };
        writer.Template(post.Header, vars);

        // N numbers the paths from 1 in cutting order. It is separate from the Writer's block line
        // numbers.
        var cuttingNumber = 0;
        foreach (var p in paths)
        {
            cuttingNumber++;
            var tech = options.For(p.Kind);
            // Each path gets its own copy of the global variables plus its per-cut values.
            // Substitute upper-cases template keys before looking them up, so keys here must be
            // upper case to be found.
            var v = new Dictionary<string, string>(vars, StringComparer.Ordinal)
            {
                ["KIND"] = KindText(p.Kind),
                ["PART"] = p.Label,
                ["N"] = cuttingNumber.ToString(inv),
                ["S"] = post.Number(tech.Power),
                ["F"] = Feed(post, tech.FeedMmPerMin),
                ["TECH"] = tech.Number.ToString(inv),
                ["D"] = tech.Number.ToString(inv),
                ["PIERCE"] = post.Number(tech.PierceSeconds),
                ["PIERCE_MS"] = post.Number(tech.PierceSeconds * 1000, 0),
                ["COMP"] = post.Length(p.Compensation),
                ["T"] = post.Number(options.CoolingSeconds),
                ["T_MS"] = post.Number(options.CoolingSeconds * 1000, 0),
                ["X"] = post.Length(writer.Machine(p.Start).X),
                ["Y"] = post.Length(writer.Machine(p.Start).Y),
            };
            // For each path the order is: contour-start template, rapid to the start, then the
            // pierce template. That way the head reaches the start before the pierce block.
            writer.Template(post.ContourStart, v);
            writer.Rapid(p.Start);
            writer.Template(post.PierceOn, v);
            foreach (var op in p.Ops)
                switch (op.Type)
                {
                    // Cut and Rapid ops are always built with a segment in this class, which is
                    // what the null-forgiving operator relies on.
                    case OpType.Cut: writer.Cut(op.Segment!, tech.FeedMmPerMin); break;
                    case OpType.Rapid: writer.Rapid(op.Segment!.End); break;
                    case OpType.BeamOff: writer.Template(post.BeamOff, v); break;
                    // After a micro-joint gap the beam restarts with the pierce template or the
                    // plain beam-on template, depending on the flag stored on the op.
                    case OpType.BeamOn: writer.Template(op.Pierce ? post.PierceOn : post.BeamOn, v); break;
                    case OpType.Dwell: writer.Template(post.Dwell, v); break;
                    case OpType.CompOn: writer.Template(op.Left ? post.CompensationLeft : post.CompensationRight, v); break;
                    case OpType.CompOff: writer.Template(post.CompensationOff, v); break;
                }
            // Every path ends with a beam-off template, even when its last op already switched the
            // beam off.
            writer.Template(post.BeamOff, v);
        }
        // The footer only sees the global variables, not the per-contour ones.
        writer.Template(post.Footer, vars);
        return (writer.Text, stats, warnings);
    }

    /// <summary>
    /// In inch mode the feed is divided by 25.4 and given two decimals, so 3000 mm/min becomes
    /// about 118.11. In metric mode it is given with no decimals.
    /// </summary>
    private static string Feed(GCodePost post, double mmPerMin)
        => post.Number(post.Inches ? mmPerMin / 25.4 : mmPerMin, post.Inches ? 2 : 0);

    /// <summary>
    /// Every kind not listed, Marking included, is labelled as engraving.
    /// </summary>
    private static string KindText(GCodeCutKind kind) => kind switch
    {
        GCodeCutKind.Outer => L.T("OBRYS"),
        GCodeCutKind.Hole => L.T("OTVOR"),
        GCodeCutKind.SmallHole => L.T("MALY OTVOR"),
        GCodeCutKind.Line => L.T("ROZREZ"),
        GCodeCutKind.CommonLine => L.T("SPOLECNY REZ"),
        _ => L.T("GRAVIROVANI"),
    };

    internal static List<ToolPath> Paths(ProjectState state, SheetLayout sheet, SheetStock stock,
        GCodeExportOptions options, List<string> warnings)
    {
        var tech = options.Technology;
        // The part shapes returned with the contours become obstacles for lead placement, together
        // with a band around the sheet.
        var contours = LxdsExporter.CutContours(state, sheet, tech, out var shapes);
        var obstacles = new List<Shape>(shapes);
        obstacles.AddRange(Frame(stock));
        var marking = Marking(state, sheet, stock, options);

        // Dráhy se seskupují podle umístění dílu v pořadí jeho prvního výskytu.
        var groups = new List<(Placement Owner, int Index, List<ToolPath> Paths)>();
        // Placements are keyed by reference, so two placements with equal values still get
        // separate path groups.
        var byOwner = new Dictionary<Placement, int>(ReferenceEqualityComparer.Instance);
        var lines = new List<ToolPath>();
        List<ToolPath> GroupOf(Placement owner)
        {
            if (!byOwner.TryGetValue(owner, out var index))
            {
                index = groups.Count;
                byOwner[owner] = index;
                groups.Add((owner, index, new List<ToolPath>()));
            }
            return groups[index].Paths;
        }

        foreach (var cc in contours)
        {
            // A common-line cut follows the placement that owns it and is cut as an open path
            // without leads or compensation.
            if (cc.Common && cc.Owner is not null)
                GroupOf(cc.Owner).Add(OpenPath(cc.Contour, GCodeCutKind.CommonLine, state.FindPart(cc.Owner.PartId)?.Name ?? ""));
            else if (cc.PartShape is null || cc.Owner is null)
                lines.Add(OpenPath(cc.Contour, GCodeCutKind.Line, L.T("zbytek / kostra")));
            else
            {
                var label = state.FindPart(cc.Owner.PartId)?.Name ?? "";
                // A contour that is not outer is a hole. It becomes a small hole when its bounding
                // box is under the configured diameter, which selects a separate technology
                // through For.
                var kind = cc.Outer ? GCodeCutKind.Outer
                    : IsSmall(cc.Contour, options.SmallHoleDiameterMm) ? GCodeCutKind.SmallHole : GCodeCutKind.Hole;
                // ClosedPath returns null for a contour whose tool path has no length, or whose
                // compensation cannot be built, and such contours are left out. A group only comes
                // into being once a path is added, so no group is empty.
                if (ClosedPath(cc, kind, label, obstacles, options, warnings) is { } path) GroupOf(cc.Owner).Add(path);
            }
        }

        var ordered = new List<ToolPath>();
        // Ordering starts from the sheet origin, and every append moves this position to the end
        // of the last path added.
        var pos = new Point2D(0, 0);
        if (options.MarkingFirst) AppendNearest(ordered, marking, ref pos);
        var parts = groups.Select(g => g.Paths).ToList();
        // AsNested cuts the parts in the order their groups were created, which follows the
        // contour order from the LXDS exporter.
        if (options.Order == GCodeCutOrder.AsNested)
        {
            foreach (var part in parts) AppendPart(ordered, part, ref pos);
        }
        else
        {
            // Díl ležící uvnitř jiného dílu (v jeho otvoru) se vyřeže dřív než jeho okolí.
            var boxes = parts.Select(Box).ToList();
            var children = Enumerable.Range(0, parts.Count).Select(_ => new List<int>()).ToList();
            var roots = new List<int>();
            for (var i = 0; i < parts.Count; i++)
            {
                var parent = -1;
                var parentArea = double.MaxValue;
                for (var j = 0; j < parts.Count; j++)
                {
                    if (j == i || !Inside(boxes[i], boxes[j])) continue;
                    var area = (boxes[j].MaxX - boxes[j].MinX) * (boxes[j].MaxY - boxes[j].MinY);
                    if (area < parentArea) { parentArea = area; parent = j; }
                }
                if (parent < 0) roots.Add(i); else children[parent].Add(i);
            }

            // Children are cut before their parent. Each time, the child with the path start
            // closest to the current head position is chosen, and the same recursion finishes that
            // child's own children before the child itself.
            void CutNested(int index, ref Point2D at)
            {
                var pending = new List<int>(children[index]);
                while (pending.Count > 0)
                {
                    var here = at;
                    var next = pending.MinBy(k => parts[k].Min(p => (p.Start - here).Length));
                    pending.Remove(next);
                    CutNested(next, ref at);
                }
                AppendPart(ordered, parts[index], ref at);
            }

            // Only top-level parts are ordered by OrderRoots. Nested parts follow their parent
            // through CutNested.
            foreach (var root in OrderRoots(roots, parts, boxes, options, stock, pos))
                CutNested(root, ref pos);
        }
        if (!options.MarkingFirst) AppendNearest(ordered, marking, ref pos);
        // Remnant and skeleton lines are appended in their original order, without
        // nearest-neighbour sorting, after parts and marking.
        ordered.AddRange(lines);
        return ordered;
    }

    /// <summary>
    /// Holes, small holes, common lines and any other non-outer paths of the part are ordered by
    /// nearest start. Outer contours follow in list order, so the part stays held by the sheet
    /// until its inner cuts are done.
    /// </summary>
    private static void AppendPart(List<ToolPath> output, List<ToolPath> part, ref Point2D pos)
    {
        // Nejdřív vnitřní dráhy, vnější obrys dílu až nakonec.
        AppendNearest(output, part.Where(p => p.Kind != GCodeCutKind.Outer).ToList(), ref pos);
        foreach (var outer in part.Where(p => p.Kind == GCodeCutKind.Outer))
        {
            output.Add(outer);
            pos = outer.End;
        }
    }

    /// <summary>
    /// Only the larger bounding-box side is compared: with a diameter of 10, an 8 × 9 hole is small
    /// and an 8 × 12 slot is not. A diameter of zero or less turns the small-hole class off.
    /// </summary>
    private static bool IsSmall(Contour contour, double diameter)
    {
        if (diameter <= 0) return false;
        var (minX, minY, maxX, maxY) = contour.Bounds;
        return Math.Max(maxX - minX, maxY - minY) < diameter;
    }

    /// <summary>
    /// This is a greedy nearest-neighbour order by distance from the current position to each
    /// path's start. On equal distances the earlier item wins, because the comparison is strict.
    /// </summary>
    private static void AppendNearest(List<ToolPath> output, List<ToolPath> items, ref Point2D pos)
    {
        var left = new List<ToolPath>(items);
        while (left.Count > 0)
        {
            var best = 0;
            var bestDistance = double.MaxValue;
            for (var i = 0; i < left.Count; i++)
            {
                var distance = (left[i].Start - pos).Length;
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            output.Add(left[best]);
            pos = left[best].End;
            left.RemoveAt(best);
        }
    }

    private static List<int> OrderRoots(List<int> roots, List<List<ToolPath>> parts, List<BoxD> boxes,
        GCodeExportOptions options, SheetStock stock, Point2D pos)
    {
        var result = new List<int>();
        // In strip mode the roots are grouped into bands of at least 10 mm across the gravity
        // axis, and the bands are visited in order. Inside each band the parts are sorted along
        // the other axis, and the direction alternates so the head snakes.
        if (options.Order == GCodeCutOrder.Strips)
        {
            // Pásy podle směru gravitace; každý druhý pás se projíždí opačně.
            var gravity = options.Technology.Gravity;
            // Left or Right gravity gives strips cut by X centre and sorted by Y centre. Top or
            // Bottom gravity gives strips cut by Y centre and sorted by X centre.
            var alongX = gravity is NestingGravity.Left or NestingGravity.Right;
            var width = Math.Max(10, options.StripWidthMm);
            var reverse = gravity is NestingGravity.Right or NestingGravity.Top;
            var extent = alongX ? stock.WidthMm : stock.HeightMm;

            double Center(int i, bool main)
            {
                var box = boxes[i];
                return main == alongX ? (box.MinX + box.MaxX) / 2 : (box.MinY + box.MaxY) / 2;
            }

            int Strip(int i)
            {
                var c = Center(i, true);
                // For Right and Top gravity, centres are measured from the far sheet edge, so
                // strip 0 lies on that side.
                if (reverse) c = extent - c;
                // With a strip width of 100 mm, a part whose centre is 250 mm from the measuring
                // edge falls in strip 2.
                return (int)Math.Floor(c / width);
            }

            var strips = roots.GroupBy(Strip).OrderBy(g => g.Key).ToList();
            // The alternation counts only strips that contain parts. Strip keys 0 and 2 with
            // nothing in strip 1 are still traversed forward then backward.
            for (var s = 0; s < strips.Count; s++)
                result.AddRange(s % 2 == 0
                    ? strips[s].OrderBy(i => Center(i, false))
                    : strips[s].OrderByDescending(i => Center(i, false)));
            return result;
        }

        // Without strips, the roots are picked greedily by the nearest start of any of their
        // paths. After each pick the position moves to the end of the last path in that group's
        // list. The position parameter is a copy, so the caller's position is not moved here.
        var left = new List<int>(roots);
        while (left.Count > 0)
        {
            var here = pos;
            var next = left.MinBy(k => parts[k].Min(p => (p.Start - here).Length));
            result.Add(next);
            pos = parts[next].Last().End;
            left.Remove(next);
        }
        return result;
    }

    /// <summary>
    /// The box covers only op segments, not the start point. Groups are never empty, so a box is
    /// never left at its initial inverted values.
    /// </summary>
    private static BoxD Box(List<ToolPath> group)
    {
        var box = new BoxD { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
        foreach (var path in group)
            foreach (var op in path.Ops)
                op.Segment?.ExtendBounds(ref box.MinX, ref box.MinY, ref box.MaxX, ref box.MaxY);
        return box;
    }

    /// <summary>
    /// A box equal to or within the outer box on all sides counts only when it is strictly inside
    /// on at least one side. Two identical boxes therefore never become each other's parent, which
    /// would make the recursion loop.
    /// </summary>
    private static bool Inside(BoxD inner, BoxD outer)
        => inner.MinX >= outer.MinX && inner.MinY >= outer.MinY && inner.MaxX <= outer.MaxX && inner.MaxY <= outer.MaxY
           && (inner.MinX > outer.MinX || inner.MinY > outer.MinY || inner.MaxX < outer.MaxX || inner.MaxY < outer.MaxY);

    /// <summary>Pás kolem plechu jako překážka, aby nájezdy nevedly mimo plech.</summary>
    private static IEnumerable<Shape> Frame(SheetStock stock)
    {
        // Four rectangles in internal geometry units surround the sheet with a 100 mm band on each
        // side. Leads whose ends would fall off the sheet then hit an obstacle.
        var w = GeoUnits.ToInternal(stock.WidthMm);
        var h = GeoUnits.ToInternal(stock.HeightMm);
        var margin = GeoUnits.ToInternal(100);
        yield return new Shape(Polygon.Rectangle(-margin, -margin, margin, h + 2 * margin), null);
        yield return new Shape(Polygon.Rectangle(w, -margin, margin, h + 2 * margin), null);
        yield return new Shape(Polygon.Rectangle(0, -margin, w, margin), null);
        yield return new Shape(Polygon.Rectangle(0, h, w, margin), null);
    }

    /// <summary>
    /// Open paths get no lead, compensation or joints. They start at the contour start and cut its
    /// segments in order.
    /// </summary>
    private static ToolPath OpenPath(Contour contour, GCodeCutKind kind, string label)
    {
        var path = new ToolPath { Kind = kind, Label = label, Start = contour.Start };
        foreach (var segment in contour.Segments) path.Ops.Add(new Op(OpType.Cut, segment));
        return path;
    }

    private static List<ToolPath> Marking(ProjectState state, SheetLayout sheet, SheetStock stock, GCodeExportOptions options)
    {
        var result = new List<ToolPath>();
        // A label height of zero or less falls back to 6 mm. The chosen label content is passed on
        // to the DXF label builder.
        var labels = DxfExportOptions.Default with
        {
            EngraveLabelHeightMm = options.EngraveLabelHeightMm > 0 ? options.EngraveLabelHeightMm : 6,
            EngraveLabelContent = options.EngraveLabelContent,
        };
        // The label number counts only placements whose part exists and only while labels are on,
        // so parts are numbered 1, 2, 3… per sheet in placement order.
        var number = 0;
        foreach (var placement in sheet.Placements)
        {
            var part = state.FindPart(placement.PartId);
            if (part is null) continue;
            if (options.IncludeMarking)
                foreach (var contour in part.Geometry.TransformedMarking(placement))
                    result.Add(OpenPath(contour, GCodeCutKind.Marking, part.Name));
            if (options.EngraveLabels)
            {
                number++;
                var text = options.EngraveLabelContent switch
                {
                    EngraveLabelContent.NameAndNumber => $"{part.Name} {number}",
                    EngraveLabelContent.NumberOnly => number.ToString(CultureInfo.InvariantCulture),
                    _ => part.Name,
                };
                foreach (var contour in DxfExporter.EngravedLabel(part.Geometry, placement, text, labels))
                    result.Add(OpenPath(contour, GCodeCutKind.Marking, part.Name));
            }
        }
        // The remnant is engraved only when a remnant cut can be computed with the technology's
        // gravity, gap and length limits.
        if (options.EngraveRemnant)
        {
            var tech = options.Technology;
            var remnant = SheetGeometry.ComputeRemnantCut(state, sheet, stock, tech.Gravity, tech.RemnantLineGapMm,
                tech.MinRemnantLengthMm, tech.RemnantAlongParts);
            if (remnant is not null)
                foreach (var contour in DxfExporter.RemnantLabel(remnant, stock, labels))
                    result.Add(OpenPath(contour, GCodeCutKind.Marking, L.T("zbytek")));
        }
        return result;
    }

    private static ToolPath? ClosedPath(LxdsExporter.CutContour cc, GCodeCutKind kind, string label,
        IReadOnlyList<Shape> obstacles, GCodeExportOptions o, List<string> warnings)
    {
        var tech = o.Technology;
        var contour = cc.Contour;
        // A circle here is a contour made of one full-circle arc. Its lead position is then an
        // angle, whereas for other contours it is segment index plus fraction.
        var circle = contour.Segments.Count == 1 && contour.Segments[0] is ArcSegment { IsFullCircle: true };
        var lead = LxdsExporter.ChooseLead(contour, cc.Outer, cc.PartShape, obstacles, tech, cc.ManualLead);
        var controller = o.Compensation == GCodeCompensation.Controller;
        // Korekce v řízení potřebuje krátký nájezd i bez nájezdu v technologii.
        var leadLen = tech.LeadIn ? lead.LengthMm : controller ? 1 : 0;
        var compensation = tech.CompensationFor(cc.Outer);
        var outward = cc.Outer ? tech.CompensationOuterOutward : tech.CompensationHolesInward;
        var (segs, startLen) = Rotate(contour, circle, lead.Position);
        var perimeter = contour.Length;
        // awayLeft is true when the scrap side lies to the left of travel. A counter-clockwise
        // outer contour has its part on the left, so this gives false, while a counter-clockwise
        // hole gives true.
        var awayLeft = new Contour(segs, true).IsCounterClockwise ? !cc.Outer : cc.Outer;
        // A positive offset moves the path to the left of travel, matching the seed at the
        // fallback offset. For a counter-clockwise outer contour with outward compensation 0.1,
        // awayLeft is false and outward is true, so the offset is -0.1 and the path moves right,
        // out of the part. Controller mode keeps the geometry and uses G41 or G42 instead.
        var offset = !controller && compensation > 0 ? (awayLeft == outward ? compensation : -compensation) : 0;

        // map převádí délku na původním obrysu na délku na dráze nástroje.
        List<CurveSegment> path;
        Func<double, double> map;
        if (offset == 0)
        {
            path = segs;
            map = s => s;
        }
        else if (GCodeGeometry.Offset(segs, offset) is { } off)
        {
            path = off.Item1;
            // The mapping is built piece by piece: a length along segment j is placed between that
            // segment's start and end lengths on the offset path, which come from the offset
            // result.
            var lens = segs.Select(s => s.Length).ToArray();
            var starts = new double[segs.Count];
            for (var k = 1; k < segs.Count; k++) starts[k] = starts[k - 1] + lens[k - 1];
            map = s =>
            {
                var j = 0;
                while (j < segs.Count - 1 && s > starts[j] + lens[j]) j++;
                var t = lens[j] > 0 ? Math.Clamp((s - starts[j]) / lens[j], 0, 1) : 0;
                return off.Item2[j] + t * (off.Item3[j] - off.Item2[j]);
            };
        }
        else
        {
            // When the segment-wise offset fails, a polygon offset is tried from a seed point just
            // beside the first segment on the offset side. Lengths are then mapped by plain
            // proportion: perimeter 100 and offset length 104 map 50 to 52.
            var seed = segs[0].Start + GCodeGeometry.Left(GCodeGeometry.Tangent(segs[0], false)) * offset;
            var fallback = GCodeGeometry.OffsetByPolygon(segs, offset, seed);
            if (fallback is null)
            {
                warnings.Add(L.T("Díl {0}: obrys je užší než kompenzace – vynechán.", label));
                return null;
            }
            path = fallback;
            var fallbackLength = fallback.Sum(s => s.Length);
            map = s => s * fallbackLength / Math.Max(perimeter, 1e-9);
        }

        var total = path.Sum(s => s.Length);
        // A path of almost zero length is dropped without a warning.
        if (total < 1e-6) return null;
        var p0 = path[0].Start;
        var t0 = GCodeGeometry.Tangent(segs[0], false);
        // nAway is the unit normal at the start pointing to the scrap side. Leads, lead arcs and
        // lead-outs all use it, so they stay off the part.
        var nAway = GCodeGeometry.Left(t0) * (awayLeft ? 1 : -1);
        var (start, leadArc) = Lead();

        var result = new ToolPath { Kind = kind, Label = label, Compensation = compensation, Start = start };
        // CompOn comes before the lead move, so the controller builds up the offset while moving
        // along the lead rather than on the contour.
        if (controller) result.Ops.Add(new Op(OpType.CompOn, Left: awayLeft == outward));
        if (leadArc is not null) result.Ops.Add(new Op(OpType.Cut, leadArc));
        else if ((start - p0).Length > 1e-9) result.Ops.Add(new Op(OpType.Cut, new LineSegment(start, p0)));

        // Joints are at least 0.05 mm long and centred on their mapped position: size 0.5 at
        // length 20 leaves 19.75 to 20.25 uncut. Joints within 0.05 mm of the path ends, or closer
        // than 0.05 mm to a joint already kept, are skipped.
        var jointSize = Math.Max(0.05, tech.MicroJointSizeMm);
        var gaps = new List<(double From, double To)>();
        foreach (var length in JointLengths(contour, circle, cc, lead, tech, startLen, perimeter))
        {
            var at = map(length);
            var from = at - jointSize / 2;
            var to = at + jointSize / 2;
            if (from < 0.05 || to > total - 0.05 || gaps.Any(g => from < g.To + 0.05 && to > g.From - 0.05)) continue;
            gaps.Add((from, to));
        }

        var cooling = new List<double>();
        // A cooling stop goes at each segment junction where the direction changes by at least the
        // configured angle. Circles and single-segment contours get none, and stops near the path
        // ends or a joint are skipped.
        if (tech.CoolingPoints && !circle && segs.Count > 1)
        {
            var along = 0d;
            for (var k = 1; k < segs.Count; k++)
            {
                along += segs[k - 1].Length;
                var turn = Math.Abs(GCodeGeometry.Turn(GCodeGeometry.Tangent(segs[k - 1], true),
                    GCodeGeometry.Tangent(segs[k], false))) * 180 / Math.PI;
                if (turn < tech.CoolingMinTurnDegrees) continue;
                var at = map(along);
                if (at <= 0.05 || at >= total - 0.05 || gaps.Any(g => at >= g.From - 0.05 && at <= g.To + 0.05)) continue;
                cooling.Add(at);
            }
        }

        // With an end joint, an outer contour stops one joint length short of closing, but never
        // before half the perimeter, so it stays attached there. Otherwise the cut runs past the
        // start by the overcut: total 200 with overcut 1 ends at 201.
        var endJoint = cc.Outer && tech.EndMicroJoint;
        var end = endJoint ? Math.Max(total * 0.5, total - jointSize) : total + Math.Max(0, o.OvercutMm);
        // Gaps and stops beyond the new end are dropped, so nothing is emitted past where cutting
        // stops.
        gaps.RemoveAll(g => g.To > end - 0.05);
        cooling.RemoveAll(c => c > end - 0.05);
        // A cooling stop is treated as a gap of zero width, so joints and stops can be merged into
        // one list sorted by position.
        var stops = gaps.Select(g => (At: g.From, Gap: g))
            .Concat(cooling.Select(c => (At: c, Gap: (From: c, To: c))))
            .OrderBy(e => e.At).ToList();

        // Each stop cuts up to its position and switches the beam off. A joint then rapids across
        // the gap and restarts the beam, while a cooling stop dwells in place and restarts it.
        // Cutting then resumes from the gap end.
        var done = 0d;
        foreach (var (at, gap) in stops)
        {
            AddCut(result, path, total, done, at);
            result.Ops.Add(new Op(OpType.BeamOff));
            if (gap.To > gap.From)
            {
                // Mikrospojka: přejezd přes neřezaný úsek.
                result.Ops.Add(new Op(OpType.Rapid,
                    new LineSegment(PointAtLength(path, total, gap.From), PointAtLength(path, total, gap.To))));
                result.Ops.Add(new Op(OpType.BeamOn, Pierce: o.PierceAfterJoint));
            }
            else
            {
                // Chladicí bod: prodleva na místě.
                result.Ops.Add(new Op(OpType.Dwell));
                result.Ops.Add(new Op(OpType.BeamOn));
            }
            done = gap.To;
        }
        AddCut(result, path, total, done, end);
        // The lead-out is a straight line from the last cut point along the scrap-side normal at
        // the end length. It is added only without an end joint, so no cut is made away from a
        // contour left attached.
        if (!endJoint && o.LeadOutMm > 0)
        {
            var last = result.End;
            var normal = GCodeGeometry.Left(TangentAtLength(path, total, end)) * (awayLeft ? 1 : -1);
            result.Ops.Add(new Op(OpType.Cut, new LineSegment(last, last + normal * o.LeadOutMm)));
        }
        if (controller) result.Ops.Add(new Op(OpType.CompOff));
        return result;

        (Point2D Start, ArcSegment? Arc) Lead()
        {
            // A zero lead length starts the cut directly on the contour.
            if (leadLen <= 0) return (p0, null);
            // A round hole whose lead would be longer than 0.8 of its radius is pierced at the
            // centre when that option is set. For radius 3 and lead 3, 3 > 2.4, so the head starts
            // at the centre and a straight move reaches the contour.
            if (circle && !cc.Outer && path.Count == 1 && path[0] is ArcSegment hole
                && o.CenterPierceCircles && leadLen > 0.8 * hole.Radius)
                return (hole.Center, null);
            // Arc leads are never used with controller compensation.
            if (o.LeadType == GCodeLeadType.Arc && !controller)
            {
                // The arc centre lies on the scrap-side normal at the lead length. The arc sweeps
                // a quarter turn and ends exactly at the contour start. The sign of the sweep is
                // chosen so that its direction at the end matches the contour tangent.
                var center = p0 + nAway * leadLen;
                var angle = Math.Atan2(p0.Y - center.Y, p0.X - center.X);
                var radial = p0 - center;
                var sweep = Math.Sign(GCodeGeometry.Left(radial).X * t0.X + GCodeGeometry.Left(radial).Y * t0.Y) * Math.PI / 2;
                var arc = new ArcSegment(center, leadLen, angle - sweep, sweep);
                // An arc that collides with an obstacle falls back to a straight lead of the same
                // length along the normal.
                if (ArcIsFree(arc, cc.PartShape, obstacles, tech.LeadClearanceMm)) return (arc.Start, arc);
            }
            return (p0 + nAway * leadLen, null);
        }
    }

    /// <summary>
    /// A tool path holds its start and its ops in sheet coordinates. The machine transform is
    /// applied only when blocks are written.
    /// </summary>
    internal sealed class ToolPath
    {
        public GCodeCutKind Kind { get; init; }
        public string Label { get; init; } = "";
        public Point2D Start { get; init; }
        public double Compensation { get; init; }
        public List<Op> Ops { get; } = [];
        /// <summary>
        /// End is the end of the last op that has a segment, so beam, dwell and compensation ops
        /// are skipped. A path with no moves ends at its start.
        /// </summary>
        public Point2D End
        {
            get
            {
                for (var i = Ops.Count - 1; i >= 0; i--)
                    if (Ops[i].Segment is { } s) return s.End;
                return Start;
            }
        }
    }

    /// <summary>
    /// Pierce is read only by BeamOn, and Left only by CompOn, where true selects left
    /// compensation.
    /// </summary>
    internal readonly record struct Op(OpType Type, CurveSegment? Segment = null,
        bool Pierce = false, bool Left = false);
    internal enum OpType { Cut, Rapid, BeamOff, BeamOn, Dwell, CompOn, CompOff }

    /// <summary>
    /// A class with public fields, so the box bounds can be passed by ref to ExtendBounds.
    /// </summary>
    private sealed class BoxD
    {
        public double MinX;
        public double MinY;
        public double MaxX;
        public double MaxY;
    }

    private sealed class Writer
    {
        private readonly GCodePost _post;
        private readonly Func<Point2D, Point2D> _machine;
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// The number the next block gets, starting from the post's first line number.
        /// </summary>
        private int _line;
        /// <summary>
        /// -1 means the active motion word is unknown, so the next motion always writes its G word.
        /// </summary>
        private int _lastG = -1;
        private string? _lastF;
        /// <summary>
        /// Null until the first move, so the first rapid or cut is always written. Templates do not
        /// reset it, so it is the last position this writer moved to.
        /// </summary>
        private Point2D? _pos;

        public Writer(GCodePost post, Func<Point2D, Point2D> machine)
        {
            _post = post;
            _machine = machine;
            _line = post.LineNumberStart;
        }

        public string Text => _sb.ToString();
        public Point2D Machine(Point2D p) => _machine(p);
        private string Sep => _post.SpaceBetweenWords ? " " : "";

        /// <summary>
        /// With line numbering on, each block gets "N" and the current number, then the number
        /// grows by the step, which is at least 1 so numbers never repeat.
        /// </summary>
        private void Block(string text)
        {
            if (_post.LineNumbers)
            {
                _sb.Append('N').Append(_line.ToString(CultureInfo.InvariantCulture)).Append(Sep);
                _line += Math.Max(1, _post.LineNumberStep);
            }
            _sb.Append(text).Append(_post.WindowsLineEndings ? "\r\n" : "\n");
        }

        /// <summary>Vypíše šablonu s dosazenými proměnnými; řádky v závorkách nebo se středníkem jsou komentáře.</summary>
        public void Template(string template, IReadOnlyDictionary<string, string> vars)
        {
            if (string.IsNullOrWhiteSpace(template)) return;
            foreach (var raw in template.Replace("\r", "").Split('\n'))
            {
                var line = Substitute(raw, vars).Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith('(') && line.EndsWith(')'))
                {
                    if (_post.Comment(line[1..^1].Trim()) is { } comment) Block(comment);
                    continue;
                }
                if (line.StartsWith(';')) { if (_post.Comment(line[1..].Trim()) is { } c) Block(c); continue; }
                if (line == "%") { _sb.Append('%').Append(_post.WindowsLineEndings ? "\r\n" : "\n"); continue; }
                Block(GCodePost.Ascii(line));
            }
            // Šablona mohla změnit modální stav řízení, proto se G a F příště vypíšou znovu.
            _lastG = -1;
            _lastF = null;
        }

        private static string Substitute(string line, IReadOnlyDictionary<string, string> vars)
        {
            // Keys are trimmed and upper-cased, so "{ s }" finds S. An unknown key keeps its
            // braces as written, and an unclosed brace copies the rest of the line unchanged.
            if (!line.Contains('{')) return line;
            var result = new StringBuilder(line.Length);
            var i = 0;
            while (i < line.Length)
            {
                var open = line.IndexOf('{', i);
                if (open < 0) { result.Append(line, i, line.Length - i); break; }
                var close = line.IndexOf('}', open + 1);
                if (close < 0) { result.Append(line, i, line.Length - i); break; }
                result.Append(line, i, open - i);
                var key = line[(open + 1)..close].Trim().ToUpperInvariant();
                result.Append(vars.TryGetValue(key, out var value) ? value : line[open..(close + 1)]);
                i = close + 1;
            }
            return result.ToString();
        }

        /// <summary>
        /// With modal motion on, a G word equal to the last one becomes an empty word, which Words
        /// then drops.
        /// </summary>
        private string Motion(int g)
        {
            if (_post.ModalMotion && g == _lastG) return "";
            _lastG = g;
            return "G" + g.ToString(CultureInfo.InvariantCulture);
        }

        private string Xy(Point2D sheetPoint)
        {
            var m = _machine(sheetPoint);
            return "X" + _post.Length(m.X) + Sep + "Y" + _post.Length(m.Y);
        }

        private void Words(params string[] words) => Block(string.Join(Sep, words.Where(x => x.Length > 0)));

        public void Rapid(Point2D to)
        {
            if (_pos is { } at && Same(at, to)) return;
            Words(Motion(0), Xy(to));
            _pos = to;
        }

        /// <summary>
        /// Points are the same when their formatted machine coordinates match. Moves shorter than
        /// the output precision are therefore skipped and never produce a repeated block.
        /// </summary>
        private bool Same(Point2D a, Point2D b)
            => _post.Length(_machine(a).X) == _post.Length(_machine(b).X)
               && _post.Length(_machine(a).Y) == _post.Length(_machine(b).Y);

        /// <summary>
        /// The whole formatted F word is compared, so a change below the output precision does not
        /// repeat the feed.
        /// </summary>
        private string F(double mmPerMin)
        {
            var w = "F" + Feed(_post, mmPerMin);
            if (_post.ModalFeed && w == _lastF) return "";
            _lastF = w;
            return w;
        }

        public void Cut(CurveSegment s, double feed)
        {
            // Tiny or zero-sweep arcs are written as a straight line to their end point.
            if (s is ArcSegment arc && arc.Radius > 1e-4 && Math.Abs(arc.SweepAngle) > 1e-9)
            {
                if (_post.Arcs == GCodeArcFormat.Lines)
                {
                    var tol = Math.Max(1e-4, _post.ArcToleranceMm);
                    // The step is the angle whose chord strays by the tolerance from the arc:
                    // radius 10 and tolerance 0.01 give about 0.089 rad, so a quarter circle
                    // becomes 18 lines. A tolerance at or above the radius uses quarter-turn
                    // steps.
                    var step = tol >= arc.Radius ? Math.PI / 2 : 2 * Math.Acos(1 - tol / arc.Radius);
                    var n = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.SweepAngle) / Math.Max(step, 1e-3)));
                    for (var k = 1; k <= n; k++)
                        Line(arc.PointAt(arc.StartAngle + arc.SweepAngle * k / n), feed);
                    return;
                }
                // Radius format limits each block to 120°, so a full circle takes three blocks.
                // Centre formats with split circles allow just over a half turn, so a full circle
                // takes two and an exact half stays whole. Otherwise a full circle fits in one
                // block.
                var maxSweep = _post.Arcs == GCodeArcFormat.Radius ? 2 * Math.PI / 3
                    : _post.SplitCircles ? Math.PI * 1.0001 : 2 * Math.PI + 1;
                // The small subtraction keeps rounding from adding a block when the sweep is an
                // exact multiple of the limit.
                var blocks = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.SweepAngle) / maxSweep - 1e-9));
                for (var k = 0; k < blocks; k++)
                    ArcBlock(new ArcSegment(arc.Center, arc.Radius,
                        arc.StartAngle + arc.SweepAngle * k / blocks, arc.SweepAngle / blocks), feed);
                return;
            }
            Line(s.End, feed);
        }

        private void Line(Point2D to, double feed)
        {
            if (_pos is { } at && Same(at, to)) return;
            Words(Motion(1), Xy(to), F(feed));
            _pos = to;
        }

        private void ArcBlock(ArcSegment a, double feed)
        {
            var from = _pos ?? a.Start;
            var to = a.End;
            var g = a.SweepAngle < 0 ? 2 : 3;
            // An arc under a half turn whose formatted ends coincide is written as a line. A full
            // circle keeps equal ends and still goes out as an arc.
            if (Same(from, to) && Math.Abs(a.SweepAngle) < Math.PI) { Line(to, feed); return; }
            string geometry;
            if (_post.Arcs == GCodeArcFormat.Radius) geometry = "R" + _post.Length(a.Radius);
            else if (_post.Arcs == GCodeArcFormat.CenterAbsolute)
            {
                var c = _machine(a.Center);
                geometry = "I" + _post.Length(c.X) + Sep + "J" + _post.Length(c.Y);
            }
            else geometry = "I" + _post.Length(a.Center.X - from.X) + Sep + "J" + _post.Length(a.Center.Y - from.Y);
            Words(Motion(g), Xy(to), geometry, F(feed));
            _pos = to;
        }
    }

    private static bool ArcIsFree(ArcSegment arc, Shape own, IReadOnlyList<Shape> parts, double clearance)
    {
        // Only the part of the lead arc away from the contour is checked. At angle θ before its
        // end, the arc lies r(1 − cos θ) off the tangent at the start point, and the final stretch
        // closer than the clearance plus 0.05 mm is skipped. For radius 5 and clearance 0.45 that
        // leaves about 71% of the arc. A clearance plus 0.05 at or above the radius leaves nothing
        // to check, and the arc counts as free.
        var clear = Math.Clamp((clearance + 0.05) / arc.Radius, 0, 1);
        var fraction = 1 - Math.Acos(1 - clear) / (Math.PI / 2);
        if (fraction <= 0) return true;
        const int n = 8;
        // The checked part is tested as eight straight chords through the LXDS lead test.
        for (var j = 0; j < n; j++)
        {
            var t0 = fraction * j / n; var t1 = fraction * (j + 1) / n;
            var p0 = arc.PointAt(arc.StartAngle + arc.SweepAngle * t0);
            var d = arc.PointAt(arc.StartAngle + arc.SweepAngle * t1) - p0;
            var len = d.Length;
            if (len < 1e-9) continue;
            if (!LxdsExporter.LeadIsFree(p0, d * (1 / len), len, own, parts, clearance)) return false;
        }
        return true;
    }

    /// <summary>
    /// The returned length tells how far the new start lies from the original start along the
    /// contour. Joint positions are later shifted back by it.
    /// </summary>
    private static (List<CurveSegment> Segments, double Rotation) Rotate(Contour contour, bool circle, double position)
    {
        var segments = contour.Segments;
        if (circle)
        {
            var arc = (ArcSegment)segments[0];
            // For a circle the lead angle becomes the new start angle. The distance is measured in
            // the sweep direction and wrapped to one turn: start 0, counter-clockwise, lead π/2
            // and radius 10 give about 15.71.
            var angle = ((position - arc.StartAngle) * Math.Sign(arc.SweepAngle)) % (2 * Math.PI);
            if (angle < 0) angle += 2 * Math.PI;
            return ([new ArcSegment(arc.Center, arc.Radius, position, arc.SweepAngle)], angle * arc.Radius);
        }

        // For other contours the position is segment index plus fraction. With lengths 10, 20 and
        // 30 and position 1.25, segment 1 is split 5 mm in: its tail comes first, then segment 2,
        // segment 0 and the head. The start lies 15 from the original start.
        var i = Math.Clamp((int)Math.Floor(position), 0, segments.Count - 1);
        var f = Math.Clamp(position - i, 0d, 1d);
        var before = 0d;
        for (var k = 0; k < i; k++) before += segments[k].Length;
        var length = segments[i].Length;

        var result = new List<CurveSegment>();
        var tail = GCodeGeometry.Sub(segments[i], length * f, length);
        if (tail.Length > 1e-9) result.Add(tail);
        for (var k = i + 1; k < segments.Count; k++) result.Add(segments[k]);
        for (var k = 0; k < i; k++) result.Add(segments[k]);
        var head = GCodeGeometry.Sub(segments[i], 0, length * f);
        if (head.Length > 1e-9) result.Add(head);
        return (result, before + length * f);
    }

    private static IEnumerable<double> JointLengths(
        Contour contour, bool circle, LxdsExporter.CutContour cc, LxdsLead lead,
        LxdsExportOptions tech, double startLen, double perimeter)
    {
        var positions = new List<double>();
        // Manual joints take precedence, then a spacing interval, then a joint count. Interval and
        // count apply only to outer contours, while manual joints are used for any contour that
        // has them.
        if (cc.ManualJoints is { } manual)
        {
            foreach (var p in manual)
                positions.Add(LxdsExporter.Project(contour, circle, p));
        }
        else if (cc.Outer && tech.MicroJointIntervalMm > 0)
            positions.AddRange(LxdsExporter.IntervalPositions(contour, circle, lead, tech.MicroJointIntervalMm));
        else if (cc.Outer && tech.MicroJointCount > 0)
        {
            if (circle)
            {
                // Spojky rovnoměrně po obvodu, posunuté o půl rozestupu od nájezdu.
                for (var i = 0; i < tech.MicroJointCount; i++)
                    positions.Add((lead.Position + Math.PI * (2 * i + 1) / tech.MicroJointCount) % (2 * Math.PI));
            }
            else
            {
                // On other contours the joints go at the midpoints of the longest segments,
                // skipping the segment holding the lead. On equal lengths the lower index wins.
                var leadSegment = (int)Math.Floor(lead.Position);
                positions.AddRange(Enumerable.Range(0, contour.Segments.Count)
                    .Where(i => i != leadSegment)
                    .OrderByDescending(i => contour.Segments[i].Length).ThenBy(i => i)
                    .Take(tech.MicroJointCount)
                    .Select(i => i + 0.5));
            }
        }

        foreach (var position in positions)
        {
            // Joint positions become lengths from the rotated start, wrapped to the perimeter:
            // perimeter 60, start 15 and a joint at 5 give −10, then 50.
            var d = PositionLength(contour, circle, position) - startLen;
            d %= perimeter;
            if (d < 0) d += perimeter;
            yield return d;
        }
    }

    /// <summary>
    /// Uses the same position convention as Rotate: an angle for a full circle, otherwise segment
    /// index plus clamped fraction.
    /// </summary>
    private static double PositionLength(Contour contour, bool circle, double position)
    {
        var segments = contour.Segments;
        if (circle)
        {
            var arc = (ArcSegment)segments[0];
            var angle = ((position - arc.StartAngle) * Math.Sign(arc.SweepAngle)) % (2 * Math.PI);
            if (angle < 0) angle += 2 * Math.PI;
            return angle * arc.Radius;
        }
        var i = Math.Clamp((int)Math.Floor(position), 0, segments.Count - 1);
        var before = 0d;
        for (var k = 0; k < i; k++) before += segments[k].Length;
        return before + segments[i].Length * Math.Clamp(position - i, 0, 1);
    }

    /// <summary>
    /// The cut may end past the path length, for an overcut. The second pass walks the path again
    /// from its start to reach that end: total 200, from 190 to 201 cuts the last 10 mm, then the
    /// first 1 mm. Fully covered segments are added whole, and partial ones are cut to size with
    /// Sub.
    /// </summary>
    private static void AddCut(ToolPath result, List<CurveSegment> path, double total,
        double from, double to)
    {
        if (to - from < 1e-6) return;
        var acc = 0d;
        for (var pass = 0; pass < 2 && acc < to; pass++)   // druhý průchod = přejezd za bod uzavření
            foreach (var segment in path)
            {
                var len = segment.Length;
                var a = Math.Max(from, acc);
                var b = Math.Min(to, acc + len);
                if (b - a > 1e-7)
                    result.Ops.Add(new Op(OpType.Cut,
                        a - acc <= 1e-9 && acc + len - b <= 1e-9 ? segment : GCodeGeometry.Sub(segment, a - acc, b - acc)));
                acc += len;
                if (acc >= to) break;
            }
    }

    /// <summary>
    /// The length wraps to the path length, so joint ends past the closure land back near the
    /// start. The last end point covers rounding left after the loop.
    /// </summary>
    private static Point2D PointAtLength(List<CurveSegment> path, double total, double d)
    {
        d %= total;
        foreach (var s in path)
        {
            var len = s.Length;
            if (d <= len) return GCodeGeometry.PointAt(s, d);
            d -= len;
        }
        return path[^1].End;
    }

    private static Point2D TangentAtLength(List<CurveSegment> path, double total, double d)
    {
        // A length at zero or at a whole multiple of the path length uses the closing direction of
        // the last segment. Otherwise the tangent is taken at the end of a short piece up to the
        // length, at least 1e-6 long.
        d = total > 0 ? d % total : 0;
        if (d < 1e-9) return GCodeGeometry.Tangent(path[^1], true);
        foreach (var s in path)
        {
            var len = s.Length;
            if (d <= len) return GCodeGeometry.Tangent(GCodeGeometry.Sub(s, 0, Math.Max(d, 1e-6)), true);
            d -= len;
        }
        return GCodeGeometry.Tangent(path[^1], true);
    }

    /// <summary>
    /// Each path counts one pierce plus its pierce time, and a rapid from the previous path's end,
    /// starting from the origin. Cut time is length divided by feed: 1200 mm at 2400 mm/min adds 30
    /// s. Marking length counts apart but still adds time.
    /// </summary>
    private static GCodeStats Stats(List<ToolPath> paths, GCodeExportOptions o)
    {
        double cut = 0, mark = 0, rapid = 0, time = 0;
        var pierces = 0;
        var pos = new Point2D(0, 0);
        foreach (var p in paths)
        {
            var tech = o.For(p.Kind);
            rapid += (p.Start - pos).Length;
            pierces++;
            time += Math.Max(0, tech.PierceSeconds);
            var feedMin = Math.Max(1, tech.FeedMmPerMin);
            foreach (var op in p.Ops)
                switch (op.Type)
                {
                    case OpType.Cut:
                        var len = op.Segment!.Length;
                        if (p.Kind == GCodeCutKind.Marking) mark += len; else cut += len;
                        time += len / feedMin * 60;
                        break;
                    // Rapids over micro-joints add to the rapid distance, which is turned into
                    // time once at the end using the rapid rate, taken as at least 1 mm/min.
                    case OpType.Rapid: rapid += op.Segment!.Length; break;
                    case OpType.BeamOn:
                        // Only restarts marked as pierces add a pierce and its time. Plain beam-on
                        // restarts after cooling cost nothing extra.
                        if (op.Pierce) { pierces++; time += Math.Max(0, tech.PierceSeconds); }
                        break;
                    case OpType.Dwell: time += Math.Max(0, o.CoolingSeconds); break;
                }
            pos = p.End;
        }
        time += rapid / Math.Max(1, o.RapidMmPerMin) * 60;
        return new GCodeStats { CutLengthMm = cut, MarkLengthMm = mark, RapidLengthMm = rapid, Pierces = pierces, Seconds = time };
    }

    /// <summary>
    /// Path starts and every segment's bounds are checked against the sheet with 0.05 mm slack. An
    /// overrun only adds a warning with the measured range, and the program is still written.
    /// </summary>
    private static void CheckBounds(List<ToolPath> paths, SheetStock stock, int sheetIndex, List<string> warnings)
    {
        var minX = double.MaxValue; var minY = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue;
        foreach (var p in paths)
        {
            minX = Math.Min(minX, p.Start.X); minY = Math.Min(minY, p.Start.Y);
            maxX = Math.Max(maxX, p.Start.X); maxY = Math.Max(maxY, p.Start.Y);
            foreach (var op in p.Ops)
                op.Segment?.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
        }
        if (paths.Count > 0
            && (minX < -0.05 || minY < -0.05 || maxX > stock.WidthMm + 0.05 || maxY > stock.HeightMm + 0.05))
            warnings.Add(L.T("Plech {0}: dráha zasahuje mimo plech (rozsah X {1:0.##} až {2:0.##}, Y {3:0.##} až {4:0.##} mm) – zkontrolujte okraj a nájezdy.",
                sheetIndex + 1, minX, maxX, minY, maxY));
    }
}
