namespace PelmeTix.Dxf.Sketching;

/// <summary>The attributes an outline-font supplier acts on.</summary>
public sealed record SketchFontSpec(string Family, bool Bold, bool Italic, double Height, double Spacing);
