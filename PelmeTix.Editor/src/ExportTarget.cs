/*
 * Five export targets; Standard is the zero default value.
 */
namespace PelmeTix.Editor;

public enum ExportTarget
{
    Standard,
    CypCut,
    Svg,
    GCode,
    LightBurn,
}
