using System;
using System.Collections.Generic;
using System.Linq;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching
{
    /// <summary>
    /// Post-trace simplification: traced contours arrive as many short lines
    /// and arcs. Each connected chain is sampled and refitted with
    /// <see cref="ImageTracer.FitContour"/>, and a chain is replaced only when
    /// the fit needs fewer entities.
    /// </summary>
    public static class SketchSimplify
    {
        // Endpoints that round into the same cell of this grid count as joined.
        private const double JoinMm = 0.02;

        // Caps the samples per chain: very long chains get a wider spacing.
        const int MaxPoints = 20000;

        /// <summary>
        /// Start and End are stored in walk order, so a reversed piece swaps them while Entity
        /// keeps its own orientation.
        /// </summary>
        sealed record Piece(SketchEntity Entity, Point2D Start, Point2D End);

        // Edge key: the grid cell an endpoint rounds into.
        static (long, long) Key(Point2D p) =>
            ((long)Math.Round(p.X / JoinMm), (long)Math.Round(p.Y / JoinMm));

        static void Add((long, long) k, int i,
            ref Dictionary<(long, long), List<int>> at)
        {
            if (!at.TryGetValue(k, out var list)) at[k] = list = new List<int>();
            list.Add(i);
        }

        /// <summary>
        /// Chains junction-to-junction runs of lines and arcs, then refits each
        /// chain. Geometry the fitter cannot improve comes back unchanged;
        /// returns null when nothing was replaced.
        /// </summary>
        public static (Sketch Sketch, int Removed, int Added,
            List<SketchEntity> Fitted)? Simplify(Sketch sketch,
            IReadOnlyCollection<Guid> ids, double toleranceMm)
        {
            var pieces = new List<Piece>();
            foreach (var id in ids)
            {
                switch (sketch.Find(id))
                {
                    // Zero-length lines are dropped; their two endpoints share a cell and would
                    // look like a two-way join to themselves.
                    case SketchLine l when (l.B - l.A).Length > 1e-9:
                        pieces.Add(new Piece(l, l.A, l.B)); break;
                    case SketchArc a:
                        pieces.Add(new Piece(a, a.Start, a.End)); break;
                }
            }
            // With no lines or arcs among the ids the sketch is left untouched.
            if (pieces.Count == 0) return null;
            var removedIds = new List<Guid>();
            int removed = 0, added = 0;
            var fitted = new List<SketchEntity>();
            foreach (var chain in Chains(pieces))
            {
                var (points, closed) = Sample(chain, toleranceMm);
                // Fewer than three samples give the fitter nothing to reduce.
                if (points.Count < 3) continue;
                // A fit is kept only if it uses fewer entities and all of its
                // geometry is finite.
                var sub = ImageTracer.FitContour(points, closed, toleranceMm);
                // A fit with as many pieces as the chain gains nothing, so the original chain
                // stays.
                if (sub.Count == 0 || sub.Count >= chain.Count) continue;
                bool finite = sub.All(e => e switch
                {
                    SketchLine l => double.IsFinite
                        (l.A.X + l.A.Y + l.B.X + l.B.Y),
                    SketchArc a => double.IsFinite
                        (a.Center.X + a.Center.Y + a.Radius + a.StartAngle + a.SweepAngle),
                    SketchCircle c => double.IsFinite(c.Center.X + c.Center.Y + c.Radius),
                    _ => true,
                });
                if (!finite) continue;
                // The first piece of the chain supplies layer, color, fill and group for every
                // fitted entity.
                var style = chain[0].Entity;
                removedIds.AddRange(chain.Select(p => p.Entity.Id));
                removed += chain.Count;
                added += sub.Count;
                fitted.AddRange(sub.Select(e =>
                    e with
                    {
                        Layer = style.Layer,
                        ColorLayer = style.ColorLayer,
                        Fill = style.Fill,
                        Group = style.Group,
                    }));
            }
            if (fitted.Count == 0) return null;
            // Removal happens once, after all chains, so a failed fit never drops its originals.
            return (sketch.Remove(removedIds).AddRange(fitted),
                removed, added, fitted);
        }

        static List<List<Piece>> Chains(List<Piece> pieces)
        {
            var at = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < pieces.Count; i++)
            {
                Add(Key(pieces[i].Start), i, ref at);
                Add(Key(pieces[i].End), i, ref at);
            }
            var used = new bool[pieces.Count];
            // The walk carries the last traversed piece, so the neighbor test
            // picks the piece on the other side of the current point.
            List<Piece> Walk(int first, bool forward)
            {
                var chain = new List<Piece>();
                int at0 = first;
                // Walking backward starts from the piece's Start, and the piece is stored reversed
                // so the chain stays head-to-tail.
                var cur = forward ? pieces[first].End : pieces[first].Start;
                used[first] = true;
                chain.Add(forward ? pieces[first]
                    : pieces[first] with { Start = pieces[first].End, End = pieces[first].Start });
                for (; ; )
                {
                    var neighbors = at[Key(cur)];
                    // Only a cell touched by exactly two pieces continues the chain; one means a
                    // free end, three or more a junction.
                    if (neighbors.Count != 2) break; // endpoint or junction
                    int f = neighbors[0] == at0 ? neighbors[1] : neighbors[0];
                    // A used neighbor means the walk came back to its start, which closes a loop.
                    if (used[f]) break;
                    used[f] = true;
                    // Orientation is tested by cell, not exact equality, so endpoints within
                    // JoinMm still link.
                    bool forwards = Key(pieces[f].Start) == Key(cur);
                    chain.Add(forwards ? pieces[f]
                        : pieces[f] with { Start = pieces[f].End, End = pieces[f].Start });
                    cur = forwards ? pieces[f].End : pieces[f].Start;
                    at0 = f;
                }
                return chain;
            }
            // Open chains first (each cut by junctions and endpoints), then
            // whatever is left is closed loops, which nothing joins onto.
            var chains = new List<List<Piece>>();
            for (int i = 0; i < pieces.Count; i++)
            {
                if (used[i]) continue;
                // A piece whose Start is not a plain pass-through begins an open chain walked
                // forward; the else branch starts from its End instead.
                if (at[Key(pieces[i].Start)].Count != 2) chains.Add(Walk(i, true));
                else if (at[Key(pieces[i].End)].Count != 2) chains.Add(Walk(i, false));
            }
            for (int i = 0; i < pieces.Count; i++)
                if (!used[i]) chains.Add(Walk(i, true));
            return chains;
        }

        static (List<Point2D> Points, bool Closed) Sample(List<Piece> chain, double tolerance)
        {
            // Sample the real geometry at no more than tolerance/1.5 spacing.
            double sketchLength = chain.Sum(p =>
                p.Entity is SketchArc arc ? arc.Radius * arc.SweepAngle
                    : (p.End - p.Start).Length);
            // Spacing never drops below sketchLength/20000, e.g. a 1000 mm chain at 0.03 mm
            // tolerance samples every 0.05 mm, not 0.02 mm.
            double spacing = Math.Max(tolerance / 1.5,
                sketchLength / MaxPoints);
            var points = new List<Point2D>();
            foreach (var p in chain)
            {
                if (p.Entity is SketchArc arc)
                {
                    // At least two samples per arc so short arcs still bend the sampled path.
                    int n = Math.Max(2, (int)Math.Ceiling(
                        arc.Radius * arc.SweepAngle / spacing));
                    // An arc whose geometric start is farther from the walk start was traversed
                    // reversed, so its angles are sampled from the end.
                    bool forward = (arc.Start - p.Start).Length <= (arc.End - p.Start).Length;
                    for (int k = 0; k < n; k++)
                    {
                        // k stops below n, so each piece omits its end point; the next piece's
                        // first sample supplies it.
                        double u = (double)k / n;
                        points.Add(SketchMath.Polar(arc.Center, arc.Radius,
                            arc.StartAngle + arc.SweepAngle * (forward ? u : 1 - u)));
                    }
                }
                else
                {
                    var d = p.End - p.Start;
                    int n = Math.Max(1, (int)Math.Ceiling(d.Length / spacing));
                    for (int k = 0; k < n; k++)
                        points.Add(new Point2D(
                            p.Start.X + d.X * k / n, p.Start.Y + d.Y * k / n));
                }
            }
            // Closed when the chain ends back where it began.
            bool closed = (chain[^1].End - chain[0].Start).Length <= 0.03;
            // An open chain needs its final endpoint added; a closed one would duplicate the first
            // sample.
            if (!closed) points.Add(chain[^1].End);
            return (points, closed);
        }
    }
}
