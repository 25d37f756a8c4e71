using System;
using System.Globalization;
using System.Linq;

namespace PelmeTix.Dxf.Sketching;

/// <summary>Goal seek — size the driving variable so a measure reaches the set value.</summary>
public static class SketchGoalSeek
{
    /// <summary>
    /// Measure of the sketch — one function both the dialog and the seek see.
    /// For a dimension quantity the value of the chosen dimension, otherwise the area or the
    /// bounding rectangle of the cut-layer geometry, because marking must not shift the cut.
    /// </summary>
    public static double? Measure(Sketch sketch, GoalQuantity quantity, Guid? dimensionId)
    {
        if (quantity == GoalQuantity.Value)
            return dimensionId is { } id && sketch.Find(id) is SketchDimension d ? d.Value : null;
        // Only cut-layer geometry is measured, so marking never affects the seek.
        var cut = sketch.Entities.Where(e => SketchRefs.IsGeometry(e) && e.Layer == SketchLayer.Cut)
            .Select(e => e.Id).ToList();
        if (cut.Count == 0) return null;
        var (area, rect, subPaths, _) = SketchAdvanced.Measure(sketch, cut);
        // No closed sub-path means no area or rectangle, so it reports null rather than zero.
        return subPaths == 0 ? null : quantity == GoalQuantity.Area ? area : rect;
    }

    /// <summary>
    /// Seek the value such that <paramref name="quantity"/> reaches the target — over the cut
    /// outline, or over the chosen dimension (the <paramref name="measuredId"/> one).
    /// Goal seek: secant with a bisection fallback, with a wall against non-positive values or
    /// regeneration failure.
    /// </summary>
    public static Sketch? Seek(Sketch sketch, Guid variableId, GoalQuantity quantity,
        Guid? measuredId, double target, out double found, out string? error)
    {
        found = double.NaN; error = null;
        // A driven dimension or one with a formula would be overwritten on regeneration, so only a
        // free driving dimension can be varied.
        if (sketch.Find(variableId) is not SketchDimension pivot || !pivot.Driving || pivot.Formula is not null)
        { error = L.T("Měněná kóta musí být řídicí kóta bez vzorce."); return null; }
        if (quantity == GoalQuantity.Value)
        {
            if (measuredId is not { } mid || mid == variableId || sketch.Find(mid) is not SketchDimension)
            { error = L.T("Vyberte jinou kótu, která má dosáhnout cíle."); return null; }
        }
        var q0 = Measure(sketch, quantity, measuredId);
        if (q0 is not { } current) { error = L.T("Veličinu nejde změřit (výkres nemá uzavřené řezné obrysy)."); return null; }
        // Tolerance is relative above 1; e.g. target 500 gives 5e-5, target 0.2 gives 1e-7.
        double tol = 1e-7 * Math.Max(1, Math.Abs(target));
        double v0 = pivot.Value;
        double f0 = current - target;
        if (Math.Abs(f0) <= tol) { found = v0; return sketch; }

        Sketch? best = null; double bestF = double.MaxValue, bestV = v0;
        double Eval(double v, out Sketch? result)
        {
            // Non-positive or non-finite candidates are rejected without regenerating and score as
            // NaN.
            result = v > 0 && double.IsFinite(v)
                ? SketchDriving.SetValue(sketch, variableId, v, out _) : null;
            if (result is null || Measure(result, quantity, measuredId) is not { } q) return double.NaN;
            var fv = q - target;
            // The closest sketch seen so far is kept, so even an early stop returns the best
            // attempt.
            if (Math.Abs(fv) < bestF) { bestF = Math.Abs(fv); best = result; bestV = v; }
            return fv;
        }

        // First probe is 1% of the value, at least 0.05; e.g. 200 probes at 202.
        double step = Math.Max(Math.Abs(v0) * 0.01, 0.05);
        double p1 = v0 + step;
        double f1 = Eval(p1, out _);
        // If the upward probe fails, the downward one moves at most half the value so it stays
        // positive.
        if (double.IsNaN(f1)) { p1 = v0 - Math.Min(step, v0 / 2); f1 = Eval(p1, out _); }
        if (double.IsNaN(f1)) { error = L.T("Kótu nejde měnit."); return null; }

        // Secant; when the interval starts to misbehave, fall over to bisection — slower but safe.
        double pa = v0, fa = f0, pb = p1, fb = f1;
        bool bracketed = fa * fb < 0;
        for (int it = 0; it < 80 && bestF > tol; it++)
        {
            double next;
            if (Math.Abs(fb - fa) > 1e-15 && double.IsFinite(fb - fa))
                next = pb - fb * (pb - pa) / (fb - fa);
            else
                next = bracketed ? (pa + pb) / 2 : pb + (pb - pa);
            // While bracketed, a secant step outside the interval is replaced by its midpoint.
            if (bracketed && (next <= Math.Min(pa, pb) || next >= Math.Max(pa, pb)))
                next = (pa + pb) / 2;
            // Unbracketed extrapolation is capped at four times the last step to avoid runaway
            // jumps.
            if (!bracketed && Math.Abs(next - pb) > 4 * Math.Abs(pb - pa))
                next = pb + 4 * Math.Abs(pb - pa) * Math.Sign(next - pb);
            if (!(next > 0)) next = pb / 2;
            double fn = Eval(next, out _);
            // After a failed regeneration, one retry halfway back toward the last good point.
            if (double.IsNaN(fn)) { next = (pb + next) / 2; fn = Eval(next, out _); }
            if (double.IsNaN(fn)) break;
            if (bracketed)
            {
                if (fa * fn < 0) { pb = next; fb = fn; }
                else { pa = next; fa = fn; }
            }
            else { (pa, fa, pb, fb) = (pb, fb, next, fn); bracketed = fa * fb < 0; }
            if (Math.Abs(pb - pa) < 1e-12 * Math.Max(1, Math.Abs(pb))) break;
        }
        // The result is accepted within a looser 1e-4 relative tolerance when the tight one was
        // not met.
        if (best is null || bestF > Math.Max(tol, 1e-4 * Math.Max(1, Math.Abs(target))))
        {
            // Reports the closest reached measure only if it improves on the start, otherwise the
            // starting value.
            var reached = best is { } b && Measure(b, quantity, measuredId) is { } closest
                && Math.Abs(closest - target) < Math.Abs(f0) ? closest : current;
            error = L.T("Cíle nejde dosáhnout (nejblíž {0}).", reached.ToString("0.###", CultureInfo.CurrentCulture));
            return null;
        }
        found = bestV;
        return best;
    }
}

/// <summary>Quantity a goal seek drives to its target.</summary>
public enum GoalQuantity
{
    /// <summary>Area of the closed cut outline.</summary>
    Area,
    /// <summary>Bounding rectangle of the cut outline.</summary>
    Rectangle,
    /// <summary>Value of a chosen dimension.</summary>
    Value,
}
