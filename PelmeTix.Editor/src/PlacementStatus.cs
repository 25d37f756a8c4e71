namespace PelmeTix.Editor;

/// <summary>Validez de una colocación.</summary>
public enum PlacementStatus
{
    /// <summary>
    /// Ok is the only state that marks a valid placement.
    /// </summary>
    Ok,
    Collision,
    SpacingViolation,
    OutsideSheet,
}
