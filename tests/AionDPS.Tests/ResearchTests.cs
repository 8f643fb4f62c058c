/*
 * Tests the decoders and stores that turn captured game payloads into content counters, field boss
 * readings and inventory stack totals. Byte payloads are built inline, either as hex strings or
 * with small frame builders, then fed to a decoder's Accept or to its static TryRead/TryDecode
 * method, and the resulting state is checked. The store tests write JSON into a fresh temporary
 * directory and read it back. Two of them hold the file open with FileShare.None to show that a
 * save during a lock leaves the earlier contents in place.
 */
using System.Buffers.Binary;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;

namespace AionDPS.Tests;

public class ResearchTests
{
    /// <summary>
    /// Every timestamp in these tests is an offset from this fixed UTC instant, so no result
    /// depends on the clock when the tests run.
    /// </summary>
    private static readonly DateTime Observed = new(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The spaces are only for reading. Convert.FromHexString throws on an odd digit count or a
    /// non-hex character, so a mistyped payload fails the test at once instead of decoding wrongly.
    /// </summary>
    private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    // Counter entries: flags, 4-byte id, then the fields the flags name (4 = count, 8 = charged count).
    private const string NightmareAttempts5 = "04 04000000 05";
    /// <summary>
    /// Id 0x0F is counter 15. The test below finds it among the server raw counters.
    /// </summary>
    private const string DailyDungeonUsed3 = "04 0F000000 03";
    /// <summary>
    /// Flags 0C set both the count bit (4) and the charged-count bit (8), so 0x64 (100) is read as
    /// the count and 0x32 (50) as the charged count.
    /// </summary>
    private const string Odyle100And50 = "0C 01879303 64 32";

    [Fact]
    public void CounterSnapshotThenChange_UpdateTheTypedCounters()
    {
        var decoder = new ContentCounterDecoder();

        // The data starts with the same two opcode bytes, followed by 03, the number of entries
        // that come next.
        Assert.True(decoder.Accept(0x0B61, Hex($"0B61 03 {NightmareAttempts5} {DailyDungeonUsed3} {Odyle100And50}"), Observed));
        // Change message: lead byte 0, an entry carrying only the charged count (300), a 1-byte trailer.
        Assert.True(decoder.Accept(0x0C61, Hex("0C61 00 08 01879303 AC02 00"), Observed.AddMinutes(1)));

        // Reading the final state: a used count of 3 on counter 15 comes back as 11 entries
        // remaining. Counter 15 lands in ServerRawCounters and counter 4 does not.
        var state = decoder.State;
        Assert.Equal(5, state.NightmareAttemptsRemaining);
        Assert.Equal(11, state.DailyDungeonEntriesRemaining);
        Assert.True(state.ServerRawCounters.ContainsKey(15));
        Assert.False(state.ServerRawCounters.ContainsKey(4));
        // The change leaves the base it did not carry in place.
        Assert.Equal<(int?, int?, int?)>((100, 300, 400), (state.OdyleBase, state.OdyleDynamic, state.OdyleTotal));
    }

    /// <summary>
    /// The lead byte chooses the trailer length: 00 needs exactly one byte and 01 needs exactly
    /// five. Lead 02, a missing or short trailer, a flag outside 4 and 8 (0x10), and an entry cut
    /// off before its count are all refused.
    /// </summary>
    [Theory]
    [InlineData("00 04 04000000 05 00", true)]
    [InlineData("01 04 04000000 05 0000000000", true)]
    [InlineData("02 04 04000000 05 00", false)]
    [InlineData("00 04 04000000 05", false)]
    [InlineData("01 04 04000000 05 00", false)]
    [InlineData("00 10 04000000 05 00", false)]
    [InlineData("00 04 04000000", false)]
    public void CounterChange_NeedsLeadByteEntryAndExactTrailer(string payload, bool expected)
    {
        // On refusal the out value is default, so its Count is null rather than a partial 5.
        Assert.Equal(expected, ContentCounterDecoder.TryReadCounterChange(Hex(payload), out var counter));
        Assert.Equal(expected ? 5u : (uint?)null, counter.Count);
    }

    /// <summary>
    /// The leading byte is the entry count, and the entries must fill the payload exactly. One
    /// extra byte, one missing entry, or flags 01 reject the whole snapshot.
    /// </summary>
    [Theory]
    [InlineData("02 04 04000000 05 04 0F000000 03", true)]
    [InlineData("02 04 04000000 05 04 0F000000 03 FF", false)]
    [InlineData("02 04 04000000 05", false)]
    [InlineData("01 01 03000000 0102030405", false)]
    public void CounterSnapshot_IsAllOrNothing(string payload, bool expected)
    {
        // A refused snapshot yields an empty collection, so no entry decoded before the failure
        // leaks out.
        Assert.Equal(expected, ContentCounterDecoder.TryReadCounterSnapshot(Hex(payload), out var counters));
        Assert.Equal(expected ? 2 : 0, counters.Count);
    }

    [Fact]
    public void ApplyKnownFrom_TakesLiveValuesAndKeepsTheRest()
    {
        // The fifth RecordRawCounter argument is what comes back as the raw counter's Count: 1
        // here and 2 in the live state.
        var display = new ContentCounterState { Kinah = 5, NightmareTickets = 3 };
        display.RecordRawCounter(4, 4, null, null, 1, null, Observed, false);
        var live = new ContentCounterState { Kinah = 7 };
        live.RecordRawCounter(4, 4, null, null, 2, null, Observed.AddMinutes(1), false);

        // Live Kinah 7 replaces 5. NightmareTickets is null in the live state, so the display
        // keeps 3, and raw counter 4 takes the live count 2.
        display.ApplyKnownFrom(live);

        Assert.Equal<(long?, int?)>((7, 3), (display.Kinah, display.NightmareTickets));
        Assert.Equal(2u, display.CharacterRawCounters[4].Count);
    }

    /// <summary>
    /// 2026-12-07 is a Monday and 2026-12-09 a Wednesday. Case 3 runs from one Wednesday 05:00 to
    /// the Tuesday after, which crosses daily 04:00s but not the next Wednesday 04:00. Case 4 ends
    /// at exactly Wednesday 04:00, which counts as crossed for both resets.
    /// </summary>
    [Theory]
    [InlineData("2026-12-07 05:00", "2026-12-07 23:00", false, false)]
    [InlineData("2026-12-07 05:00", "2026-12-08 04:00", true, false)]
    [InlineData("2026-12-02 05:00", "2026-12-08 05:00", true, false)]
    [InlineData("2026-12-08 05:00", "2026-12-09 04:00", true, true)]
    [InlineData("2026-12-09 03:00", "2026-12-09 03:59", false, false)]
    public void Resets_ClearDailyAt4AndWeeklyOnWednesdayAt4LocalTime(
        string savedLocal, string nowLocal, bool dailyCleared, bool weeklyCleared)
    {
        // The saved and current times are wall-clock times in the machine's own zone, turned into
        // UTC, because the resets fall at local 04:00.
        static DateTime Utc(string local) => DateTime.SpecifyKind(DateTime.Parse(local), DateTimeKind.Local).ToUniversalTime();
        var cache = new ContentCounterCache
        {
            SavedAtUtc = Utc(savedLocal),
            State = new ContentCounterState { DailyKinahEarned = 10, ArenaSoloWins = 2, Kinah = 99 },
        };

        ContentCounterStore.InvalidateCountersAcrossResets(cache, Utc(nowLocal));

        Assert.Equal(dailyCleared, cache.State.DailyKinahEarned is null);
        Assert.Equal(weeklyCleared, cache.State.ArenaSoloWins is null);
        // Kinah belongs to neither reset and survives every case.
        Assert.Equal(99, cache.State.Kinah);
    }

    [Fact]
    public void ContentCounterStore_LoadsOnlyLiveSnapshots_WithoutAbyssActivity()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(directory.FullName, "counters.json");
            // AbyssActive is set so the test can show that it does not survive a save and load.
            var state = new ContentCounterState { Kinah = 42, AbyssActive = true };

            // Saving without a fourth argument marks a live snapshot, and Load five minutes later
            // returns it.
            ContentCounterStore.Save(path, state, Observed);
            var loaded = ContentCounterStore.Load(path, Observed.AddMinutes(5));
            // Saving again over the same path with "replay" as the source makes the next Load
            // return null.
            ContentCounterStore.Save(path, state, Observed, "replay");

            Assert.Equal(42, loaded?.State.Kinah);
            Assert.Null(loaded?.State.AbyssActive);
            Assert.Null(ContentCounterStore.Load(path, Observed.AddMinutes(5)));
        }
        finally
        {
            directory.Delete(true);
        }
    }

    [Fact]
    public void CharacterChecklistStore_KeepsTheFileWhileItIsLocked()
    {
        // Unlike the other store tests, the temporary directory is removed at the end without a
        // finally, so a failed assertion leaves it behind.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "character-checklists.json");
        var hero = new Aion2CharacterInfo(1, "Hero", 1, 45, [], Observed, false, ServerId: 3);
        CharacterChecklistStore.Upsert(path, hero, new ContentCounterState(), Observed);

        // The exclusive handle makes the second Upsert unable to write. The assertion shows the
        // file still holds the first character's name, "Hero".
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            CharacterChecklistStore.Upsert(path, hero with { Name = "Ana" }, new ContentCounterState(), Observed);

        Assert.Equal(["Hero"], CharacterChecklistStore.LoadAll(path).Select(item => item.Name));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    /// <summary>
    /// Builds a frame: bytes 01 91 00 00, the map id as four bytes in the machine's byte order, one
    /// count byte, then the entries as given.
    /// </summary>
    private static byte[] FieldBossFrame(uint mapId, params byte[][] entries)
    {
        var frame = new List<byte> { 0x01, 0x91, 0, 0 };
        frame.AddRange(BitConverter.GetBytes(mapId));
        frame.Add((byte)entries.Length);
        foreach (var entry in entries)
            frame.AddRange(entry);
        return [.. frame];
    }

    /// <summary>
    /// Defeated-boss entries carry this time. The assertion on the dead reading shows it passed
    /// through unchanged.
    /// </summary>
    private static readonly long SpawnMs = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    // Boss 2000 (varint D0 0F) defeated, with one padding byte before its time; boss 3000
    // (varint B8 17) alive at (1, 2, 3) with no time.
    private static byte[] DeadBoss() => [0x00, 0xD0, 0x0F, 0x00, .. BitConverter.GetBytes(SpawnMs)];

    /// <summary>
    /// The eight trailing zero bytes are the entry's empty time. The first test shows the decoder
    /// then uses the observation time.
    /// </summary>
    private static byte[] AliveBoss() =>
        [0x01, 0xB8, 0x17, .. BitConverter.GetBytes(1f), .. BitConverter.GetBytes(2f), .. BitConverter.GetBytes(3f), .. new byte[8]];

    [Fact]
    public void FieldBossDecoder_ReadsEntriesAndKeepsTheFirstAliveTime()
    {
        var decoder = new FieldBossDecoder();

        // The second frame for map 1401 carries only the alive boss. Map 0 is refused and leaves
        // the snapshots unchanged.
        Assert.True(decoder.Accept(FieldBossDecoder.Opcode, FieldBossFrame(1401, DeadBoss(), AliveBoss()), Observed));
        Assert.True(decoder.Accept(FieldBossDecoder.Opcode, FieldBossFrame(1401, AliveBoss()), Observed.AddMinutes(3)));
        Assert.False(decoder.Accept(FieldBossDecoder.Opcode, FieldBossFrame(0, AliveBoss()), Observed));

        // There is one snapshot for map 1401, holding only boss 3000 from the later frame, yet its
        // time is the first Observed instant rather than three minutes later.
        var latest = decoder.Snapshots.Single();
        Assert.Equal(3000u, latest.Entries.Single().Id);
        Assert.Equal(new DateTimeOffset(Observed).ToUnixTimeMilliseconds(), latest.Entries.Single().TimeMilliseconds);
        // A defeated entry decodes with no position and with the time from its own bytes.
        Assert.True(FieldBossDecoder.TryDecode(FieldBossFrame(1401, DeadBoss()), out _, out var dead));
        Assert.Equal(new FieldBossReading(2000, false, null, null, null, SpawnMs), dead.Single());
    }

    [Fact]
    public void FieldBossStore_SavesPerServerAndMergesAliveRuns()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(directory.FullName, "bosses.json");
            // Each snapshot holds a single alive boss 3000 on map 1401, differing only in
            // observation time and entry time.
            FieldBossSnapshot Snapshot(DateTime at, long time) =>
                new(1401, at, [new FieldBossReading(3000, true, 1, 2, 3, time)]);

            FieldBossStore.Save(path, 7, [Snapshot(Observed, 100)]);
            FieldBossStore.Save(path, 7, [Snapshot(Observed.AddMinutes(1), 250)]);

            // Both saves were for server 7 and merged into one snapshot. It carries the later
            // observation time but keeps the earlier entry time, 100.
            var loaded = Assert.Single(FieldBossStore.Load(path, 7));
            Assert.Equal(Observed.AddMinutes(1), loaded.ObservedAtUtc);
            Assert.Equal(100, loaded.Entries.Single().TimeMilliseconds);
            // Data saved for one server id is not returned for another.
            Assert.Empty(FieldBossStore.Load(path, 8));

            // While another process holds the file, a save leaves it as it is.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                FieldBossStore.Save(path, 8, [Snapshot(Observed, 100)]);
            Assert.Single(FieldBossStore.Load(path, 7));
        }
        finally
        {
            directory.Delete(true);
        }
    }

    // One inventory entry: a 22-byte head (change, flag, slot, reserved bytes, item id, total)
    // and a 15-byte tail that no head can match.
    private static byte[] Item(uint itemId, ulong total, int change = 1, uint slot = 1)
    {
        // Bytes 22 to 36 are the 0xFF tail. Byte 1 (flag) and bytes 6 to 9 (reserved) stay zero.
        var entry = new byte[37];
        Array.Fill(entry, (byte)0xFF, 22, 15);
        entry[0] = (byte)change;
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(2), slot);
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(10), itemId);
        BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(14), total);
        return entry;
    }

    /// <summary>
    /// The data is 1B 56, one entry-count byte, and then the entries back to back.
    /// </summary>
    private static Aion2ObservedFrame InventoryFrame(DateTime at, params byte[][] entries) =>
        new(at, InventoryStackTracker.ItemChangeOpcode, default,
            [0x1B, 0x56, (byte)entries.Length, .. entries.SelectMany(entry => entry)], false);

    private const uint StoneA = 532760001, StoneB = 562760001;

    [Fact]
    public void InventoryStacks_SumTrackedItems_AndABurstZeroesTheMissingOnes()
    {
        // Only these two item ids count toward the total.
        var tracker = new InventoryStackTracker([StoneA, StoneB]);

        // 5 + 3 = 8. Item 100,000,000 is read but not tracked, so it adds nothing, and the frame
        // is still accepted.
        Assert.True(tracker.Accept(InventoryFrame(Observed, Item(StoneA, 5), Item(StoneB, 3), Item(100_000_000, 9))));
        Assert.Equal(new InventoryStackSnapshot(true, 8), tracker.Snapshot(Observed));

        // Ten or more entries open a full inventory burst, in which StoneB is absent.
        var burst = Enumerable.Range(0, 9).Select(index => Item(100_000_001 + (uint)index, 1)).Append(Item(StoneA, 4)).ToArray();
        tracker.Accept(InventoryFrame(Observed.AddSeconds(10), burst));
        // Half a second after the burst, StoneB's old 3 still counts: 4 + 3 = 7. A second after,
        // StoneB, missing from the burst, counts as zero, so the total is 4.
        Assert.Equal(7, tracker.Snapshot(Observed.AddSeconds(10.5)).Total);
        Assert.Equal(4, tracker.Snapshot(Observed.AddSeconds(11)).Total);
    }

    /// <summary>
    /// Change 2 is accepted only with a total of 0. Change 3, slot 0, a slot of 1 &lt;&lt; 24, item
    /// id 99,999,999 (100,000,000 passes in the test above) and a total of 1 &lt;&lt; 40 each
    /// refuse the entry.
    /// </summary>
    [Theory]
    [InlineData(2, 1u, StoneA, 0ul, true)]
    [InlineData(2, 1u, StoneA, 5ul, false)]
    [InlineData(3, 1u, StoneA, 5ul, false)]
    [InlineData(0, 0u, StoneA, 5ul, false)]
    [InlineData(0, 1u << 24, StoneA, 5ul, false)]
    [InlineData(0, 1u, 99_999_999u, 5ul, false)]
    [InlineData(0, 1u, StoneA, 1ul << 40, false)]
    public void InventoryEntries_CheckChangeSlotItemAndTotal(int change, uint slot, uint itemId, ulong total, bool expected)
    {
        var frame = InventoryFrame(Observed, Item(itemId, total, change, slot));
        Assert.Equal(expected, InventoryStackTracker.TryReadEntries(frame.Data, out _));
    }
}
