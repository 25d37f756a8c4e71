/*
 * Classifies how each placed part rests on a cutting-table grate of parallel slats and optional
 * cross beams, as stable, tipping or falling through. Analyze looks up the part for each placement
 * on a sheet and calls AnalyzePlacement. That method flattens the placed contours into a (U, V)
 * frame where slats are lines of constant V, cuts them with slat and beam lines to get contact
 * chords, and checks whether the area centroid lies inside the convex hull of the chord endpoints.
 * SuggestBridges separately proposes two micro-joints near the outline's extremes.
 */
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

public sealed record GrateSettings(
    double SlatPitchMm = 40,
    double SlatThicknessMm = 3,
    bool SlatsAlongX = true,
    double OffsetMm = 20,
    double MinContactMm = 8,
    double SlatLengthMm = 0,
    double BeamOffsetMm = 0,
    double BeamThicknessMm = 8)
{
    /// <summary>
    /// Pitch must exceed 1 mm and thickness must lie in [0, pitch); Analyze returns no results
    /// otherwise.
    /// </summary>
    public bool IsValid => SlatPitchMm > 1 && SlatThicknessMm >= 0 && SlatThicknessMm < SlatPitchMm;

    /// <summary>
    /// With no positive offset there are no beams. Two symmetric beams are returned only when the
    /// slat length exceeds twice the offset plus 1 mm: length 1000 and offset 100 give {100, 900},
    /// while length 150 gives just {100}.
    /// </summary>
    public IReadOnlyList<double> BeamPositions()
    {
        if (BeamOffsetMm <= 0)
        {
            return Array.Empty<double>();
        }

        return SlatLengthMm > 2 * BeamOffsetMm + 1
            ? new[] { BeamOffsetMm, SlatLengthMm - BeamOffsetMm }
            : new[] { BeamOffsetMm };
    }
}

public sealed record PlacementSupport(
    Guid PlacementId,
    SupportState State,
    double ContactMm,
    int Slats);

public static class TableSupport
{
    private const double FlattenToleranceMm = 0.2;

    /// <summary>
    /// Results are keyed by placement Id, so a repeated Id keeps the last analysis. Placements
    /// whose part is not found are left out.
    /// </summary>
    public static IReadOnlyDictionary<Guid, PlacementSupport> Analyze(ProjectState state, SheetLayout sheet, GrateSettings grate)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(sheet);

        var result = new Dictionary<Guid, PlacementSupport>();
        if (!grate.IsValid)
        {
            return result;
        }

        foreach (var placement in sheet.Placements)
        {
            var part = state.FindPart(placement.PartId);
            if (part is not null)
            {
                result[placement.Id] = AnalyzePlacement(part, placement, grate);
            }
        }

