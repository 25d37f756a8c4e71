using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace PelmeTix.Nesting;

/// <summary>
/// Mesh CSG (union / subtract / intersect) for the solid body-and-profile editor — a BSP port of
/// <b>csg.js</b>, run in fp64 on a polygon soup built from triangles. Works on open polygon meshes
/// and removes exactly the overlap.
/// </summary>
public static class MeshCsg
{
    private const double Eps = 1e-05;
    private const int Coplanar = 0;
    private const int Front = 1;
    private const int Back = 2;
    private const int Spanning = 3;

    /// <summary>
    /// Split <c>p</c> against <c>pl</c>, appending to <c>coFront</c>/<c>coBack</c> (coplanar) or <c>front</c>/<c>back</c> (ported
    /// csg.js). The spanning case walks each edge once and emits onto both sides as it goes.
    /// </summary>
    private static void Split(Plane pl, Poly p, List<Poly> coFront, List<Poly> coBack, List<Poly> front, List<Poly> back)
    {
        int type = 0;
        var ty = new int[p.Vs.Count];
        for (int i = 0; i < p.Vs.Count; i++)
        {
            // Plane normals are unit length, so t is a signed distance and Eps is a distance of
            // 1e-5 units.
            double t = pl.N.Dot(p.Vs[i]) - pl.W;
            int ti = t < -Eps ? Back : (t > Eps ? Front : Coplanar);
            // Front and Back are single bits, so a polygon with vertices on both sides ORs to
            // Spanning (3), while coplanar vertices add nothing.
            type |= ti; ty[i] = ti;
        }
        if (type == Coplanar) { (pl.N.Dot(p.Plane.N) > 0 ? coFront : coBack).Add(p); return; }
        if (type == Front) { front.Add(p); return; }
        if (type == Back) { back.Add(p); return; }

        var f = new List<V>(); var b = new List<V>();
        for (int i = 0; i < p.Vs.Count; i++)
        {
            int j = (i + 1) % p.Vs.Count; int ti = ty[i], tj = ty[j];
            var vi = p.Vs[i]; var vj = p.Vs[j];
            if (ti != Back) f.Add(vi);
            if (ti != Front) b.Add(vi);
            if ((ti | tj) == Spanning)
            {
                // ti and tj lie on opposite sides by more than 2*Eps, so the denominator is
                // nonzero and t falls strictly between 0 and 1.
                double t = (pl.W - pl.N.Dot(vi)) / pl.N.Dot(vj - vi);
                var v = vi.Lerp(vj, t);
                f.Add(v); b.Add(v);
            }
        }
        // Pieces keep the parent's plane and color rather than recomputing them, and fragments
        // under three vertices are dropped.
        if (f.Count >= 3) front.Add(new Poly(f, p.Plane, p.Color));
        if (b.Count >= 3) back.Add(new Poly(b, p.Plane, p.Color));
    }

    /// <summary>
    /// True when the two meshes' axis-aligned bounds overlap (within tolerance). Disjoint operands
    /// skip the clone, BSP build and clip passes entirely.
    /// </summary>
    private static bool Overlap(Mesh a, Mesh b)
    {
        (V amn, V amx) = a.Bounds();
        (V bmn, V bmx) = b.Bounds();
        // Boxes that only touch within Eps still count as overlapping, so faces meeting on a
        // shared plane go through the merge.
        return amn.X <= bmx.X + Eps && bmn.X <= amx.X + Eps
            && amn.Y <= bmx.Y + Eps && bmn.Y <= amx.Y + Eps
            && amn.Z <= bmx.Z + Eps && bmn.Z <= amx.Z + Eps;
    }

    /// <summary>
    /// Union <c>a ∪ b</c> as csg.js defines it (<c>Node.union</c>, the one that removes coincident
    /// faces): clip each tree to the other, clip the inverted second tree again, build. Disjoint
    /// operands are simply concatenated.
    /// </summary>
    public static Mesh Union(Mesh a, Mesh b)
    {
        // Returns b itself, not a copy.
        if (a.IsEmpty) return b;
        // Disjoint meshes are concatenated without copying, so the result shares Poly objects with
        // both inputs.
        if (b.IsEmpty || !Overlap(a, b)) return new Mesh([.. a.Polys, .. b.Polys]);
        var A = new Node(Clone(a)); var B = new Node(Clone(b));
        A.ClipTo(B); B.ClipTo(A);
        // Inverting B around the second clip removes B's faces that coincide with A's, so a shared
        // face appears only once.
        B.Invert(); B.ClipTo(A); B.Invert();
        A.Build(B.AllPolygons());
        return new Mesh(A.AllPolygons());
    }

