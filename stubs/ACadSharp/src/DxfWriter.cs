// Stands in for the ACadSharp DXF library (a small replacement written from its callers in PelmeTix).
using System.Globalization;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// Writes ASCII DXF in the R2000 (AC1015) layout; UTF-8 from AC1021, else ANSI_1252 and <c>\U+XXXX</c>. A minimal file
/// holds the model space entities and only what they need: the header variables that say how to read them
/// (version, code page, units), the table entries they use, the blocks they insert; no objects.
/// </summary>
public static class DxfWriter
{
    public static void Write(string path, CadDocument document, bool binary = false)
    {
        using var s = File.Create(path);
        Write(s, document, binary);
    }

    public static void Write(Stream stream, CadDocument document, bool binary = false, bool minimal = false)
    {
        // Asking for binary output throws NotSupportedException in this stub, unlike ACadSharp,
        // which writes binary DXF.
        if (binary) throw new NotSupportedException("Binary DXF is not supported.");
        stream.Write(new DxfOut(document, minimal).Build());
    }
}

internal sealed class DxfOut(CadDocument doc, bool minimal)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Encoding Cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
    private readonly StringBuilder _sb = new();
    private readonly ACadVersion _ver = doc.Header.Version < ACadVersion.AC1015 ? ACadVersion.AC1015 : doc.Header.Version;
    private readonly Dictionary<BlockRecord, (string Name, ulong Handle)> _blocks = new();
    private ulong _next = 1;

    private ulong H() => _next++;

    private void W(int code, string v)
    {
        _sb.Append(code.ToString(Inv).PadLeft(3)).Append("\r\n");
        foreach (char c in v)
            if (c is '\r' or '\n') _sb.Append(' ');
            else if (c < 128 || _ver >= ACadVersion.AC1021 || Cp1252.GetString(Cp1252.GetBytes([c])) == c.ToString()) _sb.Append(c);
            else _sb.Append("\\U+").Append(((int)c).ToString("X4", Inv));
        _sb.Append("\r\n");
    }

    private void W(int code, double v) => W(code, v.ToString("R", Inv));
    private void W(int code, int v) => W(code, v.ToString(Inv));
    private void W(int code, ulong handle) => W(code, handle.ToString("X", Inv));
    private void P(int code, XYZ p) { W(code, p.X); W(code + 10, p.Y); W(code + 20, p.Z); }
    private void N(XYZ n) { if (n != XYZ.AxisZ) P(210, n); }
    private static double Deg(double rad) => rad * 180 / Math.PI;

    /// <summary>
    /// Only these entity types are written, and the rest are silently left out, for example
    /// Ellipse, MText, 2D and 3D polylines and the attributes of an Insert; an Insert without a
    /// block is dropped as well. ACadSharp writes those entities.
    /// </summary>
    private static bool Writable(Entity e) =>
        e is Line or Circle or LwPolyline or Spline or Insert { Block: not null } or (TextEntity and not AttributeEntity)
            or (Dimension and not DimensionOther);

    /// <summary>The table entries (none in a minimal file) plus those the entities use but the tables lack.</summary>
    private List<T> With<T>(Table<T> table, IEnumerable<T?> used) where T : TableEntry
    {
        var list = minimal ? new List<T>() : table.ToList();
        foreach (var t in used)
            if (t != null && !list.Exists(x => string.Equals(x.Name, t.Name, StringComparison.OrdinalIgnoreCase))) list.Add(t);
        return list;
    }

    public byte[] Build()
    {
        var blocks = minimal ? new List<BlockRecord> { doc.ModelSpace } : doc.BlockRecords.ToList();
        for (int k = 0; k < blocks.Count; k++)
            foreach (var e in blocks[k].Entities)
                if (((e as Insert)?.Block ?? (e as Dimension)?.Block) is { } b && !blocks.Contains(b)) blocks.Add(b);
        var all = blocks.SelectMany(b => b.Entities).Where(Writable).ToList();
        // BLOCK and ENDBLK lie on layer 0.
        var layers = With(doc.Layers, all.Select(e => e.Layer).Concat(blocks.Count > 1 ? [doc.Layers["0"]] : []));
        var lineTypes = With(doc.LineTypes, layers.Select(l => l.LineType ?? doc.LineTypes["Continuous"]));
        var apps = With(doc.AppIds, all.SelectMany(e => e.ExtendedData.Select(x => x.Key)));
        var dimStyles = With(doc.DimensionStyles, all.OfType<Dimension>().Select(d => d.Style ?? doc.DimensionStyles["Standard"]));
        var names = new HashSet<string>(doc.BlockRecords.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        int anonymous = 0;
        var blockNames = blocks.Select(b =>
        {
            string name = b.Name;
            if (!doc.BlockRecords.TryGetValue(name, out var same) || same != b)
            {
                if (name == "*D") name = "*D" + ++anonymous;
                while (!names.Add(name)) name = "*D" + ++anonymous;
            }
            return name;
        }).ToList();
        // A minimal file writes the model space entities in ENTITIES only, without an owner.
        if (minimal) { blocks.RemoveAt(0); blockNames.RemoveAt(0); }

        W(0, "SECTION"); W(2, "TABLES");
        if (!minimal) Table("VPORT", "AcDbViewportTableRecord", new[] { "*Active" }, s => s, (_, _) =>
        {
            W(10, 0.0); W(20, 0.0); W(11, 1.0); W(21, 1.0); W(12, 0.0); W(22, 0.0); W(40, 1000.0); W(41, 1.5);
        });
        Table("LTYPE", "AcDbLinetypeTableRecord", lineTypes, t => t.Name, (t, _) =>
        {
            W(3, t.Description); W(72, 65); W(73, t.Segments.Count); W(40, t.Segments.Sum(s => Math.Abs(s.Length)));
            foreach (var s in t.Segments) { W(49, s.Length); W(74, 0); }
        });
        Table("LAYER", "AcDbLayerTableRecord", layers, l => l.Name, (l, _) =>
        {
            var c = l.Color;
            W(62, c.IsTrueColor || c.IsByLayer || c.IsByBlock ? 7 : c.Index);
            if (c.IsTrueColor) W(420, c.Rgb);
            W(6, l.LineType?.Name ?? "Continuous"); W(370, -3);
        });
        ulong standard = 0;
        var styles = With(doc.TextStyles, all.OfType<TextEntity>().Select(t => t.Style)).Where(s => s.Name != "Standard").ToList();
        var texts = styles.Select(s => (s.Name, s.Filename));
        if (!minimal || all.OfType<TextEntity>().Any(t => t.Style is null || t.Style.Name == "Standard")) texts = texts.Prepend(("Standard", "txt"));
        Table("STYLE", "AcDbTextStyleTableRecord", texts.ToList(), s => s.Item1, (s, h) =>
        {
            if (s.Item1 == "Standard") standard = h;
            W(40, 0.0); W(41, 1.0); W(50, 0.0); W(71, 0); W(42, 2.5); W(3, s.Item2); W(4, "");
        });
        Table("VIEW", "", Array.Empty<string>(), s => s);
        Table("UCS", "", Array.Empty<string>(), s => s);
        Table("APPID", "AcDbRegAppTableRecord", apps, a => a.Name);
        Table("DIMSTYLE", "AcDbDimStyleTableRecord", dimStyles, d => d.Name, (d, _) =>
        {
            W(41, d.ArrowSize); W(42, d.ExtensionLineOffset); W(44, d.ExtensionLineExtension); W(78, (int)d.ZeroHandling);
            W(140, d.TextHeight); W(271, d.DecimalPlaces); W(340, standard);
        });
        Table("BLOCK_RECORD", "AcDbBlockTableRecord", Enumerable.Range(0, blocks.Count).ToList(), i => blockNames[i],
            (i, h) => _blocks[blocks[i]] = (blockNames[i], h));
        W(0, "ENDSEC");

        // Empty only in a minimal file without inserts.
        if (blocks.Count > 0) { W(0, "SECTION"); W(2, "BLOCKS"); }
        foreach (var b in blocks)
        {
            var (name, owner) = _blocks[b];
            bool space = b == doc.ModelSpace || b == doc.PaperSpace;
            W(0, "BLOCK"); W(5, H()); W(330, owner); W(100, "AcDbEntity"); W(8, "0"); W(100, "AcDbBlockBegin");
            W(2, name); W(70, name.StartsWith('*') && !space ? 1 : 0); P(10, b.BlockEntity.BasePoint); W(3, name); W(1, "");
            if (b != doc.ModelSpace)
                foreach (var e in b.Entities) Entity(e, owner);
            W(0, "ENDBLK"); W(5, H()); W(330, owner); W(100, "AcDbEntity"); W(8, "0"); W(100, "AcDbBlockEnd");
        }
        if (blocks.Count > 0) W(0, "ENDSEC");

        W(0, "SECTION"); W(2, "ENTITIES");
        foreach (var e in doc.Entities) Entity(e, _blocks.TryGetValue(doc.ModelSpace, out var space) ? space.Handle : 0);
        W(0, "ENDSEC");

        if (!minimal)
        {
            ulong root = H(), groups = H();
            W(0, "SECTION"); W(2, "OBJECTS");
            W(0, "DICTIONARY"); W(5, root); W(330, "0"); W(100, "AcDbDictionary"); W(281, 1); W(3, "ACAD_GROUP"); W(350, groups);
            W(0, "DICTIONARY"); W(5, groups); W(330, root); W(100, "AcDbDictionary"); W(281, 1);
            W(0, "ENDSEC");
        }
        W(0, "EOF");

        string body = _sb.ToString();
        _sb.Clear();
        W(0, "SECTION"); W(2, "HEADER");
        W(9, "$ACADVER"); W(1, _ver.ToString());
        W(9, "$DWGCODEPAGE"); W(3, "ANSI_1252");
        W(9, "$INSUNITS"); W(70, (int)doc.Header.InsUnits);
        // Apart from $HANDSEED, the header holds only version, code page and units, unlike
        // ACadSharp, which writes the full set of header variables.
        if (!minimal) { W(9, "$HANDSEED"); W(5, _next); }
        W(0, "ENDSEC");
        _sb.Append(body);
        // Output always uses the R2000 group layout and never writes a CLASSES section, even when
        // the version says AC1021 or later, unlike ACadSharp, which lays the file out for the
        // document's version.
        return (_ver >= ACadVersion.AC1021 ? new UTF8Encoding(false) : Cp1252).GetBytes(_sb.ToString());
    }

    private void Table<T>(string name, string subclass, IReadOnlyList<T> entries, Func<T, string> nameOf, Action<T, ulong>? body = null)
    {
        if (minimal && entries.Count == 0) return;
        ulong table = H();
        W(0, "TABLE"); W(2, name); W(5, table); W(330, "0"); W(100, "AcDbSymbolTable"); W(70, entries.Count);
        if (name == "DIMSTYLE") W(100, "AcDbDimStyleTable");
        foreach (var x in entries)
        {
            ulong h = H();
            W(0, name); W(name == "DIMSTYLE" ? 105 : 5, h); W(330, table);
            W(100, "AcDbSymbolTableRecord"); W(100, subclass); W(2, nameOf(x)); W(70, 0);
            body?.Invoke(x, h);
        }
        W(0, "ENDTAB");
    }

    private void Entity(Entity e, ulong owner)
    {
        if (!Writable(e)) return;
        W(0, e.ObjectName); W(5, H());
        if (owner != 0) W(330, owner);
        W(100, "AcDbEntity"); W(8, e.Layer.Name);
        if (e.Color.IsTrueColor) W(420, e.Color.Rgb);
        else if (!e.Color.IsByLayer) W(62, e.Color.Index);
        if (e.IsInvisible) W(60, 1);
        switch (e)
        {
            case Line l:
                W(100, "AcDbLine"); P(10, l.StartPoint); P(11, l.EndPoint);
                break;
            case Circle c:
                W(100, "AcDbCircle"); P(10, c.Center); W(40, c.Radius); N(c.Normal);
                if (c is Arc a) { W(100, "AcDbArc"); W(50, Deg(a.StartAngle)); W(51, Deg(a.EndAngle)); }
                break;
            case LwPolyline lw:
                W(100, "AcDbPolyline"); W(90, lw.Vertices.Count); W(70, lw.IsClosed ? 1 : 0);
                foreach (var v in lw.Vertices)
                {
                    W(10, v.Location.X); W(20, v.Location.Y);
                    if (v.Bulge != 0) W(42, v.Bulge);
                }
                N(lw.Normal);
                break;
            case Spline s:
                bool rational = s.Weights.Count > 0 && s.Weights.Count == s.ControlPoints.Count;
                W(100, "AcDbSpline"); W(70, (int)s.Flags | 8 | (rational ? 4 : 0)); W(71, s.Degree);
                W(72, s.Knots.Count); W(73, s.ControlPoints.Count); W(74, s.FitPoints.Count);
                W(42, 1e-10); W(43, 1e-10);
                if (s.FitPoints.Count > 0) W(44, 1e-10);
                foreach (var k in s.Knots) W(40, k);
                if (rational) foreach (var w in s.Weights) W(41, w);
                foreach (var p in s.ControlPoints) P(10, p);
                foreach (var p in s.FitPoints) P(11, p);
                break;
            case TextEntity t:
                W(100, "AcDbText"); P(10, t.InsertPoint); W(40, t.Height); W(1, t.Value);
                if (t.Style != null) W(7, t.Style.Name);
                if (t.Rotation != 0) W(50, Deg(t.Rotation));
                if (t.HorizontalAlignment != 0) W(72, (int)t.HorizontalAlignment);
                if (t.HorizontalAlignment != 0 || t.VerticalAlignment != 0) P(11, t.AlignmentPoint);
                W(100, "AcDbText");
                if (t.VerticalAlignment != 0) W(73, (int)t.VerticalAlignment);
                break;
            case Insert i:
                W(100, "AcDbBlockReference"); W(2, _blocks[i.Block!].Name); P(10, i.InsertPoint);
                if (i.XScale != 1) W(41, i.XScale);
                if (i.YScale != 1) W(42, i.YScale);
                if (i.Rotation != 0) W(50, Deg(i.Rotation));
                if (i.ColumnCount > 1) { W(70, i.ColumnCount); W(44, i.ColumnSpacing); }
                if (i.RowCount > 1) { W(71, i.RowCount); W(45, i.RowSpacing); }
                N(i.Normal);
                break;
            case Dimension d:
                W(100, "AcDbDimension");
                if (d.Block != null) W(2, _blocks[d.Block].Name);
                P(10, d.DefinitionPoint); P(11, d.TextMiddlePoint);
                W(70, d.Type | (d.Block != null ? 32 : 0) | (d.IsTextUserDefinedLocation ? 128 : 0));
                if (d.Text != null) W(1, d.Text);
                W(3, d.Style?.Name ?? "Standard");
                switch (d)
                {
                    case DimensionAligned al:
                        W(100, "AcDbAlignedDimension"); P(13, al.FirstPoint); P(14, al.SecondPoint);
                        if (al is DimensionLinear li) { W(50, Deg(li.Rotation)); W(100, "AcDbRotatedDimension"); }
                        break;
                    case DimensionRadius r: W(100, "AcDbRadialDimension"); P(15, r.AngleVertex); W(40, 0.0); break;
                    case DimensionDiameter dm: W(100, "AcDbDiametricDimension"); P(15, dm.AngleVertex); W(40, 0.0); break;
                    case DimensionAngular3Pt an:
                        W(100, "AcDb3PointAngularDimension"); P(13, an.FirstPoint); P(14, an.SecondPoint); P(15, an.AngleVertex);
                        break;
                    case DimensionOrdinate o: W(100, "AcDbOrdinateDimension"); P(13, o.FeatureLocation); P(14, o.LeaderEndpoint); break;
                }
                break;
        }
        foreach (var (app, x) in e.ExtendedData)
        {
            W(1001, app.Name);
            foreach (var r in x.Records) W(r.Code, r.Raw);
        }
    }
}
