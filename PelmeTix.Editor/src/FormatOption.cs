/*
 * Nesting result and cost figures for one compared sheet format.
 */
using PelmeTix.Domain;

namespace PelmeTix.Editor;

public sealed record FormatOption(SheetStock Stock,
    NestingLayout Layout, int Sheets, int Unplaced,
    double SheetAreaM2, double Utilization, double Kg, double Price);
