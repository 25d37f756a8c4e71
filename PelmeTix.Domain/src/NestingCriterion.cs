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

public static class NestingCriterionExtensions
{
    extension(NestingCriterion)
    {
        /// <summary>
        /// Weights indexed by criterion value: the first listed criterion weighs 1, each next one
        /// half of the one before; criteria not listed weigh 0.
        /// </summary>
        public static System.Collections.Immutable.ImmutableArray<double> DefaultWeights(
            System.Collections.Immutable.ImmutableArray<NestingCriterion> criteria)
        {
            var weights = new double[Enum.GetValues<NestingCriterion>().Max(static c => (int)c) + 1];
            double weight = 1;
            foreach (var criterion in criteria)
            {
                weights[(int)criterion] = weight;
                weight /= 2;
            }

            return [.. weights];
        }
    }
}
