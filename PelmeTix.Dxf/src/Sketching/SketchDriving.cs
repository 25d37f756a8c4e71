/*
 * Drives sketch dimensions to new values and builds sketch entities from part geometry. SetValue
 * tries the constraint solver first when the dimension is bound. For each changed linear dimension
 * it pre-edits the geometry with Legacy to give the solver a starting guess. If the dimension is
 * not bound, it falls back to Legacy alone, which moves points directly through Component and
 * Stretch. The conversion methods send each contour through AppendContour, which gathers runs of
 * line segments and lets FitArcs replace near-circular runs with arcs. PitchCircles and
 * OverallDimensions read existing entities and propose construction circles, constraints and
 * dimensions; every edit is made with Replace or a with-expression and the new sketch is passed
 * on.
 */
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

public static class SketchDriving
{
   /// <summary>
   /// Distance within which Legacy, Component and Stretch treat two points as the same point.
   /// </summary>
   public const double Tolerance = 1e-4;
   /// <summary>
   /// Largest radial deviation FitArcs allows for a polyline point or chord midpoint before it
   /// rejects an arc.
   /// </summary>
   public const double ArcFitTolerance = 1e-2;

   /// <summary>
   /// Returns a new sketch with the dimension driven to value, or null with error set. Checks run
   /// in this order: the dimension must exist, the value must be positive and finite, and an angle
   /// must stay below 180°.
   /// </summary>
   public static Sketch? SetValue(Sketch sketch, Guid dimensionId, double value, out string? error)
   {
      error = null;
      if (sketch.Find(dimensionId) is not SketchDimension d)
      {
         error = L.T("Vyberte kótu.");
         return null;
      }

      // The IsFinite test is needed because NaN <= 0 is false, so NaN would otherwise get through.
      // Zero is rejected by the first test.
      if (value <= 0 || !double.IsFinite(value))
      {
         error = L.T("Hodnota kóty musí být kladná.");
         return null;
      }
      if (d.Kind == DimensionKind.Angle && value >= 180)
      {
         error = L.T("Úhel musí být menší než 180°.");
         return null;
      }

      // The solver path runs only when the target is still bound after BindDimensions. Otherwise
      // the code skips ahead to the unbound handling further down.
      var bound = SketchSolver.BindDimensions(sketch);
      if (bound.Find(dimensionId) is SketchDimension target && SketchSolver.IsBound(bound, target))
      {
         // Dimension values are captured before any edit so the solver receives the pre-change
         // state as BaseValues.
         var baseValues = bound.Entities.OfType<SketchDimension>().ToDictionary(d => d.Id, d => d.Value);
         var formulaChanges = SketchSolver.FormulaChanges(bound, target.Id, value);
         Sketch? prior = bound;
         // The target comes first, then each dependent dimension from FormulaChanges, and Legacy
         // applies them one after another to build a geometric guess. Angles are skipped because
         // Legacy has no angle branch.
         foreach (var (id, newValue) in new[] { (target.Id, value) }.Concat(formulaChanges.Select(kv => (kv.Key, kv.Value))))
         {
            if (prior?.Find(id) is not SketchDimension dim || dim.Kind == DimensionKind.Angle)
               continue;
            // When Legacy succeeds, its moved geometry is kept, but every dimension is put back to
            // the entity held in prior and the constraints are reset to those of bound. Only the
            // geometry carries forward. A failed step leaves prior unchanged.
            prior = Legacy(prior, dim, newValue, out _) is { } trial
               ? trial with
               {
                  Entities = trial.Entities.ConvertAll(e => e is SketchDimension ? prior.Find(e.Id) ?? e : e),
                  Constraints = bound.Constraints
               }
               : prior;
         }
         // If no step changed anything, prior is cleared so the solver runs only once, on bound.
         if (ReferenceEquals(prior, bound))
            prior = null;

         var request = new SolveRequest { EditedDimension = target.Id, EditedValue = value, BaseValues = baseValues };
         // Geometry that the pre-edit moved is any entity whose record no longer equals its
         // counterpart in bound. These entities are added to StiffEntities.
         if (prior is not null)
            foreach (var originalE in prior.Entities)
               if (SketchRefs.IsGeometry(originalE) && !Equals(bound.Find(originalE.Id), originalE))
                  request.StiffEntities.Add(originalE.Id);
         // Linear dimensions anchor P1 because Legacy stretches the P2 side.
         if (target.Kind is DimensionKind.Horizontal or DimensionKind.Vertical or DimensionKind.Aligned)
            request.AnchorPoints.Add(target.P1);
         foreach (var id in formulaChanges.Keys)
            if (bound.Find(id) is SketchDimension f && f.Kind is DimensionKind.Horizontal or DimensionKind.Vertical or DimensionKind.Aligned)
               request.AnchorPoints.Add(f.P1);
         // An angle edit replaces the whole request, which drops the stiff entities and anchor
         // points collected above. It anchors the first target line, frees the direction of the
         // second and keeps line lengths.
         if (target.Kind == DimensionKind.Angle)
         {
            request = new SolveRequest
            {
               EditedDimension = target.Id,
               EditedValue = value,
               KeepLengths = true,
               BaseValues = baseValues
            };
            request.AnchorEntities.Add(target.Target!.Value);
            request.FreeDirection.Add(target.Target2!.Value);
         }

         // The pre-edited sketch is solved first and bound is the fallback. When both are tried,
         // error holds the message from the second attempt.
         var solved = (prior is not null ? SketchSolver.Solve(prior, request, out error) : null)
                      ?? SketchSolver.Solve(bound, request, out error);
         if (solved is null)
            return null;
         // Each dimension of bound is moved onto the solved geometry through Follow. When Follow
         // returns null, the dimension is kept as it was.
         foreach (var e in bound.Entities.OfType<SketchDimension>())
            solved = solved.Replace(SketchSolver.Follow(bound, solved, e) ?? e);
         // The edited dimension is flagged as driving. Null is returned if it vanished during
         // solving.
         return solved.Find(target.Id) is SketchDimension updated
            ? solved.Replace(updated with { Driving = true })
            : null;
      }

      // An unbound angle cannot be handled by Legacy, so it is reported as an error instead.
      if (d.Kind == DimensionKind.Angle)
      {
         error = L.T("Kóta úhlu není napojená na dvě úsečky.");
         return null;
      }
      return Legacy(sketch, d, value, out error);
   }

