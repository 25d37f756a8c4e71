namespace PelmeTix.Editor;

/// <summary>Saved layout state for a panel: order, visibility, collapse state, and height.</summary>
public sealed record PanelLayoutState(int Order = 0, bool Hidden = false, bool Collapsed = false, double Height = 0);
