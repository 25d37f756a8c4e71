namespace PelmeTix.Geometry;
 
/// <summary>Tvar s jedním vnějším obrysem a sadou vnitřních otvorů; všechny souřadnice jsou interní jednotky 1 µm.</summary>
public sealed class Shape
{
  private readonly Polygon[] _holes;

  /// <summary>Vytvoří tvar, tvarově normalizuje vnější obrys a všechny otvory.</summary>
  /// <param name="outer">Vnější uzavřený obrys.</param>
  /// <param name="holes">Vnitřní otvory nebo <c>null</c>.</param>
  public Shape(Polygon outer, IEnumerable<Polygon>? holes = null)
  {
    ArgumentNullException.ThrowIfNull(outer);
    // Orientation is normalised here so Area can subtract hole areas and callers can rely on outer
    // counter-clockwise, holes clockwise.
    Outer = outer.WithCounterClockwiseOrientation();
    // Holes are copied into an array, so later changes to the caller's sequence do not affect this
    // shape.
    _holes = holes is null ? [] : [.. holes.Select(static h => h.WithClockwiseOrientation())];
  }

  /// <summary>Normalizovaný vnější obrys.</summary>
  public Polygon Outer { get; }

  /// <summary>Normalizované vnitřní otvory.</summary>
  public IReadOnlyList<Polygon> Holes => _holes;
  /// <summary>Ověří existenci alespoň jednoho otvoru.</summary>
  public bool HasHoles => _holes.Length > 0;

  /// <summary>Vytvoří obdélníkový tvar.</summary>
  /// <param name="x">Interní souřadnice levého okraje.</param>
  /// <param name="y">Interní souřadnice dolního okraje.</param>
  /// <param name="width">Interní šířka, musí být kladná.</param>
  /// <param name="height">Interní výška, musí být kladná.</param>
  public static Shape Rectangle(long x, long y, long width, long height) => new(Polygon.Rectangle(x, y, width, height));

  /// <summary>Vytvoří obdélník z milimetrových rozměrů převedených do <c>1 µm</c>.</summary>
  /// <param name="widthMm">Šířka v milimetrech.</param>
  /// <param name="heightMm">Výška v milimetrech.</param>
  public static Shape RectangleMm(double widthMm, double heightMm) => Rectangle(0L, 0L, GeoUnits.ToInternal(widthMm), GeoUnits.ToInternal(heightMm));

  /// <summary>Exaktní hraniční obdélník vnějšího obrysu.</summary>
  public Box2L Bounds => Outer.Bounds;
  /// <summary>Plocha v interních jednotkách podle kladného vnějšího obrysu a záporných otvorů.</summary>
  public double Area { get { double value = Outer.Area; foreach (Polygon h in _holes) value -= h.Area; return value; } }
  /// <summary>Obvod vnějších i vnitřních okraju v interních jednotkách.</summary>
  public double Perimeter { get { double value = Outer.Perimeter; foreach (Polygon h in _holes) value += h.Perimeter; return value; } }
  /// <summary>Celkový počet vrcholů napříč vnějším obrysem i otvory.</summary>
  public int VertexCount { get { int count = Outer.Count; foreach (Polygon h in _holes) count += h.Count; return count; } }
  /// <summary>Postupně vrací vnější obrys a všechny otvory.</summary>
  public IEnumerable<Polygon> Rings { get { yield return Outer; foreach (Polygon h in _holes) yield return h; } }

  /// <summary>Zjistí, zda bod leží uvnitř, na hranici nebo ve vyhrazeném otvoru tvaru.</summary>
  /// <param name="p">Interní bod.</param>
  public PointLocation Locate(Point2L p)
  {
    // Points outside or on the outer boundary are returned at once; holes matter only for points
    // strictly inside.
    PointLocation outer = Outer.Locate(p);
    if (outer != PointLocation.Inside) return outer;
    foreach (Polygon hole in _holes)
    {
      PointLocation inside = hole.Locate(p);
      // A point on a hole edge counts as on the shape's boundary.
      if (inside == PointLocation.OnBoundary) return PointLocation.OnBoundary;
      // A point strictly inside a hole is outside the material.
      if (inside == PointLocation.Inside) return PointLocation.Outside;
    }
    return PointLocation.Inside;
  }

  /// <summary>Posune celý tvar bez ztráty topologických otvorů.</summary>
  /// <param name="dx">Posun X v internách jednotkách.</param>
  /// <param name="dy">Posun Y v internách jednotkách.</param>
  public Shape Translated(long dx, long dy)
  {
    // Returns the same instance for a zero shift; the shape is immutable, so sharing is fine.
    if (dx == 0L && dy == 0L) return this;
    return new(Outer.Translated(dx, dy), _holes.Select(h => h.Translated(dx, dy)));
  }

  /// <summary>Transformuje vnější obrys i všechny otvory jednou sdílenou transformací a následně je znormalizuje.</summary>
  public Shape Transformed(in Transform2D transform)
  {
    // Copied to a local because an in parameter cannot be captured by the lambda below.
    Transform2D t = transform;
    return new(Outer.Transformed(in t), _holes.Select(h => h.Transformed(in t)));
  }

  /// <summary>Posune tvar tak, aby levý dolní roh hraničního obdélníku byl v počátku.</summary>
  public Shape NormalizedToOrigin() => Translated(-Bounds.MinX, -Bounds.MinY);

  /// <summary>Vrací stejný tvar bez otvorů.</summary>
  public Shape WithoutHoles() => HasHoles ? new(Outer) : this;

  /// <inheritdoc/>
  public override string ToString() => L.T("Shape[{0:F3} × {1:F3} mm, otvorů {2}, plocha {3:F3} mm²]",
    GeoUnits.ToMillimeters(Bounds.Width), GeoUnits.ToMillimeters(Bounds.Height), _holes.Length, GeoUnits.AreaToSquareMillimeters(Area));
}
 
/// <summary>Tvar umístěný na nominálním posunu <c>(Dx, Dy)</c> v interních jednotkách <c>1 µm</c>.</summary>
/// <param name="Shape">Tvar v lokálním koordinátovém systému.</param>
/// <param name="Dx">Posun podél osy X.</param>
/// <param name="Dy">Posun podél osy Y.</param>
public readonly record struct PlacedShape(Shape Shape, long Dx, long Dy)
{
  /// <summary>Exaktní hraniční obdélník tvaru v nominální pozici.</summary>
  public Box2L Bounds => Shape.Bounds.Translate(Dx, Dy);
}
