/*
 * Holds a bent part as a list of world-space triangles in millimetres and writes it out as ASCII
 * STL or as a STEP faceted B-rep. Bounds scans every vertex to build the axis-aligned box. ToStl
 * writes each triangle on its own with its own normal. ToStep writes fixed header and context
 * entities #1–#13, merges nearby vertices into shared points, and emits a loop, bound and face for
 * each usable triangle. It then closes with one shell listing those faces.
 */
using Clipper2Lib;
using ClipperPath = System.Collections.Generic.List<Clipper2Lib.Point64>;
using ClipperPaths = System.Collections.Generic.List<System.Collections.Generic.List<Clipper2Lib.Point64>>;
using PelmeTix.Geometry;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace PelmeTix.Nesting;

/// <summary>
/// Ohnutý díl jako 3D trojúhelníková síť. Triangles ve světových souřadnicích (mm).
/// </summary>
public sealed class BendModel
{
    public BendModel(IReadOnlyList<(Vector3 A, Vector3 B, Vector3 C)> triangles)
    {
        Triangles = triangles;
    }

    public IReadOnlyList<(Vector3 A, Vector3 B, Vector3 C)> Triangles { get; }

    /// <summary>Osově zarovnaný AABB (min, max) všech trojúhelníků.</summary>
    public (Vector3 Min, Vector3 Max) Bounds
    {
        get
        {
            // With no triangles both loops are skipped, so the box comes back inverted: Min at
            // float.MaxValue and Max at float.MinValue.
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var (A, B, C) in Triangles)
                foreach (var v in new[] { A, B, C })
                {
                    min = Vector3.Min(min, v);
                    max = Vector3.Max(max, v);
                }
            return (min, max);
        }
    }

    /// <summary>Model do ASCII STL (souřadnice v mm).</summary>
    public string ToStl(string name = "ohnuty_dil")
    {
        var sb = new StringBuilder();
        var ci = CultureInfo.InvariantCulture;
        sb.Append("solid ").AppendLine(name);
        foreach (var (A, B, C) in Triangles)
        {
            // The cross product follows the A, B, C winding, so A=(0,0,0), B=(1,0,0), C=(0,1,0)
            // gives the normal (0,0,1). A zero-area triangle would normalize to NaN, so it falls
            // back to UnitZ.
            var n = Vector3.Cross(B - A, C - A);
            n = n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitZ;
            // The invariant culture keeps dots as decimal separators on any locale. g6 is used for
            // normals and g7 for vertex coordinates.
            sb.AppendLine(string.Create(ci, $"facet normal {n.X:g6} {n.Y:g6} {n.Z:g6}"));
            sb.AppendLine("  outer loop");
            foreach (var v in new[] { A, B, C })
                sb.AppendLine(string.Create(ci, $"    vertex {v.X:g7} {v.Y:g7} {v.Z:g7}"));
            sb.AppendLine("  endloop");
            sb.AppendLine("endfacet");
        }
        return sb.Append("endsolid ").AppendLine(name).ToString();
    }

    /// <summary>Model do STEP jako faceted_brep (mm): každý trojúhelník je plochou,
    /// body jsou sdílené mezi plochami.</summary>
    public string ToStep(string name = "dil")
    {
        // Writes at most six decimals with trailing zeros dropped, so 12.5f becomes "12.5" and 3f
        // becomes "3".
        string R(float v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // název do uvozovek (STEP): bez ' a \
        string label = name.Replace("'", "").Replace("\\", "");

        var sb = new StringBuilder();
        sb.AppendLine("ISO-10303-21;");
        sb.AppendLine("HEADER;");
        sb.AppendLine("FILE_DESCRIPTION(('TELROVIK NEST 3D'),'2;1');");
        sb.AppendLine($"FILE_NAME('{label}.stp','{System.DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}',('TELROVIK NEST'),(''),'TELROVIK NEST','TELROVIK NEST','');");
        sb.AppendLine("FILE_SCHEMA(('CONFIG_CONTROL_DESIGN'));");
        sb.AppendLine("ENDSEC;");
        sb.AppendLine("DATA;");

        // kontext, výrobek a produkční definice
        sb.AppendLine("#1=APPLICATION_CONTEXT('configuration controlled 3D designs of mechanical parts and assemblies');");
        sb.AppendLine("#2=APPLICATION_PROTOCOL_DEFINITION('international standard','config_control_design',1994,#1);");
        sb.AppendLine("#3=MECHANICAL_CONTEXT('none',#1,'mechanical');");
        sb.AppendLine($"#4=PRODUCT('{label}','{label}','',(#3));");
        sb.AppendLine("#5=PRODUCT_DEFINITION_FORMATION_WITH_SPECIFIED_SOURCE('','',#4,.NOT_KNOWN.);");
        sb.AppendLine("#6=PRODUCT_DEFINITION_CONTEXT('part definition',#1,'design');");
        sb.AppendLine("#7=PRODUCT_DEFINITION('','',#5,#6);");
        sb.AppendLine("#8=PRODUCT_DEFINITION_SHAPE('','',#7);");

        // jednotkový kontext: mm, rad, sr
        sb.AppendLine("#9=(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.));");
        sb.AppendLine("#10=(NAMED_UNIT(*)PLANE_ANGLE_UNIT()SI_UNIT($,.RADIAN.));");
        sb.AppendLine("#11=(NAMED_UNIT(*)SI_UNIT($,.STERADIAN.)SOLID_ANGLE_UNIT());");
        sb.AppendLine("#12=UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(1.E-05),#9,'distance_accuracy_value','');");
        sb.AppendLine("#13=(GEOMETRIC_REPRESENTATION_CONTEXT(3)GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT((#12))GLOBAL_UNIT_ASSIGNED_CONTEXT((#9,#10,#11))REPRESENTATION_CONTEXT('',''));");

        // Entity ids continue after the fixed #1–#13. Each ++id pre-increments, so the first new
        // entity is #14.
        int id = 13;
        var pointId = new Dictionary<(float, float, float), int>();
        var faceIds = new List<int>();
        var body = new StringBuilder();
        int P(Vector3 v)
        {
            // Rounding to four decimals merges vertices closer than 0.0001 mm, so 1.00001 and
            // 1.00003 both map to 1.0. Faces then share one CARTESIAN_POINT.
            var k = (MathF.Round(v.X, 4), MathF.Round(v.Y, 4), MathF.Round(v.Z, 4));
            if (pointId.TryGetValue(k, out int existing)) return existing;
            int me = ++id;
            pointId[k] = me;
            // The point is written before it is returned, so it always appears in body ahead of
            // the loop that references it.
            body.AppendLine($"#{me}=CARTESIAN_POINT('',({R(k.Item1)},{R(k.Item2)},{R(k.Item3)}));");
            return me;
        }

        foreach (var (A, B, C) in Triangles)
        {
            var n = Vector3.Cross(B - A, C - A);
            // Triangles whose cross product has a squared length below 1e-12 are skipped. That
            // means an area under about 5e-7 mm², which would make an unusable face.
            if (n.LengthSquared() < 1e-12f) continue;

            int pa = P(A), pb = P(B), pc = P(C);
            // After merging, two corners can resolve to the same point id. Dropping that collapsed
            // triangle keeps every POLY_LOOP at three distinct points.
            if (pa == pb || pb == pc || pa == pc) continue;

            // All three ids are reserved up front so the bound can reference the loop and the face
            // can reference the bound.
            int loop = ++id, bound = ++id, face = ++id;
            body.AppendLine($"#{loop}=POLY_LOOP('',(#{pa},#{pb},#{pc}));");
            body.AppendLine($"#{bound}=FACE_OUTER_BOUND('',#{loop},.T.);");
            body.AppendLine($"#{face}=FACE('',(#{bound}));");
            faceIds.Add(face);
        }

        // The body is appended only after all triangles are processed, because the shell below
        // needs the full faceIds list.
        sb.Append(body);

        // shell, brep, umístění, reprezentace
        int shell = ++id, brep = ++id, origin = ++id, axis = ++id, sr = ++id, pds = ++id;
        // Faces are listed in triangle order. If every triangle was skipped, the list is empty.
        sb.AppendLine($"#{shell}=CLOSED_SHELL('',({string.Join(",", faceIds.Select(f => "#" + f))}));");
        sb.AppendLine($"#{brep}=FACETED_BREP('{label}',#{shell});");
        sb.AppendLine($"#{origin}=CARTESIAN_POINT('',(0.,0.,0.));");
        sb.AppendLine($"#{axis}=AXIS2_PLACEMENT_3D('',#{origin},$,$);");
        // The representation is tied to the unit and uncertainty context #13. The next line links
        // it to the product shape #8.
        sb.AppendLine($"#{sr}=SHAPE_REPRESENTATION('{label}',(#{axis},#{brep}),#13);");
        sb.AppendLine($"#{pds}=SHAPE_DEFINITION_REPRESENTATION(#8,#{sr});");
        sb.AppendLine("ENDSEC;");
        sb.AppendLine("END-ISO-10303-21;");
        return sb.ToString();
    }
}
