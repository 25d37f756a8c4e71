/*
 * Draws one sheet of stock scaled to fit the control, with its width written below and its height
 * turned vertically on the left. OnRender reserves room for both captions and computes a uniform
 * scale with a Y-up matrix. It then draws the sheet, using its outline geometry or a plain
 * rectangle. Finally it overlays the keepout zones and, for rectangular sheets, the unusable
 * margin band in millimetre coordinates under the same matrix.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using PelmeTix.Domain;
using PelmeTix.Editor;
using Pen = System.Windows.Media.Pen;

namespace PelmeTix.App;

/// <summary>Náhled tabule: deska s rozměry a nepoužitelným okrajem.</summary>
public sealed class SheetPreview : FrameworkElement
{
    public static readonly DependencyProperty StockProperty =
        DependencyProperty.Register(nameof(Stock), typeof(SheetStock), typeof(SheetPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MarginMmProperty =
        DependencyProperty.Register(nameof(MarginMm), typeof(double), typeof(SheetPreview),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UnitsProperty =
        DependencyProperty.Register(nameof(Units), typeof(UnitFormatter), typeof(SheetPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public SheetPreview()
    {
    }

    public SheetStock? Stock { get => (SheetStock?)GetValue(StockProperty); set => SetValue(StockProperty, value); }
    public double MarginMm { get => (double)GetValue(MarginMmProperty); set => SetValue(MarginMmProperty, value); }
    public UnitFormatter? Units { get => (UnitFormatter?)GetValue(UnitsProperty); set => SetValue(UnitsProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        if (width <= 4 || height <= 4) return;
        Brush foreground = GetValue(System.Windows.Documents.TextElement.ForegroundProperty) as Brush ?? Brushes.Gray;
        // The transparent fill keeps the whole area hit-testable, as in the part preview.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Without a stock, or with a non-positive size, only the transparent background is drawn.
        if (Stock is not { } stock || stock.WidthMm <= 0 || stock.HeightMm <= 0) return;

        // Rozměry: šířka pod deskou, výška svisle vlevo.
        string Length(double mm) => Units is { } units ? units.FormatValue(mm) : mm.ToString("0.##", CultureInfo.CurrentCulture);
        // Without Units, values use up to two decimals and the mm symbol.
        string symbol = Units?.Symbol ?? "mm";
        var widthText = Text(Length(stock.WidthMm) + " " + symbol, 12, foreground, dpi);
        var heightText = Text(Length(stock.HeightMm) + " " + symbol, 12, foreground, dpi);
        double margin = 8;
        // The height caption is rotated, so its line height becomes a horizontal width; that plus
        // 4 px is reserved on the left, and the width caption plus 4 px is reserved at the bottom.
        double left = margin + heightText.Height + 4;
        double availableWidth = width - left - margin, availableHeight = height - 2 * margin - widthText.Height - 4;
        if (availableWidth <= 2 || availableHeight <= 2) return;
        // Uniform scale, centred in the free area; Y up as in the sheet drawing.
        double factor = Math.Min(availableWidth / stock.WidthMm, availableHeight / stock.HeightMm);
        // Example: a 300×200 control with 16 px captions and 3000×1500 stock gives left 28 and an
        // area of 264×164. The factor is min(0.088, 0.109) = 0.088, so the sheet is 264×132 at x0
        // 28 and y0 8 + (164 − 132)/2 = 24.
        double sheetW = stock.WidthMm * factor, sheetH = stock.HeightMm * factor;
        double x0 = left + (availableWidth - sheetW) / 2, y0 = margin + (availableHeight - sheetH) / 2;
        // Maps model (0,0) to the sheet's bottom-left at (x0, y0 + sheetH) and (WidthMm, HeightMm)
        // to its top-right at (x0 + sheetW, y0).
        var mapping = new Matrix(factor, 0, 0, -factor, x0, y0 + sheetH);

        var fill = new SolidColorBrush(Color.FromArgb(60, 0x90, 0xA4, 0xAE));
        var pen = new Pen(foreground, 1.2);
        // The clone takes the Transform so the geometry returned by RenderCache.GeometryOf is not
        // changed.
        System.Windows.Media.Geometry sheet = stock.Outline is { } outline
            ? RenderCache.GeometryOf(outline).Clone()
            : new RectangleGeometry(new Rect(0, 0, stock.WidthMm, stock.HeightMm));
        sheet.Transform = new MatrixTransform(mapping);
        dc.DrawGeometry(fill, pen, sheet);

        // Nepoužitelný okraj a zakázané zóny (okraje a vady) červeně.
        var unusable = new SolidColorBrush(Color.FromArgb(70, 0xEF, 0x44, 0x44));
        // With the mapping pushed, keepouts and the band can be given directly in millimetres; the
        // Pop below must pair with this push.
        dc.PushTransform(new MatrixTransform(mapping));
        foreach (var zone in stock.Keepouts)
            dc.DrawRectangle(unusable, null, new Rect(zone.X, zone.Y, zone.WidthMm, zone.HeightMm));
        // The band is drawn only for rectangular stock, and only when the margins leave a positive
        // interior. Exclude removes the inner rectangle, leaving a frame MarginMm wide.
        if (MarginMm > 0 && stock.Outline is null && 2 * MarginMm < Math.Min(stock.WidthMm, stock.HeightMm))
        {
            var band = new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, stock.WidthMm, stock.HeightMm)),
                new RectangleGeometry(new Rect(MarginMm, MarginMm, stock.WidthMm - 2 * MarginMm, stock.HeightMm - 2 * MarginMm)));
            dc.DrawGeometry(unusable, null, band);
        }
        dc.Pop();

        dc.DrawText(widthText, new Point(x0 + (sheetW - widthText.Width) / 2, y0 + sheetH + 4));
        // Rotating by −90° about a point 4 px left of the sheet's vertical centre makes the
        // caption read bottom to top. Because its bottom edge and horizontal centre sit on that
        // point, it lands just left of the sheet, centred on the sheet's height.
        dc.PushTransform(new RotateTransform(-90, x0 - 4, y0 + sheetH / 2));
        dc.DrawText(heightText, new Point(x0 - 4 - heightText.Width / 2, y0 + sheetH / 2 - heightText.Height));
        dc.Pop();
    }

    private static FormattedText Text(string text, double size, Brush brush, double dpi)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, dpi);
}
