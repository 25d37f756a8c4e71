using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

public static partial class DxfExporter
{
    /// <summary>
    /// Zapisovač rozmístění do DXF přes knihovnu DXF: vrstvy s barvami podle druhu, obrysy jako LWPOLYLINE s bulge
    /// (nebo jednotlivé LINE/ARC při <see cref="DxfExportOptions.ExplodeContours"/>), kružnice jako CIRCLE, texty jako TEXT;
    /// verze a jednotky podle voleb. S <see cref="DxfExportOptions.PartsAsBlocks"/> je každý díl blokem a každé umístění
    /// jeho vložením (INSERT); s <see cref="DxfExportOptions.MinimalDxf"/> zapíše jen to, co entity potřebují.
    /// </summary>
    private sealed class DxfDocument : SvgExporter.ILayoutWriter
    {
        private readonly CadDocument _doc;
        private readonly DxfExportOptions _options;
        private readonly double _scale;
        private readonly Dictionary<string, Layer> _layers = new(StringComparer.Ordinal);
        private readonly Dictionary<Guid, BlockRecord> _blocks = new();
        private List<Entity> _into;
        private TextStyle? _font;

        public DxfDocument(DxfExportOptions options)
        {
            _options = options;
            _doc = new CadDocument(options.Version switch
            {
                DxfVersion.R12 => ACadVersion.AC1009,
                DxfVersion.R14 => ACadVersion.AC1014,
                DxfVersion.R2004 => ACadVersion.AC1018,
                DxfVersion.R2007 => ACadVersion.AC1021,
                DxfVersion.R2010 => ACadVersion.AC1024,
                DxfVersion.R2013 => ACadVersion.AC1027,
                DxfVersion.R2018 => ACadVersion.AC1032,
                _ => ACadVersion.AC1015,
            });
            // Mikrometry: souřadnice i výšky textů 1000× větší.
            _scale = options.Units == DxfUnits.Microns ? 1000 : 1;
            _doc.Header.InsUnits = options.Units == DxfUnits.Microns ? UnitsType.Microns : UnitsType.Millimeters;
            _into = _doc.Entities;
        }

        /// <summary>Layer of a drawing role, made on first use; colours follow the SVG export (ACI).</summary>
        private Layer Layer(string key)
        {
            if (_layers.TryGetValue(key, out var layer)) return layer;
            var (name, color) = key switch
            {
                "parts" => (_options.PartsLayer, 3),
                "holes" => (_options.HolesLayer, 4),
                "sheet" => (_options.SheetLayer, 7),
                "labels" => (_options.LabelsLayer, 2),
                "margin" => (_options.MarginLayer, 8),
                "remnant" => (_options.RemnantLayer, 1),
                "marking" => (_options.MarkingLayer, 6),
                _ => (_options.SkeletonLayer, 5),
            };
            // Two roles may share one layer name (e.g. holes on the parts layer).
            if (!_doc.Layers.TryGetValue(name, out layer!))
            {
                layer = new Layer(name) { Color = new Color((short)color) };
                _doc.Layers.Add(layer);
            }
            return _layers[key] = layer;
        }

