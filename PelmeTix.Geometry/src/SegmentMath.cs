/*
 * Answers exact questions about integer segments, using the sign of Point2L.Cross for
 * point-on-segment, intersection and proper-crossing tests. The intersection test also
 * short-circuits the segment-to-segment distance. Distances are returned squared and computed in
 * double. The class holds no state.
 */
namespace PelmeTix.Geometry;
 
/// <summary>Robustní predikáty nad celočíselnými segmenty; výpočty <see cref="Int128"/> jsou exaktní.</summary>
public static class SegmentMath
{
  /// <summary>Vrací -1/0/+1 podle orientace trojice bodů.</summary>
  public static int Orientation(Point2L o, Point2L a, Point2L b) => Int128.Sign(Point2L.Cross(o, a, b));

  /// <summary>Ověří, zda bod leží na uzavřeném segmentu.</summary>
  public static bool IsPointOnSegment(Point2L p, Point2L a, Point2L b)
  {
    // A nonzero cross means p is off the line through a and b. A collinear p then only needs the
    // box check to lie within the closed segment, endpoints included.
    if (Point2L.Cross(a, b, p) != 0) return false;
    return p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
      && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
  }

  /// <summary>Ověří průnik dvou uzavřených segmentů včetně dotyku.</summary>
  public static bool SegmentsIntersect(Point2L a1, Point2L a2, Point2L b1, Point2L b2)
  {
    // Disjoint bounding boxes give an early false before any orientation is computed.
    if (Math.Max(a1.X, a2.X) < Math.Min(b1.X, b2.X) || Math.Max(b1.X, b2.X) < Math.Min(a1.X, a2.X)
      || Math.Max(a1.Y, a2.Y) < Math.Min(b1.Y, b2.Y) || Math.Max(b1.Y, b2.Y) < Math.Min(a1.Y, a2.Y)) return false;
    int o1 = Orientation(b1, b2, a1);
    int o2 = Orientation(b1, b2, a2);
    int o3 = Orientation(a1, a2, b1);
    int o4 = Orientation(a1, a2, b2);
    // Strictly opposite signs on both pairs mean each segment straddles the other's line, so they
    // cross at interior points.
    if (o1 * o2 < 0 && o3 * o4 < 0) return true;
    // A zero orientation with the endpoint inside the other segment counts as contact, covering
    // touching and collinear overlap.
    if (o1 == 0 && IsPointOnSegment(a1, b1, b2)) return true;
    if (o2 == 0 && IsPointOnSegment(a2, b1, b2)) return true;
    if (o3 == 0 && IsPointOnSegment(b1, a1, a2)) return true;
    return o4 == 0 && IsPointOnSegment(b2, a1, a2);
  }

  /// <summary>Ověří vlastní protnutí dvou segmentů v jejich vnitřku.</summary>
  public static bool SegmentsCrossProperly(Point2L a1, Point2L a2, Point2L b1, Point2L b2)
  {
    int o1 = Orientation(b1, b2, a1);
    int o2 = Orientation(b1, b2, a2);
    int o3 = Orientation(a1, a2, b1);
    int o4 = Orientation(a1, a2, b2);
    // Any zero orientation fails this test, so endpoint touching or collinear overlap returns
    // false.
    return o1 * o2 < 0 && o3 * o4 < 0;
  }

  /// <summary>Vrací druhou mocninu vzdálenosti bodu od uzavřeného segmentu.</summary>
  public static double PointSegmentDistanceSquared(Point2L p, Point2L a, Point2L b)
  {
    double vx = (double)b.X - a.X;
    double vy = (double)b.Y - a.Y;
    double wx = (double)p.X - a.X;
    double wy = (double)p.Y - a.Y;
    double c1 = vx * vx + vy * vy;
    // A zero-length segment reduces to the distance from p to a.
    if (c1 == 0.0) return wx * wx + wy * wy;
    // The projection parameter for a=(0,0), b=(4,0), p=(1,3) is 0.25. The foot is (1,0) and the
    // result is 9.
    double c2 = (wx * vx + wy * vy) / c1;
    if (c2 <= 0.0) return wx * wx + wy * wy;
    if (c2 >= 1.0)
    {
      double dx = (double)p.X - b.X;
      double dy = (double)p.Y - b.Y;
      return dx * dx + dy * dy;
    }
    double px = wx - c2 * vx;
    double py = wy - c2 * vy;
    return px * px + py * py;
  }

  /// <summary>Vrací druhou mocninu minimální vzdálenosti dvou uzavřených segmentů.</summary>
  public static double SegmentSegmentDistanceSquared(Point2L a1, Point2L a2, Point2L b1, Point2L b2)
  {
    // Without intersection, the minimum occurs at some endpoint against the other segment, so four
    // point-segment distances suffice.
    if (SegmentsIntersect(a1, a2, b1, b2)) return 0.0;
    return Math.Min(Math.Min(PointSegmentDistanceSquared(a1, b1, b2), PointSegmentDistanceSquared(a2, b1, b2)),
      Math.Min(PointSegmentDistanceSquared(b1, a1, a2), PointSegmentDistanceSquared(b2, a1, a2)));
  }
}
