/*
 * Holds one order's report totals: counts, areas and cut length come through the constructor,
 * while time, cost and material figures are optional init-only additions.
 */
using System;

namespace PelmeTix.Editor;

public sealed record OrderSummary(
	string Order, int PartTypes, int Required, int Placed,
	double PartAreaM2, double SheetShareM2, double CutLengthM, string Sheets)
{
	public TimeSpan Time { get; init; }
	public double Cost { get; init; }
	public double MaterialKg { get; init; }
	public double MaterialPrice { get; init; }
}
