/*
 * Sketch enums: dimension orientation with pinned numbers, colour mode, and the selectable tools.
 */
namespace PelmeTix.Editor.Sketching;

/// <summary>
/// Values are pinned, so reordering keeps the numbers.
/// </summary>
public enum DimensionOrientation { Auto = 0, Horizontal = 1, Vertical = 2, Aligned = 3 }

public enum ColorMode { Cut, Line, Fill }

public enum SketchTool
{
    Select, Line, Rectangle, Circle, Arc, DimensionLinear, DimensionAligned, DimensionRadius, DimensionDiameter, Text, Polygon, Fillet, Chamfer, Trim, Slot, Ellipse, Star, Extend, Measure, SmartDimension, Relate, TrimCorner, Split, Stretch,
    DimensionOrdinate, Perforation,
}
