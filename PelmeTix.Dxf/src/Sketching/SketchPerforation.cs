using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Dash generation for dashed perforation.  Intervals are clipped to the curve and
/// fully-clipped dashes are dropped.</summary>
public static class SketchPerforation
{
    /// <summary>Dash [start, end) intervals over an arc-length coordinate.  Measured forward
    /// from 0 when <paramref name="backward"/> is false; from <paramref name="length"/> when
    /// true.  Clipped to [0, length]; no intervals for a non-positive length or period.</summary>
    public static IReadOnlyList<(double Start, double End)> PhasedIntervals(
        double length, double dash, double gap, double phase, bool backward)
    {
        var intervals = new List<(double Start, double End)>();
        double period = dash + gap;
        // A non-positive period would make the loop below never advance.
        if (length <= 0 || period <= 0) return intervals;
        // Backward mode measures in a mirrored coordinate, so the phase is anchored at the far end
        // of the curve.
        double low = backward ? phase - length : phase;
        double high = backward ? phase : phase + length;
        // Starts at the period holding the window's low edge so that a dash already running when
        // the window opens is included.
        for (long k = (long)Math.Floor(low / period); k * period < high; k++)
        {
            // Each period begins with its gap, then its dash; with dash 2, gap 1 and phase 0, the
            // dashes are [1,3), [4,6).
            double s = Math.Max(low, k * period + gap);
            double e = Math.Min(high, (k + 1) * period);
            if (e - s <= 1e-9) continue;
            // Mirrors back to forward arc length, which swaps the start and end of the dash.
            double fs = backward ? phase - e : s - phase;
            double fe = backward ? phase - s : e - phase;
            intervals.Add((Math.Max(0, fs), Math.Min(length, fe)));
        }
        // Backward generation yields intervals in reverse order; sorting restores increasing arc
        // length.
        intervals.Sort();
        return intervals;
    }

    /// <summary>Dash arcs over an angular span.  Dash and gap are arc lengths, mapped to
    /// sweeps through the radius; without a positive dash and gap the whole arc is one dash.</summary>
    public static IReadOnlyList<SketchArc> ArcDashes(
        Point2D center, double radius, double start, double sweep,
        double dash, double gap, bool gapAtEnds)
    {
        if (radius <= 0 || sweep <= 0) return Array.Empty<SketchArc>();
        double arcLength = radius * sweep;
        // A zero gap would make the dashes one solid arc anyway, so the arc is returned whole.
        if (dash <= 0 || gap <= 0) return new[] { new SketchArc(center, radius, start, sweep) };
        // Dashes are laid out along a straight line of the arc's length, then each x offset
        // becomes an angle by dividing by the radius.
        return Dashes(new Point2D(0, 0), new Point2D(arcLength, 0), dash, gap, gapAtEnds)
            .Select(d => new SketchArc(center, radius,
                                       start + d.A.X / radius, (d.B.X - d.A.X) / radius))
            .Where(a => a.SweepAngle > 1e-9)
            .ToList();
    }

    /// <summary>Dash end points along a segment.  With <paramref name="gapAtEnds"/> off, the
    /// first and last dash sit on the segment's ends and the gaps stretch evenly between them;
    /// on, a gap opens at each end and the dashes are centred with the remainder split.</summary>
    public static IReadOnlyList<(Point2D A, Point2D B)> Dashes(Point2D a, Point2D b, double dash, double gap, bool gapAtEnds)
    {
        var result = new List<(Point2D, Point2D)>();
        double length = (b - a).Length;
        if (length < 1e-9 || dash <= 0 || gap < 0) return result;
        var dir = (b - a) * (1 / length);
        Point2D At(double t) => a + dir * t;

        if (gapAtEnds)
        {
            // The 1e-9 keeps an exact fit from flooring one dash short because of rounding.
            int inner = (int)Math.Floor((length - gap) / (dash + gap) + 1e-9);
            if (inner < 1)
            {
                // Too short for a full dash: one shortened dash between the end gaps, or nothing
                // when the gaps alone fill the length.
                if (length > 2 * gap + 1e-6) result.Add((At(gap), At(length - gap)));
                return result;
            }
            // Centres the dashes: length 10, dash 2, gap 1 gives 3 dashes with 1 of slack, so the
            // first starts at 1.5.
            double first = gap + (length - inner * dash - (inner + 1) * gap) / 2;
            for (int i = 0; i < inner; i++)
            {
                double t = first + i * (dash + gap);
                result.Add((At(t), At(t + dash)));
            }
            return result;
        }

        // The first and last dashes touch the ends, so the fitted length is count*dash +
        // (count-1)*gap.
        int count = (int)Math.Floor((length + gap) / (dash + gap) + 1e-9);
        // Fewer than two dashes cannot span both ends, so the whole segment becomes one dash.
        if (count < 2)
        {
            result.Add((a, b));
            return result;
        }
        // Length 10, dash 2, gap 1 gives 3 dashes and a stretched gap of 2, ending exactly at 10.
        double adjustedGap = (length - count * dash) / (count - 1);
        for (int i = 0; i < count; i++)
        {
            double t = i * (dash + adjustedGap);
            result.Add((At(t), At(t + dash)));
        }
        return result;
    }
}