   /// <summary>
   /// Changes geometry directly, without the solver, so that dimension d measures value. Horizontal
   /// and vertical dimensions stretch everything beyond the midpoint on the P2 side. Aligned
   /// dimensions move only points at P2. Any other kind is treated as a radius or diameter of a
   /// circle or arc centred at P1.
   /// </summary>
   private static Sketch? Legacy(Sketch sketch, SketchDimension d, double value, out string? error)
   {
      error = null;
      switch (d.Kind)
      {
         case DimensionKind.Horizontal or DimensionKind.Vertical:
            {
               bool horiz = d.Kind == DimensionKind.Horizontal;
               double a = horiz ? d.P1.X : d.P1.Y, b = horiz ? d.P2.X : d.P2.Y;
               if (Math.Abs(b - a) < 1e-9)
               {
                  error = L.T("Kóta má nulovou délku.");
                  return null;
               }
               // Example: a=0, b=50, value=80 gives sign=1, delta=30 and mid=25, so points with
               // coordinate above 25 move by +30. With a=50 and b=0, sign=-1 and delta=-80+50=-30,
               // so points below 25 move by -30.
               double sign = b >= a ? 1 : -1, delta = sign * value - (b - a);
               var shift = horiz ? new Point2D(delta, 0) : new Point2D(0, delta);
               double mid = (a + b) / 2;
               // Only entities connected to P2 can move, so separate outlines that happen to lie
               // beyond the midpoint stay put.
               var component = Component(sketch, d.P2);
               return Stretch(sketch, component,
                  p => sign * ((horiz ? p.X : p.Y) - mid) > 0, shift, d.Id);
            }
         case DimensionKind.Aligned:
            {
               var ex = d.P2 - d.P1;
               double length = ex.Length;
               if (length < 1e-9)
               {
                  error = L.T("Kóta má nulovou délku.");
                  return null;
               }
               // Scales the dimension vector by the change in length. Example: P1(0,0), P2(30,40),
               // length 50 and value 60 give a shift of (6,8), which puts P2 at (36,48), 60 away.
               // No component limit is used, so only points that coincide with P2 move.
               var shift = ex * ((value - length) / length);
               var p2 = d.P2;
               return Stretch(sketch, null, p => (p - p2).Length <= Tolerance, shift, d.Id);
            }
         default:
            {
               // The stored radius is |P2-P1| for both radius and diameter dimensions, so a new
               // diameter is halved before use.
               double radius = d.Kind == DimensionKind.Diameter ? value / 2 : value;
               var center = d.P1;
               double oldR = (d.P2 - d.P1).Length;

               // Picks the first circle or arc whose centre and radius both match the dimension
               // within Tolerance.
               SketchEntity? target = sketch.Entities.FirstOrDefault(e =>
                  e is SketchCircle cr && (cr.Center - center).Length <= Tolerance
                  && Math.Abs(cr.Radius - oldR) <= Tolerance
                  || e is SketchArc cw && (cw.Center - center).Length <= Tolerance
                  && Math.Abs(cw.Radius - oldR) <= Tolerance);
               if (target is null)
               {
                  error = L.T("Kóta není napojená na kruh ani oblouk.");
                  return null;
               }

               var edited = sketch;
               if (target is SketchCircle c)
                  edited = edited.Replace(c with { Radius = radius });
               else if (target is SketchArc a0)
               {
                  var arc = a0 with { Radius = radius };
                  edited = edited.Replace(arc);
                  // After the radius changes, any line whose endpoint sat on the arc's old start
                  // or end is moved to the new start or end. This keeps the outline joined.
                  foreach (var (oldPoint, newPoint) in new[] { (a0.Start, arc.Start), (a0.End, arc.End) })
                     foreach (var line in edited.Entities.OfType<SketchLine>().ToList())
                        if ((line.A - oldPoint).Length <= Tolerance)
                           edited = edited.Replace(line with { A = newPoint });
                        else if ((line.B - oldPoint).Length <= Tolerance)
                           edited = edited.Replace(line with { B = newPoint });
               }

               // The tip slides along its old direction to the new radius. If P2 sat on the
               // centre, it is placed on the +X axis instead. The label Location moves by the same
               // offset as the tip.
               var direction = d.P2 - center;
               double oldLength = direction.Length;
               var tip = oldLength < 1e-12 ? center + new Point2D(radius, 0) : center + direction * (radius / oldLength);
               var location = d.Location + (tip - d.P2);
               return edited.Replace(d with { P2 = tip, Location = location });
            }
      }
   }

