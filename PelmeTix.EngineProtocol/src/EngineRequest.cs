using System.Collections.Generic;

namespace PelmeTix.EngineProtocol
{
	/// <summary>
	/// Request to a pipeline runner. Carries all state needed to execute
	/// one phase: the stub layout (parts already placed + sheets), the
	/// phase definition, and the execution context.
	///
	/// The runner has no access to the host's WorkArea — selection and
	/// filtering happen host-side. TargetParts is the list of full
	/// definitions the runner will create as new work parts.
	/// </summary>
	public sealed class EngineRequest
	{
		/// <summary>
		/// Holds only parts already placed plus sheets; the runner adds new work parts from
		/// TargetParts, so a target should not also appear here as placed.
		/// </summary>
		public LayoutDto Layout { get; set; }
		/// <summary>
		/// Full definitions, not references, because the runner cannot look parts up in the host's
		/// WorkArea.
		/// </summary>
		public IReadOnlyList<PartDefinitionDto> TargetParts { get; set; }
		public PhaseDefinitionDto Phase { get; set; }

		/// <summary>
		/// PhaseKind names known to the requesting host. Subprocess impls
		/// validate against this — phases registered only inside the
		/// runner (e.g. a test fake) are rejected at the protocol layer.
		/// </summary>
		public IReadOnlyList<string> AvailablePhaseKinds { get; set; }

		/// <summary>
		/// Everything the phase needs from the host must travel here, since the runner shares no
		/// state with it.
		/// </summary>
		public EngineContextDto Context { get; set; }

		/// <summary>
		/// Thumbnail rendering size hint. When non-null, the runner embeds a Thumbnail element in each PartResultDto.
		/// When null, the thumbnail is omitted.
		/// </summary>
		public PelmeTix.Geometry.Size? ThumbnailSize { get; set; }
	}
}
