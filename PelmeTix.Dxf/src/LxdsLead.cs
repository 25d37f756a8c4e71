namespace PelmeTix.Dxf;

/// <summary>
/// A lead-in/lead-out on a shape: its position, its length in mm, and whether it is free.
/// </summary>
public readonly record struct LxdsLead(double Position, double LengthMm, bool Free);