        public void Contour(string layer, Contour c)
        {
            if (c.Segments.Count == 0) return;
            var target = Layer(layer);
            // A contour on a LightBurn layer keeps that layer's colour.
            var color = c.Layer >= 0 ? Palette(c.Layer) : (Color?)null;
            void Add(Entity e)
            {
                e.Layer = target;
                if (color is { } col) e.Color = col;
                _into.Add(e);
            }

            if (c.Segments.Count == 1 && c.Segments[0] is ArcSegment { IsFullCircle: true } circle)
            {
                Add(new Circle { Center = Xyz(circle.Center), Radius = circle.Radius * _scale });
                return;
            }
            if (_options.ExplodeContours)
            {
                foreach (var s in c.Segments)
                    Add(s is ArcSegment a ? ArcEntity(a) : new Line { StartPoint = Xyz(s.Start), EndPoint = Xyz(s.End) });
                return;
            }
            // Bulge = tan(sweep/4) on the vertex the arc leaves; arcs over a half turn are split so the bulge stays finite.
            var poly = new LwPolyline { IsClosed = c.IsClosed };
            foreach (var s in c.Segments)
            {
                if (s is ArcSegment arc)
                {
                    int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.SweepAngle) / Math.PI - 1e-9));
                    double step = arc.SweepAngle / pieces;
                    for (int i = 0; i < pieces; i++)
                        poly.Vertices.Add(new LwPolyline.Vertex(Xy(arc.PointAt(arc.StartAngle + i * step))) { Bulge = Math.Tan(step / 4) });
                }
                else
                    poly.Vertices.Add(new LwPolyline.Vertex(Xy(s.Start)));
            }
            // An open contour ends in its own vertex; a closed one returns to the first.
            if (!c.IsClosed)
                poly.Vertices.Add(new LwPolyline.Vertex(Xy(c.End)));
            Add(poly);
        }

        public void Polyline(string layer, IReadOnlyList<Point2D> points, double offsetX)
        {
            if (points.Count < 2) return;
            var poly = new LwPolyline { Layer = Layer(layer) };
            foreach (var p in points)
                poly.Vertices.Add(new LwPolyline.Vertex(Xy(new Point2D(p.X + offsetX, p.Y))));
            _doc.Entities.Add(poly);
        }

        public void Text(string layer, string text, Point2D position, double height, bool centered = false)
        {
            var entity = new TextEntity { Value = text, InsertPoint = Xyz(position), Height = height * _scale, Layer = Layer(layer) };
            if (centered)
            {
                entity.HorizontalAlignment = TextHorizontalAlignment.Center;
                entity.VerticalAlignment = TextVerticalAlignmentType.Middle;
                entity.AlignmentPoint = Xyz(position);
            }
            // Gravírovaný text písmem stroje (EngraveAsText).
            if (layer == "marking" && _options.EngraveAsText)
            {
                if (_font is null)
                {
                    _font = new TextStyle("ENGRAVE") { Filename = _options.TextFont };
                    _doc.TextStyles.Add(_font);
                }
                entity.Style = _font;
            }
            _doc.Entities.Add(entity);
        }

        /// <summary>
        /// With <see cref="DxfExportOptions.PartsAsBlocks"/>: the part's block (made on first use, its contours in part
        /// coordinates as <see cref="SvgExporter.WritePart"/> draws them) and an INSERT of it. The INSERT mirrors by a
        /// negative scale, then rotates, then moves, the order of <see cref="Similarity2D"/>.
        /// </summary>
        public bool Place(Part part, Placement placement, double offsetX)
        {
            if (!_options.PartsAsBlocks) return false;
            if (!_blocks.TryGetValue(part.Id, out var block))
            {
                // Block names are not empty, may not hold the characters below and are unique regardless of case.
                string name = string.Concat(part.Name.Select(ch => "<>/\\\":;?*|,=`".Contains(ch) ? '_' : ch));
                if (name.Length == 0) name = "PART";
                string unique = name;
                for (int n = 2; _doc.BlockRecords.TryGetValue(unique, out _); n++) unique = $"{name}_{n}";
                _doc.BlockRecords.Add(_blocks[part.Id] = block = new BlockRecord(unique));
                _into = block.Entities;
                SvgExporter.WritePart(this, part.Geometry, Similarity2D.Identity, _options);
                _into = _doc.Entities;
            }
            _doc.Entities.Add(new Insert
            {
                Block = block,
                Layer = Layer("parts"),
                InsertPoint = Xyz(new Point2D(placement.X + offsetX, placement.Y)),
                XScale = (placement.Mirror & MirrorMode.Horizontal) != 0 ? -1 : 1,
                YScale = (placement.Mirror & MirrorMode.Vertical) != 0 ? -1 : 1,
                Rotation = placement.AngleDegrees * Math.PI / 180,
            });
            return true;
        }

        public byte[] ToBytes()
        {
            using var stream = new MemoryStream();
            DxfWriter.Write(stream, _doc, false, _options.MinimalDxf);
            return stream.ToArray();
        }

        private Arc ArcEntity(ArcSegment a)
        {
            // ARC runs counter-clockwise from StartAngle to EndAngle; a clockwise arc is written from its end.
            double from = a.SweepAngle > 0 ? a.StartAngle : a.EndAngle;
            return new Arc { Center = Xyz(a.Center), Radius = a.Radius * _scale, StartAngle = Normalize(from), EndAngle = Normalize(from + Math.Abs(a.SweepAngle)) };
        }

        private static double Normalize(double angle)
        {
            angle %= Math.Tau;
            return angle < 0 ? angle + Math.Tau : angle;
        }

        private static Color Palette(int layer)
        {
            int rgb = LightBurnPalette.Colors[Math.Clamp(layer, 0, LightBurnPalette.Colors.Count - 1)];
            return new Color((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        private XYZ Xyz(Point2D p) => new(p.X * _scale, p.Y * _scale, 0);
        private XY Xy(Point2D p) => new(p.X * _scale, p.Y * _scale);
    }
}