    /// <summary>Subtract <c>b</c> from <c>a</c>. A non-negative <paramref name="cutColor"/> recolors <c>b</c>'s faces, which become the cut surface.</summary>
    public static Mesh Subtract(Mesh a, Mesh b, int cutColor = -1)
    {
        // Returns a itself when nothing can be removed.
        if (a.IsEmpty || b.IsEmpty || !Overlap(a, b)) return a;
        // Recoloring b here is what makes the cut faces carry cutColor after ToGroups.
        var A = new Node(Clone(a)); var B = new Node(Clone(b, cutColor));
        // Subtract is the complement of (complement of A) ∪ B; the final Invert below restores
        // outward winding.
        A.Invert(); A.ClipTo(B); B.ClipTo(A); B.Invert(); B.ClipTo(A); B.Invert();
        A.Build(B.AllPolygons()); A.Invert();
        return new Mesh(A.AllPolygons());
    }

    /// <summary>Intersect <c>a ∩ b</c>. A non-negative <paramref name="cutColor"/> recolors <c>b</c>'s faces.</summary>
    public static Mesh Intersect(Mesh a, Mesh b, int cutColor = -1)
    {
        if (a.IsEmpty || b.IsEmpty || !Overlap(a, b)) return new Mesh(new List<Poly>());
        var A = new Node(Clone(a)); var B = new Node(Clone(b, cutColor));
        // Same pattern for intersection: the union of both complements, inverted at the end, with
        // B's inversions keeping its pieces oriented like A's.
        A.Invert(); B.ClipTo(A); B.Invert(); A.ClipTo(B); B.ClipTo(A);
        A.Build(B.AllPolygons()); A.Invert();
        return new Mesh(A.AllPolygons());
    }

    private static List<Poly> Clone(Mesh m, int color = -1)
        => m.Polys.Select(p => new Poly(new List<V>(p.Vs), p.Plane, color >= 0 ? color : p.Color)).ToList();

    /// <summary>Enclosed volume of a closed triangle soup (signed tetra sum).</summary>
    public static double Volume(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> triangles)
    {
        // Each term is the signed volume of the tetrahedron with the origin, A·(B×C)/6;
        // (1,0,0),(0,1,0),(0,0,1) gives 1/6. The sum is independent of the origin and positive
        // only for a closed, outward-wound soup, and the casts keep products in double.
        double v = 0;
        foreach (var (A, B, C) in triangles)
            v += (A.X * ((double)B.Y * C.Z - (double)B.Z * C.Y)
                - A.Y * ((double)B.X * C.Z - (double)B.Z * C.X)
                + A.Z * ((double)B.X * C.Y - (double)B.Y * C.X)) / 6.0;
        return v;
    }