   /// <summary>
   /// Breadth-first search that collects ids of lines, arcs and circles connected to point p. Seeds
   /// are entities passing within Tolerance of p, plus circles or arcs centred at p. The search
   /// then spreads through shared line and arc endpoints. Circles have no ends, so they join only
   /// as seeds.
   /// </summary>
   private static HashSet<Guid> Component(Sketch sketch, Point2D p)
   {
      var entities = sketch.Entities.Where(e => e is SketchLine or SketchArc or SketchCircle).ToList();
      static IEnumerable<Point2D> Ends(SketchEntity e) => e switch
      {
         SketchLine l => [l.A, l.B],
         SketchArc a => [a.Start, a.End],
         _ => []
      };
      var component = new HashSet<Guid>();
      var queue = new Queue<SketchEntity>();
      foreach (var e in entities)
         if (e.DistanceTo(p) <= Tolerance || (e is SketchCircle c && (c.Center - p).Length <= Tolerance)
                                             || (e is SketchArc a && (a.Center - p).Length <= Tolerance))
            if (component.Add(e.Id)) queue.Enqueue(e);
      while (queue.Count > 0)
         foreach (var end in Ends(queue.Dequeue()))
            foreach (var e in entities)
            {
               if (component.Contains(e.Id)) continue;
               if (Ends(e).Any(q => (q - end).Length <= Tolerance)) { component.Add(e.Id); queue.Enqueue(e); }
            }
      return component;
   }

