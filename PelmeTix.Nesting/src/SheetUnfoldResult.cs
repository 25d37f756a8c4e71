using System.Collections.Generic;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Nesting;

/// <summary>
/// Výsledek rozvinutí plechového dílu: rovinný díl (<see cref="Flat"/>), čáry ohybů
/// (<see cref="BendLines"/>) a seznam problémů, které při zpracování nastaly (<see cref="Issues"/>).
/// </summary>
public sealed record SheetUnfoldResult(
    PartGeometry? Flat,
    IReadOnlyList<(Point2D A, Point2D B)> BendLines,
    IReadOnlyList<string> Issues)
{
    /// <summary>Díl vznikl a v metodě na něm nic neselhalo.</summary>
    public bool Ok => Flat != null && Issues.Count == 0;
}
