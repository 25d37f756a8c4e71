using PelmeTix.Domain;

namespace PelmeTix.App;

/// <summary>A part made by a dialog or the drawing window, to be added to the project.</summary>
public sealed record StandardPartResult(string Name, PartGeometry Geometry, int Quantity);
