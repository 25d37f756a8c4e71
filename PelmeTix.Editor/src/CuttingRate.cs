namespace PelmeTix.Editor;

// ==================================================================================================
// Cutting-parameter model - speed, filling, pierce time, price per kg, per-material/thickness line.
// ==================================================================================================

/// <summary>Cut rate for material + sheet thickness combination. One line of the parameter table.</summary>
public sealed record CuttingRate
{
	/// <summary>Material (the sheet stock name, e.g. "S235JR"). Empty = fallback line for any material.</summary>
	public string Material { get; init; } = "";

	/// <summary>Sheet thickness in mm to which the line applies (match tolerance 0.005 mm).</summary>
	public double ThicknessMm { get; init; }

	/// <summary>Price per kg of raw material in CZK.</summary>
	public double PricePerKg { get; init; }

	/// <summary>Machine hourly rate in CZK.</summary>
	public double HourlyRate { get; init; }

	/// <summary>Cutting speed in mm of travel per minute.</summary>
	public double CutSpeedMmPerMin { get; init; }

	/// <summary>Piercing time for tier 1 in ms (short holes / contours).</summary>
	public double Pierce1Ms { get; init; }

	/// <summary>Piercing time for tier 2 in ms (normal contours).</summary>
	public double Pierce2Ms { get; init; }

	/// <summary>Piercing time for tier 3 in ms (large contours / long initial offcut).</summary>
	public double Pierce3Ms { get; init; }

	/// <summary>Total piercing time across all tiers, in seconds.</summary>
	public double PierceSeconds => (Pierce1Ms + Pierce2Ms + Pierce3Ms) / 1000.0;

	/// <summary>Line matching for (material, thickness): exact thickness, then exact material, then a generic entry (empty Material) for that thickness.</summary>
	public static CuttingRate? Find(IEnumerable<CuttingRate> rates, string material, double thicknessMm)
	{
		// Null material is treated as empty, and surrounding whitespace is ignored on both sides
		// of the comparison.
		string mat = (material ?? "").Trim();
		CuttingRate? generic = null;
		foreach (var rate in rates)
		{
			// Thickness must lie within 0.005 mm; for example, 2.004 matches a 2.0 line but 2.005
			// does not.
			if (Math.Abs(rate.ThicknessMm - thicknessMm) >= 0.005) continue;
			string key = rate.Material.Trim();
			// The first empty-material line at this thickness is remembered as the fallback; a
			// named match returns at once, even if it appears later in the list.
			if (key.Length == 0) { generic ??= rate; continue; }
			if (string.Equals(key, mat, StringComparison.OrdinalIgnoreCase)) return rate;
		}
		return generic;
	}
}
