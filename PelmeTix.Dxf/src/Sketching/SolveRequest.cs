using System;
using System.Collections.Generic;
using PelmeTix.Geometry;

namespace PelmeTix.Dxf.Sketching
{
    /// <summary>
    /// Input to a sketch re-solve: the edited dimension and its value, point
    /// and radius targets, and the entities and points that anchor the solve.
    /// </summary>
    public sealed class SolveRequest
    {
        /// <summary>
        /// Null when the solve is not driven by a dimension edit; EditedValue then has no dimension
        /// to apply to.
        /// </summary>
        public Guid? EditedDimension { get; init; }

        public double EditedValue { get; init; }

        /// <summary>
        /// Optional map from dimension id to a value; null when none are supplied.
        /// </summary>
        public Dictionary<Guid, double>? BaseValues { get; init; }

        public bool KeepLengths { get; init; }

        /// <summary>
        /// Each point reference is paired with the position it should move to.
        /// </summary>
        public List<(SketchPointRef Point, Point2D Target)> Targets { get; init; } = new();
        public List<(Guid Dimension, double Distance)> RadiusTargets { get; init; } = new();
        public List<Point2D> AnchorPoints { get; init; } = new();
        public HashSet<Guid> StiffEntities { get; init; } = new();
        public HashSet<Guid> AnchorEntities { get; init; } = new();

        /// <summary>
        /// Defaults to true, so a request built without setting it keeps Maintain on.
        /// </summary>
        public bool Maintain { get; init; } = true;

        public HashSet<Guid> FreeDirection { get; init; } = new();
    }
}