    public readonly record struct V(double X, double Y, double Z)
    {
        public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V operator *(V a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public double Dot(V b) => X * b.X + Y * b.Y + Z * b.Z;
        public V Cross(V b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double Length => Math.Sqrt(Dot(this));
        public V Lerp(V b, double t) => this + (b - this) * t;
    }

    internal sealed class Plane
    {
        public V N; public double W;
        public Plane(V n, double w) { N = n; W = w; }
        public static Plane? From(V a, V b, V c)
        {
            var n = (b - a).Cross(c - a); double l = n.Length;
            // The cross length is twice the triangle area; near zero means degenerate, and AddTri
            // then drops the triangle.
            if (l < 1e-12) return null; n = n * (1 / l); return new Plane(n, n.Dot(a));
        }
        public Plane Flipped() => new(N * -1, -W);
    }

    internal sealed class Poly
    {
        public List<V> Vs; public Plane Plane; public int Color;
        public Poly(List<V> vs, Plane plane, int color) { Vs = vs; Plane = plane; Color = color; }
        /// <summary>
        /// Vertices are reversed together with the plane so winding and normal still agree.
        /// </summary>
        public Poly Flipped() { var vs = new List<V>(Vs); vs.Reverse(); return new Poly(vs, Plane.Flipped(), Color); }
    }

    private sealed class Node
    {
        private Plane? _plane; private List<Poly> _polys = new(); private Node? _front, _back;

        public Node(List<Poly>? polys = null) { if (polys != null) Build(polys); }

        public void Invert()
        {
            for (int i = 0; i < _polys.Count; i++) _polys[i] = _polys[i].Flipped();
            _plane = _plane?.Flipped();
            _front?.Invert(); _back?.Invert();
            // The plane was flipped, so what lay behind it now lies in front.
            var t = _back; _back = _front; _front = t;
        }

        public List<Poly> ClipPolygons(List<Poly> polys)
        {
            // A node without a plane is an empty tree and keeps every polygon.
            if (_plane == null) return new List<Poly>(polys);
            var nf = new List<Poly>(); var nb = new List<Poly>();
            // Passing nf and nb as both the coplanar and the side lists sends a coplanar polygon
            // to the side its normal faces, so a face lying on the other solid's surface is kept
            // or dropped by its orientation.
            foreach (var p in polys) Split(_plane, p, nf, nb, nf, nb);
            nf = _front != null ? _front.ClipPolygons(nf) : nf;
            nb = _back != null ? _back.ClipPolygons(nb) : new List<Poly>();   // discard inside the other solid
            nf.AddRange(nb);
            return nf;
        }

        public void ClipTo(Node bsp)
        {
            var stack = new Stack<Node>(); stack.Push(this);
            while (stack.Count > 0) { var node = stack.Pop(); node._polys = bsp.ClipPolygons(node._polys); if (node._front != null) stack.Push(node._front); if (node._back != null) stack.Push(node._back); }
        }

        public List<Poly> AllPolygons()
        {
            var all = new List<Poly>(); var stack = new Stack<Node>(); stack.Push(this);
            while (stack.Count > 0) { var node = stack.Pop(); all.AddRange(node._polys); if (node._front != null) stack.Push(node._front); if (node._back != null) stack.Push(node._back); }
            return all;
        }

        public void Build(List<Poly> polys)
        {
            var work = new Stack<(Node Node, List<Poly> Polys)>();
            work.Push((this, polys));
            while (work.Count > 0)
            {
                var (node, ps) = work.Pop();                                  // walks the tree iteratively (explicit stack)
                if (ps.Count == 0) continue;
                var n = node;
                // Only an empty node takes the first polygon's plane; when A.Build later adds B's
                // faces, A's existing splitting planes are reused.
                n._plane ??= ps[0].Plane;
                var front = new List<Poly>(); var back = new List<Poly>();
                // Coplanar pieces from either side stay at this node; only strictly front or back
                // pieces descend.
                foreach (var p in ps) Split(node._plane!, p, node._polys, node._polys, front, back);
                if (front.Count > 0) work.Push(((n._front ??= new Node()), front));
                if (back.Count > 0) work.Push(((n._back ??= new Node()), back));
            }
        }
    }

    public sealed class Mesh
    {
        internal readonly List<Poly> Polys;
        internal Mesh(List<Poly> polys) { Polys = polys; }

        /// <summary>Build one mesh from triangles in one color (open polygon meshes are fine; degenerate triangles are dropped).</summary>
        public static Mesh From(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> triangles, int color)
        {
            var list = new List<Poly>();
            foreach (var (a, b, c) in triangles) AddTri(list, a, b, c, color);
            return new Mesh(list);
        }

        /// <summary>Build one mesh from a shape's solid groups at once, each face keeping its group's color.</summary>
        public static Mesh From(IEnumerable<SolidMeshGroup> groups)
        {
            var list = new List<Poly>();
            foreach (var group in groups)
                foreach (var (a, b, c) in group.Triangles)
                    AddTri(list, a, b, c, group.Color);
            return new Mesh(list);
        }

        private static void AddTri(List<Poly> list, Vector3 a, Vector3 b, Vector3 c, int color)
        {
            var va = new V(a.X, a.Y, a.Z); var vb = new V(b.X, b.Y, b.Z); var vc = new V(c.X, c.Y, c.Z);
            var pl = Plane.From(va, vb, vc);
            if (pl != null) list.Add(new Poly(new List<V> { va, vb, vc }, pl, color));
        }

        public bool IsEmpty => Polys.Count == 0;

        /// <summary>Group the faces back into per-color triangle soups.</summary>
        public List<SolidMeshGroup> ToGroups()
        {
            var byColor = new Dictionary<int, List<(Vector3, Vector3, Vector3)>>();
            foreach (var p in Polys)
            {
                if (!byColor.TryGetValue(p.Color, out var list)) byColor[p.Color] = list = new();
                // Fans from Vs[0]; this is valid because every piece is a triangle cut by planes
                // and so stays convex.
                for (int i = 1; i + 1 < p.Vs.Count; i++)
                {
                    var a = F(p.Vs[0]); var b = F(p.Vs[i]); var c = F(p.Vs[i + 1]);
                    // The fan can yield zero-area slivers where edges were split along a coincident
                    // or collinear seam; dropping them changes nothing geometrically.
                    if (Vector3.Cross(b - a, c - a).LengthSquared() > 1e-14f) list.Add((a, b, c));
                }
            }
            return byColor.Select(kv => new SolidMeshGroup(kv.Key, kv.Value)).ToList();
            static Vector3 F(V v) => new((float)v.X, (float)v.Y, (float)v.Z);
        }

        /// <summary>Axis-aligned bbox of all soup vertices.</summary>
        public (V Min, V Max) Bounds()
        {
            // An empty mesh returns Min above Max; Overlap is only reached after the IsEmpty
            // checks.
            var mn = new V(double.MaxValue, double.MaxValue, double.MaxValue); var mx = new V(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in Polys) foreach (var v in p.Vs)
            {
                mn = new V(Math.Min(mn.X, v.X), Math.Min(mn.Y, v.Y), Math.Min(mn.Z, v.Z));
                mx = new V(Math.Max(mx.X, v.X), Math.Max(mx.Y, v.Y), Math.Max(mx.Z, v.Z));
            }
            return (mn, mx);
        }
    }
}
