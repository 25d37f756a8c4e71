using PelmeTix.Geometry;

namespace PelmeTix.Domain;

/// <summary>
/// Popisuje dovolené zrcadlení dílu během nestingu.
/// </summary>
public sealed record MirrorPolicy(bool AllowHorizontal, bool AllowVertical)
{
    /// <summary>Zrcadlení je zakázáno.</summary>
    public static MirrorPolicy Disabled { get; } = new(false, false);

    /// <summary>Je vůbec dovoleno jakákoli zrcadlení?</summary>
    public bool IsAnyAllowed => AllowHorizontal || AllowVertical;

    /// <summary>
    /// Vrací seznam dovolených režimů zrcadlení.
    /// Vždy obsahuje <see cref="MirrorMode.None"/>.
    /// </summary>
    public IReadOnlyList<MirrorMode> GetAllowedModes()
    {
        // None is always first, so the unmirrored form is tried before any mirrored one.
        var plan = new List<MirrorMode> { MirrorMode.None };
        if (AllowHorizontal) plan.Add(MirrorMode.Horizontal);
        // When both flags are set, only the two single modes are listed, while Allows also accepts
        // other mode values in that case.
        if (AllowVertical) plan.Add(MirrorMode.Vertical);
        return plan;
    }

    /// <summary>Je dovolena daná hodnota režimu zrcadlení?</summary>
    public bool Allows(MirrorMode mode) => mode switch
    {
        MirrorMode.None => true,
        MirrorMode.Horizontal => AllowHorizontal,
        MirrorMode.Vertical => AllowVertical,
        _ => AllowHorizontal && AllowVertical,
    };
}
