using PelmeTix.Geometry;
using Sk = PelmeTix.Dxf.Sketching;

namespace PelmeTix.Editor.Sketching;

public sealed partial class SketchEditor
{
    /// <summary>
    /// Routes one clicked point into the active tool. _pending collects the tool's points until it
    /// has enough. The tool then builds entities, mostly through AddNew or an Add helper, and in
    /// most cases clears _pending.
    /// </summary>
    private void AddPoint(Point2D p)
    {
        // The typed length is reset on every click, whichever tool is active, so a value typed for
        // one step never applies to the next.
        _typedLength = null;

        switch (_tool)
        {
            case SketchTool.Line:
                // The first click of a chain records where the chain starts, for the closing check
                // below. It also drops any tangent, so the first segment is always straight, even
                // in arc mode.
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                    _chainStart = p;
                    _lastTangent = null;
                }
                else
                {
                    var prev = _pending[^1];
                    // A zero-length click is ignored. _pending still holds prev, so the chain
                    // simply continues from the same point.
                    if ((p - prev).Length < 1e-9)
                    {
                        break;
                    }
                    else if (LineArcMode && _lastTangent is { } tangent)
                    {
                        // The arc leaves prev along the previous segment's direction. If
                        // TangentArc gives no arc, the click is ignored and the chain stays at
                        // prev.
                        if (PelmeTix.Dxf.Sketching.SketchMath.TangentArc(prev, tangent, p) is { } arc)
                        {
                            AddNew([arc]);
                            var radius = p - arc.Center;
                            // The outgoing tangent is the radius vector at p turned 90°. The sign
                            // of the cross product of the incoming tangent and the chord picks the
                            // turn. For example, tangent (1,0) and chord (1,1) give 1·1 − 0·1 = 1
                            // > 0, so (−r.Y, r.X) is used.
                            _lastTangent = tangent.X * (p - prev).Y - tangent.Y * (p - prev).X > 0
                                ? new Point2D(-radius.Y, radius.X)
                                : new Point2D(radius.Y, -radius.X);
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        var line = new Sk.SketchLine(prev, p);
                        // Constraints are added only when the click is exactly the cursor's
                        // snapped point and the snap names an entity. A midpoint snap makes the
                        // line symmetric with that entity, a nearest snap puts the point on that
                        // curve, and any other snap kind adds none.
                        var constraints = (p - Cursor.Point).Length < 1e-12 && Cursor.Entity is { } on
                            ? Cursor.Kind switch
                            {
                                Sk.SnapKind.Midpoint => new[]
                                {
                                    new Sk.SketchConstraint(Sk.ConstraintKind.Symmetric) { E1 = line.Id, E2 = on },
                                },
                                Sk.SnapKind.Nearest => new[]
                                {
                                    new Sk.SketchConstraint(Sk.ConstraintKind.PointOnCurve) { E1 = on, E2 = line.Id },
                                },
                                _ => null,
                            }
                            : null;
                        AddNew([line], constraints);
                        // The stored tangent is the raw, unnormalised segment vector. A following
                        // click in LineArcMode bends away from this direction.
                        _lastTangent = p - prev;
                    }

                    // Only the newest point is kept, so it becomes the start of the next segment.
                    _pending.Clear();
                    _pending.Add(p);
                    // Clicking back onto the chain's first point, within 1e-9, closes the chain
                    // and ends it through Cancel.
                    if (_chainStart is { } start && (p - start).Length < 1e-9)
                    {
                        Cancel();
                    }
                }
                break;

            case SketchTool.Rectangle:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    // AddRectangle clears _pending only when it actually adds a rectangle. A
                    // second click with zero width or height therefore keeps the first corner
                    // waiting.
                    AddRectangle(_pending[0], p);
                }
                break;

            case SketchTool.Circle:
                if (CircleByThreePoints)
                {
                    _pending.Add(p);
                    if (_pending.Count == 3)
                    {
                        // When no circumcenter exists, no circle is added. The three points are
                        // discarded either way.
                        if (PelmeTix.Dxf.Sketching.SketchMath.Circumcenter(_pending[0], _pending[1], _pending[2]) is { } c)
                        {
                            AddCircle(c, (_pending[0] - c).Length);
                        }
                        _pending.Clear();
                    }
                }
                else if (_pending.Count == 0 && _repeatCircle is { } repeat)
                {
                    // With a repeat radius set, each single click places a circle of that radius
                    // centred on the click, and _pending stays empty.
                    AddCircle(p, repeat);
                }
                else if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    // The radius is the distance from the first click. AddCircle rejects a radius
                    // ≤ 1e-9 without clearing, so the centre remains pending.
                    AddCircle(_pending[0], (p - _pending[0]).Length);
                }
                break;

