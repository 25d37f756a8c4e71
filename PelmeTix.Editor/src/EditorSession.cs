using PelmeTix.Domain;

namespace PelmeTix.Editor;

// ==================================================================================================
// EditorSession - the edited state with undo/redo and an optional live preview.
//
// All user changes go through Execute(description, mutation) - it runs the mutation over the
// current state and, if the state changed, becomes a new state and is recorded for undo.
// A no-op (the same state or a null result) records nothing. The live preview is
// a transient layer over the current state (SetPreview) that is not an undoable change.
// ==================================================================================================

public enum ChangeKind { Edit, Undo, Redo, Preview, Reset, Saved }

public sealed class EditorSession
{
	private ProjectState _savedState;
	private ProjectState? _preview;
	private readonly List<(string Description, ProjectState State)> _undo = new();
	private readonly List<(string Description, ProjectState State)> _redo = new();

	public event EventHandler<ChangeKind>? Changed;

	public EditorSession(ProjectState initial, int undoLimit = 200)
	{
		Current = initial ?? throw new ArgumentNullException(nameof(initial));
		UndoLimit = Math.Max(1, undoLimit);
		_savedState = initial;
	}

	/// <summary>The current edited state.</summary>
	public ProjectState Current { get; private set; }

	/// <summary>What is displayed: the preview if present, otherwise the current state.</summary>
	public ProjectState Displayed => _preview ?? Current;

	public bool HasPreview => _preview is not null;
	public string? FilePath { get; private set; }
	public int UndoLimit { get; set; }

	/// <summary>
	/// Dirty tracking uses reference identity, so a change that produces an equal but new state
	/// still counts as dirty.
	/// </summary>
	public bool IsDirty => !ReferenceEquals(Current, _savedState);
	public bool CanUndo => _undo.Count > 0;
	public bool CanRedo => _redo.Count > 0;
	public string? UndoDescription => _undo.Count > 0 ? _undo[^1].Description : null;
	public string? RedoDescription => _redo.Count > 0 ? _redo[^1].Description : null;

	/// <summary>Executes a change; records it for undo only if the state actually changed.</summary>
	public bool Execute(string description, Func<ProjectState, ProjectState?> change)
	{
		ArgumentNullException.ThrowIfNull(change);
		var next = change(Current);
		// A null or same-reference result records nothing; any pending preview is still dropped so
		// the display falls back to Current.
		if (next is null || ReferenceEquals(next, Current))
		{
			if (_preview is not null) ClearPreview();
			return false;
		}
		_undo.Add((description, Current));
		// The oldest entry is dropped once the limit is exceeded; UndoLimit can be set to 0 or
		// less after construction, which then clears every new entry.
		if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
		// A new edit invalidates the redo branch.
		_redo.Clear();
		Current = next;
		_preview = null;
		Changed?.Invoke(this, ChangeKind.Edit);
		return true;
	}

	public bool Undo()
	{
		if (_undo.Count == 0) return false;
		var (description, previous) = _undo[^1];
		_undo.RemoveAt(_undo.Count - 1);
		// The state being left is pushed under the same description, so Redo restores it with that
		// label.
		_redo.Add((description, Current));
		Current = previous;
		_preview = null;
		Changed?.Invoke(this, ChangeKind.Undo);
		return true;
	}

	public bool Redo()
	{
		if (_redo.Count == 0) return false;
		var (description, next) = _redo[^1];
		_redo.RemoveAt(_redo.Count - 1);
		_undo.Add((description, Current));
		Current = next;
		_preview = null;
		Changed?.Invoke(this, ChangeKind.Redo);
		return true;
	}

	/// <summary>Sets the live preview layer without changing the undo history.</summary>
	public void SetPreview(ProjectState preview)
	{
		// The preview is not checked for null; passing null clears it but still raises Preview.
		_preview = preview;
		Changed?.Invoke(this, ChangeKind.Preview);
	}

	public void ClearPreview()
	{
		if (_preview is null) return;
		_preview = null;
		Changed?.Invoke(this, ChangeKind.Preview);
	}

	/// <summary>Loads a new document (editor reset) and forgets undo history.</summary>
	public void Reset(ProjectState state, string? filePath)
	{
		Current = state ?? throw new ArgumentNullException(nameof(state));
		FilePath = filePath;
		_undo.Clear();
		_redo.Clear();
		_preview = null;
		_savedState = state;
		Changed?.Invoke(this, ChangeKind.Reset);
	}

	/// <summary>Marks the current state as saved (dirty = false) and records the file path.</summary>
	public void MarkSaved(string? filePath)
	{
		FilePath = filePath;
		_savedState = Current;
		Changed?.Invoke(this, ChangeKind.Saved);
	}
}
