/*
 * Finds placements that the table-support analysis marks as not stable, groups them into bridge
 * proposals, and applies chosen proposals to the project state. Plan runs the support analysis
 * sheet by sheet and batches placements that share part, rotation, mirror and support state. One
 * bridge suggestion per batch is computed from its first placement. Apply then folds the proposals
 * over the state one after another, either bridging the part in place or splitting the batch off
 * into a new part.
 */
using System.Collections.Immutable;
using PelmeTix.Domain;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

// ==================================================================================================
// BridgeProposal - microbridge proposal for a group of placements of one part.
// ==================================================================================================
public sealed record BridgeProposal(
	Guid PartId,
	IReadOnlyList<Guid> PlacementIds,
	IReadOnlyList<MicroJoint> Joints,
	SupportState State);

// ==================================================================================================
// BridgePlanner - plans microbridge proposals (table-support analysis) over a whole layout.
// ==================================================================================================
public static class BridgePlanner
{
	public static IReadOnlyList<BridgeProposal> Plan(ProjectState state, Func<SheetStock, GrateSettings> grateFor)
	{
		ArgumentNullException.ThrowIfNull(state);
		// Placements join one group only if part, angle in tenths of a degree, mirror and support
		// state all match; the sample placement and grate come from the first placement seen.
		var groups = new Dictionary<(Guid, long, MirrorMode, SupportState), (Placement Sample, Part Part, GrateSettings Grate, List<Guid> Ids)>();
		foreach (var sheet in state.Layout.Sheets)
		{
			var stock = state.FindSheetStock(sheet.SheetStockId);
			if (stock is null) continue;
			var grate = grateFor(stock);
			var support = TableSupport.Analyze(state, sheet, grate);
			foreach (var placement in sheet.Placements)
			{
				if (!support.TryGetValue(placement.Id, out var ps) || ps.State == SupportState.Stable) continue;
				var part = state.FindPart(placement.PartId);
				// Parts that already carry micro-joints are skipped, so Plan proposes bridges only
				// for unbridged parts.
				if (part is null || !part.MicroJoints.IsEmpty) continue;
				// Normalizes into [0, 360) before scaling, so -90° and 270° both give the key
				// 2700.
				long angle = (long)Math.Round(((placement.AngleDegrees % 360 + 360) % 360) * 10);
				var key = (part.Id, angle, placement.Mirror, ps.State);
				if (!groups.TryGetValue(key, out var group))
					groups[key] = group = (placement, part, grate, new List<Guid>());
				group.Ids.Add(placement.Id);
			}
		}
		var proposals = new List<BridgeProposal>();
		foreach (var ((_, _, _, supportState), (sample, part, grate, ids)) in groups)
		{
			var joints = TableSupport.SuggestBridges(part, sample, grate, supportState);
			if (joints.Count > 0) proposals.Add(new BridgeProposal(part.Id, ids, joints, supportState));
		}
		return proposals;
	}

	public static ProjectState Apply(ProjectState state, IReadOnlyList<BridgeProposal> proposals)
	{
		ArgumentNullException.ThrowIfNull(state);
		var current = state;
		var counts = new Dictionary<Guid, int>();
		foreach (var proposal in proposals)
		{
			var part = current.FindPart(proposal.PartId);
			if (part is null) continue;
			var bridged = proposal.Joints.ToImmutableList();
			int candidateCount = proposal.PlacementIds.Count;
			// In-place bridging needs the proposal to cover every placed copy and the part's
			// quantity to equal that count, since changing the part changes all its placements.
			if (candidateCount == current.Layout.CountPlaced(part.Id) && part.Quantity == candidateCount)
			{
				// All placements of the part share these settings - bridging in place will do.
				current = current.WithPart(part with { MicroJoints = bridged, BridgesSuggested = true });
				continue;
			}
			// The part appears in the layout multiple times with different settings - break out a new part and new placements.
			int count = counts[part.Id] = counts.GetValueOrDefault(part.Id) + 1;
			string name = L.T("{0} (můstky)", part.Name) + (count > 1 ? " " + count : "");
			var copy = part with { Id = Guid.NewGuid(), Name = name, Quantity = candidateCount, MicroJoints = bridged, BridgesSuggested = true };
			int at = current.Parts.FindIndex(p => p.Id == part.Id);
			// The copy goes right after the original, whose quantity drops by the moved count,
			// clamped at zero.
			current = current with { Parts = current.Parts.SetItem(at, part with { Quantity = Math.Max(0, part.Quantity - candidateCount) }).Insert(at + 1, copy) };
			var ids = proposal.PlacementIds.ToHashSet();
			// Moves the proposal's placements onto the copy, across all sheets.
			current = current.WithPlacements(current.Layout.Sheets
				.SelectMany(s => s.Placements)
				.Where(p => ids.Contains(p.Id))
				.Select(p => p with { PartId = copy.Id })
				.ToList());
		}
		return current;
	}
}
