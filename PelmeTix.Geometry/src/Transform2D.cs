/*
 * Maps points by mirroring first, then rotating about the origin, then adding a long offset. Both
 * Apply overloads use this order, and both read the angle through NormalizedAngle. Right angles
 * use exact coordinate swaps, so integer points are not rounded.
 */
using PelmeTix.Localization;

namespace PelmeTix.Geometry;

/// <summary>Rotace a zrcadlení spolu s posunem v Long koordinátách mřížky.</summary>
public readonly record struct Transform2D(double AngleDegrees, MirrorMode Mirror = MirrorMode.None, long OffsetX = 0, long OffsetY = 0)
{
    /// <summary>
    /// The default value has angle 0, no mirror and zero offsets.
    /// </summary>
    public static Transform2D Identity => default;

    public static Transform2D Rotation(double angleDegrees) => new(angleDegrees, MirrorMode.None, 0, 0);
        
    public static Transform2D Translation(long dx, long dy) => new(0, MirrorMode.None, dx, dy);

    public double NormalizedAngle
    {
        get
        {
            // A NaN or infinite angle would survive % as NaN, so it is rejected here.
            if (!double.IsFinite(AngleDegrees))
                throw new GeometryException(L.T("Úhel rotace není konečné číslo: {0}.", AngleDegrees));
            var angle = AngleDegrees % 360.0;
            // For example, -90 becomes 270, and -1e-15 + 360 rounds to exactly 360.0, which then
            // maps to 0.
            if (angle < 0.0) angle += 360.0;
            return angle == 360.0 ? 0.0 : angle;
        }
    }

    /// <summary>
    /// Mirroring both axes is a 180° rotation, so only a single-axis mirror flips orientation.
    /// </summary>
    public bool ReversesOrientation => Mirror is MirrorMode.Horizontal or MirrorMode.Vertical;

    public Point2L Apply(Point2L p)
    {
        var x = p.X;
        var y = p.Y;
        if ((Mirror & MirrorMode.Horizontal) != 0) x = -x;
        if ((Mirror & MirrorMode.Vertical) != 0) y = -y;

        long rx, ry;
        var angle = NormalizedAngle;
        // At 90 degrees, (3,1) becomes (-1,3), a counterclockwise turn.
        if (angle == 0) { rx = x; ry = y; }
        else if (angle == 90) { rx = -y; ry = x; }
        else if (angle == 180) { rx = -x; ry = -y; }
        else if (angle == 270) { rx = y; ry = -x; }
        else
        {
            // Other angles are computed in double and rounded back to the grid.
            var (sin, cos) = Math.SinCos(angle * (Math.PI / 180.0));
            var rotated = new Point2D(x * cos - y * sin, x * sin + y * cos).Round();
            rx = rotated.X;
            ry = rotated.Y;
        }
        return new Point2L(rx + OffsetX, ry + OffsetY);
    }

    /// <summary>Fyzická transformace dvojitě přesného bodu v milimetrách.</summary>
    public Point2D Apply(Point2D p)
    {
        var x = p.X;
        var y = p.Y;
        if ((Mirror & MirrorMode.Horizontal) != 0) x = -x;
        if ((Mirror & MirrorMode.Vertical) != 0) y = -y;

        double rx, ry;
        var angle = NormalizedAngle;
        if (angle == 0) { rx = x; ry = y; }
        else if (angle == 90) { rx = -y; ry = x; }
        else if (angle == 180) { rx = -x; ry = -y; }
        else if (angle == 270) { rx = y; ry = -x; }
        else
        {
            var (sin, cos) = Math.SinCos(angle * (Math.PI / 180.0));
            rx = x * cos - y * sin;
            ry = x * sin + y * cos;
        }
        // The long offsets are added unchanged to the double coordinates.
        return new Point2D(rx + OffsetX, ry + OffsetY);
    }

    /// <summary>
    /// Replaces the offset rather than adding to it: an offset of (5,0) with WithOffset(2,3)
    /// becomes (2,3).
    /// </summary>
    public Transform2D WithOffset(long dx, long dy) => this with { OffsetX = dx, OffsetY = dy };
}
