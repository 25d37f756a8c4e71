/*
 * Simulates hand-folding a flat sheet part along bend lines found from its open straight cuts, and
 * builds the folded 3D mesh together with a list of issues. FindLines turns groups of at least two
 * collinear cut segments into lines, splits them where other lines cross, and stretches the end
 * pieces to the part edge or the next line. Run cuts a band along each line out of the part
 * outline and treats the remaining islands as rigid faces. It links the faces into a tree rooted
 * at a base face and composes per-face hinge matrices down that tree. It then steps through the
 * bend groups in ascending order in 5° increments, checking at each intermediate pose that face
 * loops still close and that non-adjacent faces do not overlap. The final poses feed BuildModel,
 * AddStrips, Mapper and RayToFlat.
 */
using Clipper2Lib;
using PelmeTix.Geometry;
using PelmeTix.Domain;
using System.Numerics;

namespace PelmeTix.Nesting {

    /// <summary>Telhajlítás szimuláció: meghatározza a vonalakat, a síkidom felbontását
    /// és a vonalak körüli merev forgatást (eljárási sorrenddel, vezérlőpont-rögzítéssel).</summary>
    public static class HandBendSimulation {
        /// <summary>
        /// Width of the band cut out for a sharp bend with no radius. The 0.0404 thresholds
        /// elsewhere test for a band wider than this, which means one widened by a bend radius.
        /// </summary>
        private const double BandMm = 0.04;
        /// <summary>
        /// How far a line or band reaches past an end marked as extended. It is also the slack
        /// allowed when deciding whether another line's span crosses this one.
        /// </summary>
        private const double ExtendMm = 12;
        /// <summary>
        /// Serves both as the distance tolerance for collinearity in SameLine and as the inward
        /// offset applied to faces before the overlap tests.
        /// </summary>
        private const double InsetMm = 0.30;
        /// <summary>
        /// Angle increment for the bend animation and for slicing curved strips; a 90° bend takes
        /// 18 steps or slices.
        /// </summary>
        private const double StepDeg = 5;
        private const double EngraveLineMm = 0.40;

        /// <summary>Telhajlítás vonalak keresése: legalább két egy egyenesbe eső szakasz,
        /// kiterjesztve a csomag széléig vagy egy másik vonalig.</summary>
        public static IReadOnlyList<HandBendLine> FindLines(PartGeometry geometry) {
            // Only open contours made of a single straight segment at least 0.05 long qualify;
            // closed, multi-segment or curved cuts are ignored.
            var segs = new List<(Point2D From, Point2D To)>();
            foreach (var c in geometry.CutLines) {
                if (c.IsClosed || c.Segments.Count != 1) continue;
                if (c.Segments[0] is not LineSegment l) continue;
                if ((l.To - l.From).Length < 0.05) continue;
                segs.Add((l.From, l.To));
            }
            // Each segment joins the first group whose first segment lies on the same infinite
            // line. Only that first segment is compared, so group membership follows input order.
            var groups = new List<List<(Point2D a, Point2D b)>>();
            foreach (var s in segs) {
                bool done = false;
                foreach (var g in groups)
                    if (SameLine(g[0], s)) { g.Add(s); done = true; break; }
                if (!done) groups.Add(new List<(Point2D, Point2D)> { s });
            }
            // vetítés szerint tartomány és vetületek
            var rays = new List<(Point2D P, Point2D U, double T0, double T1, List<(Point2D a, Point2D b)> S)>();
            foreach (var g in groups) {
                // A lone segment is not a bend line. The span of a group is the minimum and
                // maximum projection of all its endpoints onto the first segment's direction,
                // measured from that segment's start.
                if (g.Count < 2) continue;
                var P = g[0].a;
                var U = Unit(g[0].b - g[0].a);
                double t0 = double.MaxValue, t1 = double.MinValue;
                foreach (var s in g) foreach (var q in new[] { s.a, s.b }) {
                    double t = (q.X - P.X) * U.X + (q.Y - P.Y) * U.Y;
                    t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
                }
                rays.Add((P, U, t0, t1, g));
            }
            // The outer boundary and holes, flattened to polylines, provide the edges that end
            // pieces are extended to.
            var rings = new List<List<Point2D>> {
                geometry.Outer.Flatten(0.02).Select(q => new Point2D(q.X, q.Y)).ToList()
            };
            foreach (var h in geometry.Holes)
                rings.Add(h.Flatten(0.02, false).Select(q => new Point2D(q.X, q.Y)).ToList());
            var result = new List<HandBendLine>();
            // For each line, the break points are the places where a non-parallel line crosses it
            // more than 1 mm inside its span, provided the crossing lies on the other line's span
            // widened by ExtendMm at both ends.
            for (int r = 0; r < rays.Count; r++) {
                var (P, U, a0lim, a1lim, segs2) = rays[r];
                var cuts = new List<double>();
                for (int o = 0; o < rays.Count; o++) {
                    if (o == r) continue;
                    var (Q, V, q0, q1, _) = rays[o];
                    double cross = U.X * V.Y - U.Y * V.X;
                    if (Math.Abs(cross) < 1e-3) continue;
                    double dx = Q.X - P.X, dy = Q.Y - P.Y;
                    // tU and tV solve P + tU·U = Q + tV·V by Cramer's rule. Both directions are
                    // unit vectors, so the values are distances from P and Q, comparable with the
                    // spans.
                    double tU = (dx * V.Y - dy * V.X) / cross;
                    double tV = (dx * U.Y - dy * U.X) / cross;
                    if (tU > a0lim + 1.0 && tU < a1lim - 1.0 && tV > q0 - ExtendMm && tV < q1 + ExtendMm)
                        cuts.Add(tU);
                }
                cuts.Sort();
                // Break points less than 1 mm after the previous one are dropped, and the last
                // point snaps to the span end. Example: span 0..50 with crossings at 20 and 20.5
                // gives the pieces 0–20 and 20–50.
                var pts = new List<double> { a0lim };
                foreach (var c in cuts) {
                    if (c - pts[^1] > 1.0) pts.Add(c);
                }
                if (a1lim - pts[^1] > 1.0) pts.Add(a1lim); else pts[^1] = a1lim;

                // Returns the distance from a piece end to the first stop along dir: a part edge
                // within 40, or a nearer crossing with another line's span widened by 0.5. Returns
                // null when neither exists, which leaves the end unmoved.
                double? Reach(Point2D from, Point2D dir) {
                    double t = RayToEdge(rings, from, dir) ?? double.MaxValue;
                    for (int o = 0; o < rays.Count; o++) {
                        if (o == r) continue;
                        var (Q, V, t0, t1, _) = rays[o];
                        double cross = dir.X * V.Y - dir.Y * V.X;
                        if (Math.Abs(cross) < 1e-3) continue;
                        double dx = Q.X - from.X, dy = Q.Y - from.Y;
                        double tU = (dx * V.Y - dy * V.X) / cross;
                        double tV = (dx * dir.Y - dy * dir.X) / cross;
                        if (tU > 1e-6 && tU < t && tV >= t0 - 0.5 && tV <= t1 + 0.5) t = tU;
                    }
                    return t == double.MaxValue ? null : t;
                }

                for (int s = 0; s + 1 < pts.Count; s++) {
                    double a0 = pts[s], a1 = pts[s + 1];
                    // A piece becomes a line only if the midpoint of at least one of the group's
                    // segments lies within it, so stretches between crossings that contain no cut
                    // are skipped.
                    int cnt = segs2.Count(d => {
                        double m = ((d.a.X + d.b.X) / 2 - P.X) * U.X + ((d.a.Y + d.b.Y) / 2 - P.Y) * U.Y;
                        return m >= a0 - 0.01 && m <= a1 + 0.01;
                    });
                    if (cnt < 1) continue;
                    var from = new Point2D(P.X + U.X * a0, P.Y + U.Y * a0);
                    var to = new Point2D(P.X + U.X * a1, P.Y + U.Y * a1);
                    // Only the first and last pieces are stretched outward. They are also the ones
                    // flagged for ExtendMm padding in Band and in the separation sampling.
                    if (s == 0 && Reach(from, new Point2D(-U.X, -U.Y)) is { } e0)
                        from = new Point2D(from.X - U.X * e0, from.Y - U.Y * e0);
                    if (s + 2 == pts.Count && Reach(to, U) is { } e1)
                        to = new Point2D(to.X + U.X * e1, to.Y + U.Y * e1);
                    // The index is the position in the result list, and it is the number that
                    // settings refer to through LineIndex.
                    result.Add(new HandBendLine(result.Count, from, to, cnt, s == 0, s + 2 == pts.Count));
                }
            }
            return result;
        }

