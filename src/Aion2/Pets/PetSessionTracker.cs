/*
 * Counts, per character key, the souls and level changes seen after that character's pet
 * collection was first captured. Observe compares each full collection with the stored baseline,
 * then makes that collection the new baseline. ObserveGains adds explicit gains and also replaces
 * the baseline, so the next Observe does not count them again. Both paths record events newest
 * first, capped at 20, plus per-pet totals through RecordPetGain, all under one lock. SnapshotAll
 * hands out deep copies, so callers never touch live state.
 */
namespace AionDPS.Aion2.Pets;

/// <summary>One soul gain or level change of a pet, confirmed by the protocol after this session's baseline.</summary>
public sealed class PetSoulEvent
{
    public int PetId { get; set; }
    public int Souls { get; set; }
    /// <summary>
    /// Null when the level did not rise; Souls can be 0 for an event that only carries a level
    /// change.
    /// </summary>
    public int? NewLevel { get; set; }
    public bool NewPet { get; set; }
    public DateTime ObservedAtUtc { get; set; }
    public PetSoulEvent Clone() => new()
    {
        PetId = PetId, Souls = Souls,
        NewLevel = NewLevel, NewPet = NewPet, ObservedAtUtc = ObservedAtUtc
    };
}

/// <summary>Pet-sanctum souls earned by one pet since the session baseline.</summary>
public sealed class PetSessionPetState
{
    public int PetId { get; set; }
    public int Souls { get; set; }
    public int ConfirmedGains { get; set; }
    public DateTime LastObservedAtUtc { get; set; }

    public PetSessionPetState Clone() => new()
    {
        PetId = PetId,
        Souls = Souls,
        ConfirmedGains = ConfirmedGains,
        LastObservedAtUtc = LastObservedAtUtc
    };
}

/// <summary>Pet-sanctum souls earned by one character since it was first captured.</summary>
public sealed class PetSessionState
{
    public string CharacterKey { get; set; } = "";
    public DateTime StartedAtUtc { get; set; }
    public int Souls { get; set; }
    /// <summary>
    /// Computed from Recent, which holds at most 20 events, so older level-ups drop out of this
    /// count once they are trimmed.
    /// </summary>
    public int LevelUps => Recent.Count(item =>
        item.NewLevel is > 0 && !item.NewPet);
    public int NewPets => Recent.Count(item => item.NewPet);
    public List<PetSoulEvent> Recent { get; set; } = [];
    public Dictionary<int, PetSessionPetState> Pets { get; set; } = [];

    /// <summary>
    /// Recent and Pets are copied item by item; LevelUps and NewPets are derived from Recent and
    /// need no copy.
    /// </summary>
    public PetSessionState Clone() => new()
    {
        CharacterKey = CharacterKey,
        StartedAtUtc = StartedAtUtc,
        Souls = Souls,
        Recent = [.. Recent.Select(item => item.Clone())],
        Pets = Pets.ToDictionary(pair => pair.Key, pair => pair.Value.Clone())
    };
}

/// <summary>
/// Tracks monster souls confirmed after this exact character profile was
/// captured. Existing collection is the subtraction baseline; any increase seen
/// afterwards is session progress. Profiles are never started or stopped
/// manually — every character gets its own natural independent stream.
/// </summary>
public sealed class PetSessionTracker
{
    private sealed class CharacterSession
    {
        /// <summary>
        /// Null when ObserveGains created the session before any full collection arrived.
        /// </summary>
        public PetCollectionState? Baseline { get; set; }
        public PetSessionState State { get; set; } = new();
    }

    private readonly object _gate = new();
    /// <summary>
    /// Ordinal comparison: keys differing only in case are separate characters.
    /// </summary>
    private readonly Dictionary<string, CharacterSession> _sessions = new(StringComparer.Ordinal);

