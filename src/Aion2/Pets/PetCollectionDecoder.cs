/*
 * Turns raw observed frames into snapshots of the local player's pet collection. Accept routes
 * each frame by opcode to a static TryDecode parser: a full collection frame replaces State
 * outright, while active pet, insight preset, insight lock and soul gain frames patch a clone of
 * State that then becomes the new State. Each parser checks fixed header bytes, lengths and value
 * ranges, and rejects the whole frame on the first mismatch. Pet ids must exist in PetCatalog.
 * Little-endian integers and a short variable-length count are read through small helpers that
 * advance a shared offset.
 */
using System.Buffers.Binary;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2.Pets;

/// <summary>
/// Decodes observed pet collection, active pet, insight and soul gain packets
/// without invoking the analyzer's packet dispatcher.
/// </summary>
public sealed class PetCollectionDecoder
{
    /// <summary>
    /// Opcodes that Accept dispatches on. CollectionOpcode is also compared against the second
    /// header byte in several parsers.
    /// </summary>
    public const int CollectionOpcode = 0x0090;
    public const int SoulGainOpcode = 0x00000d90;

    /// <summary>Most recent soul gain deltas, cleared whenever the next frame is processed.</summary>
    public IReadOnlyList<PetSoulGain> LastSoulGains { get; private set; } = [];
    public const int ActivePetOpcode = 0x00000b90;
    public const int InsightPresetOpcode = 0x000090e2;
    public const int InsightLockOpcode = 0x00001a90;

    /// <summary>
    /// Static, so it holds the message from the most recent TryDecodeInsightSnapshot call made by
    /// any caller, and stays null after a successful call.
    /// </summary>
    public static string? LastInsightDecodeError { get; private set; }

    /// <summary>
    /// The decoder keeps a Clone() of any supplied state rather than the passed object; with no
    /// state it starts from a new empty one.
    /// </summary>
    public PetCollectionDecoder(PetCollectionState? initialState = null)
    {
        State = initialState?.Clone() ?? new PetCollectionState();
    }

    public PetCollectionState State { get; private set; }

    /// <summary>
    /// Returns true only when State was replaced. The checks run in order: full collection, active
    /// pet, insight preset, insight lock, soul gain. A frame whose opcode matches but whose parser
    /// rejects it falls through the remaining checks and ends with false. With the default
    /// localPlayerId of -1, active pet frames are never applied.
    /// </summary>
    public bool Accept(Aion2ObservedFrame frame, int localPlayerId = -1)
    {
        // Cleared first so that LastSoulGains only describes the frame being processed now.
        LastSoulGains = [];
        if (frame.Opcode == CollectionOpcode &&
            TryDecode(frame.Data, frame.Timestamp.ToUniversalTime(), out var decoded) &&
            decoded is not null)
        {
            State = decoded;
            return true;
        }
        if (frame.Opcode == ActivePetOpcode &&
            TryDecodeActivePet(frame.Data, out var actorId, out var activePetId) &&
            localPlayerId >= 0 && actorId == localPlayerId)
        {
            // A clone is patched and swapped in rather than editing the current State object in
            // place; the same pattern repeats for each incremental frame below.
            var state = State.Clone();
            state.ActivePetId = activePetId;
            state.ObservedAtUtc = frame.Timestamp.ToUniversalTime();
            State = state;
            return true;
        }
        if (frame.Opcode == InsightPresetOpcode && TryDecodeInsightPreset(frame.Data, out var preset))
        {
            var state = State.Clone();
            state.ActiveInsightPreset = preset;
            state.ObservedAtUtc = frame.Timestamp.ToUniversalTime();
            State = state;
            return true;
        }
        if (frame.Opcode == InsightLockOpcode && TryDecodeInsightLock(frame.Data, out var insightLock) && insightLock is not null)
        {
            var state = State.Clone();
            // Locks are keyed by a "group:preset:slot" string, so group 2, preset 1, slot 5
            // becomes "2:1:5", and a later frame for the same key overwrites the value.
            state.InsightLocks[InsightLockKey(insightLock.Group, insightLock.Preset, insightLock.Slot)] = insightLock.Locked;
            state.ObservedAtUtc = frame.Timestamp.ToUniversalTime();
            State = state;
            return true;
        }
        if (frame.Opcode != SoulGainOpcode || !TryDecodeSoulGains(frame.Data, out var gains)) return false;

        var next = State.Clone();
        foreach (var gain in gains)
        {
            // Gains for pets absent from the current collection are skipped, yet they are still
            // reported in LastSoulGains.
            if (next.Pets.TryGetValue(gain.PetId, out var progress))
            {
                // checked turns an Int32 overflow into an OverflowException that leaves Accept
                // instead of wrapping to a negative total; State is then not replaced.
                progress.Souls = checked(progress.Souls + gain.Souls);
                progress.Recalculate();
            }
        }
        next.ObservedAtUtc = frame.Timestamp.ToUniversalTime();
        State = next;
        LastSoulGains = gains;
        return true;
    }