        /// <summary>Sugárlövés a poligon legközelebbi éléig (legfeljebb 40 mm).</summary>
        private static double? RayToEdge(List<List<Point2D>> rings, Point2D p, Point2D dir) {
            // Only hits nearer than 40 count. t is a distance because every caller passes a unit
            // direction.
            double best = 40;
            bool found = false;
            foreach (var ring in rings) {
                for (int i = 0; i < ring.Count; ++i) {
                    var a = ring[i];
                    var b = ring[(i + 1) % ring.Count];
                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double cross = dir.X * ey - dir.Y * ex;
                    if (Math.Abs(cross) < 1e-12) continue;
                    double wx = a.X - p.X, wy = a.Y - p.Y;
                    // Solves p + t·dir = a + u·(b−a). Edges parallel to the ray are skipped, and u
                    // within [0,1] keeps the hit on the edge itself.
                    double t = (wx * ey - wy * ex) / cross;
                    double u = (wx * dir.Y - wy * dir.X) / cross;
                    if (t > 1e-6 && t < best && u >= -1e-9 && u <= 1 + 1e-9) { best = t; found = true; }
                }
            }
            return found ? best : null;
        }

        /// <summary>Telhajlítás: a hajlítási sorrend szerint lépésenként ellenőrzi a zárt
        /// hurkokat és az ütközéseket, majd felépíti a hajlított csomag 3D modelljét.
        /// settings=null: minden vonal 90°/felfelé (a praktikus alapalak).</summary>
        public static HandBendResult Run(PartGeometry geometry, double thicknessMm,
                IReadOnlyList<HandBendSetting> settings = null, Point2D? fixedPoint = null,
                double engraveDepthMm = 0.20, double bendRadiusMm = 0, double kFactor = 0.5) {

            var lines = FindLines(geometry);
            var issues = new List<HandBendIssue>();
            // Thickness is floored at 0.1, so half-thickness offsets and the overlap tolerance
            // never collapse to zero.
            double thick = Math.Max(thicknessMm, 0.1);
            // With no bend lines, the part is just its outline with holes, and every resulting
            // face keeps an identity pose. If there are no faces at all, the model and the mapper
            // are null.
            if (lines.Count == 0) {
                var none = new PathsD { ToPath(geometry.Outer) };
                foreach (var h in geometry.Holes) none.Add(ToPath(h));
                var f0 = GroupFaces(Clipper.Difference(none, new PathsD(), FillRule.EvenOdd, 4));
                var pose0 = f0.Select(_ => Matrix4x4.Identity).ToArray();
                return new HandBendResult(lines, f0.Count, issues,
                    f0.Count == 0 ? null : BuildModel(f0, pose0, thick, EngravingRegion(geometry), engraveDepthMm),
                    f0.Count == 0 ? null : Mapper(f0, pose0, thick),
                    RayToFlat(f0, pose0, thick));
            }
            var target = new double[lines.Count];
            var rad = new double[lines.Count];
            var bendOrder = new int[lines.Count];
            // For each line, the first setting with a matching LineIndex applies. The angle
            // defaults to 90° and is clamped to 0..180, and Up sets its sign. The radius falls
            // back to bendRadiusMm, and the order defaults to 0, with negatives raised to 0.
            for (int i = 0; i < lines.Count; ++i) {
                var cfg = settings?.FirstOrDefault(x => x.LineIndex == i);
                double sign = cfg?.AngleDeg ?? 90;
                sign = Math.Clamp(sign, 0, 180);
                target[i] = (cfg?.Up ?? true) ? sign : -sign;
                rad[i] = Math.Max(0, cfg?.RadiusMm ?? bendRadiusMm);
                bendOrder[i] = Math.Max(0, cfg?.Order ?? 0);
            }
            var neutralRadius = new double[lines.Count];
            var width = new double[lines.Count];
            // The neutral radius is the inner radius plus half the thickness. The band width is
            // the arc length unrolled at inner radius plus kFactor·thickness. Example: radius 1,
            // thickness 2, k 0.5 and 90° give (1+1)·π/2 ≈ 3.14; sharp bends use BandMm instead.
            for (int i = 0; i < lines.Count; ++i) {
                neutralRadius[i] = rad[i] > 0 ? thick / 2 + rad[i] : 0;
                double unfolded = rad[i] + Math.Clamp(kFactor, 0, 1) * thick;
                width[i] = rad[i] > 0 ? Math.Max(BandMm, Math.Abs(target[i]) * Math.PI / 180 * unfolded) : BandMm;
            }
            // Curved strips and skipped seam walls are built only when at least one line has a
            // radius.
            bool roundness = rad.Any(r => r > 0);

            var shape = new PathsD { ToPath(geometry.Outer) };
            foreach (var h in geometry.Holes) shape.Add(ToPath(h));

            // All bands are unioned and subtracted from the outline with its holes. Each line
            // becomes a thin gap, and the islands left over are the faces that rotate rigidly.
            var band = new PathsD();
            foreach (var l in lines) band.Add(Band(l, width[l.Index]));
            band = Clipper.Union(band, null, FillRule.NonZero, 4);

            var cut = Clipper.Difference(shape, band, FillRule.EvenOdd, 4);
            var faces = GroupFaces(cut);
            // With fewer than two faces nothing can bend. Every line is then reported at its
            // midpoint and no model is built.
            if (faces.Count < 2) {
                foreach (var l in lines)
                    issues.Add(new HandBendIssue(HandBendIssueKind.LineDoesNotSeparate, l.Index, 0, Mid(l)));
                return new HandBendResult(lines, faces.Count, issues, null, null, null);
            }

            // vonalonkénti elválasztások
            var separated = new List<(int A, int B, int Line)>();
            // Samples every 1 mm along the line, including the ExtendMm overhang at extended ends.
            // At each sample it probes just outside the band, half the width plus 0.2, on both
            // sides. Each distinct face pair found becomes a separation attributed to this line.
            foreach (var l in lines) {
                var u = Unit(l.To - l.From);
                var nrm = new Point2D(-u.Y, u.X);
                var delta = l.To - l.From;
                double len = delta.Length;
                var between = new HashSet<(int, int)>();
                double tStart = l.ExtendStart ? -ExtendMm : 0;
                double tEnd = len + (l.ExtendEnd ? ExtendMm : 0);
                for (double t = tStart; t <= tEnd; t += 1) {
                    var c = new Point2D(l.From.X + u.X * t, l.From.Y + u.Y * t);
                    double off = width[l.Index] / 2 + 0.2;
                    int fa = FaceAt(faces, new Point2D(c.X + nrm.X * off, c.Y + nrm.Y * off));
                    int fb = FaceAt(faces, new Point2D(c.X - nrm.X * off, c.Y - nrm.Y * off));
                    if (fa >= 0 && fb >= 0 && fa != fb)
                        between.Add((Math.Min(fa, fb), Math.Max(fa, fb)));
                }
                if (between.Count == 0)
                    issues.Add(new HandBendIssue(HandBendIssueKind.LineDoesNotSeparate, l.Index, 0, Mid(l)));
                foreach (var (pa, pb) in between) separated.Add((pa, pb, l.Index));
            }

            // alaplemez: a legnagyobb sík
            var baseFace = 0;
            for (int i = 1; i < faces.Count; ++i)
                if (faces[i].Area > faces[baseFace].Area) baseFace = i;
            // A fixed point inside a face makes that face the stationary base. A point in a gap or
            // outside the part leaves the largest face as the base.
            if (fixedPoint is { } fp) {
                int pi = FaceAt(faces, fp);
                if (pi >= 0) baseFace = pi;
            }

            // A breadth-first walk from the base face over the separations. Each newly reached
            // face records its parent face and the line it hinges on, and usedSep marks the
            // separations that form the tree. Unreached faces keep (-1,-1), stay out of order and
            // keep an identity pose.
            var parent = new (int face, int line)[faces.Count];
            Array.Fill(parent, (-1, -1));
            var order = new List<int> { baseFace };
            var visited = new bool[faces.Count];
            visited[baseFace] = true;
            var usedSep = new HashSet<int>();
            for (int h = 0; h < order.Count; ++h) {
                int from = order[h];
                for (int e = 0; e < separated.Count; ++e) {
                    var (pa, pb, li) = separated[e];
                    int next = pa == from ? pb : (pb == from ? pa : -1);
                    if (next < 0 || visited[next]) continue;
                    visited[next] = true;
                    parent[next] = (from, li);
                    usedSep.Add(e);
                    order.Add(next);
                }
            }

            // Poses are built in BFS order, so a parent's pose is always ready before its
            // children's. The hinge is applied in flat coordinates first and the parent's pose
            // after it, because System.Numerics multiplies row vectors left to right. lineFraction
            // scales each line's target angle.
            Matrix4x4[] FacePose(Func<int, double> lineFraction) {
                var poses = new Matrix4x4[faces.Count];
                for (int k = 0; k < poses.Length; ++k) poses[k] = Matrix4x4.Identity;
                foreach (int fi in order) {
                    if (fi == baseFace) continue;
                    int li = parent[fi].line;
                    poses[fi] = Hinge(lines[li], faces[fi], target[li] * lineFraction(li), width[li], neutralRadius[li]) * poses[parent[fi].face];
                }
                return poses;
            }

            // True for a line whose band was widened by a radius, whose angle is non-zero and
            // which serves as a hinge in the tree. Only these lines get a curved strip whose edges
            // replace face walls.
            bool HasStrip(int i) =>
                width[i] > 0.0404 && Math.Abs(target[i]) > 0.01 && Array.FindIndex(parent, p => p.line == i) >= 0;

            // ütközésvizsgálat a hajlítási sorrendben, lépésenként a csomag aktuális
            // (közbülső) állapotán.
            var seen = new HashSet<(HandBendIssueKind, int, int)>();
            // Faces are inset before the overlap tests, so contacts within InsetMm of an edge do
            // not register.
            var allRings = faces.Select(f => Inset(f.Rings)).ToList();
            // Groups bend in ascending Order. Each group gets ceil(largest angle / 5°) steps, at
            // least one. Example: a group whose largest angle is 90° is checked at 1/18 through
            // 18/18, with all its lines moving by the same fraction.
            var groupOrder = bendOrder.Distinct().OrderBy(x => x).ToList();
            var steps = new List<(int Group, double Frac)>();
            foreach (var g in groupOrder) {
                double maxAngle = Enumerable.Range(0, lines.Count).Where(i => bendOrder[i] == g)
                    .Select(i => Math.Abs(target[i])).DefaultIfEmpty(0).Max();
                var totalSteps = Math.Max(1, (int)Math.Ceiling(maxAngle / StepDeg));
                for (int s = 1; s <= totalSteps; ++s) steps.Add((g, (double)s / totalSteps));
            }
            for (int st = 0; st < steps.Count; ++st) {
                var (curGroup, curFrac) = steps[st];
                // The percentage of all steps completed, stored on each issue to record at which
                // point it appears.
                double progress = (st + 1) * 100.0 / steps.Count;
                // Lines in earlier groups are fully bent, lines in later groups are still flat,
                // and lines in the current group are at the current fraction.
                double Fraction(int i) => bendOrder[i] < curGroup ? 1 : (bendOrder[i] == curGroup ? curFrac : 0);
                var pose = FacePose(Fraction);
                // Separations that are not in the spanning tree close a loop of faces, so their
                // two faces must still meet along the line after posing.
                for (int e = 0; e < separated.Count; ++e) {
                    if (usedSep.Contains(e)) continue;
                    var (pa, pb, li) = separated[e];
                    var l = lines[li];
                    var d = Unit(l.To - l.From);
                    var n = new Point2D(-d.Y, d.X);
                    // dir points from the line toward the box centre of face pa. For a radius
                    // bend, each face's edge sits half the band width away from the line.
                    bool isLeft = (faces[pa].Center.X - l.From.X) * n.X + (faces[pa].Center.Y - l.From.Y) * n.Y >= 0;
                    double dir = isLeft ? 1 : -1;
                    double w = width[li];
                    // The expected gap is the chord of the bent arc, 2·r·sin(θ/2). Example: a
                    // neutral radius of 2 at 90° gives 2.83, and a sharp bend gives 0. A mismatch
                    // of more than 0.5 at either line end is reported as ClosedLoop, once per face
                    // pair.
                    double chord = neutralRadius[li] > 0 && w > 0.0404 ? 2 * neutralRadius[li] * Math.Sin(Math.Abs(target[li]) * Fraction(li) * Math.PI / 360) : 0;
                    foreach (var q in new[] { l.From, l.To }) {
                        double o = neutralRadius[li] > 0 ? w / 2 : 0;
                        var pa1 = Vector3.Transform(new Vector3((float)(q.X + n.X * dir * o), (float)(q.Y + n.Y * dir * o), 0), pose[pa]);
                        var pb1 = Vector3.Transform(new Vector3((float)(q.X - n.X * dir * o), (float)(q.Y - n.Y * dir * o), 0), pose[pb]);
                        if (Math.Abs(Vector3.Distance(pa1, pb1) - chord) > 0.5 && seen.Add((HandBendIssueKind.ClosedLoop, pa, pb)))
                            issues.Add(new HandBendIssue(HandBendIssueKind.ClosedLoop, li, progress, faces[pa].Center));
                    }
                }
                // Every face pair except direct parent and child is tested in both directions,
                // since Hits samples only its first face. A pair is reported at most once, tagged
                // with the first face's hinge line or else the second's.
                for (int ai = 0; ai < faces.Count; ++ai)
                    for (int bi = ai + 1; bi < faces.Count; ++bi) {
                        if (parent[ai].face == bi || parent[bi].face == ai) continue;
                        if (seen.Contains((HandBendIssueKind.Overlap, ai, bi))) continue;
                        if (Hits(faces[ai], allRings[ai], pose[ai], allRings[bi], pose[bi], thick) ||
                            Hits(faces[bi], allRings[bi], pose[bi], allRings[ai], pose[ai], thick)) {
                            seen.Add((HandBendIssueKind.Overlap, ai, bi));
                            int lineIdx = parent[ai].line >= 0 ? parent[ai].line : parent[bi].line;
                            issues.Add(new HandBendIssue(HandBendIssueKind.Overlap, lineIdx, progress, faces[ai].Center));
                        }
                    }
            }
            // The final model uses every line fully bent.
            var finalPose = FacePose(_ => 1);
            Func<PointD, PointD, bool> skip = null;
            Action<List<(Vector3 A, Vector3 B, Vector3 C)>> extra = null;
            if (roundness) {
                // For radius bends, a face boundary edge with both ends within 0.02 of a strip
                // edge, half the width from a hinge line, is a seam with the curved strip and gets
                // no side wall.
                skip = (PointD a, PointD b) => {
                    for (int i = 0; i < lines.Count; i++) {
                        if (!HasStrip(i)) continue;
                        var l = lines[i];
                        var u = Unit(l.To - l.From);
                        double w = width[i] / 2;
                        double da = Math.Abs((a.x - l.From.X) * -u.Y + (a.y - l.From.Y) * u.X);
                        double db = Math.Abs((b.x - l.From.X) * -u.Y + (b.y - l.From.Y) * u.X);
                        if (Math.Abs(da - w) < .02 && Math.Abs(db - w) < .02) return true;
                    }
                    return false;
                };
                extra = (tris) => AddStrips(tris, shape, lines, width, target, neutralRadius, parent, faces, finalPose, thick);
            }
            return new HandBendResult(lines, faces.Count, issues,
                BuildModel(faces, finalPose, thick, EngravingRegion(geometry), engraveDepthMm, skip, extra),
                Mapper(faces, finalPose, thick), RayToFlat(faces, finalPose, thick));
        }

