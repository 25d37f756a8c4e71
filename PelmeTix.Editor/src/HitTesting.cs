using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Hit-testing de peças sobre a folha — clique simples e seleção por
/// retângulo (janela/crossing) do editor gráfico.
///
/// A geometria vem do <see cref="PlacementChecker"/>.
/// Módulo puro: recebe o estado, devolve ids. Peças ocultas não são
/// selecionáveis.
/// </summary>
public static class HitTesting
{
    /// <summary>
    /// Placement sob o ponto (mm), ou null. Várias peças cobrindo o ponto →
    /// a de cima responde — a ordem de desenho é a ordem da lista.
    /// O filtro de AABB (bound box + tolerância) descarta rápido; o
    /// POLÍGONO decide o hit — dentro do envelope retangular,
    /// mas fora do contorno (recuo de dispensa, entalhe), o clique atravessa.
    /// </summary>
    public static Guid? PlacementAt(ProjectState state, int sheetIndex, Point2D worldMm, PlacementChecker shapes, double toleranceMm = 0)
    {
        // An out-of-range sheet index yields no hit rather than throwing.
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count)
        {
            return null;
        }

        var pointL = Point2D.FromMillimeters(worldMm.X, worldMm.Y);
        // A negative tolerance is clamped to zero, so the box is never shrunk and the distance
        // test below stays off.
        var tolL = GeoUnits.ToInternal(Math.Max(0, toleranceMm));
        var placements = state.Layout.Sheets[sheetIndex].Placements;
        // Walk the list from the end so the part drawn last, which sits on top, wins when several
        // parts cover the point.
        for (var i = placements.Count - 1; i >= 0; i--)
        {
            var placement = placements[i];
            var part = state.FindPart(placement.PartId);
            if (part is not null && !part.Hidden)
            {
                var shape = shapes.ShapeOf(state, placement);
                if (shape is not null)
                {
                    // The bounds are inflated by the tolerance so a point just outside the outline
                    // can still pass this cheap test.
                    var bounds = shape.Bounds.Inflate(tolL);
                    if (bounds.Contains(pointL)
                        && (shape.Locate(pointL) != PointLocation.Outside
                            // tolerância: ponto fora da forma nua
                            // — hit se a distância à borda cabe na tolerância
                            || (tolL > 0 && Collision.MinimumDistance(shape, Shape.Rectangle(pointL.X, pointL.Y, 1, 1)) <= tolL)))
                    {
                        return placement.Id;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Placements na região retangular a→b (mm). Janela (crossing=false):
    /// bound box inteiro dentro. Crossing: bound box toca a região e a
    /// interseção exige área real ou aresta encostada (MinimumDistance == 0);
    /// contida conta.
    /// </summary>
    public static IReadOnlyList<Guid> PlacementsInRectangle(ProjectState state, int sheetIndex, Point2D a, Point2D b, bool crossing, PlacementChecker shapes)
    {
        var found = new List<Guid>();
        if (sheetIndex < 0 || sheetIndex >= state.Layout.Sheets.Count)
        {
            return found;
        }

        var minX = Math.Min(a.X, b.X);
        var maxX = Math.Max(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxY = Math.Max(a.Y, b.Y);
        var regionL = Box2L.FromCorners(Point2D.FromMillimeters(minX, minY), Point2D.FromMillimeters(maxX, maxY));
        // A zero-width or zero-height drag, such as a plain click, selects nothing.
        if (regionL.Width == 0 || regionL.Height == 0)
        {
            return found;
        }

        var region = Shape.Rectangle(regionL.MinX, regionL.MinY, regionL.Width, regionL.Height);
        // Results follow the sheet's list order, bottom to top, with no reordering.
        foreach (var placement in state.Layout.Sheets[sheetIndex].Placements)
        {
            var part = state.FindPart(placement.PartId);
            if (part is not null && !part.Hidden)
            {
                var shape = shapes.ShapeOf(state, placement);
                if (shape is not null)
                {
                    // Window mode needs the whole bounding box inside the region, not just the
                    // outline.
                    var contained = regionL.Contains(shape.Bounds);
                    var hit = crossing
                        ? regionL.Intersects(shape.Bounds)
                          && (contained
                              // contida: hit mesmo com a região passando por dentro de um buraco
                              || PolygonOps.IntersectionArea(region, shape.WithoutHoles()) > 0
                              || Collision.MinimumDistance(region, shape) == 0)
                        : contained;

                    if (hit)
                    {
                        found.Add(placement.Id);
                    }
                }
            }
        }

        return found;
    }
}
