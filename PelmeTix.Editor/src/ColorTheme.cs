/*
 * Two colour themes, Dark and Light; Dark is the zero default.
 */
namespace PelmeTix.Editor;

public enum ColorTheme
{
    Dark,
    Light,
}
