/*
 * Exercises the combat arithmetic on hand-built events at fixed times: death detection from HP
 * readings, the HP check that compares counted damage with the bar's loss, target filtering,
 * per-skill breakdowns, the Abyss PvP session totals and the PvP target tracker. Every timestamp
 * is an offset in seconds from T0 via At and Hit, so each window and timeout below can be read
 * straight off the numbers.
 */
using AionDPS.Combat;
using AionDPS.Combat.Sources;

namespace AionDPS.Tests;

public class CombatTests
{
    /// <summary>
    /// A fixed instant makes every At offset reproducible between runs.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    private static DateTime At(double seconds) => T0.AddSeconds(seconds);

    private static DamageEvent Hit(double seconds, int source, int target, long amount, bool heal = false) =>
        new(At(seconds), source, target, amount, heal);

    [Fact]
    public void Deaths_AreHpEdgesToZero_WithTheLatestHitInsideTheWindow()
    {
        // Deaths are edges into zero: the zero at 2 s follows a zero and is not a second death,
        // while the rise to 50 at 3 s lets the zero at 10 s count again.
        var readings = new List<(DateTime, long)>
        {
            (At(0), 100), (At(1), 0), (At(2), 0), (At(3), 50), (At(10), 0),
        };
        // -2 s sits exactly on the 3 s edge; 1.5 s comes after the first death; 6.9 s is 3.1 s early.
        var hits = new[] { Hit(-2, 9, 1, 10), Hit(1.5, 8, 1, 20), Hit(6.9, 7, 1, 30) };

        var deaths = Deaths.Find(1, readings, hits);

        // KillingBlow carries the source of the chosen hit, here 9; the second death has no hit in
        // its window and reports null.
        Assert.Equal([At(1), At(10)], deaths.Select(death => death.At));
        Assert.Equal(9, deaths[0].KillingBlow?.SourceObjectId);
        Assert.Null(deaths[1].KillingBlow);
    }

    [Theory]
    [InlineData(1000, HpCheckVerdict.Ok)]
    [InlineData(1020, HpCheckVerdict.Overcount)]
    [InlineData(985, HpCheckVerdict.Undercount)]
    public void HpCheck_ComparesCountedDamageWithTheBarLoss(long counted, HpCheckVerdict expected)
    {
        // Max HP is 2000 and the bar drops 1000 between the two readings, which is the Lost value
        // in every case.
        var readings = new List<(DateTime, long)> { (At(0), 2000), (At(2), 1000) };
        // The hit at the first reading opens the run but is outside the (first, last] window.
        var result = HpCheck.Evaluate(readings, [Hit(0, 1, 50, 5), Hit(2, 1, 50, counted)], 2000);

        // 1020 is 2% over and 985 is 1.5% under the 1000 lost, so the Ok band is narrower than
        // both on their side.
        Assert.Equal(expected, result?.Verdict);
        Assert.Equal(1000, result?.Lost);
    }

    [Fact]
    public void HpCheck_WithdrawsFrozenGapsAndAddsHealingBack()
    {
        // The 0 to 1 s interval is ordinary; the 1 s to 4 s interval is the frozen gap whose loss
        // is withdrawn.
        var readings = new List<(DateTime, long)> { (At(0), 1000), (At(1), 600), (At(4), 300) };
        var hits = new[]
        {
            Hit(0, 1, 50, 1), Hit(0.5, 1, 50, 100), Hit(0.5, 2, 50, 100, heal: true),
            Hit(1, 1, 50, 400), Hit(3, 1, 50, 300), Hit(4, 1, 50, 0),
        };

        // Counted is the 100 at 0.5 s plus the 400 at 1 s. The heal is not counted as damage, the
        // first-reading hit is excluded, and the 300 at 3 s lies in the gap, matching Shielded.
        var result = HpCheck.Evaluate(readings, hits, 1000)!;

        // 700 lost, less the 300 across the 1 s to 4 s gap, plus 100 healed.
        Assert.Equal((500L, 500L, 300L, 100L), (result.Lost, result.Counted, result.Shielded, result.Healed));
        // Lost and Counted are both 500, so the verdict is Ok.
        Assert.Equal(HpCheckVerdict.Ok, result.Verdict);
    }

    [Fact]
    public void HpCheck_KillReportsOverkill_AndTooFewReadingsGiveNoResult()
    {
        var readings = new List<(DateTime, long)> { (At(0), 1000), (At(1), 200), (At(2), 0) };
        // The last hit of 500 lands with 200 HP left, so Overkill is 500 − 200 = 300, and no
        // reading ever goes above the 1000 maximum.
        var result = HpCheck.Evaluate(readings, [Hit(0, 1, 50, 1), Hit(1, 1, 50, 800), Hit(2, 1, 50, 500)], 1000)!;

        Assert.True(result.Killed);
        Assert.Equal(300, result.Overkill);
        Assert.False(result.OverFullHealth);
        // Two readings are too few and give null, as does an empty hit list.
        Assert.Null(HpCheck.Evaluate([(At(0), 1000), (At(1), 0)], [Hit(0, 1, 50, 1), Hit(1, 1, 50, 999)], 1000));
        Assert.Null(HpCheck.Evaluate(readings, [], 1000));
    }

    [Fact]
    public void EngagedTargets_KeepTargetsOfEveryoneHittingYourTargets()
    {
        // Player 1 hits 10, and 20 also hits 10, so 20's hit on 30 is kept too. 10 hitting 1 is
        // kept, while 40 hitting 50 touches none of them and is dropped.
        var events = new[]
        {
            Hit(0, 1, 10, 5), Hit(1, 20, 10, 5), Hit(2, 20, 30, 5), Hit(3, 10, 1, 5), Hit(4, 40, 50, 5),
        };

        var kept = EngagedTargets.Filter(events, 1);

        Assert.Equal(events[..4], kept);
        // With an id that appears in no event, Filter returns every event.
        Assert.Equal(events, EngagedTargets.Filter(events, 99));
    }