   /// <summary>
   /// Moves every point that match accepts by shift, limited to the component when one is given. A
   /// second pass then moves dimension endpoints that sat on moved points.
   /// </summary>
   private static Sketch Stretch(Sketch sketch, IReadOnlySet<Guid>? component,
      Func<Point2D, bool> match, Point2D shift, Guid dimensionId)
   {
      Sketch edited = sketch;
      var movedPoints = new List<Point2D>();
      // Points are recorded at their positions before the move. Dimensions are not touched in the
      // first loop, so the second pass compares against their old coordinates.
      void Mark(params Point2D[] pts) => movedPoints.AddRange(pts);
      bool Moved(Point2D p) => movedPoints.Any(q => (q - p).Length <= Tolerance);

      foreach (var entity in sketch.Entities)
      {
         // && binds tighter than ||. Dimensions and text are always skipped, and with a component
         // any other entity outside it is skipped too.
         if (entity is SketchDimension or SketchText || component is not null && !component.Contains(entity.Id))
            continue;
         SketchEntity? moved = null;
         switch (entity)
         {
            case SketchLine line when match(line.A) || match(line.B):
               if (match(line.A)) Mark(line.A);
               if (match(line.B)) Mark(line.B);
               moved = line with
               {
                  A = match(line.A) ? line.A + shift : line.A,
                  B = match(line.B) ? line.B + shift : line.B,
               };
               break;
            // A circle moves as a whole when its centre matches. Its four quadrant points are also
            // recorded so dimensions attached to them follow.
            case SketchCircle circle when match(circle.Center):
               Mark(circle.Center, circle.Center + new Point2D(circle.Radius, 0),
                  circle.Center - new Point2D(circle.Radius, 0), circle.Center + new Point2D(0, circle.Radius),
                  circle.Center - new Point2D(0, circle.Radius));
               moved = circle with { Center = circle.Center + shift };
               break;
            // An arc moves rigidly, keeping its radius, when its centre matches or both of its
            // ends match. One matching end alone does not move it.
            case SketchArc arc when match(arc.Center) || match(arc.Start) && match(arc.End):
               Mark(arc.Center, arc.Start, arc.End, arc.Midpoint);
               moved = arc with { Center = arc.Center + shift };
               break;
         }
         if (moved is not null)
            edited = edited.Replace(moved);
      }

      foreach (var dim in edited.Entities.OfType<SketchDimension>().ToList())
      {
         // The edited dimension's own P2 always moves, even when it is not attached to any moved
         // point.
         bool first = Moved(dim.P1), second = Moved(dim.P2) || dim.Id == dimensionId;
         if (!first && !second)
            continue;
         edited = edited.Replace(dim with
         {
            P1 = first ? dim.P1 + shift : dim.P1,
            P2 = second ? dim.P2 + shift : dim.P2,
            Location = dim.Kind is DimensionKind.Radius or DimensionKind.Diameter && second
               ? dim.Location + shift : dim.Location
         });
      }
      return edited;
   }

