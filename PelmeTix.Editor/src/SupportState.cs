namespace PelmeTix.Editor;

/// <summary>Expectativa de que la pieza caiga a través de la chapa.</summary>
public enum SupportState
{
    /// <summary>
    /// Ordered from resting on the sheet to falling through it.
    /// </summary>
    Stable,
    Tips,
    FallsThrough,
}
