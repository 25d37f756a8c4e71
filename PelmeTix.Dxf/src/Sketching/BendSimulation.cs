namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Simulates the bend sequence and detects self-collision during it: the flat layout is rebuilt
/// with each bend folded to the commanded angle — bends run in the user's chosen order, legs in
/// document order, each bend advanced in two-degree steps — and any two non-adjacent
/// material strips that come closer than one thickness are reported.
/// </summary>
public static class BendSimulation
{
    /// <summary>Folding resolution: one verification per two degrees the bend advances.</summary>
    private const double StepDeg = 2;

    /// <summary>
    /// <paramref name="order"/> lists bends' indices into <paramref name="bends"/>, first to last
    /// (<c>null</c> = document order). Each bend is stepped in two-degree increments toward its
    /// commanded angle, in the chosen order — the operation's verification as the operator walks
    /// the bends step by step — and the sequence stops at the first fold that collides.
    /// </summary>
    public static BendSimulationResult Run(
        IReadOnlyList<BendLeg> legs, IReadOnlyList<BendJoint> bends, double thicknessMm,
        IReadOnlyList<int>? order = null, double? innerRadiusMm = null, double? kFactor = null)
    {
        BendResult unfold = BendProfile.Unfold(legs, bends, thicknessMm, innerRadiusMm, kFactor);
        if (!unfold.IsValid || bends.Count == 0)
            return new BendSimulationResult(null);

        double[] angles = new double[bends.Count];
        // Bends not yet reached keep angle 0 and stay flat, so each check sees only the bends
        // already made.
        foreach (int bi in order ?? Enumerable.Range(0, bends.Count).ToArray())
        {
            double target = bends[bi].AngleDeg;
            // A target of zero or less is still checked once at that angle before the loop breaks.
            for (double a = StepDeg; ; a += StepDeg)
            {
                // The last step is clamped to the commanded angle. For example, a 45-degree bend
                // is checked at 2, 4, … 44 and then 45 degrees.
                double current = Math.Min(a, target);
                angles[bi] = current;
                if (FindCollision(unfold, bends, angles, thicknessMm, innerRadiusMm, kFactor) is { } hit)
                    return new BendSimulationResult(new BendCollision(bi, current, hit.legA, hit.legB));
                if (current >= target)
                    break;
            }
        }
        return new BendSimulationResult(null);
    }

    /// <summary>
    /// Walks the layout with the given bend angles, radius fans included, skipping segment pairs
    /// that lie less than three thicknesses apart along the path, then reports the first
    /// non-adjacent strip pair closer than one thickness.
    /// </summary>
    private static (int legA, int legB)? FindCollision(
        BendResult unfold, IReadOnlyList<BendJoint> bends, double[] angles, double t,
        double? innerR, double? kFactor)
    {
        var path = new List<Pt> { new(0, 0, 0) };
        double x = 0, y = 0, phi = 0;
        double defaultR = innerR ?? BendProfile.DefaultInnerRadius(t);
        for (int i = 0; i < unfold.FlatLegsMm.Count; i++)
        {
            // Negative flat lengths are treated as zero so the walk never runs backwards.
            double len = Math.Max(0, unfold.FlatLegsMm[i]);
            x += len * Math.Cos(phi);
            y += len * Math.Sin(phi);
            path.Add(new Pt(x, y, i));
            // There is one more leg than bends, so the last leg gets a point but no fold after it.
            if (i >= bends.Count)
                break;

            double ang = angles[i] * Math.PI / 180
                         * (bends[i].Direction == BendDirection.Up ? 1 : -1);
            if (ang == 0)
                continue;
            double r = bends[i].InnerRadiusMm ?? defaultR;
            double k = kFactor ?? BendProfile.DefaultKFactor(r, t);
            double mid = r + k * t;
            // One arc point per five degrees of fold (the constant is five degrees in radians),
            // with at least two. A 90-degree fold gives 18 chords.
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(ang) / 0.08726646259971647));
            // The bend centre lies at the neutral radius, perpendicular to the current heading, on
            // the side given by the fold sign. A downward fold puts it on the opposite side.
            double cx = x - mid * Math.Sin(phi) * Math.Sign(ang);
            double cy = y + mid * Math.Cos(phi) * Math.Sign(ang);
            double start = Math.Atan2(y - cy, x - cx);
            for (int j = 1; j <= n; j++)
            {
                double a = start + ang * j / n;
                path.Add(new Pt(cx + mid * Math.Cos(a), cy + mid * Math.Sin(a), i));
            }
            // The walk continues from the arc's end point, so the next leg starts tangent to the
            // fold.
            x = path[^1].X;
            y = path[^1].Y;
            phi += ang;
        }

        var cum = new double[path.Count];
        for (int i = 1; i < path.Count; i++)
            cum[i] = cum[i - 1] + Dist(path[i].X - path[i - 1].X, path[i].Y - path[i - 1].Y);

        double adjGap = 3 * t;
        for (int i = 0; i < path.Count - 1; i++)
            for (int j = i + 2; j < path.Count - 1; j++)
            {
                // Pairs whose path distance between the end of segment i and the start of segment
                // j is under three thicknesses are skipped, so the arc points of one bend and the
                // legs either side of it are never reported as touching each other.
                if (cum[j] - cum[i + 1] < adjGap)
                    continue;
                // The 0.999 factor keeps strips that sit exactly one thickness apart, like a hem
                // closed flat, from counting as a collision through rounding.
                if (SegDist(path[i], path[i + 1], path[j], path[j + 1]) < t * 0.999)
                    return (path[i].Leg, path[j].Leg);
            }
        return null;
    }

    private readonly record struct Pt(double X, double Y, int Leg);

    private static double Dist(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    private static double SegDist(Pt a, Pt b, Pt c, Pt d) =>
        Cross(a, b, c, d) ? 0
        : Math.Min(Math.Min(PtSeg(a, c, d), PtSeg(b, c, d)), Math.Min(PtSeg(c, a, b), PtSeg(d, a, b)));

    private static bool Cross(Pt a, Pt b, Pt c, Pt d)
    {
        double d1 = Side(a, b, c), d2 = Side(a, b, d), d3 = Side(c, d, a), d4 = Side(c, d, b);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    private static double Side(Pt a, Pt b, Pt p) =>
        (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static double PtSeg(Pt p, Pt a, Pt b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        double t2 = len2 == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0.0, 1.0);
        return Dist(p.X - (a.X + t2 * dx), p.Y - (a.Y + t2 * dy));
    }
}
