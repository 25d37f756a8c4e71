// Stands in for the ACadSharp DXF library (a small replacement written from its callers in PelmeTix).
using System.Globalization;
using System.Text;
using System.Text.Unicode;
using ACadSharp.Entities;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using ACadSharp.XData;
using CSMath;
using Pairs = System.Collections.Generic.List<(int Code, string Value)>;

namespace ACadSharp.IO;

public enum NotificationType { NotImplemented, None, NotSupported, Warning, Error }

public class NotificationEventArgs(string message, NotificationType type) : EventArgs
{
    public string Message { get; } = message;
    public NotificationType NotificationType { get; } = type;
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

/// <summary>Reads ASCII DXF (R12 to current). An unreadable file throws <see cref="FormatException"/>, which the callers catch; warnings go to the handler.</summary>
public sealed class DxfReader
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly CadDocument _doc = new(ACadVersion.Unknown);
    private readonly NotificationEventHandler? _notify;
    private readonly List<(Entity Owner, string Block)> _refs = new();
    private Pairs _p = new();
    private int _i;

    static DxfReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    private DxfReader(NotificationEventHandler? notify) => _notify = notify;

    public static CadDocument Read(string path, NotificationEventHandler? notification = null)
    {
        using var s = File.OpenRead(path);
        return Read(s, notification);
    }

