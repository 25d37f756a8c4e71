/*
 * Picks the prompt and summary text for the 3D part view, shows the inline value pills for
 * dimensions and fillet/chamfer corners, and hit-tests closed sketch regions across layers.
 * UpdatePrompt checks the modes in a fixed order and then recomputes the summary line, raising
 * BodySelectionChanged as the body selection changes. ShowSizePill finds or creates a dimension
 * and passes it to ShowDimensionPill. Each pill method clears _pillLayer before adding its own
 * pill, so at most one pill is shown at a time. The region hit-tests switch the active layer with
 * ActivateLayer and leave the layer that was hit active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Dxf.Sketching;
using PelmeTix.Editor.Sketching;
using PelmeTix.Geometry;

namespace PelmeTix.App;

/// <summary>
/// 3D view of a part: a flat plate plus body layers that are extruded up from it or cut down
/// into it. A layer can be selected, resized and sketched on.
/// </summary>
public sealed partial class Part3DView : UserControl
{
    /// <summary>
    /// Raised from UpdatePrompt on every call while a body is selected, and once more on the first
    /// call after that selection is cleared.
    /// </summary>
    public event Action? BodySelectionChanged;
    // Summary of the selected body layer, or null when no body (only the plate) is selected.
    public string? BodySummary => _bodySelected && _active > 0 && _active <= _solids.Count
        ? L.T("1 těleso · {0} · výška {1} mm", _solids[_active - 1].Name,
            _solids[_active - 1].Height.ToString("0.##", CultureInfo.CurrentCulture))
        : null;
    // True when the active layer is a body (not the plate).
    public bool ActiveIsBody => _active > 0 && _active <= _solids.Count;

    /// <summary>
    /// The prompt comes from the first true condition in the chain, so the order sets priority:
    /// Flanging beats Facing, Facing beats Drawing, and so on down to the default hint. A new mode
    /// must be placed at the priority it needs.
    /// </summary>
    private void UpdatePrompt()
    {
        if (_editor is null) return;
        // Keeps _active within 0.._solids.Count so that the later _solids[_active - 1] lookup
        // stays in range, for example when layers have been removed: an _active of 5 with 3 solids
        // becomes 3.
        if (_active < 0 || _active > _solids.Count) _active = Math.Clamp(_active, 0, _solids.Count);
        _promptText.Text = Flanging
            ? L.T("Najeďte na hranu dílu, chyťte ji a táhněte ven – vznikne příruba (číslo je její vnější výška).")
            : Facing
            ? L.T("Klikněte na horní plochu plechu nebo tělesa, nebo na svislou stěnu tělesa – vznikne nová vrstva, do které kreslíte (na stěně se tvar vyřízne skrz stěnu).")
            : Drawing
            ? _editor.Prompt   // trubkování: the editor's own prompt
            : _measureMode
            ? L.T("Kóta: klikněte na dva body (rohy) – vznikne kóta, kterou jde přepsat. Dva rohy nad sebou na hraně plechu = síla plechu.")
            : _tapeMode
            ? L.T("Pásmo: klikněte na plochu u hrany – vznikne vodicí čára rovnoběžná s hranou; vzdálenost od hrany jde přepsat.")
            : _offsetMode
            ? L.T("Odsazení: klikněte na plochu plechu nebo tělesa – vznikne odsazený obrys; vzdálenost jde přepsat (záporná = dovnitř, kladná = ven).")
            : _splitMode
            ? L.T("Rozdělit: klikněte na horní ploše tělesa na začátek a konec čáry řezu (Shift = vodorovně / svisle) – těleso se rozdělí na dvě.")
            : _shellMode
            ? L.T("Skořepina: klikněte na těleso – vydlabe se, sílu stěny jde přepsat.")
            : _edgeMode == 1
            ? L.T("Zaoblit hranu: klikněte na hranu tělesa, poloměr jde přepsat.")
            : _edgeMode == 2
            ? L.T("Zkosit hranu: klikněte na hranu tělesa, velikost zkosení jde přepsat.")
            : _moveBodyMode
            ? L.T("Přesun tělesa: chyťte těleso a táhněte (Ctrl = kopie); číslo posunu jde přepsat.")
            : _extrudeHint && _pending.HasValue
            ? L.T("Vytáhnout: táhněte šipku nahoru (vytáhnout) nebo dolů (vyříznout), nebo napište výšku a Enter.")
            : _extrudeHint && !_bodySelected
            ? (_solids.Any(x => x.HasProfile)
                ? L.T("Vytáhnout: klikněte dovnitř nakresleného tvaru a táhněte šipku nahoru (vytáhnout) nebo dolů (vyříznout).")
                : L.T("Vytáhnout: nejdřív na plech nakreslete tvar (obdélník, kruh…), pak klikněte dovnitř něj a táhněte šipku nahoru nebo dolů."))
            : _bodySelected && _active > 0
            ? L.T("Těleso je vybrané: táhněte žlutý bod (výška, pod rovinu = díra), nebo přepište číslo. Táhnutí plochy = přesun, Delete = smazat.")
            : L.T("Klikněte na hranu nebo bod (táhnutím je posunete, pak jde přepsat přesný rozměr), na plochu tělesa (vybrat), P = perforace, F = zaoblit roh.");
        // Sketch-selection summary: the number of selected entities and their total length.
        var sel = _editor.Sketch.Entities.Where(x => _editor.Selection.Contains(x.Id)).ToList();
        // Summary priority: a sketch selection wins over a selected body, which wins over the
        // plate thickness or the active layer's name.
        if (sel.Count > 0)
        {
            double length = 0;
            // Lines add their endpoint distance, circles their full circumference and arcs the
            // absolute sweep times the radius; any other entity adds 0 but still counts in
            // sel.Count. Example: a line from (0,0) to (30,40) plus a circle of radius 10 gives 50
            // + 62.83, shown as "2 prvků · 112.83 mm".
            foreach (var e in sel) length += e switch
            {
                SketchLine l => (l.B - l.A).Length,
                SketchCircle c => 2 * Math.PI * c.Radius,
                SketchArc r => Math.Abs(r.SweepAngle) * r.Radius,
                _ => 0,
            };
            _summaryText.Text = L.T("{0} prvků · {1} mm", sel.Count, length.ToString("0.##", CultureInfo.CurrentCulture));
        }
        else if (_bodySelected && _active > 0)
            _summaryText.Text = BodySummary ?? "";
        else
            _summaryText.Text = _active == 0
                ? L.T("Plech {0} mm", Thickness.ToString("0.##", CultureInfo.CurrentCulture))
                : _solids[_active - 1].Name;
        bool has = BodySummary is not null;
        // Fires whenever a body is selected, even if the selection is unchanged, and once on the
        // change back to nothing selected. While nothing is selected it stays quiet; _lastBodySel
        // holds the previous state.
        if (has || has != _lastBodySel) { _lastBodySel = has; BodySelectionChanged?.Invoke(); }
    }

    /// <summary>
    /// Finds (or adds) the dimension of a line, circle or arc and shows its value pill
    /// near the given screen point.
    /// </summary>
    private void ShowSizePill(SketchEntity entity, Point at)
    {
        if (_editor is null) return;
        SketchDimension? dim = null;
        switch (entity)
        {
            case SketchLine line:
                // Reuses a linear dimension whose two point refs both point at this line, so
                // clicking the same line again does not add a duplicate.
                dim = _editor.Sketch.Entities.OfType<SketchDimension>()
                    .FirstOrDefault(d => d.Kind is DimensionKind.Aligned or DimensionKind.Horizontal or DimensionKind.Vertical
                        && d.Ref1 is { Entity: var i1 } && d.Ref2 is { Entity: var i2 }
                        && i1 == line.Id && i2 == line.Id);
                if (dim is null)
                {
                    // Aligned when the line is slanted in both axes (beyond 1e-9), Horizontal when
                    // its Y values match, otherwise Vertical. Example: (0,0)-(50,0) is Horizontal,
                    // (0,0)-(0,20) is Vertical, (0,0)-(30,40) is Aligned.
                    var kind = Math.Abs(line.A.X - line.B.X) > 1e-9 && Math.Abs(line.A.Y - line.B.Y) > 1e-9 ? DimensionKind.Aligned
                        : Math.Abs(line.A.Y - line.B.Y) <= 1e-9 ? DimensionKind.Horizontal : DimensionKind.Vertical;
                    var lp = new Point2D((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2);
                    var along = line.B - line.A;
                    // Floors the length so a zero-length line does not divide by zero in the
                    // normal below.
                    double alen = Math.Max(along.Length, 1e-9);
                    // Offset of the dimension line from the entity: 5 % of _size, but never less
                    // than 10.
                    double r = Math.Max(10, _size * 0.05);
                    // Places the label on the left normal (-y, x) of the line. Example: line
                    // (0,0)-(100,0), r = 10 gives loc (50,10).
                    var loc = new Point2D(lp.X - along.Y / alen * r, lp.Y + along.X / alen * r);
                    // A probe 0.5 units to the same side, used to test whether that side is
                    // material.
                    var chk = new Point2D(lp.X - along.Y / alen * 0.5, lp.Y + along.X / alen * 0.5);
                    // The material test uses the active body's base when a body layer is active;
                    // otherwise it uses the plate ring, which needs at least three points.
                    bool inMaterial = _active > 0 && _active <= _solids.Count
                        ? _solids[_active - 1].InBase(chk.X, chk.Y)
                        : _plateRing is { Count: >= 3 } && InRing(_plateRing, chk.X, chk.Y);
                    // Flips the label to the other side so it sits outside the material; in the
                    // example above loc becomes (50,-10).
                    if (inMaterial) loc = new Point2D(lp.X + along.Y / alen * r, lp.Y - along.X / alen * r);
                    // The Start/End refs bind the dimension to this line, which is what lets the
                    // lookup above find it on the next click.
                    dim = _editor.AddDimension(new SketchDimension(kind, line.A, line.B, loc)
                    {
                        Ref1 = new SketchPointRef(line.Id, PointRole.Start),
                        Ref2 = new SketchPointRef(line.Id, PointRole.End),
                    });
                }
                break;
            case SketchCircle circle:
                dim = _editor.Sketch.Entities.OfType<SketchDimension>()
                    .FirstOrDefault(d => d.Kind == DimensionKind.Diameter && d.Target == circle.Id);
                // A diameter dimension measured from the centre to the point one radius along +X,
                // with its label at 1.5 radii.
                dim ??= _editor.AddDimension(new SketchDimension(DimensionKind.Diameter,
                    circle.Center, new Point2D(circle.Center.X + circle.Radius, circle.Center.Y),
                    new Point2D(circle.Center.X + circle.Radius * 1.5, circle.Center.Y)) { Target = circle.Id });
                break;
            case SketchArc arc:
                dim = _editor.Sketch.Entities.OfType<SketchDimension>()
                    .FirstOrDefault(d => d.Kind == DimensionKind.Radius && d.Target == arc.Id);
                // A radius dimension from the arc centre to its start point, labelled at the arc
                // midpoint.
                dim ??= _editor.AddDimension(new SketchDimension(DimensionKind.Radius, arc.Center, arc.Start, arc.Midpoint) { Target = arc.Id });
                break;
            // Other entities get no size pill.
        }
        // An entity without a size dimension clears any open pill and returns without raising
        // sketch-change or redrawing.
        if (dim is null) { _pillLayer.Children.Clear(); return; }
        // Raised even when an existing dimension was reused rather than added.
        _sketchChanged?.Invoke();
        ShowDimensionPill(dim, at);
        RedrawSketch();                    // the new dimension shows up on the 3D sketch instantly
        UpdateLabels();
    }

    /// <summary>The pill for one dimension: a label, a stepper input with the value
    /// and the unit.</summary>
    private void ShowDimensionPill(SketchDimension d, Point at)
    {
        if (_editor is null) return;
        _pillLayer.Children.Clear();
        // Only the id is captured, so the apply callbacks refer to the dimension by id when they
        // run.
        Guid id = d.Id;
        var box = PlainBox(76);
        // The R or Ø prefix stays in the box text, and that text is passed unchanged to
        // ApplyDimensionPill.
        string kindTag = d.Kind == DimensionKind.Radius ? "R" : d.Kind == DimensionKind.Diameter ? "Ø" : "";
        box.Text = kindTag + d.Value.ToString("0.##", CultureInfo.CurrentCulture);
        box.ToolTip = L.T("Rozměr – přepište číslo a stiskněte Enter, tvar se přizpůsobí");
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x6A)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = L.T("kóta"), Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 12, Margin = new Thickness(0, 0, 4, 0) },
                    Stepper(box, 1, () => ApplyDimensionPill(id, box.Text)),
                    new TextBlock { Text = "mm", Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 12, Margin = new Thickness(4, 0, 0, 0) },
                },
            },
        };
        // Placed 30 px right of the cursor, but never starting further right than 260 px from the
        // view's right edge, and never left of 0. Example: width 800, at.X 700 gives min(730, 540)
        // = 540.
        Canvas.SetLeft(pill, Math.Min(at.X + 30, Math.Max(0, _view.ActualWidth - 260)));
        // Placed 66 px above the cursor, clamped to the top of the view.
        Canvas.SetTop(pill, Math.Max(0, at.Y - 66));
        _pillLayer.Children.Add(pill);
        // Stores the open pill and its dimension id in fields of the class.
        _dimPillTag = pill;
        _dimPillId = id;
        box.KeyDown += (_, ke) =>
        {
            // Enter applies the typed value and closes the pill.
            if (ke.Key == Key.Return)
            {
                // Marked handled so the Enter key goes no further than this box.
                ke.Handled = true;
                ApplyDimensionPill(id, box.Text);
                // Enter closes the dimension pill, unlike the corner pill, which stays open for
                // further edits.
                _pillLayer.Children.Clear();
            }
        };
        // Queued at Input priority so it runs after this method returns and the pill is in the
        // layer; the text is selected so that typing replaces the value.
        box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>After placing a fillet/chamfer: a small inline value input (radius
    /// for the fillet, size for the chamfer) right where the release happened — same
    /// look as the selection dimension pill. Typing a new number + Enter recomputes
    /// the corner just made (the exact before/location are captured, so it replaces
    /// instead of stacking).</summary>
    private void ShowCornerPill(Point2D pt, double pickR, Point at, bool chamfer, Sketch before)
    {
        if (_editor is null) return;
        _pillLayer.Children.Clear();
        var box = PlainBox(70);
        // Starts from the editor's current chamfer size or fillet radius.
        double current = chamfer ? _editor.ChamferSize : _editor.FilletRadius;
        box.Text = current.ToString("0.##", CultureInfo.CurrentCulture);
        box.ToolTip = chamfer
            ? L.T("Velikost sražení v mm – přepište a stiskněte Enter")
            : L.T("Poloměr zaoblení v mm – přepište a stiskněte Enter");
        var pill = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xE0, 0x6A)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = chamfer ? L.T("sražení") : "R", Foreground = Brushes.Black,
                        VerticalAlignment = VerticalAlignment.Center, FontSize = 12 },
                    box,
                    new TextBlock { Text = "mm", Foreground = Brushes.Black,
                        VerticalAlignment = VerticalAlignment.Center, FontSize = 12 },
                },
            },
        };
        // Same placement rule as the dimension pill, but with a 190 px margin from the right edge.
        Canvas.SetLeft(pill, Math.Min(at.X + 30, Math.Max(0, _view.ActualWidth - 190)));
        Canvas.SetTop(pill, Math.Max(0, at.Y - 66));
        _pillLayer.Children.Add(pill);
        box.KeyDown += (_, ke) =>
        {
            if (ke.Key == Key.Return)
            {
                // Live resize like the dimension pill: keep the input open, replace
                // the same corner with the new size. Clear just the pill on Escape.
                double v = ParseNumber(box.Text, current, 0.05);
                // Writing the value back to the editor makes later corners use the same size.
                if (chamfer) _editor.ChamferSize = v; else _editor.FilletRadius = v;
                // Always recomputed from the captured before sketch, so each Enter replaces the
                // corner instead of adding another. A null result leaves the sketch as it is, but
                // the solids are still rebuilt.
                Sketch? fixedS = chamfer
                    ? SketchOps.Chamfer(before, pt, v, pickR, out string? _, null)
                    : SketchOps.Fillet(before, pt, v, pickR, out string? _, null);
                if (fixedS is not null) _editor.Apply(fixedS);
                ke.Handled = true;
                _sketchChanged?.Invoke();
                RebuildSolids();
                RedrawSketch();
                // Selects the text again so the next number can be typed straight over it.
                box.SelectAll();
            }
            else if (ke.Key == Key.Escape)
            {
                ke.Handled = true;
                _pillLayer.Children.Clear();
            }
        };
        box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns the entities of the editor's sketch that lie inside the region enclosed by outline.
    /// The outline is turned into parts, the largest part by area is kept, and its outer boundary
    /// is flattened at 0.1. Each entity is tested at one point: the circle centre, the line
    /// midpoint or the arc midpoint.
    /// </summary>
    private List<SketchEntity> InnerEntities(IReadOnlyList<SketchEntity> outline)
    {
        var inner = new List<SketchEntity>();
        if (_editor is null) return inner;
        try
        {
            var part = SketchDxf.ToParts(AsProfile(Sketch.Empty.AddRange(outline)), "?", null).Parts
                .OrderByDescending(p => p.Geometry.AreaMm2).FirstOrDefault();
            if (part is null) return inner;
            // Adding the part's Origin moves the flattened ring from part-local coordinates back
            // into sketch coordinates.
            var ring = part.Geometry.Outer.Flatten(0.1, true).Select(pt => new Point2D(pt.X + part.Origin.Item1, pt.Y + part.Origin.Item2)).ToList();
            if (ring.Count < 3) return inner;
            var outlineIds = outline.Select(x => x.Id).ToHashSet();
            foreach (var e in _editor.Sketch.Entities)
            {
                // The outline's own entities are never counted as inside.
                if (outlineIds.Contains(e.Id)) continue;
                Point2D? c = e switch
                {
                    SketchCircle circle => circle.Center,
                    SketchLine line => new Point2D((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2),
                    SketchArc arc => arc.Midpoint,
                    _ => null,
                };
                // Perforation lines and entity kinds without a test point are skipped.
                if (c is Point2D p && e is not SketchLine { IsPerforation: true } && InRing(ring, p.X, p.Y)) inner.Add(e);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException) { }
        return inner;
    }

    /// <summary>
    /// Absolute area of the first part's outer boundary, with holes not subtracted. Returns 0 when
    /// no part is built or on the listed exceptions.
    /// </summary>
    private static double RegionArea(IReadOnlyList<SketchEntity> entities)
    {
        try
        {
            var part = SketchDxf.ToParts(AsProfile(Sketch.Empty.AddRange(entities)), "?", null).Parts.FirstOrDefault();
            return part is null ? 0 : System.Math.Abs(part.Geometry.Outer.SignedArea);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException) { return 0; }
    }

    /// <summary>Looks for a closed sketch region under the cursor on the active flat
    /// sketch layer, then on any other visible flat sketch layer, switching to the layer
    /// where one is found. Restores the original layer when none is found.</summary>
    private bool OtherSketchRegionHit(Point at, ref Point2D pt)
    {
        // A flat sketch layer here means Height <= 0, no Wall and not Cut. pt is written only on a
        // hit.
        int orig = _active;
        // The active layer first, when it is a flat sketch layer.
        if (orig > 0 && orig <= _solids.Count && _solids[orig - 1] is { Height: <= 0, Wall: null, Cut: false }
            && ScreenToPlane(at) is { } onPlane)
        {
            if (RegionAt(onPlane) is not null) { pt = onPlane; return true; }
        }
        // Scans from the highest layer index down, skipping the original layer and any hidden,
        // wall, cut, raised or curve-free layers.
        for (int i = _solids.Count; i >= 1; i--)
        {
            var h = _solids[i - 1];
            if (i == orig || h.Hidden || h.Wall is not null || h.Cut || h.Height > 0) continue;
            if (!h.Sketch.Entities.Any(e => e is SketchLine or SketchArc or SketchCircle)) continue;
            // The layer is activated before projecting, so ScreenToPlane is evaluated again under
            // each candidate layer. On a hit that layer stays active.
            ActivateLayer(i);
            if (ScreenToPlane(at) is { } onLayer && RegionAt(onLayer) is not null)
            { pt = onLayer; return true; }
        }
        // On a miss, the original layer is restored only if the scan changed it.
        if (_active != orig) ActivateLayer(orig);
        return false;
    }

    /// <summary>Hit the plate layer's own sketch region: activate the plate layer,
    /// re-project under it (the camera is unchanged), return true with the sketch
    /// point. Only when the region is smaller than the part's outline; otherwise the
    /// original layer is restored.</summary>
    private bool PlateHoleRegionHit(Point at, ref Point2D pt)
    {
        // pt is changed only on a hit, and the plate layer then stays active.
        int orig = _active;
        ActivateLayer(0);
        // A region of at least 99 % of the part's outline area counts as the whole plate, not as a
        // hole. Example: outline 10000 mm², region 9950 is rejected and region 5000 is a hit.
        // Without a part, any region is a hit.
        if (ScreenToPlane(at) is { } onPlane && RegionAt(onPlane) is var r && r is not null
            && (!_hasPart || r.Value.Item3 < System.Math.Abs(_geometry!.Outer.SignedArea) * 0.99))
        { pt = onPlane; return true; }
        // On a miss the original layer is activated again, even when it was the plate.
        ActivateLayer(orig);
        return false;
    }
}
