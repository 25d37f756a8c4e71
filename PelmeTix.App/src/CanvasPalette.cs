using System.Windows.Media;

namespace PelmeTix.App;

/// <summary>Brushes of the drawing canvases (nesting and drawing) for the dark and the light theme; colours follow <see cref="Theme"/>.</summary>
public sealed class CanvasPalette
{
    public required bool IsDark { get; init; }
    public required Brush Background { get; init; }
    public required Brush Text { get; init; }
    public required Brush Muted { get; init; }
    public required Brush Selection { get; init; }
    public required Brush Dimension { get; init; }
    public required Brush Marking { get; init; }
    public required Brush Remnant { get; init; }
    public required Brush Spacing { get; init; }
    public required Brush Collision { get; init; }
    public required Brush CollisionStroke { get; init; }
    public required Brush Outside { get; init; }
    public required Brush LockedFill { get; init; }
    public required Brush LockedStroke { get; init; }
    public required Brush RubberBandWindow { get; init; }
    public required Brush RubberBandCrossing { get; init; }

    public static CanvasPalette Dark { get; } = new()
    {
        IsDark = true,
        Background = B(0xFF, 0x0B, 0x11, 0x1E),
        Text = B(0xFF, 0xE8, 0xED, 0xF4),
        Muted = B(0xFF, 0x93, 0xA0, 0xB4),
        Selection = B(0xFF, 0x3B, 0x8E, 0xEA),
        Dimension = B(0xFF, 0x93, 0xA0, 0xB4),
        Marking = B(0xFF, 0xF5, 0x9E, 0x0B),
        Remnant = B(0xFF, 0xFF, 0x6B, 0x6B),
        Spacing = B(0xFF, 0xF5, 0x9E, 0x0B),
        Collision = B(0x99, 0xEF, 0x44, 0x44),
        CollisionStroke = B(0xFF, 0xEF, 0x44, 0x44),
        Outside = B(0x66, 0xEF, 0x44, 0x44),
        LockedFill = B(0x80, 0x64, 0x74, 0x8B),
        LockedStroke = B(0xFF, 0x93, 0xA0, 0xB4),
        RubberBandWindow = B(0x33, 0x1F, 0x7A, 0xE0),
        RubberBandCrossing = B(0x33, 0x22, 0xC5, 0x5E),
    };

    public static CanvasPalette Light { get; } = new()
    {
        IsDark = false,
        Background = B(0xFF, 0xF1, 0xF4, 0xF8),
        Text = B(0xFF, 0x0F, 0x17, 0x2A),
        Muted = B(0xFF, 0x64, 0x74, 0x8B),
        Selection = B(0xFF, 0x1F, 0x7A, 0xE0),
        Dimension = B(0xFF, 0x64, 0x74, 0x8B),
        Marking = B(0xFF, 0xC2, 0x7A, 0x08),
        Remnant = B(0xFF, 0xDC, 0x26, 0x26),
        Spacing = B(0xFF, 0xF5, 0x9E, 0x0B),
        Collision = B(0x80, 0xEF, 0x44, 0x44),
        CollisionStroke = B(0xFF, 0xDC, 0x26, 0x26),
        Outside = B(0x55, 0xEF, 0x44, 0x44),
        LockedFill = B(0x66, 0x94, 0xA3, 0xB8),
        LockedStroke = B(0xFF, 0x64, 0x74, 0x8B),
        RubberBandWindow = B(0x26, 0x1F, 0x7A, 0xE0),
        RubberBandCrossing = B(0x26, 0x16, 0xA3, 0x4A),
    };

    private static SolidColorBrush B(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
