/*
 * Pure helpers for a drunkenness percentage: linear depletion over time and a mapping into named
 * bands. Both reject any value that is NaN, infinite or outside 0–100 with
 * ArgumentOutOfRangeException.
 */
using System;

namespace DrunkAtWork.Workers;

public static class DrunkennessRules
{
    public static float Deplete(float value, float rate, float seconds)
    {
        ValidatePercentage(value);
        if (!Finite(rate) || rate < 0f) throw new ArgumentOutOfRangeException(nameof(rate));
        if (!Finite(seconds) || seconds < 0f) throw new ArgumentOutOfRangeException(nameof(seconds));
        // Computed in double and clamped at zero: 30 at 2 per second for 20 seconds gives -10,
        // which becomes 0.
        return (float)Math.Max(0d, value - (double)rate * seconds);
    }

    public static DrunkennessBand Band(float value)
    {
        ValidatePercentage(value);
        // The lower bounds are 10, 25, 50, 70 and 90; for example, 49.9 is Functional and 50 is
        // Tipsy.
        if (value < 10f) return DrunkennessBand.Critical;
        if (value < 25f) return DrunkennessBand.Withdrawal;
        if (value < 50f) return DrunkennessBand.Functional;
        if (value < 70f) return DrunkennessBand.Tipsy;
        if (value < 90f) return DrunkennessBand.Drunk;
        return DrunkennessBand.Wasted;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static void ValidatePercentage(float value)
    {
        if (!Finite(value) || value < 0f || value > 100f) throw new ArgumentOutOfRangeException(nameof(value));
    }
}
