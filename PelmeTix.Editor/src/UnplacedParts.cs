using System.Collections.Immutable;
using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Peças que não couberam no plano atual (ProjectState puro) e o
/// projeto NOVO "Peças em aberto" montado a partir delas.
/// Módulo puro: recebe estado, devolve dados/projeto — a UI e o motor
/// decidem o fluxo.
/// </summary>
public static class UnplacedParts
{
    /// <summary>Quanto cada peça pedia × quantas foram posicionadas no plano atual.</summary>
    public static IReadOnlyList<UnplacedPart> Compute(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Placements are counted across all sheets, including those of hidden parts, though hidden
        // parts are never listed.
        var placed = state.Layout.Sheets
            .SelectMany(s => s.Placements)
            .GroupBy(p => p.PartId)
            .ToDictionary(g => g.Key, g => g.Count());
        return state.Parts
            .Where(p => !p.Hidden && p.Quantity > 0)
            .Select(p => new UnplacedPart(p, p.Quantity, placed.GetValueOrDefault(p.Id)))
            .Where(u => u.Missing > 0)
            .ToList();
    }

    /// <summary>
    /// Projeto "Peças em aberto": só as peças não posicionadas, na quantidade
    /// que faltou, sem plano. O chamador decide o nome e onde gravar.
    /// </summary>
    public static ProjectState ToProject(ProjectState state, string name)
    {
        var missing = Compute(state).ToDictionary(u => u.Part.Id, u => u.Missing);
        return state with
        {
            Name = name,
            Parts = state.Parts
                .Where(p => missing.ContainsKey(p.Id))
                .Select(p => p with { Quantity = missing[p.Id] })
                .ToImmutableList(),
            Layout = NestingLayout.Empty,
        };
    }
}

/// <summary>Peça com quantidade pedida × quantidade posicionada (pode estar incompleta).</summary>
public sealed record UnplacedPart(Part Part, int Required, int Placed)
{
    /// <summary>
    /// This never goes below zero, so extra placements cannot give a negative count.
    /// </summary>
    public int Missing => Math.Max(0, Required - Placed);
}
