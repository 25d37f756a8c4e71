/*
 * Data-transfer classes serialized as JSON between client and engine. EngineRequest forms the
 * single header line of a request, and EngineMessage is one reply line holding a type string and
 * optional payloads.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using PelmeTix.Domain;

namespace PelmeTix.EngineProtocol;

/// <summary>Hlavička zadání — jeden řádek JSON, za ním tělo projektu
/// (<see cref="ProjectBytes"/>) a volitelně carry (<see cref="CarryBytes"/>).</summary>
public sealed class EngineRequest
{
    /// <summary>
    /// Sheet index within the layout sent with the request; nearest requests send one sheet, so it
    /// is 0.
    /// </summary>
    public int SheetIndex { get; set; }

    public PlacementDto? Candidate { get; set; }

    /// <summary>
    /// Exact byte length of the project body after the header; readers reject 0 or less.
    /// </summary>
    public long ProjectBytes { get; set; }

    public long CarryBytes { get; set; }

    /// <summary>
    /// Never part of the header JSON; it travels as separate bytes sized by CarryBytes and is
    /// attached by the reader.
    /// </summary>
    [JsonIgnore]
    public NestingLayout? Carry { get; set; }

    public int LivePreviewMs { get; set; }

    public int ProtocolVersion { get; set; } = 1;

    public string Command { get; set; } = EngineCodec.RunCommand;

    public List<Guid> Ignore { get; set; } = new List<Guid>();

    public List<string> Criteria { get; set; } = new List<string>();

    public string Language { get; set; } = "";
}

public sealed class EngineMessage
{
    public string Type { get; set; } = "";

    public PointDto? Nearest { get; set; }

    public ProgressDto? Progress { get; set; }

    public ResultDto? Result { get; set; }

    public string? Error { get; set; }
}

public sealed class PointDto { public double X { get; set; } public double Y { get; set; } }

public sealed class PlacementDto
{
    public Guid Id { get; set; }
    public Guid PartId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double AngleDegrees { get; set; }
    /// <summary>
    /// Holds a MirrorMode name, and unknown names read back as None.
    /// </summary>
    public string Mirror { get; set; } = "None";
    public bool Locked { get; set; }
}
