using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Nézet-transzformáció: világkoordináta (mm) ↔ képernyő (dp). Tiszta számítás, platformfüggetlen —
/// a képernyőméretet a hívó adja át.
///
/// A képernyőn Y lefelé nő, a világban felfelé. A nézet 90°-kal elforgatható (<see cref="Quarter"/>);
/// ekkor a világpont előbb nézet-koordinátákba forog, és azokra vonatkozik a pan/zoom.
/// </summary>
public sealed class ViewTransform
{
    /// <summary>
    /// Every setter of Scale goes through a clamp to MinScale..MaxScale, so Scale stays positive
    /// and the divisions by it are always defined.
    /// </summary>
    public double Scale { get; private set; } = 0.25; // mm → dp (képernyő)
    public double OriginX { get; private set; } = 0;  // a képernyő bal széle (nézet-koordináta, mm)
    public double OriginY { get; private set; } = 1500; // a képernyő felső széle (nézet-koordináta, mm)

    /// <summary>Negyedfordulatos forgatás: 0 = nincs, bármely más érték = 90°-kal elforgatott nézet.</summary>
    public int Quarter { get; set; }

    private bool Rotated => Quarter != 0;

    /// <summary>
    /// A nézet állapota (<c>Scale, OriginX, OriginY</c> sorrendben) — mentéshez és visszaállításhoz.
    /// </summary>
    public (double Scale, double OriginX, double OriginY) State => (Scale, OriginX, OriginY);

    public const double MinScale = 0.0001;
    public const double MaxScale = 10000;

    /// <summary>
    /// Állapot-visszaállítás; a skála a megengedett tartományba szorítva.
    /// </summary>
    public void Restore((double Scale, double OriginX, double OriginY) s)
    {
        Scale = Math.Clamp(s.Scale, MinScale, MaxScale);
        OriginX = s.OriginX;
        OriginY = s.OriginY;
    }

    private (double u, double v) ToView(double x, double y)
    {
        // Rotated view coordinates are (u, v) = (−y, x). FromView is the exact inverse, so a round
        // trip gives back the same point.
        if (!Rotated) return (x, y);
        // Forgatva: (x, y) → (−y, x).
        return (-y, x);
    }

    private Point2D FromView(double u, double v)
    {
        if (!Rotated) return new Point2D(u, v);
        return new Point2D(v, -u);
    }

    /// <summary>Világ (mm) → képernyő (dp, a képernyő bal-felső sarkától).</summary>
    public Point2D WorldToScreen(Point2D w)
    {
        var v = ToView(w.X, w.Y);
        // The screen Y axis points down and world Y points up, hence OriginY minus v.
        return new Point2D((v.u - OriginX) * Scale, (OriginY - v.v) * Scale);
    }

    /// <summary>Képernyő (dp) → világ (mm).</summary>
    public Point2D ScreenToWorld(Point2D s)
        => FromView(OriginX + s.X / Scale, OriginY - s.Y / Scale);

    /// <summary>Képernyőhossz (dp) → világhossz (mm).</summary>
    public double ScreenToWorldLength(double pixels) => pixels / Scale;

    /// <summary>Képernyő-eltolás → világ-eltolás (a forgatást figyelembe véve).</summary>
    public (double dx, double dy) ScreenDeltaToWorld(double dxPixels, double dyPixels)
        => Rotated
            ? (-dyPixels / Scale, -dxPixels / Scale)
            : (dxPixels / Scale, -dyPixels / Scale);

    /// <summary>
    /// Világ → képernyő lineáris leképezés mátrixa, (M11, M12, M21, M22, OffsetX, OffsetY) sorrendben.
    /// </summary>
    public (double a, double b, double c, double d, double offsetX, double offsetY) WorldMatrix
    {
        get
        {
            // Unrotated, d = −Scale flips the Y axis, giving the same result as WorldToScreen.
            if (!Rotated)
                return (Scale, 0, 0, -Scale, -OriginX * Scale, OriginY * Scale);
            // Forgatva: sx = −Scale·y − OriginX·Scale, sy = −Scale·x + OriginY·Scale.
            return (0, -Scale, -Scale, 0, -OriginX * Scale, OriginY * Scale);
        }
    }