        /// <summary>
        /// Returns a function that places a flat point on the top surface (z = thickness/2) of its
        /// folded face. A point inside a face uses that face; a point in a band gap or outside uses
        /// the face whose bounding box is nearest. The result is null only when there are no faces.
        /// </summary>
        private static Func<Point2D, Vector3?> Mapper(List<Face> faces, Matrix4x4[] pose, double thick) {
            float z = (float)thick / 2;
            return p => {
                int best = -1;
                double d0 = double.MaxValue;
                for (int i = 0; i < faces.Count; i++) {
                    if (Inside(faces[i].Rings, p.X, p.Y)) { best = i; d0 = 0; break; }
                    double dx = Math.Max(Math.Max(faces[i].Box.X0 - p.X, 0), p.X - faces[i].Box.X1), dy = Math.Max(Math.Max(faces[i].Box.Y0 - p.Y, 0), p.Y - faces[i].Box.Y1);
                    double d2 = dx * dx + dy * dy;
                    if (d2 < d0) { d0 = d2; best = i; }
                }
                return best < 0 ? null : Vector3.Transform(new Vector3((float)p.X, (float)p.Y, z), pose[best]);
            };
        }

        /// <summary>Sugár és a síkidomok felső/alsó lapjának metszése; a legkisebb
        /// pozitív t-jű találat marad.</summary>
        private static Func<Vector3, Vector3, (Point2D Point, float T)?> RayToFlat(List<Face> faces, Matrix4x4[] pose, double thick) {
            float z = (float)thick / 2;
            // Each face is tested in its own flat frame by running the ray through the inverse
            // pose, with a non-invertible pose falling back to identity. The map is affine, so t
            // remains the same ray parameter for every face and can be compared across faces.
            var inverse = new Matrix4x4[pose.Length];
            for (int i = 0; i < pose.Length; i++) if (!Matrix4x4.Invert(pose[i], out inverse[i])) inverse[i] = Matrix4x4.Identity;
            return (origin, dir) => {
                (Point2D Point, float T)? best = null;
                for (int i = 0; i < faces.Count; i++) {
                    var o = Vector3.Transform(origin, inverse[i]);
                    var d = Vector3.TransformNormal(dir, inverse[i]);
                    // A ray parallel to the sheet plane in this frame cannot hit the top or bottom
                    // surface.
                    if (Math.Abs(d.Z) < 1e-9f) continue;
                    foreach (var plane in new[] { z, -z }) {
                        float t = (plane - o.Z) / d.Z;
                        if (t <= 0 || best is { } b && t >= b.T) continue;
                        double x = o.X + d.X * t, y = o.Y + d.Y * t;
                        if (Inside(faces[i].Rings, x, y))
                            best = (new Point2D(x, y), t);
                    }
                }
                return best;
            };
        }

