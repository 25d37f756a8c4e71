using System.Collections.Generic;

namespace PelmeTix.EngineProtocol
{
	/// <summary>
	/// Reply from a pipeline runner to the host. Carries the updated
	/// layout (including any new sheets the run created and any new parts
	/// placed), plus the run's success/metrics/diagnostics.
	/// </summary>
	public sealed class EngineResult
	{
		/// <summary>
		/// Replaces the request's layout wholesale, including sheets the run created.
		/// </summary>
		public LayoutDto Layout { get; set; }

		/// <summary>
		/// Target parts the runner could not place, with the count it
		/// stopped at. Empty when every target was placed.
		/// </summary>
		public IReadOnlyList<UnplacedPartDto> UnplacedParts { get; set; }

		public MetricsDto Metrics { get; set; }
		public IReadOnlyList<ViolationDto> Violations { get; set; }
		public IReadOnlyList<string> Messages { get; set; }
		/// <summary>
		/// Set when the run was cancelled; Layout then holds only what had been placed so far.
		/// </summary>
		public bool WasCancelled { get; set; }
	}
}
