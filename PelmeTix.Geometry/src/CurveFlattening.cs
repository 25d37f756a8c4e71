using System.Diagnostics.CodeAnalysis;
using PelmeTix.Localization;

namespace PelmeTix.Geometry;

/// <summary>
/// Which way the chord approximation is allowed to deviate from the true curve. Polygon
/// operations take their own definition job ("can these two things cut?") and getting the
/// wrong side silently answers the wrong job, so which side may deviate travels on the call.
/// </summary>
public enum ArcApproximation
{
    /// <summary>
    /// Every vertex lies on the true curve: the polygon stays inside its closed disc.
    /// Material results, holes — the safe side for outputs that decide cutting.
    /// </summary>
    Inside,

    /// <summary>
    /// The polygon stays outside its closed disc: the curve deviates at most by the given
    /// tolerance but never cuts through material. Collision shapes (§7.6): over-blocking
    /// is a deliberate, auditable loss, a corner cut under the curve is a lost part.
    /// </summary>
    Outside,
}

/// <summary>
/// The one place curve approximation happens (§7.1) and the one place with sine and cosine.
/// Pure, total for valid input — any caller may flatten.
/// <para>
/// <b>Chord-error formulae (§7.6.1).</b> For a circle of radius
/// <c>r</c> sampled at angular step <c>s</c> (chord midpoint at distance <c>r·cos(s/2)</c>):
/// the <i>inside</i> polygon's chord midpoint is the maximum deviation,
/// <c>e = r·(1-cos(s/2))</c>, so <c>s = 2·acos(1-e/r)</c> and
/// <c>n = ⌈2π/s⌉</c> (clamped to at least 8 for a full circle). For the <i>outside</i> polygon
/// (circumradius <c>r/cos(s/2)</c>) the chord midpoint is <i>exactly on</i> the curve and the
/// maximum deviation is at the vertices, <c>e = r·(1/cos(s/2)-1)</c>, so
/// <c>s = 2·acos(r/(r+e))</c> and <c>m = ⌈2π/s⌉</c>: the outside polygon has
/// circumradius <c>r/cos(s/2) = r+e</c> and contains the disc.
/// </para>
/// </summary>
public static class CurveFlattening
{
    /// <summary>
    /// Arc points from <paramref name="startRadians"/> by <paramref name="sweepRadians"/>, radius
    /// <paramref name="radius"/>, endpoints on the true curve. No angular step spans more than 90°.
    /// </summary>
    public static IReadOnlyList<Point2D> Arc(Point2D center, double radius, double startRadians, double sweepRadians, double tolerance, ArcApproximation side)
    {
        if (!(radius > 0) || !double.IsFinite(radius))
        {
            throw new ArgumentOutOfRangeException(nameof(radius), L.T("Poloměr musí být kladný."));
        }

        if (!(tolerance > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), L.T("Tolerance musí být kladná."));
        }

        if (!double.IsFinite(startRadians) || !double.IsFinite(sweepRadians))
        {
            throw new ArgumentException(L.T("Úhly musí být konečná čísla."));
        }

        if (Math.Abs(sweepRadians) > (2 * Math.PI) + 1e-12)
        {
            throw new ArgumentOutOfRangeException(nameof(sweepRadians), L.T("Oblouk může mít nejvýš 360°."));
        }

        List<Point2D> points = [];
        double swept = Math.Abs(sweepRadians);
        if (swept == 0)
        {
            points.Add(PointAt(center, radius, startRadians));
            return points;
        }

