/*
 * Three sheet view modes; Auto is zero and so the default.
 */
namespace PelmeTix.Editor;

public enum SheetViewMode
{
    Auto,
    AsNested,
    Portrait,
}
