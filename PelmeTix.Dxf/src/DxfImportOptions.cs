using System.Collections.Generic;

namespace PelmeTix.Dxf
{
    /// <summary>
    /// Options for turning one drawing into parts. Everything is optional; the defaults follow the laser-cutting
    /// drawings this machine deals with. Tolerances exist because such drawings are routinely drawn in a
    /// construction CAD and routinely contain micro-gaps.
    /// </summary>
    public sealed record DxfImportOptions
    {
        /// <summary>Unit of the coordinates in the file.</summary>
        public DrawingUnits Units { get; init; }

        /// <summary>Unit used when the file records none ($INSUNITS = 0). Millimetres by default.</summary>
        public DrawingUnits FallbackUnits { get; init; } = DrawingUnits.Millimetres;

        /// <summary>Chordal deviation of a polygonalized arc.</summary>
        public double ArcToleranceMm { get; init; } = 0.01;

        /// <summary>Chordal deviation of splines, elliptical arcs and bulged polylines.</summary>
        public double CurveToleranceMm { get; init; } = 0.002;

        /// <summary>Endpoint gap still bridged when a chain of entities is closed into a contour.</summary>
        public double ChainToleranceMm { get; init; } = 0.01;

        /// <summary>Endpoint gap still called a closed contour.</summary>
        public double CloseToleranceMm { get; init; } = 0.05;

        /// <summary>
        /// How far an open chain's endpoints may be extended along their tangents to close a gap. Corner joins of
        /// mat-cut shapes routinely undershoot the true corner by small amounts, so this is larger than the chain
        /// gap. 0 disables it.
        /// </summary>
        public double OvershootToleranceMm { get; init; } = 0.5;

        /// <summary>Vertices closer than this collapse into one.</summary>
        public double DuplicateToleranceMm { get; init; } = 0.001;

        /// <summary>Drawing layers holding the cut contours. Empty list = every layer with closed geometry.</summary>
        public IReadOnlyList<string> IncludeLayers { get; init; } = [];

        /// <summary>Drawing layers never turned into parts.</summary>
        public IReadOnlyList<string> ExcludeLayers { get; init; } = ["DEFPOINTS"];

        /// <summary>
        /// Layers holding engraving/marking contours (rasters, logos, small prints), matched as prefix of the
        /// upper-cased name. Their contours become <see cref="PartLayerKind.Marking"/> layers of each matching
        /// part instead of parts of their own.
        /// </summary>
        public IReadOnlyList<string> MarkingLayers { get; init; } = ["GRAV", "ENGRAV", "MARK", "POPIS", "ZNAC", "ZNAČ", "ETCH", "SCRIBE", "TEXT", "LABEL", "NAPIS", "NÁPIS"];

        /// <summary>
        /// Layers holding technological holes (slots for tabs and assembly), matched as prefix of the upper-cased
        /// name and same mechanism as <see cref="MarkingLayers"/>: their contours become
        /// <see cref="PartLayerKind.Perforation"/> layers, never parts of their own.
        /// </summary>
        public IReadOnlyList<string> PerforationLayers { get; init; } = ["PERF"];

        /// <summary>Copy loose polylines that never reach a part (drawing marks, frame) onto the sheets unchanged.</summary>
        public bool OpenCutLines { get; init; }

        /// <summary>When set, the single outer rectangle spanning the whole drawing is not turned into a part.</summary>
        public bool SkipFrame { get; init; } = true;

        /// <summary>Import TEXT/MTEXT entities as mark-only text layers of the renderer.</summary>
        public bool ImportTexts { get; init; } = true;

        /// <summary>Quantity assigned to every part (the plugin edits it afterwards in the part panel).</summary>
        public int DefaultQuantity { get; init; } = 1;

        /// <summary>Contours with a smaller enclosed area are skipped (mm²), so stray specks do not become parts.</summary>
        public double MinPartAreaMm2 { get; init; } = 0.01;

        /// <summary>
        /// This is one shared instance; since the type is an immutable record, callers derive
        /// variants with "with" instead of changing it.
        /// </summary>
        public static DxfImportOptions Default { get; } = new();
    }
}

namespace PelmeTix.Dxf
{
    /// <summary>Unit of drawing coordinates. Stored by name in the settings.</summary>
    public enum DrawingUnits
    {
        /// <summary>Taken from the drawing itself ($INSUNITS), else <see cref="DxfImportOptions.FallbackUnits"/>.</summary>
        Auto,
        Millimetres,
        Centimeters,
        Meters,
        Inches,
        Feet,
    }
}