   /// <summary>
   /// Converts the outer contour, holes and cut lines to the Cut layer and marking contours to the
   /// Marking layer, all shifted by offset.
   /// </summary>
   public static IReadOnlyList<SketchEntity> FromGeometry(PartGeometry geometry, Point2D offset, bool fitArcs = true)
   {
      var list = new List<SketchEntity>();
      void Add(Contour c, SketchLayer layer) => AppendContour(list, c, layer, offset, fitArcs);
      Add(geometry.Outer, SketchLayer.Cut);
      foreach (var hole in geometry.Holes) Add(hole, SketchLayer.Cut);
      foreach (var cut in geometry.CutLines) Add(cut, SketchLayer.Cut);
      foreach (var mark in geometry.Marking) Add(mark, SketchLayer.Marking);
      return list;
   }

   /// <summary>
   /// Converts a flat pattern with arc fitting and no offset, then adds one line per bend.
   /// Perforated bends become dashed lines using dash and gap. Otherwise they are plain
   /// Construction-layer lines.
   /// </summary>
   public static IReadOnlyList<SketchEntity> FlatPattern(PartGeometry flat,
      IEnumerable<(Point2D P1, Point2D P2)> bends, double dash = 10, double gap = 3,
      bool perforated = true)
   {
      var list = new List<SketchEntity>();
      AppendContour(list, flat.Outer, SketchLayer.Cut, default, true);
      foreach (var hole in flat.Holes)
         AppendContour(list, hole, SketchLayer.Cut, default, true);
      foreach (var mark in flat.Marking)
         AppendContour(list, mark, SketchLayer.Marking, default, true);
      foreach (var (p1, p2) in bends)
         list.Add(perforated
            ? new SketchLine(p1, p2) { Dash = dash, Gap = gap, GapAtEnds = true }
            : new SketchLine(p1, p2) { Layer = SketchLayer.Construction });
      return list;
   }

   /// <summary>
   /// Converts closed cut, open cut and marking contours, with arc fitting on.
   /// </summary>
   public static IReadOnlyList<SketchEntity> FromDrawing(DrawingContours drawing)
   {
      var list = new List<SketchEntity>();
      foreach (var contour in drawing.Cut)
         AppendContour(list, contour, SketchLayer.Cut, default, true);
      foreach (var contour in drawing.OpenCut)
         AppendContour(list, contour, SketchLayer.Cut, default, true);
      foreach (var contour in drawing.Marking)
         AppendContour(list, contour, SketchLayer.Marking, default, true);
      return list;
   }

   /// <summary>
   /// Appends one contour as sketch entities on the given layer. The contour's color layer is kept
   /// only in 0..29, otherwise -1. Fill is honoured only on the Marking layer.
   /// </summary>
   private static void AppendContour(List<SketchEntity> list, Contour c, SketchLayer layer,
      Point2D offset, bool fitArcs)
   {
      int color = c.Layer is >= 0 and < 30 ? c.Layer : -1;
      bool fill = c.Fill && layer == SketchLayer.Marking;
      var run = new List<Point2D>();

      void FlushRun()
      {
         if (run.Count >= 2)
            foreach (var entity in FitArcs(run))
               list.Add(entity with { Layer = layer, ColorLayer = color, Fill = fill });
         run.Clear();
      }
      foreach (var segment in c.Segments)
      {
         // With fitting on, consecutive non-degenerate lines are gathered into one point run: the
         // first From, then each To. Any other segment flushes the run first.
         if (segment is LineSegment l && fitArcs)
         {
            if (l.Length <= 1e-9)
               continue;
            if (run.Count == 0)
               run.Add(l.From + offset);
            run.Add(l.To + offset);
            continue;
         }
         FlushRun();
         switch (segment)
         {
            case LineSegment line:
               if (line.Length > 1e-9)
                  list.Add(new SketchLine(line.From + offset, line.To + offset) { Layer = layer, ColorLayer = color, Fill = fill });
               break;
            case ArcSegment a when a.IsFullCircle:
               list.Add(new SketchCircle(a.Center + offset, a.Radius) { Layer = layer, ColorLayer = color, Fill = fill });
               break;
            case ArcSegment a:
               // A negative-sweep arc is rebuilt to start at EndAngle with the sweep negated, so
               // the resulting SketchArc always has a positive sweep.
               list.Add(a.SweepAngle > 0
                  ? new SketchArc(a.Center + offset, a.Radius, a.StartAngle, a.SweepAngle) { Layer = layer, ColorLayer = color, Fill = fill }
                  : new SketchArc(a.Center + offset, a.Radius, a.EndAngle, -a.SweepAngle) { Layer = layer, ColorLayer = color, Fill = fill });
               break;
         }
      }
      // Flushes a run still open when the contour ends on a line.
      FlushRun();
   }

