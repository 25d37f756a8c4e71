namespace PelmeTix.Editor;

/// <summary>A log that does not record anything - the default.</summary>
public sealed class NullLog : IAppLog
{
	/// <summary>
	/// Shared instance; the log keeps no state, so one object serves every caller.
	/// </summary>
	public static NullLog Instance { get; } = new();

	public void Info(string message) { }
	public void Warning(string message) { }
	public void Error(string message, Exception? exception = null) { }
}