            case SketchTool.Arc:
                _pending.Add(p);
                if (_pending.Count == 3)
                {
                    // ArcByCenter decides how the three points are read. The points are cleared
                    // even when no arc results.
                    if (ArcFromPending(p) is { } arc)
                    {
                        AddNew([arc]);
                    }
                    _pending.Clear();
                }
                break;

            case SketchTool.DimensionLinear:
            case SketchTool.DimensionAligned:
                _pending.Add(p);
                if (_pending.Count == 3)
                {
                    // The first two clicks are the measured points and the third places the
                    // dimension.
                    AddDimension(LinearDimension(_pending[0], _pending[1], p));
                    _pending.Clear();
                }
                break;

            case SketchTool.DimensionOrdinate:
                _pending.Add(p);
                if (_pending.Count == 3)
                {
                    AddDimension(OrdinateDimension(_pending[0], _pending[1], p));
                    // The origin at index 0 is kept, so each further pair of clicks adds another
                    // ordinate measured from the same origin.
                    _pending.RemoveRange(1, 2);
                }
                break;

            case SketchTool.DimensionRadius:
            case SketchTool.DimensionDiameter:
                // Only the label position comes from this click; the circle's centre and radius
                // come from _dimCircle. With no circle chosen, the click adds nothing.
                if (_dimCircle is { } dc)
                {
                    AddDimension(CircleDimension(dc.Item1, dc.Item2, p));
                    _dimCircle = null;
                }
                break;