        /// <summary>
        /// Triangulates the rings and adds each triangle at height z, wound counterclockwise in the
        /// plane so it faces +z before the pose m is applied. A failed triangulation adds nothing.
        /// </summary>
        private static void AddFlat(List<(Vector3, Vector3, Vector3)> tris, PathsD rings, float z, Matrix4x4 m) {
            Vector3 P(double x, double y) => Vector3.Transform(new Vector3((float)x, (float)y, z), m);
            var res = Clipper.Triangulate(rings, 4, out var solution, true);
            if (res != TriangulateResult.success) return;
            foreach (var region in solution) {
                // Only triangles are used, and vertices are swapped where the triangulator
                // returned clockwise triangles.
                if (region.Count != 3) continue;
                bool ccw = Clipper.IsPositive(region);
                var a = region[0];
                var b = region[ccw ? 1 : 2];
                var c = region[ccw ? 2 : 1];
                tris.Add((P(a.x, a.y), P(b.x, b.y), P(c.x, c.y)));
            }
        }

        /// <summary>Gravírozási terület egységes tartomány-reprezentációra. Zárt, fill-jelzővel
        /// ellátott kontúr kitöltött felület; minden más rajzoló kontúr körvonalkefe 0.4 mm vastagsággal.</summary>
        private static PathsD EngravingRegion(PartGeometry geometry) {
            var closedFills = new PathsD();
            var open = new PathsD();
            var closedStrokes = new PathsD();
            foreach (var c in geometry.Marking) {
                var pts = c.Flatten(0.02);
                if (pts.Count < 2) continue;
                var p = new PathD(pts.Select(q => new PointD(q.X, q.Y)));
                // A filled closed contour needs at least three points to enclose an area. Other
                // closed contours are drawn as outlined rings, and open ones as polylines with
                // round ends.
                if (c.IsClosed && c.Fill && p.Count >= 3) closedFills.Add(p);
                else if (c.IsClosed) closedStrokes.Add(p);
                else open.Add(p);
            }
            var result = new PathsD();
            if (closedFills.Count > 0)
                result.AddRange(Clipper.Union(closedFills, null, FillRule.EvenOdd, 4));
            // An offset of 0.2 on each side gives a stroke 0.4 mm wide.
            if (open.Count > 0) result.AddRange(Clipper.InflatePaths(open, 0.2, JoinType.Round, EndType.Round, 2, 4));
            if (closedStrokes.Count > 0) result.AddRange(Clipper.InflatePaths(closedStrokes, 0.2, JoinType.Round, EndType.Joined, 2, 4));
            // A final NonZero union merges overlapping fills and strokes into a single region; an
            // empty region is returned unchanged.
            return result.Count == 0 ? result : Clipper.Union(result, null, FillRule.NonZero, 4);
        }

