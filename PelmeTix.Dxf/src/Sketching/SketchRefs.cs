using System;
using System.Collections.Generic;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Resolves <see cref="SketchPointRef"/>s to coordinates, lists the key points
/// of geometry entities and finds the nearest key point to a position.
/// </summary>
public static class SketchRefs
{
    /// <summary>The referenced point, or <c>null</c> if the entity or role doesn't exist.</summary>
    public static Point2D? Point(Sketch sketch, SketchPointRef r)
    {
        SketchEntity? e = sketch.Find(r.Entity);
        return e is null ? null : Point(e, r.Role);
    }

    /// <summary>
    /// A role an entity lacks maps to null, such as a circle's Start or a line's Center, so callers
    /// must handle null for any role.
    /// </summary>
    public static Point2D? Point(SketchEntity e, PointRole role) => (e, role) switch
    {
        (SketchLine l, PointRole.Start) => l.A,
        (SketchLine l, PointRole.End)   => l.B,
        (SketchLine l, PointRole.Mid)   => l.Midpoint,
        (SketchCircle c, PointRole.Center) => c.Center,
        (SketchArc a, PointRole.Start)  => a.Start,
        (SketchArc a, PointRole.End)    => a.End,
        (SketchArc a, PointRole.Center) => a.Center,
        (SketchArc a, PointRole.Mid)    => a.Midpoint,
        _ => null,
    };

    /// <summary>A geometry entity's own <see cref="SketchPointRef"/>s (for generic UI).</summary>
    public static IEnumerable<SketchPointRef> KeyPoints(SketchEntity e)
    {
        // Mid is left out here even though Point resolves it for lines and arcs. Any entity that
        // is not geometry yields nothing.
        switch (e)
        {
            case SketchLine l:
                yield return new(l.Id, PointRole.Start);
                yield return new(l.Id, PointRole.End);
                yield break;
            case SketchCircle c:
                yield return new(c.Id, PointRole.Center);
                yield break;
            case SketchArc a:
                yield return new(a.Id, PointRole.Start);
                yield return new(a.Id, PointRole.End);
                yield return new(a.Id, PointRole.Center);
                yield break;
        }
    }

    /// <summary>True for the geometry entities constraints can attach to.</summary>
    public static bool IsGeometry(SketchEntity e) => e is SketchLine or SketchCircle or SketchArc;

    /// <summary>
    /// Nearest geometry point to <paramref name="p"/> within
    /// <paramref name="tolerance"/>. Endpoints/centre preferred over mid;
    /// <paramref name="prefer"/> over other entities;
    /// <paramref name="exclude"/> skipped.
    /// </summary>
    public static SketchPointRef? Find(
        Sketch sketch,
        Point2D p,
        double tolerance = 1e-6,
        Guid? prefer = null,
        Guid? exclude = null)
    {
        SketchPointRef? best = null;
        // With this start value, best stays null when no key point lies within tolerance.
        int bestScore = int.MaxValue;   // lower is better

        foreach (SketchEntity e in sketch.Entities)
        {
            if (!IsGeometry(e)) continue;
            if (exclude is { } ex && e.Id == ex) continue;
            foreach (PointRole role in new[] { PointRole.Start, PointRole.End, PointRole.Center, PointRole.Mid })
            {
                Point2D? cand = Point(e, role);
                if (cand is null || (cand.Value - p).Length > tolerance) continue;
                // Scores are 0/1 for endpoints, 2/3 for centres and 4/5 for mids, with the odd
                // value for a non-preferred entity. An endpoint of any entity therefore beats a
                // centre of the preferred one.
                int roleCost = role is PointRole.Start or PointRole.End ? 0 : role == PointRole.Center ? 1 : 2;
                int score = roleCost * 2 + (prefer is { } pr && e.Id == pr ? 0 : 1);
                // Distance never ranks candidates within tolerance, and the strict comparison
                // keeps the first one found on a tie, in entity order and then Start, End, Center,
                // Mid.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = new SketchPointRef(e.Id, role);
                }
            }
        }
        return best;
    }
}
