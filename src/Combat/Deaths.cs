namespace AionDPS.Combat;

public static class Deaths
{
    /// <summary>
    /// Identify death edges in a chronological timeline of player-HP readings.
    /// A death is recorded every time HP transitions from alive (non-zero) to
    /// 0. Consecutive 0 readings do not produce additional edges. Each edge is
    /// paired with the most recent hit from <paramref name="hitsTaken"/> inside
    /// <see cref="BlowWindow"/> — that's the killing blow.
    /// </summary>
    public static List<Death> Find(
        int playerId,
        IReadOnlyList<(DateTime ts, long hpAbs)> readings,
        IReadOnlyList<DamageEvent> hitsTaken)
    {
        var returned = new List<Death>();
        long? prev   = null;
        foreach (var (ts, hpAbs) in readings)
        {
            // A zero first reading counts as a death since prev is null; a later non-zero reading
            // re-arms detection.
            if (hpAbs == 0 && (prev is null || prev.Value != 0))
            {
                DamageEvent? killingBlow = null;
                foreach (var h in hitsTaken)
                {
                    // Both ends are inclusive, so a hit exactly 3 s before counts; hits after the
                    // reading never do.
                    if (h.Timestamp <= ts && h.Timestamp >= ts - BlowWindow)
                    {
                        // With >=, a tie on timestamp goes to the hit later in hitsTaken.
                        if (killingBlow is null ||
                            h.Timestamp >= killingBlow.Value.Timestamp)
                            killingBlow = h;
                    }
                }
                returned.Add(new Death(ts, playerId, killingBlow));
            }
            prev = hpAbs;
        }
        return returned;
    }

    /// <summary>Attribution window: incoming hit within this window before
    /// the death reading counts as the killing blow.</summary>
    public static readonly TimeSpan BlowWindow = TimeSpan.FromSeconds(3);
}