    /// <summary>Eltolás képernyő-pixelben (dxPixels jobbra, dyPixels lefelé).</summary>
    public void Pan(double dxPixels, double dyPixels)
    {
        OriginX -= dxPixels / Scale;
        // Dragging down moves the content down, so the top edge moves up in the world, where Y
        // grows upward.
        OriginY += dyPixels / Scale;
    }

    /// <summary>
    /// Nagyítás a kurzor körül: a kurzor alatti világpont helyben marad.
    /// </summary>
    public void ZoomAt(Point2D screenPoint, double factor)
    {
        // A zero, negative or NaN factor leaves the view unchanged.
        if (!(factor > 0)) return;
        Point2D worldUnderCursor = ScreenToWorld(screenPoint);
        // A kurzor alatti pont nézet-koordinátái rögzítve maradnak.
        var v = ToView(worldUnderCursor.X, worldUnderCursor.Y);
        // The world point is taken before the scale changes, and the origin is then solved so that
        // this point maps back to screenPoint at the new scale. If the clamp limits the scale, the
        // point still stays under the cursor.
        Scale = Math.Clamp(Scale * factor, MinScale, MaxScale);
        OriginX = v.u - screenPoint.X / Scale;
        OriginY = v.v + screenPoint.Y / Scale;
    }

    /// <summary>A megadott világ-téglalap a képernyőre illesztve, középre, szegéllyel.</summary>
    public void Fit(double minX, double minY, double maxX, double maxY,
        double viewWidth, double viewHeight, double paddingPixels = 24)
    {
        // If the view is not larger than the padding, the state is left as it was, rather than
        // producing a zero or negative scale.
        if (viewWidth <= 2 * paddingPixels || viewHeight <= 2 * paddingPixels) return;
        // A befoglaló téglalap nézet-koordinátákban (a forgatás után).
        var tl = ToView(minX, minY);
        // After rotation the corners may swap, so min and max are taken again in view coordinates.
        var br = ToView(maxX, maxY);
        double viewMinX = Math.Min(tl.u, br.u), viewMaxX = Math.Max(tl.u, br.u);
        double viewMinY = Math.Min(tl.v, br.v), viewMaxY = Math.Max(tl.v, br.v);
        // The 1e-6 floor keeps a degenerate rectangle (a single point or a line) from dividing by
        // zero. It then zooms until the clamp reaches MaxScale.
        double wWorld = Math.Max(1e-6, viewMaxX - viewMinX), hWorld = Math.Max(1e-6, viewMaxY - viewMinY);
        // The smaller of the two ratios makes the whole rectangle fit. Example: for a 3000×1500 mm
        // sheet in a 1000×600 dp view, min(952/3000, 552/1500) ≈ 0.317.
        Scale = Math.Clamp(Math.Min((viewWidth - 2 * paddingPixels) / wWorld, (viewHeight - 2 * paddingPixels) / hWorld), MinScale, MaxScale);
        // A befoglaló közepe a képernyő közepére kerül.
        double centerX = (viewMinX + viewMaxX) / 2, centerY = (viewMinY + viewMaxY) / 2;
        OriginX = centerX - viewWidth / 2 / Scale;
        OriginY = centerY + viewHeight / 2 / Scale;
    }

    /// <summary>A képernyőn látható világ-téglalap (minX, minY, maxX, maxY).</summary>
    public (double minX, double minY, double maxX, double maxY) VisibleWorld(double viewWidth, double viewHeight)
    {
        double worldLeft = OriginX, worldRight = OriginX + viewWidth / Scale;
        double worldBottom = OriginY - viewHeight / Scale, worldTop = OriginY;
        if (!Rotated)
            return (worldLeft, worldBottom, worldRight, worldTop);
        // Forgatva a nézet-téglalap visszaforgatva: x = v, y = −u.
        double vL = worldBottom, vR = worldTop, vT = -worldLeft, vB = -worldRight;
        return (vL, vB, vR, vT);
    }

    /// <summary>Rácslépés: a preferált lépésből 2-es / 2,5-ös szorzókkal nő, amíg a képernyőn legalább <paramref name="minPixels"/>.</summary>
    public double GridStep(double preferredMm, double minPixels = 12)
    {
        double step = preferredMm > 0 ? preferredMm : 10;
        while (step * Scale < minPixels) step *= step.ToString(System.Globalization.CultureInfo.InvariantCulture).StartsWith('2') ? 2.5 : 2;
        return step;
    }
}