        /// <summary>Lemez 3D modellje; skipWall kihagyja a megadott oldalfalakat,
        /// extra további háromszögeket ad hozzá.</summary>
        private static BendModel BuildModel(List<Face> faces, Matrix4x4[] pose, double thick,
                PathsD engraving, double engraveDepth,
                Func<PointD, PointD, bool> skipWall = null,
                Action<List<(Vector3 A, Vector3 B, Vector3 C)>> extra = null) {
            var tris = new List<(Vector3, Vector3, Vector3)>();
            float half = (float)thick / 2;
            // Engraving depth is limited to half the thickness, so the recess floor never goes
            // below the mid-plane. A depth of 0 or the absence of markings disables engraving.
            float eDepth = (float)Math.Clamp(engraveDepth, 0, thick * 0.5);
            for (int i = 0; i < faces.Count; ++i) {
                var m = pose[i];
                Vector3 P(double x, double y, float z) => Vector3.Transform(new Vector3((float)x, (float)y, z), m);
                var engraved = new PathsD();
                if (eDepth > 0 && engraving.Count > 0)
                    engraved = Clipper.Intersect(engraving, faces[i].Rings, FillRule.NonZero, 4);
                // The top of an engraved face is split into two levels: this remainder and the
                // engraved part.
                var unengraved = engraved.Count == 0 ? faces[i].Rings : Clipper.Difference(faces[i].Rings, engraved, FillRule.NonZero, 4);
                // The bottom at -half reuses the face triangulation with reversed winding so that
                // it faces down. The same triangles form the top only when the face has no
                // engraving.
                if (Clipper.Triangulate(faces[i].Rings, 4, out var solution, true) == TriangulateResult.success)
                foreach (var region in solution) {
                    if (region.Count != 3) continue;
                    bool ccw = Clipper.IsPositive(region);
                    var a = region[0];
                    var b = region[ccw ? 1 : 2];
                    var c = region[ccw ? 2 : 1];
                    tris.Add((P(a.x, a.y, -half), P(c.x, c.y, -half), P(b.x, b.y, -half)));
                    if (engraved.Count == 0)
                        tris.Add((P(a.x, a.y, half), P(b.x, b.y, half), P(c.x, c.y, half)));
                }
                // With engraving, the top is built from the two regions separately. Each engraved
                // ring edge then gets a vertical quad from the top surface down to the recess
                // floor.
                if (engraved.Count > 0) {
                    AddFlat(tris, unengraved, half, m);
                    AddFlat(tris, engraved, half - eDepth, m);
                    foreach (var ring in engraved) for (int v = 0; v < ring.Count; ++v) {
                        var p = ring[v];
                        var q = ring[(v + 1) % ring.Count];
                        tris.Add((P(p.x, p.y, half), P(q.x, q.y, half - eDepth), P(p.x, p.y, half - eDepth)));
                        tris.Add((P(p.x, p.y, half), P(q.x, q.y, half), P(q.x, q.y, half - eDepth)));
                    }
                }
                // Side walls run through the full thickness around every outer and hole ring,
                // except the walls the caller marks as strip seams.
                foreach (var ring in faces[i].Rings)
                    for (int v = 0; v < ring.Count; ++v) {
                        var p = ring[v];
                        var q = ring[(v + 1) % ring.Count];
                        if (skipWall?.Invoke(p, q) == true) continue;
                        tris.Add((P(p.x, p.y, -half), P(q.x, q.y, -half), P(q.x, q.y, half)));
                        tris.Add((P(p.x, p.y, -half), P(q.x, q.y, half), P(p.x, p.y, half)));
                    }
            }
            // Curved strip triangles are appended after all faces.
            extra?.Invoke(tris);
            return new BendModel(tris);
        }