    /// <summary>
    /// Needs exactly 10 bytes: the header bytes 0x0b and then the CollectionOpcode byte, a
    /// little-endian actor id at offset 2 and a pet id at offset 6. It succeeds only for a positive
    /// actor id and a pet in the catalog, but the out values are already filled when those last
    /// checks fail.
    /// </summary>
    public static bool TryDecodeActivePet(ReadOnlySpan<byte> frame, out int actorId, out int petId)
    {
        actorId = 0;
        petId = 0;
        if (frame.Length != 10 || frame[0] != 0x0b || frame[1] != CollectionOpcode) return false;
        actorId = BinaryPrimitives.ReadInt32LittleEndian(frame[2..]);
        petId = BinaryPrimitives.ReadInt32LittleEndian(frame[6..]);
        return actorId > 0 && PetCatalog.All.ContainsKey(petId);
    }

    /// <summary>
    /// Needs exactly 8 bytes, all fixed except byte 5, which is the preset and must be 1 to 3.
    /// </summary>
    public static bool TryDecodeInsightPreset(ReadOnlySpan<byte> frame, out int preset)
    {
        preset = 0;
        if (frame.Length != 8 || frame[0] != 0x90 || frame[1] != 0xe2 ||
            frame[2] != 0 || frame[3] != 0 || frame[4] != 6 ||
            frame[5] is < 1 or > 3 || frame[6] != 0 || frame[7] != 0)
            return false;
        preset = frame[5];
        return true;
    }

    /// <summary>
    /// Needs exactly 8 bytes: four fixed header bytes, then group (0 to 15), preset (1 to 3), slot
    /// (0 to 15) and a lock flag that must be 0 or 1.
    /// </summary>
    public static bool TryDecodeInsightLock(
        ReadOnlySpan<byte> frame,
        out PetInsightLock? insightLock)
    {
        insightLock = null;
        if (frame.Length != 8 ||
            frame[0] != 0x1a ||
            frame[1] != CollectionOpcode ||
            frame[2] != 0 ||
            frame[3] != 0 ||
            frame[4] > 15 ||
            frame[5] is < 1 or > 3 ||
            frame[6] > 15 ||
            frame[7] > 1)
            return false;

        insightLock = new PetInsightLock(
            frame[4],
            frame[5],
            frame[6],
            frame[7] == 1);
        return true;
    }

    public static string InsightLockKey(int group, int preset, int slot)
        => $"{group}:{preset}:{slot}";

    /// <summary>
    /// Layout: two header bytes, a variable-length count of 1 to 64, then exactly count 8-byte
    /// records, each a pet id and a soul amount. The minimum of 11 bytes is one record with a
    /// one-byte count. Example: count 2 needs exactly 16 bytes after the count, so 19 bytes in
    /// total. Any invalid record rejects the whole frame.
    /// </summary>
    public static bool TryDecodeSoulGains(ReadOnlySpan<byte> frame, out PetSoulGain[] gains)
    {
        gains = [];
        if (frame.Length < 11 || frame[0] != 0x0d || frame[1] != CollectionOpcode) return false;
        var offset = 2;
        if (!TryReadCount(frame, ref offset, out var count) || count is < 1 or > 64) return false;
        if (frame.Length - offset != count * 8) return false;
        var results = new List<PetSoulGain>(count);
        for (var index = 0; index < count; index++)
        {
            var petId = BinaryPrimitives.ReadInt32LittleEndian(frame[offset..]);
            var souls = BinaryPrimitives.ReadInt32LittleEndian(frame[(offset + 4)..]);
            offset += 8;
            if (!ValidPetId(petId) || !PetCatalog.All.ContainsKey(petId) || souls is < 1 or > 1_000_000)
                return false;
            results.Add(new PetSoulGain(petId, souls));
        }
        gains = results.ToArray();
        return true;
    }

