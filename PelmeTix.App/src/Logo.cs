using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelmeTix.App;

/// <summary>
/// Značka programu kreslená kódem: modrý čtverec se zaoblenými rohy a písmenem A. Jako ikona okna
/// (<see cref="Image"/>) a jako odznak se jménem programu (<see cref="CreateBadge"/>).
/// </summary>
public static class Logo
{
    private const string Name = "ALVOVIK";

    /// <summary>Značka jako vektorová kresba 64 × 64.</summary>
    private static readonly DrawingImage Mark = CreateMark();

    /// <summary>Značka jako bitmapa 64 × 64 pro ikonu okna.</summary>
    public static ImageSource Image { get; } = Rasterize(Mark, 64);

    /// <summary>Značka o straně <paramref name="size"/> a vedle ní jméno programu.</summary>
    public static FrameworkElement CreateBadge(double size)
    {
        var badge = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = Name };
        badge.Children.Add(new System.Windows.Controls.Image { Source = Mark, Width = size, Height = size });
        badge.Children.Add(new TextBlock
        {
            Text = Name,
            FontSize = size * 0.48,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(size * 0.25, 0, 0, 0),
        });
        return badge;
    }

    private static DrawingImage CreateMark()
    {
        var letter = new FormattedText("A", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Theme.HeadingFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), 44, Brushes.White, 1.0);
        // The letter is centred on the 64 × 64 square by its own ink bounds.
        System.Windows.Media.Geometry glyph = letter.BuildGeometry(new Point(0, 0));
        Rect ink = glyph.Bounds;
        glyph.Transform = new TranslateTransform(32 - ink.X - ink.Width / 2, 32 - ink.Y - ink.Height / 2);
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x1F, 0x6F, 0xD6)), null,
            new RectangleGeometry(new Rect(0, 0, 64, 64), 14, 14)));
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null, glyph));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static ImageSource Rasterize(DrawingImage mark, int pixels)
    {
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
            dc.DrawImage(mark, new Rect(0, 0, pixels, pixels));
        var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
