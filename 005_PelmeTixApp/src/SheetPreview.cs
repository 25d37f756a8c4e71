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
    /// <summary>
    /// Each property is registered with AffectsRender, so changing the stock, margin or units
    /// triggers a repaint.
    /// </summary>
    public static readonly DependencyProperty StockProperty =
        DependencyProperty.Register(nameof(Stock), typeof(SheetStock), typeof(SheetPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Unusable sheet border, in millimetres regardless of the display units.
    /// </summary>
    public static readonly DependencyProperty MarginMmProperty =
        DependencyProperty.Register(nameof(MarginMm), typeof(double), typeof(SheetPreview),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Optional unit formatter; null means values are shown in millimetres.
    /// </summary>
    public static readonly DependencyProperty UnitsProperty =
        DependencyProperty.Register(nameof(Units), typeof(UnitFormatter), typeof(SheetPreview),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public SheetPreview()
    {
    }

    public SheetStock? Stock { get => (SheetStock?)GetValue(StockProperty); set => SetValue(StockProperty, value); }
    public double MarginMm { get => (double)GetValue(MarginMmProperty); set => SetValue(MarginMmProperty, value); }
    public UnitFormatter? Units { get => (UnitFormatter?)GetValue(UnitsProperty); set => SetValue(UnitsProperty, value); }

    /// <summary>
    /// Same text helper as in the part preview: UI culture, Segoe UI and the caller's DPI scale.
    /// </summary>
    private static FormattedText Text(string text, double size, Brush brush, double dpi)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush, dpi);
}
