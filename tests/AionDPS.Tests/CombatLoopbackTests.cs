/*
 * Runs a full capture on the loopback interface: a packet combat source listens on "lo" while
 * StandIn.SendAsync is given the lines of fight.txt, and Poll is called until a kill appears. The
 * decoded hits, kill, avoid, consumable, names, HP and party are then checked. A second source
 * built on the same store file shows that the local character and its gear were written to disk
 * and read back.
 */
using System.Collections.Concurrent;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using StandIn = GameStandIn.Program;

namespace AionDPS.Tests;

/// <summary>Shares a collection with the other loopback capture, which would see this one's flow.</summary>
[Collection("Loopback capture")]
public sealed class CombatLoopbackTests
{
    [Fact]
    public async Task TheStandInsFightComesOutOfPollAndTheCharacterIsStored()
    {
        // Each run gets its own temporary folder so the character store starts empty; the finally
        // block removes it even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var protocol = Aion2Protocol.Load();
            var store = Path.Combine(folder.FullName, "character.json");
            var learned = new ConcurrentQueue<string>();
            var batches = new List<CombatBatch>();
            Aion2EntityDirectory entities;
            using (var source = new Aion2PacketCombatSource(protocol, "lo", null, store, null))
            {
                // Subscribing before Start lets names learned once capture runs reach the queue.
                source.LocalNameLearned += learned.Enqueue;
                source.Start();
                await StandIn.SendAsync(File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "fight.txt")));
                // All is true on an empty list, so the loop always polls at least once; it stops
                // at the first batch holding a kill or after 10 s of 100 ms waits.
                for (var waited = 0; batches.All(batch => batch.Kills.Count == 0) && waited < 10_000; waited += 100)
                {
                    await Task.Delay(100);
                    batches.Add(source.Poll());
                }
                // The directory is kept so its state can be checked after the source is disposed.
                entities = (Aion2EntityDirectory)source.Entities;
            }

            Assert.Equal([(7, 900, 5400L, false, DamageModifiers.Back), (7, 900, 600L, false, DamageModifiers.None),
                    (8, 7, 1200L, true, DamageModifiers.None), (8, 900, 4000L, false, DamageModifiers.None)],
                batches.SelectMany(batch => batch.Damage).Select(hit =>
                    (hit.SourceObjectId, hit.TargetObjectId, hit.Amount, hit.IsHeal, hit.Modifiers)));
            var kill = Assert.Single(batches.SelectMany(batch => batch.Kills));
            Assert.Equal((8, 900, false), (kill.KillerObjectId, kill.VictimObjectId, kill.VictimIsPlayer));
            Assert.Single(batches.SelectMany(batch => batch.Avoids));
            Assert.True(Assert.Single(batches.SelectMany(batch => batch.Consumables)).IsResurrectionSpiritstone);
            Assert.Equal(("Ana", "Bia", 7), (entities.NameFor(7), entities.NameFor(8), entities.LocalPlayerId));
            Assert.Equal(0, entities.HitPoints.Latest(900)!.Value.Hp);
            Assert.Equal(["Bia"], entities.PartyNames);
            // Assert.All passes on an empty queue, so this checks only that no name other than Ana
            // was reported.
            Assert.All(learned, name => Assert.Equal("Ana", name));

            // This source gets no interface and is never started, and its Restored flag is
            // asserted true. Its character must therefore come from the store file the first
            // source wrote. Using var disposes it at the end of the try block, before the folder
            // is deleted.
            using var restarted = new Aion2PacketCombatSource(protocol, null, null, store, null);
            var restored = ((Aion2EntityDirectory)restarted.Entities).LocalCharacter!;
            Assert.Equal(("Ana", 1001, true), (restored.Name, restored.ServerId, restored.Restored));
            Assert.Equal(2, ((Aion2EntityDirectory)restarted.Entities).LocalEquipment.Count);
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
