using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Směry stolu, v nichž se může nabalování pustit.
/// </summary>
public static class NestingDirections
{
    /// <summary>
    /// The order must match Choices row by row, because both are indexed by the same number.
    /// </summary>
    private static readonly NestingGravity[] _values = [NestingGravity.Left, NestingGravity.Right, NestingGravity.Top, NestingGravity.Bottom];

    /// <summary>Popisky pro výběr směru, ve stejném pořadí jako směry.</summary>
    public static IReadOnlyList<string> Choices { get; } =
    [
        L.T("← Doleva (zbytek vpravo)"),
        L.T("→ Doprava (zbytek vlevo)"),
        L.T("↓ Dolů (zbytek nahoře)"),
        L.T("↑ Nahoru (zbytek dole)")
    ];

    /// <summary>Řádek v <see cref="Choices"/> pro uložený směr; neznámý směr dá první řádek.</summary>
    /// <param name="settings">Uložené nastavení hledání.</param>
    public static int IndexOf(NestingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // IndexOf returns -1 for a direction not in the list; Max turns that into row 0.
        return Math.Max(0, Array.IndexOf(_values, settings.Gravity));
    }

    /// <summary>Nastaví směr podle řádku v <see cref="Choices"/>; řádek mimo rozsah nastavení nemění.</summary>
    /// <param name="settings">Uložené nastavení hledání.</param>
    /// <param name="index">Řádek v <see cref="Choices"/>.</param>
    public static NestingSettings Apply(NestingSettings settings, int index)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (index < 0 || index >= _values.Length)
        {
            // An out-of-range row gives back the same settings instance unchanged.
            return settings;
        }

        /*
            Start u vzdálené strany se vypne, aby platil směr tak, jak je v popisku.
        */
        return settings with { Gravity = _values[index], StartAtFarSide = false };
    }
}
