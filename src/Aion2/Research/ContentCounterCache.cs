/*
 * Holds one snapshot of game content counters built from status packets, plus a JSON wrapper for
 * caching it. Raw observations enter through RecordRawCounter and RecordCharacterValue, which
 * store them by id and report whether anything changed. RebuildDerivedValuesFromRawCounters then
 * turns selected raw counters into the typed summary properties. Two merge directions exist: the
 * FillMissing methods let another state fill only null fields and absent ids, while the Apply
 * methods let the other state's non-null fields win and let newer-or-equal timestamps replace raw
 * entries. Clone deep-copies the dictionaries, and DataEquals compares every stored property and
 * dictionary entry, so callers can tell whether a snapshot changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AionDPS.Aion2.Research
{
    /// <summary>
    /// Raw counter observed from generic abnormal-status packets. The parser stores
    /// packet facts at ingest time; UI presentation is expanded later from tables.
    /// </summary>
    public sealed class ObservedContentCounter
    {
        /// <summary>
        /// Matches the dictionary key it is stored under, because RecordRawCounter uses the same id
        /// for both.
        /// </summary>
        public uint Id { get; set; }
        /// <summary>
        /// Part of DataEquals, so a change in flags alone makes RecordRawCounter treat the
        /// observation as new.
        /// </summary>
        public byte Flags { get; set; }
        /// <summary>
        /// Null is read as zero when RebuildDerivedValuesFromRawCounters adds this to
        /// ChargedTimeMilliseconds.
        /// </summary>
        public ulong? TimeMilliseconds { get; set; }
        public ulong? ChargedTimeMilliseconds { get; set; }
        public uint? Count { get; set; }
        public uint? ChargedCount { get; set; }
        /// <summary>
        /// Stored in UTC by RecordRawCounter; MergeRawCounters compares this value to decide which
        /// of two entries with the same id is newer.
        /// </summary>
        public DateTime ObservedAtUtc { get; set; }

        /// <summary>
        /// Every member is a value type or nullable value type, so this memberwise copy shares
        /// nothing with the source.
        /// </summary>
        public ObservedContentCounter Clone()
        {
            return new ObservedContentCounter
            {
                Id = Id,
                Flags = Flags,
                TimeMilliseconds = TimeMilliseconds,
                ChargedTimeMilliseconds = ChargedTimeMilliseconds,
                Count = Count,
                ChargedCount = ChargedCount,
                ObservedAtUtc = ObservedAtUtc,
            };
        }

        /// <summary>
        /// The timestamp is included, so the same payload seen at a different time is not equal and
        /// counts as a new observation. other must not be null.
        /// </summary>
        public bool DataEquals(ObservedContentCounter other)
        {
            return Id == other.Id
                && Flags == other.Flags
                && TimeMilliseconds == other.TimeMilliseconds
                && ChargedTimeMilliseconds == other.ChargedTimeMilliseconds
                && Count == other.Count
                && ChargedCount == other.ChargedCount
                && ObservedAtUtc == other.ObservedAtUtc;
        }
    }

    /// <summary>
    /// Mutable counter snapshot: summary properties are nullable so that null means "not observed",
    /// which the merge methods and HasAnyData depend on.
    /// </summary>
    public sealed class ContentCounterState
    {
        /// <summary>
        /// Character-scoped raw counters keyed by counter id; only the counters read in
        /// RebuildDerivedValuesFromRawCounters feed summary properties.
        /// </summary>
        public Dictionary<uint, ObservedContentCounter> CharacterRawCounters { get; set; } = new();
        /// <summary>
        /// Server-scoped raw counters, kept apart from character ones so the same id may appear in
        /// both and ApplyServerScopedFrom can merge them alone.
        /// </summary>
        public Dictionary<uint, ObservedContentCounter> ServerRawCounters { get; set; } = new();
        /// <summary>
        /// Filled by RecordCharacterValue; no summary property is derived from these here.
        /// </summary>
        public Dictionary<uint, ObservedContentValue> CharacterValues { get; set; } = new();

        public int? OdyleEntityId { get; set; }
        public int? OdyleBase { get; set; }
        public int? OdyleDynamic { get; set; }
        public int? OdyleTotal { get; set; }
        public DateTime? OdyleObservedAtUtc { get; set; }

        public long? Kinah { get; set; }
        public long? AbyssPoints { get; set; }
        public long? DailyKinahEarned { get; set; }
        public long? DailyAbyssPointsEarned { get; set; }
        public long? DailyAbyssPointsCap { get; set; }
        /// <summary>
        /// Derived from a server counter when one is present, otherwise copied from
        /// NightmareTickets in RebuildServerDerivedValuesFromRawCounters.
        /// </summary>
        public int? DailyDungeonEntriesRemaining { get; set; }
        public int? NightmareAttemptsRemaining { get; set; }
        public int? NightmareTickets { get; set; }
        public int? ShugoFestivalKeys { get; set; }
        public int? DimensionalInvasionKeys { get; set; }
        public int? AscensionAttemptsRemaining { get; set; }
        /// <summary>
        /// Set together with AbyssTimeObservedAtUtc by the rebuild, so the remaining time is as of
        /// that observation.
        /// </summary>
        public long? AbyssTimeRemainingMilliseconds { get; set; }
        public DateTime? AbyssTimeObservedAtUtc { get; set; }
        public bool? AbyssActive { get; set; }
        public uint? CurrentMapId { get; set; }
        public int? SupplyUrgentCompleted { get; set; }
        public int? SupplyUrgentTotal { get; set; }
        public uint? SupplyUrgentTabId { get; set; }
        public int? SupplyWeeklyCompleted { get; set; }
        public int? SupplyWeeklyTotal { get; set; }
        public uint? SupplyWeeklyTabId { get; set; }
        public int? ArenaSoloWins { get; set; }
        public int? ArenaTeamWins { get; set; }

        /// <summary>
        /// A cached snapshot is only useful if it has content beyond metadata. This check
        /// prevents an older, explicitly empty cache from blocking later recovery logic.
        /// </summary>
        [JsonIgnore]
        public bool HasAnyData =>
            OdyleTotal is not null
            || Kinah is not null
            || AbyssPoints is not null
            || DailyKinahEarned is not null
            || DailyAbyssPointsEarned is not null
            || DailyDungeonEntriesRemaining is not null
            || NightmareAttemptsRemaining is not null
            || NightmareTickets is not null
            || ShugoFestivalKeys is not null
            || DimensionalInvasionKeys is not null
            || AscensionAttemptsRemaining is not null
            || AbyssTimeRemainingMilliseconds is not null
            || SupplyUrgentCompleted is not null
            || SupplyWeeklyCompleted is not null
            || ArenaSoloWins is not null
            || ArenaTeamWins is not null
            || CharacterRawCounters.Count > 0
            || ServerRawCounters.Count > 0
            || CharacterValues.Count > 0;

        /// <summary>A new state with nothing observed; each read gives its own instance.</summary>
        public static ContentCounterState Empty => new();

        /// <summary>
        /// Creates an independent snapshot so later parser observations and the UI
        /// consumer do not share mutable dictionaries.
        /// </summary>
        public ContentCounterState Clone()
        {
            // Scalar properties copy by value; dictionaries go through CloneRawCounters and
            // CloneValues, which clone each entry and turn a null dictionary into an empty one.
            return new ContentCounterState
            {
                OdyleEntityId = OdyleEntityId,
                OdyleBase = OdyleBase,
                OdyleDynamic = OdyleDynamic,
                OdyleTotal = OdyleTotal,
                OdyleObservedAtUtc = OdyleObservedAtUtc,
                Kinah = Kinah,
                AbyssPoints = AbyssPoints,
                DailyKinahEarned = DailyKinahEarned,
                DailyAbyssPointsEarned = DailyAbyssPointsEarned,
                DailyAbyssPointsCap = DailyAbyssPointsCap,
                DailyDungeonEntriesRemaining = DailyDungeonEntriesRemaining,
                NightmareAttemptsRemaining = NightmareAttemptsRemaining,
                NightmareTickets = NightmareTickets,
                ShugoFestivalKeys = ShugoFestivalKeys,
                DimensionalInvasionKeys = DimensionalInvasionKeys,
                AscensionAttemptsRemaining = AscensionAttemptsRemaining,
                AbyssTimeRemainingMilliseconds = AbyssTimeRemainingMilliseconds,
                AbyssTimeObservedAtUtc = AbyssTimeObservedAtUtc,
                AbyssActive = AbyssActive,
                CurrentMapId = CurrentMapId,
                SupplyUrgentCompleted = SupplyUrgentCompleted,
                SupplyUrgentTotal = SupplyUrgentTotal,
                SupplyUrgentTabId = SupplyUrgentTabId,
                SupplyWeeklyCompleted = SupplyWeeklyCompleted,
                SupplyWeeklyTotal = SupplyWeeklyTotal,
                SupplyWeeklyTabId = SupplyWeeklyTabId,
                ArenaSoloWins = ArenaSoloWins,
                ArenaTeamWins = ArenaTeamWins,
                CharacterRawCounters = CloneRawCounters(CharacterRawCounters),
                ServerRawCounters = CloneRawCounters(ServerRawCounters),
                CharacterValues = CloneValues(CharacterValues),
            };
        }

        /// <summary>
        /// Used when loading cache: persisted values fill gaps, but live packet pushes
        /// that arrive earlier remain authoritative.
        /// </summary>
        public void FillMissingFrom(ContentCounterState other)
        {
            // ??= assigns only when this side is null. Example: this Kinah null and other Kinah
            // 500 gives 500; this Kinah 10 stays 10 whatever other holds.
            OdyleEntityId ??= other.OdyleEntityId;
            OdyleBase ??= other.OdyleBase;
            OdyleDynamic ??= other.OdyleDynamic;
            OdyleTotal ??= other.OdyleTotal;
            OdyleObservedAtUtc ??= other.OdyleObservedAtUtc;
            Kinah ??= other.Kinah;
            AbyssPoints ??= other.AbyssPoints;
            DailyKinahEarned ??= other.DailyKinahEarned;
            DailyAbyssPointsEarned ??= other.DailyAbyssPointsEarned;
            DailyAbyssPointsCap ??= other.DailyAbyssPointsCap;
            DailyDungeonEntriesRemaining ??= other.DailyDungeonEntriesRemaining;
            NightmareAttemptsRemaining ??= other.NightmareAttemptsRemaining;
            NightmareTickets ??= other.NightmareTickets;
            ShugoFestivalKeys ??= other.ShugoFestivalKeys;
            DimensionalInvasionKeys ??= other.DimensionalInvasionKeys;
            AscensionAttemptsRemaining ??= other.AscensionAttemptsRemaining;
            AbyssTimeRemainingMilliseconds ??= other.AbyssTimeRemainingMilliseconds;
            AbyssTimeObservedAtUtc ??= other.AbyssTimeObservedAtUtc;
            AbyssActive ??= other.AbyssActive;
            CurrentMapId ??= other.CurrentMapId;
            SupplyUrgentCompleted ??= other.SupplyUrgentCompleted;
            SupplyUrgentTotal ??= other.SupplyUrgentTotal;
            SupplyUrgentTabId ??= other.SupplyUrgentTabId;
            SupplyWeeklyCompleted ??= other.SupplyWeeklyCompleted;
            SupplyWeeklyTotal ??= other.SupplyWeeklyTotal;
            SupplyWeeklyTabId ??= other.SupplyWeeklyTabId;
            ArenaSoloWins ??= other.ArenaSoloWins;
            ArenaTeamWins ??= other.ArenaTeamWins;
            // With overwriteWithNewer false, only ids missing here are added; existing entries are
            // kept even when other's copy is newer. Derived values are not rebuilt here.
            MergeRawCounters(CharacterRawCounters, other.CharacterRawCounters, overwriteWithNewer: false);
            MergeRawCounters(ServerRawCounters, other.ServerRawCounters, overwriteWithNewer: false);
            MergeValues(CharacterValues, other.CharacterValues, overwriteWithNewer: false);
        }

        /// <summary>
        /// Carries live decoder values onto a display state: every value other has overwrites this
        /// one, and values other has not seen are kept. Raw counters merge with newer ones winning.
        /// </summary>
        public void ApplyKnownFrom(ContentCounterState other)
        {
            // other ?? this: a null in other keeps the current value, while any non-null value,
            // zero included, overwrites it. Example: other Kinah 0 replaces this Kinah 500.
            OdyleEntityId = other.OdyleEntityId ?? OdyleEntityId;
            OdyleBase = other.OdyleBase ?? OdyleBase;
            OdyleDynamic = other.OdyleDynamic ?? OdyleDynamic;
            OdyleTotal = other.OdyleTotal ?? OdyleTotal;
            OdyleObservedAtUtc = other.OdyleObservedAtUtc ?? OdyleObservedAtUtc;
            Kinah = other.Kinah ?? Kinah;
            AbyssPoints = other.AbyssPoints ?? AbyssPoints;
            DailyKinahEarned = other.DailyKinahEarned ?? DailyKinahEarned;
            DailyAbyssPointsEarned = other.DailyAbyssPointsEarned ?? DailyAbyssPointsEarned;
            DailyAbyssPointsCap = other.DailyAbyssPointsCap ?? DailyAbyssPointsCap;
            DailyDungeonEntriesRemaining = other.DailyDungeonEntriesRemaining ?? DailyDungeonEntriesRemaining;
            NightmareAttemptsRemaining = other.NightmareAttemptsRemaining ?? NightmareAttemptsRemaining;
            NightmareTickets = other.NightmareTickets ?? NightmareTickets;
            ShugoFestivalKeys = other.ShugoFestivalKeys ?? ShugoFestivalKeys;
            DimensionalInvasionKeys = other.DimensionalInvasionKeys ?? DimensionalInvasionKeys;
            AscensionAttemptsRemaining = other.AscensionAttemptsRemaining ?? AscensionAttemptsRemaining;
            AbyssTimeRemainingMilliseconds = other.AbyssTimeRemainingMilliseconds ?? AbyssTimeRemainingMilliseconds;
            AbyssTimeObservedAtUtc = other.AbyssTimeObservedAtUtc ?? AbyssTimeObservedAtUtc;
            AbyssActive = other.AbyssActive ?? AbyssActive;
            CurrentMapId = other.CurrentMapId ?? CurrentMapId;
            SupplyUrgentCompleted = other.SupplyUrgentCompleted ?? SupplyUrgentCompleted;
            SupplyUrgentTotal = other.SupplyUrgentTotal ?? SupplyUrgentTotal;
            SupplyUrgentTabId = other.SupplyUrgentTabId ?? SupplyUrgentTabId;
            SupplyWeeklyCompleted = other.SupplyWeeklyCompleted ?? SupplyWeeklyCompleted;
            SupplyWeeklyTotal = other.SupplyWeeklyTotal ?? SupplyWeeklyTotal;
            SupplyWeeklyTabId = other.SupplyWeeklyTabId ?? SupplyWeeklyTabId;
            ArenaSoloWins = other.ArenaSoloWins ?? ArenaSoloWins;
            ArenaTeamWins = other.ArenaTeamWins ?? ArenaTeamWins;
            // With overwriteWithNewer true, an entry from other replaces an existing one when its
            // timestamp is newer or equal; older entries from other are dropped, and ids absent
            // here are added.
            MergeRawCounters(CharacterRawCounters, other.CharacterRawCounters, overwriteWithNewer: true);
            MergeRawCounters(ServerRawCounters, other.ServerRawCounters, overwriteWithNewer: true);
            MergeValues(CharacterValues, other.CharacterValues, overwriteWithNewer: true);
        }

        /// <summary>
        /// Server counters are merged independently, newer observations winning, and their
        /// summaries are rebuilt without touching character/local values.
        /// </summary>
        public void ApplyServerScopedFrom(ContentCounterState newer)
        {
            // Only ServerRawCounters changes here; character raw counters, character values and
            // the character-derived fields are left as they are.
            MergeRawCounters(ServerRawCounters, newer.ServerRawCounters, overwriteWithNewer: true);
            // Rebuilding after the merge makes the daily-dungeon and key fields reflect the merged
            // server counters; NightmareTickets is only read, as a fallback.
            RebuildServerDerivedValuesFromRawCounters();

        }

        /// <summary>
        /// Used while replaying persisted server counters: the cache can fill a missing
        /// table update, but any newly observed packet remains newer and authoritative.
        /// </summary>
        public void FillMissingServerScopedFrom(ContentCounterState other)
        {
            // Only server ids missing here are added, so entries already recorded from packets
            // keep their values even when the cache copy is newer.
            MergeRawCounters(ServerRawCounters, other.ServerRawCounters, overwriteWithNewer: false);
            RebuildServerDerivedValuesFromRawCounters();

        }

        /// <summary>
        /// Raw-counter mapping. These IDs were discovered empirically.
        /// </summary>
        public void RebuildDerivedValuesFromRawCounters()
        {
            // These guards replace dictionaries that are null, for example after JSON sets them to
            // null, before the TryGetValue calls below read them.
            CharacterRawCounters ??= new Dictionary<uint, ObservedContentCounter>();
            ServerRawCounters ??= new Dictionary<uint, ObservedContentCounter>();
            CharacterValues ??= new Dictionary<uint, ObservedContentValue>();

            // A null Count is read as zero, and the checked cast throws OverflowException above
            // int.MaxValue before the clamp to zero through the cap. When the counter is absent,
            // the previous value is kept.
            if (CharacterRawCounters.TryGetValue(ContentCounterDecoder.NightmareAttemptsCounterId, out var nightmareAttempt))
                NightmareAttemptsRemaining = Math.Clamp(checked((int)(nightmareAttempt.Count ?? 0)), 0, ContentCounterDecoder.NightmareAttemptCap);

            // Unlike attempts, tickets are not clamped; only the checked cast limits them.
            if (CharacterRawCounters.TryGetValue(ContentCounterDecoder.NightmareTicketsCounterId, out var nightmareTicket))
                NightmareTickets = checked((int)(nightmareTicket.Count ?? 0));

            // The timer is the base time plus the charged time, each null read as zero.
            if (CharacterRawCounters.TryGetValue(ContentCounterDecoder.AbyssTimeRemainingFieldId, out var abyssTimer))
            {
                // Example: 3,600,000 plus 1,800,000 gives 5,400,000 ms, which is 90 minutes and
                // passes the check below.
                var remaining = (abyssTimer.TimeMilliseconds ?? 0)
                    + (abyssTimer.ChargedTimeMilliseconds ?? 0);
                // Seven days is 604,800,000 ms. A larger sum is ignored and both abyss fields keep
                // their previous values. Because of this bound the cast to long below cannot
                // overflow.
                if (remaining <= (ulong)TimeSpan.FromDays(7).TotalMilliseconds)
                {
                    AbyssTimeRemainingMilliseconds = checked((long)remaining);
                    AbyssTimeObservedAtUtc = abyssTimer.ObservedAtUtc;
                }
            }

            // Runs last so NightmareTickets, just derived above, is available as the daily-dungeon
            // fallback.
            RebuildServerDerivedValuesFromRawCounters();
        }

        private void RebuildServerDerivedValuesFromRawCounters()
        {
            // Remaining entries are the cap minus the used count, clamped at zero, so a used count
            // above the cap gives 0 rather than a negative number.
            if (ServerRawCounters.TryGetValue(ContentCounterDecoder.DailyDungeonUsedCounterId, out var dailyDungeonUsed))
            {
                var used = checked((int)(dailyDungeonUsed.Count ?? 0));
                DailyDungeonEntriesRemaining = Math.Clamp(ContentCounterDecoder.DailyDungeonEntryCap - used, 0, ContentCounterDecoder.DailyDungeonEntryCap);
            }
            else if (NightmareTickets is not null)
            {
                DailyDungeonEntriesRemaining = NightmareTickets;
            }

            // Clamped to zero through the cap, with a null count read as zero and an absent
            // counter leaving the field unchanged.
            if (ServerRawCounters.TryGetValue(ContentCounterDecoder.ShugoFestivalKeysCounterId, out var shugoFestivalBox))
                ShugoFestivalKeys = Math.Clamp(checked((int)(shugoFestivalBox.Count ?? 0)), 0, ContentCounterDecoder.ShugoFestivalKeysCap);

            // Same clamping rule as the festival keys, against its own cap.
            if (ServerRawCounters.TryGetValue(ContentCounterDecoder.DimensionalInvasionKeysCounterId, out var dimensionalInvasionBox))
                DimensionalInvasionKeys = Math.Clamp(checked((int)(dimensionalInvasionBox.Count ?? 0)), 0, ContentCounterDecoder.DimensionalInvasionKeysCap);
        }

        /// <summary>Returns true when this raw observation is new.</summary>
        internal bool RecordRawCounter(
            uint id,
            byte flags,
            ulong? timeMilliseconds,
            ulong? chargedTimeMilliseconds,
            uint? count,
            uint? chargedCount,
            DateTime observedAtUtc,
            bool serverScoped)
        {
            // serverScoped chooses the dictionary; the same id recorded with each flag value ends
            // up in both.
            var target = serverScoped ? ServerRawCounters : CharacterRawCounters;
            // ToUniversalTime below leaves Utc values unchanged and converts Local or Unspecified
            // values as local time.
            var value = new ObservedContentCounter
            {
                Id = id,
                Flags = flags,
                TimeMilliseconds = timeMilliseconds,
                ChargedTimeMilliseconds = chargedTimeMilliseconds,
                Count = count,
                ChargedCount = chargedCount,
                ObservedAtUtc = observedAtUtc.ToUniversalTime(),
            };

            // Returns false only when the same id already holds an equal entry, timestamp
            // included. Otherwise the entry is replaced without a timestamp comparison, unlike
            // MergeRawCounters.
            if (target.TryGetValue(id, out var existing) && existing.DataEquals(value))
                return false;

            // Summary properties are not updated here; they change only when
            // RebuildDerivedValuesFromRawCounters runs.
            target[id] = value;
            return true;
        }

        /// <summary>Returns true when this raw observation is new.</summary>
        internal bool RecordCharacterValue(
            uint id,
            uint value,
            DateTime observedAtUtc)
        {
            // Same change detection as RecordRawCounter, for the CharacterValues dictionary.
            var observed = new ObservedContentValue
            {
                Id = id,
                Value = value,
                ObservedAtUtc = observedAtUtc.ToUniversalTime(),
            };

            // Equality includes the timestamp, so the same value observed again later is stored
            // and reported as new.
            if (CharacterValues.TryGetValue(id, out var existing) && existing.DataEquals(observed))
                return false;

            CharacterValues[id] = observed;
            return true;
        }

        /// <summary>Compares persisted content, including raw counters and values.</summary>
        public bool DataEquals(ContentCounterState other)
            => OdyleEntityId == other.OdyleEntityId
                && OdyleBase == other.OdyleBase
                && OdyleDynamic == other.OdyleDynamic
                && OdyleTotal == other.OdyleTotal
                && OdyleObservedAtUtc == other.OdyleObservedAtUtc
                && Kinah == other.Kinah
                && AbyssPoints == other.AbyssPoints
                && DailyKinahEarned == other.DailyKinahEarned
                && DailyAbyssPointsEarned == other.DailyAbyssPointsEarned
                && DailyAbyssPointsCap == other.DailyAbyssPointsCap
                && DailyDungeonEntriesRemaining == other.DailyDungeonEntriesRemaining
                && NightmareAttemptsRemaining == other.NightmareAttemptsRemaining
                && NightmareTickets == other.NightmareTickets
                && ShugoFestivalKeys == other.ShugoFestivalKeys
                && DimensionalInvasionKeys == other.DimensionalInvasionKeys
                && AscensionAttemptsRemaining == other.AscensionAttemptsRemaining
                && AbyssTimeRemainingMilliseconds == other.AbyssTimeRemainingMilliseconds
                && AbyssTimeObservedAtUtc == other.AbyssTimeObservedAtUtc
                && AbyssActive == other.AbyssActive
                && CurrentMapId == other.CurrentMapId
                && SupplyUrgentCompleted == other.SupplyUrgentCompleted
                && SupplyUrgentTotal == other.SupplyUrgentTotal
                && SupplyUrgentTabId == other.SupplyUrgentTabId
                && SupplyWeeklyCompleted == other.SupplyWeeklyCompleted
                && SupplyWeeklyTotal == other.SupplyWeeklyTotal
                && SupplyWeeklyTabId == other.SupplyWeeklyTabId
                && ArenaSoloWins == other.ArenaSoloWins
                && ArenaTeamWins == other.ArenaTeamWins
                && RawCountersEqual(CharacterRawCounters, other.CharacterRawCounters)
                && RawCountersEqual(ServerRawCounters, other.ServerRawCounters)
                && ValuesEqual(CharacterValues, other.CharacterValues);

        // Raw counter payloads can change independently of the derived daily entries,
        // tickets and timers. Saving only those projections would discard the source
        // counters on the next startup.
        private static Dictionary<uint, ObservedContentCounter> CloneRawCounters(
            IReadOnlyDictionary<uint, ObservedContentCounter>? source)
            => source?.ToDictionary(item => item.Key, item => item.Value.Clone()) ?? new();

        /// <summary>
        /// A null source gives an empty dictionary, and each value is cloned so the copy shares no
        /// entries with the source.
        /// </summary>
        private static Dictionary<uint, ObservedContentValue> CloneValues(
            IReadOnlyDictionary<uint, ObservedContentValue>? source)
            => source?.ToDictionary(item => item.Key, item => item.Value.Clone()) ?? new();

        /// <summary>
        /// Example: target has id 7 at 10:00; source has id 7 at 10:05 and id 9 at 09:00. Without
        /// overwrite only id 9 is added; with overwrite id 7 is replaced and id 9 added. Candidates
        /// are cloned so target and source never share instances.
        /// </summary>
        private static void MergeRawCounters(
            Dictionary<uint, ObservedContentCounter> target,
            IReadOnlyDictionary<uint, ObservedContentCounter>? source,
            bool overwriteWithNewer)
        {
            // A null source is a no-op; target must not be null.
            if (source is null)
                return;

            foreach (var (id, candidate) in source)
            {
                if (!target.TryGetValue(id, out var existing)
                    || (overwriteWithNewer && candidate.ObservedAtUtc >= existing.ObservedAtUtc))
                {
                    target[id] = candidate.Clone();
                }
            }
        }

        /// <summary>
        /// Both null, or the same instance, counts as equal. Matching counts plus every left key
        /// being found in right means the key sets are identical, since dictionary keys are unique.
        /// </summary>
        private static bool RawCountersEqual(
            IReadOnlyDictionary<uint, ObservedContentCounter>? left,
            IReadOnlyDictionary<uint, ObservedContentCounter>? right)
        {
            if (ReferenceEquals(left, right))
                return true;
            if (left is null || right is null || left.Count != right.Count)
                return false;

            foreach (var (id, counter) in left)
            {
                if (!right.TryGetValue(id, out var other) || !counter.DataEquals(other))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same rules as MergeRawCounters: add missing ids, and with overwrite also replace when
        /// the candidate is newer or equal; candidates are cloned.
        /// </summary>
        private static void MergeValues(
            Dictionary<uint, ObservedContentValue> target,
            IReadOnlyDictionary<uint, ObservedContentValue>? source,
            bool overwriteWithNewer)
        {
            if (source is null)
                return;

            foreach (var (id, candidate) in source)
            {
                if (!target.TryGetValue(id, out var existing)
                    || (overwriteWithNewer && candidate.ObservedAtUtc >= existing.ObservedAtUtc))
                {
                    target[id] = candidate.Clone();
                }
            }
        }

        /// <summary>
        /// Same comparison as RawCountersEqual, using ObservedContentValue.DataEquals for each
        /// entry.
        /// </summary>
        private static bool ValuesEqual(
            IReadOnlyDictionary<uint, ObservedContentValue>? left,
            IReadOnlyDictionary<uint, ObservedContentValue>? right)
        {
            if (ReferenceEquals(left, right))
                return true;
            if (left is null || right is null || left.Count != right.Count)
                return false;

            foreach (var (id, value) in left)
            {
                if (!right.TryGetValue(id, out var other) || !value.DataEquals(other))
                    return false;
            }

            return true;
        }
    }

    /// <summary>Raw character value observed from an explicit byte-4 status packet.</summary>
    public sealed class ObservedContentValue
    {
        /// <summary>
        /// Matches the CharacterValues key it is stored under in RecordCharacterValue.
        /// </summary>
        public uint Id { get; set; }
        public uint Value { get; set; }
        /// <summary>
        /// Stored in UTC and compared by MergeValues to pick the newer entry.
        /// </summary>
        public DateTime ObservedAtUtc { get; set; }

        /// <summary>
        /// All members are value types, so this copy is independent of the original.
        /// </summary>
        public ObservedContentValue Clone()
            => new()
            {
                Id = Id,
                Value = Value,
                ObservedAtUtc = ObservedAtUtc,
            };

        /// <summary>
        /// The timestamp is part of equality, as in ObservedContentCounter.DataEquals; other must
        /// not be null.
        /// </summary>
        public bool DataEquals(ObservedContentValue other)
            => Id == other.Id && Value == other.Value && ObservedAtUtc == other.ObservedAtUtc;
    }

    /// <summary>
    /// JSON wrapper around one current content-counter snapshot. It is cached work and is
    /// never the source of truth for packet parsing.
    /// </summary>
    public sealed class ContentCounterCache
    {
        /// <summary>
        /// Saved with the snapshot; nothing in this code reads it.
        /// </summary>
        public DateTime SavedAtUtc { get; set; }
        /// <summary>
        /// Defaults to a non-null string so a new cache always has a value to serialize.
        /// </summary>
        public string Source { get; set; } = "";
        /// <summary>
        /// Starts as an empty state, so a newly built cache has a non-null State whose HasAnyData
        /// is false.
        /// </summary>
        public ContentCounterState State { get; set; } = new();
    }
}
