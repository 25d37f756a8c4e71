namespace PelmeTix.Domain;

/// <summary>
/// Explicit values keep stored goals stable; each member names one quantity to minimise or
/// maximise.
/// </summary>
public enum NestingCriterion
{
   SheetCount    = 0, // Fewest sheets needed
   Utilization   = 1, // Maximize % of sheet area used by parts
   Waste         = 2, // Minimize total waste area
   CutLength     = 3, // Minimize total cutting path length
   Travel        = 4, // Minimize rapid travel distance
   CuttingGroups = 5, // Minimize number of cutting groups
   PierceCount   = 6, // Minimize pierce count
}
