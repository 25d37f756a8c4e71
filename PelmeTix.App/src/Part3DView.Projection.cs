using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;
using PelmeTix.Nesting;

namespace PelmeTix.App;

public sealed partial class Part3DView
{
    /// <summary>
    /// Pravoúhlý průmět sítě modelu do pohledu výkresu: hrany (okraje a zlomy ploch) rozdělené na
    /// viditelné a zakryté částmi modelu před nimi.
    /// </summary>
    private static class ModelProjection
    {
        /// <summary>Průmět hran do pohledu; zakryté úseky jdou do Hidden, jen když je <paramref name="withHidden"/>.</summary>
        public static (List<(Point2D, Point2D)> Visible, List<(Point2D, Point2D)> Hidden) ProjectWithHidden(
            List<(Vector3 A, Vector3 B, Vector3 C)> triangles, ModelView view, bool withHidden)
        {
            var visible = new List<(Point2D, Point2D)>();
            var hidden = new List<(Point2D, Point2D)>();
            if (triangles.Count == 0) return (visible, hidden);
            // Screen axes and depth (smaller = nearer) of a first-angle drawing: front from −Y,
            // top from +Z, left from −X.
            Vector3 U(Vector3 p) => view switch
            {
                ModelView.Top => new Vector3(p.X, p.Y, -p.Z),
                ModelView.Left => new Vector3(-p.Y, p.Z, p.X),
                _ => new Vector3(p.X, p.Z, p.Y),
            };
            var tris = triangles.Select(t => (A: U(t.A), B: U(t.B), C: U(t.C))).ToList();
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            foreach (var (a, b, c) in tris)
            {
                lo = Vector3.Min(lo, Vector3.Min(a, Vector3.Min(b, c)));
                hi = Vector3.Max(hi, Vector3.Max(a, Vector3.Max(b, c)));
            }
            double size = Math.Max(1e-3, Math.Max(hi.X - lo.X, hi.Y - lo.Y));
            double eps = 1e-4 * Math.Max(size, hi.Z - lo.Z) + 0.01;
            // Triangles facing along the view are walls seen edge-on and hide nothing.
            var grid = new TriangleGrid(tris.Where(t => Math.Abs(Cross2(t.A, t.B, t.C)) > 1e-9).ToList(), lo, hi);
            double step = size / 400;
            // Edges of the model in view space, and the outlines of curved faces in this view.
            var edges = FeatureEdges(triangles).Select(e => (U(e[0]), U(e[1]))).Concat(Silhouettes(tris));
            foreach (var (a, b) in edges)
            {
                double len2 = new Vector2(b.X - a.X, b.Y - a.Y).Length();
                // An edge seen end-on is a point in this view.
                if (len2 < 1e-6) continue;
                int n = Math.Clamp((int)Math.Ceiling(len2 / step), 1, 400);
                bool? runHidden = null;
                double runStart = 0;
                for (int k = 0; k < n; k++)
                {
                    double t = (k + 0.5) / n;
                    bool h = grid.Occluded(Vector3.Lerp(a, b, (float)t), eps);
                    if (runHidden == h) continue;
                    if (runHidden is { } prev) Emit(prev, runStart, (double)k / n);
                    runHidden = h;
                    runStart = (double)k / n;
                }
                if (runHidden is { } last) Emit(last, runStart, 1);

                void Emit(bool isHidden, double t0, double t1)
                {
                    var p = Vector3.Lerp(a, b, (float)t0);
                    var q = Vector3.Lerp(a, b, (float)t1);
                    var seg = (new Point2D(p.X, p.Y), new Point2D(q.X, q.Y));
                    if (!isHidden) visible.Add(seg);
                    else if (withHidden) hidden.Add(seg);
                }
            }
            // Front and back edges often fall on one line; each line is drawn once, and a hidden
            // stretch under a visible one is left out.
            var merged = Merge(visible, []);
            return (merged, Merge(hidden, merged));
        }

