/*
 * Names six kinds of change: reset, edit, undo, redo, preview and saved.
 */
namespace PelmeTix.Editor;

public enum ChangeKind
{
    Reset,
    Edit,
    Undo,
    Redo,
    Preview,
    Saved,
}
