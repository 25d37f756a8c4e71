using System.Collections.Immutable;
using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>
/// The periphery along which parts accumulate, plus — for the two horizontal
/// variants — the vertical direction in which each successive fast-nesting row
/// starts.  The optimizer's geometric transform relates Left/Bottom and
/// Right/Top to one another by mirroring, but those mirror images are not the
/// same nesting pattern and must never be treated as interchangeable when the
/// primary gravity is horizontal.
/// </summary>
public enum NestingGravity
{
    /// <summary>Rows accumulate leftward and the first part in each row starts at the left.</summary>
    Left,

    /// <summary>Columns accumulate upward and the first part in each column starts at the bottom.</summary>
    Bottom,

    /// <summary>Rows accumulate rightward and the first part in each row starts at the right.</summary>
    Right,

    /// <summary>Columns accumulate downward and the first part in each column starts at the top.</summary>
    Top,
}

/// <summary>
/// Geometry-aware queries for <see cref="NestingGravity"/>.
/// </summary>
public static class NestingGravityExtensions
{
    /// <summary>True for gravities along which a lane (row) extends horizontally (Left, Right).</summary>
    public static bool IsHorizontal(this NestingGravity gravity) =>
        gravity is NestingGravity.Left or NestingGravity.Right;

    /// <summary>True when the first lane starts on the far side of the sheet (Right, Top).</summary>
    public static bool IsReversed(this NestingGravity gravity) =>
        gravity is NestingGravity.Right or NestingGravity.Top;

    /// <summary>
    /// The equivalent gravity along the same lane axis whose first lane starts
    /// on the near side of the sheet (primary front).
    /// </summary>
    public static NestingGravity Canonical(this NestingGravity gravity) =>
        gravity.IsHorizontal() ? NestingGravity.Left : NestingGravity.Bottom;

    /// <summary>
    /// Settings sharing this gravity's lane axis but with the other
    /// perpendicular gravity and the same first-lane mirroring — the "mirror
    /// layout" column of the Nesting Pattern Chart.
    /// </summary>
    public static NestingSettings WithPerpendicularGravity(this NestingSettings settings)
    {
        // The returned settings keep every field except Gravity and StartAtFarSide, which are
        // rebuilt from the current mirror axes.
        ArgumentNullException.ThrowIfNull(settings);
        var mirror = NestingFrame.AxesFor(settings);
        // Example: Right gravity with a far start gives X|Y, so mirrorX and mirrorY are both true.
        var mirrorX = (mirror & MirrorMode.Horizontal) != 0;
        var mirrorY = (mirror & MirrorMode.Vertical) != 0;

        // Lane advance = run direction rotated 90° in the visual plane.
        if (!settings.Gravity.IsHorizontal())
        {
            // Vertical primary: rows stay vertical; the direction (and with it
            // the lane mirroring) moves to the horizontal axis.
            return settings with
            {
                Gravity = mirrorX ? NestingGravity.Right : NestingGravity.Left,
                StartAtFarSide = mirrorY,
            };
        }

        // Horizontal primary: the lane direction moves to the vertical axis. Example: Right with a
        // far start (X|Y) becomes Top with StartAtFarSide true, and the X mirror is carried by the
        // far-start flag.
        return settings with
        {
            Gravity = mirrorY ? NestingGravity.Top : NestingGravity.Bottom,
            StartAtFarSide = mirrorX,
        };
    }
}
