using System.Collections.Immutable;
using System.Globalization;
using PelmeTix.Domain;

namespace PelmeTix.Editor;

/// <summary>
/// Quick part options (rotation, mirroring and priority) as pickable steps: they edit the part
/// itself (which is what a nest saves), not a nest attempt. Pure helpers, framework-free.
/// </summary>
public static class PartOptions
{
    static readonly (string Label, double Step)[] Steps =
    [
        (L.T("Bez otáčení"), 0d),
        (L.T("Jen o 180°"), 180d),
        (L.T("Po 90°"), 90d),
        (L.T("Libovolně"), 1d),
    ];

    public static IReadOnlyList<string> RotationChoices { get; } = [.. Steps.Select(s => s.Label), L.T("Vlastní…")];

    /// <summary>Index of the "Vlastní…" entry — a custom angle list is picked from a text box, not this menu.</summary>
    public static int CustomIndex => Steps.Length;

    public static int DefaultIndex => 2; // 90°

    /// <summary>Picker index of the part's current rotation.</summary>
    public static int RotationIndex(RotationPolicy rotation)
    {
        ArgumentNullException.ThrowIfNull(rotation);
        if (rotation.Mode == RotationMode.List) return CustomIndex;        // shown as a list, not a single step
        // Mode None is compared as a 0° step, so it maps to "Bez otáčení" whatever StepDegrees
        // holds.
        var step = rotation.Mode == RotationMode.None ? 0d : rotation.StepDegrees;
        for (var i = 0; i < Steps.Length; i++)
            if (Math.Abs(Steps[i].Step - step) < 1e-9) return i;
        // A step with no matching entry, e.g. 45, is shown as the custom entry.
        return CustomIndex;
    }

    /// <summary>The rotation policy for a chosen step.</summary>
    public static RotationPolicy Rotation(int index, RotationPolicy current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Out-of-range indices, including CustomIndex, are clamped onto the last named step,
        // "Libovolně".
        var step = Steps[Math.Clamp(index, 0, Steps.Length - 1)].Step;
        var mode = step switch { 0 => RotationMode.None, 90 => RotationMode.Step90, 45 => RotationMode.Step45, 15 => RotationMode.Step15, 5 => RotationMode.Step5, 1 => RotationMode.Free, _ => RotationMode.CustomStep };
        // A zero step keeps 90 as the stored step, so switching back to a stepped mode later does
        // not start from 0°.
        return new RotationPolicy(mode, step > 0 ? step : 90d, ImmutableArray<double>.Empty, current.PreferredAngle);
    }

    /// <summary>Parses the "Vlastní…" text: a ;-separated angle list (angles °, ; or space separated) or a single step in degrees.</summary>
    public static bool TryParseCustom(string? text, RotationPolicy current, out RotationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(current);
        policy = current;
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return false;
        // A ';' anywhere selects list mode; spaces then also separate, so "0; 90 180" gives three
        // angles. Any bad item rejects the whole text and leaves policy as current.
        if (trimmed.Contains(';'))
        {
            var angles = trimmed.Split([';', ' '], StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => UnitFormatter.TryParseNumber(s, out var a) ? (double?)a : null).ToList();
            if (angles.Count == 0 || angles.Any(a => a is null)) return false;
            policy = new RotationPolicy(RotationMode.List, current.CustomStepDegrees,
                [.. angles.Select(a => RotationPolicy.Normalize(a!.Value)).Distinct()], current.PreferredAngle);
            return true;
        }
        // A single value must be a step above 0 up to 360 degrees.
        if (!UnitFormatter.TryParseNumber(trimmed, out var step) || step <= 0 || step > 360) return false;
        policy = new RotationPolicy(RotationMode.CustomStep, step, ImmutableArray<double>.Empty, current.PreferredAngle);
        return true;
    }

    /// <summary>Text for the custom dialog built from the part's current rotation (a step echoes
    /// it, an angle list shows its angles).</summary>
    public static string CustomText(RotationPolicy rotation)
    {
        ArgumentNullException.ThrowIfNull(rotation);
        return rotation.Mode == RotationMode.List
            ? string.Join("; ", rotation.Angles.Select(a => a.ToString("0.##", CultureInfo.CurrentCulture))) + (rotation.Angles.Length == 1 ? ";" : "")
            : (rotation.Mode == RotationMode.None ? 90d : rotation.StepDegrees).ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>The step in degrees for a picker index (0, 180, 90, or 1 for the free-angle "Libovolně" entry) — for the nest-wide default angle.</summary>
    public static double RotationStep(int index) => Steps[Math.Clamp(index, 0, Steps.Length - 1)].Step;

    /// <summary>The picker index for a part-level step in degrees: a known step picks the matching named entry, a positive step up to 5° falls back to the free-angle "Libovolně" entry, anything else to the default.</summary>
    public static int RotationIndexForStep(double step)
    {
        for (var i = 0; i < Steps.Length; i++)
            if (Math.Abs(Steps[i].Step - step) < 1e-9) return i;
        // Steps from just above 0 up to 5 map to "Libovolně"; 0 matches "Bez otáčení" above, and
        // any other unmatched step, such as 45, gives the 90° default.
        return step > 0 && step <= 5 ? Steps.Length - 1 : DefaultIndex;
    }

    /// <summary>Picker index of a priority value (−1/0/1).</summary>
    public static int PriorityIndex(int priority) => priority < 0 ? 0 : priority > 0 ? 2 : 1;

    /// <summary>The priority value of a picker index.</summary>
    public static int PriorityValue(int index) => Math.Clamp(index, 0, 2) - 1;

    /// <summary>Picker labels of the three priority levels (see <see cref="PriorityLabel"/>).</summary>
    public static IReadOnlyList<string> PriorityChoices { get; } = [L.T("Nízká"), L.T("Standardní"), L.T("Vysoká")];

    /// <summary>The picker label of a priority value (−1/0/1).</summary>
    public static string PriorityLabel(int priority) => PriorityChoices[PriorityIndex(priority)];

    /// <summary>Whether the part is mirrored (the other flip side allowed).</summary>
    public static bool IsMirrorAllowed(MirrorPolicy mirror) => mirror?.IsAnyAllowed == true;

    /// <summary>The mirror policy for allow/forbid; the second flag is set only when the allowed
    /// angles contain no 180° turn.</summary>
    public static MirrorPolicy Mirror(bool allow, RotationPolicy rotation)
    {
        ArgumentNullException.ThrowIfNull(rotation);
        if (!allow) return MirrorPolicy.Disabled;
        // The second flag is set only when no allowed angle is 180°, e.g. for "Bez otáčení".
        var natural = rotation.GetAllowedAngles().Any(a => Math.Abs(a - 180d) < 1e-6);
        return new MirrorPolicy(true, !natural);
    }

    /// <summary>The part with the chosen rotation, keeping an "Obojí strany" mirror policy in step.</summary>
    public static Part WithRotation(Part part, RotationPolicy rotation)
    {
        ArgumentNullException.ThrowIfNull(part);
        // When mirroring is on, the mirror policy is rebuilt from the new rotation, since its
        // second flag depends on whether 180° is allowed; a forbidden mirror is kept as is.
        return part with { Rotation = rotation, Mirror = IsMirrorAllowed(part.Mirror) ? Mirror(true, rotation) : part.Mirror };
    }

    /// <summary>The part with mirroring allowed or forbidden.</summary>
    public static Part WithMirror(Part part, bool allow)
    {
        ArgumentNullException.ThrowIfNull(part);
        return part with { Mirror = Mirror(allow, part.Rotation) };
    }
}
