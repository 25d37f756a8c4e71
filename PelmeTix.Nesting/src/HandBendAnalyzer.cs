using System.Numerics;
using Clipper2Lib;
using PelmeTix.Geometry;

namespace PelmeTix.Nesting;

/// <summary>
/// Problém při ručním ohýbání.
/// </summary>
/// <param name="Kind">Druh problému.</param>
/// <param name="BendIndex">Pořadí ohybu.</param>
/// <param name="ProgressPercent">Kolik procent ohybu je provedeno.</param>
/// <param name="Where">Místo v dílu.</param>
public sealed record HandBendIssue(
    HandBendIssueKind Kind, int BendIndex, double ProgressPercent, Point2D Where);

/// <summary>Výsledek simulace ručního ohýbání.</summary>
/// <param name="MapPoint">Mapování bodu rozvinu na 3D bod ohnutého dílu; null mimo díl.</param>
/// <param name="RayToFlat">Mapování paprsku (počátek, směr) na bod rozvinu a vzdálenost; null bez zásahu.</param>
public sealed record HandBendResult(
    IReadOnlyList<HandBendLine> Lines,
    int FaceCount,
    IReadOnlyList<HandBendIssue> Issues,
    BendModel Model,
    Func<Point2D, Vector3?>? MapPoint = null,
    Func<Vector3, Vector3, (Point2D P, float Fwd)?>? RayToFlat = null)
{
    /// <summary>Bez jediného problému.</summary>
    public bool IsFree => Issues.Count == 0;
}
