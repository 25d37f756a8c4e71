namespace PelmeTix.Dxf;

/// <summary>
/// One solution's G-code export options: the post-processor, the five technology
/// profiles, the compensation/lead options, cut order, strip width, origin,
/// offsets, merge, rapid feed, and marking/engraving.
/// </summary>
public sealed record GCodeExportOptions
{
    /// <summary>The technology block.</summary>
    public LxdsExportOptions Technology { get; init; } = new();

    /// <summary>
    /// Post-processor that shapes the emitted program; defaults to GCodePost.Default.
    /// </summary>
    public GCodePost Post { get; init; } = GCodePost.Default;

    /// <summary>Outer-profile cut.</summary>
    public GCodeTechnology Outer { get; init; } = new();

    /// <summary>Circle at/above <see cref="SmallHoleDiameterMm"/>.</summary>
    public GCodeTechnology Hole { get; init; } = new() { FeedMmPerMin = 2500 };

    /// <summary>Circle below <see cref="SmallHoleDiameterMm"/>.</summary>
    public GCodeTechnology SmallHole { get; init; } = new() { FeedMmPerMin = 1200, Power = 700 };

    /// <summary>Line item.</summary>
    public GCodeTechnology Line { get; init; } = new();

    /// <summary>Engraving (marks).</summary>
    public GCodeTechnology Marking { get; init; } = new() { FeedMmPerMin = 6000, Power = 150, PierceSeconds = 0, Number = 2 };

    /// <summary>
    /// Diameter threshold splitting circles between Hole and SmallHole; a circle exactly at this
    /// value uses Hole.
    /// </summary>
    public double SmallHoleDiameterMm { get; init; } = 10;

    public GCodeCompensation Compensation { get; init; }

    public GCodeLeadType LeadType { get; init; }

    /// <summary>
    /// When true, circles are pierced at their centre.
    /// </summary>
    public bool CenterPierceCircles { get; init; } = true;

    public double OvercutMm { get; init; }

    public double LeadOutMm { get; init; }

    public bool PierceAfterJoint { get; init; }

    /// <summary>
    /// Default pause of half a second, in seconds.
    /// </summary>
    public double CoolingSeconds { get; init; } = 0.5;

    /// <summary>
    /// Chooses the cut sequence; StripWidthMm only matters for the strip ordering.
    /// </summary>
    public GCodeCutOrder Order { get; init; }

    /// <summary>The strip width for the strip cut ordering.</summary>
    public double StripWidthMm { get; init; } = 200;

    /// <summary>
    /// Origin corner for coordinates; OffsetXMm and OffsetYMm shift it further.
    /// </summary>
    public GCodeOrigin Origin { get; init; }

    public double OffsetXMm { get; init; }

    public double OffsetYMm { get; init; }

    /// <summary>
    /// When true, identical sheets are merged; defaults to true.
    /// </summary>
    public bool MergeIdenticalSheets { get; init; } = true;

    /// <summary>
    /// Rapid traverse feed in mm per minute, default 20000.
    /// </summary>
    public double RapidMmPerMin { get; init; } = 20000;

    public bool IncludeMarking { get; init; } = true;

    public bool EngraveLabels { get; init; }

    public EngraveLabelContent EngraveLabelContent { get; init; }

    public double EngraveLabelHeightMm { get; init; } = 6;

    public bool EngraveRemnant { get; init; }

    /// <summary>
    /// When true, marking runs before cutting; defaults to true.
    /// </summary>
    public bool MarkingFirst { get; init; } = true;

    /// <summary>
    /// Defaults to an empty string.
    /// </summary>
    public string ProgramName { get; init; } = "";

    /// <summary>The technology profile a cut kind uses.</summary>
    public GCodeTechnology For(GCodeCutKind kind)
        => kind switch
        {
            GCodeCutKind.Outer => Outer,
            GCodeCutKind.Hole => Hole,
            GCodeCutKind.SmallHole => SmallHole,
            GCodeCutKind.Line => Line,
            GCodeCutKind.CommonLine => Outer,
            _ => Marking,
        };
}

/// <summary>Kind of cut, each with its own technology (<see cref="GCodeExportOptions.For"/>).</summary>
public enum GCodeCutKind
{
    Outer,
    Hole,
    SmallHole,
    Line,
    CommonLine,
    Marking,
}

/// <summary>Who applies the kerf: the program (off in the controller) or the controller (G41/G42).</summary>
public enum GCodeCompensation
{
    Off,
    Controller,
}

/// <summary>Shape of the lead-in.</summary>
public enum GCodeLeadType
{
    /// <summary>A straight line perpendicular to the contour.</summary>
    Linear,
    /// <summary>An arc tangent to the contour.</summary>
    Arc,
}

/// <summary>Order of the parts in the program (in the order of the app's choice list).</summary>
public enum GCodeCutOrder
{
    /// <summary>Zig-zag strips along the gravity.</summary>
    Strips,
    /// <summary>Always the nearest part next.</summary>
    Classical,
    AsNested,
}

/// <summary>Sheet corner of the program origin (in the order of the app's choice list).</summary>
public enum GCodeOrigin
{
    LowerLeft,
    TopLeft,
    BottomRight,
    TopRight,
}
