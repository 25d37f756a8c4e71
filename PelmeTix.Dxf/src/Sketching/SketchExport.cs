using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching;

/// <summary>
/// Sketch export to other output formats, separate from the DXF sketch roundtrip
/// (<see cref="SketchDxf"/>). SVG and LightBurn .lbrn2 project file — through the
/// <see cref="SvgExporter"/> used for the outlines stage, so exports are unit-consistent.
/// </summary>
public static class SketchExport
{
    /// <summary>
    /// Filter order matters to the file dialog: DXF first, then SVG, then LightBurn; the extension
    /// chosen, not the filter index, decides the format in Save.
    /// </summary>
    public static string SaveFilter => L.T("Výkres DXF (*.dxf)|*.dxf|Obrázek SVG (*.svg)|*.svg|Projekt LightBurn (*.lbrn2)|*.lbrn2");

    public static void Save(Sketch sketch, string path)
    {
        // Matching is case-insensitive, and any extension other than SVG or LightBurn, including
        // none, falls through to the DXF roundtrip.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".svg": SvgExporter.ExportDrawing(Contours(sketch), path, false); break;
            case ".lbrn2":
            // The older .lbrn extension is written with the same LightBurn output as .lbrn2.
            case ".lbrn": SvgExporter.ExportDrawing(Contours(sketch), path, true); break;
            default: SketchDxf.Save(sketch, path); break;
        }
    }

    /// <summary>Cut contours for export. Construction and dimensions are not produced;
    /// marking goes with a <c>Marking</c> flag so the exports can distinguish it in colour
    /// (SVG) or cut mode (LightBurn).</summary>
    public static IReadOnlyList<(Contour Contour, bool Marking)> Contours(Sketch sketch)
    {
        // Text goes out as outlines — the client never has to own the sketch font.
        sketch = SketchFonts.ExpandTexts(sketch);
        var result = new List<(Contour, bool)>();
        var groups = new Dictionary<(bool marking, int layer, bool fill), List<CurveSegment>>();
        foreach (var entity in sketch.Entities)
        {
            // Construction geometry and dimensions never reach an export, whatever their layer
            // colour.
            if (entity.Layer == SketchLayer.Construction || entity is SketchDimension) continue;
            var marking = entity.Layer == SketchLayer.Marking;
            // The group carries the physical layer number so the exports can keep it in the
            // file; the processing still goes by the marking flag.
            var color = entity.ColorLayer;
            // A region only exists where the marking closes — an open marking has no inside.
            var fill = entity.Fill && marking;
            // Fill survives only on closed contours, so an open dash or stroke never claims an
            // inside.
            void Single(Contour cr) => result.Add((new Contour(cr.Segments, cr.IsClosed) { Layer = color, Fill = fill && cr.IsClosed }, marking));
            // Each perforation dash exports as its own contour — chaining would join the dashes into one.
            switch (entity)
            {
                case SketchLine l when entity.IsPerforation:
                    foreach (var (a, b) in l.Dashes())
                        Single(new Contour(new[] { new LineSegment(a, b) }, false));
                    // Perforation and text entities skip the grouping below; their pieces are
                    // already final contours.
                    continue;
                case SketchCircle c when entity.IsPerforation:
                    foreach (var arc in c.DashArcs()) Single(new Contour(arc.Segments(), false));
                    continue;
                case SketchArc a when entity.IsPerforation:
                    foreach (var arc in a.DashArcs()) Single(new Contour(arc.Segments(), false));
                    continue;
                case SketchText t:
                    // A stroke face — rotated along with the rest, like every other entity.
                    var a2 = t.RotationDegrees * Math.PI / 180;
                    // Half width and height locate the face centre; e.g. at 90° the centre sits at
                    // Position plus (−hh, hw).
                    var hw = t.Width / 2; var hh = t.Height / 2;
                    // Rotation about the middle of the face, like the primitives around
                    // their own centre.
                    var origin = new Point2D(t.Position.X + hw * Math.Cos(a2) - hh * Math.Sin(a2),
                        t.Position.Y + hw * Math.Sin(a2) + hh * Math.Cos(a2));
                    foreach (var gc in StrokeFont.Render(t.Text, origin, t.Height, t.RotationDegrees))
                        Single(gc);
                    continue;
            }
            // Segments are chained only within one key, so cut and marking, different colour
            // layers, or filled and unfilled geometry never join into a contour.
            var gk = (marking, color, fill);
            if (!groups.TryGetValue(gk, out var seg)) groups[gk] = seg = new List<CurveSegment>();
            seg.AddRange(entity.Segments());
        }
        // Per group, chain the segments into closed and open contours.
        foreach (var (key, segs) in groups)
        {
            if (segs.Count == 0) continue;
            // Chaining tolerances are in sketch units; closed contours are listed ahead of open
            // ones.
            var cr = new ContourChainer(0.01, 0.01, 0.001, 0).Chain(segs);
            foreach (var c in cr.Closed.Concat(cr.Open))
                result.Add((new Contour(c.Segments, c.IsClosed) { Layer = key.layer, Fill = key.fill && c.IsClosed }, key.marking));
        }
        return result;
    }
}
