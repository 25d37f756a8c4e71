using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Annotation text on the sketch plane, anchored at <see cref="Position"/> with its baseline at
/// that point. It is profile geometry: it is hit-tested, contributes to the bounds, and moves
/// with drags like any other primitive.
///
/// <para><see cref="Height"/> is the text height in world units.
/// <see cref="RotationDegrees"/> is counter-clockwise in the sketch plane.</para>
///
/// <para><see cref="Font"/> selects a font family by name. Null or blank renders the built-in
/// <see cref="StrokeFont"/>; a non-blank family is outlined by <see cref="SketchFonts"/>.
/// <see cref="Bold"/>/<see cref="Italic"/>/<see cref="Spacing"/> style those outlines.</para>
///
/// <para><see cref="Weld"/> is carried with the text and defaults to <c>true</c>; it does not
/// change how the text is measured, hit-tested or bounded here.</para>
/// </summary>
public sealed record SketchText(
    Point2D Position, double Height, string Text, double RotationDegrees = 0)
    : SketchEntity
{
    public string Font { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public double Spacing { get; init; }
    public bool Weld { get; init; } = true;

    public bool IsOutlineFont => !string.IsNullOrWhiteSpace(Font);

    /// <summary>
    /// Outline width is used only when the font yields at least one path; an unknown family or
    /// empty text falls back to the stroke-font measure, so the width stays defined.
    /// </summary>
    public double Width => IsOutlineFont
        ? SketchFonts.Paths(this) is { Count: > 0 } ? SketchFonts.LocalWidth(this) : StrokeFont.MeasureWidth(Text, Height)
        : StrokeFont.MeasureWidth(Text, Height);

    public override double DistanceTo(Point2D p)
    {
        // Outline hit-testing uses the axis-aligned box of the glyph paths, not the glyph shapes,
        // so a click inside a letter's counter or between letters returns zero.
        if (IsOutlineFont && SketchFonts.Paths(this) is { Count: > 0 } paths)
        {
            // Seeded inverted so the first path sets the box; with at least one path the box is
            // always valid.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var path in paths)
                path.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
            double dx = Math.Max(0, Math.Max(minX - p.X, p.X - maxX));
            double dy = Math.Max(0, Math.Max(minY - p.Y, p.Y - maxY));
            return Math.Sqrt(dx * dx + dy * dy);
        }
        return StrokeDistance(p);
    }

    private double StrokeDistance(Point2D p)
    {
        // Rotating the offset by the negative angle puts it in text-local axes, where the text
        // occupies u in [0, Width] and v in [0, Height] above the baseline.
        double a = -RotationDegrees * Math.PI / 180.0;
        Point2D rel = p - Position;
        double u = rel.X * Math.Cos(a) - rel.Y * Math.Sin(a);
        double v = rel.X * Math.Sin(a) + rel.Y * Math.Cos(a);
        // Zero inside the span, else the overshoot past either end; e.g. u = -2 with Width 10
        // gives 2, u = 13 gives 3.
        double du = Math.Max(0, Math.Max(-u, u - Width));
        double dv = Math.Max(0, Math.Max(-v, v - Height));
        return Math.Sqrt(du * du + dv * dv);
    }

    public override SketchEntity Moved(Point2D delta) => this with { Position = Position + delta };

    public override void ExtendBounds(
        ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        // Same fallback rule as Width and DistanceTo, so bounds, picking and measuring agree on
        // which font is drawn.
        if (IsOutlineFont && SketchFonts.Paths(this) is { Count: > 0 } paths)
        {
            foreach (var path in paths)
                path.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
            return;
        }

        StrokeBounds(ref minX, ref minY, ref maxX, ref maxY);
    }

    private void StrokeBounds(ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        double a = RotationDegrees * Math.PI / 180.0;
        // The four corners of the rotated text box; their extremes bound the box for any rotation.
        foreach ((double u, double v) in new[] { (0.0, 0.0), (Width, 0.0), (0.0, Height), (Width, Height) })
        {
            Extend(new Point2D(
                Position.X + u * Math.Cos(a) - v * Math.Sin(a),
                Position.Y + u * Math.Sin(a) + v * Math.Cos(a)),
                ref minX, ref minY, ref maxX, ref maxY);
        }
    }
}
