namespace PelmeTix.EngineProtocol
{
	/// <summary>
	/// Base marker for host→runner messages.
	/// </summary>
	public abstract class EngineMessage
	{
	}
}
