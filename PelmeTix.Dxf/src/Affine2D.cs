using PelmeTix.Geometry;

namespace PelmeTix.Dxf;

/// <summary>
/// Affine transform in homogeneous coordinates:
///   x' = M11·x + M12·y + Tx
///   y' = M21·x + M22·y + Ty
///
/// Column-vector convention, row-major storage. Apply one M; compose with
/// Then (last-applied goes first).
/// </summary>
internal readonly record struct Affine2D(double M11, double M12, double M21, double M22, double Tx, double Ty)
{
    public static Affine2D Identity => new(1, 0, 0, 1, 0, 0);

    public static Affine2D Scale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
    public static Affine2D Translation(double tx, double ty) => new(1, 0, 0, 1, tx, ty);

    public static Affine2D Rotation(double radians)
    {
        var (s, c) = Math.SinCos(radians);
        // The rotation is counterclockwise for column vectors. Rotation(π/2) maps (1, 0) to (0,
        // 1).
        return new Affine2D(c, -s, s, c, 0, 0);
    }

    public double Determinant => M11 * M22 - M12 * M21;

    public Point2D Apply(Point2D p) => new(
        M11 * p.X + M12 * p.Y + Tx,
        M21 * p.X + M22 * p.Y + Ty);

    // Compose "inner first, then this": apply `inner`, then `this`.
    public Affine2D Then(Affine2D inner) => this * inner;

    // Compose: (a * b)(p) == a(b(p)).
    public static Affine2D operator *(Affine2D a, Affine2D b) => new(
        M11: a.M11 * b.M11 + a.M12 * b.M21,
        M12: a.M11 * b.M12 + a.M12 * b.M22,
        M21: a.M21 * b.M11 + a.M22 * b.M21,
        M22: a.M21 * b.M12 + a.M22 * b.M22,
        Tx:  a.M11 * b.Tx  + a.M12 * b.Ty + a.Tx,
        Ty:  a.M21 * b.Tx  + a.M22 * b.Ty + a.Ty);

    /// <summary>
    /// Similarity decomposition: scale + rotation + optional mirror + translation.
    /// Fails if M is singular or if the linear part has shear (non-uniform scale
    /// or non-orthogonal axes). Any such transform has no faithful rendering as
    /// a DXF INSERT and should be flattened to raw geometry in the BLOCK.
    /// </summary>
    public bool TryGetSimilarity(out Similarity2D similarity)
    {
        var det = Determinant;
        // For a similarity, |det| equals the scale squared, so this root is the uniform scale. For
        // example, Scale(3, 3) gives det 9 and a scale of 3.
        var absDet = Math.Sqrt(Math.Abs(det));
        similarity = default;

        // Written as a negated comparison so a NaN determinant is also rejected. The threshold
        // applies to the square root of |det|, not to det itself.
        if (!(absDet > 1e-12)) return false;

        // Column norms of the linear part. Uniform scale ⇔ both norms equal.
        // Orthogonality ⇔ columns are perpendicular.
        var col0Norm = Math.Sqrt(M11 * M11 + M21 * M21);
        var col1Norm = Math.Sqrt(M12 * M12 + M22 * M22);
        var dot = M11 * M12 + M21 * M22;

        // The tolerance is relative to the column length, with a floor of 1, so tiny transforms
        // are compared absolutely.
        if (Math.Abs(col0Norm - col1Norm) > 1e-9 * Math.Max(1.0, col0Norm)) return false;
        // A zero dot product means the two axes stay perpendicular. Rotation(0.3) composed with
        // Scale(1, 2) fails this test.
        if (Math.Abs(dot) > 1e-9 * Math.Max(1.0, col0Norm * col1Norm)) return false;

        // Recover angle + mirror from the (possibly mirrored) transform.
        //   det > 0:  θ = atan2( m21,  m11), no mirror
        //   det < 0:  θ = atan2(-m21, -m11), mirrored
        double angleRad;
        MirrorMode mirror;
        if (det > 0)
        {
            angleRad = Math.Atan2(M21, M11);
            mirror = MirrorMode.None;
        }
        else
        {
            // With a negative determinant, both components are negated before Atan2, and the
            // result is reported as a mirror of the X axis, applied before the rotation.
            angleRad = Math.Atan2(-M21, -M11);
            mirror = MirrorMode.Horizontal;
        }

        // Atan2 keeps AngleDegrees within [-180, 180]. Tx and Ty pass through unchanged because
        // translation is applied after the linear part.
        similarity = new Similarity2D(
            AngleDegrees: angleRad * 180.0 / Math.PI,
            Mirror: mirror,
            Scale: absDet,
            OffsetX: Tx,
            OffsetY: Ty);
        return true;
    }
}
