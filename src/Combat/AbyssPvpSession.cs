/*
 * Tracks one Abyss PvP session across repeated Update calls. Each inactive call discards the
 * session and returns an inactive snapshot; each active call folds in the latest point counters,
 * damage events and kill events and returns running totals. Points gained come from the total
 * counter unless the daily counter ever changed mid-session, in which case the daily counter plus
 * amounts carried across its drops is used. The local player's hits on player targets are
 * remembered per target so that a later death can count as an assist. Kills are de-duplicated by
 * timestamp, killer and victim, so callers may pass overlapping event lists.
 */
using AionDPS.Combat.Sources;

namespace AionDPS.Combat;

internal sealed class AbyssPvpSession
{
    /// <summary>
    /// Longest gap between the local player's last hit on a target and that target's death for the
    /// death to count as an assist; it is also the age after which remembered hits are pruned.
    /// </summary>
    private static readonly TimeSpan AssistWindow = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Maps a target object id to the time of the local player's latest damaging hit on it; a later
    /// hit overwrites an earlier one.
    /// </summary>
    private readonly Dictionary<int, DateTime> _recentLocalHits = [];
    /// <summary>
    /// Keys of kills already counted; it keeps growing until Reset.
    /// </summary>
    private readonly HashSet<string> _countedDeaths = new(StringComparer.Ordinal);

    /// <summary>
    /// Null means no session is running; the value is used as the start time in every active
    /// snapshot.
    /// </summary>
    private DateTime? _startedAtUtc;
    private long? _startingPoints;
    private long? _currentPoints;
    private long? _startingDailyPoints;
    private long? _currentDailyPoints;
    /// <summary>
    /// Daily points earned before each observed drop of the daily counter; they are added to the
    /// gain since the latest baseline.
    /// </summary>
    private long _dailyPointsCarry;
    /// <summary>
    /// Once true, it stays true until Reset and switches PointsGained to the daily-counter figure.
    /// </summary>
    private bool _dailyCounterChangedDuringSession;
    private int _kills;
    private int _deaths;
    private int _assists;