   /// <summary>
   /// Walks the polyline greedily from point i. It first tries an arc over four points, i..i+3. If
   /// that fits, it doubles the span (i..6, i..12, …, capped at n-1) until a fit fails, then
   /// binary-searches between the last good end and the first bad one. For example, with n=20 and
   /// i=0 it tries 3, 6, 12 and 19.
   /// </summary>
   public static List<SketchEntity> FitArcs(IReadOnlyList<Point2D> pts)
   {
      var list = new List<SketchEntity>();
      int n = pts.Count;
      int i = 0;
      while (i < n - 1)
      {
         int best = -1;
         double r = 0;
         var center = default(Point2D);
         if (i + 3 < n && FitRange(i, i + 3, out var c0, out var r0))
         {
            int good = i + 3;
            int lo = good;
            center = c0; r = r0; best = good;
            while (lo < n - 1)
            {
               int bad = Math.Min(n - 1, i + (lo - i) * 2);
               if (FitRange(i, bad, out var c1, out var r1))
               {
                  good = bad; center = c1; r = r1; best = good; lo = bad;
                  if (bad == n - 1) break;
                  continue;
               }
               int low = lo, high = bad;
               while (high - low > 1)
               {
                  int mid = (low + high) / 2;
                  if (FitRange(i, mid, out var cm, out var rm))
                  { good = mid; center = cm; r = rm; best = good; low = mid; }
                  else high = mid;
               }
               break;
            }
         }
         // A found arc always ends at i+3 or later, so best>0 means a fit. Without one, the next
         // single segment becomes a line and i advances by one.
         if (best > 0)
         {
            double a1 = Math.Atan2(pts[i].Y - center.Y, pts[i].X - center.X);
            double a2 = Math.Atan2(pts[best].Y - center.Y, pts[best].X - center.X);
            // The turn direction of the first three points decides orientation. A clockwise run
            // becomes an arc starting at the end point, so the stored arc runs counterclockwise.
            bool ccw = Cross(pts[i], pts[i + 1], pts[i + 2]) > 0;
            double sweep = SketchMath.NormalizeAngle(ccw ? a2 - a1 : a1 - a2);
            list.Add(ccw ? new SketchArc(center, r, a1, sweep) : new SketchArc(center, r, a2, sweep));
            i = best;
         }
         else
         {
            list.Add(new SketchLine(pts[i], pts[i + 1]));
            i++;
         }
      }
      return list;

      // Checks that pts[from..to] lie on one arc. The candidate circle runs through the first,
      // middle and last points, and its radius must be in (1e-6, 100000]; the negated comparison
      // also rejects NaN.
      bool FitRange(int from, int to, out Point2D center, out double radius)
      {
         center = default;
         radius = 0;
         if (SketchMath.Circumcenter(pts[from], pts[(from + to) / 2], pts[to]) is not { } c)
            return false;
         double r = (pts[from] - c).Length;
         if (!(r > 1e-6) || r > 100000)
            return false;

         double sign = Cross(pts[from], pts[from + 1], pts[from + 2]);
         double swept = 0;
         for (int k = from; k <= to; k++)
         {
            if (Math.Abs((pts[k] - c).Length - r) > ArcFitTolerance)
               return false;
            if (k < to)
            {
               var mid = new Point2D((pts[k].X + pts[k + 1].X) / 2, (pts[k].Y + pts[k + 1].Y) / 2);
               // Rejects a chord whose midpoint lies more than ArcFitTolerance inside the circle,
               // so long straight chords cannot pass as arc.
               if (r - (mid - c).Length > ArcFitTolerance)
                  return false;
               var u = pts[k] - c;
               var w = pts[k + 1] - c;
               swept += Math.Abs(Math.Atan2(u.X * w.Y - u.Y * w.X, u.X * w.X + u.Y * w.Y));
            }
            // Every nearly collinear triple is allowed. Otherwise each consecutive turn must have
            // the same sign as the first, which rejects S-shaped runs.
            if (k + 2 <= to && Math.Sign(Cross(pts[k], pts[k + 1], pts[k + 2])) != Math.Sign(sign)
                            && Math.Abs(Cross(pts[k], pts[k + 1], pts[k + 2])) > 1e-12)
               return false;
         }

         // Fails when the first triple is collinear or the summed angle reaches a full turn, since
         // a full turn cannot be stored as an arc.
         if (Math.Abs(sign) < 1e-12 || swept >= Math.PI * 2 - 1e-6)
            return false;
         center = c;
         radius = r;
         return true;
      }
   }

