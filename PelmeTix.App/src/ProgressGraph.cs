/*
 * Draws nesting progress as a custom-rendered element rather than through bindings. Each
 * ProgressGraphChanged from the view model invalidates the element, and OnRender then reads one
 * snapshot of ProgressPoints and CpuSamples. Both series share one time axis from 0 to span. CPU
 * share fills an area along the bottom, utilization is a step line scaled to its own range, and
 * the latest value is labelled at the top left.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PelmeTix.App;

/// <summary>
/// Graf průběhu nestingu: využití nejlepšího řešení v čase jako schodovitá čára a pod ní zatížení
/// procesoru. Kreslí se mimo databinding; model hlásí změnu událostí
/// <see cref="MainViewModel.ProgressGraphChanged"/>.
/// </summary>
public sealed class ProgressGraph : FrameworkElement
{
    /// <summary>
    /// Static, so every graph instance shares these brushes and the pen.
    /// </summary>
    private static readonly Brush LineBrush = RenderCache.Frozen(new SolidColorBrush(Color.FromRgb(0x2E, 0xA0, 0x43)));
    private static readonly Brush CpuBrush = RenderCache.Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x90, 0xA0)));
    private static readonly Pen LinePen = RenderCache.Frozen(new Pen(LineBrush, 2));
    private readonly MainViewModel _vm;

    public ProgressGraph(MainViewModel vm)
    {
        _vm = vm;
        Height = 64;
        vm.ProgressGraphChanged += (_, _) =>
        {
            // The event may come from another thread, so off the UI thread the invalidation is
            // queued on the dispatcher.
            if (Dispatcher.CheckAccess()) InvalidateVisual();
            else Dispatcher.InvokeAsync(InvalidateVisual);
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 20 px the fixed margins leave no room, so nothing is drawn, not even the frame.
        if (w < 20 || h < 20) return;
        var frame = new Rect(0.5, 0.5, w - 1, h - 1);
        var border = TryFindResource("SN.Border") as Brush ?? Brushes.Gray;
        dc.DrawRoundedRectangle(TryFindResource("SN.Surface") as Brush, new Pen(border, 1), frame, 6, 6);

        // ToList takes one copy of each series, so the whole render works on the same samples.
        var points = _vm.ProgressPoints.ToList();
        var cpu = _vm.CpuSamples.ToList();
        // The time axis runs to the clock, at least 10 s, so the line grows from the left.
        double span = Math.Max(10, Math.Max(_vm.RunSeconds, points.Count > 0 ? points[^1].Item1 : 0));
        // Maps 0..span to 4..w-4; for example, w = 208, span = 20 and t = 10 give 4 + 0.5 × 200 =
        // 104.
        double X(double t) => 4 + t / span * (w - 8);

        if (cpu.Count > 1)
        {
            var area = new StreamGeometry();
            using (StreamGeometryContext g = area.Open())
            {
                // The figure is filled and closed along the baseline h-2; a share of 1 rises to y
                // = 6.
                g.BeginFigure(new Point(X(cpu[0].Item1), h - 2), true, true);
                foreach (var (t, share) in cpu) g.LineTo(new Point(X(t), h - 2 - share * (h - 8)), false, false);
                g.LineTo(new Point(X(cpu[^1].Item1), h - 2), false, false);
            }
            area.Freeze();
            dc.DrawGeometry(CpuBrush, null, area);
        }

        var text = TryFindResource("SN.TextMuted") as Brush ?? Brushes.Gray;
        if (points.Count == 0)
        {
            Label(dc, L.T("Průběh využití se zobrazí během výpočtu"), text, new Point(8, h / 2 - 8));
            return;
        }

        // Utilization is scaled between the first and best value found, with a margin, so small
        // gains stay visible.
        double low = points.Min(p => p.Item2), high = points.Max(p => p.Item2);
        // For values 0.70..0.80 the pad is 0.015, so the range is 0.685..0.815; equal values still
        // get a 0.005 pad.
        double pad = Math.Max(0.005, (high - low) * 0.15);
        low = Math.Max(0, low - pad);
        high = Math.Min(1, high + pad);
        // The low value maps to h-6 and the high value to y = 18, which leaves the top strip for
        // the label.
        double Y(double u) => h - 6 - (u - low) / Math.Max(1e-9, high - low) * (h - 24);

        var line = new StreamGeometry();
        using (StreamGeometryContext g = line.Open())
        {
            g.BeginFigure(new Point(X(points[0].Item1), Y(points[0].Item2)), false, false);
            for (int i = 1; i < points.Count; i++)
            {
                // Each sample first runs level at the previous value up to its time, then
                // vertically to its own value, which draws the steps.
                g.LineTo(new Point(X(points[i].Item1), Y(points[i - 1].Item2)), true, false);
                g.LineTo(new Point(X(points[i].Item1), Y(points[i].Item2)), true, false);
            }
            // The best value holds until now.
            g.LineTo(new Point(X(span), Y(points[^1].Item2)), true, false);
        }
        line.Freeze();
        dc.DrawGeometry(null, LinePen, line);

        // P1 shows the last utilization as a percent with one decimal, for example 0.8234 as 82.3
        // % in the current culture.
        Label(dc, L.T("Využití {0}", points[^1].Item2.ToString("P1", CultureInfo.CurrentCulture)), LineBrush, new Point(8, 3));
    }

    private void Label(DrawingContext dc, string text, Brush brush, Point at)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 12, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, at);
    }
}
