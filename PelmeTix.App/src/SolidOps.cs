using System;
using System.Collections.Generic;
using System.Linq;
using PelmeTix.Dxf.Sketching;

namespace PelmeTix.App;

/// <summary>Pomocné výběry náčrtu pro úpravy těles ve 3D pohledu.</summary>
internal static class SolidOps
{
    /// <summary>Čáry a oblouky obrysu tělesa (bez konstrukčních čar, perforací a skupin) – jen jejich rohy se zaoblují.</summary>
    public static IReadOnlyCollection<Guid> ProfileFeatureIds(Sketch sketch) =>
        sketch.Entities
            .Where(e => e is SketchLine or SketchArc && e.Layer != SketchLayer.Construction && !e.IsPerforation && e.Group is null)
            .Select(e => e.Id)
            .ToHashSet();
}