        /// <summary>
        /// Builds the curved band between the parent face and the child face for each hinge line
        /// that has a radius. The band region is cut across its width into at least two slices,
        /// each about StepDeg of rotation. Every vertex is swung about an axis parallel to the line
        /// by the full angle times its fraction across the band, then placed with the parent's
        /// pose.
        /// </summary>
        private static void AddStrips(List<(Vector3, Vector3, Vector3)> tris, PathsD shape,
                IReadOnlyList<HandBendLine> lines, double[] width, double[] target, double[] rn,
                (int face, int line)[] parent, List<Face> faces, Matrix4x4[] pose, double thick) {
            float half = (float)thick / 2;
            for (int i = 0; i < lines.Count; ++i) {
                double w = width[i];
                double rnEff = rn[i];
                if (w <= 0.0404 || Math.Abs(target[i]) < 0.01 || rnEff <= 0) continue;
                // pIdx is the first face hinged on this line, which is the child. n points toward
                // it, so "across" runs from 0 at the parent-side edge to w at the child-side edge.
                int pIdx = Array.FindIndex(parent, p => p.line == i);
                if (pIdx < 0) continue;
                var l = lines[i];
                var d = Unit(l.To - l.From);
                var nrm = new Point2D(-d.Y, d.X);
                double outward = (faces[pIdx].Center.X - l.From.X) * nrm.X + (faces[pIdx].Center.Y - l.From.Y) * nrm.Y >= 0 ? 1 : -1;
                var n = new Point2D(nrm.X * outward, nrm.Y * outward);
                var parentpose = pose[parent[pIdx].face];
                double up = target[i] >= 0 ? 1 : -1;
                // The angle sign follows Hinge: it is flipped for children on the negative normal
                // side. This way the strip's far edge lands where Hinge puts the child face.
                double angleTotal = target[i] * Math.PI / 180 * outward;
                var axis = new Vector3((float)d.X, (float)d.Y, 0);
                double delta = (l.To - l.From).Length;
                var strip = Clipper.Intersect(shape, new PathsD { Band(l, w) }, FillRule.EvenOdd, 4);
                if (strip.Count == 0) continue;
                // Example: 90° gives 18 slices, each w/18 wide and spanning 5° of rotation. Small
                // angles still get two slices.
                int slices = Math.Max(2, (int)Math.Ceiling(Math.Abs(target[i]) / StepDeg));
                // lo..hi covers the band, the ExtendMm overhangs and a 1 mm margin, so every slice
                // rectangle spans the whole strip lengthwise.
                double lo = -ExtendMm - 1, hi = delta + ExtendMm + 1;

                PointD At(double t, double off) =>
                    new(l.From.X + d.X * t + n.X * (off - w / 2), l.From.Y + d.Y * t + n.Y * (off - w / 2));

                double Across(double x, double y) =>
                    Math.Clamp((x - l.From.X) * n.X + (y - l.From.Y) * n.Y + w / 2, 0, w);

                // Keeps the point's position along the line but starts from the parent-side edge
                // at that position, discarding the across offset. It then swings the point about a
                // centre up·rnEff above that edge by angleTotal·across/w. Across 0 stays in place
                // and across w gets the full bend.
                Vector3 Bent(double x, double y, float z) {
                    double along = (x - l.From.X) * d.X + (y - l.From.Y) * d.Y;
                    double across = Across(x, y);
                    var basePt = new Vector3((float)(l.From.X + d.X * along - n.X * w / 2), (float)(l.From.Y + d.Y * along - n.Y * w / 2), 0);
                    var center = basePt + new Vector3(0, 0, (float)(up * rnEff));
                    var offset = new Vector3(basePt.X, basePt.Y, z) - center;
                    var rot = Matrix4x4.CreateFromAxisAngle(axis, (float)(angleTotal * across / w));
                    return Vector3.Transform(center + Vector3.Transform(offset, rot), parentpose);
                }

                for (int k = 0; k < slices; ++k) {
                    double inner = k * w / slices, outer = (k + 1) * w / slices;
                    var piece = new PathD { At(lo, inner), At(hi, inner), At(hi, outer), At(lo, outer) };
                    var part = Clipper.Intersect(strip, new PathsD { piece }, FillRule.NonZero, 4);
                    if (part.Count == 0) continue;
                    // Adds the top and bottom surfaces of the slice, wound the same way as in
                    // BuildModel.
                    if (Clipper.Triangulate(part, 4, out var solution, true) == TriangulateResult.success)
                        foreach (var ring in solution) {
                            if (ring.Count != 3) continue;
                            bool ccw = Clipper.IsPositive(ring);
                            var a = ring[0];
                            var b = ring[ccw ? 1 : 2];
                            var c = ring[ccw ? 2 : 1];
                            tris.Add((Bent(a.x, a.y, half), Bent(b.x, b.y, half), Bent(c.x, c.y, half)));
                            tris.Add((Bent(a.x, a.y, -half), Bent(c.x, c.y, -half), Bent(b.x, b.y, -half)));
                        }
                    // Walls follow the slice outline, except for edges lying on a slice boundary.
                    // Those are inner seams between slices or the strip's joins with the two
                    // faces.
                    foreach (var ring in part) for (int v = 0; v < ring.Count; ++v) {
                            var p = ring[v]; var q = ring[(v + 1) % ring.Count];
                            double dp = Across(p.x, p.y), dq = Across(q.x, q.y);
                            bool atSep = false;
                            for (int kk = 0; kk <= slices && !atSep; ++kk) {
                                double x = kk * w / slices;
                                atSep = Math.Abs(dp - x) < 0.001 && Math.Abs(dq - x) < 0.001;
                            }
                            if (atSep) continue;
                            tris.Add((Bent(p.x, p.y, -half), Bent(q.x, q.y, -half), Bent(q.x, q.y, half)));
                            tris.Add((Bent(p.x, p.y, -half), Bent(q.x, q.y, half), Bent(p.x, p.y, half)));
                        }
                }
            }
        }

