/*
 * Holds icon outlines as string constants in vector path markup, keyed by tool or view name.
 * Uppercase commands take absolute coordinates and lowercase ones take coordinates relative to the
 * previous point. Each M starts a new subpath, so one string can carry several separate shapes.
 */
namespace PelmeTix.App;

internal static class SketchIcons
{
    /// <summary>
    /// The trailing z closes the figure back to its start point, so the last edge needs no
    /// coordinate of its own.
    /// </summary>
    public const string Select = "M6 3l12 9-5.5 1 3 6.5-2.5 1.2-3-6.6L6 17.5z";
    /// <summary>
    /// Coordinate pairs that follow M with no new command are implicit line-tos, so "M6 18 18 6"
    /// draws one segment; the two h/v runs then trace closed squares at its ends.
    /// </summary>
    public const string Line       = "M6 18 18 6M3.5 16.5h5v5h-5zM15.5 2.5h5v5h-5z";
    public const string Primitives = "M12 3l8 4.5v9L12 21l-8-4.5v-9L12 3zM4 7.5l8 4.5 8-4.5M12 12v9";
    public const string Extrude    = "M4 15l8 4 8-4M4 15l8-4 8 4M12 11V3M9 6l3-3 3 3";
    /// <summary>
    /// Arc arguments are rx ry rotation large-arc sweep x y; "a6 6 0 0 1 6-6" turns the corner with
    /// radius 6.
    /// </summary>
    public const string EdgeRound   = "M4 20V10a6 6 0 0 1 6-6h10M4 20h16V4";
    public const string EdgeChamfer = "M4 20V9l5-5h11M4 20h16V4";
    public const string Shell      = "M3 8l9-4 9 4v9l-9 4-9-4zM7 10l5 2 5-2v6l-5 2-5-2z";
    public const string MoveBody   = "M12 2v20M2 12h20M12 2l-3 3M12 2l3 3M12 22l-3-3M12 22l3-3M2 12l3-3M2 12l3 3M22 12l-3-3M22 12l-3 3";
    public const string FaceSketch = "M3 17l9 4 9-4-9-4zM12 13l6-9 2 1-6 9";
    public const string Flange     = "M4 20h10l6-6V4";
    public const string Hem        = "M4 20h12a4 4 0 0 0 0-8H8";
    public const string Offset3D    = "M4 4h16v16H4zM8 8h8v8H8z";
    public const string Tape       = "M3 17h18M3 13h18M6 13v4M10 13v2M14 13v4M18 13v2M3 7h18";
    public const string SplitBody  = "M3 5h8v14H3zM13 5h8v14h-8zM12 2v20";
    public const string View3D = "M12 3l8 4.5v9L12 21l-8-4.5v-9zM12 12l8-4.5M12 12v9M12 12L4 7.5";
    /// <summary>
    /// 9.3 and 14.7 split the 4 to 20 span into thirds (4 + 16/3 ≈ 9.33, 4 + 32/3 ≈ 14.67), giving
    /// a three-by-three grid.
    /// </summary>
    public const string Grid          = "M4 4h16v16H4zM4 9.3h16M4 14.7h16M9.3 4v16M14.7 4v16";
    public const string GridSnap      = "M3 3h18v18H3zM3 12h18M12 3v18M10 12a2 2 0 1 0 4 0a2 2 0 1 0-4 0";
    public const string ObjectSnap    = "M5 3v9a7 7 0 0 0 14 0V3h-4v9a3 3 0 0 1-6 0V3z";
    public const string Lock = "M6 11h12v9H6zM8 11V8a4 4 0 0 1 8 0v3";
    public const string Unlock = "M6 11h12v9H6zM8 11V8a4 4 0 0 1 7.5-2";
    public const string EyeOff = "M3 3l18 18M10.6 6.1A9.6 9.6 0 0 1 12 6c6 0 9 6 9 6a15 15 0 0 1-2.8 3.5M6.4 7.7C4.2 9.3 3 12 3 12s3 6 9 6a9 9 0 0 0 3.4-.7";
    public const string Perforation = "M3 21l4-4M10 14l4-4M17 7l4-4";
    public const string Rectangle  = "M4 6h16v12H4z";
    /// <summary>
    /// The circle is written as two half-arcs because an arc that ends where it starts draws
    /// nothing; from (12,4) the first arc goes down 16 to (12,20) and the second comes back up 16.
    /// </summary>
    public const string Circle     = "M12 4a8 8 0 1 1 0 16a8 8 0 1 1 0-16zM11 12h2M12 11v2";
    public const string Arc        = "M4 18a8 8 0 0 1 16 0M2.5 16.5h3v3h-3zM18.5 16.5h3v3h-3z";
    public const string Polygon    = "M12 3l7.8 4.5v9L12 21l-7.8-4.5v-9z";
    public const string Slot       = "M8 8h8a4 4 0 0 1 0 8H8a4 4 0 0 1 0-8z";
    public const string Ellipse    = "M12 6c5 0 9 2.7 9 6s-4 6-9 6-9-2.7-9-6 4-6 9-6z";
    public const string Star       = "M12 3l2.6 5.6 6.1.7-4.5 4.2 1.2 6L12 16.6 6.6 19.5l1.2-6L3.3 9.3l6.1-.7z";
    public const string Text       = "M5 7V4h14v3M12 4v16M9 20h6";
    public const string Fillet     = "M5 20v-7a8 8 0 0 1 8-8h7";
    public const string Chamfer    = "M5 20v-9l6-6h9";
    public const string Trim       = "M6 3.5a2.5 2.5 0 1 1 0 5a2.5 2.5 0 1 1 0-5zM6 15.5a2.5 2.5 0 1 1 0 5a2.5 2.5 0 1 1 0-5zM8.2 7.4 20 16M8.2 16.6 20 8";
    public const string TrimCorner = "M4 8h10v12M17.5 8H20M14 4.5V3";
    public const string Extend     = "M3 12h11M11 9l3 3-3 3M19 4v16";
    public const string Split      = "M3 12h6M15 12h6M10 17l4-10";
    public const string Stretch    = "M3 8h7v8H3zM13 12h8M18 9l3 3-3 3";
    public const string Move       = "M12 3v18M3 12h18M9 6l3-3 3 3M9 18l3 3 3-3M6 9l-3 3 3 3M18 9l3 3-3 3";
    public const string Scale      = "M4 12h8v8H4zM12 12l8-8M14 4h6v6";
    public const string Array      = "M4 4h5v5H4zM15 4h5v5h-5zM4 15h5v5H4zM15 15h5v5h-5z";
    public const string Offset     = "M8 8h8v8H8zM4 4h16v16H4z";
    public const string Wand       = "M4 20L15 9M13 7l4 4M18 3v4M16 5h4M8 3v2M7 4h2M20 12v2M19 13h2";
    public const string Boolean    = "M9 6a6 6 0 1 1 0 12a6 6 0 1 1 0-12zM15 6a6 6 0 1 1 0 12a6 6 0 1 1 0-12z";
    public const string Align      = "M4 3v18M8 7h12M8 12h7M8 17h10";
    /// <summary>
    /// "a2 2 0 1 0 0.1 0" ends 0.1 away from its start, which closes nearly a whole circle in a
    /// single arc.
    /// </summary>
    public const string RelationMarks = "M3 5h9v8H3zM6 7v4M9 7v4M6 9h3M17 17a2 2 0 1 0 0.1 0M14 20l7-7";
    public const string Relations    = "M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7l-1 1M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1-1";
    /// <summary>
    /// SmartDimension and AutoDimension share the same leading commands and differ only in their
    /// final subpath.
    /// </summary>
    public const string SmartDimension = "M4 13v7M20 13v7M4 16.5h16M7.5 14.5 4 16.5l3.5 2M16.5 14.5l3.5 2-3.5 2M8 4h8v6H8z";
    public const string AutoDimension  = "M4 13v7M20 13v7M4 16.5h16M7.5 14.5 4 16.5l3.5 2M16.5 14.5l3.5 2-3.5 2M12 3v7M8.5 6.5h7";
    public const string Ordinate    = "M4 4v16h16M8 20v-3M12 20v-3M16 20v-3M4 16h3M4 12h3M4 8h3";
    public const string Measure     = "M3 16 16 3l5 5L8 21zM7 12l2 2M10 9l2 2M13 6l2 2";
    public const string Sun         = "M12 8a4 4 0 1 1 0 8a4 4 0 1 1 0-8zM12 2v2M12 20v2M2 12h2M20 12h2M4.9 4.9l1.4 1.4M17.7 17.7l1.4 1.4M4.9 19.1l1.4-1.4M17.7 6.3l1.4-1.4";
    /// <summary>
    /// The relative arc "a6.5 6.5 0 0 0 10.5 10.5" starts at (9.5,4) and ends at (20,14.5), which
    /// is the start point, so z closes nothing extra.
    /// </summary>
    public const string Moon        = "M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5z";
}
