using System;
using System.Collections.Generic;
using System.Linq;

namespace PelmeTix.Dxf.Sketching;

/// <summary>What a leg's length is measured to.</summary>
public enum LegMeasure
{
    /// <summary>To the outer corner of the face — the one users dimension.</summary>
    Outside,

    /// <summary>To the inner corner of the face.</summary>
    Inside,

    /// <summary>Already a flat development length. Skips the setback subtraction.</summary>
    Flat,
}

/// <summary>One leg of a bent shape (or one segment of a multi-segment path).</summary>
public readonly record struct BendLeg(double Length, LegMeasure Measure = LegMeasure.Outside);

/// <summary>The angle between two adjacent legs. 180 is straight, 90 is a right angle.</summary>
public readonly record struct BendJoint(double AngleDeg, BendDirection Direction = BendDirection.Up, double? InnerRadiusMm = null);

/// <summary>One bend in flat-pattern space. <paramref name="PositionMm"/> is the centre of
/// the bend's band along the developed length.</summary>
public sealed record BendLine(
    int Index,
    double PositionMm,
    double AllowanceMm,
    double StartMm,
    double EndMm,
    double AngleDeg,
    BendDirection Direction);

/// <summary>The result of unfolding a bent part to its flat pattern.</summary>
public sealed record BendResult(
    double FlatLengthMm,
    IReadOnlyList<double> FlatLegsMm,
    IReadOnlyList<BendLine> Bends,
    IReadOnlyList<(BendIssue Issue, int Subject)> Issues)
{
    /// <summary>True when no issues were raised.</summary>
    public bool IsValid => Issues.Count == 0;
}

/// <summary>
/// Unfolds a bent part to its flat pattern from its legs, bend angles, thickness and inner radius.
/// </summary>
public static class BendProfile
{
    /// <summary>The default inner radius when none is given — 1T.</summary>
    public static double DefaultInnerRadius(double thicknessMm) => thicknessMm;

    /// <summary>A k-factor guess from the ratio of inner radius to thickness.</summary>
    public static double DefaultKFactor(double innerRadiusMm, double thicknessMm)
    {
        // A zero or negative thickness makes the ratio meaningless, so a middle value is returned.
        if (thicknessMm <= 0) return 0.4;
        double r = innerRadiusMm / thicknessMm;
        // Ratios below 1 give 0.33, from 1 up to 3 give 0.40, and 3 or more give 0.50.
        if (r < 1) return 0.33;
        if (r < 3) return 0.40;
        return 0.50;
    }

    /// <summary>Arc length of the neutral axis through a bend of <paramref name="angleDeg"/>.</summary>
    public static double Allowance(double angleDeg, double innerRadiusMm, double thicknessMm, double k)
        => angleDeg * Math.PI / 180.0 * (innerRadiusMm + k * thicknessMm);

    /// <summary>Virtual-apex to outside-mold-line setback at one bend.</summary>
    public static double OutsideSetback(double angleDeg, double innerRadiusMm, double thicknessMm)
        => (innerRadiusMm + thicknessMm) * Math.Tan(angleDeg * Math.PI / 360.0);

    /// <summary>Virtual-apex to inside-mold-line setback at one bend.</summary>
    public static double InsideSetback(double angleDeg, double innerRadiusMm)
        => innerRadiusMm * Math.Tan(angleDeg * Math.PI / 360.0);

