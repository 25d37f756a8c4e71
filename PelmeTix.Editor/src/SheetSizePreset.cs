namespace PelmeTix.Editor;

/// <summary>A sheet size preset in millimetres (width × height).</summary>
public sealed record SheetSizePreset(double WidthMm, double HeightMm);
