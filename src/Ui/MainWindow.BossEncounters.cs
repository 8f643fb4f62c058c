/*
 * Builds the upload payload for a fight against a catalogued boss. It also detects when a group
 * dungeon's completion boss dies and plays the completion overlay. DetectContentCompletion stores
 * one pending completion in _pendingContentCompletion and restarts a delay timer. While that value
 * is set, further detection is skipped. When the timer fires, OnContentCompletionDelayElapsed
 * polls one last batch, records the finished fights with that completion, clears damage data,
 * closes the group session and shows the overlay. A second timer later fades the overlay out.
 * BuildEncounterUpload filters _rows against the aggregator's events and _buffCasts inside the
 * fight window.
 */
using System.Collections.ObjectModel;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using AionDPS.Aion2;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using AionDPS.Data;
using AionDPS.Update;
using AionDPS.Upload;
using Microsoft.Web.WebView2.Core;
using static AionDPS.Interop.Win32;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    /// <summary>
    /// Buff casts keyed by the object id of the character that received them. BuildEncounterUpload
    /// counts the entries by name for each participant.
    /// </summary>
    readonly List<(DateTime At, int TargetId, string Name)> _buffCasts = [];

    // How long before a target first took damage a buff cast still counts as
    // having prepared that fight.
    static readonly TimeSpan BuffPrePullGrace = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns null when there are no hits or rows, when the target is not a catalogued boss, or
    /// when no participant survives the filters. It also returns null when none of the participants
    /// is the local player.
    /// </summary>
    EncounterUploadRequest? BuildEncounterUpload(int targetId, string? serverFingerprint, string? serverName,
        IReadOnlyList<DamageEvent> targetHits, DateTime windowStart, DateTime windowEnd)
    {
        if (targetHits.Count == 0 || _rows.Count == 0)
        {
            return null;
        }

        // Clamped so the heal-per-second division below never divides by zero or a negative span.
        // Example: if windowStart equals windowEnd, 500 healing becomes 500 / 0.001 = 500000.
        var seconds = Math.Max((windowEnd - windowStart).TotalSeconds, 0.001);
        // Only the payload timestamps are converted to UTC. The event filters below compare the
        // unconverted window bounds.
        var start = windowStart.ToUniversalTime();
        var end = windowEnd.ToUniversalTime();
        // A cached target name wins; otherwise the display name is resolved from the id.
        var targetName = _targetNames.TryGetValue(targetId, out var known) ? known : ResolveDisplayName(targetId);

        // Only targets from the explicit boss catalog qualify for an upload.
        if (!IsKnownBoss(targetName, targetId))
        {
            return null;
        }

        var participants = new List<ParticipantUpload>();
        // This is null for a non-Aion2 source. In that case the name and class filter and the pet
        // filter are skipped, and only idle enemy rows are dropped.
        var directory = _source?.Entities as Aion2EntityDirectory;
        var localName = directory?.LocalCharacter?.Name;

        foreach (var row in _rows)
        {
            // Any Player # or raw-id fallback name is a lookup miss, whatever its
            // class says. Upload only players whose class was actually decoded.
            if (directory is not null && (row.Name.StartsWith("Player #", StringComparison.Ordinal)
                || row.Name.StartsWith("0x", StringComparison.Ordinal)
                || !ClassCatalog.IsKnownClass(row.ClassName)))
            {
                continue;
            }
            // Hits come from the supplied target hits. Heals are taken from every aggregated event
            // in the window, with both ends inclusive.
            var hits = targetHits.Where(e => e.SourceObjectId == row.ObjectId).ToList();
            var heals = _aggregator.Events
                .Where(e => e.IsHeal && e.SourceObjectId == row.ObjectId && e.Timestamp >= windowStart && e.Timestamp <= windowEnd)
                .ToList();

            // Enemy rows that neither hit the target nor healed are left out.
            if (hits.Count == 0 && heals.Count == 0 && row.IsEnemy)
            {
                continue;
            }

            // With confirmed players, drop rows that neither acted nor were hit
            // by the target (pets and summons). Unfiltered captures keep everyone.
            if (directory is not null && hits.Count == 0 && heals.Count == 0
                && (localName is null || row.Name != localName)
                && !_aggregator.Events.Any(e =>
                    !e.IsHeal && e.SourceObjectId == targetId && e.TargetObjectId == row.ObjectId
                    && e.Timestamp >= windowStart && e.Timestamp <= windowEnd))
            {
                continue;
            }

            // Either test can mark a row as self, so several rows may carry the flag; the block
            // after the loop reduces them to one.
            var isSelf = _source?.Entities.IsLocalPlayer(row.ObjectId) == true
                || (localName is not null && row.Name == localName);
            // A null result from the calculator is treated as zero DPS.
            var personalDps = DpsCalculator.TargetIDps(targetHits, targetId, row.ObjectId) ?? 0;
            var skills = SkillBreakdown.For(hits).Select(s =>
                new SkillUsageUpload(s.Skill, s.Hits, s.CritHits, s.Total, s.Min, s.Max)).ToList();
            var healSkills = SkillBreakdown.For(heals, isHeal: true).Select(s =>
                new SkillUsageUpload(s.Skill, s.Hits, s.CritHits, s.Total, s.Min, s.Max)).ToList();
            var healTotal = heals.Sum(e => e.Amount);
            // Heals per second are averaged over the whole window, not over the player's active
            // time. Example: 12000 healing in a 60 s window gives 200.
            var healIDps = healTotal / seconds;
            var totalDamage = hits.Sum(e => e.Amount);

            // Damage taken: every hit this player suffered from the target during
            // the fight, whatever the damage type.
            var received = _aggregator.Events.Where(e =>
                !e.IsHeal && e.SourceObjectId == targetId && e.TargetObjectId == row.ObjectId
                && e.Timestamp >= windowStart && e.Timestamp <= windowEnd).ToList();
            var damageTaken = received.Sum(e => e.Amount);
            // Casts up to 5 s before the window start still count. Example: a cast 3 s before the
            // pull is kept, one 6 s before is not. Buffs are grouped by name, and only the 8
            // most-cast names are kept.
            var buffs = _buffCasts
                .Where(b => b.TargetId == row.ObjectId
                    && b.At >= windowStart - BuffPrePullGrace && b.At <= windowEnd)
                .GroupBy(b => b.Name)
                .Select(g => new BuffUsageUpload(g.Key, g.Count()))
                .OrderByDescending(b => b.Casts)
                .Take(8)
                .ToList();

            // Guild and profile are both looked up by the row's profile id.
            participants.Add(new ParticipantUpload(
                row.Name,
                row.ClassName,
                row.Faction,
                // Self is the local player; anyone else is another member of this party.
                isSelf,
                totalDamage,
                personalDps,
                personalDps,
                healTotal,
                healIDps,
                skills,
                healSkills,
                damageTaken,
                buffs,
                directory?.GuildOf(ProfileIdOf(row)),
                BuildProfileUpload(ProfileIdOf(row))));
        }

        // One capture is one PC: with several self rows, keep the one who dealt
        // the most and drop the flag on the rest.
        if (participants.Count(p => p.IsSelf) > 1)
        {
            // MaxBy takes the first row on a tie. Records are replaced with `with` copies, so
            // ReferenceEquals only matches the kept instance. Example: self rows dealing 50000 and
            // 8000 leave only the 50000 row flagged.
            var keep = participants.Where(p => p.IsSelf).MaxBy(p => p.TotalDamage);
            participants = [.. participants
                .Select(p => p.IsSelf && !ReferenceEquals(p, keep) ? p with { IsSelf = false } : p)];
        }

        // After the reduction above, at most one participant is flagged self. The boss NPC id may
        // be null when the directory has no entry for the target.
        return participants.Count == 0 || !participants.Any(p => p.IsSelf) ? null : new EncounterUploadRequest(
            AppVersion.Text,
            targetName,
            start,
            end,
            participants,
            serverFingerprint,
            serverName,
            "aion2",
            BossNpcIdOf(targetId));
    }

    // Hides class filters the current catalog doesn't know; the "All" item
    // (no tag) always stays, and a hidden selection falls back to it.
    void ApplyClassFilterAvailability()
    {
        var removedSelection = false;
        foreach (var item in ClassFilter.Items.OfType<ComboBoxItem>())
        {
            var className = item.Tag as string;
            var visible = className is null || ClassCatalog.IsKnownClass(className);
            item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The flag accumulates across the loop, so it is true only if the hidden item was the
            // current selection.
            removedSelection |= !visible && item == ClassFilter.SelectedItem;
        }
        if (removedSelection)
        {
            ClassFilter.SelectedIndex = 0;
        }
    }

    // The PC's server identity when the select-server packet has been captured,
    // so encounters from the same realm share a fingerprint.
    (string Fingerprint, string Name)? ResolveServerIdentity()
    {
        var name = Aion2ServerName();
        if (name is null)
        {
            return null;
        }
        // Example: a server named "Ice Peak 2" gives the fingerprint "aion2:ice-peak-2" with the
        // name unchanged.
        return ("aion2:" + ServerSlug(name), name);
    }

    static string ServerSlug(string name)
    {
        // The name is lowercased with invariant culture. Each run of characters outside a-z and
        // 0-9, including non-ASCII letters, becomes one hyphen, and edge hyphens are trimmed.
        return Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    }

    string? Aion2ServerName()
    {
        var character = (_source?.Entities as Aion2EntityDirectory)?.LocalCharacter;
        // A ServerId of zero or below, or no local character, yields null, so no server
        // fingerprint is produced.
        return character is { ServerId: > 0 } ? Aion2Servers.NameOf(character.ServerId) : null;
    }

    int? BossNpcIdOf(int targetId) =>
        (_source?.Entities as Aion2EntityDirectory)?.BossNpcIdOf(targetId);

    /// <summary>
    /// Null when the target is not a tracked boss or its NPC id is missing from the catalog.
    /// </summary>
    Aion2BossCatalog.BossInfo? BossInfoOf(int targetId) =>
        BossNpcIdOf(targetId) is { } npc ? Aion2BossCatalog.Find(npc) : null;

    /// <summary>
    /// Skipped in history mode, while a completion is already pending, and for non-Aion2 sources.
    /// Only the first qualifying boss in the directory's order is taken.
    /// </summary>
    void DetectContentCompletion(IReadOnlyList<KillEvent> kills)
    {
        if (_historyMode || _pendingContentCompletion is not null
            || _source?.Entities is not Aion2EntityDirectory directory)
        {
            return;
        }

        foreach (var (entityId, npcId) in directory.KnownBosses())
        {
            var info = Aion2BossCatalog.Find(npcId);
            // The boss must be a completion boss for the active dungeon and must have taken at
            // least one damage event. A boss seen dying without any recorded damage does not
            // complete the content.
            if (info is null || !Aion2BossCatalog.IsCompletionBoss(info, _activeGroupDungeonId)
                || !_aggregator.Events.Any(e => !e.IsHeal && e.TargetObjectId == entityId))
            {
                continue;
            }

            // Death is a non-player kill event for the boss entity or a latest hit-point reading
            // at or below zero.
            if (kills.Any(kill => !kill.VictimIsPlayer && kill.VictimObjectId == entityId)
                || directory.HitPoints.Latest(entityId) is { Hp: <= 0 })
            {
                _pendingContentCompletion = new PendingContentCompletion(
                    entityId, Aion2BossCatalog.CompletionText(info), info.Name, info.Instance, info.ContentType);
                // The timer is stopped before it is started so the delay restarts from this
                // detection.
                _contentCompletionDelayTimer.Stop();
                _contentCompletionDelayTimer.Start();
                return;
            }
        }
    }

    void OnContentCompletionDelayElapsed(object? sender, EventArgs e)
    {
        // Stopping first makes the handler fire once per detection. The pending value is cleared
        // before processing, so new detections can occur afterwards.
        _contentCompletionDelayTimer.Stop();
        if (_pendingContentCompletion is not { } pending)
        {
            return;
        }
        _pendingContentCompletion = null;

        // Without a source this uses an empty batch, so the steps below still run on the data
        // already aggregated.
        var batch = _source?.Poll(retainHistory: false) ?? CombatBatch.Empty;
        _avoids.AddRange(batch.Avoids);
        _kills.AddRange(batch.Kills);
        // Fold in any hits still pending before the finished fights are recorded.
        if (batch.Damage.Count > 0)
        {
            _aggregator.IngestEvents(batch.Damage);
        }
        // The fights must be recorded before ClearDamageData runs; otherwise the closing hits and
        // the completion tag would be lost.
        RecordFinishedFights(true, completion: pending);
        ClearDamageData();
        CompleteGroupContentSession();
        ShowContentCompletion(pending.Message);
    }

    // Remembers the completed room and dungeon and closes the group content session.
    void CompleteGroupContentSession()
    {
        // When no start room was recorded, the last seen room is used as the completed one.
        _completedGroupRoomId = _startedGroupRoomId ?? _lastGroupRoomId;
        _completedGroupDungeonId = _activeGroupDungeonId;
        // The gate receives the room id before the session fields below are reset.
        _groupContentCompletionGate.Complete(_completedGroupRoomId);
        _startedGroupRoomId = null;
        _groupContentSessionActive = false;
        _activeGroupDungeonId = null;
        _groupLobbyWaiting = false;
        _resurrectionStoneCount.Reset();
        HideResurrectionStoneOverlay();
    }

    void ShowContentCompletion(string message)
    {
        // The manual collapse choice is cleared and the compact overlay expanded so the notice is
        // visible.
        _compactOverlayManualCollapsed = null;
        SetCompactOverlayCollapsed(false);
        ContentCompletionMessage.Text = message;
        ContentCompletionOverlay.Visibility = Visibility.Visible;
        ContentCompletionOverlay.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(360))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });

        // BackEase overshoots slightly past 1.0 before settling, so the hero pops in from 90%
        // size.
        var heroIntro = new DoubleAnimation(0.90, 1.0, TimeSpan.FromMilliseconds(560))
        {
            EasingFunction = new BackEase { Amplitude = 0.24, EasingMode = EasingMode.EaseOut }
        };
        CompletionHeroScale.BeginAnimation(ScaleTransform.ScaleXProperty, heroIntro);
        CompletionHeroScale.BeginAnimation(ScaleTransform.ScaleYProperty, heroIntro.Clone());
        CompletionHeroTranslate.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(13, 0, TimeSpan.FromMilliseconds(480))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        // The glow and the particle sway repeat for 5 seconds, as set by their RepeatBehavior.
        CompletionTitleGlow.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.36, 0.78, TimeSpan.FromMilliseconds(940))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(TimeSpan.FromSeconds(5)),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        CompletionParticleRotation.BeginAnimation(RotateTransform.AngleProperty,
            new DoubleAnimation(-2.5, 2.5, TimeSpan.FromSeconds(2.6))
            {
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(TimeSpan.FromSeconds(5)),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        // The right burst starts 110 ms after the left one, giving a staggered effect.
        AnimateCompletionBurst(CompletionBurstLeftScale, 80);
        AnimateCompletionBurst(CompletionBurstRightScale, 190);
        // Restarting the hide timer gives each notice a full display period even if a previous one
        // was still showing.
        _contentCompletionHideTimer.Stop();
        _contentCompletionHideTimer.Start();
    }

    /// <summary>
    /// WPF animations hold their end value by default, so each burst stays at 1.08 scale until
    /// StopContentCompletionAnimations removes the animation.
    /// </summary>
    static void AnimateCompletionBurst(ScaleTransform transform, int delayMilliseconds)
    {
        var animation = new DoubleAnimation(0.25, 1.08, TimeSpan.FromMilliseconds(720))
        {
            BeginTime = TimeSpan.FromMilliseconds(delayMilliseconds),
            EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut }
        };
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation.Clone());
    }

    /// <summary>
    /// Shows the overlay in its settled final state with a fixed sample message. No timer is
    /// started, so it stays until it is cancelled or hidden elsewhere.
    /// </summary>
    internal void ShowContentCompletionPreview()
    {
        ContentCompletionMessage.Text = "Expedição Vakron Sky Island finalizada!";
        // The opacity animation is removed first; otherwise its held value would override the
        // local Opacity of 1.
        ContentCompletionOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        ContentCompletionOverlay.Opacity = 1;
        ContentCompletionOverlay.Visibility = Visibility.Visible;
        CompletionHeroScale.ScaleX = CompletionHeroScale.ScaleY = 1;
        CompletionHeroTranslate.Y = 0;
        CompletionTitleGlow.Opacity = 0.58;
        CompletionParticleRotation.Angle = 0;
        CompletionBurstLeftScale.ScaleX = CompletionBurstLeftScale.ScaleY = 1;
        CompletionBurstRightScale.ScaleX = CompletionBurstRightScale.ScaleY = 1;
    }

    void OnContentCompletionHideElapsed(object? sender, EventArgs e)
    {
        _contentCompletionHideTimer.Stop();
        // The collapse and the state reset run only in the fade's Completed handler, so the
        // overlay stays visible while it fades.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(320));
        fade.Completed += (_, _) =>
        {
            StopContentCompletionAnimations();
            ContentCompletionOverlay.Visibility = Visibility.Collapsed;
            // These session fields are also cleared by CompleteGroupContentSession. Clearing them
            // again here keeps them cleared after the notice fades.
            _groupContentSessionActive = false;
            _activeGroupDungeonId = null;
            UpdateCompactOverlayCombatPresentation();
        };
        ContentCompletionOverlay.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Hides the notice at once, without a fade. It drops any pending completion and stops both
    /// timers, so neither handler runs later.
    /// </summary>
    void CancelContentCompletionNotice()
    {
        _pendingContentCompletion = null;
        _contentCompletionDelayTimer.Stop();
        _contentCompletionHideTimer.Stop();
        ContentCompletionOverlay.BeginAnimation(UIElement.OpacityProperty, null);
        ContentCompletionOverlay.Opacity = 0;
        ContentCompletionOverlay.Visibility = Visibility.Collapsed;
        StopContentCompletionAnimations();
    }

    void StopContentCompletionAnimations()
    {
        // Passing null removes each animation, so every transform property returns to its base
        // value.
        CompletionHeroScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CompletionHeroScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        CompletionHeroTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        CompletionTitleGlow.BeginAnimation(UIElement.OpacityProperty, null);
        CompletionParticleRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        CompletionBurstLeftScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CompletionBurstLeftScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        CompletionBurstRightScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CompletionBurstRightScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }
}
