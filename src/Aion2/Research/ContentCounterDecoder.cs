/*
 * Decodes captured game frames by opcode into a running ContentCounterState, so each Accept call
 * mutates State and reports whether anything was updated. Accept picks a static TryRead parser by
 * opcode. On malformed input the parser returns false instead of throwing, and only a successful
 * parse lets ApplyCounter, ApplyMap or direct property assignments write the result. Counter
 * snapshots and single counter changes share the flagged entry layout read by TryReadCounter, with
 * optional fields gated by a four-bit flag byte and counts stored as 7-bit variable-length
 * integers. Map changes and the abyss time counter both touch the same remaining-time anchor in
 * State. Missing timestamps default to the current UTC time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using AionDPS.Aion2.Protocol;

namespace AionDPS.Aion2.Research;

public sealed partial class ContentCounterDecoder
{
    /// <summary>
    /// Resource ids are not at a fixed offset: TryReadResource searches for each one anywhere in an
    /// opcode 4438 frame.
    /// </summary>
    private const uint KinahResourceId = 930100031;
    private const uint AbyssPointsResourceId = 930100003;
    /// <summary>
    /// Fallback tab ids, used to classify a supply reward only while no supply snapshot has set the
    /// tab id for that kind.
    /// </summary>
    private static readonly HashSet<uint> KnownUrgentSupplyTabIds =
    [
        5401317,
        5401412,
        5401414
    ];

    private static readonly HashSet<uint> KnownWeeklySupplyTabIds =
    [
        5401321,
        5401421
    ];

    /// <summary>
    /// Membership only decides the server-scoped argument passed to State.RecordRawCounter for each
    /// counter.
    /// </summary>
    private static readonly HashSet<uint> ServerScopedCounterIds =
    [
        ShugoFestivalKeysCounterId,
        DimensionalInvasionKeysCounterId,
        DailyDungeonUsedCounterId,
        101,
        60000009,
        72046048,
        72046049,
        72046050,
        72046052,
        72046053,
        72046054,
        99000001,
        99000003
    ];

    /// <summary>
    /// Entering or leaving one of these maps flips State.AbyssActive in ApplyMap and moves the
    /// abyss time anchor.
    /// </summary>
    private static readonly HashSet<uint> AbyssMapIds =
    [
        20,
        22,
        23
    ];

    private const uint OdyleCounterId = 60000001;
    private const int DefaultOdyleEntityId = 60000001;
    /// <summary>
    /// Each cap is the upper bound ApplyCounter clamps to, so a reported count of 30 for a cap of
    /// 21 is stored as 21.
    /// </summary>
    internal const uint NightmareAttemptsCounterId = 4;
    internal const int NightmareAttemptCap = 14;
    internal const uint NightmareTicketsCounterId = 60000002;
    internal const uint ShugoFestivalKeysCounterId = 1;
    internal const int ShugoFestivalKeysCap = 21;
    internal const uint DimensionalInvasionKeysCounterId = 8;
    internal const int DimensionalInvasionKeysCap = 7;
    internal const uint DailyDungeonUsedCounterId = 15;
    internal const int DailyDungeonEntryCap = 14;
    private const uint AscensionAttemptsFieldId = 80000001;
    internal const uint AbyssTimeRemainingFieldId = 3;
    private const uint ArenaSoloVictoryCounterId = 90000101;
    private const uint ArenaTeamVictoryCounterId = 90000201;

    /// <summary>
    /// Works on the Clone of a given state rather than the instance passed in, and starts from a
    /// new state when none is given.
    /// </summary>
    public ContentCounterDecoder(ContentCounterState? initialState = null)
    {
        State = initialState?.Clone() ?? new ContentCounterState();
    }

    public ContentCounterState State
    {
        get;
    }

    /// <summary>
    /// The frame timestamp is converted to UTC before delegating; ToUniversalTime treats a value of
    /// Unspecified kind as local time.
    /// </summary>
    public bool Accept(Aion2ObservedFrame frame) =>
        Accept(frame.Opcode, frame.Data, frame.Timestamp.ToUniversalTime());

    /// <summary>
    /// Frames shorter than two bytes are rejected. Most branches parse frame[2..] past a two-byte
    /// header, while the map, resource and daily abyss reads index the whole frame at offsets of 2
    /// or more. A parser that fails leaves State untouched for that branch, so the call returns
    /// false unless another branch matches.
    /// </summary>
    public bool Accept(int opcode, ReadOnlySpan<byte> frame, DateTime? observedAtUtc = null)
    {
        if (frame.Length < 2)
            return false;

        bool changed = false;

        // The map id sits at offset 4 for this opcode and at offset 2 for opcode 576, and either
        // way must fall within 1 to 1,000,000.
        if (opcode == FieldBossDecoder.Opcode && TryReadMapId(frame, 4, out uint outerMapId))
            changed |= ApplyMap(outerMapId, observedAtUtc ?? DateTime.UtcNow);
        else if (opcode == 576 && TryReadMapId(frame, 2, out uint innerMapId))
            changed |= ApplyMap(innerMapId, observedAtUtc ?? DateTime.UtcNow);
        else if (opcode == 2913 && TryReadCounterSnapshot(frame[2..], out var counters))
        {
            // Every counter in a snapshot shares one timestamp, and passing fullSnapshot as true
            // lets ApplyCounter zero Odyle amounts the snapshot omits.
            var observedAt = observedAtUtc ?? DateTime.UtcNow;
            foreach (var counter in counters)
                changed |= ApplyCounter(counter, true, observedAt);
        }
        else if (opcode == 3169 && TryReadCounterChange(frame[2..], out var counter))
            changed |= ApplyCounter(counter, false, observedAtUtc ?? DateTime.UtcNow);
        else if (opcode == 3043 && TryReadValueSnapshot(frame[2..], out var values))
        {
            var observedAt = observedAtUtc ?? DateTime.UtcNow;
            foreach (var value in values)
                changed |= State.RecordCharacterValue(value.Id, value.Value, observedAt);
        }
        else if (opcode == 10979 && TryReadArenaSnapshot(frame[2..], out var arena))
        {
            // Both win counts are overwritten, including with null for a kind the snapshot did not
            // contain, and a change is reported even if the values are equal.
            State.ArenaSoloWins = arena.SoloWins;
            State.ArenaTeamWins = arena.TeamWins;
            changed = true;
        }
        else if (opcode == 43007 && TryReadArenaCount(frame[2..], out uint arenaKey, out int arenaCount))
        {
            // Only the win count matching the key is updated; any other key leaves State alone and
            // the call returns false.
            if (arenaKey == ArenaSoloVictoryCounterId)
            {
                State.ArenaSoloWins = arenaCount;
                changed = true;
            }
            else if (arenaKey == ArenaTeamVictoryCounterId)
            {
                State.ArenaTeamWins = arenaCount;
                changed = true;
            }
        }
        else if (opcode == 22242 && TryReadSupplySnapshot(frame[2..], out var supply))
        {
            // All six supply fields are replaced together, so a snapshot lacking one kind clears
            // that kind to null.
            State.SupplyUrgentCompleted = supply.UrgentCompleted;
            State.SupplyUrgentTotal = supply.UrgentTotal;
            State.SupplyUrgentTabId = supply.UrgentTabId;
            State.SupplyWeeklyCompleted = supply.WeeklyCompleted;
            State.SupplyWeeklyTotal = supply.WeeklyTotal;
            State.SupplyWeeklyTabId = supply.WeeklyTabId;
            changed = true;
        }
        else if (opcode == 16354 && TryReadSupplyReward(frame[2..], out var reward))
        {
            // A reward is urgent when its tab matches the tab id from the last snapshot, or when
            // no snapshot tab is known and the id is a known urgent tab; weekly is decided the
            // same way and is only checked if urgent fails.
            bool isUrgent = reward.TabId == State.SupplyUrgentTabId
                || (State.SupplyUrgentTabId is null && KnownUrgentSupplyTabIds.Contains(reward.TabId));
            bool isWeekly = reward.TabId == State.SupplyWeeklyTabId
                || (State.SupplyWeeklyTabId is null && KnownWeeklySupplyTabIds.Contains(reward.TabId));
            // The count only moves when a completed count is already known. It is capped at the
            // total, or at 10 without one, so 9 of 10 becomes 10, and a further reward stays at 10
            // but still reports a change.
            if (isUrgent && State.SupplyUrgentCompleted is { } urgent)
            {
                State.SupplyUrgentCompleted = Math.Min(State.SupplyUrgentTotal ?? 10, urgent + 1);
                changed = true;
            }
            else if (isWeekly && State.SupplyWeeklyCompleted is { } weekly)
            {
                State.SupplyWeeklyCompleted = Math.Min(State.SupplyWeeklyTotal ?? 10, weekly + 1);
                changed = true;
            }
        }
        else if (opcode == 4438)
        {
            // Each resource is searched for independently in the same frame, so either can update
            // without the other.
            if (TryReadResource(frame, KinahResourceId, out long kinah))
            {
                State.Kinah = kinah;
                changed = true;
            }
            if (TryReadResource(frame, AbyssPointsResourceId, out long abyssPoints))
            {
                State.AbyssPoints = abyssPoints;
                changed = true;
            }
        }
        else if ((opcode == 42495 || opcode == 42751) && TryReadKinahReading(frame[2..], out long dailyKinah))
        {
            // The body after the header must be exactly 16 bytes, and only its first eight bytes
            // become the daily amount.
            State.DailyKinahEarned = dailyKinah;
            changed = true;
        }
        else if ((opcode == 43519 || opcode == 44031) && TryReadUInt64(frame, 2, out long dailyAbyssPoints))
        {
            // The earned amount is read at frame offset 2 and the cap at offset 10. The cap is
            // optional, so a frame ending after the first value updates only the earned amount.
            State.DailyAbyssPointsEarned = dailyAbyssPoints;
            if (TryReadUInt64(frame, 10, out long dailyAbyssCap))
                State.DailyAbyssPointsCap = dailyAbyssCap;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// The layout is a one-byte entry count followed by that many flagged entries, which must use
    /// up the payload exactly. A bad entry or a leftover byte clears the list and returns false, so
    /// callers never see a partial snapshot. A lone count byte of zero succeeds with an empty list.
    /// </summary>
    internal static bool TryReadCounterSnapshot(ReadOnlySpan<byte> payload, out List<CounterReading> counters)
    {
        counters = [];
        if (payload.Length < 1)
            return false;

        int count = payload[0];
        int offset = 1;
        for (int i = 0; i < count; i++)
        {
            if (!TryReadCounter(payload, ref offset, out var counter))
            {
                counters.Clear();
                return false;
            }
            counters.Add(counter);
        }

        if (offset != payload.Length)
        {
            counters.Clear();
            return false;
        }
        return true;
    }

    /// <summary>
    /// One entry in the snapshot format behind a lead byte of 0 or 1. The trailer is 5 bytes when
    /// the lead byte is 1, otherwise 1; any other leftover length rejects the message.
    /// </summary>
    internal static bool TryReadCounterChange(ReadOnlySpan<byte> payload, out CounterReading counter)
    {
        int offset = 1;
        // The lead byte is not part of the entry, which starts at offset 1. For example, lead 1
        // plus a five-byte entry with flags 0 needs 1 + 5 + 5 = 11 bytes in total.
        if (payload.Length < 1 || payload[0] > 1 || !TryReadCounter(payload, ref offset, out counter)
            || payload.Length - offset != (payload[0] == 1 ? 5 : 1))
        {
            counter = default;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The layout is a count byte followed by that many pairs of little-endian 32-bit id and value.
    /// The exact length check up front keeps every read in bounds; a count of 3 needs exactly 25
    /// bytes.
    /// </summary>
    internal static bool TryReadValueSnapshot(ReadOnlySpan<byte> payload, out List<ValueReading> values)
    {
        values = [];
        if (payload.Length < 1)
            return false;

        int count = payload[0];
        if (payload.Length != 1 + count * sizeof(uint) * 2)
            return false;

        int offset = 1;
        for (int i = 0; i < count; i++)
        {
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(payload[(offset + sizeof(uint))..]);
            values.Add(new ValueReading(id, value));
            offset += sizeof(uint) * 2;
        }
        return true;
    }

    /// <summary>
    /// An entry is a flag byte and a 32-bit id, then in order: a 64-bit time if bit 1 is set, a
    /// 64-bit charged time for bit 2, a varint count for bit 4 and a varint charged count for bit
    /// 8. Flag bits above the low four reject the entry. The offset advances past whatever was
    /// consumed, even on failure, and both callers then discard the result.
    /// </summary>
    private static bool TryReadCounter(
        ReadOnlySpan<byte> payload,
        ref int offset,
        out CounterReading counter)
    {
        counter = default;
        // Five bytes are the minimum entry: the flag byte plus the 32-bit id.
        if (offset + 5 > payload.Length)
            return false;

        byte flags = payload[offset++];
        if ((flags & ~0b1111) != 0)
            return false;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
        offset += sizeof(uint);

        ulong? time = null;
        ulong? chargedTime = null;
        uint? count = null;
        uint? chargedCount = null;
        if ((flags & 1) != 0)
        {
            if (offset + sizeof(ulong) > payload.Length)
                return false;
            time = BinaryPrimitives.ReadUInt64LittleEndian(payload[offset..]);
            offset += sizeof(ulong);
        }

        if ((flags & 2) != 0)
        {
            if (offset + sizeof(ulong) > payload.Length)
                return false;
            chargedTime = BinaryPrimitives.ReadUInt64LittleEndian(payload[offset..]);
            offset += sizeof(ulong);
        }

        if ((flags & 4) != 0)
        {
            if (!TryReadVarUInt(payload, ref offset, out uint value))
                return false;
            count = value;
        }

        if ((flags & 8) != 0)
        {
            if (!TryReadVarUInt(payload, ref offset, out uint value))
                return false;
            chargedCount = value;
        }

        counter = new CounterReading(id, flags, time, chargedTime, count, chargedCount);
        return true;
    }

    /// <summary>
    /// Every counter is first stored raw through RecordRawCounter, then known ids also set typed
    /// State fields. Those cases report true even if nothing changed, unknown ids report the raw
    /// result, and an out-of-range abyss time reports false. A count missing from the entry counts
    /// as 0 for the clamped fields.
    /// </summary>
    private bool ApplyCounter(CounterReading counter, bool fullSnapshot, DateTime observedAtUtc)
    {
        bool changed = State.RecordRawCounter(
            counter.Id,
            counter.Flags,
            counter.TimeMilliseconds,
            counter.ChargedTimeMilliseconds,
            counter.Count,
            counter.ChargedCount,
            observedAtUtc,
            ServerScopedCounterIds.Contains(counter.Id));

        switch (counter.Id)
        {
            case ShugoFestivalKeysCounterId:
                // The checked cast throws OverflowException for counts above int.MaxValue rather
                // than wrapping; Clamp then bounds the value to 0 through the cap.
                State.ShugoFestivalKeys = Math.Clamp(checked((int)(counter.Count ?? 0)), 0, ShugoFestivalKeysCap);
                return true;
            case DimensionalInvasionKeysCounterId:
                State.DimensionalInvasionKeys = Math.Clamp(
                    checked((int)(counter.Count ?? 0)),
                    0,
                    DimensionalInvasionKeysCap);
                return true;
            case NightmareAttemptsCounterId:
                State.NightmareAttemptsRemaining = Math.Clamp(
                    checked((int)(counter.Count ?? 0)),
                    0,
                    NightmareAttemptCap);
                return true;
            case OdyleCounterId:
                // Base comes from Count and dynamic from ChargedCount. In a change message an
                // absent field keeps its previous value, while a full snapshot sets it to 0. The
                // total is set only when both are known. The observed time moves on first sight or
                // when an amount changes, so it marks the last change, not the last message.
                int? previousBase = State.OdyleBase;
                int? previousDynamic = State.OdyleDynamic;
                State.OdyleEntityId = DefaultOdyleEntityId;
                if (counter.Count is { } baseValue)
                    State.OdyleBase = checked((int)baseValue);
                else if (fullSnapshot)
                    State.OdyleBase = 0;
                if (counter.ChargedCount is { } dynamicValue)
                    State.OdyleDynamic = checked((int)dynamicValue);
                else if (fullSnapshot)
                    State.OdyleDynamic = 0;
                State.OdyleTotal = State.OdyleBase is { } odyleBase && State.OdyleDynamic is { } odyleDynamic
                    ? checked(odyleBase + odyleDynamic)
                    : null;
                bool amountChanged = previousBase != State.OdyleBase || previousDynamic != State.OdyleDynamic;
                if (State.OdyleObservedAtUtc is null || amountChanged)
                    State.OdyleObservedAtUtc = observedAtUtc.ToUniversalTime();
                return true;
            // Converting used to remaining works like this: 3 used gives 11 remaining, 20 used
            // clamps to 0, and an entry with no count gives the full 14.
            case DailyDungeonUsedCounterId:
                // Observed as completions used; convert to remaining.
                State.DailyDungeonEntriesRemaining = counter.Count is { } usedDaily
                    ? Math.Clamp(DailyDungeonEntryCap - checked((int)usedDaily), 0, DailyDungeonEntryCap)
                    : DailyDungeonEntryCap;
                return true;
            case NightmareTicketsCounterId:
                State.NightmareTickets = counter.Count is { } tickets
                    ? checked((int)tickets)
                    : 0;
                // The ticket count also fills daily remaining entries directly, but only while
                // State.ServerRawCounters has no entry for the daily dungeon id; otherwise the
                // used-count conversion above owns that field.
                if (!State.ServerRawCounters.ContainsKey(DailyDungeonUsedCounterId))
                    State.DailyDungeonEntriesRemaining = counter.Count is { } directDaily
                        ? checked((int)directDaily)
                        : 0;
                return true;
            case AscensionAttemptsFieldId:
                State.AscensionAttemptsRemaining = counter.Count is { } ascension
                    ? checked((int)ascension)
                    : 0;
                return true;
            case AbyssTimeRemainingFieldId:
                // The limit is seven days, 604,800,000 ms. Testing each part against it before the
                // sum keeps the addition from wrapping, and a rejected reading leaves the abyss
                // time and its anchor unchanged.
                const ulong maxAbyssDurationMs = 7UL * 24 * 60 * 60 * 1000;
                ulong timeMs = counter.TimeMilliseconds ?? 0;
                ulong chargedMs = counter.ChargedTimeMilliseconds ?? 0;
                if (timeMs > maxAbyssDurationMs || chargedMs > maxAbyssDurationMs ||
                    timeMs + chargedMs > maxAbyssDurationMs)
                    return false;
                // Time plus charged time becomes the remaining time, anchored at the observation
                // time so ApplyMap can later subtract the time spent in the abyss.
                State.AbyssTimeRemainingMilliseconds = checked((long)(timeMs + chargedMs));
                State.AbyssTimeObservedAtUtc = observedAtUtc.ToUniversalTime();
                return true;
            default:
                return changed;
        }
    }

    /// <summary>
    /// Out-of-range ids are rejected, and the current map is always recorded. Without a change in
    /// abyss status the result is just whether the map differs. When the status flips, a known
    /// remaining time is re-anchored: on leaving, the elapsed time is deducted. For example,
    /// 3,600,000 ms anchored at 10:00 and leaving at 10:20 leaves 2,400,000 ms.
    /// </summary>
    private bool ApplyMap(uint mapId, DateTime observedAtUtc)
    {
        if (mapId == 0 || mapId > 1_000_000)
            return false;

        bool changed = State.CurrentMapId != mapId;
        State.CurrentMapId = mapId;
        var observedAt = observedAtUtc.ToUniversalTime();
        bool isAbyss = AbyssMapIds.Contains(mapId);
        if (State.AbyssActive == isAbyss)
            return changed;

        // On leaving the abyss, deduct the time spent there and re-anchor.
        // Later 2913 snapshots replace it with fresher server data.
        if (State.AbyssTimeRemainingMilliseconds is { } previousRemainingMs)
        {
            if (!isAbyss && State.AbyssActive == true
                && State.AbyssTimeObservedAtUtc is { } anchoredAt)
            {
                // An observation earlier than the anchor counts as zero elapsed, and the remaining
                // time never goes below zero.
                var elapsedMs = (long)Math.Max(0, (observedAt - anchoredAt).TotalMilliseconds);
                State.AbyssTimeRemainingMilliseconds = Math.Max(0, previousRemainingMs - elapsedMs);
            }
            // The anchor moves on both entry and exit, so the next exit measures only the latest
            // stay.
            State.AbyssTimeObservedAtUtc = observedAt;
        }
        State.AbyssActive = isAbyss;
        return true;
    }

    /// <summary>
    /// Total treats a missing base as 0.
    /// </summary>
    internal readonly record struct OdyleReading(int EntityId, int? Base, int Dynamic)
    {
        public int Total => (Base ?? 0) + Dynamic;
    }

    internal readonly record struct ArenaReading(int? SoloWins, int? TeamWins);
    internal readonly record struct CounterReading(
        uint Id,
        byte Flags,
        ulong? TimeMilliseconds,
        ulong? ChargedTimeMilliseconds,
        uint? Count,
        uint? ChargedCount);
    internal readonly record struct ValueReading(uint Id, uint Value);
    internal readonly record struct SupplyReading(
        uint? UrgentTabId,
        int? UrgentCompleted,
        int? UrgentTotal,
        uint? WeeklyTabId,
        int? WeeklyCompleted,
        int? WeeklyTotal);
    internal readonly record struct SupplyRewardReading(uint TabId, uint RequestId);

    /// <summary>
    /// Offsets below 2 are refused so the read stays past the two-byte header. An id of 0 or above
    /// 1,000,000 returns false, though mapId still holds the value read.
    /// </summary>
    private static bool TryReadMapId(ReadOnlySpan<byte> frame, int offset, out uint mapId)
    {
        if (offset < 2 || offset + sizeof(uint) > frame.Length)
        {
            mapId = 0;
            return false;
        }
        mapId = BinaryPrimitives.ReadUInt32LittleEndian(frame[offset..]);
        return mapId is > 0 and <= 1_000_000;
    }

    /// <summary>
    /// Prefers the default Odyle entity id when several candidates are present.
    /// </summary>
    internal static bool TryReadOdyleSnapshot(ReadOnlySpan<byte> payload, out OdyleReading reading) =>
        TryReadOdyleSnapshot(payload, DefaultOdyleEntityId, out reading);

    /// <summary>
    /// Three byte-pattern scans run in order, and a candidate for the known entity returns at once.
    /// Otherwise the first plausible candidate from the first two scans wins. The delete forms
    /// accept only the known entity. With nothing found, a zero reading for the known entity is
    /// returned, so this overload always returns true.
    /// </summary>
    private static bool TryReadOdyleSnapshot(
        ReadOnlySpan<byte> payload,
        int knownEntityId,
        out OdyleReading reading)
    {
        OdyleReading? fallback = null;

        // Pattern: 0C 01 id base charged.
        for (int i = 0; i + 4 < payload.Length; i++)
        {
            // Bytes 12 then 1 mark a possible start; id, base and dynamic follow as varints, and
            // any failed parse or implausible value just moves the scan on by one byte.
            if (payload[i] != 12 || payload[i + 1] != 1)
                continue;

            int offset = i + 2;
            if (!TryReadVarUInt(payload, ref offset, out uint entityId)
                || !TryReadVarUInt(payload, ref offset, out uint baseValue)
                || !TryReadVarUInt(payload, ref offset, out uint dynamicValue)
                || !IsPlausibleOdyle(entityId, baseValue, dynamicValue))
                continue;

            var candidate = new OdyleReading(checked((int)entityId), checked((int)baseValue),
                checked((int)dynamicValue));
            if (candidate.EntityId == knownEntityId)
            {
                reading = candidate;
                return true;
            }
            // Only the first plausible candidate for another entity is kept, used only if no scan
            // matches the known entity.
            fallback ??= candidate;
        }

        // Pattern without a base field: 00 08 01 id dynamic.
        for (int i = 0; i + 5 < payload.Length; i++)
        {
            // The three-byte marker 0, 8, 1 precedes an id and a dynamic value, and base is
            // recorded as 0.
            if (payload[i] != 0 || payload[i + 1] != 8 || payload[i + 2] != 1)
                continue;

            int offset = i + 3;
            if (!TryReadVarUInt(payload, ref offset, out uint entityId)
                || !TryReadVarUInt(payload, ref offset, out uint dynamicValue)
                || !IsPlausibleOdyle(entityId, 0, dynamicValue))
                continue;

            var candidate = new OdyleReading(checked((int)entityId), 0, checked((int)dynamicValue));
            if (candidate.EntityId == knownEntityId)
            {
                reading = candidate;
                return true;
            }
            fallback ??= candidate;
        }

        // Delete forms: 00 01 id, or 04 01 id base.
        for (int i = 1; i + 1 < payload.Length; i++)
        {
            // Starting at 1 keeps byte i - 1 readable as the form's kind byte, and the varint
            // after the 1 must equal the known entity.
            if (payload[i] != 1)
                continue;

            int offset = i + 1;
            if (!TryReadVarUInt(payload, ref offset, out uint entityId) ||
                (int)entityId != knownEntityId)
                continue;

            // A preceding 0 means both amounts are zero. A preceding 4 followed by a plausible
            // base varint keeps that base with a zero dynamic amount.
            if (payload[i - 1] == 0)
            {
                reading = new OdyleReading(knownEntityId, 0, 0);
                return true;
            }

            if (payload[i - 1] == 4
                && TryReadVarUInt(payload, ref offset, out uint deleteBase)
                && IsPlausibleOdyle(entityId, deleteBase, 0))
            {
                reading = new OdyleReading(knownEntityId, checked((int)deleteBase), 0);
                return true;
            }
        }

        if (fallback is { } selected)
        {
            reading = selected;
            return true;
        }
        // No amount fields found: treat as an all-zero state.
        reading = new OdyleReading(knownEntityId, 0, 0);
        return true;
    }

    // 3169 ContentCounterChange:
    //   flag kind 01 id value [value] trailer. Kind 08 carries only the
    // dynamic value; kind 0C carries the base followed by the dynamic value.
    internal static bool TryReadOdyleUpdate(ReadOnlySpan<byte> payload, out OdyleReading reading)
    {
        // Byte 0 is the lead byte choosing a trailer of 1 or 5 bytes, byte 1 the kind and byte 2
        // must be 1. For example, 00 08 01 E8 07 05 plus one trailer byte is the 7-byte minimum:
        // entity 1000, dynamic 5.
        reading = default;
        if (payload.Length < 7 || payload[0] > 1 || payload[2] != 1 ||
            payload[1] is not (8 or 12))
            return false;

        int offset = 3;
        if (!TryReadVarUInt(payload, ref offset, out uint entityId) ||
            !TryReadVarUInt(payload, ref offset, out uint first))
            return false;

        uint baseValue = 0;
        uint dynamicValue = first;
        if (payload[1] == 12)
        {
            baseValue = first;
            if (!TryReadVarUInt(payload, ref offset, out dynamicValue))
                return false;
        }

        int expected = payload[0] == 1 ? 5 : 1;
        if (payload.Length - offset != expected ||
            !IsPlausibleOdyle(entityId, baseValue, dynamicValue))
            return false;

        // Base stays null for kind 8, so callers can tell an absent base from a zero one.
        reading = new OdyleReading(checked((int)entityId), payload[1] == 12 ? checked((int)baseValue) : null,
            checked((int)dynamicValue));
        return true;
    }

    /// <summary>
    /// A 4-byte window slides from offset 2 looking for the id, then the 64-bit amount right after
    /// it is read, so a match needs 12 bytes. A match whose amount exceeds long.MaxValue ends the
    /// search with false instead of trying later matches.
    /// </summary>
    private static bool TryReadResource(ReadOnlySpan<byte> frame, uint resourceId, out long amount)
    {
        for (int i = 2; i + 12 <= frame.Length; i++)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(frame[i..]) != resourceId)
                continue;

            ulong value = BinaryPrimitives.ReadUInt64LittleEndian(frame[(i + sizeof(uint))..]);
            if (value > long.MaxValue)
                break;
            amount = (long)value;
            return true;
        }

        amount = 0;
        return false;
    }

    /// <summary>
    /// The scan looks for a tag byte of 0, 4 or 8 followed by the 32-bit field id. Tag 0 yields 0,
    /// the others read a varint after the id, and a varint that fails to parse lets the scan
    /// continue.
    /// </summary>
    internal static bool TryReadSnapshotUInt(ReadOnlySpan<byte> payload, uint fieldId, out uint value)
    {
        for (int i = 0; i + 1 + sizeof(uint) <= payload.Length; i++)
        {
            if (payload[i] is not (0 or 4 or 8))
                continue;

            if (BinaryPrimitives.ReadUInt32LittleEndian(payload[(i + 1)..]) != fieldId)
                continue;

            if (payload[i] == 0)
            {
                value = 0;
                return true;
            }

            int offset = i + 1 + sizeof(uint);
            if (TryReadVarUInt(payload, ref offset, out value))
                return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// The slot count must be 1 to 8, with 14 bytes per slot: kind, three 32-bit ints and a grade
    /// byte, so 2 slots need exactly 29 bytes. Casting to uint turns negative values into large
    /// ones that fail the 100,000 bound, and any bad slot rejects the whole snapshot.
    /// </summary>
    internal static bool TryReadArenaSnapshot(
        ReadOnlySpan<byte> payload,
        out ArenaReading reading)
    {
        reading = default;
        if (payload.Length < 1)
            return false;

        int slots = payload[0];
        if (slots is < 1 or > 8 || payload.Length != 1 + slots * 14)
            return false;

        int? soloWins = null;
        int? teamWins = null;
        int offset = 1;
        for (int i = 0; i < slots; i++)
        {
            byte kind = payload[offset];
            int first = BinaryPrimitives.ReadInt32LittleEndian(payload[(offset + 1)..]);
            int second = BinaryPrimitives.ReadInt32LittleEndian(payload[(offset + 5)..]);
            int division = BinaryPrimitives.ReadInt32LittleEndian(payload[(offset + 9)..]);
            byte grade = payload[offset + 13];

            if ((uint)first > 100_000 || (uint)second > 100_000 || (uint)division > 100_000 || grade > 100)
                return false;

            // Slot kind 1 is solo and kind 2 is team; the second field holds the victory count.
            if (kind == 1)
                soloWins = second;
            else if (kind == 2)
                teamWins = second;
            offset += 14;
        }

        // At least one solo or team slot is required, and a later slot of the same kind overwrites
        // an earlier one.
        if (soloWins is null && teamWins is null)
            return false;

        reading = new ArenaReading(soloWins, teamWins);
        return true;
    }

    /// <summary>
    /// The layout is a varint key followed by exactly one count byte, which must be at most 100.
    /// </summary>
    internal static bool TryReadArenaCount(
        ReadOnlySpan<byte> payload,
        out uint key,
        out int count)
    {
        key = 0;
        count = 0;
        int offset = 0;
        if (!TryReadVarUInt(payload, ref offset, out key) || offset + 1 != payload.Length)
            return false;
        count = payload[offset];
        return count <= 100;
    }

    /// <summary>
    /// The layout is a 32-bit tab key, a 32-bit request id and four unread bytes, then a count byte
    /// at offset 12 followed by that many 64-bit values; a count of 2 needs exactly 29 bytes.
    /// </summary>
    internal static bool TryReadSupplyReward(
        ReadOnlySpan<byte> payload,
        out SupplyRewardReading reading)
    {
        reading = default;
        if (payload.Length < 13)
            return false;

        uint key = BinaryPrimitives.ReadUInt32LittleEndian(payload);
        uint requestId = BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]);
        int received = payload[12];
        if (received > 100 || payload.Length != 13 + received * sizeof(ulong))
            return false;

        reading = new SupplyRewardReading(key, requestId);
        return true;
    }

    /// <summary>
    /// Each of the 1 to 16 items has a 22-byte header with the key at +0, the kind at +4 and the
    /// list count at +21. For each list entry, the next occurrence of the key is found and the set
    /// bits in the bytes skipped before it count as completions, then 12 bytes are skipped from the
    /// key. Kinds other than 1 and 2 are parsed but ignored.
    /// </summary>
    internal static bool TryReadSupplySnapshot(
        ReadOnlySpan<byte> payload,
        out SupplyReading reading)
    {
        reading = default;
        if (payload.Length < 1)
            return false;

        int items = payload[0];
        if (items is < 1 or > 16)
            return false;

        int offset = 1;
        int? urgentCompleted = null, urgentTotal = null;
        int? weeklyCompleted = null, weeklyTotal = null;
        uint? urgentTabId = null, weeklyTabId = null;
        for (int item = 0; item < items; item++)
        {
            if (offset + 22 > payload.Length)
                return false;

            uint key = BinaryPrimitives.ReadUInt32LittleEndian(payload[offset..]);
            byte kind = payload[offset + 4];
            int listCount = payload[offset + 21];
            offset += 22;
            if (listCount > 100)
                return false;

            int complete = 0;
            for (int block = 0; block < listCount; block++)
            {
                int row = FindUInt32(payload, offset, key);
                if (row < 0 || row + 12 > payload.Length)
                    return false;
                // For example, skipped bytes 0x03 and 0x01 add 3 completions before the cap at the
                // list count.
                for (int b = offset; b < row; b++)
                    complete += BitOperations.PopCount(payload[b]);
                offset = row + 12;
            }
            complete = Math.Min(complete, listCount);

            if (kind == 1)
            {
                urgentTabId = key;
                urgentCompleted = complete;
                urgentTotal = listCount;
            }
            else if (kind == 2)
            {
                weeklyTabId = key;
                weeklyCompleted = complete;
                weeklyTotal = listCount;
            }
        }

        if (urgentTotal is null && weeklyTotal is null)
            return false;
        reading = new SupplyReading(urgentTabId, urgentCompleted, urgentTotal,
            weeklyTabId, weeklyCompleted, weeklyTotal);
        return true;
    }

    /// <summary>
    /// Returns the first index at or after start where the value occurs, or -1 when it does not
    /// occur.
    /// </summary>
    private static int FindUInt32(ReadOnlySpan<byte> data, int start, uint value)
    {
        for (int i = start; i + sizeof(uint) <= data.Length; i++)
            if (BinaryPrimitives.ReadUInt32LittleEndian(data[i..]) == value)
                return i;
        return -1;
    }

    /// <summary>
    /// The first tag byte of 1 followed by the field id wins, and the 64-bit value after it is
    /// returned without any range limit.
    /// </summary>
    internal static bool TryReadSnapshotUInt64(
        ReadOnlySpan<byte> payload,
        uint fieldId,
        out ulong value)
    {
        for (int i = 0; i + 1 + sizeof(uint) + sizeof(ulong) <= payload.Length; i++)
        {
            if (payload[i] != 1 ||
                BinaryPrimitives.ReadUInt32LittleEndian(payload[(i + 1)..]) != fieldId)
                continue;
            value = BinaryPrimitives.ReadUInt64LittleEndian(payload[(i + 5)..]);
            return true;
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Values above long.MaxValue are rejected, so the signed result is never negative.
    /// </summary>
    private static bool TryReadUInt64(ReadOnlySpan<byte> data, int offset, out long value)
    {
        if (offset < 0 || offset + sizeof(ulong) > data.Length)
        {
            value = 0;
            return false;
        }

        ulong raw = BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
        if (raw > long.MaxValue)
        {
            value = 0;
            return false;
        }

        value = (long)raw;
        return true;
    }

    /// <summary>
    /// The payload must be exactly two 64-bit values, and only the first is read.
    /// </summary>
    internal static bool TryReadKinahReading(ReadOnlySpan<byte> payload, out long obtainedToday)
    {
        if (payload.Length != sizeof(ulong) * 2)
        {
            obtainedToday = 0;
            return false;
        }

        ulong obtained = BinaryPrimitives.ReadUInt64LittleEndian(payload);
        if (obtained > long.MaxValue)
        {
            obtainedToday = 0;
            return false;
        }

        obtainedToday = (long)obtained;
        return true;
    }

    /// <summary>
    /// Decodes a little-endian base-128 integer: seven value bits per byte, with the high bit
    /// meaning another byte follows; for example, E8 07 decodes to 1000. More than five bytes, or
    /// running out of data, returns false with the offset already advanced.
    /// </summary>
    private static bool TryReadVarUInt(ReadOnlySpan<byte> data, ref int offset, out uint value)
    {
        value = 0;
        int shift = 0;
        for (int i = 0; i < 5 && offset < data.Length; i++)
        {
            byte b = data[offset++];
            value |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                return true;
            shift += 7;
        }
        return false;
    }

    /// <summary>
    /// The entity id must be 1,000 to 10,000,000, and base plus dynamic at most 50,000,000, summed
    /// as ulong so the addition cannot wrap.
    /// </summary>
    private static bool IsPlausibleOdyle(uint entityId, uint baseValue, uint dynamicValue) =>
        entityId is >= 1_000 and <= 10_000_000 &&
        (ulong)baseValue + dynamicValue <= 50_000_000;
}
