/*
 * Builds the JSON-ready state objects that the launcher web page shows, and handles the launcher's
 * commands for live sharing, page changes and saved fights. SetLauncherCurrentPage records which
 * page is open, and RefreshLauncherRealtimeState uses that page to decide what to push again and
 * how often. SendLauncherScope sends one section at a time, while SendLauncherBootstrap sends
 * every section in one message. The methods share window fields: the current page, two refresh
 * deadlines, the cached latest fight and the active live share. Nothing is pushed by the refresh
 * and bootstrap paths until _launcherShellReady is set.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AionDPS.Aion2.Research;
using AionDPS.Diagnostics;
using Microsoft.Web.WebView2.Core;
using WpfApplication = System.Windows.Application;
using Media = System.Windows.Media;
using MediaImaging = System.Windows.Media.Imaging;

namespace AionDPS.Ui;

public partial class DashboardWindow : Window
{
    /// <summary>
    /// Clears the share field before awaiting EndLiveShareAsync, so a heartbeat that runs during
    /// that await reads null and skips the touch. The reply reports success even when no share was
    /// active. If ending the share throws, no reply is sent.
    /// </summary>
    private async Task StopLauncherLiveShareAsync(LauncherWebCommand command, bool reply)
    {
        // Set before the null check, so the flag is raised even when there was no share to end.
        _launcherLiveShareCancelled = true;
        var share = _launcherLiveShare;
        _launcherLiveShare = null;
        if (share != null)
            await _account.EndLiveShareAsync(share.Token);
        if (reply)
            ReplyLauncher(command, true, "A transmissão foi desconectada.");
    }
    private void CopyLauncherLiveShare(LauncherWebCommand command)
    {
        // Reads the field directly, so after a stop the command fails with a message and does not
        // copy a stale link.
        if (_launcherLiveShare == null)
        {
            ReplyLauncher(command, false, "Nenhuma transmissão está ativa.");
            return;
        }
        // The link is only copied to the clipboard locally; nothing is sent to the account
        // service.
        System.Windows.Clipboard.SetText(_launcherLiveShare.ShareUrl);
        ReplyLauncher(command, true, "Link da transmissão copiado.");
    }

    private async Task HeartbeatLauncherLiveShareAsync()
    {
        // Copies the field into a local so the token stays usable even if a stop clears
        // _launcherLiveShare during the await.
        var share = _launcherLiveShare;
        if (share == null) return;
        // Only InvalidOperationException is swallowed, so a failed touch does not break the
        // heartbeat loop. Any other exception still reaches the caller.
        try { await _account.TouchLiveShareAsync(share.Token); }
        catch (InvalidOperationException) { }
    }

    private void ShowLauncherFailure(string reason)
    {
        LauncherFailureTitle.Text = "Não foi possível abrir o launcher";
        // The launcher's reason comes first and a fixed restart hint is appended, so the reason
        // should end with its own punctuation.
        LauncherFailureDetail.Text = reason + " Reinicie o A2 Overlay; seus dados e capturas foram preservados.";
        // Reuses the loading panel as the failure screen by making it visible. The same reason is
        // also written to the diagnostic log.
        LauncherLoading.Visibility = Visibility.Visible;
        DiagnosticLog.Write("launcher-web", reason);
    }

    /// <summary>
    /// Maps a page scope to the matching state push. "map" sends the same pet state as "pets". Any
    /// unknown or empty scope falls back to a full bootstrap.
    /// </summary>
    private void SendLauncherScope(string scope)
    {
        switch (scope)
        {
            case "home":
                SendLauncherHomeState();
                break;
            case "timers":
                SendLauncherTimerState();
                break;
            case "account":
                SendLauncherAccountState();
                break;
            case "settings":
                // Without a signed-in session, a settings request gets account state instead,
                // which matches SetLauncherCurrentPage refusing to open "settings" while signed
                // out.
                if (_account.Session is null) SendLauncherAccountState();
                else
                {
                    SendLauncherSettingsState();
                    SendLauncherSystemState();
                }
                break;
            case "character":
                SendLauncherCharacterState();
                break;
            case "pets":
                SendLauncherPetState();
                break;
            case "map":
                SendLauncherPetState();
                break;
            case "history":
                SendLauncherHistoryState();
                break;
            default:
                SendLauncherBootstrap();
                break;
        }
    }

    private void SetLauncherCurrentPage(string page)
    {
        // Only the listed page names are accepted; any other value leaves the current page
        // unchanged. "builds" is accepted but triggers no push here.
        if (page is not ("home" or "pets" or "history" or "account" or "builds" or "timers" or "character" or "map" or "settings")) return;
        if (page == "settings" && _account.Session is null) return;
        _launcherCurrentPage = page;
        // Only home and timers are pushed at once. The other pages rely on their own scope
        // requests or on RefreshLauncherRealtimeState.
        if (page is "home" or "timers") SendLauncherScope(page);
        // Fire-and-forget: the map refresh task is discarded, so its completion and any fault are
        // not observed here.
        if (page == "map") _ = RefreshLauncherMapAsync();
    }

    /// <summary>
    /// Called repeatedly to push live data for the page that is open. Home and character share the
    /// single deadline _nextLauncherHomeStateRefresh. For example, if home was pushed at t=0 and
    /// the user switches to character at t=2, the first character push waits until t=5.
    /// </summary>
    private void RefreshLauncherRealtimeState()
    {
        if (!_launcherShellReady) return;
        if (_launcherCurrentPage == "home")
        {
            var now = DateTimeOffset.UtcNow;
            if (now < _nextLauncherHomeStateRefresh) return;
            // The deadline moves only when a push actually happens, so pushes come at most once
            // every 5 seconds.
            _nextLauncherHomeStateRefresh = now.AddSeconds(5);
            SendLauncherHomeState();
            return;
        }

        if (_launcherCurrentPage == "character")
        {
            var now = DateTimeOffset.UtcNow;
            if (now < _nextLauncherHomeStateRefresh) return;
            _nextLauncherHomeStateRefresh = now.AddSeconds(5);
            PostLauncherState("character", LauncherCharacterState());
            return;
        }

        // Timer state has no throttle and is sent on every call while the timers page is open.
        if (_launcherCurrentPage == "timers") SendLauncherTimerState();
    }
    private void SendLauncherBootstrap()
    {
        if (!_launcherShellReady) return;
        // Every section is built in one message. Pets are built with a null argument, and the
        // theme is always "dark".
        PostLauncher("state", new
        {
            type = "bootstrap",
            data = new
            {
                theme = "dark",
                account = LauncherAccountState(),
                home = LauncherHomeState(),
                history = LauncherHistoryState(),
                character = LauncherCharacterState(),
                pets = LauncherPetState(null),
                timers = LauncherTimerState(),
                settings = LauncherSettingsState(),
                system = LauncherSystemState(),
            },
        });
        // Sent after the bootstrap so the page can match its maximize control to the real window
        // state.
        PostLauncher("window-state", new { isMaximized = WindowState == WindowState.Maximized });
    }

    /// <summary>
    /// Precedence is paused, then active, then keyword matches on the status text in the order
    /// written. For example, a status of "Falha: npcap" yields "Npcap não disponível" because the
    /// npcap check runs first. A null or blank status gives the waiting message.
    /// </summary>
    internal static string LauncherCaptureSummary(string? status, bool active, bool paused)
    {
        if (paused) return "Leitura pausada";
        if (active) return "Leitura ativa";

        var normalized = status?.Trim() ?? "";
        if (normalized.Contains("npcap", StringComparison.OrdinalIgnoreCase)) return "Npcap não disponível";
        if (normalized.Contains("administrador", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("acesso negado", StringComparison.OrdinalIgnoreCase))
            return "Aguardando permissão";
        if (normalized.Contains("erro", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("falha", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("failed", StringComparison.OrdinalIgnoreCase))
            return "Falha na leitura";
        return "Aguardando dados do jogo";
    }

    private object? LauncherHomeState()
    {
        // Prefers the strongest stored checklist snapshot. When there is none, it uses the meter's
        // current counter snapshot.
        var checklist = Aion2.Research.CharacterChecklistStore.Strongest(_meter.GetCharacterChecklistSnapshots());
        var counters = checklist?.Counters.Clone() ?? _meter.GetContentCounterSnapshot();
        long? abyssRemaining = counters.AbyssTimeRemainingMilliseconds;
        // Counts the abyss time down from when it was observed. For example, 600000 ms stored and
        // observed 120 s ago gives 480000. Elapsed time below zero counts as 0, and the result
        // never drops below 0.
        if (counters.AbyssActive == true && abyssRemaining is long storedRemaining &&
            counters.AbyssTimeObservedAtUtc is DateTime observedAt)
        {
            var elapsed = Math.Max(0, (DateTime.UtcNow - observedAt).TotalMilliseconds);
            abyssRemaining = Math.Max(0, storedRemaining - (long)elapsed);
        }
        object? character = null;
        if (checklist != null)
        {
            // Class names that fail to resolve become "Desconhecida", so the fallback initials are
            // then "DE"; "?" appears only for names shorter than two characters.
            var className = Aion2.Protocol.Aion2SkillNames.ClassFromCode(checklist.ClassCode) ?? "Desconhecida";
            var (itemLevel, combatPower) = LauncherResolvedStrength(checklist);
            character = new
            {
                name = checklist.Name, className, iconUrl = LauncherClassIconUrl(className),
                fallback = className.Length >= 2 ? className[..2].ToUpperInvariant() : "?",
                level = checklist.Level,
                server = checklist.ServerId > 0 ? Aion2.Protocol.Aion2Servers.NameOf(checklist.ServerId) : "",
                itemLevel,
                combatPower, updatedAt = checklist.LastCapturedAtUtc, isCurrent = true,
            };
        }
        else
        {
            // Without a checklist, uses the character directory's local character. Its class is
            // looked up by combat id first, then by class code. updatedAt is null because no
            // capture time exists.
            var directory = _meter.CharacterDirectory;
            var local = directory?.LocalCharacter;
            if (directory != null && local != null)
            {
                var className = directory.ClassOf(local.CombatId) ?? Aion2.Protocol.Aion2SkillNames.ClassFromCode(local.ClassCode) ?? "Desconhecida";
                character = new
                {
                    name = local.Name, className, iconUrl = LauncherClassIconUrl(className),
                    fallback = className.Length >= 2 ? className[..2].ToUpperInvariant() : "?",
                    level = local.Level,
                    server = local.ServerId > 0 ? Aion2.Protocol.Aion2Servers.NameOf(local.ServerId) : "",
                    itemLevel = local.ItemLevel, combatPower = local.CombatPower, updatedAt = (DateTime?)null, isCurrent = true,
                };
            }
        }

        var now = DateTimeOffset.UtcNow;
        // The latest-fight lookup runs at most once every 10 seconds and is cached in
        // _homeLatestFight between runs.
        if (now >= _nextLauncherHomeHistoryRefresh)
        {
            _nextLauncherHomeHistoryRefresh = now.AddSeconds(10);
            // Takes the first recognized, non-training fight in the order QueryFightHistory
            // returns. If none exists, latestTraining is null.
            _homeLatestFight = _meter.QueryFightHistory(null)
                .FirstOrDefault(fight => !fight.IsTraining && fight.IsRecognizedEncounter);
        }

        var latest = _homeLatestFight;
        var petCharacterName = checklist?.Name ?? _meter.CharacterDirectory?.ConfirmedLocalCharacterName;
        // An unknown server becomes 0, so the lookup then matches only pet snapshots that also
        // have ServerId 0.
        var petServerId = checklist?.ServerId ?? _meter.CharacterDirectory?.LocalCharacter?.ServerId ?? 0;
        var ownedPets = string.IsNullOrWhiteSpace(petCharacterName)
            ? null
            : _meter.GetPetCollectionSnapshots().FirstOrDefault(snapshot => snapshot.ServerId == petServerId &&
                string.Equals(snapshot.Name, petCharacterName, StringComparison.OrdinalIgnoreCase));
        // Lists up to three pets still below level 3, leaving out character-specific ones. They
        // are sorted by souls to the next level, with a null ToNext last via int.MaxValue, and
        // ties are broken by ToMax. Names and icons fall back to "Pet {id}" and an empty URL when
        // the catalog has no entry.
        var pets = ownedPets is null ? null : new
        {
            collected = ownedPets.Collection.CollectionObtained,
            total = ownedPets.Collection.CollectionTotal,
            priorities = ownedPets.Collection.Pets
                .Where(pair => !Aion2.Pets.PetCatalog.IsCharacterSpecific(pair.Key) && pair.Value.Level < 3)
                .OrderBy(pair => pair.Value.ToNext ?? int.MaxValue).ThenBy(pair => pair.Value.ToMax).Take(3)
                .Select(pair => new
                {
                    id = pair.Key,
                    name = Aion2.Pets.PetCatalog.All.GetValueOrDefault(pair.Key)?.DisplayName ?? $"Pet {pair.Key}",
                    iconUrl = Aion2.Pets.PetCatalog.All.GetValueOrDefault(pair.Key)?.IconUrl ?? "",
                    level = pair.Value.Level, souls = pair.Value.Souls, toNext = pair.Value.ToNext,
                }).ToArray(),
        };
        return new
        {
            status = LauncherCaptureSummary(_meter.LastCaptureStatus, _meter.IsContentCaptureActive, _meter.IsCapturePaused),
            active = _meter.IsContentCaptureActive,
            paused = _meter.IsCapturePaused,
            character,
            counters = LauncherCounterState(counters, abyssRemaining),
            pets,
            latestTraining = latest == null ? null : new
            {
                target = latest.DisplayTargetName,
                encounter = latest.EncounterDisplay,
                savedAt = latest.StartedAt.ToString("dd/MM/yyyy HH:mm"),
                duration = latest.DurationDisplay,
                damage = latest.TotalDamage,
                participants = latest.ParticipantCount,
            },
        };
    }

    /// <summary>
    /// Passing abyssTime replaces the stored remaining time with a counted-down value; a null
    /// argument keeps the stored value. The other members keep the counter property names.
    /// </summary>
    private static object LauncherCounterState(Aion2.Research.ContentCounterState counters, long? abyssTime = null) => new
    {
        counters.OdyleTotal,
        counters.OdyleBase,
        counters.OdyleDynamic,
        counters.OdyleObservedAtUtc,
        counters.DailyKinahEarned,
        counters.DailyAbyssPointsEarned,
        counters.DailyAbyssPointsCap,
        counters.DailyDungeonEntriesRemaining,
        counters.NightmareAttemptsRemaining,
        counters.NightmareTickets,
        counters.ShugoFestivalKeys,
        counters.DimensionalInvasionKeys,
        counters.AscensionAttemptsRemaining,
        abyssTimeRemainingMilliseconds = abyssTime ?? counters.AbyssTimeRemainingMilliseconds,
        counters.AbyssActive,
        counters.SupplyUrgentCompleted,
        counters.SupplyUrgentTotal,
        counters.SupplyWeeklyCompleted,
        counters.SupplyWeeklyTotal,
        counters.ArenaSoloWins,
        counters.ArenaTeamWins,
    };

    /// <summary>
    /// Builds one roster entry for a stored checklist. isCurrent needs a confirmed local name
    /// matching case-insensitively, and only the current character's abyss time is counted down.
    /// Other characters show the value as last captured.
    /// </summary>
    private object LauncherChecklistCharacterState(Aion2.Research.CharacterChecklistSnapshot snapshot)
    {
        var className = Aion2.Protocol.Aion2SkillNames.ClassFromCode(snapshot.ClassCode) ?? "Desconhecida";
        var currentCharacter = _meter.CharacterDirectory?.ConfirmedLocalCharacterName;
        var isCurrent = !string.IsNullOrWhiteSpace(currentCharacter) &&
            string.Equals(currentCharacter, snapshot.Name, StringComparison.OrdinalIgnoreCase);
        long? abyssRemaining = snapshot.Counters.AbyssTimeRemainingMilliseconds;
        if (isCurrent && snapshot.Counters.AbyssActive == true && abyssRemaining is long storedRemaining &&
            snapshot.Counters.AbyssTimeObservedAtUtc is DateTime observedAt)
        {
            var elapsed = Math.Max(0, (DateTime.UtcNow - observedAt).TotalMilliseconds);
            abyssRemaining = Math.Max(0, storedRemaining - (long)elapsed);
        }
        var (itemLevel, combatPower) = LauncherResolvedStrength(snapshot);
        return new
        {
            snapshot.Name, snapshot.ServerId,
            server = snapshot.ServerId > 0 ? Aion2.Protocol.Aion2Servers.NameOf(snapshot.ServerId) : "Servidor não identificado",
            className, iconUrl = LauncherClassIconUrl(className),
            fallback = className.Length >= 2 ? className[..2].ToUpperInvariant() : "?",
            snapshot.Level, itemLevel, combatPower, lastSeenAt = snapshot.LastSeenAtUtc,
            checkedAt = snapshot.LastCapturedAtUtc, isCurrent,
            counters = LauncherCounterState(snapshot.Counters, abyssRemaining),
        };
    }

    /// <summary>
    /// Live directory values replace the snapshot's item level and combat power when the names
    /// match and the servers agree, or when either server is 0. Only values above zero replace. For
    /// example, snapshot CP 12000 with live CP 0 keeps 12000.
    /// </summary>
    private (int ItemLevel, long CombatPower) LauncherResolvedStrength(Aion2.Research.CharacterChecklistSnapshot snapshot)
    {
        var itemLevel = snapshot.ItemLevel;
        var combatPower = snapshot.CombatPower;
        var current = _meter.CharacterDirectory?.LocalCharacter;
        if (current != null && string.Equals(current.Name, snapshot.Name, StringComparison.OrdinalIgnoreCase) &&
            (snapshot.ServerId == 0 || current.ServerId == 0 || snapshot.ServerId == current.ServerId))
        {
            if (current.ItemLevel > 0) itemLevel = current.ItemLevel;
            if (current.CombatPower > 0) combatPower = current.CombatPower;
        }
        return (itemLevel, combatPower);
    }

    private void SendLauncherHomeState() => PostLauncherState("home", LauncherHomeState());

    private object LauncherLiveState()
    {
        // Rank 0 is sorted after every ranked row; ranked rows come in ascending order.
        var rows = _meter.LiveRows
            .OrderBy(row => row.Rank == 0 ? int.MaxValue : row.Rank)
            .ToArray();
        return new
        {
            status = LauncherCaptureSummary(_meter.LastCaptureStatus, _meter.IsContentCaptureActive, _meter.IsCapturePaused),
            paused = _meter.IsCapturePaused,
            totalDps = rows.Sum(row => row.Dps ?? 0),
            totalDamage = rows.Sum(row => row.Damage),
            rows = rows.Select(row => new
            {
                row.ObjectId,
                row.Rank,
                row.NameDisplay,
                row.ClassName,
                row.DpsCompact,
                row.DamageCompact,
                row.ShareDisplay,
                row.FillPercent,
            }).ToArray(),
        };
    }

    private void SendLauncherLiveState() => PostLauncherState("live", LauncherLiveState());

    /// <summary>
    /// Applies the current search text. It keeps only recognized encounters and includes training
    /// fights only when _launcherIncludeTraining is set.
    /// </summary>
    private object?[] LauncherHistoryState() =>
        _meter.QueryFightHistory(_launcherHistorySearch)
            .Where(fight => fight.IsRecognizedEncounter &&
                            (_launcherIncludeTraining || !fight.IsTraining))
            .Select(fight => (object?)new
            {
                id = fight.Id,
                target = fight.DisplayTargetName,
                encounter = fight.EncounterDisplay,
                savedAt = fight.StartedAt.ToString("dd/MM/yyyy HH:mm"),
                duration = fight.DurationDisplay,
                damage = fight.TotalDamage,
                participants = fight.ParticipantCount,
            })
            .ToArray();
    private void SendLauncherHistoryState() => PostLauncherState("history", LauncherHistoryState());

    private void SendLauncherFight(long? id)
    {
        // A missing id, or a fight that fails to load, posts null so the page clears its detail
        // view.
        var fight = id.HasValue ? _meter.LoadFightHistory(id.Value) : null;
        PostLauncherState("fight", fight is null ? null : LauncherFightState(fight));
    }

    private static object LauncherFightState(History.FightDetail fight) => new
    {
        id = fight.Summary.Id,
        target = fight.Summary.DisplayTargetName,
        encounter = fight.Summary.EncounterDisplay,
        savedAt = fight.Summary.StartedAt.ToString("dd/MM/yyyy HH:mm"),
        duration = fight.Summary.DurationDisplay,
        damage = fight.Summary.TotalDamage,
        server = fight.Summary.ServerName,
        type = fight.Summary.TypeDisplay,
        participants = fight.Participants.OrderByDescending(x => x.Damage).Select(x => new
        {
            x.Name,
            x.ClassName,
            x.IsSelf,
            x.Damage,
            x.Dps,
        }).ToArray(),
        analysis = BuildWebFightAnalysis(fight),
    };

    /// <summary>
    /// Replies with the same failure message whether the fight is missing or the meter refuses to
    /// load it.
    /// </summary>
    private void LoadLauncherFight(long? id, LauncherWebCommand command)
    {
        var fight = id.HasValue ? _meter.LoadFightHistory(id.Value) : null;
        var loaded = fight != null && _meter.LoadFightHistoryIntoMeter(fight);
        if (!loaded)
        {
            ReplyLauncher(command, false, "O combate salvo não contém dados suficientes para abrir.");
            return;
        }
        _meter.ShowOverlayOnly();
        // loaded is true only when fight is not null, so the null-forgiving operator holds here.
        ReplyLauncher(command, true, $"Análise de {fight!.Summary.DisplayTargetName} carregada.");
    }

    private void DeleteLauncherFight(long? id, LauncherWebCommand command)
    {
        // A missing id counts as not deleted without calling the meter.
        var deleted = id.HasValue && _meter.DeleteFightHistory(id.Value);
        if (deleted)
        {
            // After a deletion the list is re-sent and the detail view is cleared with a null
            // fight.
            SendLauncherHistoryState();
            SendLauncherFight(null);
        }
        ReplyLauncher(command, deleted,
            deleted ? "Combate excluído." : "O combate não foi encontrado.");
    }

    /// <summary>
    /// Sharing needs a signed-in session and an existing fight.
    /// </summary>
    private async Task ShareLauncherFightAsync(LauncherWebCommand command)
    {
        if (_account.Session is null)
        {
            ReplyLauncher(command, false, "Entre na sua conta para compartilhar.");
            return;
        }
        var id = command.Int64("id");
        var fight = id.HasValue ? _meter.LoadFightHistory(id.Value) : null;
        if (fight == null)
        {
            ReplyLauncher(command, false, "O combate não foi encontrado.");
            return;
        }
        // Any visibility other than exactly "public" is treated as "private".
        var visibility = command.String("visibility") == "public" ? "public" : "private";
        var result = await _meter.ShareFightHistoryAsync(fight, visibility);
        // Counts as success only when a non-empty URL comes back. Otherwise the service's error is
        // shown, or a generic message if there is none.
        if (result.Success && result.ShareUrl?.Length > 0)
        {
            System.Windows.Clipboard.SetText(result.ShareUrl);
            ReplyLauncher(command, true, "Link copiado. Os nomes dos outros jogadores foram ocultados.");
        }
        else ReplyLauncher(command, false, result.Error ?? "Não foi possível compartilhar o combate.");
    }

    /// <summary>
    /// Looks the row up among the current live rows by object id. When the id is null or no row
    /// matches, nothing happens and no reply is sent.
    /// </summary>
    private void OpenLauncherPlayer(int? objectId)
    {
        var row = objectId.HasValue ? _meter.LiveRows.FirstOrDefault(item => item.ObjectId == objectId.Value) : null;
        if (row != null) _meter.OpenPlayerDetails(row, this);
    }
}
