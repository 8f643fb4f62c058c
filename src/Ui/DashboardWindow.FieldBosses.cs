using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Research;

namespace AionDPS.Ui;

public partial class DashboardWindow
{
    /// <summary>A boss reading as the launcher's timer page lists it: its catalog entry and who it is for.</summary>
    internal sealed record FieldBossBrowserEntry(FieldBossCatalogEntry Boss, FieldBossAudience Audience);

    /// <summary>
    /// The Abyss maps, whose whole boss list the server sends on entry, so each boss there is
    /// tracked even before it has a timer.
    /// </summary>
    private static bool IsTrackedFieldBossMap(uint mapId) => FieldBossIsAbyss(mapId);

    /// <summary>The open maps of either faction, where a field boss is for anyone on the map.</summary>
    private static bool IsPublicFieldBossMap(uint mapId) => PetMapCatalog.Find(mapId)?.Faction is "Elyos" or "Asmodian";

    /// <summary>
    /// A boss whose catalog tag says "Relíquia" guards a relic; one with a scheduled shared event
    /// (the Abyss watcher, guardian and siege bosses) belongs to that content; any other is a
    /// public field boss.
    /// </summary>
    private static FieldBossBrowserEntry BuildFieldBossBrowserEntry(FieldBossSnapshot snapshot, FieldBossReading reading)
    {
        var boss = FieldBossEntry(snapshot, reading);
        var audience = string.Equals(boss.Tag, "Relíquia", StringComparison.OrdinalIgnoreCase)
            ? FieldBossAudience.RelicBoss
            : AbyssScheduleEventId(reading.Id) is not null
                ? FieldBossAudience.SharedContentBoss
                : FieldBossAudience.PublicFieldBoss;
        return new FieldBossBrowserEntry(boss, audience);
    }

    /// <summary>
    /// One boss for the launcher's timer page: who and where it is, whether it is up, when a dead
    /// one returns (from the game's time or the Abyss schedule) and whether its alert is on. A boss
    /// on an open map of the other faction is marked as enemy territory.
    /// </summary>
    private object BuildFieldBossLiveState(FieldBossSnapshot snapshot, FieldBossReading reading, FieldBossBrowserEntry entry, string? playerFaction)
    {
        var now = DateTimeOffset.UtcNow;
        var returnAt = ResolveFieldBossReturnAt(snapshot.MapId, reading, now);
        var mapFaction = PetMapCatalog.Find(snapshot.MapId)?.Faction;
        return new
        {
            id = reading.Id,
            name = entry.Boss.Name,
            map = entry.Boss.Map,
            tag = entry.Boss.Tag,
            imageUrl = entry.Boss.ImageUrl,
            enemyTerritory = IsPublicFieldBossMap(snapshot.MapId) && playerFaction is not null && mapFaction != playerFaction,
            alive = reading.Alive,
            status = reading.Alive ? "Ativo" : returnAt is { } at ? FormatRemaining(at - now) : "Aguardando horário",
            alertEnabled = !_disabledFieldBossNotifications.Contains(reading.Id),
        };
    }
}