        /// <summary>Spojí překrývající se úseky na téže přímce a odečte od nich úseky <paramref name="minus"/>.</summary>
        private static List<(Point2D, Point2D)> Merge(List<(Point2D, Point2D)> segs, List<(Point2D, Point2D)> minus)
        {
            static ((long, long) Key, Point2D Dir, double Off, double T0, double T1)? Line((Point2D A, Point2D B) s)
            {
                var d = s.B - s.A;
                double len = d.Length;
                if (len < 1e-9) return null;
                d = d * (1 / len);
                if (d.X < -1e-9 || Math.Abs(d.X) <= 1e-9 && d.Y < 0) d = d * -1;
                double off = d.X * s.A.Y - d.Y * s.A.X;
                double t0 = d.X * s.A.X + d.Y * s.A.Y, t1 = d.X * s.B.X + d.Y * s.B.Y;
                return (((long)Math.Round(Math.Atan2(d.Y, d.X) * 2000), (long)Math.Round(off * 50)), d, off, Math.Min(t0, t1), Math.Max(t0, t1));
            }
            var cut = minus.Select(Line).OfType<((long, long) Key, Point2D Dir, double Off, double T0, double T1)>()
                .ToLookup(l => l.Key, l => (l.T0, l.T1));
            var result = new List<(Point2D, Point2D)>();
            foreach (var group in segs.Select(Line).OfType<((long, long) Key, Point2D Dir, double Off, double T0, double T1)>().GroupBy(l => l.Key))
            {
                var (d, off) = (group.First().Dir, group.First().Off);
                var spans = new List<(double T0, double T1)>();
                foreach (var (t0, t1) in group.Select(l => (l.T0, l.T1)).OrderBy(x => x.T0))
                    if (spans.Count > 0 && t0 <= spans[^1].T1 + 1e-3) spans[^1] = (spans[^1].T0, Math.Max(spans[^1].T1, t1));
                    else spans.Add((t0, t1));
                foreach (var (c0, c1) in cut[group.Key])
                    spans = spans.SelectMany(s => new[] { (s.T0, Math.Min(s.T1, c0)), (Math.Max(s.T0, c1), s.T1) }).Where(s => s.Item2 - s.Item1 > 1e-3).ToList();
                // The point of the line at parameter t: t along the direction plus the offset across.
                Point2D At(double t) => new(d.X * t - d.Y * off, d.Y * t + d.X * off);
                result.AddRange(spans.Select(s => (At(s.T0), At(s.T1))));
            }
            return result;
        }

        /// <summary>Obrysové hrany v pohledu: hrany, kde se plocha přivrácená k pozorovateli stýká s odvrácenou (boky válců, koulí).</summary>
        private static IEnumerable<(Vector3, Vector3)> Silhouettes(List<(Vector3 A, Vector3 B, Vector3 C)> tris)
        {
            static (long, long, long) K(Vector3 v) => ((long)Math.Round(v.X * 1000), (long)Math.Round(v.Y * 1000), (long)Math.Round(v.Z * 1000));
            var faces = new Dictionary<((long, long, long), (long, long, long)), float>();
            foreach (var (a, b, c) in tris)
            {
                // A face seen edge-on counts as turning neither way.
                float facing = Cross2(a, b, c) is var f && Math.Abs(f) < 1e-7f ? 0 : Math.Sign(Cross2(a, b, c));
                foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                {
                    // The same edge walked the other way by the neighbouring face.
                    if (faces.TryGetValue((K(q), K(p)), out float other))
                    {
                        if (facing != other && facing * other <= 0) yield return (p, q);
                    }
                    else faces[(K(p), K(q))] = facing;
                }
            }
        }

        private static float Cross2(Vector3 a, Vector3 b, Vector3 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>Mřížka průmětů trojúhelníků pro rychlé hledání, co leží před bodem.</summary>
        private sealed class TriangleGrid
        {
            private readonly List<(Vector3 A, Vector3 B, Vector3 C)> _tris;
            private readonly List<int>[] _cells;
            private readonly int _n;
            private readonly Vector3 _lo;
            private readonly double _cell;

            public TriangleGrid(List<(Vector3 A, Vector3 B, Vector3 C)> tris, Vector3 lo, Vector3 hi)
            {
                _tris = tris;
                _lo = lo;
                _n = Math.Clamp((int)Math.Sqrt(tris.Count), 1, 128);
                _cell = Math.Max(1e-6, Math.Max(hi.X - lo.X, hi.Y - lo.Y)) / _n;
                _cells = new List<int>[_n * _n];
                for (int i = 0; i < tris.Count; i++)
                {
                    var (a, b, c) = tris[i];
                    int x0 = Cell(Math.Min(a.X, Math.Min(b.X, c.X)) - lo.X), x1 = Cell(Math.Max(a.X, Math.Max(b.X, c.X)) - lo.X);
                    int y0 = Cell(Math.Min(a.Y, Math.Min(b.Y, c.Y)) - lo.Y), y1 = Cell(Math.Max(a.Y, Math.Max(b.Y, c.Y)) - lo.Y);
                    for (int x = x0; x <= x1; x++)
                        for (int y = y0; y <= y1; y++)
                            (_cells[x * _n + y] ??= []).Add(i);
                }
            }

            private int Cell(double v) => Math.Clamp((int)(v / _cell), 0, _n - 1);

            /// <summary>Leží před bodem (blíž pozorovateli o víc než eps) některý trojúhelník?</summary>
            public bool Occluded(Vector3 p, double eps)
            {
                var list = _cells[Cell(p.X - _lo.X) * _n + Cell(p.Y - _lo.Y)];
                if (list is null) return false;
                foreach (int i in list)
                {
                    var (a, b, c) = _tris[i];
                    double d = Cross2(a, b, c);
                    double w1 = Cross2(p, b, c) / d, w2 = Cross2(a, p, c) / d, w3 = 1 - w1 - w2;
                    // Points on a triangle's own border count as outside, so faces meeting at the
                    // edge do not hide it.
                    const double Inside = 1e-6;
                    if (w1 <= Inside || w2 <= Inside || w3 <= Inside) continue;
                    double z = w1 * a.Z + w2 * b.Z + w3 * c.Z;
                    if (z < p.Z - eps) return true;
                }
                return false;
            }
        }
    }
}
