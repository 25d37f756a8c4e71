namespace PelmeTix.Geometry;

/// <summary>
/// Raised when untrusted geometry input is invalid or outside the supported geometry range.
/// </summary>
public sealed class GeometryException : Exception
{
    /// <summary>
    /// The message is localised by the caller.
    /// </summary>
    public GeometryException(string message) : base(message) { }
    public GeometryException(string message, Exception innerException) : base(message, innerException) { }
}
