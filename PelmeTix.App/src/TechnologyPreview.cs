/*
 * Renders a WPF preview of a fixed 200 × 140 mm sample part with four round holes and overlays the
 * cutting technology from a ThicknessPreset: lead-ins, micro-joints, cooling points and dashed
 * compensation offsets. The preset and cut direction come either from the two properties or from
 * the window's MainViewModel through Refresh, and each path calls InvalidateVisual so that
 * OnRender redraws. OnRender maps millimetres to pixels with one uniform scale and a flipped Y
 * axis. It draws the part first, then layers the technology marks on top, and finishes with a
 * legend that wraps at the bottom of the control. Static helpers build the polygon geometry,
 * offset the outline, walk its perimeter and measure corner angles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelmeTix.Editor;

namespace PelmeTix.App;

/// <summary>
/// Kreslí schéma technologie – díl 200 × 140 mm (odřezaný roh vpravo nahoře) se čtyřmi otvory,
/// nájezdy, můstky, chladicími body a kompenzací podle zvolené předvolby:
///   • nájezd = svislá čára pod díl od spodní hrany, u otvorů krátké vodorovné rameno,
///     šipka vedle nájezdu ukazuje směr řezu obrysu,
///   • chladicí bod = v každém rohu obrysu s vnitřním úhlem ostřejším než prahový,
///   • kompenzace = obrys a otvory posunuté o hodnotu v mm (v náhledu zvětšeno).
/// </summary>
public sealed class TechnologyPreview : FrameworkElement
{
    /// <summary>
    /// Vertices in mm with Y pointing up, listed counter-clockwise. OffsetConvex relies on this
    /// order, because with it a positive offset moves the outline outward.
    /// </summary>
    private static readonly Point[] Outer =
    {
        new Point(0, 0), new Point(200, 0), new Point(200, 110), new Point(170, 140), new Point(0, 140),
    };

    /// <summary>
    /// Hole centres and radii in mm. Every hole lies inside the outline, and the lead-in and
    /// compensation drawings reuse these values.
    /// </summary>
    private static readonly (Point Centre, double Radius)[] Holes =
    {
        (new Point(95, 70), 30), (new Point(25, 25), 7), (new Point(25, 115), 7), (new Point(170, 25), 7),
    };

    /// <summary>Hodnoty zvolené předvolby (můstky, chladicí body, silnice, kompenzace).</summary>
    public ThicknessPreset Preset
    {
        get => _preset;
        set
        {
            _preset = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Selects the side on which the end micro-joint and the direction arrow are drawn. Refresh
    /// sets it to true when CutDirectionIndex is 0.
    /// </summary>
    public bool OuterClockwise
    {
        get => _outerClockwise;
        set
        {
            _outerClockwise = value;
            InvalidateVisual();
        }
    }

    /// <summary>Načte technologii projektu a směr řezu z modelu okna (DataContext) a překreslí náhled.</summary>
    public void Refresh()
    {
        // When DataContext is not a MainViewModel, the current values are kept but the control is
        // still redrawn.
        if (DataContext is MainViewModel vm)
        {
            // Refresh writes the fields directly instead of going through the setters, so only the
            // single InvalidateVisual below is queued.
            _preset = vm.CurrentTechnology();
            _outerClockwise = vm.CutDirectionIndex == 0;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Under an unbounded layout the control asks for 360 × 300 px. A finite height is capped at
    /// 560 px.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 360 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 300 : Math.Min(availableSize.Height, 560));

    private ThicknessPreset _preset = ThicknessPreset.Create(3);
    private bool _outerClockwise = true;

    protected override void OnRender(DrawingContext dc)
    {
        var preset = _preset;

        double w = ActualWidth, h = ActualHeight;
        // Below 60 px in either direction, nothing is drawn.
        if (w < 60 || h < 60)
        {
            return;
        }

        var text = (Brush?)TryFindResource("SN.Text") ?? Brushes.Black;
        var dim = new SolidColorBrush(Color.FromArgb(176, 144, 144, 144));

        const double legendHeight = 64;
        // díl 200 × 140 mm + místo pro nájezd pod ním
        var scale = Math.Min((w - 60) / 200.0, (h - legendHeight - 50) / 140.0);
        // The scale leaves a 60 px horizontal margin and reserves the 64 px legend strip plus 50
        // px above and below the part. For example, w=360 and h=300 give min(300/200, 186/140) ≈
        // 1.33 px per mm. The scale is zero or negative once h ≤ 114.
        if (scale <= 0)
        {
            return;
        }

        // The part is centred horizontally. oy is the pixel row of mm Y=0, which places the part
        // 25 px below the top; at scale 1.33 this gives oy ≈ 211.
        var ox = (w - 200 * scale) / 2.0;
        var oy = 25 + 140 * scale;
        var fill = new SolidColorBrush(Color.FromArgb(85, 74, 144, 226));
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(74, 144, 226)), 2);
        var leadPen = new Pen(new SolidColorBrush(Color.FromRgb(46, 204, 113)), 2.5);
        var compPen = new Pen(new SolidColorBrush(Color.FromRgb(243, 156, 18)), 1.6)
        {
            DashStyle = new DashStyle(new double[] { 3, 2 }, 0),
        };
        var microBrush = new SolidColorBrush(Color.FromRgb(231, 76, 60));
        var coolBrush = new SolidColorBrush(Color.FromRgb(0, 188, 212));
        // můstky – bílá čára přes obrys
        var bridgePen = new Pen((Brush?)TryFindResource("SN.Background") ?? Brushes.White, 5);

        // Map flips Y so that mm coordinates grow upward on screen. PixelLength returns pixels,
        // exaggerating a length fourfold but never returning less than the given minimum.
        Point Map(Point mm) => new(ox + mm.X * scale, oy - mm.Y * scale);
        double PixelLength(double mmLength, double minimumPixels) => Math.Max(mmLength * scale * 4, minimumPixels);

        // obrys + otvory (obdélník s odřezaným rohem vpravo nahoře 30×30)
        var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
        // The EvenOdd fill rule makes the hole figures cut through the filled outline instead of
        // being filled over it.
        using (var gc = geometry.Open())
        {
            gc.BeginFigure(Map(Outer[0]), true, true);
            foreach (var p in Outer.Skip(1))
            {
                gc.LineTo(Map(p), true, false);
            }

            foreach (var (centre, radius) in Holes)
            {
                // Each circle is drawn as two half-circle arcs, from its rightmost point to its
                // leftmost point and back. A single ArcTo cannot draw a full circle, because its
                // start and end would coincide.
                gc.BeginFigure(Map(new Point(centre.X + radius, centre.Y)), true, true);
                gc.ArcTo(Map(new Point(centre.X - radius, centre.Y)), new Size(radius * scale, radius * scale),
                    0, false, SweepDirection.Clockwise, true, false);
                gc.ArcTo(Map(new Point(centre.X + radius, centre.Y)), new Size(radius * scale, radius * scale),
                    0, false, SweepDirection.Clockwise, true, false);
            }
        }

        geometry.Freeze();
        dc.DrawGeometry(fill, pen, geometry);

        // kompenzace – posunutý obrys a otvory (čárkovaně)
        if (preset.CompensationMm > 0)
        {
            // The offset is enlarged 20 times, with a minimum of 3 px, and then converted back to
            // mm. For example, 0.1 mm at scale 1.33 gives 2.66 px, which is raised to 3 px, or
            // about 2.25 mm.
            double visual = Math.Max(preset.CompensationMm * scale * 20, 3) / scale; // zvýraznění v náhledu
            dc.DrawGeometry(null, compPen,
                Polygon(OffsetConvex(Outer, preset.CompensationOuterOutward ? visual : -visual), Map));
        }

        // otvory: kompenzace dovnitř zmenšuje průměr, ven ho zvětšuje
        if (preset.HolesCompensation > 0)
        {
            double visual = Math.Max(preset.HolesCompensation * scale * 20, 3) / scale;
            foreach (var (centre, radius) in Holes)
            {
                // An inward compensation can shrink a 7 mm hole to nothing. Circles whose radius
                // is 0.5 mm or less are skipped.
                double compensated = preset.CompensationHolesInward ? radius - visual : radius + visual;
                if (compensated > 0.5) // jen kružnice s kladným poloměrem
                {
                    dc.DrawEllipse(null, compPen, Map(centre), compensated * scale, compensated * scale);
                }
            }
        }

        // můstky: obvod obrysu rozložený na n míst
        var bridges = new List<(Point At, Vector Along)>();
        // Wrapping the index with modulo closes the outline from the last vertex back to (0,0).
        var edges = Enumerable.Range(0, Outer.Length)
            .Select(i => (a: Outer[i], b: Outer[(i + 1) % Outer.Length])).ToList();
        // For this outline the perimeter is 200 + 110 + 42.43 + 170 + 140 ≈ 662.43 mm.
        double perimeter = edges.Sum(e => (e.b - e.a).Length);
        if (preset.MicroJointIntervalMm > 0)
        {
            // The step is a quarter of the interval, clamped between perimeter/12 and perimeter/2,
            // so at most 12 bridges are drawn. For example, an interval of 400 gives a step of
            // 100, placing bridges at t = 50, 150, …, 650, which makes 7 bridges.
            double step = Math.Max(perimeter / 12.0, Math.Min(perimeter / 2.0, preset.MicroJointIntervalMm / 4.0));
            // Starting at half a step centres the bridges along the perimeter.
            double t = step / 2;
            while (t < perimeter)
            {
                bridges.Add(AlongPerimeter(edges, t));
                t += step;
            }
        }
        else if (preset.MicroJointCount > 0)
        {
            // Bridges are dealt round-robin from the longest edge down. A count of 7 over 5 edges
            // gives 2 each to the 200 and 170 mm edges and 1 to each of the rest.
            var sorted = edges.OrderByDescending(e => (e.b - e.a).Length).ToList();
            var perEdge = new int[sorted.Count];
            for (int i = 0; i < preset.MicroJointCount; i++)
            {
                perEdge[i % sorted.Count]++;
            }

            for (int e = 0; e < sorted.Count; e++)
            {
                var (a, b) = sorted[e];
                var along = b - a;
                along.Normalize();
                for (int j = 0; j < perEdge[e]; j++)
                {
                    // Bridges sit at fractions (j+1)/(k+1) along the edge, so they never fall on a
                    // vertex.
                    bridges.Add((a + (b - a) * ((j + 1.0) / (perEdge[e] + 1)), along));
                }
            }
        }

        // koncový můstek hned vedle bodu nájezdu na spodní hraně, ve směru řezu
        var leadEnd = new Point(100, 0);
        // leadEnd, the middle of the bottom edge, is also the point where the outline lead-in is
        // drawn. The end micro-joint is placed half its size plus 1.5 mm beyond this point in the
        // cut direction.
        if (preset.EndMicroJoint)
        {
            var towardsRight = OuterClockwise ? new Vector(1, 0) : new Vector(-1, 0);
            double micSize = PixelLength(preset.MicroJointSizeMm, 7) / scale;
            bridges.Add((leadEnd + towardsRight * (micSize / 2.0 + 1.5), new Vector(1, 0)));
        }

        // Width of the bridge gap in pixels, at least 7.
        double micWidth = PixelLength(preset.MicroJointSizeMm, 7);
        foreach (var (at, along) in bridges)
        {
            var s = Map(at);
            // Because along follows the edge, the background-coloured line hides a stretch of the
            // outline. Short red ticks, 8 px long, mark both ends of that stretch.
            var norm = new Vector(along.X, -along.Y); // small normalized vector in screen px
            var a = s - norm * micWidth / 2.0;
            var b = s + norm * micWidth / 2.0;
            dc.DrawLine(bridgePen, a, b);
            dc.DrawLine(new Pen(microBrush, 2), a + new Vector(-norm.Y, -norm.X) * 4,
                a - new Vector(-norm.Y, -norm.X) * 4);
            dc.DrawLine(new Pen(microBrush, 2), b + new Vector(-norm.Y, -norm.X) * 4,
                b - new Vector(-norm.Y, -norm.X) * 4);
        }

        // chladicí body = bod opracování V ŠPIČCE každého ostrého rohu obrysu
        // (vnitřní úhel ostřejší než prahový)
        if (preset.CoolingPoints)
        {
            for (int i = 0; i < Outer.Length; i++)
            {
                // The corner angle is measured between the previous and next vertex. The 0.01
                // tolerance leaves a corner exactly at the threshold unmarked. The rectangle
                // corners measure 90° and the chamfer ends 135°, so a threshold of 100 marks only
                // the right angles.
                if (InteriorAngle(Outer[(i + Outer.Length - 1) % Outer.Length], Outer[i],
                        Outer[(i + 1) % Outer.Length]) < preset.CoolingMaxCornerDegrees - 0.01)
                {
                    dc.DrawEllipse(coolBrush, null, Map(Outer[i]), 5, 5);
                }
            }
        }

        if (preset.LeadLengthMm > 0)
        {
            // nájezd obrysu = svislá čára od spodní hrany dolů pod díl
            double lead = PixelLength(preset.LeadLengthMm, 12);
            var leadStart = Map(leadEnd);
            // Adding to screen Y moves the point downward, below the part. The dot marks the outer
            // end of the lead-in.
            var leadPointUp = leadStart + new Vector(0, lead);
            dc.DrawLine(leadPen, leadPointUp, leadStart);
            dc.DrawEllipse(leadPen.Brush, null, leadPointUp, 3, 3);

            // nájezd otvoru: krátké vodorovné rameno uvnitř otvoru k jeho pravému okraji
            foreach (var (centre, radius) in Holes)
            {
                var start = Map(new Point(centre.X + radius, centre.Y));
                // The hole lead-in runs leftward from the hole's right edge. It is capped at 80%
                // of the radius so that it stays inside the hole.
                double len = Math.Min(lead, radius * scale * 0.8);
                var bend = start - new Vector(len, 0);
                dc.DrawLine(leadPen, bend, start);
                dc.DrawEllipse(leadPen.Brush, null, bend, 2.5, 2.5);
            }

            // šipka směru řezu vedle nájezdu
            var towardsWorking = OuterClockwise ? new Vector(-1, 0) : new Vector(1, 0); // CW → doleva
            // The arrow starts 14 px beside the lead-in and 8 px below the edge. It is 18 px long
            // with two 6 × 4 px barbs, and points left when the cut is clockwise.
            var txt = leadStart + towardsWorking * 14 + new Vector(0, 8);
            var end = txt + towardsWorking * 18;
            dc.DrawLine(new Pen(dim, 1.5), txt, end);
            dc.DrawLine(new Pen(dim, 1.5), end, end - towardsWorking * 6 + new Vector(0, 4));
            dc.DrawLine(new Pen(dim, 1.5), end, end - towardsWorking * 6 - new Vector(0, 4));
        }

        // legenda – položka, která by přesáhla pravý okraj, se přesune na další řádek,
        // aby se text nepřekrýval
        var legend = new List<(Brush Brush, string Text)>
        {
            (pen.Brush, L.T("díl (příruba 200 × 140 mm)")),
        };
        if (preset.LeadLengthMm > 0)
        {
            legend.Add((leadPen.Brush, L.T("nájezd {0} mm", F(preset.LeadLengthMm))));
        }

        if (bridges.Count > 0)
        {
            legend.Add((microBrush, L.T("můstek {0} mm", F(preset.MicroJointSizeMm))));
        }

        if (preset.CoolingPoints)
        {
            legend.Add((coolBrush, L.T("chladicí bod (roh ostřejší než {0}°)", F(preset.CoolingMaxCornerDegrees))));
        }

        if (preset.CompensationMm > 0 || preset.HolesCompensation > 0)
        {
            legend.Add((compPen.Brush,
                L.T("kompenzace obrys {0} / otvory {1} mm (zvětšeno)", F(preset.CompensationMm), F(preset.HolesCompensation))));
        }

        // The legend starts 4 px into the reserved strip, and each wrap adds an 18 px row.
        double y = h - legendHeight + 4;
        double x = 8;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach ((Brush brush, string label) in legend)
        {
            var formatted = new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Theme.UiFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12, text, dpi);
            // An item that would pass the right edge less 4 px moves to the next row. This check
            // counts 18 px for the 12 px swatch and its gap.
            if (x + 18 + formatted.Width > w - 4)
            {
                x = 8;
                y += 18;
            }

            dc.DrawRectangle(brush, null, new Rect(x, y + 3, 12, 10));
            dc.DrawText(formatted, new Point(x + 16, y));
            x += 16 + formatted.Width + 14;
        }
    }

    /// <summary>
    /// Formats a number with at most two decimals, using the current culture's separator.
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Builds a closed figure that is not filled, so only the dashed stroke shows.
    /// </summary>
    private static System.Windows.Media.Geometry Polygon(IReadOnlyList<Point> pts, Func<Point, Point> map)
    {
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(map(pts[0]), false, true);
            foreach (var p in pts.Skip(1))
            {
                gc.LineTo(map(p), true, false);
            }
        }

        g.Freeze();
        return g;
    }

    // odsazení konvexního polygonu o d mm (kladné ven), průsečíky sousedních posunutých hran
    private static Point[] OffsetConvex(Point[] poly, double d)
    {
        // Each edge is shifted along the normal (dir.Y, -dir.X), and each new vertex is the
        // intersection of the previous shifted edge with the current one. For example, with d=2
        // the bottom edge becomes y=-2 and the left edge x=-2, so (0,0) moves to (-2,-2).
        int n = poly.Length;
        var lines = new (Point P, Vector D)[n];
        for (int i = 0; i < n; i++)
        {
            var a = poly[i];
            var dir = poly[(i + 1) % n] - a;
            dir.Normalize();
            var normal = new Vector(dir.Y, -dir.X);
            lines[i] = (a + normal * d, dir);
        }

        var res = new Point[n];
        for (int i = 0; i < n; i++)
        {
            var (p1, d1) = lines[(i + n - 1) % n];
            var (p2, d2) = lines[i];
            double den = d1.X * d2.Y - d1.Y * d2.X;
            // t places the point p1 + d1·t on the second line, computed with 2D cross products.
            // When the edges are parallel, it falls back to the shifted start point of the
            // previous edge.
            double t = Math.Abs(den) < 1e-9 ? 0 : ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / den;
            res[i] = p1 + d1 * t;
        }

        return res;
    }

    // bod a jednotkový směr podél obvodu obrysu o danou délku
    private static (Point At, Vector Along) AlongPerimeter(List<(Point a, Point b)> edges, double t)
    {
        // The walk subtracts each edge length until t falls on an edge. A t beyond the perimeter
        // returns the end of the last edge, which is the first vertex.
        foreach (var (a, b) in edges)
        {
            double length = (b - a).Length;
            if (t <= length)
            {
                var along = b - a;
                along.Normalize();
                return (a + along * t, along);
            }

            t -= length;
        }

        var last = edges[^1];
        var lastAlong = last.b - last.a;
        lastAlong.Normalize();
        return (last.b, lastAlong);
    }

    // vnitřní úhel (°) v rohu polygonu – 180° na rovné hraně, méně v ostrém rohu
    private static double InteriorAngle(Point a, Point b, Point c)
    {
        // AngleBetween gives signed degrees, so taking the absolute value keeps the result between
        // 0 and 180.
        var incoming = a - b;
        var outgoing = c - b;
        double angle = Vector.AngleBetween(incoming, outgoing);
        return angle < 0 ? -angle : angle;
    }
}
