/*
 * Draws one part's outline scaled to fit the control, or EmptyText when no part is set. OnRender
 * mirrors and rotates the part's cached outline geometry and measures the bounds of that
 * transformed shape. It fits those bounds uniformly into the control, leaving a margin and an
 * optional dimension caption. It then draws the outline, cut lines and layers through one combined
 * matrix with Y pointing up. Every property is registered with AffectsRender, so setting any of
 * them triggers a fresh OnRender.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Geometry;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Geometry = System.Windows.Media.Geometry;
using Matrix = System.Windows.Media.Matrix;
using Pen = System.Windows.Media.Pen;

namespace PelmeTix.App;

/// <summary>Náhled tvaru dílu — zmenší jej do obdélníčku (knihovna a místo ve stolu).</summary>
public sealed class PartPreview : FrameworkElement
{
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(Part), typeof(PartPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Rotation in degrees, passed to Matrix.Rotate after any mirroring has been added to the
    /// matrix.
    /// </summary>
    public static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register(nameof(Angle), typeof(double), typeof(PartPreview),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Treated as flags: Horizontal negates X and Vertical negates Y, each tested on its own, so
    /// both together flip the part through its origin.
    /// </summary>
    public static readonly DependencyProperty MirrorProperty =
        DependencyProperty.Register(nameof(Mirror), typeof(MirrorMode), typeof(PartPreview),
            new FrameworkPropertyMetadata(MirrorMode.None, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowDimensionsProperty =
        DependencyProperty.Register(nameof(ShowDimensions), typeof(bool), typeof(PartPreview),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HighlightProperty =
        DependencyProperty.Register(nameof(Highlight), typeof(bool), typeof(PartPreview),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UnitsProperty =
        DependencyProperty.Register(nameof(Units), typeof(UnitFormatter), typeof(PartPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shown only while Part is null and the text is non-empty.
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(PartPreview),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public PartPreview()
    {
    }

    public Part? Part { get => (Part?)GetValue(PartProperty); set => SetValue(PartProperty, value); }
    public double Angle { get => (double)GetValue(AngleProperty); set => SetValue(AngleProperty, value); }
    public MirrorMode Mirror { get => (MirrorMode)GetValue(MirrorProperty); set => SetValue(MirrorProperty, value); }
    public bool ShowDimensions { get => (bool)GetValue(ShowDimensionsProperty); set => SetValue(ShowDimensionsProperty, value); }
    public bool Highlight { get => (bool)GetValue(HighlightProperty); set => SetValue(HighlightProperty, value); }
    /// <summary>Jednotky pro rozměr (volitelné — bez nich se kreslí v mm).</summary>
    public UnitFormatter? Units { get => (UnitFormatter?)GetValue(UnitsProperty); set => SetValue(UnitsProperty, value); }
    public string EmptyText { get => (string)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        // Below this size nothing at all is drawn, not even the highlight frame.
        if (width <= 4 || height <= 4)
        {
            return;
        }
        // Text and layer strokes follow the inherited TextElement.Foreground, falling back to gray
        // when that value is not a brush.
        Brush foreground = GetValue(System.Windows.Documents.TextElement.ForegroundProperty) as Brush ?? Brushes.Gray;
        // The transparent fill keeps the whole area hit-testable where no shape is drawn. The
        // frame pen is supplied only when Highlight is set, and the rectangle is inset by 1 px so
        // the 2 px stroke stays inside the control.
        dc.DrawRectangle(Brushes.Transparent, Highlight
            ? new Pen(RenderCache.BrushesOf(0xFF00B4D8u).Item2, 2)
            : null,
            new Rect(1, 1, width - 2, height - 2));
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        Part? part = Part;
        if (part is null)
        {
            if (!string.IsNullOrEmpty(EmptyText))
            {
                var text = Text(EmptyText, 13, foreground, dpi);
                // The text wraps within the control less 10 px on each side, never narrower than
                // 10 px. It is centred vertically but never starts above the top edge.
                text.MaxTextWidth = Math.Max(10, width - 20);
                text.TextAlignment = TextAlignment.Center;
                dc.PushOpacity(0.7);
                dc.DrawText(text, new Point(10, Math.Max(0, (height - text.Height) / 2)));
                dc.Pop();
            }
            return;
        }

        // Mirroring is added before rotation, so the rotation acts on the already mirrored shape;
        // swapping the two steps changes the result whenever both are set.
        Matrix transform = System.Windows.Media.Matrix.Identity;
        double scaleX = (Mirror & MirrorMode.Horizontal) != 0 ? -1 : 1,
               scaleY = (Mirror & MirrorMode.Vertical) != 0 ? -1 : 1;
        if (scaleX != 1 || scaleY != 1)
        {
            transform.Scale(scaleX, scaleY);
        }
        if (Angle != 0)
        {
            transform.Rotate(Angle);
        }
        StreamGeometry outline = RenderCache.GeometryOf(part.Geometry);
        // Bounds must come from the mirrored and rotated shape, so a clone receives the transform
        // and the instance returned by RenderCache.GeometryOf stays untouched.
        var world = outline.Clone();
        world.Transform = new MatrixTransform(transform);
        Rect bounds = world.Bounds;
        // Empty or zero-extent outlines are skipped because the fit factor below would divide by
        // zero.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        // The dimensions describe the axis-aligned extent after mirroring and rotation, so a
        // rotated part reports its rotated footprint. Without Units they use up to two decimals
        // and a mm suffix in the current culture.
        FormattedText? dimension = ShowDimensions
            ? Text(Units is { } units ? $"{units.FormatValue(bounds.Width)} × {units.FormatValue(bounds.Height)} {units.Symbol}"
                : bounds.Width.ToString("0.##", CultureInfo.CurrentCulture)
                  + " × " + bounds.Height.ToString("0.##", CultureInfo.CurrentCulture) + " mm", 12, foreground, dpi)
            : null;
        // The margin is 8% of the shorter side, capped at 12 px, and the caption height plus 4 px
        // is taken from the drawing area. Example: a 200×100 control with no caption and bounds of
        // 400×100 gives margin 8 and an area of 184×84. The factor is min(0.46, 0.84) = 0.46,
        // offsetX is 8 and offsetY is 8 + (84 − 46)/2 = 27.
        double margin = Math.Min(12, Math.Min(width, height) * 0.08);
        double reserved = dimension is null ? 0 : dimension.Height + 4;
        double availableWidth = width - 2 * margin,
               availableHeight = height - 2 * margin - reserved;
        if (availableWidth <= 2 || availableHeight <= 2)
        {
            return;
        }
        double factor = Math.Min(availableWidth / bounds.Width, availableHeight / bounds.Height);
        double offsetX = margin + (availableWidth - bounds.Width * factor) / 2;
        double offsetY = margin + (availableHeight - bounds.Height * factor) / 2;

        // Shifting by −Left and −Bottom puts the largest Y of the bounds at zero. Scaling by
        // −factor then makes model Y grow upward on screen, and the last shift centres the fitted
        // box.
        Matrix mapping = transform;
        mapping.Translate(-bounds.Left, -bounds.Bottom);
        mapping.Scale(factor, -factor);
        mapping.Translate(offsetX, offsetY);

        // A second clone of the cached outline carries the full mapping for drawing.
        var geometry = outline.Clone();
        geometry.Transform = new MatrixTransform(mapping);
        var (fill, strokeBrush) = RenderCache.BrushesOf(part.ColorArgb);
        dc.DrawGeometry(fill, new Pen(strokeBrush, 1.2), geometry);
        // Cut lines are stroked only, with the same pen colour as the outline, and only when the
        // geometry has any.
        if (part.Geometry.CutLines.Count > 0)
        {
            var cut = RenderCache.CutLinesOf(part.Geometry).Clone();
            cut.Transform = new MatrixTransform(mapping);
            dc.DrawGeometry(null, new Pen(strokeBrush, 1.2), cut);
        }

        // Layers get the same mapping so they stay aligned with the outline.
        RenderCache.DrawLayers(dc, part.Geometry, new MatrixTransform(mapping), 1.2, foreground,
            new SolidColorBrush(Color.FromRgb(0xC0, 0x1E, 0x9A)));

        if (dimension is not null)
        {
            // The caption is centred horizontally in the strip reserved just above the bottom
            // margin.
            dc.DrawText(dimension, new Point((width - dimension.Width) / 2, height - margin - dimension.Height));
        }
    }

    /// <summary>
    /// Uses the current UI culture and always lays out text left to right.
    /// </summary>
    private static FormattedText Text(string text, double size, Brush brush, double dpi)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, dpi);
}