    /// <summary>
    /// Layout: header bytes 0x00 and the CollectionOpcode byte, an Int32 active pet id (0 for
    /// none), an owned count with 12-byte records of pet id, repeated pet id and level, a soul
    /// count with 8-byte records of pet id and souls, then an optional insight block. The 8-byte
    /// minimum covers the header, the active id and two one-byte counts.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> frame,
        DateTime observedAtUtc,
        out PetCollectionState? state)
    {
        state = null;
        if (frame.Length < 8 || frame[0] != 0x00 || frame[1] != CollectionOpcode) return false;

        var offset = 2;
        var active = BinaryPrimitives.ReadInt32LittleEndian(frame[offset..]);
        offset += 4;
        // Each count is capped at 512 and checked against the bytes left before any record is
        // read, which keeps the fixed-offset reads below in bounds. Example: ownedCount 3 needs at
        // least 36 remaining bytes.
        if (active < 0 || (active != 0 && !PetCatalog.All.ContainsKey(active)) ||
            !TryReadCount(frame, ref offset, out var ownedCount) ||
            ownedCount > 512 || frame.Length - offset < ownedCount * 12)
        {
            return false;
        }

        // Capacity is at least 16, since soul records may add pets that are not in the owned list.
        var pets = new Dictionary<int, PetProgressState>(Math.Max(ownedCount, 16));
        for (var index = 0; index < ownedCount; index++)
        {
            var petId = BinaryPrimitives.ReadInt32LittleEndian(frame[offset..]);
            var progressId = BinaryPrimitives.ReadInt32LittleEndian(frame[(offset + 4)..]);
            var level = BinaryPrimitives.ReadInt32LittleEndian(frame[(offset + 8)..]);
            offset += 12;
            // The second Int32 must repeat the pet id, the level must be 1 to 3, and a duplicate
            // pet rejects the frame.
            if (!ValidPetId(petId) || !PetCatalog.All.ContainsKey(petId) || progressId != petId ||
                level is < 1 or > 3 || pets.ContainsKey(petId))
            {
                return false;
            }
            pets[petId] = new PetProgressState { Level = level };
        }
        // A nonzero active pet must be one of the owned pets read above.
        if (active != 0 && !pets.ContainsKey(active)) return false;
        if (!TryReadCount(frame, ref offset, out var soulCount) ||
            soulCount > 512 || frame.Length - offset < soulCount * 8)
        {
            return false;
        }
        for (var index = 0; index < soulCount; index++)
        {
            var petId = BinaryPrimitives.ReadInt32LittleEndian(frame[offset..]);
            var souls = BinaryPrimitives.ReadInt32LittleEndian(frame[(offset + 4)..]);
            offset += 8;
            if (!ValidPetId(petId) || !PetCatalog.All.ContainsKey(petId) ||
                souls is < 0 or > 1_000_000)
            {
                return false;
            }
            // Souls for a pet that is not in the owned list create an entry whose Level stays at
            // the PetProgressState default.
            if (!pets.TryGetValue(petId, out var progress))
            {
                progress = new PetProgressState();
                pets[petId] = progress;
            }
            progress.Souls = souls;
        }
        // Recalculate runs once per pet after both sections are read, so it sees the final level
        // and soul values.
        foreach (var progress in pets.Values) progress.Recalculate();

        // The insight block is optional: its result is ignored, and a missing or malformed block
        // leaves empty resources and groups while the collection itself still decodes.
        TryDecodeInsightSnapshot(frame, offset, out var insightResources, out var insightGroups);

        state = new PetCollectionState
        {
            ActivePetId = active,
            ObservedAtUtc = observedAtUtc,
            Pets = pets,
            InsightResources = insightResources,
            InsightGroups = insightGroups
        };
        return true;
    }

    /// <summary>
    /// Decodes the insight block that follows the soul section. When the block
    /// is absent or malformed, the returned collections are empty.
    /// </summary>
    public static bool TryDecodeInsightSnapshot(
        ReadOnlySpan<byte> frame,
        int offset,
        out Dictionary<int, int> resources,
        out List<PetInsightGroupState> groups)
    {
        // Layout: a resource count byte (1 to 16), resources as an id byte and an Int32 amount, a
        // zero trailer byte, and a group count byte (1 to 16). Each group has an id, the id
        // repeated, level, experience, an uninterpreted Int32 and a preset count. Each preset has
        // an id (1 to 3) and a slot count (0 to 32). Each slot has an id, tier, a UInt16 stat id,
        // an Int32 value, UInt32 flags and an optional 0xaa byte.
        resources = new Dictionary<int, int>();
        groups = [];
        var originalOffset = offset;
        // Reset on every call; each failure path stores a message naming the failing part and the
        // offset reached so far.
        LastInsightDecodeError = null;
        if (!TryReadByte(frame, ref offset, out var resourceCount) ||
            resourceCount is < 1 or > 16)
        {
            LastInsightDecodeError = $"resource count at 0x{offset:X}";
            return false;
        }
        for (var index = 0; index < resourceCount; index++)
        {
            // A repeated resource id fails TryAdd and rejects the whole block, like an
            // out-of-range id or amount.
            if (!TryReadByte(frame, ref offset, out var id) ||
                !TryReadInt32(frame, ref offset, out var amount) ||
                id is < 1 or > 32 ||
                amount is < 0 or > 1_000_000_000 ||
                !resources.TryAdd(id, amount))
            {
                resources = new Dictionary<int, int>();
                LastInsightDecodeError = $"resource {index} at 0x{offset:X}";
                return false;
            }
        }
        if (!TryReadByte(frame, ref offset, out var resourceTrailer) ||
            resourceTrailer != 0)
        {
            resources = new Dictionary<int, int>();
            LastInsightDecodeError = $"resource trailer at 0x{offset:X}";
            return false;
        }
        if (!TryReadByte(frame, ref offset, out var groupCount) ||
            groupCount is < 1 or > 16)
        {
            resources = new Dictionary<int, int>();
            LastInsightDecodeError = $"group count at 0x{offset:X}";
            return false;
        }
        var results = new List<PetInsightGroupState>(groupCount);
        var groupIds = new HashSet<int>();
        for (var groupIndex = 0; groupIndex < groupCount; groupIndex++)
        {
            // Both id bytes must match, and each group id may appear only once. The fifth field is
            // kept as UnknownValue without a range check.
            if (!TryReadByte(frame, ref offset, out var id) ||
                !TryReadByte(frame, ref offset, out var storedId) ||
                !TryReadInt32(frame, ref offset, out var level) ||
                !TryReadInt32(frame, ref offset, out var experience) ||
                !TryReadInt32(frame, ref offset, out var unknown) ||
                !TryReadByte(frame, ref offset, out var presetCount) ||
                id is < 1 or > 32 ||
                storedId != id ||
                level is < 0 or > 100 ||
                experience is < 0 or > 1_000_000_000 ||
                presetCount is < 1 or > 3 ||
                !groupIds.Add(id))
            {
                resources = new Dictionary<int, int>();
                groups = [];
                LastInsightDecodeError = $"group {groupIndex} header at 0x{offset:X}";
                return false;
            }
            var group = new PetInsightGroupState
            {
                Group = id,
                Level = level,
                Experience = experience,
                UnknownValue = unknown
            };
            var presetIds = new HashSet<int>();
            for (var presetIndex = 0; presetIndex < presetCount; presetIndex++)
            {
                // Preset ids must be unique within a group, and a slot count of zero gives a
                // preset with no slots.
                if (!TryReadByte(frame, ref offset, out var presetId) ||
                    !TryReadByte(frame, ref offset, out var slotCount) ||
                    presetId is < 1 or > 3 ||
                    slotCount is < 0 or > 32 ||
                    !presetIds.Add(presetId))
                {
                    resources = new Dictionary<int, int>();
                    groups = [];
                    LastInsightDecodeError = $"group {id} preset {presetIndex} header at 0x{offset:X}";
                    return false;
                }
                var preset = new PetInsightPresetState { Preset = presetId };
                var slotIndexes = new HashSet<int>();
                for (var slotIndex = 0; slotIndex < slotCount; slotIndex++)
                {
                    if (!TryReadByte(frame, ref offset, out var slotId) ||
                        !TryReadByte(frame, ref offset, out var tier) ||
                        !TryReadUInt16(frame, ref offset, out var statId) ||
                        !TryReadInt32(frame, ref offset, out var value) ||
                        !TryReadUInt32(frame, ref offset, out var flags) ||
                        slotId is < 0 or > 64 ||
                        tier is < 0 or > 16 ||
                        statId is < 0 or > 10_000 ||
                        value is < 0 or > 1_000_000_000 ||
                        !slotIndexes.Add(slotId))
                    {
                        resources = new Dictionary<int, int>();
                        groups = [];
                        LastInsightDecodeError = $"group {id} preset {presetId} slot {slotIndex} at 0x{offset:X}";
                        return false;
                    }
                    // The 0xaa byte after a slot is optional: it is consumed and recorded only
                    // when present, so a slot record takes 12 or 13 bytes.
                    var hasMarker = offset < frame.Length && frame[offset] == 0xaa;
                    if (hasMarker) offset++;
                    preset.Slots.Add(new PetInsightSlotState(
                        slotId,
                        tier,
                        statId,
                        value,
                        flags,
                        hasMarker));
                }
                group.Presets.Add(preset);
            }
            results.Add(group);
        }
        // Up to four unread bytes are tolerated at the end, and more discards everything. The
        // value cannot be negative, because no read moves the offset past the end.
        var trailer = frame.Length - offset;
        if (trailer is < 0 or > 4)
        {
            resources = new Dictionary<int, int>();
            groups = [];
            LastInsightDecodeError = $"trailer at 0x{offset:X}, {trailer} byte(s) remain";
            return false;
        }
        groups = results;
        // A successful decode has always consumed bytes, so this is true on every path that
        // reaches here.
        return offset > originalOffset;
    }

    /// <summary>
    /// Accepts ids 1 to 999,999; callers also require a catalog entry.
    /// </summary>
    private static bool ValidPetId(int value) => value is > 0 and < 1_000_000;

    private static bool TryReadByte(
        ReadOnlySpan<byte> data,
        ref int offset,
        out int value)
    {
        value = 0;
        // The uint casts reject negative offsets and offsets at or past the end in one comparison.
        if ((uint)offset >= (uint)data.Length) return false;
        value = data[offset++];
        return true;
    }

    private static bool TryReadUInt16(
        ReadOnlySpan<byte> data,
        ref int offset,
        out int value)
    {
        value = 0;
        // Written as a subtraction so that an offset near int.MaxValue cannot overflow the bounds
        // test.
        if (offset < 0 || data.Length - offset < 2) return false;
        value = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
        offset += 2;
        return true;
    }

    private static bool TryReadInt32(
        ReadOnlySpan<byte> data,
        ref int offset,
        out int value)
    {
        value = 0;
        if (offset < 0 || data.Length - offset < 4) return false;
        value = BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
        offset += 4;
        return true;
    }

    private static bool TryReadUInt32(
        ReadOnlySpan<byte> data,
        ref int offset,
        out uint value)
    {
        value = 0;
        if (offset < 0 || data.Length - offset < 4) return false;
        value = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
        offset += 4;
        return true;
    }

    /// <summary>
    /// Reads a little-endian base-128 count: the low seven bits of each byte are data, and a set
    /// high bit means another byte follows, for at most three bytes (values below 2,097,152).
    /// Example: 0x85 0x01 gives 5 + (1 &lt;&lt; 7) = 133. It fails if the data ends or a third byte
    /// still has its high bit set, and the offset has moved past the bytes read either way.
    /// </summary>
    private static bool TryReadCount(
      ReadOnlySpan<byte> data,
      ref int offset,
      out int value)
    {
        value = 0;
        var shift = 0;
        for (var bytesRead = 0; bytesRead < 3 && offset < data.Length; bytesRead++)
        {
            var current = data[offset++];
            value |= (current & 0x7f) << shift;
            if ((current & 0x80) == 0) return true;
            shift += 7;
        }
        return false;
    }
}

public sealed record PetSoulGain(int PetId, int Souls);
