/*
 * Holds the settings a job report is built from as one immutable record: cutting, pierce and rapid
 * speeds, branding, nesting gravity, remnant rules and pricing inputs. Speed and remnant values
 * start from shared defaults, and the init-only setters mean changed copies are made with
 * with-expressions.
 */
using System.Collections.Generic;
using PelmeTix.Domain;

namespace PelmeTix.Editor;

public sealed record JobReportOptions
{
	public double CutSpeedMmPerMin { get; init; } = SpeedDefaults.CutSpeedMmPerMin;
	public double PierceTimeSeconds { get; init; } = SpeedDefaults.PierceTimeSeconds;
	public double RapidSpeedMmPerMin { get; init; } = SpeedDefaults.RapidSpeedMmPerMin;

	/// <summary>
	/// Left null unless set, as are Order and Customer.
	/// </summary>
	public byte[] LogoPng { get; init; }
	public string ProductName { get; init; } = "ALVOVIK";
	public NestingGravity Gravity { get; init; } = NestingGravity.Left;

	public double RemnantGapMm { get; init; } = RemnantDefaults.GapMm;
	public double MinRemnantLengthMm { get; init; } = RemnantDefaults.MinLengthMm;
	public bool RemnantAlongParts { get; init; } = true;
	public string Order { get; init; }

	public double HourlyRate { get; init; }
	public string Currency { get; init; } = "Kč";
	public double MaterialPricePerKg { get; init; }
	/// <summary>
	/// Starts as an empty array rather than null.
	/// </summary>
	public IReadOnlyList<CuttingRate> Rates { get; init; } = System.Array.Empty<CuttingRate>();
	public double DensityGcm3 { get; init; }
	public double MarkupPercent { get; init; }
	public string Customer { get; init; }
	public double SmallPartMm { get; init; }
}