   /// <summary>
   /// Z component of (b-a)×(c-b). It is positive for a left turn when Y points up. Example: (0,0),
   /// (1,0), (1,1) gives 1.
   /// </summary>
   internal static double Cross(Point2D a, Point2D b, Point2D c)
      => (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);

   /// <summary>
   /// Finds bolt-circle patterns. The largest Cut-layer or filled circle is taken as the outer
   /// circle and the centre. Other circles are grouped by rounded radius and by distance from that
   /// centre. Each group of at least three gets a construction circle through the member centres,
   /// centre-on-curve constraints, a concentric constraint to the outer circle, and a diameter
   /// dimension at -45° with its label 3*gap outward.
   /// </summary>
   public static (IReadOnlyList<SketchEntity>, IReadOnlyList<SketchConstraint>) PitchCircles(IReadOnlyList<SketchEntity> entities,
      double gap = 15)
   {
      var convert = new List<SketchEntity>();
      var constraints = new List<SketchConstraint>();
      var circles = entities.OfType<SketchCircle>().Where(c => c.Layer == SketchLayer.Cut || c.Fill)
         .OrderByDescending(c => c.Radius).ToList();
      SketchEntity? outer = circles.FirstOrDefault();
      Point2D? center = (outer as SketchCircle)?.Center;
      if (center is null)
      {
         double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
         foreach (var entity in entities)
            entity.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);
         if (entities.Count == 0)
            return (convert, constraints);
         center = new Point2D((minX + maxX) / 2, (minY + maxY) / 2);
         outer = null;
      }

