namespace PelmeTix.Geometry;

/// <summary>
/// Zrcadlení v plánovací ploše. Vyjadřuje se jako <c>[Flags]</c>, protože obě osy lze kombinovat
/// a zrcadlení se skládá s rotací.
/// </summary>
[Flags]
public enum MirrorMode
{
    /// <summary>
    /// Horizontal | Vertical together equal a 180 degree rotation, so ReversesOrientation is false
    /// for that combination.
    /// </summary>
    None = 0,

    /// <summary>Zrcadlení osy X.</summary>
    Horizontal = 1 << 0,

    /// <summary>Zrcadlení osy Y.</summary>
    Vertical = 1 << 1
}
