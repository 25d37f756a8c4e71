namespace PelmeTix.Domain;

/// <summary>
/// Edge of the sheet that placed parts are packed against.
/// </summary>
public enum NestingGravity
{
   Left,   // Parts placed against left edge (default)
   Bottom, // Parts placed against bottom edge
   Right,  // Parts placed against right edge
   Top,    // Parts placed against top edge
}
