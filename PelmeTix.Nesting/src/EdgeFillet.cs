namespace PelmeTix.Nesting;

using System.Numerics;
using PelmeTix.Geometry;

/// <summary>
/// Profile rounding (bevel) swept along an unfold edge as a closed volume.
/// The cross-section spans 0.25 outside the outer fibre (square corner)
/// down to r past the wall surface. The planar sweep is capped with real geometry
/// and oriented so the mesh volume is positive.
/// </summary>
public sealed class EdgeToolSpec
{
    public required IReadOnlyList<Point2D> Path { get; init; }
    public required IReadOnlyList<Point2D> Inward { get; init; }
    public bool Closed { get; init; }
    public double Z { get; init; }
    public bool Chamfer { get; init; }
    public double Radius { get; init; }
    public Point2D? WallA { get; init; }
    public bool Add { get; init; }
    public int Color { get; init; }
    public Point2D WallDir { get; init; }
    public Point2D WallInward { get; init; }
    public bool Top { get; init; } = true;
}

public static class EdgeFillet
{
    public static List<System.ValueTuple<Vector3, Vector3, Vector3>> Tool(EdgeToolSpec spec)
    {
        // Copies, so the sentinel inserts leave the spec's lists untouched.
        var path = new List<Point2D>(spec.Path);
        var inward = new List<Point2D>(spec.Inward);
        int count = path.Count;
        // Fewer than two points or a near-zero radius yields an empty mesh; Inward must hold one
        // direction per Path point.
        if (count < 2 || spec.Radius <= 1e-6)
        {
            return [];
        }

        double r = spec.Radius;
        double eps = 0.25;

        var profile = new List<System.ValueTuple<double, double>>
        {
            (-eps, eps),
            (r, eps),
            (r, 0.0),
        };
        if (spec.Chamfer)
        {
            profile.Add((0.0, -r));
        }
        else
        {
            for (int k = 1; k <= 12; k++)
            {
                double theta = Math.PI / 2.0 * k / 12.0;
                // Quarter arc from (r, 0) to (0, -r), starting at k = 1 because (r, 0) is already
                // in the profile; for r = 2 and k = 6, theta is pi/4, giving about (0.586,
                // -0.586).
                profile.Add((r - (r * Math.Sin(theta)), -r + (r * Math.Cos(theta))));
            }
        }
        profile.Add((-eps, -r));

        // Bottom tools mirror the profile heights about Z.
        int sgn = spec.Top ? 1 : -1;

        // An open run gets a sentinel node eps beyond each end, continuing along the
        // end edge, so the sweep caps as a quad instead of collapsing to the end
        // edge's centerline.
        if (!spec.Closed)
        {
            var du0 = Unit(path[1] - path[0]);
            var dun = Unit(path[count - 1] - path[count - 2]);
            path.Insert(0, path[0] - du0 * eps);
            inward.Insert(0, inward[0]);
            path.Add(path[path.Count - 1] + dun * eps);
            inward.Add(inward[inward.Count - 1]);
            count = path.Count;
        }

        Vector3 tp(int i, System.ValueTuple<double, double> s)
        {
            double x = path[i].X + (inward[i].X * s.Item1);
            double y = path[i].Y + (inward[i].Y * s.Item1);
            double z = spec.Z + (sgn * s.Item2);
            // On a wall, the offset along the outline runs along WallDir, the height runs against
            // WallInward, and the layout Y becomes world Z.
            if (spec.WallA is Point2D wa)
            {
                return new Vector3(
                    (float)(wa.X + (spec.WallDir.X * x) - (spec.WallInward.X * z)),
                    (float)(wa.Y + (spec.WallDir.Y * x) - (spec.WallInward.Y * z)),
                    (float)y);
            }

            return new Vector3((float)x, (float)y, (float)z);
        }

        var tris = new List<System.ValueTuple<Vector3, Vector3, Vector3>>();
        int rings = spec.Closed ? count : count - 1;
        int m = profile.Count;
        for (int i = 0; i < rings; i++)
        {
            int j = (i + 1) % count;
            for (int k = 0; k < m; k++)
            {
                int k2 = (k + 1) % m;
                var a = tp(i, profile[k]);
                var b = tp(j, profile[k]);
                var c = tp(j, profile[k2]);
                var d = tp(i, profile[k2]);
                tris.Add((a, b, c));
                tris.Add((a, c, d));
            }
        }

        // Planar cross-section caps for an open run — the strip's two free ends.
        if (!spec.Closed)
        {
            var e = tp(0, (0.0, 0.0));
            var f = tp(count - 1, (0.0, 0.0));
            for (int k = 0; k < m; k++)
            {
                int k2 = (k + 1) % m;
                tris.Add((e, tp(0, profile[k]), tp(0, profile[k2])));
                // Opposite edge order from the start cap, so the two caps face away from each
                // other.
                tris.Add((f, tp(count - 1, profile[k2]), tp(count - 1, profile[k])));
            }
        }

        // The negated test also flips when the volume is NaN, not only when it is negative.
        if (!(MeshCsg.Volume(tris) >= 0))
        {
            tris = tris.Select(t => (t.Item1, t.Item3, t.Item2)).ToList();
        }

        return tris;

        static Point2D Unit(Point2D v)
        {
            double mg = Math.Sqrt((v.X * v.X) + (v.Y * v.Y));
            // A zero-length end edge falls back to +X.
            return mg < 1e-12 ? new Point2D(1, 0) : new Point2D(v.X / mg, v.Y / mg);
        }
    }
}
