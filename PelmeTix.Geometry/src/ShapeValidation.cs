namespace PelmeTix.Geometry;
 
/// <summary>Kategorie geometricky a topologicky rozlišených problémů tvaru.</summary>
public enum GeometryIssueKind
{
  /// <summary>Ring má nulovou plochu, například lineárně degenerovanou kolinearitu.</summary>
  ZeroArea,
  /// <summary>Uzavřený ring protíná sám sebe.</summary>
  SelfIntersection,
  /// <summary>Vnitřní otvor se dotýká vnějšího obrysu nebo jej protíná.</summary>
  HoleTouchesOuter,
  /// <summary>Vnitřní otvor leží mimo vnější obrys.</summary>
  HoleOutsideOuter,
  /// <summary>Dva otvory se dotýkají nebo překrývají.</summary>
  HolesOverlap,
  /// <summary>Plocha tvaru je pod zadaným konstruktivním minimem.</summary>
  TooSmall
}

/// <summary>Diagnostický záznam o geometrickém problému tvaru.</summary>
/// <param name="Kind">Exaktní kategorie problému.</param>
/// <param name="Message">Lokalizovaný srozumitelný popis problému.</param>
/// <param name="RingIndex"><c>0</c> je vnější obrys, <c>1..n</c> jsou otvory, <c>-1</c> je tvarový problém.</param>
public sealed record GeometryIssue(GeometryIssueKind Kind, string Message, int RingIndex = -1);
 
/// <summary>Robustní exaktní validace a diagnostický repair tvarů.</summary>
public static class ShapeValidation
{
  /// <summary>Najde samoprotínající se lomenou čáru bez dotyku sousedních hran ve společném koncovém vrcholu.</summary>
  /// <param name="ring">Validovaný uzavřený ring.</param>
  public static bool HasSelfIntersection(Polygon ring)
  {
    ArgumentNullException.ThrowIfNull(ring);
    int n = ring.Count;
    for (int i = 0; i < n; i++)
    {
      (Point2L a1, Point2L a2) = ring.Edge(i);
      Box2L boxA = Box2L.FromCorners(a1, a2);
      for (int j = i + 1; j < n; j++)
      {
        (Point2L b1, Point2L b2) = ring.Edge(j);
        if (!boxA.Intersects(Box2L.FromCorners(b1, b2))) continue;
        // Adjacent edges, including the closing pair of last and first edge, always share a
        // vertex, so only a fold back along the shared line counts.
        if (j == i + 1 || (i == 0 && j == n - 1))
        {
          Point2L common = j == i + 1 ? a2 : a1;
          Point2L firstOther = j == i + 1 ? a1 : a2;
          Point2L otherEnd = j == i + 1 ? b2 : b1;
          // Zero cross and positive dot mean the next edge runs back over the previous one from
          // the common vertex.
          if (Point2L.Cross(common, firstOther, otherEnd) == 0 && Point2L.Dot(common, firstOther, otherEnd) > 0) return true;
        }
        else if (SegmentMath.SegmentsIntersect(a1, a2, b1, b2)) return true;
      }
    }
    return false;
  }