    public static CadDocument Read(Stream stream, NotificationEventHandler? notification = null)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return new DxfReader(notification).Run(ms.ToArray());
    }

    private void Warn(string m) => _notify?.Invoke(this, new NotificationEventArgs(m, NotificationType.Warning));

    private CadDocument Run(byte[] bytes)
    {
        // A file that starts with the binary DXF sentinel throws FormatException in this stub,
        // unlike ACadSharp, which reads binary DXF.
        if (bytes.AsSpan().StartsWith("AutoCAD Binary DXF"u8)) throw new FormatException("Binary DXF is not supported.");
        bool ascii = Ascii.IsValid(bytes);
        var enc = ascii || Utf8.IsValid(bytes) ? Encoding.UTF8 : Encoding.GetEncoding(1252);
        Tokenize(enc.GetString(bytes));
        bool any = false;
        while (true)
        {
            if (Next() is not var (type, p))
            {
                if (!any) throw new FormatException("No DXF sections found.");
                Warn("The DXF data ends without EOF.");
                break;
            }
            if (type == "EOF") break;
            if (type != "SECTION") throw new FormatException($"Expected SECTION, found '{type}'.");
            any = true;
            switch (Str(p, 2))
            {
                case "HEADER":
                    var want = Header(p);
                    if (!ascii && want != null && want.CodePage != enc.CodePage)
                    {
                        int at = _i;
                        Tokenize((enc = want).GetString(bytes));
                        _i = at;
                    }
                    Skip();
                    break;
                case "TABLES": Tables(); break;
                case "BLOCKS": Blocks(); break;
                case "ENTITIES": Entities(_doc.Entities, "ENDSEC"); break;
                // Sections other than HEADER, TABLES, BLOCKS and ENTITIES are skipped here, so
                // CLASSES and OBJECTS are never read, unlike ACadSharp, which reads them into the
                // document.
                default: Skip(); break;
            }
        }
        foreach (var (owner, name) in _refs)
        {
            _doc.BlockRecords.TryGetValue(name, out var b);
            if (owner is Dimension d) d.Block = b;
            else if (owner is Insert ins && (ins.Block = b) is null) Warn($"INSERT {ins.Handle:X}: block '{name}' not found.");
        }
        return _doc;
    }

    private void Tokenize(string text)
    {
        var lines = text.Split('\n');
        _p = new Pairs(lines.Length / 2);
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            string c = lines[i].Trim().TrimStart('\uFEFF');
            if (c.Length == 0 && lines.Skip(i).All(string.IsNullOrWhiteSpace)) break;
            if (!int.TryParse(c, NumberStyles.Integer, Inv, out int code))
                throw new FormatException($"Invalid DXF group code '{(c.Length > 20 ? c[..20] : c)}' at line {i + 1}.");
            if (code == 999) continue;
            string v = lines[i + 1].TrimEnd('\r');
            if (code is not (1 or 3 or 1000)) v = v.Trim();
            _p.Add((code, v.Contains("\\U+", StringComparison.OrdinalIgnoreCase) ? Unescape(v) : v));
            if (code == 0 && v == "EOF") break;
        }
    }

    /// <summary>Decodes <c>\U+XXXX</c>.</summary>
    private static string Unescape(string v)
    {
        var sb = new StringBuilder(v.Length);
        for (int i = 0; i < v.Length; i++)
            if (v[i] == '\\' && i + 7 <= v.Length && v[i + 1] is 'U' or 'u' && v[i + 2] == '+' &&
                int.TryParse(v.AsSpan(i + 3, 4), NumberStyles.HexNumber, Inv, out int u))
            { sb.Append((char)u); i += 6; }
            else sb.Append(v[i]);
        return sb.ToString();
    }

    /// <summary>The next record: a group 0 and the groups up to the next group 0.</summary>
    private (string Type, Pairs P)? Next()
    {
        if (_i >= _p.Count) return null;
        if (_p[_i].Code != 0) throw new FormatException($"Expected group code 0, found {_p[_i].Code}.");
        string type = _p[_i++].Value;
        int s = _i;
        while (_i < _p.Count && _p[_i].Code != 0) _i++;
        return (type, _p.GetRange(s, _i - s));
    }

    private (string Type, Pairs P) Must() => Next() ?? throw new FormatException("Unexpected end of DXF data.");
    private string Peek => _i < _p.Count ? _p[_i].Value : "";
    private void Skip() { while (Must().Type != "ENDSEC") { } }

    private static string Str(Pairs p, int code, string def = "")
    {
        foreach (var (c, v) in p) if (c == code) return v;
        return def;
    }

    private static double D(string v) => double.Parse(v, NumberStyles.Float, Inv);
    private static int I(string v) => int.TryParse(v, NumberStyles.Integer, Inv, out int n) ? n : (int)D(v);
    private static double Rad(string v) => D(v) * Math.PI / 180;

    /// <summary>Point at group <c>c</c> with its <c>c+10</c>/<c>c+20</c> groups; leaves <paramref name="i"/> on the last one read.</summary>
    private static XYZ Pt(Pairs p, ref int i)
    {
        int c = p[i].Code;
        double x = D(p[i].Value), y = 0, z = 0;
        if (i + 1 < p.Count && p[i + 1].Code == c + 10)
        {
            y = D(p[++i].Value);
            if (i + 1 < p.Count && p[i + 1].Code == c + 20) z = D(p[++i].Value);
        }
        return new XYZ(x, y, z);
    }

    /// <summary>Reads the header variables and returns the text encoding they call for, if any.</summary>
    private Encoding? Header(Pairs p)
    {
        string? cp = null;
        for (int k = 0; k + 1 < p.Count; k++)
        {
            if (p[k].Code != 9) continue;
            string v = p[k + 1].Value;
            // Only $ACADVER, $DWGCODEPAGE and $INSUNITS are taken from the header in this stub,
            // and every other variable is ignored, unlike ACadSharp, which reads the header
            // variables it knows into CadHeader.
            switch (p[k].Value.ToUpperInvariant())
            {
                case "$ACADVER": _doc.Header.Version = Enum.TryParse<ACadVersion>(v, true, out var ver) ? ver : ACadVersion.Unknown; break;
                case "$DWGCODEPAGE": cp = v; break;
                case "$INSUNITS": _doc.Header.InsUnits = (UnitsType)I(v); break;
            }
        }
        if (_doc.Header.Version >= ACadVersion.AC1021) return Encoding.UTF8;
        if (cp == null) return null;
        string digits = new(cp.Where(char.IsAsciiDigit).ToArray());
        try { return Encoding.GetEncoding(digits.Length > 0 ? int.Parse(digits, Inv) : 1252); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            Warn($"Unknown code page '{cp}', ANSI_1252 is used.");
            return Encoding.GetEncoding(1252);
        }
    }

    private void Tables()
    {
        for (var (type, p) = Must(); type != "ENDSEC"; (type, p) = Must())
        {
            string name = Str(p, 2);
            // Only LAYER, LTYPE, APPID, DIMSTYLE and BLOCK_RECORD entries are kept here; STYLE,
            // VPORT, VIEW and UCS records are dropped, unlike ACadSharp, which fills those tables
            // too. Of a layer only the color and line type are read, and of a dimension style only
            // its name.
            switch (type)
            {
                case "LAYER":
                    var l = _doc.Layers.Get(name, () => new Layer(name));
                    int ci = Math.Abs(I(Str(p, 62, "7")));
                    l.Color = Str(p, 420) is { Length: > 0 } tc ? Color.FromRgb(I(tc)) : new Color((short)(ci is > 0 and < 256 ? ci : 7));
                    if (_doc.LineTypes.TryGetValue(Str(p, 6), out var lt)) l.LineType = lt;
                    break;
                case "LTYPE":
                    var t = _doc.LineTypes.Get(name, () => new LineType(name));
                    t.Description = Str(p, 3);
                    foreach (var (c, v) in p) if (c == 49) t.AddSegment(new LineType.Segment { Length = D(v) });
                    break;
                case "APPID": _doc.AppIds.Get(name, () => new AppId(name)); break;
                case "DIMSTYLE": _doc.DimensionStyles.Get(name, () => new DimensionStyle(name)); break;
                case "BLOCK_RECORD": _doc.BlockRecords.Get(name, () => new BlockRecord(name)); break;
            }
        }
    }

    private void Blocks()
    {
        for (var (type, p) = Must(); type != "ENDSEC"; (type, p) = Must())
        {
            if (type != "BLOCK") continue;
            string name = Str(p, 2);
            var b = _doc.BlockRecords.Get(name, () => new BlockRecord(name));
            for (int k = 0; k < p.Count; k++)
                if (p[k].Code == 10) b.BlockEntity.BasePoint = Pt(p, ref k);
            Entities(b.Entities, "ENDBLK");
        }
    }

    private void Entities(List<Entity> into, string end)
    {
        for (var (type, p) = Must(); type != end; (type, p) = Must())
        {
            if (type == "ENDSEC") throw new FormatException($"{end} is missing.");
            if (type is "VERTEX" or "SEQEND" or "ATTRIB") continue;
            var e = Build(type, p);
            while (type == "POLYLINE" && Peek is "VERTEX" or "SEQEND" || e is Insert && Peek is "ATTRIB" or "SEQEND")
            {
                var (t, q) = Must();
                if (t == "SEQEND") break;
                if (e is Polyline pl) pl.Vertices.Add(Vertex(q));
                else if (e is Insert ins && Build(t, q) is AttributeEntity a) ins.Attributes.Add(a);
            }
            (into == _doc.Entities && Str(p, 67) == "1" ? _doc.PaperSpace.Entities : into).Add(e);
        }
    }

    private static Vertex Vertex(Pairs p)
    {
        var v = new Vertex();
        for (int k = 0; k < p.Count; k++)
            switch (p[k].Code)
            {
                case 10: v.Location = Pt(p, ref k); break;
                case 42: v.Bulge = D(p[k].Value); break;
                case 70: v.Flags = (VertexFlags)I(p[k].Value); break;
            }
        return v;
    }

    private static Dimension NewDimension(Pairs p, int flags)
    {
        bool Has(string m) => p.Exists(x => x.Code == 100 && x.Value == m);
        int t = Has("AcDbRotatedDimension") ? 0 : Has("AcDbAlignedDimension") ? 1 : Has("AcDbDiametricDimension") ? 3
            : Has("AcDbRadialDimension") ? 4 : Has("AcDb3PointAngularDimension") ? 5 : Has("AcDbOrdinateDimension") ? 6
            : Has("AcDb2LineAngularDimension") ? 2 : flags & 7;
        Dimension d = t switch
        {
            0 => new DimensionLinear(), 1 => new DimensionAligned(), 3 => new DimensionDiameter(),
            4 => new DimensionRadius(), 5 => new DimensionAngular3Pt(),
            6 => new DimensionOrdinate { IsOrdinateTypeX = (flags & 64) != 0 },
            _ => new DimensionOther(t),
        };
        d.IsTextUserDefinedLocation = (flags & 128) != 0;
        return d;
    }

    private Entity Build(string type, Pairs p)
    {
        int flags = I(Str(p, 70, "0"));
        // Entity types outside this list, such as POINT, SOLID or HATCH, become UnknownEntity in
        // this stub, and so do polyface and polygon mesh POLYLINEs (flag 16 or 64), unlike
        // ACadSharp, which builds typed entities for them.
        Entity e = type switch
        {
            "LINE" => new Line(), "CIRCLE" => new Circle(), "ARC" => new Arc(), "LWPOLYLINE" => new LwPolyline(),
            "POLYLINE" when (flags & (16 | 64)) != 0 => new UnknownEntity(type),
            "POLYLINE" when (flags & 8) != 0 => new Polyline3D(),
            "POLYLINE" => new Polyline2D(),
            "ELLIPSE" => new Ellipse(), "SPLINE" => new Spline(), "INSERT" => new Insert(),
            "TEXT" => new TextEntity(), "ATTRIB" => new AttributeEntity(), "MTEXT" => new MText(),
            "DIMENSION" => NewDimension(p, flags),
            _ => new UnknownEntity(type),
        };
        var text = new StringBuilder();
        for (int k = 0; k < p.Count; k++)
        {
            var (c, v) = p[k];
            if (c >= 1000) { XData(e, p, k); break; }
            switch (c)
            {
                case 5: if (ulong.TryParse(v, NumberStyles.HexNumber, Inv, out var h)) e.Handle = h; continue;
                case 8: e.Layer = _doc.Layers.Get(v, () => new Layer(v)); continue;
                case 62 when !e.Color.IsTrueColor: e.Color = I(v) is var ci and >= 0 and <= 256 ? new Color((short)ci) : Color.ByLayer; continue;
                case 420: e.Color = Color.FromRgb(I(v)); continue;
                case 60: e.IsInvisible = I(v) != 0; continue;
            }
            switch (e, c)
            {
                case (Line l, 10): l.StartPoint = Pt(p, ref k); break;
                case (Line l, 11): l.EndPoint = Pt(p, ref k); break;
                case (Arc a, 50): a.StartAngle = Rad(v); break;
                case (Arc a, 51): a.EndAngle = Rad(v); break;
                case (Circle ci, 10): ci.Center = Pt(p, ref k); break;
                case (Circle ci, 40): ci.Radius = D(v); break;
                case (Circle ci, 210): ci.Normal = Pt(p, ref k); break;
                case (LwPolyline lw, 10): var q = Pt(p, ref k); lw.Vertices.Add(new LwPolyline.Vertex(new XY(q.X, q.Y))); break;
                case (LwPolyline lw, 42) when lw.Vertices.Count > 0: lw.Vertices[^1].Bulge = D(v); break;
                case (LwPolyline lw, 70): lw.IsClosed = (flags & 1) != 0; break;
                case (LwPolyline lw, 210): lw.Normal = Pt(p, ref k); break;
                case (Polyline pl, 70): pl.IsClosed = (flags & 1) != 0; break;
                case (Polyline pl, 210): pl.Normal = Pt(p, ref k); break;
                case (Ellipse el, 10): el.Center = Pt(p, ref k); break;
                case (Ellipse el, 11): el.MajorAxisEndPoint = Pt(p, ref k); break;
                case (Ellipse el, 40): el.RadiusRatio = D(v); break;
                case (Ellipse el, 41): el.StartParameter = D(v); break;
                case (Ellipse el, 42): el.EndParameter = D(v); break;
                case (Ellipse el, 210): el.Normal = Pt(p, ref k); break;
                case (Spline s, 10): s.ControlPoints.Add(Pt(p, ref k)); break;
                case (Spline s, 11): s.FitPoints.Add(Pt(p, ref k)); break;
                case (Spline s, 40): s.Knots.Add(D(v)); break;
                case (Spline s, 41): s.Weights.Add(D(v)); break;
                case (Spline s, 70): s.Flags = (SplineFlags)flags; break;
                case (Spline s, 71): s.Degree = I(v); break;
                case (Insert ins, 2): _refs.Add((ins, v)); break;
                case (Insert ins, 10): ins.InsertPoint = Pt(p, ref k); break;
                case (Insert ins, 41): ins.XScale = D(v); break;
                case (Insert ins, 42): ins.YScale = D(v); break;
                case (Insert ins, 50): ins.Rotation = Rad(v); break;
                case (Insert ins, 70): ins.ColumnCount = I(v); break;
                case (Insert ins, 71): ins.RowCount = I(v); break;
                case (Insert ins, 44): ins.ColumnSpacing = D(v); break;
                case (Insert ins, 45): ins.RowSpacing = D(v); break;
                case (Insert ins, 210): ins.Normal = Pt(p, ref k); break;
                case (AttributeEntity at, 2): at.Tag = v; break;
                case (AttributeEntity at, 74): at.VerticalAlignment = (TextVerticalAlignmentType)I(v); break;
                case (AttributeEntity, 73): break;
                case (TextEntity t, 1): t.Value = v; break;
                case (TextEntity t, 10): t.InsertPoint = Pt(p, ref k); break;
                case (TextEntity t, 11): t.AlignmentPoint = Pt(p, ref k); break;
                case (TextEntity t, 40): t.Height = D(v); break;
                case (TextEntity t, 50): t.Rotation = Rad(v); break;
                case (TextEntity t, 72): t.HorizontalAlignment = (TextHorizontalAlignment)I(v); break;
                case (TextEntity t, 73): t.VerticalAlignment = (TextVerticalAlignmentType)I(v); break;
                case (MText, 1 or 3): text.Append(v); break;
                case (MText m, 10): m.InsertPoint = Pt(p, ref k); break;
                case (MText m, 11): var dir = Pt(p, ref k); if (Str(p, 50) == "") m.Rotation = Math.Atan2(dir.Y, dir.X); break;
                case (MText m, 40): m.Height = D(v); break;
                case (MText m, 50): m.Rotation = Rad(v); break;
                case (MText m, 71): m.AttachmentPoint = (AttachmentPointType)I(v); break;
                case (Dimension d, 1): d.Text = v; break;
                case (Dimension d, 2): _refs.Add((d, v)); break;
                case (Dimension d, 3): d.Style = _doc.DimensionStyles.TryGetValue(v, out var st) ? st : null; break;
                case (Dimension d, 10): d.DefinitionPoint = Pt(p, ref k); break;
                case (Dimension d, 11): d.TextMiddlePoint = Pt(p, ref k); break;
                case (DimensionAligned d, 13): d.FirstPoint = Pt(p, ref k); break;
                case (DimensionAligned d, 14): d.SecondPoint = Pt(p, ref k); break;
                case (DimensionLinear d, 50): d.Rotation = Rad(v); break;
                case (DimensionRadius d, 15): d.AngleVertex = Pt(p, ref k); break;
                case (DimensionDiameter d, 15): d.AngleVertex = Pt(p, ref k); break;
                case (DimensionAngular3Pt d, 13): d.FirstPoint = Pt(p, ref k); break;
                case (DimensionAngular3Pt d, 14): d.SecondPoint = Pt(p, ref k); break;
                case (DimensionAngular3Pt d, 15): d.AngleVertex = Pt(p, ref k); break;
                case (DimensionOrdinate d, 13): d.FeatureLocation = Pt(p, ref k); break;
                case (DimensionOrdinate d, 14): d.LeaderEndpoint = Pt(p, ref k); break;
            }
        }
        if (e is MText mt) mt.Value = text.ToString();
        return e;
    }

    /// <summary>XDATA from group <paramref name="k"/> on: 1001 application name, then its records.</summary>
    private void XData(Entity e, Pairs p, int k)
    {
        AppId? app = null;
        var records = new List<ExtendedDataRecord>();
        for (; k <= p.Count; k++)
        {
            if (k < p.Count && p[k].Code != 1001)
            {
                records.Add(p[k].Code == 1000 ? new ExtendedDataString(p[k].Value) : new ExtendedDataRecord(p[k].Code, p[k].Value));
                continue;
            }
            if (app != null) e.ExtendedData.Add(app, records);
            records = new();
            if (k < p.Count) { string name = p[k].Value; app = _doc.AppIds.Get(name, () => new AppId(name)); }
        }
    }
}
