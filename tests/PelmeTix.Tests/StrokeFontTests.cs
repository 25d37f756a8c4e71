/*
 * Measures rendered stroke text by the bounding box of all its contour segments. Extent returns
 * the width, height and centre, which the test compares with MeasureWidth, the origin and a 90°
 * rotation.
 */
using PelmeTix.Geometry;

namespace PelmeTix.Tests;

public class StrokeFontTests
{
    private static (double W, double H, double Cx, double Cy) Extent(IReadOnlyList<Contour> contours)
    {
        // Starting at the opposite extremes lets ExtendBounds widen the box with each segment.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var c in contours)
            foreach (var s in c.Segments) s.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
        return (maxX - minX, maxY - minY, (minX + maxX) / 2, (minY + maxY) / 2);
    }

    [Fact]
    public void TextIsCentredAtCapHeightWithinItsWidthAndRotates()
    {
        var o = new Point2D(10, 20);
        double w = StrokeFont.MeasureWidth("HEX", 7);
        var e = Extent(StrokeFont.Render("HEX", o, 7, 0));
        // At size 7 the ink is exactly 7 high and centred on y = 20; its width lies between 80 %
        // and all of the measured width, and it centres on x = 10 only to the nearest unit.
        Assert.Equal(7, e.H, 6);
        Assert.Equal(20, e.Cy, 6);
        Assert.InRange(e.W, 0.8 * w, w);
        Assert.Equal(10, e.Cx, 0);
        var r = Extent(StrokeFont.Render("HEX", o, 7, 90));
        // Turning by 90° swaps width and height.
        Assert.Equal(e.W, r.H, 6);
        Assert.Equal(e.H, r.W, 6);
        // The háček on ř adds contours that r lacks.
        Assert.True(StrokeFont.Render("ř", o, 7, 0).Count > StrokeFont.Render("r", o, 7, 0).Count);
    }
}
