/*
 * Flags and times that say where pet data came from: cache, legacy migration, or this session.
 */
namespace AionDPS.Aion2.Pets;

public sealed record PetReadStatus(
    bool HasCachedCollection,
    bool MigratedFromLegacyCache,
    bool SnapshotSeenThisSession,
    DateTime? LastSnapshotAtUtc,
    bool SoulGainSeenThisSession,
    DateTime? LastSoulGainAtUtc);
