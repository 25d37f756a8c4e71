using System;
using System.Collections.Generic;
using System.Linq;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.Editor.Sketching
{
    public sealed partial class SketchEditor
    {
        /// <summary>One step of the smart dimensioning chain: it picks the reference the way a
        /// CAD sketcher’s smart dimension does.</summary>
        /// <remarks>
        /// Point as first pick → distance to the next point (or the point’s projection onto a
        /// second-picked line). Line first → its length. Line pick then a *different* line pick
        /// → angle between them when they meet; two parallel lines → their gap. Circle →
        /// diameter (hole) or radius (arc). The dimension is placed at the cursor.
        /// </remarks>
        private void SmartClick(double pickRadius)
        {
            // First click only records a pick; every later click either extends the chain or
            // completes it.
            if (_smart1 == null)
            {
                _smart1 = PickAtCursor(pickRadius, midpoints: false);
                return;
            }
            var first = _smart1.Value;

            // A point first: the second pick is another point, the center of a circle or arc,
            // or a line the point is projected onto.
            if (first.Point != null && _smartPoint2 == null && _smartLine2 == null)
            {
                var second = PickAtCursor(pickRadius, midpoints: false);
                // A second point only counts when it differs from the first, so a repeated click
                // on the same point does nothing.
                if (second != null && second.Value.Point != null &&
                    second.Value.Point != first.Point)
                {
                    _smartPoint2 = second.Value.Point;
                    return;
                }
                // A hit without a point: a circle or arc gives its center, a line its projection.
                if (second != null && second.Value.Point == null &&
                    CenterOf(second.Value.Entity) is { } c2 && second.Value.Entity != first.Point.Value.Entity)
                    _smartPoint2 = c2.Point;
                else if (second != null && second.Value.Point == null && Sketch.Find(second.Value.Entity) is SketchLine &&
                         second.Value.Entity != first.Point.Value.Entity)
                    _smartLine2 = second.Value.Entity;
                // Returns even when nothing usable was hit, so a miss leaves the first pick in
                // place for another try.
                return;
            }

            // A circle or arc with a line or another circle: measure from its center.
            if (first.Point == null && _smartLine2 == null && _smartPoint2 == null)
            {
                // The second pick skips the first entity, so clicking the same circle or line
                // twice never pairs it with itself.
                SketchEntity p2 = Pick(Cursor.Point, pickRadius, e => e.Id != first.Entity);
                if (p2 != null)
                {
                    RelatePick? c2 = CenterOf(first.Entity);
                    RelatePick? c1 = CenterOf(p2.Id);
                    // Whichever of the two picks is the circle or arc supplies the center point;
                    // the other becomes the line or second center. Two lines fall through to the
                    // angle/gap branch below.
                    if (c2 is { } center && p2 is SketchLine)
                    {
                        _smart1 = center;
                        _smartLine2 = p2.Id;
                        return;
                    }
                    else if (c1 is { } center1 && Sketch.Find(first.Entity) is SketchLine)
                    {
                        _smart1 = center1;
                        _smartLine2 = first.Entity;
                        return;
                    }
                    else if (c2 is { } center2 && c1 is { } center1b)
                    {
                        _smart1 = center2;
                        _smartPoint2 = center1b.Point;
                        return;
                    }
                }
            }

            // Only reached with a line as the first pick, since the circle/arc branch above
            // returns whenever it pairs anything. A second line is stored for the final click
            // without placing a dimension yet.
            if (first.Point == null && _smartLine2 == null && _smartPoint2 == null &&
                Sketch.Find(first.Entity) is SketchLine firstLine &&
                Pick(Cursor.Point, pickRadius, e => e.Id != first.Entity) is SketchLine secondLine)
            {
                // Meeting lines place an angle; parallel lines measure their gap.
                if (SketchMath.LineIntersection(
                        firstLine.A, firstLine.B, secondLine.A, secondLine.B) is null)
                {
                    // Parallel lines: the first reference becomes the second line's start point
                    // and the first line becomes the target, so the chain finishes as a
                    // point-to-line gap rather than an angle.
                    _smart1 = new RelatePick(secondLine.Id, new SketchPointRef(secondLine.Id, PointRole.Start), secondLine.A);
                    _smartLine2 = firstLine.Id;
                }
                else _smartLine2 = secondLine.Id;
                return;
            }

            // Final click: whatever the chain holds is placed at the cursor, and all three chain
            // slots are reset even if no dimension could be built.
            var dimension = SmartDimensionAt(Cursor.Point);
            if (dimension != null) AddDimension(dimension);
            _smart1 = null;
            _smartPoint2 = null;
            _smartLine2 = null;
        }

        /// <summary>The center of a circle or arc, or null for any other entity.</summary>
        private RelatePick? CenterOf(Guid id)
        {
            switch (Sketch.Find(id))
            {
                case SketchCircle c: return new RelatePick(
                    c.Id, new SketchPointRef(c.Id, PointRole.Center), c.Center);
                case SketchArc a: return new RelatePick(
                    a.Id, new SketchPointRef(a.Id, PointRole.Center), a.Center);
            }
            return null;
        }

        /// <summary>The dimension the current smart chain places at a location, or null.</summary>
        private SketchDimension SmartDimensionAt(Point2D location)
        {
            if (_smart1 is not { } first) return null;
            if (first.Point is { } firstRef)
            {
                // A point reference: distance/projection from another point or a line.
                if (SketchRefs.Point(Sketch, firstRef) is not { } p1) return null;
                if (_smartLine2 is { } l2 && Sketch.Find(l2) is SketchLine line && line.Length > 1e-9)
                {
                    // When the point is a circle or arc center, the line's start comes first in
                    // the dimension and the center second; otherwise the picked point comes first.
                    bool onCenter = firstRef.Role == PointRole.Center;
                    var end = new SketchPointRef(l2, PointRole.Start);   // the line’s start point as second reference
                    // A vertical line (equal X) is measured horizontally from the point to the
                    // line's start, because only X differs across the gap; the horizontal-line
                    // case below is the mirror.
                    if (Math.Abs(line.A.X - line.B.X) < 1e-9)
                        return onCenter
                            ? new SketchDimension(DimensionKind.Horizontal, line.A, p1, location)
                                { Ref1 = end, Ref2 = firstRef }
                            : new SketchDimension(DimensionKind.Horizontal, p1, line.A, location)
                                { Ref1 = firstRef, Ref2 = end };
                    if (Math.Abs(line.A.Y - line.B.Y) < 1e-9)
                        return onCenter
                            ? new SketchDimension(DimensionKind.Vertical, line.A, p1, location)
                                { Ref1 = end, Ref2 = firstRef }
                            : new SketchDimension(DimensionKind.Vertical, p1, line.A, location)
                                { Ref1 = firstRef, Ref2 = end };
                    var d = (line.B - line.A) * (1.0 / line.Length);
                    // Projects p1 onto the infinite line through A with unit direction d: foot = A
                    // + d·((p1−A)·d). E.g. A=(0,0), B=(10,0), p1=(3,4) gives foot (3,0). The foot
                    // may fall outside the segment.
                    var foot = line.A + d * (d.X * (p1.X - line.A.X) + d.Y * (p1.Y - line.A.Y));
                    return new SketchDimension(DimensionKind.Aligned, p1, foot, location)
                        { Ref1 = firstRef, Target = l2 };
                }
                if (_smartPoint2 is not { } secondRef || SketchRefs.Point(Sketch, secondRef) is not { } p2) return null;
                return OrientedLinear(p1, p2, location, slanted: false) with { Ref1 = firstRef, Ref2 = secondRef };
            }
            switch (Sketch.Find(first.Entity))
            {
                case SketchCircle circle:
                    return CircleDimensionOf(circle.Center, circle.Radius, location, DimensionKind.Diameter) with
                        { Target = circle.Id };
                case SketchArc arc:
                    return CircleDimensionOf(arc.Center, arc.Radius, location, DimensionKind.Radius) with
                        { Target = arc.Id };
                case SketchLine firstLine:
                    if (_smartLine2 is { } sl2 && Sketch.Find(sl2) is SketchLine otherLine)
                        return AngleDimension(firstLine, otherLine, location);
                    bool slanted = Math.Abs(firstLine.A.X - firstLine.B.X) > 1e-9 &&
                                   Math.Abs(firstLine.A.Y - firstLine.B.Y) > 1e-9;
                    return OrientedLinear(firstLine.A, firstLine.B, location, slanted) with
                        { Ref1 = new SketchPointRef(firstLine.Id, PointRole.Start),
                          Ref2 = new SketchPointRef(firstLine.Id, PointRole.End) };
            }
            return null;
        }

        /// <summary>A linear dimension in the orientation SmartOrientation asks for; otherwise a
        /// slanted span measures aligned and any other span follows LinearKind.</summary>
        private SketchDimension OrientedLinear(Point2D p1, Point2D p2, Point2D location, bool slanted)
        {
            var kind = SmartOrientation switch
            {
                DimensionOrientation.Horizontal => DimensionKind.Horizontal,
                DimensionOrientation.Vertical => DimensionKind.Vertical,
                DimensionOrientation.Aligned => DimensionKind.Aligned,
                _ => slanted ? DimensionKind.Aligned : LinearKind(p1, p2, location)
            };
            return new SketchDimension(kind, p1, p2, location);
        }

        /// <summary>
        /// The default linear orientation for a span and a cursor placement: horizontal while the
        /// cursor lies above or below the span, vertical while it lies beside it; otherwise the
        /// axis whose extent is longer.
        /// </summary>
        private static DimensionKind LinearKind(Point2D p1, Point2D p2, Point2D location)
        {
            double minX = Math.Min(p1.X, p2.X), maxX = Math.Max(p1.X, p2.X);
            double minY = Math.Min(p1.Y, p2.Y), maxY = Math.Max(p1.Y, p2.Y);
            // Cursor above or below the span's Y range: the dimension line runs horizontally and
            // measures X. Cursor left or right of the X range: it measures Y. When both or neither
            // hold, the longer extent wins and ties go horizontal.
            bool besideX = location.Y > maxY || location.Y < minY;   // beyond an end on X ⇒ horizontal
            bool besideY = location.X > maxX || location.X < minX;   // beyond an end on Y ⇒ vertical
            if (besideY && !besideX) return DimensionKind.Vertical;
            if (besideX && !besideY) return DimensionKind.Horizontal;
            return maxX - minX >= maxY - minY ? DimensionKind.Horizontal : DimensionKind.Vertical;
        }

        private static SketchDimension CircleDimensionOf(
            Point2D center, double radius, Point2D location, DimensionKind kind)
        {
            // The on-circle point lies on the ray from the center towards the cursor, e.g. center
            // (0,0), r=5, cursor (6,8) gives (3,4).
            var direction = location - center;
            double length = direction.Length;
            // A cursor on the center gives no direction, so the reference point falls on +X at one
            // radius.
            var on = length < 1e-9 ? center + new Point2D(radius, 0)
                                   : center + direction * (radius / length);
            return new SketchDimension(kind, center, on, location);
        }

        /// <summary>An angle dimension between two picked lines: placed in whichever of the
        /// four angle regions holds the cursor, drawn as an arc between the two rays.</summary>
        public static SketchDimension AngleDimension(
            SketchLine l1, SketchLine l2, Point2D location)
        {
            static double Cross(Point2D p, Point2D q) => p.X * q.Y - p.Y * q.X;
            if (SketchMath.LineIntersection(l1.A, l1.B, l2.A, l2.B) is not { } v
                || l1.Length < 1e-9 || l2.Length < 1e-9)
                return null;
            var d1 = (l1.B - l1.A) * (1.0 / l1.Length);
            var d2 = (l2.B - l2.A) * (1.0 / l2.Length);
            var t = location - v;
            // The arms are drawn at the cursor's distance from the vertex, with a floor so they
            // never collapse to zero length.
            double r = Math.Max(t.Length, 1e-6);
            // Tries the four sign combinations of the two directions. The region whose rays
            // bracket the cursor, with both crosses matching the rays' cross sign, supplies the
            // arms; if none fits, for example when the cursor lies exactly on a ray, the lines'
            // own directions are used.
            foreach (double i in new[] { 1.0, -1.0 })
            foreach (double s in new[] { 1.0, -1.0 })
            {
                var q1 = d1 * i;
                var q2 = d2 * s;
                double cross = Cross(q1, q2);
                // The same test holds for all four combinations, so it only matters on the first
                // pass.
                if (Math.Abs(cross) < 1e-12) return null;   // parallel lines have no angle
                // The cursor lies between the two rays.
                if (Math.Sign(Cross(q1, t)) == Math.Sign(cross)
                    && Math.Sign(Cross(t, q2)) == Math.Sign(cross))
                    return new SketchDimension(
                        DimensionKind.Angle, v, v + q1 * r, location)
                        { P3 = v + q2 * r, Target = l1.Id, Target2 = l2.Id };
            }
            return new SketchDimension(DimensionKind.Angle, v, v + d1 * r, location)
                { P3 = v + d2 * r, Target = l1.Id, Target2 = l2.Id };
        }

        public SketchDimension AddDimension(SketchDimension d)
        {
            // Binding to sketch geometry is tried first, so the redundancy check below sees the
            // bound form.
            if (!SketchSolver.IsBound(Sketch, d) && SketchSolver.Bind(Sketch, d, 1e-6) is { } bound)
                d = bound;
            // An existing name is kept; only unnamed dimensions get the next D-number.
            d = d with { Name = d.Name ?? NextDimensionName() };
            // A redundant or unbound dimension is added as a driven (reference) dimension.
            if (SketchSolver.IsBound(Sketch, d) && SketchSolver.IsRedundant(Sketch, d))
                d = d with { Driving = false };
            else if (!SketchSolver.IsBound(Sketch, d)) d = d with { Driving = false };
            Apply(Sketch.Add(d));
            return d;
        }

        private static Sketch NameDimensions(Sketch sketch)
        {
            // No-op when every dimension already has a name, so the sketch instance is returned
            // untouched.
            if (sketch.Entities.OfType<SketchDimension>().All(d => d.Name != null)) return sketch;

            int next = 0;
            // Numbering continues above the highest existing D or d suffix; names like "D" alone
            // or "Dx" are ignored. Gaps are never refilled.
            foreach (var d in sketch.Entities.OfType<SketchDimension>())
                if (d.Name is { Length: > 1 } name && (name[0] is 'D' or 'd')
                    && int.TryParse(name.AsSpan(1), out int n)) next = Math.Max(next, n);

            var renamed = sketch;
            // Iterates the original sketch while replacing into the copy, so each unnamed
            // dimension is named exactly once, in entity order.
            foreach (var d in sketch.Entities.OfType<SketchDimension>().Where(d => d.Name == null))
                renamed = renamed.Replace(d with { Name = "D" + (++next).ToString(System.Globalization.CultureInfo.InvariantCulture) });
            return renamed;
        }

        /// <summary>The next dimension name: D followed by one more than the highest number in use.</summary>
        public string NextDimensionName()
        {
            int next = 0;
            foreach (var d in Sketch.Entities.OfType<SketchDimension>())
                if (d.Name is { Length: > 1 } n && (n[0] is 'D' or 'd')
                    && int.TryParse(n.AsSpan(1), out int i)) next = Math.Max(next, i);
            // Names are not checked against one another, so "D3" and "d3" both count as 3 and the
            // result is "D4".
            return $"D{next + 1}";
        }

        /// <summary>Nearest entity whose geometry passes within <paramref name="radius"/> of p.</summary>
        public SketchEntity Pick(Point2D p, double radius, Func<SketchEntity, bool> filter = null) =>
            Sketch.Entities
                .Where(e => (filter == null || filter(e)) && !IsHiddenEntity(e)
                            && !(_tool == SketchTool.Select && IsLockedEntity(e)))
                .Select(e => (e, d: e.DistanceTo(p)))
                .Where(x => x.d <= radius)
                .OrderBy(x => x.d)   // nearest wins; ties keep Add order (stable sort)
                .Select(x => x.e)
                .FirstOrDefault();

        /// <summary>True for an entity on a hidden drawing color.</summary>
        public bool IsHiddenEntity(SketchEntity e) =>
            HiddenColors.Count > 0 && e.ColorLayer >= 0 && HiddenColors.Contains(e.ColorLayer);

        /// <summary>True when the entity or its drawing color is locked.</summary>
        public bool IsLockedEntity(SketchEntity e) =>
            (LockedEntities.Count > 0 && LockedEntities.Contains(e.Id))
            || (LockedColors.Count > 0 && e.ColorLayer >= 0 && LockedColors.Contains(e.ColorLayer));   // assigned to a locked layer

        /// <summary>Locks the selected entities (dimensions excepted);
        /// returns how many newly locked.</summary>
        public int LockSelection()
        {
            int added = 0;
            foreach (var id in Selection)
            {
                var entity = Sketch.Find(id);
                // Dimensions and ids no longer in the sketch are skipped; the selection is cleared
                // regardless.
                if (entity == null || entity is SketchDimension) continue;
                // An already-locked id is not counted again.
                if (LockedEntities.Add(id)) added++;
            }
            Selection.Clear();
            Changed?.Invoke();
            return added;
        }

        /// <summary>Unlocks every locked entity; returns how many were locked.</summary>
        public int UnlockAll()
        {
            int locked = LockedEntities.Count;
            LockedEntities.Clear();
            Changed?.Invoke();
            return locked;
        }

        /// <summary>The sketch a renderer and the pickers use: the sketch minus the entities
        /// of hidden colors. Returns the input unchanged when nothing is hidden; the image is
        /// cached per sketch and visibility revision.</summary>
        public Sketch Visible(Sketch sketch)
        {
            if (HiddenColors.Count == 0) return sketch;
            // The cache hits only for the same sketch instance at the same visibility revision;
            // any colour toggle bumps the revision and forces a rebuild.
            if (ReferenceEquals(_displaySource, sketch) && _displayVersion == _visibilityVersion
                && _displayResult != null) return _displayResult;
            var visible = sketch with
            {
                Entities = sketch.Entities.RemoveAll(IsHiddenEntity)
            };
            _displaySource = sketch;
            _displayVersion = _visibilityVersion;
            _displayResult = visible;
            return visible;
        }

        /// <summary>Shows/hides a drawing color (0..29) — selected geometry on a hidden color
        /// leaves the selection.</summary>
        public void SetColorHidden(int color, bool hidden)
        {
            if (color < 0 || color > 29) return;
            // Adding an already-hidden colour or removing a shown one changes nothing and raises
            // no event.
            if (hidden ? !HiddenColors.Add(color) : !HiddenColors.Remove(color)) return;
            // The version bump invalidates the Visible cache. Locking below does not bump it,
            // because locking does not change visibility.
            _visibilityVersion++;
            // Showing a colour again does not restore the earlier selection.
            if (hidden) Selection.RemoveWhere(id => Sketch.Find(id)?.ColorLayer == color);
            Changed?.Invoke();
        }

        /// <summary>Locks/unlocks a drawing color (0..29) — selected entities on a locked color
        /// leave the selection.</summary>
        public void SetColorLocked(int color, bool locked)
        {
            if (color < 0 || color > 29) return;
            if (locked ? !LockedColors.Add(color) : !LockedColors.Remove(color)) return;
            if (locked) Selection.RemoveWhere(id => Sketch.Find(id)?.ColorLayer == color);
            Changed?.Invoke();
        }
    }
}
