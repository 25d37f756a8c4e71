using System.Collections.Generic;

namespace PelmeTix.App;

/// <summary>Uložený 3D projekt (*.telrovik3d): plech, ohyby, vrstvy těles a kóty.</summary>
internal sealed class ProjectDto
{
    public double Thickness { get; set; }
    public double Radius { get; set; }
    public double Engrave { get; set; }
    public int Active { get; set; }
    /// <summary>Skica plechu jako DXF v base64.</summary>
    public string Plate { get; set; } = "";
    public List<BendDto> Bends { get; set; } = [];
    public string? KFactor { get; set; }
    /// <summary>3D kóty, každá šest čísel: X, Y, Z bodu A a bodu B.</summary>
    public List<double[]>? Dims3D { get; set; }
    public List<LayerDto> Layers { get; set; } = [];
}

/// <summary>Jeden ohyb: směr, úhel a volitelný poloměr a pořadí (texty polí).</summary>
internal sealed class BendDto
{
    public bool Up { get; set; }
    public string Angle { get; set; } = "";
    public string? R { get; set; }
    public string? Order { get; set; }
}

/// <summary>Vrstva tělesa (vysunutí, výřez, skořepina…) se skicou jako DXF v base64.</summary>
internal sealed class LayerDto
{
    public string Name { get; set; } = "";
    public string Sketch { get; set; } = "";
    public int Base { get; set; }
    public bool Hidden { get; set; }
    public bool Locked { get; set; }
    public uint Paint { get; set; }
    public int Op { get; set; }
    public double Z0 { get; set; }
    public bool Below { get; set; }
    public bool Symmetric { get; set; }
    public bool ThroughAll { get; set; }
    public bool UpToNext { get; set; }
    public bool PlaneCut { get; set; }
    public double Height { get; set; }
    public double TopScale { get; set; }
    public double TwistDeg { get; set; }
    public double LeanX { get; set; }
    public double LeanY { get; set; }
    public double ShellWall { get; set; }
    public double ShellFloor { get; set; }
    public double ZShift { get; set; }
    public List<EdgeCutDto>? EdgeCuts { get; set; }
    public double TopRound { get; set; }
    public bool TopChamfer { get; set; }
    public bool Sweep { get; set; }
    public double BendRadius { get; set; }
    public double RevolveDeg { get; set; }
    public double RevolveAxisX { get; set; }
    public double MoveX { get; set; }
    public double MoveY { get; set; }
    public double RotateDeg { get; set; }
    public double ScalePercent { get; set; }
    public int Pattern { get; set; }
    public int PatternCount { get; set; }
    public double PatternDx { get; set; }
    public double PatternDy { get; set; }
    public double PivotX { get; set; }
    public double PivotY { get; set; }
    public int Mirror { get; set; }
    public double MirrorPos { get; set; }
    public bool HasWall { get; set; }
    public double WallAx { get; set; }
    public double WallAy { get; set; }
    public double WallDx { get; set; }
    public double WallDy { get; set; }
    public double WallIx { get; set; }
    public double WallIy { get; set; }
    public double WallLength { get; set; }
    public double WallZBase { get; set; }
}

/// <summary>Zaoblení nebo sražení hrany; dráha jako dvojice X, Y za sebou.</summary>
internal sealed class EdgeCutDto
{
    public bool Top { get; set; }
    public bool Chamfer { get; set; }
    public double Radius { get; set; }
    public bool Closed { get; set; }
    public bool Rim { get; set; }
    public bool Weld { get; set; }
    public double[] Path { get; set; } = [];
}
