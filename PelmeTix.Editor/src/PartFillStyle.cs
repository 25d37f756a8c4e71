/*
 * Three part fill styles; Filled is the zero default value.
 */
namespace PelmeTix.Editor;

public enum PartFillStyle
{
    Filled,
    Light,
    Outline,
}