    public void Observe(string characterKey, PetCollectionState collection,
                        DateTime observedAtUtc)
    {
        // An empty collection is ignored, so it can never become a baseline.
        if (string.IsNullOrWhiteSpace(characterKey) || collection.Pets.Count == 0) return;
        lock (_gate)
        {
            // The first capture records no events; everything already collected is the baseline.
            if (!_sessions.TryGetValue(characterKey, out var session))
            {
                // First capture establishes the subtraction baseline.
                session = new CharacterSession
                {
                    Baseline = collection.Clone(),
                    State = new PetSessionState
                    {
                        CharacterKey = characterKey,
                        StartedAtUtc = observedAtUtc.ToUniversalTime()
                    }
                };
                _sessions[characterKey] = session;
                return;
            }
            var previous = session.Baseline;
            // A session started by ObserveGains has no baseline, so its first full collection only
            // becomes the baseline.
            if (previous is null) { session.Baseline = collection.Clone(); return; }
            foreach (var current in collection.Pets)
            {
                int petId = current.Key;
                var currentPet = current.Value;
                previous.Pets.TryGetValue(petId, out var previousPet);
                // A pet missing from the baseline counts all its souls, and a drop counts as 0:
                // from 40 to 55 gives 15, and from 40 to 30 gives 0.
                int gain = Math.Max(0, currentPet.Souls - (previousPet?.Souls ?? 0));
                int? level = previousPet is not null && currentPet.Level > previousPet.Level
                    ? currentPet.Level : null;
                // A pet missing from the baseline that has no souls yet gets level null and gain
                // 0, so it is skipped below even though newPet is true.
                bool newPet = currentPet.Level > 0 && (previousPet is null || previousPet.Level <= 0);
                if (gain <= 0 && level is null) continue;
                session.State.Souls += gain;
                // Only positive gains reach the per-pet row, so ConfirmedGains counts soul events,
                // not level-only ones.
                if (gain > 0) RecordPetGain(session.State, petId, gain, observedAtUtc);
                // Inserting at 0 keeps Recent newest first, so the trim below discards the oldest
                // events.
                session.State.Recent.Insert(0, new PetSoulEvent
                {
                    PetId = petId, Souls = gain, NewLevel = level, NewPet = newPet,
                    ObservedAtUtc = observedAtUtc.ToUniversalTime()
                });
            }
            if (session.State.Recent.Count > 20)
                session.State.Recent.RemoveRange(20, session.State.Recent.Count - 20);
            // The baseline is replaced only after every pet has been compared against the old one.
            session.Baseline = collection.Clone();
        }
    }

    /// <summary>Add confirmed post-capture soul deltas.</summary>
    public void ObserveGains(string characterKey, IReadOnlyList<PetSoulGain> gains,
                             PetCollectionState collection, DateTime observedAtUtc)
    {
        // Without gains nothing happens, not even session creation.
        if (string.IsNullOrWhiteSpace(characterKey) || gains.Count == 0) return;
        lock (_gate)
        {
            // Created without a baseline, so the next Observe sets one instead of diffing against
            // nothing.
            if (!_sessions.TryGetValue(characterKey, out var session))
            {
                session = new CharacterSession
                {
                    State = new PetSessionState
                    {
                        CharacterKey = characterKey,
                        StartedAtUtc = observedAtUtc.ToUniversalTime()
                    }
                };
                _sessions[characterKey] = session;
            }
            foreach (var gain in gains)
            {
                // Gains are added as given, without clamping; their events leave NewLevel and
                // NewPet at their defaults.
                session.State.Souls += gain.Souls;
                RecordPetGain(session.State, gain.PetId, gain.Souls, observedAtUtc);
                session.State.Recent.Insert(0, new PetSoulEvent
                {
                    PetId = gain.PetId,
                    Souls = gain.Souls,
                    ObservedAtUtc = observedAtUtc.ToUniversalTime()
                });
            }
            if (session.State.Recent.Count > 20)
                session.State.Recent.RemoveRange(20, session.State.Recent.Count - 20);
            // Replacing the baseline here keeps the next Observe from counting these souls a
            // second time. An empty collection is no baseline: the next full capture sets one.
            if (collection.Pets.Count > 0) session.Baseline = collection.Clone();
        }
    }

    public IReadOnlyList<PetSessionState> SnapshotAll()
    {
        // Copies are made under the lock, so each snapshot is consistent with itself.
        lock (_gate) return _sessions.Values.Select(session => session.State.Clone()).ToArray();
    }

    private static void RecordPetGain(PetSessionState state, int petId, int souls,
                                      DateTime observedAtUtc)
    {
        if (!state.Pets.TryGetValue(petId, out var row))
        {
            row = new PetSessionPetState { PetId = petId };
            state.Pets[petId] = row;
        }
        // checked turns an int overflow into an OverflowException instead of a wrapped total.
        row.Souls = checked(row.Souls + souls);
        row.ConfirmedGains++;
        row.LastObservedAtUtc = observedAtUtc.ToUniversalTime();
    }
}