    [Fact]
    public void SkillBreakdown_GroupsBySkillOverMainImpacts()
    {
        var events = new[]
        {
            new DamageEvent(At(0), 1, 2, 100, false, "Fireball"),
            new DamageEvent(At(1), 1, 2, 200, false, "Fireball", IsCritical: true),
            new DamageEvent(At(2), 1, 2, 10, false, "Fireball", IsCritical: true, IsTick: true),
            new DamageEvent(At(3), 1, 2, 10, false, "Fireball", IsTick: true),
            new DamageEvent(At(4), 1, 2, 50, false),
            new DamageEvent(At(5), 1, 1, 70, true, "Heal"),
        };

        // Ticks add to Total but not to Hits, CritHits, Min or Max. Total 320 = 100 + 200 + 10 +
        // 10, while Hits 2 and Min/Max 100/200 come from the two direct hits. A null skill name is
        // grouped as "(auto attack)".
        var damage = SkillBreakdown.For(events, isHeal: false);

        Assert.Equal(["Fireball", "(auto attack)"], damage.Select(row => row.Skill));
        Assert.Equal((2, 1, 320L, 100L, 200L), (damage[0].Hits, damage[0].CritHits, damage[0].Total, damage[0].Min, damage[0].Max));
        Assert.Equal("Heal", Assert.Single(SkillBreakdown.For(events, isHeal: true)).Skill);
    }

    [Fact]
    public void AbyssPvpSession_CountsPointsAndCarriesDailyCounterDrops()
    {
        var session = new AbyssPvpSession();
        // Every call passes active, local id 1, no damage or kills, time T0 and a predicate that
        // returns true for any id.
        AbyssPvpSnapshot Update(long? points, long? daily) =>
            session.Update(true, points, daily, 1, [], [], T0, _ => true);

        // The first call sets the baseline: 1000 points and 100 on the daily counter.
        Update(1000, 100);
        Assert.Equal(240, Update(1240, 100).PointsGained);
        // Once the daily counter moves it is the source; its drop to 10 keeps the 150 already won.
        Assert.Equal(150, Update(1240, 250).PointsGained);
        Assert.Equal(150, Update(1240, 10).PointsGained);
        // After the drop to 10 the baseline moves to 10, so 60 adds 50 to the 150 already kept:
        // 200.
        Assert.Equal(200, Update(1240, 60).PointsGained);
    }

    [Fact]
    public void AbyssPvpSession_CountsKillsDeathsAndAssistsOnce_AndInactiveResets()
    {
        var session = new AbyssPvpSession();
        var now = DateTime.Now;
        var damage = new[] { new DamageEvent(now, 1, 5, 100, false) };
        // Player 1 damaged 5, so 9 killing 5 counts as an assist; 1 killing 6 is a kill; 7 killing
        // 1 is a death; 1 killing 8, a non-player, is not counted.
        var kills = new[]
        {
            new KillEvent(now, 9, 5, true), new KillEvent(now, 1, 6, true),
            new KillEvent(now, 7, 1, true), new KillEvent(now, 1, 8, false),
        };

        session.Update(true, 0, null, 1, damage, kills, now, _ => true);
        // The same kills are passed again and the totals stay at one each. Repeats are therefore
        // recognised, and the damage given only in the first call still backs the assist.
        var snapshot = session.Update(true, 0, null, 1, [], kills, now, _ => true);

        Assert.Equal((1, 1, 1), (snapshot.Kills, snapshot.Deaths, snapshot.Assists));
        // An inactive update returns the Inactive snapshot, and the next active update starts
        // counting from zero.
        Assert.Equal(AbyssPvpSnapshot.Inactive, session.Update(false, 0, null, 1, [], [], now, _ => true));
        Assert.Equal(0, session.Update(true, 0, null, 1, [], [], now, _ => true).Kills);
    }

    [Fact]
    public void PvpTargetTracker_FollowsTheLatestPlayerHitUntilDeathOrTimeout()
    {
        var tracker = new PvpTargetTracker();
        // Every call uses local id 1, treats ids of 1000 and up as players, and gives summon 100
        // the owner 1.
        int? Update(IReadOnlyList<DamageEvent> damage, IReadOnlyList<KillEvent> deaths, double now) =>
            tracker.Update(1, damage, deaths, id => id >= 1000, id => id == 100 ? 1 : null, At(now));

        // A hit from the local player's summon counts as the player's own.
        Assert.Equal(2000, Update([Hit(0, 100, 2000, 50)], [], 0));
        // The local player's kill on the target does not clear it at once; by 3.6 s it is gone.
        Assert.Equal(2000, Update([], [new KillEvent(At(1), 1, 2000, true)], 1));
        Assert.Null(Update([], [], 3.6));

        Assert.Equal(3000, Update([Hit(10, 1, 3000, 50)], [], 10));
        // With no new hit, the target holds for 12 s after the last hit at 10 s and is dropped by
        // 22.1 s.
        Assert.Equal(3000, Update([], [], 22));
        Assert.Null(Update([], [], 22.1));

        Update([Hit(30, 1, 3000, 50)], [], 30);
        // The local player's own death clears the target even in an update that carries a new hit
        // on it.
        Assert.Null(Update([Hit(31, 1, 3000, 50)], [new KillEvent(At(31), 3000, 1, true)], 31));
    }
}
