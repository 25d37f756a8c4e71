namespace PelmeTix.Geometry;

/// <summary>Shoda pohybu měřeného tvaru v dvojitě přesném souřadnicovém systému.</summary>
public readonly record struct Similarity2D(
    double AngleDegrees,
    MirrorMode Mirror,
    double Scale,
    double OffsetX,
    double OffsetY)
{
    /// <summary>Identita bez rotace, zrcadlení, škálování a posunu.</summary>
    public static Similarity2D Identity => new(0.0, MirrorMode.None, 1.0, 0.0, 0.0);

    /// <summary>Převede integer-space layout tvaru na přesnou mapu body v milimetrech.</summary>
    public static Similarity2D FromPlacement(double angleDegrees, MirrorMode mirror, double offsetXMm, double offsetYMm)
        => new(angleDegrees, mirror, 1.0, offsetXMm, offsetYMm);

    /// <summary>True, pokud mapa obrací orientaci vstupu.</summary>
    public bool ReversesOrientation => Mirror is MirrorMode.Horizontal or MirrorMode.Vertical;

    /// <summary>Aplikuje shodu bez finální integer quantisation.</summary>
    public Point2D Apply(Point2D p)
    {
        var x = p.X;
        var y = p.Y;
        // Mirroring happens before scaling and rotation, so a mirror always flips the shape's own
        // axes, not the sheet's.
        if ((Mirror & MirrorMode.Horizontal) != 0) x = -x;
        if ((Mirror & MirrorMode.Vertical) != 0) y = -y;
        x *= Scale;
        y *= Scale;

        // C# % keeps the dividend's sign, so -90 gives -90 here and then 270.
        var angle = AngleDegrees % 360.0;
        if (angle < 0) angle += 360.0;
        double rx, ry;
        // Exact quarter turns skip sine and cosine so the results carry no rounding error, e.g. 90
        // maps (1,0) to exactly (0,1).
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
        // Offset is added last and is not scaled or rotated.
        return new Point2D(rx + OffsetX, ry + OffsetY);
    }
}
