/*
 * Tests the fight history pipeline end to end. A FightRecorder cuts a hand-built event list into
 * fights and writes them to a FightStore file inside a temporary folder. The test then checks the
 * store's query, load, delete and prune calls against those rows. The static FightContext answers
 * every question the recorder asks about an id through lambdas over the People table, so the
 * expected names, classes, factions and kinds all trace back to it.
 */
using AionDPS.Combat;
using AionDPS.History;

namespace AionDPS.Tests;

public sealed class HistoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty folder, and
    /// Dispose removes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("history-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Players 1 (self), 2 (ally healer) and 3 (enemy); 100 is a boss.
    private static readonly Dictionary<int, (string Name, string Class)> People = new()
    {
        [1] = ("Eu", "Gladiador"), [2] = ("Aliada", "Clérigo"), [3] = ("Inimigo", "Mago"), [100] = ("Chefe Teste", ""),
    };

    /// <summary>
    /// People supplies the names and classes, with null for unknown ids. Id 3 alone gets the other
    /// faction. Id 100 is the only id the boss-style predicates accept, and that keeps the boss
    /// fight separate from the player-versus-player fight.
    /// </summary>
    private static readonly FightContext Context = new(
        id => People.TryGetValue(id, out var p) ? p.Name : null,
        id => People.TryGetValue(id, out var p) ? p.Class : null,
        id => id == 3 ? "Asmodiano" : "Elyos",
        id => id is 1 or 2 or 3,
        id => id == 1,
        id => id == 3,
        _ => false,
        id => id == 100,
        (_, _) => false,
        (id, _, _) => id == 100,
        _ => "Templo",
        _ => "raid",
        "Aion2",
        "Servidor",
        PvpKind: "duel");

    [Fact]
    public void RecorderCutsStoresAndTheStoreListsSearchesLoadsDeletesAndPrunes()
    {
        var now = DateTime.Now;
        var boss = now.AddHours(-1);
        var duel = now.AddDays(-3);
        // Three days old: 1 hits 3 for 500 and 700, and 3 hits 1 for 300, so the duel's total of
        // 1500 counts both directions.
        var events = new List<DamageEvent>
        {
            new(duel, 1, 3, 500, false), new(duel.AddSeconds(2), 3, 1, 300, false), new(duel.AddSeconds(4), 1, 3, 700, false),
        };
        // Eleven hits at 0, 2, … 20 s of 1000 each give the 11000 total and put the last hit, and
        // so EndedAt, at boss + 20 s.
        for (var s = 0; s <= 20; s += 2)
            events.Add(new DamageEvent(boss.AddSeconds(s), 1, 100, 1000, false, "Golpe"));
        events.Add(new DamageEvent(boss.AddSeconds(5), 2, 1, 400, true, "Cura"));
        events.Add(new DamageEvent(boss.AddSeconds(6), 100, 1, 250, false));

        using var store = new FightStore(Path.Combine(_dir, "history.db"));
        var recorder = new FightRecorder(store);
        // Both fights ended long before now, so the first Tick stores two. The second Tick sees
        // the same list and stores none, because the recorder remembers what it already saved.
        Assert.Equal(2, recorder.Tick(events, now, Context));
        Assert.Equal(0, recorder.Tick(events, now, Context));

        var listed = store.Query();
        // The list comes newest first: the boss fight from an hour ago precedes the duel from
        // three days ago.
        Assert.Equal(["Chefe Teste", "Inimigo"], listed.Select(f => f.TargetName));
        Assert.Equal("Chefe Teste", Assert.Single(store.Query("chefe")).TargetName);
        // A search term containing a quote matches nothing and does not throw.
        Assert.Empty(store.Query("O'Brien"));
        Assert.Single(store.Query(limit: 1));

        var loaded = store.Load(listed[0].Id)!;
        // Record equality compares the class lists by reference, so the listed list is copied in
        // before the summaries are compared.
        Assert.Equal(listed[0], loaded.Summary with { PlayerClasses = listed[0].PlayerClasses });
        Assert.Equal(("pve", "kill", "Eu", 11000L, boss.AddSeconds(20)),
            (loaded.Summary.Kind, loaded.Summary.Outcome, loaded.Summary.SelfName, loaded.Summary.TotalDamage, loaded.Summary.EndedAt));
        Assert.Equal(["Gladiador", "Clérigo"], loaded.Summary.PlayerClasses);
        // Only the boss window is loaded, sorted by time: the eleven hits, the heal and the boss's
        // hit on 1. The duel is left out.
        Assert.Equal(events.Where(e => e.Timestamp >= boss).OrderBy(e => e.Timestamp), loaded.Events);
        // Using the expected values: 550 is 11000 damage over the 20 s from the first hit to the
        // last, 400 is the ally's heal and 250 is the boss's hit on self.
        Assert.Equal(
            [new FightParticipant("Eu", "Gladiador", "Elyos", true, false, 11000, 550, 0, 250),
             new FightParticipant("Aliada", "Clérigo", "Elyos", false, false, 0, 0, 400, 0)],
            loaded.Participants);
        Assert.Equal("Chefe Teste", loaded.Names[100]);
        var pvp = store.Load(listed[1].Id)!;
        Assert.Equal(("pvp", "duel", 1500L), (pvp.Summary.Kind, pvp.Summary.PvpKind, pvp.Summary.TotalDamage));

        Assert.True(store.Delete(listed[1].Id));
        // Deleting an id that is already gone returns false instead of throwing.
        Assert.False(store.Delete(listed[1].Id));
        Assert.Null(store.Load(listed[1].Id));

        // After Reset the recorder forgets what it stored, so the same events add both fights
        // again next to the remaining one: 1 + 2 = 3.
        recorder.Reset();
        recorder.Tick(events, now, Context);
        Assert.Equal(3, store.Query().Count);
        // The one-day retention drops the three-day-old duel. A cap of zero removes nothing here.
        store.Prune(retentionDays: 1, maxFights: 0);
        Assert.Equal(["Chefe Teste", "Chefe Teste"], store.Query().Select(f => f.TargetName));
        // With zero days nothing goes by age, and the cap of one keeps a single fight.
        store.Prune(retentionDays: 0, maxFights: 1);
        Assert.Single(store.Query());

        // A target hit again a minute after its last hit is one fight, stored once it is over.
        using var respawnStore = new FightStore(Path.Combine(_dir, "respawn.db"));
        var respawn = new FightRecorder(respawnStore);
        var pull = now.AddMinutes(-10);
        var hits = new List<DamageEvent> { new(pull, 1, 100, 1000, false), new(pull.AddSeconds(12), 1, 100, 1000, false) };
        // 30 s after the last hit the fight is still open, so nothing is stored yet.
        Assert.Equal(0, respawn.Tick(hits, pull.AddSeconds(42), Context));
        hits.Add(new DamageEvent(pull.AddSeconds(72), 1, 100, 1000, false));
        // The hit 60 s after the previous one joins the same fight, giving 3 × 1000.
        Assert.Equal(1, respawn.Tick(hits, pull.AddSeconds(200), Context));
        Assert.Equal(3000, Assert.Single(respawnStore.Query()).TotalDamage);
    }
}
