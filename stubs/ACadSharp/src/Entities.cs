// Stands in for the ACadSharp DXF library (a small replacement written from its callers in PelmeTix).
using System.Globalization;
using System.Text;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Entity
{
    /// <summary>The DXF entity type, e.g. <c>LINE</c>.</summary>
    public abstract string ObjectName { get; }
    public Layer Layer { get; set; } = new("0");
    public Color Color { get; set; } = Color.ByLayer;
    public bool IsInvisible { get; set; }
    public ulong Handle { get; internal set; }
    public ExtendedDataDictionary ExtendedData { get; } = new();
}

/// <summary>An entity type this library does not model.</summary>
internal sealed class UnknownEntity(string name) : Entity
{
    public override string ObjectName => name;
}

public class Line : Entity
{
    public Line() { }
    public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
    public override string ObjectName => "LINE";
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
}

public class Circle : Entity
{
    public override string ObjectName => "CIRCLE";
    public XYZ Center { get; set; }
    public double Radius { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

/// <summary>Counter-clockwise arc; angles in radians.</summary>
public class Arc : Circle
{
    public override string ObjectName => "ARC";
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
}

public class LwPolyline : Entity
{
    public override string ObjectName => "LWPOLYLINE";
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public class Vertex(XY location)
    {
        public XY Location { get; set; } = location;
        public double Bulge { get; set; }
    }
}

[Flags]
public enum VertexFlags
{
    Default = 0, CurveFittingExtraVertex = 1, CurveFitTangent = 2, SplineVertexFromSplineFitting = 8,
    SplineFrameControlPoint = 16, PolylineVertex3D = 32, PolygonMesh3D = 64, PolyfaceMeshVertex = 128,
}

/// <summary>A VERTEX of a POLYLINE.</summary>
public class Vertex
{
    public XYZ Location { get; set; }
    public double Bulge { get; set; }
    public VertexFlags Flags { get; set; }
}

/// <summary>POLYLINE with VERTEX entities; <see cref="Polyline2D"/> or <see cref="Polyline3D"/> by its flags.</summary>
public abstract class Polyline : Entity
{
    public override string ObjectName => "POLYLINE";
    public List<Vertex> Vertices { get; } = new();
    public bool IsClosed { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

public class Polyline2D : Polyline;
public class Polyline3D : Polyline;

public class Ellipse : Entity
{
    public override string ObjectName => "ELLIPSE";
    public XYZ Center { get; set; }
    /// <summary>End of the major axis relative to the centre.</summary>
    public XYZ MajorAxisEndPoint { get; set; }
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
    public XYZ Normal { get; set; } = XYZ.AxisZ;
}

[Flags]
public enum SplineFlags { None = 0, Closed = 1, Periodic = 2, Rational = 4, Planar = 8, Linear = 16 }

public class Spline : Entity
{
    public override string ObjectName => "SPLINE";
    public int Degree { get; set; } = 3;
    public SplineFlags Flags { get; set; }
    public List<double> Knots { get; } = new();
    public List<XYZ> ControlPoints { get; } = new();
    public List<double> Weights { get; } = new();
    public List<XYZ> FitPoints { get; } = new();
}

public class Insert : Entity
{
    public override string ObjectName => "INSERT";
    public BlockRecord? Block { get; set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public int ColumnCount { get; set; } = 1;
    public int RowCount { get; set; } = 1;
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }
    public List<AttributeEntity> Attributes { get; } = new();
}

public enum TextHorizontalAlignment { Left, Center, Right, Aligned, Middle, Fit }
public enum TextVerticalAlignmentType { Baseline, Bottom, Middle, Top }

public class TextEntity : Entity
{
    public override string ObjectName => "TEXT";
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public XYZ AlignmentPoint { get; set; }
    public double Height { get; set; }
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public TextVerticalAlignmentType VerticalAlignment { get; set; }
    public Tables.TextStyle? Style { get; set; }
}

public class AttributeEntity : TextEntity
{
    public override string ObjectName => "ATTRIB";
    public string Tag { get; set; } = "";
}

public enum AttachmentPointType
{
    TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight,
}

public class MText : Entity
{
    public override string ObjectName => "MTEXT";
    /// <summary>The text with its format codes.</summary>
    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public double Height { get; set; }
    /// <summary>Radians.</summary>
    public double Rotation { get; set; }
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;

    /// <summary>The lines of the text without format codes (<c>\P</c> breaks lines).</summary>
    public string[] GetPlainTextLines()
    {
        var sb = new StringBuilder();
        string s = Value;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c is '{' or '}') continue;
            if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
            char k = s[++i];
            int end = s.IndexOf(';', i);
            if (end < 0) end = s.Length;
            switch (k)
            {
                case 'P' or 'X': sb.Append('\n'); break;
                case '~': sb.Append(' '); break;
                case '\\' or '{' or '}': sb.Append(k); break;
                case 'U' when i + 5 < s.Length && s[i + 1] == '+' &&
                    int.TryParse(s.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u):
                    sb.Append((char)u); i += 5; break;
                case 'S': sb.Append(s[(i + 1)..end].Replace('^', '/').Replace('#', '/').Trim()); i = end; break;
                case 'A' or 'C' or 'c' or 'F' or 'f' or 'H' or 'Q' or 'T' or 'W' or 'p': i = end; break;
            }
        }
        return sb.ToString().Split('\n');
    }
}

/// <summary>A DIMENSION; the subtype follows its group 70 type and subclass markers.</summary>
public abstract class Dimension : Entity
{
    public override string ObjectName => "DIMENSION";
    /// <summary>Group 10; its meaning depends on the subtype.</summary>
    public XYZ DefinitionPoint { get; set; }
    public XYZ TextMiddlePoint { get; set; }
    /// <summary>Text override; <c>&lt;&gt;</c> stands for the measurement.</summary>
    public string? Text { get; set; }
    public DimensionStyle? Style { get; set; }
    public bool IsTextUserDefinedLocation { get; set; }
    /// <summary>The anonymous block with the dimension's graphics.</summary>
    public BlockRecord? Block { get; set; }
    internal abstract int Type { get; }

    /// <summary>Adds the lines of the dimension to <paramref name="into"/> and returns the measurement.</summary>
    internal abstract double Draw(List<Entity> into);
    private protected virtual string Unit => "";
    private protected virtual double TextAngle => 0;

    /// <summary>Rebuilds <see cref="Block"/>: lines and the measured text.</summary>
    public void UpdateBlock()
    {
        var block = new BlockRecord("*D");
        var style = Style ?? new DimensionStyle("Standard");
        double value = Draw(block.Entities);
        string m = Math.Round(value, style.DecimalPlaces).ToString("F" + style.DecimalPlaces, CultureInfo.InvariantCulture);
        int zin = (int)style.ZeroHandling;
        if ((zin & 8) != 0 && m.Contains('.')) m = m.TrimEnd('0').TrimEnd('.');
        if ((zin & 4) != 0 && m.StartsWith("0.")) m = m[1..];
        m += Unit;
        block.Entities.Add(new TextEntity
        {
            Value = string.IsNullOrEmpty(Text) ? m : Text.Replace("<>", m),
            InsertPoint = TextMiddlePoint, AlignmentPoint = TextMiddlePoint, Height = style.TextHeight,
            Rotation = TextAngle, HorizontalAlignment = TextHorizontalAlignment.Center,
            VerticalAlignment = TextVerticalAlignmentType.Middle,
        });
        Block = block;
    }

    private protected static double Dist(XYZ a, XYZ b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}

/// <summary>Type 2 (two-line angular) and others not modelled.</summary>
internal sealed class DimensionOther(int type) : Dimension
{
    internal override int Type => type;
    /// <summary>
    /// This stub draws nothing for these types and measures zero, so UpdateBlock gives them a block
    /// holding only the text (with the default style, "0.00" trimmed to "0"). ACadSharp models the
    /// type 2 two-line angular dimension as its own class, DimensionAngular2Line.
    /// </summary>
    internal override double Draw(List<Entity> into) => 0;
}

public class DimensionAligned : Dimension
{
    public DimensionAligned() { }
    public DimensionAligned(XYZ firstPoint, XYZ secondPoint) { FirstPoint = firstPoint; SecondPoint = secondPoint; }
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    internal override int Type => 1;
    private protected virtual double Angle => Math.Atan2(SecondPoint.Y - FirstPoint.Y, SecondPoint.X - FirstPoint.X);
    private protected override double TextAngle => Math.Atan(Math.Tan(Angle));

    internal override double Draw(List<Entity> into)
    {
        var (uy, ux) = Math.SinCos(Angle);
        XYZ d = DefinitionPoint;
        XYZ On(XYZ p) { double t = (p.X - d.X) * ux + (p.Y - d.Y) * uy; return new(d.X + ux * t, d.Y + uy * t, 0); }
        XYZ a = On(FirstPoint), b = On(SecondPoint);
        into.Add(new Line(FirstPoint, a));
        into.Add(new Line(SecondPoint, b));
        into.Add(new Line(a, b));
        return Dist(a, b);
    }
}

/// <summary>Rotated (horizontal/vertical) dimension; <see cref="Rotation"/> in radians.</summary>
public class DimensionLinear : DimensionAligned
{
    public double Rotation { get; set; }
    internal override int Type => 0;
    private protected override double Angle => Rotation;
}

/// <summary><see cref="Dimension.DefinitionPoint"/> is the centre, <see cref="AngleVertex"/> on the circle.</summary>
public class DimensionRadius : Dimension
{
    public XYZ AngleVertex { get; set; }
    internal override int Type => 4;
    internal override double Draw(List<Entity> into)
    {
        into.Add(new Line(DefinitionPoint, AngleVertex));
        return Dist(DefinitionPoint, AngleVertex);
    }
}

/// <summary><see cref="Dimension.DefinitionPoint"/> and <see cref="AngleVertex"/> are opposite points on the circle.</summary>
public class DimensionDiameter : Dimension
{
    public XYZ AngleVertex { get; set; }
    internal override int Type => 3;
    internal override double Draw(List<Entity> into)
    {
        into.Add(new Line(AngleVertex, DefinitionPoint));
        return Dist(DefinitionPoint, AngleVertex);
    }
}

public class DimensionAngular3Pt : Dimension
{
    public XYZ AngleVertex { get; set; }
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    internal override int Type => 5;
    private protected override string Unit => "°";

    internal override double Draw(List<Entity> into)
    {
        XYZ v = AngleVertex;
        double a1 = Math.Atan2(FirstPoint.Y - v.Y, FirstPoint.X - v.X), a2 = Math.Atan2(SecondPoint.Y - v.Y, SecondPoint.X - v.X);
        double sweep = ((a2 - a1) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        if (sweep > Math.PI) { a1 = a2; sweep = 2 * Math.PI - sweep; }
        into.Add(new Arc { Center = v, Radius = Dist(v, DefinitionPoint), StartAngle = a1, EndAngle = a1 + sweep });
        return sweep * 180 / Math.PI;
    }
}

public class DimensionOrdinate : Dimension
{
    public XYZ FeatureLocation { get; set; }
    public XYZ LeaderEndpoint { get; set; }
    public bool IsOrdinateTypeX { get; set; }
    internal override int Type => IsOrdinateTypeX ? 6 | 64 : 6;
    internal override double Draw(List<Entity> into)
    {
        into.Add(new Line(FeatureLocation, LeaderEndpoint));
        return Math.Abs(IsOrdinateTypeX ? FeatureLocation.X - DefinitionPoint.X : FeatureLocation.Y - DefinitionPoint.Y);
    }
}
