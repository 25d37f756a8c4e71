namespace PelmeTix.Editor;

/// <summary>Describes a named drawing variable for standard part definitions.</summary>
public sealed record StandardParameter(string Symbol, string Label, double DefaultValue, bool IsCount = false);
