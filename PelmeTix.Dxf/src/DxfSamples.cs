/*
 * Builds a fixed set of sample cut parts in memory with ACadSharp and can write each one to a DXF
 * file. Create maps a sample name to a builder. Every builder starts from NewDoc and puts its
 * outline entities on the "CUT" layer. WriteAll walks Names in order, so every entry there needs a
 * matching case in Create or the loop throws. The samples cover lines, arcs, circles, bulged
 * polylines and a spline.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace PelmeTix.Dxf;

/// <summary>
/// Sada ukázkových dílů generovaných knihovnou ACadSharp (místo ručně psaných DXF).
/// Každý vzor různě pokrývá kreslicí i strojní entity, které paketovač řeší.
/// </summary>
public static class DxfSamples
{
    /// <summary>
    /// The order of this list sets the order of the files written and of the returned paths. Each
    /// entry must match a case in Create exactly, including case.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = new[]
    {
        "obdelnik", "l-profil", "kruh", "priruba", "nepravidelny", "u-profil",
    };

    /// <summary>Zapíše všechny vzorové soubory do složky a vrací jejich cesty.</summary>
    public static IReadOnlyList<string> WriteAll(string directory)
    {
        // The folder is created first so that each Write call has a target.
        Directory.CreateDirectory(directory);
        var paths = new List<string>();
        foreach (string name in Names)
        {
            string path = Path.Combine(directory, name + ".dxf");
            DxfWriter.Write(path, Create(name));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// Any name outside the six cases throws ArgumentException, so WriteAll stops at the first bad
    /// entry.
    /// </summary>
    public static CadDocument Create(string name) => name switch
    {
        "obdelnik" => Rectangle(),
        "l-profil" => LProfile(),
        "kruh" => Circle(),
        "priruba" => Flange(),
        "nepravidelny" => Irregular(),
        "u-profil" => UProfile(),
        _ => throw new ArgumentException("Neznámý vzor: " + name, nameof(name)),
    };

    private static CadDocument NewDoc()
    {
        var doc = new CadDocument(ACadVersion.AC1015);
        doc.Header.InsUnits = ACadSharp.Types.Units.UnitsType.Millimeters;
        // The check keeps the layer from being added twice if the new document already holds one
        // named "CUT". Cut relies on it existing.
        if (!doc.Layers.TryGetValue("CUT", out _))
            doc.Layers.Add(new Layer("CUT") { Color = new Color(3) });
        return doc;
    }

    private static Layer Cut(CadDocument doc) => doc.Layers["CUT"];

    private static CadDocument Rectangle()
    {
        var doc = NewDoc();
        var cut = Cut(doc);
        // The four edges are separate lines that do not all run head to tail. The third runs left
        // to right and the fourth runs downward, so a consumer must join segments whatever their
        // direction.
        doc.Entities.Add(new Line(new XYZ(0, 0, 0), new XYZ(200, 0, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(200, 0, 0), new XYZ(200, 100, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(0, 100, 0), new XYZ(200, 100, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(0, 100, 0), new XYZ(0, 0, 0)) { Layer = cut });
        return doc;
    }

    private static CadDocument LProfile()
    {
        var doc = NewDoc();
        var poly = new LwPolyline { IsClosed = true, Layer = Cut(doc) };
        // Vnitřní zaoblení jako čtvrtkruhový oblouk se záporným bulge.
        double filletBulge = -Math.Tan(Math.PI / 8);
        var verts = new[]
        {
            (0.0, 0.0, 0.0),
            (150.0, 0.0, 0.0),
            (150.0, 40.0, 0.0),
            (50.0, 40.0, filletBulge),
            (40.0, 50.0, 0.0),
            (40.0, 100.0, 0.0),
            (0.0, 100.0, 0.0),
        };
        // A vertex's bulge shapes the segment from that vertex to the next one, so the fillet
        // value sits on the (50,40) vertex.
        foreach (var (x, y, b) in verts)
        {
            poly.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)) { Bulge = b });
        }

        doc.Entities.Add(poly);
        return doc;
    }

    private static CadDocument Circle()
    {
        var doc = NewDoc();
        // With centre (60,60) and radius 60, the circle touches both axes and spans 0 to 120 on
        // each.
        doc.Entities.Add(new Circle { Center = new XYZ(60, 60, 0), Radius = 60, Layer = Cut(doc) });
        return doc;
    }

    // Deska se zaoblenými rohy (úsečky + oblouky), středovým otvorem a oválnou drážkou.
    private static CadDocument Flange()
    {
        var doc = NewDoc();
        var cut = Cut(doc);

        double width = 160;
        double height = 120;
        double radius = 15;

        // Each straight edge stops one radius short of the corners, and the four arcs below fill
        // those gaps.
        doc.Entities.Add(new Line(new XYZ(radius, 0, 0), new XYZ(width - radius, 0, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(width, radius, 0), new XYZ(width, height - radius, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(width - radius, height, 0), new XYZ(radius, height, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(0, height - radius, 0), new XYZ(0, radius, 0)) { Layer = cut });

        // Angles are in radians and sweep counterclockwise. The sweep from -π/2 to 0 covers the
        // bottom-right corner.
        doc.Entities.Add(new Arc
        {
            Center = new XYZ(width - radius, radius, 0), Radius = radius,
            StartAngle = -Math.PI / 2, EndAngle = 0, Layer = cut,
        });
        doc.Entities.Add(new Arc
        {
            Center = new XYZ(width - radius, height - radius, 0), Radius = radius,
            StartAngle = 0, EndAngle = Math.PI / 2, Layer = cut,
        });
        doc.Entities.Add(new Arc
        {
            Center = new XYZ(radius, height - radius, 0), Radius = radius,
            StartAngle = Math.PI / 2, EndAngle = Math.PI, Layer = cut,
        });
        doc.Entities.Add(new Arc
        {
            Center = new XYZ(radius, radius, 0), Radius = radius,
            StartAngle = Math.PI, EndAngle = 3 * Math.PI / 2, Layer = cut,
        });

        // The hole is centred on the 160 × 120 plate.
        doc.Entities.Add(new Circle { Center = new XYZ(80, 60, 0), Radius = 25, Layer = cut });

        var slot = new LwPolyline { IsClosed = true, Layer = cut };
        // A bulge of 1 makes a semicircle. The 12 wide gaps give radius-6 ends, so the slot spans
        // x from 14 to 54.
        foreach (var (x, y, b) in new[] { (20.0, 94.0, 0.0), (48.0, 94.0, 1.0), (48.0, 106.0, 0.0), (20.0, 106.0, 1.0) })
        {
            slot.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)) { Bulge = b });
        }

        doc.Entities.Add(slot);
        return doc;
    }

    private static CadDocument Irregular()
    {
        var doc = NewDoc();
        var cut = Cut(doc);

        // The three lines leave an open chain from (0,40) to (180,60), and the spline closes it.
        doc.Entities.Add(new Line(new XYZ(0, 0, 0), new XYZ(180, 0, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(180, 0, 0), new XYZ(180, 60, 0)) { Layer = cut });
        doc.Entities.Add(new Line(new XYZ(0, 40, 0), new XYZ(0, 0, 0)) { Layer = cut });

        var spline = new Spline { Degree = 3, Layer = cut };
        foreach (var (x, y) in new[] { (180.0, 60.0), (130.0, 120.0), (90.0, 20.0), (40.0, 110.0), (0.0, 40.0) })
        {
            spline.ControlPoints.Add(new XYZ(x, y, 0));
        }
        // Nine knots = five control points + degree 3 + 1. The repeated end values clamp the curve
        // so it passes through (180,60) and (0,40), meeting the lines.
        foreach (var k in new[] { 0.0, 0.0, 0.0, 0.0, 0.5, 1.0, 1.0, 1.0, 1.0 })
        {
            spline.Knots.Add(k);
        }
        doc.Entities.Add(spline);

        return doc;
    }

    private static CadDocument UProfile()
    {
        var doc = NewDoc();
        var poly = new LwPolyline { IsClosed = true, Layer = Cut(doc) };
        // The outline is a 120 × 90 block with a 70 wide, 60 deep notch from the top, using
        // straight segments only.
        var verts = new[]
        {
            (0.0, 0.0), (120.0, 0.0), (120.0, 90.0),
            (95.0, 90.0), (95.0, 30.0), (25.0, 30.0),
            (25.0, 90.0), (0.0, 90.0),
        };
        foreach (var (x, y) in verts)
        {
            poly.Vertices.Add(new LwPolyline.Vertex(new XY(x, y)));
        }

        doc.Entities.Add(poly);
        return doc;
    }
}
