using System.Runtime.CompilerServices;

namespace PelmeTix.Geometry;
 
/// <summary>Bezpečná detekce souměrnosti tvaru pro zmenšení prohledávaného prostoru úhlů.</summary>
public static class ShapeSymmetry
{
  /// <summary>
  /// Weak tables keyed by shape instance let cached results be collected together with the shape;
  /// equal but distinct shapes are computed separately.
  /// </summary>
  private static readonly ConditionalWeakTable<Shape, Result> Cache = new();
  private static readonly ConditionalWeakTable<Shape, Order> OrderCache = new();

  /// <summary>Vrací řád otočení o 90° modulo 360°: 1 znamená žádnou takovou souměrnost, 2 půlotáčkovou a 4 plnou.</summary>
  public static int QuarterTurnOrder(Shape shape)
  {
    ArgumentNullException.ThrowIfNull(shape);
    return OrderCache.GetValue(shape, static s => new(ComputeOrder(s))).Value;
  }

  /// <summary>Rozpozná, zda zrcadlený tvar po některém pravoúhlém otočení splývá s původním tvarem.</summary>
  public static bool IsMirrorSymmetric(Shape shape)
  {
    ArgumentNullException.ThrowIfNull(shape);
    return Cache.GetValue(shape, static s => new(Compute(s))).Value;
  }

  /// <summary>Určí řád otočení porovnáním tvaru s jeho otočením o 90° a 180° v toleranci.</summary>
  private static int ComputeOrder(Shape shape)
  {
    double area = shape.Area;
    // Zero or negative area makes the relative XOR tolerance meaningless, so no symmetry is
    // claimed.
    if (area <= 0.0) return 1;
    Shape origin = shape.NormalizedToOrigin();
    // A 90° match implies 180° too, so it is tested first and yields order 4.
    if (MatchesTransformed(90.0)) return 4;
    if (MatchesTransformed(180.0)) return 2;
    return 1;

    bool MatchesTransformed(double angle)
    {
      Shape transformed = shape.Transformed(new(angle)).NormalizedToOrigin();
      // Tolerance is 1/2000 of the larger side but at least 10 µm; e.g. a 100 mm side (100 000
      // units) allows 50 units.
      long tolerance = Math.Max(10L, Math.Max(transformed.Bounds.Width, transformed.Bounds.Height) / 2_000L);
      // Bounding-size comparison is a cheap reject before the Boolean XOR.
      if (Math.Abs(transformed.Bounds.Width - origin.Bounds.Width) > tolerance) return false;
      if (Math.Abs(transformed.Bounds.Height - origin.Bounds.Height) > tolerance) return false;
      // Shapes match when the area of their symmetric difference is at most 0.05 % of the shape's
      // area.
      return PolygonOps.Xor(transformed, origin).Sum(static s => s.Area) <= area * 0.0005;
    }
  }

  /// <summary>Porovná vodorovně zrcadlený tvar se všemi čtyřmi pravoúhlými otočeními původního tvaru.</summary>
  private static bool Compute(Shape shape)
  {
    double area = shape.Area;
    // Unlike ComputeOrder, degenerate area reports true here.
    if (area <= 0.0) return true;
    // Mirror once, then compare against each right-angle rotation, so a mirror axis at any
    // multiple of 45° is found.
    Shape origin = shape.Transformed(new(0.0, MirrorMode.Horizontal)).NormalizedToOrigin();
    foreach (double angle in new[] { 0.0, 90.0, 180.0, 270.0 })
    {
      Shape transformed = shape.Transformed(new(angle)).NormalizedToOrigin();
      long tolerance = Math.Max(10L, Math.Max(transformed.Bounds.Width, transformed.Bounds.Height) / 2_000L);
      if (Math.Abs(transformed.Bounds.Width - origin.Bounds.Width) > tolerance) continue;
      if (Math.Abs(transformed.Bounds.Height - origin.Bounds.Height) > tolerance) continue;
      if (PolygonOps.Xor(transformed, origin).Sum(static s => s.Area) <= area * 0.0005) return true;
    }
    return false;
  }

  /// <summary>Cachuje booleovskou odpověď souměrnosti tvaru.</summary>
  private sealed record Result(bool Value);
  /// <summary>Cachuje maximální nalezený řád otočení včetně identity.</summary>
  private sealed record Order(int Value);
}
