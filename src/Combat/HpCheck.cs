namespace AionDPS.Combat;

/// <summary>Sanity verdict for a run's damage total.</summary>
public enum HpCheckVerdict
{
    /// <summary>Hits and losses agree within tolerance.</summary>
    Ok,
    /// <summary>We counted less damage than the HP bars lost — something is missing.</summary>
    Undercount,
    /// <summary>We counted more damage than the HP bars lost.</summary>
    Overcount,
}

public sealed record HpCheckResult(
    long Lost, long Counted, bool Killed, long Highest, long RunTotal, long Overkill,
    HpCheckVerdict Verdict,
    /// <summary>Damage dealt inside frozen reading gaps.</summary>
    long Shielded = 0,
    /// <summary>Healing inside the bar-reading window, added back to the lost side.</summary>
    long Healed = 0)
{
    /// <summary>Counted ÷ lost; 0 when nothing was lost.</summary>
    public double Ratio => Lost > 0 ? (double)Counted / Lost : 0;

    /// <summary>
    /// The run's damage total, less overkill, shielded and healed amounts, exceeds the highest
    /// bar by more than the tolerance.
    /// </summary>
    public bool OverFullHealth => Highest > 0
        && RunTotal - Overkill - Shielded - Healed > Highest * (1 + HpCheck.Tolerance);
}

/// <summary>
/// Reconciles damage dealt against NPC HP bars lost. Hidden HP bars (percentages only, no
/// absolute values) can't be checked.
/// </summary>
public static class HpCheck
{
    /// <summary>
    /// With 1000 lost, 1020 counted is Overcount and 985 is Undercount.
    /// </summary>
    public const double Tolerance = 0.01;

    /// <summary>
    /// Reconciles one run: HP readings sampled inside the run's own hit window, with the loss
    /// across reading gaps of at least <see cref="FrozenGap"/> withdrawn and the hits inside
    /// those gaps left out of the counted side.
    /// </summary>
    public static HpCheckResult? Evaluate(
        IReadOnlyList<(DateTime Time, long HpCurrent)> readings,
        IReadOnlyList<DamageEvent> runHits, long highest)
    {
        if (runHits.Count == 0)
            return null;
        var start = runHits.Min(h => h.Timestamp);
        var end = runHits.Max(h => h.Timestamp);
        var sampled = readings.Where(r => r.Time >= start && r.Time <= end).ToList();
        // The bar reads zero at death.
        var killed = sampled.Count > 0 && sampled[^1].HpCurrent == 0;
        // Zero readings are dropped so the death reading never becomes the last live one. Fewer
        // than two live readings leave no loss to measure.
        var live = sampled.Where(r => r.HpCurrent > 0).ToList();
        if (live.Count < 2)
            return null;
        var first = live[0];
        var last = live[^1];
        var lost = first.HpCurrent - last.HpCurrent;
        // Consecutive bar readings too far apart mark a frozen gap; the loss across it is withdrawn.
        var frozen = new List<(DateTime From, DateTime To)>();
        for (int i = 1; i < live.Count; i++)
        {
            // For example, readings of 600 at 2s and 300 at 5s are 3s apart, so that 300 loss is
            // withdrawn.
            if (live[i].Time - live[i - 1].Time >= FrozenGap)
            {
                frozen.Add((live[i - 1].Time, live[i].Time));
                // If HP rose across the gap, this adds the rise back to the lost side.
                lost -= live[i - 1].HpCurrent - live[i].HpCurrent;   // withdraw the absence's loss
            }
        }
        // Damage inside frozen gaps is reported as shielded; healing inside the reading window
        // recovers lost HP, so it is added back to the lost side.
        var shieldedInHits = runHits.Where(h => !h.IsHeal && InFrozen(h.Timestamp, frozen)).Sum(h => h.Amount);
        var healedInHits = runHits.Where(h => h.IsHeal && h.Timestamp > first.Time && h.Timestamp <= last.Time && !InFrozen(h.Timestamp, frozen)).Sum(h => h.Amount);
        lost += healedInHits;
        // No net loss leaves no ratio to form, so the run gets no result.
        if (lost <= 0)
            return null;
        // This uses the same (first, last] window and gap exclusion as the heals, so both sides of
        // the ratio cover the same span.
        var counted = runHits.Where(h => !h.IsHeal && h.Timestamp > first.Time && h.Timestamp <= last.Time && !InFrozen(h.Timestamp, frozen)).Sum(h => h.Amount);
        var ratio = (double)counted / lost;
        var verdict = ratio > 1 + Tolerance ? HpCheckVerdict.Overcount
                    : ratio < 1 - Tolerance ? HpCheckVerdict.Undercount
                    : HpCheckVerdict.Ok;
        // This takes every non-heal hit of the run, ignoring the window and gaps, and feeds
        // OverFullHealth. Overkill example: with the last live HP at 200 and 500 damage after it,
        // overkill is 300.
        var runTotal = runHits.Where(h => !h.IsHeal).Sum(h => h.Amount);
        // Damage after the last live reading beyond the HP that reading still showed.
        var overkill = killed
            ? Math.Max(0, runHits.Where(h => !h.IsHeal && h.Timestamp > last.Time).Sum(h => h.Amount) - last.HpCurrent)
            : 0;
        return new HpCheckResult(lost, counted, killed, highest, runTotal, overkill, verdict, shieldedInHits, healedInHits);
    }

    /// <summary>Bar readings at least this far apart mark a frozen gap.</summary>
    public static readonly TimeSpan FrozenGap = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Gaps exclude their start and include their end, matching the (first, last] window.
    /// </summary>
    private static bool InFrozen(DateTime time, List<(DateTime From, DateTime To)> frozen)
        => frozen.Any(f => time > f.From && time <= f.To);
}