    /// <summary>
    /// Unfolds. <paramref name="legs"/> have one more entry than <paramref name="bends"/>.
    /// <paramref name="innerRadiusMm"/> of <c>null</c> takes <see cref="DefaultInnerRadius"/> for the
    /// whole part; a per-joint value on <see cref="BendJoint"/> overrides it.
    /// <paramref name="kFactor"/> of <c>null</c> is estimated per bend from the radius.
    /// </summary>
    public static BendResult Unfold(
        IReadOnlyList<BendLeg> legs,
        IReadOnlyList<BendJoint> bends,
        double thicknessMm,
        double? innerRadiusMm = null,
        double? kFactor = null)
    {
        List<(BendIssue, int)> issues = [];
        if (legs.Count != bends.Count + 1 || legs.Count == 0)
        {
            issues.Add((BendIssue.CountMismatch, 0));
            // With mismatched counts no setbacks or allowances can be paired with legs, so the raw
            // lengths are returned as given, with no bends.
            return new BendResult(legs.Sum(l => l.Length), legs.Select(l => l.Length).ToArray(), [], issues);
        }

        double defaultInner = innerRadiusMm ?? DefaultInnerRadius(thicknessMm);
        double[] radius = new double[bends.Count];
        double[] allowance = new double[bends.Count];
        double[] half = new double[bends.Count];
        for (int i = 0; i < bends.Count; i++)
        {
            double angle = bends[i].AngleDeg;
            // Angles outside the open range (0, 180) are reported, then clamped so the loop still
            // yields a result. 0 and 180 both fail the test, and 180 would clamp to 179.
            if (!(angle > 0 && angle < 180)) { issues.Add((BendIssue.AngleOutOfRange, i)); angle = Math.Clamp(angle, 0, 179); }

            radius[i] = bends[i].InnerRadiusMm ?? defaultInner;
            double k = kFactor ?? DefaultKFactor(radius[i], thicknessMm);
            allowance[i] = Allowance(angle, radius[i], thicknessMm, k);
            // This is tan of half the angle, kept per bend so Setback only has to scale it by the
            // right radius.
            half[i] = Math.Tan(angle * Math.PI / 360.0);
        }

        // The setback subtracted at a bend depends on whether the measured face lies on that
        // bend's inside (inner radius) or its outside (inner radius plus thickness).
        double Setback(int bend, BendDirection face)
            => (face == bends[bend].Direction ? radius[bend] : radius[bend] + thicknessMm) * half[bend];

        double[] flat = new double[legs.Count];
        for (int i = 0; i < legs.Count; i++)
        {
            BendLeg leg = legs[i];
            if (leg.Measure == LegMeasure.Flat) { flat[i] = leg.Length; continue; }

            // Leg 0 has no bend before it, so it takes its inside/outside sense from the first
            // bend instead.
            int anchor = i == 0 ? 0 : i - 1; // Leg 0 takes its sense from bend 0, every other leg from the bend before it.
            if (bends.Count == 0) { flat[i] = leg.Length; continue; }
            BendDirection outside = bends[anchor].Direction;
            // An Inside leg is measured on the face that matches the anchor bend's direction. An
            // Outside leg is measured on the opposite face, so Setback adds the thickness for it.
            BendDirection measured = leg.Measure == LegMeasure.Inside ? outside : Opposite(outside);

            double removed = 0;
            // A middle leg loses a setback at each end. End legs lose only one, because the other
            // end is free.
            if (i > 0) removed += Setback(i - 1, measured);
            if (i < bends.Count) removed += Setback(i, measured);
            flat[i] = leg.Length - removed;
        }

        // Negative flat legs are flagged but kept, so the bend positions that follow can still be
        // laid out.
        for (int i = 0; i < flat.Length; i++)
            if (flat[i] < 0)
                issues.Add((BendIssue.LegTooShort, i));

        // Build the band: a leg is straight, a bend contributes its allowance, and each bend's
        // centreline sits halfway across its allowance.
        List<BendLine> lines = new(bends.Count);
        double at = 0;
        for (int i = 0; i < legs.Count; i++)
        {
            at += flat[i];
            if (i < bends.Count)
            {
                // Each bend's band runs from the end of its preceding flat leg across its full
                // allowance, with the centreline halfway through. For example, a flat leg of 46
                // and an allowance of 4 gives a band from 46 to 50 with its centre at 48.
                lines.Add(new BendLine(i, at + allowance[i] / 2, allowance[i], at, at + allowance[i], bends[i].AngleDeg, bends[i].Direction));
                at += allowance[i];
            }
        }

        // After the last leg, the running position is the total developed length.
        return new BendResult(at, flat, lines, issues);
    }

    private static BendDirection Opposite(BendDirection d) => d == BendDirection.Up ? BendDirection.Down : BendDirection.Up;
}

/// <summary>Two faces of a part meeting at a bend.</summary>
public sealed record BendCollision(int BendIndex, double AngleDeg, int LegA, int LegB);

/// <summary>Whether the part bends up freely, or faces meet.</summary>
public sealed record BendSimulationResult(BendCollision? Collision)
{
    /// <summary>True when no collision was found.</summary>
    public bool IsFree => Collision is null;
}

/// <summary>Side a bend folds to.</summary>
public enum BendDirection
{
    Up,
    Down,
}

/// <summary>Problem found when unfolding a bent part.</summary>
public enum BendIssue
{
    CountMismatch,
    AngleOutOfRange,
    LegTooShort,
}
