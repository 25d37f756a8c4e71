using System.Text.Json.Serialization;

namespace PelmeTix.EngineProtocol
{
	/// <summary>
	/// Source-generated JSON context for the EngineProtocol DTO family, so
	/// the serialization path has no reflection footprint. Both the adapter
	/// and the runner reference this same partial class, which keeps wire
	/// round-trips consistent.
	/// </summary>
	[JsonSerializable(typeof(EngineRequest))]
	[JsonSerializable(typeof(EngineResult))]
	[JsonSerializable(typeof(EngineMessage))]
	[JsonSerializable(typeof(ProgressReport))]
	[JsonSerializable(typeof(LayoutDto))]
	[JsonSerializable(typeof(SheetLayoutDto))]
	[JsonSerializable(typeof(PartPlacementDto))]
	[JsonSerializable(typeof(PartDefinitionDto))]
	[JsonSerializable(typeof(GeometryEnvelopeDto))]
	[JsonSerializable(typeof(ConstraintDto))]
	[JsonSerializable(typeof(PhaseDefinitionDto))]
	[JsonSerializable(typeof(EngineContextDto))]
	[JsonSerializable(typeof(UnplacedPartDto))]
	[JsonSerializable(typeof(MetricsDto))]
	[JsonSerializable(typeof(ViolationDto))]
	[JsonSerializable(typeof(ResultDto))]
	[JsonSerializable(typeof(AttemptDto))]
	[JsonSerializable(typeof(PhaseDto))]
	[JsonSerializable(typeof(PartResultDto))]
	[JsonSerializable(typeof(EvaluatorSettingsDto))]
	internal sealed partial class EngineJsonContext : JsonSerializerContext
	{
	}
}