        if (side == ArcApproximation.Inside)
        {
            // A tolerance at or above the radius has no acos solution, so the step is capped at
            // 90°. For example, r = 10 and e = 0.1 give s ≈ 0.283 rad, which is 23 chords for a
            // full circle.
            double maxStep = tolerance >= radius ? Math.PI / 2 : 2 * Math.Acos(1 - (tolerance / radius));
            // The 1e-12 keeps an exact ratio such as 4.0000000001 from rounding up to one extra
            // chord.
            int chords = Math.Max(1, (int)Math.Ceiling((swept / Math.Min(maxStep, Math.PI / 2)) - 1e-12));
            double step = sweepRadians / chords;
            for (int i = 0; i <= chords; i++)
            {
                points.Add(PointAt(center, radius, startRadians + (step * i)));
            }
        }
        else
        {
            // Circumscribed angle that puts the chord midpoints exactly on the curve: at most
            // 90° spans, at least one span.
            double maxStep = 2 * Math.Acos(radius / (radius + tolerance));
            int spans = Math.Max(1, (int)Math.Ceiling((swept / Math.Min(maxStep, Math.PI / 2)) - 1e-12));
            double step = sweepRadians / spans;
            // Vertices at r / cos(s/2) put each chord's midpoint on the circle. For example, s =
            // 90° with r = 10 gives vertices at about 14.14.
            double circumscribed = radius / Math.Cos(Math.Abs(step) / 2);
            // The two ends stay on the true curve so that neighbouring segments join exactly; the
            // middle vertices sit on the circumscribed radius.
            points.Add(PointAt(center, radius, startRadians));
            for (int i = 0; i < spans; i++)
            {
                points.Add(PointAt(center, circumscribed, startRadians + (step * (i + 0.5))));
            }

            points.Add(PointAt(center, radius, startRadians + sweepRadians));
        }

        return points;
    }

    /// <summary>
    /// A full circle as counter-clockwise points. The first point lies on the positive x-axis
    /// from the center.
    /// </summary>
    public static IReadOnlyList<Point2D> Circle(Point2D center, double radius, double tolerance, ArcApproximation side)
    {
        if (!(radius > 0) || !double.IsFinite(radius))
        {
            throw new ArgumentOutOfRangeException(nameof(radius), L.T("Poloměr musí být kladný."));
        }

        if (!(tolerance > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance), L.T("Tolerance musí být kladná."));
        }

        double maxStep = side == ArcApproximation.Inside
            ? tolerance >= radius ? Math.PI / 2 : 2 * Math.Acos(1 - (tolerance / radius))
            : 2 * Math.Acos(radius / (radius + tolerance));
        // Full circles use at most 45° steps and never fewer than 8 vertices, which is stricter
        // than the 90° used for arcs.
        int count = Math.Max(8, (int)Math.Ceiling((2 * Math.PI / Math.Min(maxStep, Math.PI / 4)) - 1e-12));
        double step = 2 * Math.PI / count;
        // The vertex radius: r for Inside, and r / cos(step/2) for
        // Outside.
        double vertexRadius = side == ArcApproximation.Inside ? radius : radius / Math.Cos(step / 2);

        List<Point2D> points = new List<Point2D>(count);
        for (int i = 0; i < count; i++)
        {
            points.Add(PointAt(center, vertexRadius, step * i));
        }

        return points;
    }

    /// <summary>
    /// Which side of an arc may deviate, from the swept direction and the material side: a
    /// clockwise arc puts the material on the outside of the curve, so approximation shallower
    /// than the curve is the conservative side there (over-block).
    /// </summary>
    public static ArcApproximation ConservativeSide(double sweepRadians, bool materialOnLeft)
    {
        // Counter-clockwise travel with the material on the left means the material is inside the
        // curve, so the outside approximation over-blocks. The other two combinations flip this to
        // Inside.
        return sweepRadians > 0 != materialOnLeft ? ArcApproximation.Inside : ArcApproximation.Outside;
    }

    // Sine and cosine computed together (§7.2).
    [SuppressMessage("Minor Code Smell", "S2325:Methods and properties that don't access instance", Justification = "Private helper of the flattening surface; no state to read by design.")]
    private static Point2D PointAt(Point2D c, double r, double angle)
    {
        (double sin, double cos) = Math.SinCos(angle);
        return new Point2D(c.X + (r * cos), c.Y + (r * sin));
    }
}