        return result;
    }

    public static PlacementSupport AnalyzePlacement(Part part, Placement placement, GrateSettings grate)
    {
        // Each loop is in the (U, V) frame, and loops after the first are treated as holes by
        // Chords and Centroid.
        var loops = Loops(part, placement, grate.SlatsAlongX);
        if (loops.Count == 0)
        {
            return new PlacementSupport(placement.Id, SupportState.Stable, 0, 0);
        }

        var minV = loops[0].Min(q => q.V);
        var maxV = loops[0].Max(q => q.V);
        // Slats sit at V = offset + k·pitch, and first/last bracket the V range of the first loop;
        // the epsilon keeps slats lying exactly on the edge. With offset 20, pitch 40 and V from
        // 50 to 170, first = ceil(0.75) = 1 and last = floor(3.75) = 3, giving slats at 60, 100
        // and 140.
        var first = (int)Math.Ceiling((minV - grate.OffsetMm) / grate.SlatPitchMm - 1e-9);
        var last = (int)Math.Floor((maxV - grate.OffsetMm) / grate.SlatPitchMm + 1e-9);
        var segments = new List<(double, double)>();
        double totalContact = 0;
        int slats = 0;

        for (var index = first; index <= last; index++)
        {
            var value = grate.OffsetMm + index * grate.SlatPitchMm;
            // Chords uses all loops, so a slat crossing a hole gets split contact and no contact
            // inside the hole.
            var chords = Chords(loops, value);
            var width = chords.Sum(ch => ch.B - ch.A);
            if (width <= 1e-6)
            {
                continue;
            }

            slats++;
            totalContact += width;
            foreach (var (a, b) in chords)
            {
                // Both ends of each chord become candidate hull points, in (U, V) form.
                segments.Add((a, value));
                segments.Add((b, value));
            }
        }

        var beamCount = 0;
        var beamPositions = grate.BeamPositions();
        if (beamPositions.Count > 0)
        {
            // Swapping U and V lets Chords scan lines of constant U at the beam positions. The
            // endpoints are swapped back when stored.
            var transposed = loops.Select(l => l.Select(q => (q.V, q.U)).ToList()).ToList();
            foreach (var value in beamPositions)
            {
                var chords = Chords(transposed, value);
                var width = chords.Sum(ch => ch.B - ch.A);
                if (width <= 1e-6)
                {
                    continue;
                }

                beamCount++;
                totalContact += width;
                foreach (var (a, b) in chords)
                {
                    segments.Add((value, a));
                    segments.Add((value, b));
                }
            }
        }

        // Only the slat count is reported; beams add contact length but are not counted.
        if ((slats == 0 && beamCount == 0) || totalContact < grate.MinContactMm)
        {
            return new PlacementSupport(placement.Id, SupportState.FallsThrough, totalContact, slats);
        }

        var hull = Hull(segments);
        var centroid = Centroid(loops);
        // If all contacts are collinear, for example a single slat, the hull has fewer than three
        // points and the part is reported as Tips.
        var inside = hull.Count >= 3 && InsideConvex(hull, centroid);
        return new PlacementSupport(placement.Id, inside ? SupportState.Stable : SupportState.Tips, totalContact, slats);
    }

    public static IReadOnlyList<MicroJoint> SuggestBridges(Part part, Placement placement, GrateSettings grate, SupportState state)
    {
        var contours = part.Geometry.TransformedContours(placement).ToList();
        if (contours.Count == 0)
        {
            return Array.Empty<MicroJoint>();
        }

        var outer = contours[0].Flatten(FlattenToleranceMm);
        if (outer.Count < 3)
        {
            return Array.Empty<MicroJoint>();
        }

        var extX = outer.Max(q => q.X) - outer.Min(q => q.X);
        var extY = outer.Max(q => q.Y) - outer.Min(q => q.Y);
        // A tipping part gets its joints at the extremes across the slats; otherwise they go at
        // the ends of the longer bounding-box side.
        var alongX = state == SupportState.Tips ? !grate.SlatsAlongX : extX >= extY;

        double Key(Point2D q) => alongX ? q.X : q.Y;

        var loops = new List<Contour> { part.Geometry.Outer };
        var suggestions = new List<MicroJoint>();
        foreach (var maximum in new[] { false, true })
        {
            var extreme = 0;
            // On a tie, the first vertex found is kept as the extreme.
            for (var index = 1; index < outer.Count; index++)
            {
                if (maximum ? Key(outer[index]) > Key(outer[extreme]) : Key(outer[index]) < Key(outer[extreme]))
                {
                    extreme = index;
                }
            }

            var target = BridgePoint(outer, extreme);
            // The segment and parameter found on the placed contour are reused on
            // part.Geometry.Outer, so the joint is recorded against the untransformed outline.
            var (segment, parameter, _, _) = contours[0].Nearest(target);
            var tab = loops[0].PointAt(segment, parameter);
            suggestions.Add(new MicroJoint(0, tab.X, tab.Y));
        }

        return suggestions;
    }

    /// <summary>
    /// Moves from vertex i toward its farther neighbour by half that edge, capped at 12 mm, so the
    /// tab lands on an edge rather than a corner. Edges of 30 and 10 give a 12 mm step along the 30
    /// mm edge, while edges of 8 and 5 give 4 mm along the 8 mm edge.
    /// </summary>
    private static Point2D BridgePoint(List<Point2D> pts, int i)
    {
        var p = pts[i];
        var a = pts[(i + pts.Count - 1) % pts.Count];
        var b = pts[(i + 1) % pts.Count];
        var lenA = (a - p).Length;
        var lenB = (b - p).Length;
        var toward = lenA >= lenB ? a : b;
        var len = Math.Max(lenA, lenB);
        var reach = Math.Min(len / 2, 12);
        return len < 1e-9 ? p : new Point2D(p.X + (toward.X - p.X) * reach / len, p.Y + (toward.Y - p.Y) * reach / len);
    }

    private static List<List<(double U, double V)>> Loops(Part part, Placement placement, bool slatsAlongX)
    {
        var result = new List<List<(double U, double V)>>();
        foreach (var contour in part.Geometry.TransformedContours(placement))
        {
            var pts = contour.Flatten(FlattenToleranceMm);
            if (pts.Count < 3)
            {
                continue;
            }

            // Swapping X and Y when slats run along Y keeps slats as lines of constant V in every
            // case.
            result.Add(pts.Select(q => slatsAlongX ? (q.X, q.Y) : (q.Y, q.X)).ToList());
        }

        return result;
    }

    /// <summary>
    /// The half-open test counts a vertex lying on the line once and ignores edges parallel to it.
    /// Sorted crossings are then paired by the even-odd rule: a square spanning U 0–10 with a hole
    /// spanning 3–7 gives crossings 0, 3, 7, 10 and chords (0,3) and (7,10).
    /// </summary>
    private static List<(double A, double B)> Chords(List<List<(double U, double V)>> loops, double c)
    {
        var crossings = new List<double>();
        foreach (var loop in loops)
        {
            for (var index = 0; index < loop.Count; index++)
            {
                var (u1, v1) = loop[index];
                var (u2, v2) = loop[(index + 1) % loop.Count];
                if ((v1 <= c) != (v2 <= c))
                {
                    crossings.Add(u1 + (c - v1) / (v2 - v1) * (u2 - u1));
                }
            }
        }

        crossings.Sort();
        var chords = new List<(double, double)>();
        for (var index = 0; index + 1 < crossings.Count; index += 2)
        {
            if (crossings[index + 1] - crossings[index] > 1e-6)
            {
                chords.Add((crossings[index], crossings[index + 1]));
            }
        }

        return chords;
    }

    private static (double U, double V) Centroid(List<List<(double U, double V)>> loops)
    {
        double a = 0, cu = 0, cv = 0;
        // Uses the shoelace formula. g2/(3·a2) is each loop's centroid whatever its winding,
        // because the sign of a2 cancels. Each loop is weighted by its absolute area, with the
        // first loop added and the others subtracted as holes.
        for (var l = 0; l < loops.Count; l++)
        {
            var pts = loops[l];
            double a2 = 0, g2 = 0, h2 = 0;
            for (var i = 0; i < pts.Count; i++)
            {
                var (u1, v1) = pts[i];
                var (u2, v2) = pts[(i + 1) % pts.Count];
                var cross = u1 * v2 - u2 * v1;
                a2 += cross;
                g2 += (u1 + u2) * cross;
                h2 += (v1 + v2) * cross;
            }

            // Degenerate loops of zero area are skipped.
            if (Math.Abs(a2) < 1e-12)
            {
                continue;
            }

            var area = Math.Abs(a2) / 2;
            var sign = l == 0 ? 1 : -1;
            a += sign * area;
            cu += sign * area * (g2 / (3 * a2));
            cv += sign * area * (h2 / (3 * a2));
        }

        // When the net area is about zero, the centroid falls back to the vertex average of the
        // first loop.
        return Math.Abs(a) < 1e-9 ? (loops[0].Average(q => q.U), loops[0].Average(q => q.V)) : (cu / a, cv / a);
    }

    /// <summary>
    /// Builds a monotone-chain convex hull in counterclockwise order. Collinear points are dropped
    /// because turns of 1e-9 or less are popped.
    /// </summary>
    private static List<(double U, double V)> Hull(List<(double U, double V)> points)
    {
        var pts = points.Distinct().OrderBy(q => q.U).ThenBy(q => q.V).ToList();
        if (pts.Count < 3)
        {
            return pts;
        }

        var hull = new List<(double, double)>();
        foreach (var p in pts)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 1e-9)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(p);
        }

        // Stops the upper pass from popping points of the finished lower chain.
        var lower = hull.Count + 1;
        for (var i = pts.Count - 2; i >= 0; i--)
        {
            while (hull.Count >= lower && Cross(hull[^2], hull[^1], pts[i]) <= 1e-9)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(pts[i]);
        }

        // The upper pass ends on the starting point, which is already first in the list.
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    /// <summary>
    /// Expects counterclockwise order; a point within 1e-6 of an edge counts as inside.
    /// </summary>
    private static bool InsideConvex(List<(double U, double V)> hull, (double U, double V) q)
    {
        for (var i = 0; i < hull.Count; i++)
        {
            var (au, av) = hull[i];
            var (bu, bv) = hull[(i + 1) % hull.Count];
            if ((bu - au) * (q.V - av) - (bv - av) * (q.U - au) < -1e-6)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This is the z-component of (a−o)×(b−o), which is positive when o→a→b turns left.
    /// </summary>
    internal static double Cross((double U, double V) o, (double U, double V) a, (double U, double V) b) =>
        (a.U - o.U) * (b.V - o.V) - (a.V - o.V) * (b.U - o.U);
}
