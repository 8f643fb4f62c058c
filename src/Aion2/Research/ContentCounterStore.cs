/*
 * Persists a counter cache as JSON in the user's application-data folder and reads it back. Save
 * skips empty state and, under a lock, writes a timestamped, source-tagged copy to a temporary
 * file that then replaces the target. Load returns a cache only if it holds data and came from a
 * "live" source. Before returning it, Load clears counters whose daily or weekly reset has passed
 * since saving. I/O and access errors make Load return null and are ignored by Save; JSON errors
 * are also caught in Load.
 */
using System;
using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Research;

public static class ContentCounterStore
{
    /// <summary>
    /// Serializes Save calls within this process so two saves never write the shared temp file at
    /// once.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "content-counters.json");

    /// <summary>
    /// Uses the real clock; the internal overload takes a fixed time instead.
    /// </summary>
    public static ContentCounterCache? Load(string path) => Load(path, DateTime.UtcNow);

    internal static ContentCounterCache? Load(string path, DateTime nowUtc)
    {
        try
        {
            if (File.Exists(path))
            {
                var cache = JsonSerializer.Deserialize<ContentCounterCache>(File.ReadAllText(path));
                // Derived values are rebuilt before HasAnyData is checked, so that check sees
                // them.
                cache?.State.RebuildDerivedValuesFromRawCounters();
                if (cache?.State.HasAnyData == true
                    && string.Equals(cache.Source, "live", StringComparison.OrdinalIgnoreCase))
                {
                    InvalidateCountersAcrossResets(cache, nowUtc);
                    // The active flag is cleared on every accepted load, even when no reset has
                    // passed.
                    cache.State.AbyssActive = null;
                    return cache;
                }
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>
    /// Server-reset detection. Counters reset at the daily (04:00) and weekly (Wednesday 04:00)
    /// boundaries, measured in local time. When saved-at lies before a boundary that has
    /// since passed, drop that group's counters (nulled = "not yet reported") and let the client repopulate.
    /// </summary>
    internal static void InvalidateCountersAcrossResets(ContentCounterCache cache, DateTime nowUtc)
    {
        var savedLocal = cache.SavedAtUtc.ToLocalTime();
        var nowLocal = nowUtc.ToLocalTime();

        if (savedLocal < MostRecentDailyReset(nowLocal))
        {
            cache.State.DailyKinahEarned = null;
            cache.State.DailyAbyssPointsEarned = null;
            cache.State.SupplyUrgentCompleted = null;
            cache.State.SupplyUrgentTotal = null;
            cache.State.SupplyUrgentTabId = null;
        }

        if (savedLocal < MostRecentWeeklyReset(nowLocal))
        {
            cache.State.DailyDungeonEntriesRemaining = null;
            cache.State.NightmareAttemptsRemaining = null;
            cache.State.AscensionAttemptsRemaining = null;
            cache.State.AbyssTimeRemainingMilliseconds = null;
            cache.State.AbyssTimeObservedAtUtc = null;
            cache.State.AbyssActive = null;
            cache.State.SupplyWeeklyCompleted = null;
            cache.State.SupplyWeeklyTotal = null;
            cache.State.SupplyWeeklyTabId = null;
            cache.State.ArenaSoloWins = null;
            cache.State.ArenaTeamWins = null;
        }
    }

    private static DateTime MostRecentDailyReset(DateTime localNow)
    {
        var boundary = localNow.Date.AddHours(4);
        // At 02:30, today's 04:00 is still ahead, so yesterday's 04:00 is returned; at exactly
        // 04:00, today's is returned.
        return boundary > localNow ? boundary.AddDays(-1) : boundary;
    }

    private static DateTime MostRecentWeeklyReset(DateTime localNow)
    {
        var boundary = localNow.Date.AddHours(4);
        // On Friday, (5 - 3 + 7) % 7 = 2, so the boundary moves back to Wednesday 04:00; on
        // Wednesday before 04:00 the offset is 0 and the previous Wednesday is used.
        var daysSinceReset = ((int)boundary.DayOfWeek - (int)DayOfWeek.Wednesday + 7) % 7;
        boundary = boundary.AddDays(-daysSinceReset);
        return boundary > localNow ? boundary.AddDays(-7) : boundary;
    }

    public static void Save(string path, ContentCounterState state, DateTime savedAtUtc, string source = "live")
    {
        // An empty state never overwrites an existing file.
        if (!state.HasAnyData) return;
        lock (Gate)
        {
            try
            {
                // The path must include a directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tempPath = path + ".tmp";
                var cache = new ContentCounterCache
                {
                    SavedAtUtc = savedAtUtc.ToUniversalTime(),
                    Source = source,
                    State = state.Clone(),
                };
                // Writing to a temp file and moving it means the target holds either the old or
                // the complete new content.
                File.WriteAllText(tempPath, JsonSerializer.Serialize(cache, Options));
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
