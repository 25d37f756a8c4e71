namespace PelmeTix.Persistence;

// Wrapped exception so callers can catch a single type instead of importing
// JsonException or juggling validation errors. The JSON parse and validation
// layers both surface through here.
public sealed class ProjectFormatException : Exception
{
    public ProjectFormatException(string message) : base(message)
    {
    }

    public ProjectFormatException(string message, Exception inner) : base(message, inner)
    {
    }
}