        /// <summary>
        /// Each counterclockwise ring starts a face, and each clockwise ring becomes a hole of the
        /// first face whose outer ring contains the hole's first vertex; a hole inside no face is
        /// dropped. Box and Center come from the outer ring's bounding box, and Center is what Run,
        /// Hinge and AddStrips use to tell which side of a line a face lies on.
        /// </summary>
        private static List<Face> GroupFaces(PathsD paths) {
            var faces = new List<Face>();
            foreach (var p in paths) if (p.Count >= 3 && Clipper.IsPositive(p))
                    faces.Add(new Face { Rings = { p } });
            foreach (var p in paths) if (p.Count >= 3 && !Clipper.IsPositive(p))
                foreach (var f in faces)
                    if (Contains(f.Rings[0], p[0].x, p[0].y)) { f.Rings.Add(p); break; }
            foreach (var f in faces) {
                f.Area = f.Rings.Sum(r => Math.Abs(Clipper.Area(r)));
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (var pt in f.Rings[0]) {
                    x0 = Math.Min(x0, pt.x); y0 = Math.Min(y0, pt.y);
                    x1 = Math.Max(x1, pt.x); y1 = Math.Max(y1, pt.y);
                }
                f.Box = (x0, y0, x1, y1);
                f.Center = new Point2D((x0 + x1) / 2, (y0 + y1) / 2);
            }
            return faces;
        }

        /// <summary>
        /// Returns the index of the first face whose rings contain p, or -1.
        /// </summary>
        private static int FaceAt(List<Face> faces, Point2D p) {
            for (int i = 0; i < faces.Count; ++i)
                if (Inside(faces[i].Rings, p.X, p.Y)) return i;
            return -1;
        }

        /// <summary>
        /// Applies the even-odd rule over all rings: a point inside the outer ring counts once, and
        /// a point inside a hole counts twice, which makes it outside.
        /// </summary>
        private static bool Inside(PathsD rings, double x, double y) {
            int n = 0;
            foreach (var r in rings) if (Contains(r, x, y)) n++;
            return (n & 1) == 1;
        }

