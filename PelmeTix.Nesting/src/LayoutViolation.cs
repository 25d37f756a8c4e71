/*
 * Immutable record of one layout rule breach on a sheet, naming the placements involved.
 */
using System;

namespace PelmeTix.Nesting;

public sealed record LayoutViolation(
    ViolationKind Kind,
    int SheetIndex,
    Guid PlacementId,
    Guid? OtherPlacementId,
    double DistanceMm,
    string Message);
