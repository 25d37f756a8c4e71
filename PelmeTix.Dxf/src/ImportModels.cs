using PelmeTix.Geometry;
using PelmeTix.Domain;

namespace PelmeTix.Dxf;

/// <summary>
/// PartName stays null for issues that concern the whole drawing rather than one part.
/// </summary>
public sealed record ImportIssue(ImportSeverity Severity, string Message, string? PartName = null);

/// <summary>
/// A single importable part extracted from a drawing.
/// </summary>
public sealed record ImportedPart(
    string Name,
    PartGeometry Geometry,
    IReadOnlyList<ImportIssue> Issues)
{
    /// <summary>
    /// A part counts as failed only when an issue is marked Error. Warnings alone leave it usable.
    /// </summary>
    public bool HasErrors => Issues.Any(i => i.Severity == ImportSeverity.Error);
    /// <summary>
    /// Defaults to (0, 0) when the loader does not set it.
    /// </summary>
    public (double X, double Y) Origin { get; init; }
    public DrawingInfo Info { get; init; } = DrawingInfo.Empty;
}

/// <summary>
/// The decomposed raw contours of a drawing, grouped by the role their layer suggests:
/// <list type="bullet">
///   <item><description><b>Cut</b> — contours of layers that indicate material to cut.</description></item>
///   <item><description><b>OpenCut</b> — open cut polylines (ignored by the classifier — lasers can't cut an open path, and open polylines are usually bar-to-shape construction guides). Placement collision still treats them as occupied space.</description></item>
///   <item><description><b>Marking</b> — contours of layers that indicate text/engraving.</description></item>
/// </list>
/// Contours on a layer that names no known role (e.g. a border/frame) appear
/// in none of the three lists. Contours are always expressed in millimeters,
/// unit-normalized to the drawing. Consumers pick what they need: the CNC
/// exporter uses Cut (+ OpenCut); the canvas renders all three with per-role styles.
/// </summary>
public sealed record DrawingContours(
    IReadOnlyList<Contour> Cut,
    IReadOnlyList<Contour> OpenCut,
    IReadOnlyList<Contour> Marking);

/// <summary>
/// Result of decomposing a drawing into importable parts.
///
/// A file always yields at most ONE part — multiple selected layers are merged
/// into a single part. Parts is a list for historical reasons; it's normally a
/// single entry. When several layers are merged, the part's Geometry.Outer
/// contains the disjoint boundaries and its Info.Layer holds the joined names.
/// </summary>
public sealed record DxfImportResult(
    string FilePath,
    IReadOnlyList<ImportedPart> Parts,
    IReadOnlyList<ImportIssue> Issues,
    string UnitsDescription,
    double ScaleToMillimeters)
{
    /// <summary>
    /// Decomposed, unit-normalized contours of the whole drawing (every layer,
    /// every entity, nested block geometry included) grouped by role — a single
    /// extraction shared by the CNC preview, the part canvas, and CNC export.
    /// Not set by the constructor; the loader populates it.
    /// </summary>
    public DrawingContours Drawing { get; init; }

    /// <summary>
    /// Starts as DrawingInfo.Empty, so readers never meet a null Info even before the loader fills
    /// it.
    /// </summary>
    public DrawingInfo Info { get; init; } = DrawingInfo.Empty;
    /// <summary>
    /// Success means only that at least one part came out. A part with error-severity issues still
    /// counts, so callers must check HasErrors on each part.
    /// </summary>
    public bool Succeeded => Parts.Count > 0;
    /// <summary>
    /// Lists the result-level issues first, then each part's issues in part order. It is
    /// re-evaluated lazily on every enumeration, so later changes to the lists show through.
    /// </summary>
    public IEnumerable<ImportIssue> AllIssues => Issues.Concat(Parts.SelectMany(p => p.Issues));
}

/// <summary>How serious an import issue is; only <see cref="Error"/> fails a part.</summary>
public enum ImportSeverity
{
    Info,
    Warning,
    Error,
}
