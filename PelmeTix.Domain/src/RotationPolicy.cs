using System.Collections.Immutable;

namespace PelmeTix.Domain;

/// <summary>
/// Popisuje pravidla natáčení dílu během nestingu.
/// Hodnota je immutabilní; <see cref="PreferredAngle"/> je doporučený úhel.
/// </summary>
public sealed record RotationPolicy(
    RotationMode Mode,
    double CustomStepDegrees,
    ImmutableArray<double> Angles,
    double PreferredAngle)
{
    /// <summary>Výchozí politika - krok 90 stupňů (0, 90, 180, 270) bez preferovaného úhlu.</summary>
    public static RotationPolicy Default { get; } = new(RotationMode.Step90, 90.0, ImmutableArray<double>.Empty, 0.0);

    /// <summary>Rotace zakázána (jediný povolený úhel 0).</summary>
    public static RotationPolicy Fixed { get; } = new(RotationMode.None, 90.0, ImmutableArray<double>.Empty, 0.0);

    /// <summary>Je vůbec dovolena jakákoli rotace?</summary>
    public bool IsRotationAllowed => Mode != RotationMode.None;

    /// <summary>Porovnává hodnoty včetně obsahu seznamu úhlů.</summary>
    public bool Equals(RotationPolicy? other) =>
        other is not null
        && Mode == other.Mode
        && CustomStepDegrees.Equals(other.CustomStepDegrees)
        && PreferredAngle.Equals(other.PreferredAngle)
        && Angles.AsSpan().SequenceEqual(other.Angles.AsSpan());

    /// <summary>
    /// Hashes the same fields Equals compares, angle list included, so policies that compare equal
    /// also hash equal.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Mode);
        hash.Add(CustomStepDegrees);
        hash.Add(PreferredAngle);
        foreach (double angle in Angles.AsSpan()) hash.Add(angle);
        return hash.ToHashCode();
    }

    /// <summary>Efektivní krok v stupních pro diskrétní režimy.</summary>
    public double StepDegrees => Mode switch
    {
        RotationMode.None => 0,
        RotationMode.Step90 => 90,
        RotationMode.Step45 => 45,
        RotationMode.Step15 => 15,
        RotationMode.Step5 => 5,
        RotationMode.CustomStep => CustomStepDegrees > 0 ? CustomStepDegrees : 90,
        RotationMode.List => 90,
        RotationMode.Free => 1,
        _ => 90,
    };

    /// <summary>
    /// Množina dovolených úhlů ve stupních v rozsahu [0, 360),
    /// seřazená vzestupně. Pro diskrétní kroky vychází
    /// <c>0, s, 2s, ... &lt; 360</c>.
    /// </summary>
    public IReadOnlyList<double> GetAllowedAngles()
    {
        // List mode with a missing or empty list falls back to 0 degrees, so the result is never
        // empty.
        IEnumerable<double> angles = Mode switch
        {
            RotationMode.None => new[] { 0.0 },
            RotationMode.List => Angles.IsDefaultOrEmpty ? new[] { 0.0 } : Angles,
            _ => Steps(StepDegrees),
        };
        // Normalizing before Distinct merges angles like -90 and 270, or 360 and 0, into one
        // entry.
        var list = angles.Select(Normalize).Distinct().Order().ToList();
        if (list.Count == 0) list.Add(0.0);
        return list;
    }

    /// <summary>Normalizuje úhel do rozsahu [0, 360).</summary>
    public static double Normalize(double angle)
    {
        // NaN and infinities map to 0 so they can't leak into the angle set.
        if (!double.IsFinite(angle)) return 0.0;
        double v = angle % 360.0;
        if (v < 0) v += 360.0;
        // Sjednocení na řešitelnou toleranci (deterministický identifikátor).
        v = Math.Round(v, 6);
        // Rounding can lift a value just below 360 up to 360; this folds it back to 0 so the range
        // stays [0, 360).
        return v >= 360.0 ? 0.0 : v;
    }

    private static IEnumerable<double> Steps(double step)
    {
        if (step <= 0) { yield return 0.0; yield break; }
        // Horní mez vylučuje duplikátní 0 a 360.
        int n = Math.Max(1, (int)Math.Floor(360.0 / step + 1e-9));
        for (int i = 0; i < n; i++)
        {
            double a = i * step;
            // Drops a step that lands at 360 up to float error, since it would duplicate 0.
            if (a < 359.999999999) yield return a;
        }
    }
}
