/*
 * Builds the pet and map state that the launcher shell shows, and loads character artwork for its
 * character page. LauncherPetState reads collection snapshots, sessions, radar and read status
 * from the meter, plus sightings from disk and the static catalogs. It turns them into one
 * anonymous object, which SendLauncherPetState posts under "pets". Collection changes and map
 * refreshes resend that state only while the shell is ready and showing a page that uses it.
 * Static helpers map abyss boss ids to schedule events and pick a field boss faction from current
 * or recently observed maps.
 */
using System.Windows;
using AionDPS.Aion2;
using AionDPS.Aion2.Pets;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;

namespace AionDPS.Ui;

public partial class DashboardWindow : Window
{
    /// <summary>
    /// Rebuilds everything on each call, including reloading the sighting store from its default
    /// path, so the cost grows with catalog and sighting size. A null mapAssetBaseUrl falls back to
    /// the built-in asset base passed to the map database.
    /// </summary>
    private object LauncherPetState(string? mapAssetBaseUrl = null)
    {
        var snapshots = _meter.GetPetCollectionSnapshots();
        // activeKey is set only when the confirmed local name is non-blank. The server id falls
        // back to 0 when the local character is unknown, and the key is built the same way as each
        // character entry's key so the shell can match them.
        var activeKey = _meter.CharacterDirectory?.ConfirmedLocalCharacterName is { } activeName &&
            !string.IsNullOrWhiteSpace(activeName)
                ? PetCollectionStore.Key(activeName, _meter.CharacterDirectory?.LocalCharacter?.ServerId ?? 0)
                : null;
        // Sorting by Id after Order keeps pets with equal Order in a stable sequence between
        // calls.
        var catalogPets = PetCatalog.All.Values.OrderBy(pet => pet.Order).ThenBy(pet => pet.Id).ToArray();
        // A lookup returns an empty sequence for an absent template id, so sources that were never
        // sighted need no special case below.
        var sightings = PetSightingStore.Load(PetSightingStore.DefaultPath).ToLookup(item => item.TemplateId);
        // Keys are compared ordinally, so they are case-sensitive. Each CharacterKey must be
        // unique, because ToDictionary throws on duplicates.
        var sessions = _meter.GetPetSessions().ToDictionary(
            session => session.CharacterKey,
            StringComparer.Ordinal);
        var radar = _meter.GetPetRadarState();
        var readStatus = _meter.GetPetReadStatus();
        // Messages are chosen by priority: a snapshot seen this session wins over soul gains,
        // which win over a cached collection (split by whether it was migrated). Otherwise the
        // code is still waiting. Example: no snapshot but a soul gain seen gives the second
        // message, whatever the cache flags say.
        var readStatusLabel = readStatus.SnapshotSeenThisSession
            ? "Coleção completa confirmada pelo jogo nesta sessão."
            : readStatus.SoulGainSeenThisSession
                ? "Cache restaurado; ganhos de alma estão chegando em tempo real."
                : readStatus.HasCachedCollection
                    ? readStatus.MigratedFromLegacyCache
                        ? "Coleção importada do cache local; aguardando confirmação direta do jogo."
                        : "Última coleção restaurada; aguardando nova confirmação do jogo."
                    : "Aguardando o primeiro snapshot completo da coleção.";
        // These property names are the field names of the posted state, so renaming one changes
        // what the receiving page sees. Characters are listed with the most recent capture first.
        return new
        {
            activeKey,
            pinnedPetIds = _meter.GetPinnedPetIds(),
            catalog = catalogPets.Select(pet =>
            {
                // Fetched once and reused for both the distinct source categories and the detailed
                // source list.
                var sources = PetCatalog.SourcesFor(pet.Id);
                return new
                {
                    id = pet.Id,
                    displayName = pet.DisplayName,
                    genus = pet.Genus,
                    order = pet.Order,
                    iconUrl = pet.IconUrl,
                    soulItem = pet.SoulItem,
                    sourceKinds = sources
                        .Select(PetCatalog.SourceCategory)
                        .Distinct(StringComparer.Ordinal)
                        .ToArray(),
                    sources = sources.Select(source =>
                    {
                        // Materialized once because it is enumerated twice: for the distinct map
                        // keys and for the raw sighting list. Sightings whose map is not in
                        // PetMapCatalog still appear in sightings but add no map key.
                        var observed = sightings[source.Id].ToArray();
                        return new
                        {
                            id = source.Id,
                            displayName = source.DisplayName,
                            name = source.Name,
                            level = source.Level,
                            grade = source.Grade,
                            portraitUrl = source.PortraitUrl,
                            zones = source.Zones,
                            dungeonIds = source.DungeonIds,
                            kind = PetCatalog.SourceCategory(source),
                            mapKeys = observed
                                .Select(item => PetMapCatalog.Find(item.MapId)?.Key)
                                .Where(key => key != null)
                                .Distinct(StringComparer.Ordinal)
                                .ToArray(),
                            sightings = observed.Select(item => new
                            {
                                mapId = item.MapId,
                                x = item.X,
                                y = item.Y,
                                seen = item.LastSeenAtUtc
                            }).ToArray()
                        };
                    }).ToArray()
                };
            }).ToArray(),
            detector = new
            {
                mapId = "0x0090",
                methodReady = true,
                snapshotSeen = readStatus.SnapshotSeenThisSession,
                lastSnapshotUtc = readStatus.LastSnapshotAtUtc,
                soulMethodId = "0x0D90",
                soulsSeen = readStatus.SoulGainSeenThisSession,
                lastSoulGainUtc = readStatus.LastSoulGainAtUtc,
                cacheRestored = readStatus.HasCachedCollection,
                cacheMigrated = readStatus.MigratedFromLegacyCache,
                status = readStatusLabel
            },
            camera = new
            {
                mapId = radar.CurrentMapId,
                x = radar.X,
                y = radar.Y,
                fixUtc = radar.FixAtUtc,
                headingDegrees = radar.HeadingDegrees,
                headingUtc = radar.HeadingAtUtc,
                fixAgeMs = radar.FixAgeMs,
                headingAgeMs = radar.HeadingAgeMs,
                fixSource = radar.FixSource,
                headingSource = radar.HeadingSource,
                monsters = radar.Monsters.Select(monster => new
                {
                    entityId = monster.EntityId,
                    templateId = monster.TemplateId,
                    petId = monster.PetId,
                    name = monster.Name,
                    x = monster.X,
                    y = monster.Y,
                    distanceMeters = monster.DistanceMeters,
                    bearingDegrees = monster.BearingDegrees,
                    pinned = monster.Pinned,
                    soulsNeeded = monster.SoulsNeeded,
                    seen = monster.SeenAtUtc
                }).ToArray()
            },
            map = _launcherMapDatabase.LauncherState(
                _launcherMapRegionKey,
                radar.CurrentMapId,
                radar.X,
                radar.Y,
                radar.FixAtUtc,
                radar.Monsters,
                mapAssetBaseUrl ?? "https://map-assets.a2overlay.local/api/game-data/assets"),
            characters = snapshots.OrderByDescending(snapshot => snapshot.LastCapturedAtUtc).Select(snapshot =>
            {
                // The character key is built from Name and ServerId, matching how activeKey is
                // formed.
                var collection = snapshot.Collection;
                // When there is no session for this character, TryGetValue leaves session null and
                // the entry's session field is emitted as null.
                sessions.TryGetValue(PetCollectionStore.Key(snapshot.Name, snapshot.ServerId), out var session);
                // serverName falls back to a fixed label whenever ServerId is 0 or negative, so
                // Aion2Servers.NameOf is only asked about positive ids.
                return new
                {
                    key = PetCollectionStore.Key(snapshot.Name, snapshot.ServerId),
                    name = snapshot.Name,
                    serverId = snapshot.ServerId,
                    serverName = snapshot.ServerId > 0 ? Aion2Servers.NameOf(snapshot.ServerId) : "Servidor não identificado",
                    capturedAtUtc = snapshot.LastCapturedAtUtc,
                    collection.ActivePetId,
                    collection.ActiveInsightPreset,
                    insightLocks = collection.InsightLocks.Select(pair => new { key = pair.Key, locked = pair.Value }).ToArray(),
                    insightResources = collection.InsightResources.Select(pair => new { key = pair.Key, count = pair.Value }).ToArray(),
                    insightGroups = collection.InsightGroups.Select(group => new
                    {
                        group = group.Group,
                        name = PetInsightCatalog.GroupName(group.Group),
                        level = group.Level,
                        experience = group.Experience,
                        presets = group.Presets.Select(preset => new
                        {
                            preset = preset.Preset,
                            slots = preset.Slots.Select(slot => new
                            {
                                slot = slot.Slot,
                                tier = slot.Tier,
                                stat = slot.StatId,
                                statName = PetInsightCatalog.StatName(slot.StatId),
                                value = slot.Value,
                                flags = slot.Flags
                            }).ToArray()
                        }).ToArray()
                    }).ToArray(),
                    insightEffects = PetInsightCatalog.AppliedEffects(collection),
                    obtained = collection.Obtained,
                    collectionObtained = collection.CollectionObtained,
                    collectionTotal = collection.CollectionTotal,
                    collectionMaxLevel = collection.CollectionMaxLevel,
                    collectionStarted = collection.CollectionStarted,
                    specialObtained = collection.SpecialObtained,
                    maxLevel = collection.MaxLevel,
                    started = collection.Started,
                    session = session == null ? null : new
                    {
                        startedAtUtc = session.StartedAtUtc,
                        souls = session.Souls,
                        levelUps = session.LevelUps,
                        newPets = session.NewPets,
                        recent = session.Recent.Select(item => new
                        {
                            petId = item.PetId,
                            souls = item.Souls,
                            newLevel = item.NewLevel,
                            newPet = item.NewPet,
                            at = item.ObservedAtUtc
                        }).ToArray()
                    },
                    pets = collection.Pets.Select(pair => new
                    {
                        id = pair.Key,
                        level = pair.Value.Level,
                        souls = pair.Value.Souls,
                        next = pair.Value.Next,
                        toNext = pair.Value.ToNext,
                        toMax = pair.Value.ToMax
                    }).ToArray()
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// The same "pets" payload serves both the pets page and the map page, since it carries the map
    /// and radar sections too.
    /// </summary>
    private void SendLauncherPetState() => PostLauncherState("pets", LauncherPetState());

    /// <summary>
    /// Resends only when the map page is showing. Otherwise the refreshed data goes out with the
    /// next pet state send.
    /// </summary>
    private async Task RefreshLauncherMapAsync()
    {
        // Awaited first, so the state sent below already reflects the refreshed region.
        await _launcherMapDatabase.RefreshAsync(_launcherMapRegionKey);
        if (_launcherShellReady && _launcherCurrentPage == "map")
            SendLauncherPetState();
    }

    /// <summary>
    /// Marshals onto the UI dispatcher before touching launcher state, so it can be raised from any
    /// thread.
    /// </summary>
    private void OnPetCollectionChanged()
    {
        // Skipped once the dispatcher is shutting down, so no work is queued onto a closing
        // window.
        if (Dispatcher.HasShutdownStarted)
            return;

        // The operation is fire-and-forget. The page check runs inside the callback, so it sees
        // the page current when the callback executes, not when the event fired.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            // Both the pets and map pages render this payload, so either page triggers a resend.
            if (_launcherShellReady && _launcherCurrentPage is "pets" or "map")
                SendLauncherPetState();
        }));
    }

    /// <summary>
    /// Artwork is cached under a "name:serverId" key compared without case. A fetch happens only
    /// when the local character changes or no artwork is held yet.
    /// </summary>
    private async Task RefreshLauncherCharacterArtworkAsync()
    {
        var directory = _meter.CharacterDirectory;
        var character = directory?.LocalCharacter;
        // Characters with an unknown or non-positive server id are skipped entirely.
        if (directory is null || character is null || character.ServerId <= 0) return;

        var key = $"{character.Name}:{character.ServerId}";
        // Returns early only when the key matches and artwork is actually present, so an earlier
        // failed fetch is retried.
        if (string.Equals(_launcherArtworkKey, key, StringComparison.OrdinalIgnoreCase) &&
            _launcherCharacterArtwork is not null)
            return;

        // Passes the board ids from the local daevanion list along with name and server.
        var artwork = await Aion2OfficialArtworkClient.FetchAsync(
            character.Name,
            character.ServerId,
            directory.LocalDaevanion.Select(board => board.BoardId).ToArray());
        // The local character can change during the await. It is re-read so a late result for a
        // previous character is dropped instead of overwriting the cache.
        var currentCharacter = _meter.CharacterDirectory?.LocalCharacter;
        // A null fetch result also returns here, which leaves any earlier key and artwork
        // untouched.
        if (artwork is null ||
            currentCharacter is null ||
            !key.Equals($"{currentCharacter.Name}:{currentCharacter.ServerId}", StringComparison.OrdinalIgnoreCase))
            return;

        // Key and artwork are assigned together only after the check, keeping them consistent for
        // the early-return test above.
        _launcherArtworkKey = key;
        _launcherCharacterArtwork = artwork;
        // Posts immediately only if the character page is showing. Otherwise the stored artwork is
        // used later.
        if (_launcherShellReady && _launcherCurrentPage == "character")
            PostLauncherState("character", LauncherCharacterState());
    }

    /// <summary>
    /// Maps specific boss ids to schedule event ids. Example: 2004 yields "guardian_nahma", and any
    /// id outside 2002–2008 yields null.
    /// </summary>
    internal static string? AbyssScheduleEventId(uint bossId) => bossId switch
    {
        2002 => "watcher_kairah",
        2003 or 2004 or 2005 => "guardian_nahma",
        2006 or 2007 or 2008 => "siege_bosses",
        _ => null
    };

    /// <summary>
    /// A null id returns true, since it never equals the excluded id. Only "watcher_kairah", in any
    /// casing, is filtered out.
    /// </summary>
    internal static bool IncludeScheduledEventInLauncher(string? id) =>
        !string.Equals(id, "watcher_kairah", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every boss with a schedule event gets a 5 minute offset, including 2002 even though its
    /// event is hidden from the launcher. Unmapped bosses get 0.
    /// </summary>
    internal static int AbyssScheduleOffsetMinutes(uint bossId) =>
        AbyssScheduleEventId(bossId) != null ? 5 : 0;

    /// <summary>
    /// Returns the current map's faction when it is Elyos or Asmodian. Otherwise it uses the
    /// faction of the most recently observed snapshot whose map has one of those factions, or null
    /// if none has.
    /// </summary>
    internal static string? PreferredFieldBossFaction(uint? currentMapId, IReadOnlyList<FieldBossSnapshot> snapshots)
    {
        var current = PetMapCatalog.Find(currentMapId);
        // Unknown maps or maps with any other faction fall through to the snapshot search.
        if (current?.Faction is "Elyos" or "Asmodian")
            return current.Faction;

        // The null-forgiving Region access is backed by the Where filter, which keeps only items
        // whose Region has a matching faction.
        return snapshots
            .Select(snapshot => new
            {
                snapshot.ObservedAtUtc,
                Region = PetMapCatalog.Find(snapshot.MapId)
            })
            .Where(item => item.Region?.Faction is "Elyos" or "Asmodian")
            .OrderByDescending(item => item.ObservedAtUtc)
            .Select(item => item.Region!.Faction)
            .FirstOrDefault();
    }
}
