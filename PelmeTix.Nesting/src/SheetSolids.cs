using Clipper2Lib;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using System.Collections.Immutable;
using System.Numerics;

namespace PelmeTix.Nesting;

/// <summary>
/// Tah 3D T.1 — posun, rotace, iterace.
/// </summary>
public sealed class SolidSpec
{
    public required PartGeometry Profile { get; init; }
    public Point2D Origin { get; init; }
    public double Z0 { get; init; }
    public SolidOp Op { get; init; }
    public int Color { get; init; }
    /// <summary>Tah 3D T.2 — zkroucení (kruhový pohyb profilu s výškou) ve stupních.</summary>
    public double TwistDeg { get; init; }
    /// <summary>Tah 3D U.1 — šikmost (obrysy se v dané ose posunou linearně).</summary>
    public double LeanX { get; init; }
    public double LeanY { get; init; }
    /// <summary>Tah 3D U.2 — skořepina (obracák): tloušťka stěny, 0 = plná věc.</summary>
    public double ShellWall { get; init; }
    /// <summary>Tah 3D U.2 — zaoblení vršku (Fillet celého tělesa), mm.</summary>
    public double TopRound { get; init; }
    /// <summary>Tah 3D U.2 — úkos vrchu místo oblouku.</summary>
    public bool TopChamfer { get; init; }
    /// <summary>Tah 3D V.1 — otočení profilu kolem jeho svislé osy (°, 0–360).</summary>
    public double RotateDeg { get; init; }
    /// <summary>Tah 3D V.2 — šablona pole (Kind + Dx/Dy mm + počet;
    /// 0/1 = žádné pole).</summary>
    public PatternKind Pattern { get; init; }
    public double PatternDx { get; init; }
    public double PatternDy { get; init; }
    /// <summary>
    /// A count of 0 or 1 means no pattern; the default is 1.
    /// </summary>
    public int PatternCount { get; init; } = 1;
    public Point2D PatternPivot { get; init; }
    public MirrorKind Mirror { get; init; }
    public double MirrorPos { get; init; }
    /// <summary>Tah 3D V.3 — měřítko profilu v %.</summary>
    public double ScalePercent { get; init; } = 100;

    /// <summary>Tah 3D V.3.1 — měřítko na vrchu (100 % = válec).</summary>
    public double TopScalePercent { get; init; } = 100;

    /// <summary>Výška (Z, mm); výchozí 5 mm.</summary>
    public double Height { get; init; } = 5;

    /// <summary>
    /// A path needs at least two points before IsSweep is true; null or a single point gives no
    /// sweep.
    /// </summary>
    public IReadOnlyList<Point2D>? SweepPath { get; init; }

    /// <summary>Skořepina: minimální dno, mm.</summary>
    public double ShellFloor { get; init; } = 2;

    /// <summary>Rovný hranol bez zúžení, zkroucení, šikmosti, zaoblení, točení a dráhy.</summary>
    public bool IsSlab =>
        TopScalePercent >= 99.5
        && Math.Abs(TwistDeg) < 1e-6
        && Math.Abs(LeanX) < 1e-6
        && Math.Abs(LeanY) < 1e-6
        && TopRound <= 1e-6
        && RevolveDeg <= 1e-6
        && !IsSweep;

    public bool IsSweep => SweepPath is { Count: >= 2 };

    /// <summary>Tah 3D W.8 — točení profilu, °.</summary>
    public double RevolveDeg { get; init; }
    public double RevolveAxisX { get; init; }

    /// <summary>Posun, mm v X nebo Y.</summary>
    public double MoveX { get; init; }
    public double MoveY { get; init; }
}

public sealed class WallCutSpec
{
    public required PartGeometry Profile { get; init; }
    public Point2D Origin { get; init; }
    public Point2D A { get; init; }
    public Point2D Dir { get; init; }
    public Point2D Inward { get; init; }
    /// <summary>
    /// The default depth of 1000 mm is used when no depth is set.
    /// </summary>
    public double DepthMm { get; init; } = 1000;
    /// <summary>
    /// The default reaches 0.1 mm outside the wall.
    /// </summary>
    public double OutsideMm { get; init; } = 0.1;
    public bool Protrusion { get; init; }
    public int Color { get; init; }
    public bool Standalone { get; init; }
    public bool Reverse { get; init; }
    public bool Subtract { get; init; }
    public bool Horizontal { get; init; }
    public double PlaneZ { get; init; }
    public bool Up { get; init; }
    public bool Symmetric { get; init; }
}

/// <summary>
/// Tah 3D W.1 — polymesh jedné barvy.
/// </summary>
public sealed record SolidMeshGroup(int Color,
    List<(Vector3 A, Vector3 B, Vector3 C)> Triangles);
