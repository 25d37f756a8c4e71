namespace PelmeTix.Editor;

/// <summary>Remnant line defaults a job report starts from (the settings defaults).</summary>
public static class RemnantDefaults
{
	/// <summary>Gap kept between the laid parts and the remnant line (mm).</summary>
	public const double GapMm = 5;
	/// <summary>A shorter remnant is not split off (mm).</summary>
	public const double MinLengthMm = 50;
}