      // Circles centred on the centre point are left out. Rounding to 6 decimals lets values such
      // as 2.0000001 and 2.0000004 fall into one group.
      foreach (var group in circles.Where(c => c != outer && (c.Center - center.Value).Length > 1e-6)
         .GroupBy(c => (Math.Round(c.Radius, 6), Math.Round((c.Center - center.Value).Length, 6))))
      {
         var members = group.ToList();
         if (members.Count < 3) continue;
         double pr = (members[0].Center - center.Value).Length;
         var reference = new SketchCircle(center.Value, pr) { Layer = SketchLayer.Construction };
         convert.Add(reference);
         foreach (var member in members)
            constraints.Add(new SketchConstraint(ConstraintKind.PointOnCurve)
            { P1 = new SketchPointRef(member.Id, PointRole.Center), E1 = reference.Id });
         if (outer is not null)
            constraints.Add(new SketchConstraint(ConstraintKind.Concentric)
            { E1 = outer.Id, E2 = reference.Id });
         var tip = SketchMath.Polar(center.Value, pr, -Math.PI / 4);
         convert.Add(new SketchDimension(DimensionKind.Diameter, center.Value, tip,
            SketchMath.Polar(center.Value, pr + gap * 3, -Math.PI / 4)));
      }
      return (convert, constraints);
   }

   /// <summary>
   /// Builds overall dimensions from the bounding box of all entities. If the largest Cut or filled
   /// circle spans both the width and the height, it gets a single diameter dimension. Otherwise a
   /// horizontal and a vertical dimension are placed gap below and gap left of the box. One
   /// diameter dimension is then added for each remaining distinct radius.
   /// </summary>
   public static IReadOnlyList<SketchEntity> OverallDimensions(IReadOnlyList<SketchEntity> entities,
      double gap = 15)
   {
      if (entities.Count == 0)
         return [];
      double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (var e in entities)
         e.ExtendBounds(ref minX, ref minY, ref maxX, ref maxY);

      var result = new List<SketchEntity>();
      var geometry = entities.Where(e => (e.Layer == SketchLayer.Cut || e.Fill) && SketchRefs.IsGeometry(e)).ToList();
      var circles = geometry.OfType<SketchCircle>().OrderByDescending(c => c.Radius).ToList();
      bool overall = circles.Count > 0 && Math.Abs(2 * circles[0].Radius - (maxX - minX)) < 1e-6
         && Math.Abs(2 * circles[0].Radius - (maxY - minY)) < 1e-6;
      if (overall)
      {
         var circle = circles[0];
         var tip = SketchMath.Polar(circle.Center, circle.Radius, Math.PI / 4);
         result.Add(new SketchDimension(DimensionKind.Diameter, circle.Center, tip,
            SketchMath.Polar(circle.Center, circle.Radius + gap * 2, Math.PI / 4)));
      }
      else
      {
         // The end points of lines and arcs, excluding centres, are used as the measurable points.
         // If there are none, the box corner alone is used, which gives zero spans and so no
         // linear dimensions.
         var points = geometry.Where(e => e is SketchLine or SketchArc)
            .SelectMany(e => SketchRefs.KeyPoints(e).Where(r => r.Role != PointRole.Center)
               .Select(r => SketchRefs.Point(e, r.Role)!.Value)).ToList();
         if (points.Count == 0)
            points.Add(new Point2D(minX, minY));

         // Extreme points are chosen with ties broken on the other axis, so the same point is
         // picked for a given set of points.
         var p1 = points.OrderBy(p => p.X).ThenBy(p => p.Y).First();
         var p2 = points.OrderByDescending(p => p.X).ThenBy(p => p.Y).First();
         var p3 = points.OrderBy(p => p.Y).ThenBy(p => p.X).First();
         var p4 = points.OrderByDescending(p => p.Y).ThenBy(p => p.X).First();
         if (p2.X - p1.X > 1e-9)
            result.Add(new SketchDimension(DimensionKind.Horizontal, p1, p2, new Point2D((minX + maxX) / 2, minY - gap)));
         if (p4.Y - p3.Y > 1e-9)
            result.Add(new SketchDimension(DimensionKind.Vertical, p3, p4, new Point2D(minX - gap, (minY + maxY) / 2)));
      }
      // Circles are grouped by radius rounded to 6 decimals, and only the first circle of each
      // group is dimensioned. The disc circle is skipped when it already has the overall
      // dimension.
      foreach (var group in circles.Skip(overall ? 1 : 0).GroupBy(c => Math.Round(c.Radius, 6)))
      {
         var circle = group.First();
         var tip = SketchMath.Polar(circle.Center, circle.Radius, Math.PI / 4);
         result.Add(new SketchDimension(DimensionKind.Diameter, circle.Center, tip,
            SketchMath.Polar(circle.Center, circle.Radius + gap, Math.PI / 4)));
      }
      return result;
   }
}