  /// <summary>Vrací všechny deterministickou kontrolou nalezené problémy tvaru bez automatické opravy.</summary>
  /// <param name="shape">Validovaný tvar.</param>
  /// <param name="minAreaSquareMillimeters">Volitelné minimum plochy v mm², <c>0</c> kontrolu vypne.</param>
  public static IReadOnlyList<GeometryIssue> Validate(Shape shape, double minAreaSquareMillimeters = 0.0)
  {
    ArgumentNullException.ThrowIfNull(shape);
    List<GeometryIssue> issues = [];
    Polygon[] rings = [.. shape.Rings];
    for (int i = 0; i < rings.Length; i++)
    {
      string name = i == 0 ? L.T("Vnější obrys") : L.T("Otvor {0}", i);
      // A fully collinear ring is reported as zero area and skips the self-intersection test.
      if (AllVerticesCollinear(rings[i])) issues.Add(new(GeometryIssueKind.ZeroArea, L.T("{0} má nulovou plochu.", name), i));
      else if (HasSelfIntersection(rings[i]))
        issues.Add(new(GeometryIssueKind.SelfIntersection, L.T("{0} protíná sám sebe.", name), i));
    }
    // rings[0] is always the outer ring, because Rings yields the outer first.
    Polygon outer = rings[0];
    for (int i = 1; i < rings.Length; i++)
    {
      Polygon hole = rings[i];
      // Containment is tested only when no edges touch, so a single vertex then stands for the
      // whole hole.
      if (RingsTouchOrCross(outer, hole)) issues.Add(new(GeometryIssueKind.HoleTouchesOuter, L.T("Otvor {0} se dotýká nebo protíná vnější obrys.", i), i));
      else if (outer.Locate(hole[0]) != PointLocation.Inside) issues.Add(new(GeometryIssueKind.HoleOutsideOuter, L.T("Otvor {0} leží mimo vnější obrys.", i), i));
    }
    for (int i = 1; i < rings.Length; i++)
      for (int j = i + 1; j < rings.Length; j++)
      {
        if (!rings[i].Bounds.Intersects(rings[j].Bounds)) continue;
        // Overlap covers touching edges and one hole lying fully inside the other; the issue is
        // attached to the lower index.
        if (RingsTouchOrCross(rings[i], rings[j]) || rings[i].Locate(rings[j][0]) == PointLocation.Inside ||
            rings[j].Locate(rings[i][0]) == PointLocation.Inside)
          issues.Add(new(GeometryIssueKind.HolesOverlap, L.T("Otvory {0} a {1} se překrývají nebo dotýkají.", i, j), i));
      }
    // A zero or negative minimum turns off the area check.
    if (minAreaSquareMillimeters > 0.0)
    {
      double area = GeoUnits.AreaToSquareMillimeters(shape.Area);
      if (area < minAreaSquareMillimeters)
        issues.Add(new(GeometryIssueKind.TooSmall, L.T("Plocha {0:F4} mm² je menší než minimum {1} mm².", area, minAreaSquareMillimeters)));
    }
    return issues;
  }

  /// <summary>Přestaví vnější obrys podle pravidla even-odd a odečte od něj sjednocení stejně přestavěných otvorů.</summary>
  /// <param name="shape">Invalidní tvar, například se samoprotínajícím vnějším obrysem.</param>
  public static IReadOnlyList<Shape> Repair(Shape shape)
  {
    ArgumentNullException.ThrowIfNull(shape);
    // Even-odd rebuilding splits a self-crossing outer ring into valid simple shapes.
    IReadOnlyList<Shape> outer = PolygonOps.BuildShapesEvenOdd([shape.Outer]);
    if (!shape.HasHoles) return outer;
    // Holes are rebuilt the same way and unioned first, so overlapping holes are subtracted once.
    IReadOnlyList<Shape> holes = PolygonOps.Union(shape.Holes.Select(static h => PolygonOps.BuildShapesEvenOdd([h])).SelectMany(static x => x));
    return PolygonOps.Difference(outer, holes);
  }

  private static bool AllVerticesCollinear(Polygon ring)
  {
    // Reads ring[0] and ring[1], so the ring needs at least two vertices; if they coincide every
    // cross product is zero and the ring reports collinear.
    Point2L a = ring[0], b = ring[1];
    for (int i = 2; i < ring.Count; i++)
      if (Point2L.Cross(a, b, ring[i]) != 0) return false;
    return true;
  }

  private static bool RingsTouchOrCross(Polygon a, Polygon b)
  {
    if (!a.Bounds.Intersects(b.Bounds)) return false;
    for (int i = 0; i < a.Count; i++)
    {
      (Point2L a1, Point2L a2) = a.Edge(i);
      Box2L ba = Box2L.FromCorners(a1, a2);
      // Edges of a outside b's whole box are skipped before the inner loop.
      if (!ba.Intersects(b.Bounds)) continue;
      for (int j = 0; j < b.Count; j++)
      {
        (Point2L b1, Point2L b2) = b.Edge(j);
        if (!ba.Intersects(Box2L.FromCorners(b1, b2))) continue;
        if (SegmentMath.SegmentsIntersect(a1, a2, b1, b2)) return true;
      }
    }
    return false;
  }
}