    public AbyssPvpSnapshot Update(
        bool active,
        long? abyssPoints,
        long? dailyAbyssPoints,
        int? localPlayerId,
        IReadOnlyList<DamageEvent> damage,
        IReadOnlyList<KillEvent> deaths,
        DateTime nowUtc,
        Func<int, bool> isPlayer)
    {
        // Leaving the active state discards the session, so re-entering starts with fresh counts
        // and new baselines.
        if (!active)
        {
            if (_startedAtUtc is not null)
                Reset();
            return AbyssPvpSnapshot.Inactive;
        }

        // Baselines may still be null on the first active call; they are filled in once a value is
        // reported.
        if (_startedAtUtc is null)
        {
            _startedAtUtc = nowUtc;
            _startingPoints = abyssPoints;
            _currentPoints = abyssPoints;
            _startingDailyPoints = dailyAbyssPoints;
            _currentDailyPoints = dailyAbyssPoints;
        }
        else if (_startingPoints is null && abyssPoints is long initialPoints)
        {
            // Identity fields are captured incrementally; keep the first value
            // that was actually available for the current session.
            _startingPoints = initialPoints;
        }

        if (abyssPoints is long value)
        {
            _currentPoints = value;
        }

        // The daily baseline fills in late in the same way as the total baseline.
        if (_startingDailyPoints is null && dailyAbyssPoints is long initialDaily)
        {
            _startingDailyPoints = initialDaily;
        }

        if (dailyAbyssPoints is long dailyValue)
        {
            // A change is recorded only against a value seen before, so the first reading never
            // counts as a change.
            var counterChanged = _currentDailyPoints is long previousDaily &&
                                 dailyAbyssPoints != previousDaily;
            // Example: start 100, last seen 160, new value 20. The carry gains 60 and the baseline
            // becomes 20, so a later 50 yields 60 + 30 = 90.
            if (_startingDailyPoints is long startDaily &&
                _currentDailyPoints is long observedDaily &&
                dailyValue < observedDaily)
            {
                // Walking into an Abyss portal can recreate the same server
                // entity and reset its current counter. Preserve only the
                // observed decrement, remembering that the next observed
                // value becomes the continuation baseline again.
                _dailyPointsCarry += Math.Max(0, observedDaily - startDaily);
                _startingDailyPoints = dailyAbyssPoints;
            }

            _currentDailyPoints = dailyAbyssPoints;
            _dailyCounterChangedDuringSession |= counterChanged;
        }

        // Kill and assist tracking needs a known, non-negative local id; without it, this call's
        // damage and kills are ignored.
        if (localPlayerId is int localPlayer && localPlayer >= 0)
        {
            foreach (var hit in damage)
            {
                // Only positive, non-heal damage by the local player on another player target
                // creates an assist candidate.
                if (!hit.IsHeal && hit.Amount > 0 &&
                    hit.SourceObjectId == localPlayer &&
                    hit.TargetObjectId != localPlayer &&
                    isPlayer(hit.TargetObjectId))
                {
                    _recentLocalHits[hit.TargetObjectId] = hit.Timestamp;
                }
            }

            foreach (var kill in deaths.Where(item => item.VictimIsPlayer))
            {
                // Identical kills passed in later calls produce the same key and are skipped.
                var killKey = $"{kill.Timestamp.Ticks}:{kill.KillerObjectId}:{kill.VictimObjectId}";
                if (!_countedDeaths.Add(killKey))
                    continue;

                // Checks run as own death, then own killing blow, then assist, so one kill adds to
                // at most one counter.
                if (kill.VictimObjectId == localPlayer)
                {
                    _deaths++;
                }
                else if (kill.KillerObjectId == localPlayer)
                {
                    _kills++;
                }
                else if (_recentLocalHits.TryGetValue(kill.VictimObjectId, out var assistedAt) &&
                         kill.Timestamp >= assistedAt &&
                         kill.Timestamp - assistedAt <= AssistWindow)
                {
                    // Example: a hit at 10:00:00 and a death at 10:00:40 counts; a hit after the
                    // death or more than 45 seconds before it does not.
                    _assists++;
                }

                // A target's death clears the previous hit relationship so a
                // later unrelated death cannot become an old assist.
                _recentLocalHits.Remove(kill.VictimObjectId);
            }
        }

        // Hit timestamps are the decoder's frame times in local time, so the cutoff is local too;
        // entries older than the window are dropped.
        var staleBefore = DateTime.Now - AssistWindow;
        // ToArray copies the keys first because the dictionary cannot be modified while it is
        // being enumerated.
        foreach (var stale in _recentLocalHits.Where(pair => pair.Value < staleBefore)
                                              .Select(pair => pair.Key).ToArray())
        {
            _recentLocalHits.Remove(stale);
        }

        // This is zero while either reading is missing, and it goes negative if the total counter
        // falls.
        var rawPointsGained = _startingPoints is long start && _currentPoints is long current
            ? current - start
            : 0;
        var carriedDailyPoints = _dailyPointsCarry +
            (_startingDailyPoints is long startingDaily && _currentDailyPoints is long currentDaily
                ? Math.Max(0, currentDaily - startingDaily)
                : 0);
        // If the daily counter never moved, for example because it was never reported, the total
        // counter difference is used.
        var pointsGained = _dailyCounterChangedDuringSession ? carriedDailyPoints : rawPointsGained;

        // Every active path sets _startedAtUtc above, so .Value cannot be null here.
        return new AbyssPvpSnapshot(
            true,
            _startedAtUtc.Value,
            pointsGained,
            _kills,
            _deaths,
            _assists);
    }

    private void Reset()
    {
        _startedAtUtc = null;
        _startingPoints = null;
        _currentPoints = null;
        _startingDailyPoints = null;
        _currentDailyPoints = null;
        _dailyPointsCarry = 0;
        _dailyCounterChangedDuringSession = false;
        _kills = 0;
        _deaths = 0;
        _assists = 0;
        _recentLocalHits.Clear();
        _countedDeaths.Clear();
    }
}

/// <summary>
/// Result of one Update; Inactive carries zeros and a default start time.
/// </summary>
internal readonly record struct AbyssPvpSnapshot(
    bool Active,
    DateTime StartedAtUtc,
    long PointsGained,
    int Kills,
    int Deaths,
    int Assists)
{
    public static AbyssPvpSnapshot Inactive => new(false, default, 0, 0, 0, 0);
}