            case SketchTool.Polygon:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    AddPolygon(_pending[0], p);
                }
                break;

            case SketchTool.Perforation:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    // A zero-length perforation is skipped, but the start point is cleared anyway,
                    // so the next click starts over.
                    if ((p - _pending[0]).Length > 1e-9)
                    {
                        AddNew([NewPerforation(_pending[0], p)]);
                    }

                    _pending.Clear();
                }
                break;

            case SketchTool.Slot:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    if ((p - _pending[0]).Length > 1e-9)
                    {
                        var slot = Sk.SketchAdvanced.Slot(_pending[0], p, SlotWidth);
                        var arcs = slot.OfType<Sk.SketchArc>().ToList();
                        // Slot ends are tied to each other by an Equal constraint only when the
                        // generated slot contains exactly two arcs.
                        AddNew(slot, arcs.Count == 2
                            ? [new Sk.SketchConstraint(Sk.ConstraintKind.Equal) { E1 = arcs[0].Id, E2 = arcs[1].Id }]
                            : null);
                    }

                    _pending.Clear();
                }
                break;

            case SketchTool.Ellipse:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    // The radii are the axis-aligned half extents. For example, centre (0,0) and a
                    // click at (3,−2) give rx 3 and ry 2.
                    AddEllipse(_pending[0], Math.Abs(p.X - _pending[0].X), Math.Abs(p.Y - _pending[0].Y));
                }
                break;

            case SketchTool.Star:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                }
                else
                {
                    AddStar(_pending[0], p);
                }
                break;

            case SketchTool.Measure:
                if (_pending.Count == 0)
                {
                    _pending.Add(p);
                    // The old measurement is cleared on the first click so it does not show next
                    // to a new start point.
                    MeasureText = null;
                }
                else
                {
                    MeasureText = MeasureDistance(_pending[0], p);
                    _pending.Clear();
                }
                break;

            case SketchTool.Stretch:
                _pending.Add(p);
                // Clicks one and two span the stretch window, which Stretch reads from _pending
                // itself. Clicks three and four give the displacement.
                if (_pending.Count == 4)
                {
                    Stretch(_pending[3] - _pending[2]);
                    _pending.Clear();
                }
                break;

            case SketchTool.Text:
                // With text waiting to be placed, it goes to the remembered anchor, or to this
                // click if there is none. Without text, the click only becomes the anchor.
                if ((PendingText ?? "").Length > 0)
                {
                    PlaceText(PendingText!, TextAnchor ?? p);
                    TextAnchor = null;
                }
                else
                {
                    TextAnchor = p;
                }
                break;
        }
        // Raised after every click, including clicks that added nothing or were ignored.
        Changed?.Invoke();
    }

    public Point2D? TextAnchor { get; private set; }

    private void PlaceText(string text, Point2D at)
    {
        // A list of outlines adds them as geometry and selects them. An empty list reports an
        // error and returns early, so PendingText stays set for another try. No list at all adds a
        // single text entity on the Marking layer.
        if (OutlineText(text, at) is { } outlines)
        {
            if (outlines.Count == 0)
            {
                LastError = L.T("Písmo „{0}“ pro tento text nemá obrysy.", TextFont);
                return;
            }
            Apply(Sketch.AddRange(outlines));
            Selection.Clear();
            foreach (var outline in outlines)
            {
                Selection.Add(outline.Id);
            }
        }
        else
        {
            Apply(Sketch.Add(new Sk.SketchText(at, TextHeight, text, 0.0) { Layer = Sk.SketchLayer.Marking }));
        }
        PendingText = null;
    }

    private void Stretch(Point2D delta)
    {
        // The window corners are the first two pending points; without them there is nothing to
        // stretch.
        if (_pending.Count < 2)
        {
            return;
        }
        Result(Sk.SketchModify.StretchWindow(Sketch, _pending[0], _pending[1], delta, out var error), error);
    }

    /// <summary>
    /// Transforms new entities in several passes, applied in order: the construction layer, then
    /// the current colour, then the colour mode. The result is added to the sketch and applied
    /// once.
    /// </summary>
    public void AddNew(IReadOnlyList<Sk.SketchEntity> entities, IEnumerable<Sk.SketchConstraint>? extra = null)
    {
        // An empty list returns before Apply, so the sketch is left untouched.
        if (entities.Count == 0)
        {
            return;
        }
        // Only entities that SketchRefs counts as geometry are moved to the Construction layer.
        // Other entities keep their layer.
        IReadOnlyList<Sk.SketchEntity> marked = ConstructionMode
            ? entities.Select(e => Sk.SketchRefs.IsGeometry(e) ? e with { Layer = Sk.SketchLayer.Construction } : e).ToList()
            : entities;
        if (CurrentColor >= 0)
        {
            // Dimensions and entities that already carry a colour (ColorLayer ≥ 0) keep their own
            // colour.
            marked = marked.Select(e => e is not Sk.SketchDimension && e.ColorLayer < 0
                ? e with { ColorLayer = CurrentColor }
                : e).ToList();
        }

        var mode = GetColorMode(CurrentColor);
        if (mode != ColorMode.Cut)
        {
            // Construction geometry and geometry in other colours are skipped here, so only
            // cut-relevant entities in the current colour get the mode applied.
            marked = marked.Select(e => Sk.SketchRefs.IsGeometry(e) && e.ColorLayer == CurrentColor && e.Layer != Sk.SketchLayer.Construction
                ? WithMode(e, mode)
                : e).ToList();
        }

        var sketch = Sketch.AddRange(marked);
        // Extra constraints and automatic relations are added only in IntelliSketch mode;
        // otherwise extra is dropped. AutoRelate receives only the new entities' ids.
        if (IntelliSketch)
        {
            if (extra is not null)
            {
                sketch = sketch.AddConstraints(extra);
            }
            sketch = Sk.SketchRelations.AutoRelate(sketch, marked.Select(e => e.Id).ToList());
        }
        Apply(sketch);
    }

    private PelmeTix.Dxf.Sketching.SketchArc? ArcFromPending(Point2D third)
    {
        if (!ArcByCenter)
        {
            return PelmeTix.Dxf.Sketching.SketchArc.ThroughPoints(_pending[0], _pending[1], third);
        }

        var center = _pending[0];
        double radius = (_pending[1] - center).Length;
        // A zero radius, or a third point on the centre, leaves no defined arc.
        if (radius < 1e-9 || (third - center).Length < 1e-9)
        {
            return null;
        }
        double start = Math.Atan2(_pending[1].Y - center.Y, _pending[1].X - center.X);
        // The start angle points toward the second click and the sweep runs to the third. For
        // example, centre (0,0), second (1,0) and third (0,1) give start 0 and a raw difference of
        // π/2.
        double sweep = PelmeTix.Dxf.Sketching.SketchMath.NormalizeAngle(Math.Atan2(third.Y - center.Y, third.X - center.X) - start);
        return sweep < 1e-9 ? null : new PelmeTix.Dxf.Sketching.SketchArc(center, radius, start, sweep);
    }

    private (Point2D a, Point2D c) RectCorners(Point2D first, Point2D c)
        => RectangleFromCenter ? (first * 2 - c, c) : (first, c);

    private void AddRectangle(Point2D a, Point2D c)
    {
        (a, c) = RectCorners(a, c);
        if (Math.Abs(c.X - a.X) < 1e-9 || Math.Abs(c.Y - a.Y) < 1e-9)
        {
            return;
        }
        var entities = PelmeTix.Dxf.Sketching.SketchOps.Rectangle(a, c.X - a.X, c.Y - a.Y, CornerRadius);
        // Consecutive corner arcs are chained as Equal. A rectangle without arcs gets no
        // constraints.
        AddNew(entities, EqualChain(entities.OfType<PelmeTix.Dxf.Sketching.SketchArc>().Select(x => x.Id).ToList()));
        _pending.Clear();
    }

    private static IEnumerable<Sk.SketchConstraint> EqualChain(IReadOnlyList<Guid> ids)
    {
        // n ids give n − 1 constraints linking neighbours; zero or one id gives none.
        for (int i = 1; i < ids.Count; i++)
        {
            yield return new Sk.SketchConstraint(Sk.ConstraintKind.Equal) { E1 = ids[i - 1], E2 = ids[i] };
        }
    }

    private void AddEllipse(Point2D center, double rx, double ry)
    {
        if (rx < 1e-9 || ry < 1e-9)
        {
            return;
        }
        AddNew(Sk.SketchAdvanced.Ellipse(center, rx, ry, 0.0, 0.02), null);
        _pending.Clear();
    }

    private IReadOnlyList<Sk.SketchEntity> StarFrom(Point2D center, Point2D tip)
    {
        double radius = (tip - center).Length;
        // The inner radius scales with the tip distance. The rotation, in degrees, turns the star
        // toward the click.
        return Sk.SketchAdvanced.Star(center, radius, radius * StarInnerRatio, StarPoints, Math.Atan2(tip.Y - center.Y, tip.X - center.X) * 180 / Math.PI);
    }

    private void AddStar(Point2D center, Point2D tip)
    {
        if ((tip - center).Length < 1e-9)
        {
            return;
        }
        AddNew(StarFrom(center, tip));
        _pending.Clear();
    }

    private static string MeasureDistance(Point2D a, Point2D b)
    {
        var d = b - a;
        // Atan2 gives the angle in degrees within (−180, 180], measured from +X.
        return L.T("Vzdálenost {0} mm · ΔX {1} · ΔY {2} · úhel {3}°", F(d.Length), F(d.X), F(d.Y), F(Math.Atan2(d.Y, d.X) * 180 / Math.PI));
    }

    private void AddPolygon(Point2D center, Point2D vertex)
    {
        double radius = (vertex - center).Length;
        if (radius < 1e-9)
        {
            return;
        }
        // The rotation in degrees aims the polygon toward the clicked vertex. The sides are then
        // chained as Equal.
        var segs = Sk.SketchOps.Polygon(center, radius, PolygonSides,
            Math.Atan2(vertex.Y - center.Y, vertex.X - center.X) * 180 / Math.PI);
        AddNew(segs, EqualChain(segs.Select(x => x.Id).ToList()));
        _pending.Clear();
    }

    private void AddCircle(Point2D center, double radius)
    {
        if (radius <= 1e-9)
        {
            return;
        }
        AddNew([new Sk.SketchCircle(center, radius)]);
        _pending.Clear();
        // The radius is remembered only after a circle was actually added.
        _lastCircleRadius = radius;
    }

    private Sk.SketchDimension LinearDimension(Point2D p1, Point2D p2, Point2D location)
    {
        if (_tool == SketchTool.DimensionAligned)
        {
            // An aligned dimension measures along p1–p2 directly, so where the location lies does
            // not change its kind.
            return new Sk.SketchDimension(Sk.DimensionKind.Aligned, p1, p2, location);
        }
        double minX = Math.Min(p1.X, p2.X), maxX = Math.Max(p1.X, p2.X);
        double minY = Math.Min(p1.Y, p2.Y), maxY = Math.Max(p1.Y, p2.Y);
        // A location beyond the points' box in Y only places the dimension above or below, so it
        // measures the horizontal distance (Horizontal kind); inside or diagonal falls back to the
        // longer extent.
        bool outsideY = location.Y > maxY || location.Y < minY;
        bool outsideX = location.X > maxX || location.X < minX;
        // For example, with p1 (0,0), p2 (10,4) and location (5,9), only Y is outside, so the kind
        // is Horizontal. With location (12,9), both are outside, and width 10 ≥ height 4 also
        // gives Horizontal.
        var kind = outsideY && !outsideX ? Sk.DimensionKind.Horizontal
                 : outsideX && !outsideY ? Sk.DimensionKind.Vertical
                 : (maxX - minX >= maxY - minY ? Sk.DimensionKind.Horizontal : Sk.DimensionKind.Vertical);
        return new Sk.SketchDimension(kind, p1, p2, location);
    }

    private static Sk.SketchDimension OrdinateDimension(Point2D origin, Point2D point, Point2D location)
    {
        // A location pulled up or down from the point draws a vertical leader, which measures X
        // (Horizontal kind); pulled sideways, it measures Y.
        var kind = Math.Abs(location.Y - point.Y) >= Math.Abs(location.X - point.X)
            ? Sk.DimensionKind.Horizontal
            : Sk.DimensionKind.Vertical;
        // Equal X and Y offsets count as Horizontal because of the ≥.
        return new Sk.SketchDimension(kind, origin, point, location) { Ordinate = true };
    }

    private Sk.SketchDimension CircleDimension(Point2D center, double radius, Point2D location)
    {
        var d = location - center;
        double len = d.Length;
        // The second point is projected onto the circle toward the label. For example, centre
        // (0,0), radius 5 and location (0,10) give (0,5). A label placed right on the centre falls
        // back to the +X point.
        var at = len < 1e-9 ? center + new Point2D(radius, 0) : center + d * (radius / len);
        return new Sk.SketchDimension(_tool == SketchTool.DimensionDiameter ? Sk.DimensionKind.Diameter : Sk.DimensionKind.Radius,
            center, at, location);
    }

    private Sk.SketchLine NewPerforation(Point2D a, Point2D b)
    {
        // Dash and gap are floored at 0.1, so zero or negative settings can never give empty
        // dashes or gaps.
        var line = new Sk.SketchLine(a, b)
        {
            Dash = Math.Max(0.1, PerforationDash),
            Gap = Math.Max(0.1, PerforationGap),
            GapAtEnds = PerforationGapAtEnds,
        };
        return line;
    }
}
