/*
 * Pins the arithmetic of the DPS calculators, boss-fight hit filtering, target selection and the
 * live aggregator. Hit builds every event at a number of seconds after the fixed instant T0. Each
 * test feeds a short hand-made list, so every expected rate can be traced by dividing summed
 * damage by a span.
 */
using AionDPS.Combat;

namespace AionDPS.Tests;

public class MeterTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    private static DamageEvent Hit(double seconds, int source, int target, long amount, bool heal = false) =>
        new(T0.AddSeconds(seconds), source, target, amount, heal);

    [Fact]
    public void WallClockDpsSharesTheFirstToLastHitSpanAndLeavesHealsOut()
    {
        // The span runs from the first to the last damage hit, 0–10 s, and is shared by all
        // sources: 100/10 = 10 and 200/10 = 20. The heal at 20 s neither adds damage nor stretches
        // the span.
        var rates = DpsCalculator.AllDpsWallClockBySource([Hit(0, 1, 100, 100), Hit(10, 2, 101, 200), Hit(20, 1, 2, 999, heal: true)]);

        Assert.Equal(10, rates[1]);
        Assert.Equal(20, rates[2]);
        // A single hit has a zero span, so the rate is null instead of a division by zero.
        Assert.Null(DpsCalculator.AllDpsWallClockBySource([Hit(0, 1, 100, 100)])[1]);
    }

    [Fact]
    public void SharedTargetWindowCountsOnlyHitsOnTheTargetOverItsWindow()
    {
        var hits = new[] { Hit(0, 1, 100, 100), Hit(5, 1, 101, 5000), Hit(10, 2, 100, 200), Hit(30, 3, 101, 75) };

        // Target 100 is hit at 0 s and 10 s, a 10 s window: source 1 gets 100/10 and source 2 gets
        // 200/10. Hits on 101 are ignored and source 3 does not appear.
        var rates = DpsCalculator.SharedTargetWindowDpsBySource(hits, 100);

        Assert.Equal(new Dictionary<int, double?> { [1] = 10, [2] = 20 }, rates);
        Assert.Equal(10, DpsCalculator.TargetIDps(hits, 100, 1));
        Assert.Equal(0, DpsCalculator.TargetIDps(hits, 100, 3));
        // Target 101's window runs from 5 s to 30 s, 25 s, so source 3's 75 damage gives 3. Source
        // 3 never hit 100, so that rate is 0.
        Assert.Equal(3, DpsCalculator.TargetIDps(hits, 101, 3));
    }

    [Fact]
    public void ActiveTimeLeavesOutPausesLongerThanTheGap()
    {
        // Active stretches 0–4 s and 20–22 s: 6 s, the 16 s pause does not count.
        var hits = new[] { Hit(0, 1, 100, 300), Hit(2, 2, 100, 300), Hit(4, 1, 100, 300), Hit(20, 1, 101, 600), Hit(22, 2, 101, 0) };

        // For source 1 alone the hits are at 0, 4 and 20 s. The 4 s step is within the 5 s gap and
        // counts; the 16 s step does not.
        Assert.Equal(TimeSpan.FromSeconds(6), DpsCalculator.ActiveDuration(hits, new HashSet<int> { 1, 2 }, TimeSpan.FromSeconds(5)));
        Assert.Equal(TimeSpan.FromSeconds(4), DpsCalculator.ActiveDuration(hits, new HashSet<int> { 1 }, TimeSpan.FromSeconds(5)));
        // Every source is divided by the shared 6 s active time, not its own: source 1 has 300 +
        // 300 + 600 = 1200, so 200, and source 2 has 300 + 0 = 300, so 50.
        var rates = DpsCalculator.AllDpsActiveOnlyBySource(hits, TimeSpan.FromSeconds(5));
        Assert.Equal(200, rates[1]);
        Assert.Equal(50, rates[2]);
    }

    [Fact]
    public void BossFightShowsTheBossWithItsAddsAndAPlayerWithBothSides()
    {
        // 100 boss, 101 add, 102 decoy, 103 another boss, 7 and 8 players.
        var damage = new[]
        {
            Hit(0, 7, 100, 100), Hit(4, 8, 101, 40), Hit(5, 8, 102, 50), Hit(6, 7, 103, 60), Hit(8, 100, 7, 70),
            Hit(9, 7, 8, 80), Hit(10, 7, 100, 100), Hit(12, 7, 101, 999), Hit(11, 8, 7, 5, heal: true), Hit(13, 8, 7, 90),
        };
        Func<int, bool> isBoss = id => id is 100 or 103, isPlayer = id => id is 7 or 8, isDecoy = id => id == 102;

        // Shown for boss 100: the hits on 100 at 0 s and 10 s, and 8's hit on add 101 at 4 s. Left
        // out: the decoy, the second boss, hits between players, the boss hitting 7, and the add
        // hit at 12 s, which comes after the last hit on 100.
        var shown = BossFight.ShownHits(damage, 100, null, null, isBoss, isPlayer, isDecoy);

        Assert.Equal([damage[0], damage[1], damage[6]], shown);
        // Player 8 did 40 damage on the add over the 0–10 s shown span, which gives 4.
        Assert.Equal(4, BossFight.Dps(shown, 100, 8));
        // A start bound of 1 s drops the first hit.
        Assert.Equal([damage[1], damage[6]], BossFight.ShownHits(damage, 100, T0.AddSeconds(1), null, isBoss, isPlayer, isDecoy));
        // For player 7 the list holds hits both by 7 and on 7, with the heal left out. The hits at
        // 0 s and 6 s are not shown.
        Assert.Equal([damage[4], damage[5], damage[6], damage[7], damage[9]], BossFight.ShownHits(damage, 7, null, null, isBoss, isPlayer, isDecoy));
    }

    [Theory]
    [InlineData(TargetSelectionMode.WindowedDps, true, null, 2)]
    [InlineData(TargetSelectionMode.WindowedDps, false, null, 1)]
    [InlineData(TargetSelectionMode.Combat, true, 100, 2)]
    [InlineData(TargetSelectionMode.Kills, true, 101, 1)]
    [InlineData(TargetSelectionMode.BossTargets, true, 100, 2)]
    [InlineData(TargetSelectionMode.AllTargets, true, null, 5)]
    public void TargetSelectorPicksTheTargetOfEachMode(TargetSelectionMode mode, bool allTrainingTargets, int? target, int count)
    {
        // Local player 1; bosses 100 and 101; mobs 200 and 300; 400 is an excluded decoy.
        var damage = new[]
        {
            Hit(0, 1, 100, 1000), Hit(40, 1, 100, 1000), Hit(50, 2, 200, 5000), Hit(55, 2, 300, 100),
            Hit(56, 9, 1, 9999), Hit(57, 1, 400, 100000), Hit(58, 2, 101, 10), Hit(59, 2, 100, 1, heal: true),
        };

        // For AllTargets the five events are 1's two hits on 100 and 2's hits on 200, 300 and 101.
        // The hit on player 1, the hit on excluded 400 and the heal drop out.
        var result = TargetSelector.Select(damage, mode, 1, id => id is 100 or 101, id => id != 400,
            TargetSelectionDefaults.Window, TimeSpan.FromSeconds(60), allTrainingTargets);

        Assert.Equal(target, result.TargetId);
        Assert.Equal(count, result.Events.Count);
        // In every mode heals, hits on the local player and hits on the excluded decoy are
        // filtered out.
        Assert.DoesNotContain(result.Events, e => e.IsHeal || e.TargetObjectId is 1 or 400);
    }

    [Fact]
    public void AggregatorKeepsTimeOrderAndMovesSummonHitsToTheirOwner()
    {
        var aggregator = new LiveAggregator();
        aggregator.IngestEvents([Hit(0, 50, 100, 10), Hit(10, 1, 100, 20)]);
        // A later batch with an older timestamp is merged into time order, not appended.
        aggregator.IngestEvents([Hit(5, 50, 100, 30)]);

        // Reattribute rewrites source 50 as 1 on the events already held.
        aggregator.Reattribute(50, 1);

        Assert.Equal([Hit(0, 1, 100, 10), Hit(5, 1, 100, 30), Hit(10, 1, 100, 20)], aggregator.Events);
        aggregator.Clear();
        Assert.Empty(aggregator.Events);
    }

    [Fact]
    public void AggregatorWithALateWindowDropsStaleEvents()
    {
        // With a 10 s window and 30 s as the newest time, the late 15 s event is older than 30 −
        // 10 = 20 and is dropped. The 25 s event is kept and sorted ahead of 30 s.
        var aggregator = new LiveAggregator(TimeSpan.FromSeconds(10));
        aggregator.IngestEvents([Hit(30, 1, 100, 10)]);

        aggregator.IngestEvents([Hit(15, 1, 100, 20), Hit(25, 1, 100, 30)]);

        Assert.Equal([Hit(25, 1, 100, 30), Hit(30, 1, 100, 10)], aggregator.Events);
    }
}
