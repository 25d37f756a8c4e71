namespace PelmeTix.Editor;

/// <summary>Cutting timing a job report starts from when nothing else is set (the settings defaults).</summary>
public static class SpeedDefaults
{
	public const double CutSpeedMmPerMin = 3000;
	public const double PierceTimeSeconds = 0.8;
	/// <summary>Rapid travel between cuts, as the G-code rapid default.</summary>
	public const double RapidSpeedMmPerMin = 20000;
}
