using System.Collections.Generic;

namespace PelmeTix.Editor.Sketching;

/// <summary>
/// Defaults for the sketch tools; lengths are in millimetres and the defaults apply wherever init
/// leaves a property unset.
/// </summary>
public sealed record SketchPreferences
{
    /// <summary>Radio por defecto del tool Fillet (mm).</summary>
    public double FilletRadius { get; init; } = 5.0;

    /// <summary>Tamaño de chaflán por defecto (mm).</summary>
    public double ChamferSize { get; init; } = 5.0;

    /// <summary>Radio de esquina del preset Rectángulo redondeado de la paleta de formas (mm).</summary>
    public double CornerRadius { get; init; }

    /// <summary>Anchura por defecto del tool Slot (mm).</summary>
    public double SlotWidth { get; init; } = 10.0;

    /// <summary>Tramo (dash) de la perforación (mm).</summary>
    public double PerforationDash { get; init; } = 20.0;

    /// <summary>Separación entre agujeros (mm).</summary>
    public double PerforationGap { get; init; } = 10.0;

    /// <summary>
    /// Si el hueco entre perforaciones se reparte en los extremos del tramo.
    /// </summary>
    public bool PerforationGapAtEnds { get; init; } = true;

    /// <summary>Lados del polígono regular (preset).</summary>
    public int PolygonSides { get; init; } = 6;

    /// <summary>Puntas de la estrella (preset).</summary>
    public int StarPoints { get; init; } = 5;

    /// <summary>Relación radio interior/exterior de la estrella (preset).</summary>
    public double StarInnerRatio { get; init; } = 0.45;

    /// <summary>Color activo de la paleta.</summary>
    public int CurrentColor { get; init; }

    /// <summary>Colores que se rellenan en Fill.</summary>
    public IReadOnlyList<int> FilledColors { get; init; } = System.Array.Empty<int>();

    /// <summary>Colores que se graban en Line.</summary>
    public IReadOnlyList<int> EngravedColors { get; init; } = System.Array.Empty<int>();

    /// <summary>Anchura de las líneas de geometría.</summary>
    public double LineWidth { get; init; } = 1.0;

    /// <summary>Anchura de las líneas de cota.</summary>
    public double DimensionWidth { get; init; } = 0.7;
}