        /// <summary>
        /// Crossing-number test: the result toggles for each edge that straddles the point's y and
        /// lies to the right of x.
        /// </summary>
        private static bool Contains(PathD ring, double x, double y) {
            bool c = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].y > y) != (ring[j].y > y) &&
                    x < (ring[j].x - ring[i].x) * (y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x) c = !c;
            return c;
        }

        /// <summary>
        /// Shrinks the rings by InsetMm with miter joins, so a face narrower than twice InsetMm
        /// disappears from the overlap tests.
        /// </summary>
        private static PathsD Inset(PathsD rings) => Clipper.InflatePaths(rings, -InsetMm, JoinType.Miter, EndType.Polygon, 2, 4);
        private static PathD ToPath(Contour c) => new(c.Flatten(0.02).Select(p => new PointD(p.X, p.Y)));

        /// <summary>A hajlítási vonal menti, a kiterjesztett végekig érő téglalap.</summary>
        private static PathD Band(HandBendLine l, double width) {
            var u = Unit(l.To - l.From);
            var nrm = new Point2D(-u.Y, u.X);                        // telhajlítás normál
            double u0 = l.ExtendStart ? ExtendMm : 0;
            double u1 = l.ExtendEnd ? ExtendMm : 0;
            var a = new Point2D(l.From.X - u.X * u0, l.From.Y - u.Y * u0);
            var b = new Point2D(l.To.X + u.X * u1, l.To.Y + u.Y * u1);
            // Half the width on each side keeps the rectangle centred on the line.
            var w = width / 2;
            return new PathD {
                new PointD(a.X + nrm.X * w, a.Y + nrm.Y * w),
                new PointD(b.X + nrm.X * w, b.Y + nrm.Y * w),
                new PointD(b.X - nrm.X * w, b.Y - nrm.Y * w),
                new PointD(a.X - nrm.X * w, a.Y - nrm.Y * w)
            };
        }

        private static Point2D Mid(HandBendLine l) =>
            new((l.From.X + l.To.X) / 2, (l.From.Y + l.To.Y) / 2);

        /// <summary>
        /// A near-zero vector yields (1,0) instead of dividing by zero.
        /// </summary>
        private static Point2D Unit(Point2D v) {
            double len = v.Length;
            return len < 1e-12 ? new Point2D(1, 0) : new Point2D(v.X / len, v.Y / len);
        }

        /// <summary>
        /// Two segments count as collinear if the sine of the angle between them is at most 0.01
        /// (about 0.57°) and both endpoints of d lie within InsetMm of g's infinite line. Opposite
        /// directions also match.
        /// </summary>
        private static bool SameLine((Point2D a, Point2D b) g, (Point2D a, Point2D b) d) {
            var u = Unit(g.b - g.a);
            double Dist(Point2D p) => Math.Abs((p.X - g.a.X) * u.Y - (p.Y - g.a.Y) * u.X);
            var du = Unit(d.b - d.a);
            if (Math.Abs(u.X * du.Y - u.Y * du.X) > 0.01) return false;
            return Dist(d.a) < InsetMm && Dist(d.b) < InsetMm;
        }

        /// <summary>
        /// Rotates a child face about its hinge line. A positive angle turns the face toward +z on
        /// either side of the line, because the angle is negated for faces whose box centre lies on
        /// the negative normal side. A sharp bend pivots about the line through From at z = 0.
        /// </summary>
        private static Matrix4x4 Hinge(HandBendLine l, Face face, double signedAngleDeg,
                double width = 0, double rn = 0) {
            var u = Unit(l.To - l.From);
            var n = new Point2D(-u.Y, u.X);
            double side = (face.Center.X - l.From.X) * n.X + (face.Center.Y - l.From.Y) * n.Y;
            var a = (float)(signedAngleDeg * Math.PI / 180 * (side >= 0 ? 1 : -1));
            var axis = new Vector3((float)u.X, (float)u.Y, 0);
            // With a radius, the child is first shifted by the full band width toward the parent.
            // It is then rotated about an axis at height ±rn above the parent-side band edge,
            // which matches where AddStrips places the strip's far edge.
            if (rn > 0 && width > 0.0404) {
                double outward = side >= 0 ? 1 : -1;
                var o = new Point2D(n.X * outward, n.Y * outward);
                var p = new Vector3((float)(l.From.X - o.X * width / 2), (float)(l.From.Y - o.Y * width / 2),
                    (float)(signedAngleDeg >= 0 ? rn : -rn));
                return Matrix4x4.CreateTranslation((float)(-o.X * width), (float)(-o.Y * width), 0) *
                    Matrix4x4.CreateTranslation(-p) * Matrix4x4.CreateFromAxisAngle(axis, a) * Matrix4x4.CreateTranslation(p);
            }
            var pivot = new Vector3((float)l.From.X, (float)l.From.Y, 0);
            return Matrix4x4.CreateTranslation(-pivot) * Matrix4x4.CreateFromAxisAngle(axis, a) * Matrix4x4.CreateTranslation(pivot);
        }

        /// <summary>Két lehajlított síkidom laterális átfedése (a csomag teljes vastagsága).</summary>
        private static bool Hits(Face a, PathsD ringsA, Matrix4x4 ma, PathsD ringsB, Matrix4x4 mb, double thick) {
            if (!Matrix4x4.Invert(mb, out var inverse)) return false;
            // Samples a grid over a's bounding box at a pitch of max(1.5, longer side/40); a
            // 100-long face gives a pitch of 2.5 and about 40×40 points. Each point inside a is
            // taken to world space by ma and into b's flat frame by the inverse of mb.
            double step = Math.Max(1.5, Math.Max(a.Box.X1 - a.Box.X0, a.Box.Y1 - a.Box.Y0) / 40);
            for (double x = a.Box.X0 + step / 2; x < a.Box.X1; x += step)
                for (double y = a.Box.Y0 + step / 2; y < a.Box.Y1; y += step) {
                    if (!Inside(ringsA, x, y)) continue;
                    var p = Vector3.Transform(Vector3.Transform(new Vector3((float)x, (float)y, 0), ma), inverse);
                    // A hit requires the point to lie within 0.9·thickness of b's mid-plane and
                    // inside b's rings. A non-invertible mb never reports a hit.
                    if (Math.Abs(p.Z) < thick * 0.9 && Inside(ringsB, p.X, p.Y)) return true;
                }
            return false;
        }

        /// <summary>
        /// Rings holds the outer ring first and its holes after it. GroupFaces fills in the area,
        /// the bounding box and the box centre.
        /// </summary>
        private sealed class Face {
            public PathsD Rings { get; } = new();
            public double Area;
            public Point2D Center;
            public (double X0, double Y0, double X1, double Y1) Box;
        }
    }
}
