using System.Windows;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.History;

namespace AionDPS.Ui;

/// <summary>Which targets are bosses, when a boss pull starts a new fight, and the fight history's view of the meter.</summary>
public partial class MainWindow
{
    /// <summary>A target from the boss catalog, by its NPC template or, failing that, by its name.</summary>
    private bool IsKnownBoss(string name, int targetId) =>
        BossInfoOf(targetId) is not null || Aion2BossCatalog.FindByBossName(name) is not null;

    /// <summary>A catalog boss the boss filter lists and the target selection locks on.</summary>
    private static bool IsMobBossFilterTarget(int targetId, Aion2EntityDirectory? directory) =>
        directory?.BossNpcIdOf(targetId) is not null;

    /// <summary>A summon or decoy that belongs to a player is no fight of its own.</summary>
    private static bool ShouldExcludeCombatDecoyTarget(int targetId, Aion2EntityDirectory? directory) =>
        directory?.SummonOwnerOf(targetId) is not null;

    /// <summary>
    /// A batch that hits a boss the meter holds no hits on, while no other boss fight is still
    /// going, or a boss pulled again after its HP reset (a wipe), starts a new fight.
    /// </summary>
    private bool StartsNewBossPull(IReadOnlyList<DamageEvent> damage)
    {
        if (_source?.Entities is not Aion2EntityDirectory directory || _aggregator.Events.Count == 0) return false;
        foreach (var bossId in damage.Where(hit => !hit.IsHeal).Select(hit => hit.TargetObjectId).Distinct())
        {
            if (!IsMobBossFilterTarget(bossId, directory)) continue;
            var lastHit = _aggregator.Events.Where(ev => !ev.IsHeal && ev.TargetObjectId == bossId)
                .Select(ev => (DateTime?)ev.Timestamp).LastOrDefault();
            if (lastHit is null ? !BossFightUnfinished(bossId)
                : directory.HitPoints.ResetsOf(bossId) is { Count: > 0 } resets && resets[^1] > lastHit)
                return true;
        }
        return false;
    }

    /// <summary>
    /// What the fight recorder needs from the live capture. A completed content's boss is a boss
    /// that was defeated, in its instance, under its catalog name.
    /// </summary>
    private FightContext BuildFightContext(PendingContentCompletion? completion)
    {
        var directory = _source?.Entities as Aion2EntityDirectory;
        bool IsCompleted(int id) => completion?.EntityId == id;
        string? NameOf(int id) => IsCompleted(id) ? completion!.HistoryTargetName
            : BossInfoOf(id)?.Name ?? (directory?.HasName(id) == true ? directory.NameFor(id)
                : _targetNames.GetValueOrDefault(id)
                    ?? (directory?.NpcIdOf(id) is { } npc ? Aion2NameLocalization.MonsterName(npc, $"0x{id:X8}") : null));
        bool IsSelf(int id) => directory is not null && (directory.IsLocalPlayer(id) || directory.InferLocalPlayer() == id);
        string? OwnFaction() => directory?.InferLocalPlayer() is { } own ? directory.FactionOf(own) : null;
        string? Text(string? value) => string.IsNullOrEmpty(value) ? null : value;
        return new FightContext(
            NameOf,
            id => directory?.ClassOf(id),
            id => directory?.FactionOf(id),
            IsPlayer,
            IsSelf,
            id => directory?.FactionOf(id) is { } faction && OwnFaction() is { } own && faction != own,
            // Only catalog bosses and training targets reach this check, and neither is a guide.
            _ => false,
            id => IsCompleted(id) || IsMobBossFilterTarget(id, directory),
            (id, name) => directory?.NpcIdOf(id) is { } npc && Aion2TrainingCatalog.IsTrainingDummy(npc)
                || Aion2TrainingCatalog.LooksLikeTrainingName(name),
            (id, from, to) => IsCompleted(id)
                || _kills.Any(kill => kill.VictimObjectId == id && kill.Timestamp >= from && kill.Timestamp <= to)
                || directory?.HitPoints.SamplesAround(id, from, to).Any(sample => sample.Hp <= 0) == true,
            id => IsCompleted(id) ? Text(completion!.Instance) : Text(BossInfoOf(id)?.Instance),
            id => IsCompleted(id) ? Text(completion!.ContentType) : Text(BossInfoOf(id)?.ContentType),
            "aion2",
            Aion2ServerName(),
            directory is null ? null : (id, from, to) =>
                directory.HitPoints.SamplesAround(id, from, to).Select(sample => (sample.At, sample.Hp)).ToList(),
            _abyssPvpSnapshot.Active ? "abyss" : "openWorld");
    }

    /// <summary>
    /// Shows a stored fight in the meter. Live fights are recorded first; the fight's players
    /// keep their names, classes and stored deaths and kills, and its own side stands as the group.
    /// </summary>
    private void EnterHistoryMode(FightDetail detail)
    {
        RecordFinishedFights(true);
        _historyMode = true;
        // A participant is matched to the id that carried its name and dealt or healed.
        var sources = detail.Events.Select(ev => ev.SourceObjectId).ToHashSet();
        var participants = detail.Names
            .Where(entry => entry.Value is not null && sources.Contains(entry.Key))
            .Select(entry => (Id: entry.Key, Participant: detail.Participants.FirstOrDefault(p => p.Name == entry.Value)))
            .Where(entry => entry.Participant is not null).ToList();
        // The replay's directory learns the fight's players, as a session file's roster restores it.
        var replay = new FakeCombatSource(detail.Summary.SelfName ?? "You", SourceCapabilities.None);
        ((Aion2EntityDirectory)replay.Entities).RestoreFrom(new Aion2DirectorySnapshot(
            participants.FirstOrDefault(entry => entry.Participant!.IsSelf) is { Participant: not null } self ? self.Id : -1, null,
            [.. participants.Select(entry => new Aion2KnownPlayer(entry.Id, entry.Participant!.Name, entry.Participant.ClassName, entry.Participant.Faction))],
            new Dictionary<int, int>(), new Dictionary<int, int>()));
        ReplaceSource(replay);
        ClearDamageData(false, false);

        foreach (var (id, name) in detail.Names)
            if (name is not null)
                _targetNames[id] = name;
        foreach (var (id, participant) in participants)
        {
            _playerIdentities[id] = (participant!.Name, participant.ClassName, 0);
            _historyParticipantStats[id] = participant;
            if (!participant.IsEnemy)
                _groupNames.Add(participant.Name);
        }
        _consumables.AddRange(detail.Consumables);
        _aggregator.IngestEvents(detail.Events);

        HistoryBanner.Text = $"Histórico: {detail.Summary.DisplayTargetName} ({detail.Summary.StartedAt:g}) — clique para voltar ao vivo";
        HistoryBanner.Visibility = Visibility.Visible;
        OverlaySessionLabel.Text = "Histórico";
        RefreshRows();
    }
}
