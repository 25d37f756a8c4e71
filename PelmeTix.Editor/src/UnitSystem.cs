/*
 * Two unit systems; Millimeters is the zero default value.
 */
namespace PelmeTix.Editor;

public enum UnitSystem
{
    Millimeters,
    Inches,
}
