/*
 * Builds the state objects the launcher page shows for timers, account and settings, and handles
 * the commands the page sends back. The timer state joins the event schedule with the field-boss
 * snapshots held by `_meter`, sorts the boss readings once, and splits them into several lists
 * with counts and Portuguese labels. The timer, boss, volume and settings handlers load
 * `MeterSettings`, apply the change, save, and then repost the matching state through
 * `PostLauncherState`, so the page shows the stored values. The login handlers answer through
 * `ReplyLauncher` and then repost the account state.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using AionDPS.Account;
using AionDPS.Aion2.Capture;
using AionDPS.Aion2.Research;
using AionDPS.Schedule;

namespace AionDPS.Ui;

public partial class DashboardWindow
{
    /// <summary>
    /// Wall-clock times come from the zone of the "brazil" display region. The events are filtered
    /// by `IncludeScheduledEventInLauncher` once, and the same array feeds both the listed
    /// schedules and the active count.
    /// </summary>
    private object LauncherTimerState()
    {
        TimeZoneInfo brazil = EventSchedule.ResolveTimeZone(
            EventSchedule.DisplayRegion("brazil").TimeZoneId);
        // `now` is local time in that zone, not UTC. It is used for the `updatedAt` label and as
        // the evaluation time passed to `EventSchedule.Evaluate`.
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, brazil);
        ContentCounterState counter = _meter.GetContentCounterSnapshot();
        IReadOnlyList<FieldBossSnapshot> snapshots = _meter.GetFieldBossSnapshots();
        // The same faction is passed to every `BuildFieldBossLiveState` call and is also posted to
        // the page as `playerFaction`.
        string playerFaction = PreferredFieldBossFaction(counter.CurrentMapId, snapshots);
        var evaluated = EventSchedule.Events
            .Where(scheduled => IncludeScheduledEventInLauncher(scheduled.Id))
            .ToArray();

        // Featured events come first, because true sorts before false when descending. Ties are
        // ordered by `AlertStartUtc`. The times are written in the invariant round-trip ("O")
        // form, so the page can parse them whatever the user's culture; `status` and `phase` both
        // carry `Phase`.
        var schedules = evaluated
            .OrderByDescending(schedule => schedule.IsFeatured)
            .ThenBy(schedule => schedule.AlertStartUtc)
            .Select(schedule => new
            {
                id = schedule.Id,
                name = schedule.Name,
                category = schedule.Category,
                summary = schedule.Summary,
                status = schedule.Phase,
                phase = schedule.Phase,
                timeLabel = schedule.TimeLabel,
                observation = schedule.Observation,
                badge = schedule.Badge,
                startsUtc = schedule.NextStartUtc.ToString("O", CultureInfo.InvariantCulture),
                endsUtc = schedule.NextEndUtc.ToString("O", CultureInfo.InvariantCulture),
                expiresUtc = schedule.EventEndUtc.ToString("O", CultureInfo.InvariantCulture)
            })
            .ToArray();

        // Each reading is paired with its snapshot so the map id stays available. A reading is
        // kept if it is alive, has a positive timer, or sits on a tracked map, so tracked maps
        // keep even dead readings that have no time.
        var bossEntries = snapshots
            .SelectMany(snapshot => snapshot.Entries.Select(reading => new { snapshot, reading }))
            .Where(item => item.reading.Alive || item.reading.TimeMilliseconds > 0 || IsTrackedFieldBossMap(item.snapshot.MapId))
            .Select(item => new { item.snapshot, item.reading, entry = BuildFieldBossBrowserEntry(item.snapshot, item.reading) })
            .ToArray();
        // Alive readings come first, then readings with the shortest timers; a time of 0 is sorted
        // as `long.MaxValue` so unknown timers go last, and `Id` breaks ties. For example, alive
        // A, then dead readings with 5000, 0 and 120000 come out as A, 5000, 120000, 0.
        var sortedEntries = bossEntries
            .OrderByDescending(item => item.reading.Alive)
            .ThenBy(item => item.reading.TimeMilliseconds == 0L ? long.MaxValue : item.reading.TimeMilliseconds)
            .ThenBy(item => item.reading.Id)
            .ToArray();

        // All four lists filter `sortedEntries`, so each keeps that order. Their filters are
        // independent, so nothing here stops one reading from appearing in more than one list.
        object[] fieldBosses = sortedEntries
            .Where(item => IsPublicFieldBossMap(item.snapshot.MapId))
            .Select(item => BuildFieldBossLiveState(item.snapshot, item.reading, item.entry, playerFaction))
            .ToArray();
        object[] contentTimers = sortedEntries
            .Where(item => item.entry.Audience == FieldBossAudience.SharedContentBoss)
            .Select(item => BuildFieldBossLiveState(item.snapshot, item.reading, item.entry, playerFaction))
            .ToArray();
        object[] relicTimers = sortedEntries
            .Where(item => item.entry.Audience == FieldBossAudience.RelicBoss)
            .Select(item => BuildFieldBossLiveState(item.snapshot, item.reading, item.entry, playerFaction))
            .ToArray();
        object[] abyssTimers = sortedEntries
            .Where(item => IsTrackedFieldBossMap(item.snapshot.MapId))
            .Select(item => BuildFieldBossLiveState(item.snapshot, item.reading, item.entry, playerFaction))
            .ToArray();

        // publicBosses counts every public field-boss entry and publicAlive only the alive ones.
        // Both feed different fields of the payload, so swapping them changes what the page shows.
        int publicBosses = bossEntries.Count(item => item.entry.Audience == FieldBossAudience.PublicFieldBoss);
        int publicAlive = bossEntries.Count(item => item.entry.Audience == FieldBossAudience.PublicFieldBoss && item.reading.Alive);
        // `relic` and `shared` count every entry of that audience, alive or not, unlike
        // `publicAlive` and `abyssAlive`. All counts run over `bossEntries`, so a public-audience
        // entry counts even if its map fails `IsPublicFieldBossMap`.
        int relic = bossEntries.Count(item => item.entry.Audience == FieldBossAudience.RelicBoss);
        int shared = bossEntries.Count(item => item.entry.Audience == FieldBossAudience.SharedContentBoss);
        int abyssAlive = bossEntries.Count(item => IsTrackedFieldBossMap(item.snapshot.MapId) && item.reading.Alive);
        // `Max` over non-nullable `DateTime` throws on an empty sequence, hence the count check.
        // The abyss query casts to `DateTime?`, and `Max` then returns null when no tracked map
        // was seen.
        DateTime? lastBossUpdate = snapshots.Count == 0 ? null : snapshots.Max(snapshot => snapshot.ObservedAtUtc);
        DateTime? abyssUpdate = snapshots
            .Where(snapshot => IsTrackedFieldBossMap(snapshot.MapId))
            .Select(snapshot => (DateTime?)snapshot.ObservedAtUtc)
            .Max();
        // Only the number of active events is used here, evaluated at `now` with a zero time span
        // and the same zone passed twice.
        int activeSchedules = EventSchedule.Evaluate(evaluated, now, TimeSpan.Zero, brazil, brazil).Active.Count;

        // The `updatedAt` format treats '/' and ':' as culture separators, so the output follows
        // the current culture. The abyss badge's `First` cannot fail, because `abyssTimers` is
        // non-empty only when `bossEntries` holds a tracked-map entry.
        return new
        {
            locationName = "América do Sul · Brasília",
            updatedAt = now.ToString("dd/MM/yyyy · HH:mm:ss"),
            activeSchedules,
            scheduledEventCount = schedules.Length,
            volume = _notificationVolume,
            schedules,
            fieldBosses,
            contentTimers,
            relicTimers,
            abyssTimers,
            playerFaction,
            fieldBossState = new
            {
                mapId = counter.CurrentMapId,
                hasData = fieldBosses.Length + abyssTimers.Length > 0,
                alivePublic = publicBosses,
                badge = fieldBosses.Length + abyssTimers.Length > 0 ? $"{publicBosses} ativos" : "Aguardando teleporte",
                updatedAt = lastBossUpdate is null
                    ? "A seção será exibida somente depois que o jogo transmitir a lista de um mapa visitado."
                    : $"{snapshots.Count} mapa(s) confirmado(s) · atualizado às {TimeZoneInfo.ConvertTimeFromUtc(lastBossUpdate.Value, brazil):HH:mm:ss}",
                trackingEnabled = _meter.IsContentCaptureActive && !_meter.IsCapturePaused
            },
            worldInvasionState = new
            {
                hasData = fieldBosses.Length != 0,
                alivePublic = publicAlive
            },
            contentState = new
            {
                hasData = contentTimers.Length != 0,
                alivePublic = shared
            },
            relicState = new
            {
                hasData = relicTimers.Length != 0,
                alivePublic = relic
            },
            abyssInvasionState = new
            {
                hasData = abyssTimers.Length != 0,
                alivePublic = abyssAlive,
                badge = abyssTimers.Length != 0
                    ? FieldBossMapName(bossEntries.First(item => IsTrackedFieldBossMap(item.snapshot.MapId)).snapshot.MapId)
                    : "Abismo",
                updatedAt = abyssTimers.Length != 0 && abyssUpdate is not null
                    ? $"Horários recebidos ao entrar no mapa · {TimeZoneInfo.ConvertTimeFromUtc(abyssUpdate.Value, brazil):HH:mm:ss}"
                    : "Entre no Abismo para receber a lista atual do servidor."
            }
        };
    }

    /// <summary>
    /// Rebuilds the whole timer payload and posts it under "timers". Every timer handler below ends
    /// by calling this.
    /// </summary>
    private void SendLauncherTimerState()
    {
        PostLauncherState("timers", LauncherTimerState());
    }


    /// <summary>
    /// A missing "enabled" counts as false, so such a command turns the timer off. An unknown timer
    /// name returns before anything is saved or reposted. For a known name, the in-memory flag and
    /// the saved setting are set together and the remembered alert start is cleared.
    /// </summary>
    private void ToggleLauncherTimer(LauncherWebCommand command)
    {
        bool enabled = command.Boolean("enabled") ?? false;
        MeterSettings settings = MeterSettings.Load();
        if (string.Equals(command.String("timer"), "rift", StringComparison.Ordinal))
        {
            _riftTimerEnabled = enabled;
            settings.RiftTimerEnabled = enabled;
            _lastRiftAlertStart = null;
        }
        else if (string.Equals(command.String("timer"), "shugo", StringComparison.Ordinal))
        {
            _shugoTimerEnabled = enabled;
            settings.ShugoTimerEnabled = enabled;
            _lastShugoAlertStart = null;
        }
        else if (string.Equals(command.String("timer"), "invasion", StringComparison.Ordinal))
        {
            _dimensionalInvasionTimerEnabled = enabled;
            settings.DimensionalInvasionTimerEnabled = enabled;
            _lastDimensionalInvasionAlertStart = null;
        }
        else
        {
            return;
        }

        settings.RiftAlertMinutes = 10;
        settings.Save();
        SendLauncherTimerState();
    }

    /// <summary>
    /// `is not &gt; 0` is also true for null, so a missing, zero or negative id returns early; this
    /// makes the cast to `uint` safe. A missing "enabled" turns notifications off for that boss.
    /// </summary>
    private void ToggleLauncherFieldBoss(LauncherWebCommand command)
    {
        int? bossId = command.Int32("bossId");
        if (bossId is not > 0)
            return;

        uint id = (uint)bossId.Value;
        if (command.Boolean("enabled") ?? false)
            _disabledFieldBossNotifications.Remove(id);
        else
            _disabledFieldBossNotifications.Add(id);

        MeterSettings settings = MeterSettings.Load();
        // The disabled ids are stored sorted in ascending order.
        settings.DisabledFieldBossNotificationIds = _disabledFieldBossNotifications.OrderBy(id => id).ToList();
        settings.Save();
        SendLauncherTimerState();
    }

    private void SetLauncherTimerVolume(LauncherWebCommand command)
    {
        // A missing volume becomes 30, and values are clamped to 0–100 before being stored as a
        // fraction. For example, 150 becomes 1.0 and 45 becomes 0.45.
        int percent = Math.Clamp(command.Int32("volume") ?? 30, 0, 100);
        _notificationVolume = percent / 100d;
        MeterSettings settings = MeterSettings.Load();
        settings.NotificationVolume = _notificationVolume;
        settings.Save();
        SendLauncherTimerState();
    }

    private void TestLauncherTimer(string timer)
    {
        if (string.Equals(timer, "rift", StringComparison.Ordinal))
        {
            ShowRiftNotification(test: true);
            return;
        }

        if (string.Equals(timer, "shugo", StringComparison.Ordinal))
        {
            ShowShugoNotification(test: true);
            return;
        }

        if (string.Equals(timer, "invasion", StringComparison.Ordinal))
        {
            ShowDimensionalInvasionNotification(test: true);
            return;
        }

        // Any other timer name, including null, falls through to a sample field-boss alert. It
        // borrows the first catalog image URL that is not blank, or the `ImageUrl` of an empty
        // entry when none has one.
        FieldBossCatalogEntry illustration = FieldBossCatalog.All.Values.FirstOrDefault(boss => !string.IsNullOrWhiteSpace(boss.ImageUrl))
            ?? new FieldBossCatalogEntry();
        ShowFieldBossNotification(new FieldBossCatalogEntry
        {
            Name = "Os alertas estão funcionando",
            Map = "Eventos e chefes de campo",
            ImageUrl = illustration.ImageUrl
        }, test: true);
    }

    private object LauncherAccountState()
    {
        // A null `Session` or `User` gives `loggedIn` false and `discordLinked` false, with null
        // name and avatar.
        AccountUser? user = _account.Session?.User;
        return new
        {
            loggedIn = user is not null,
            displayName = user?.DisplayName,
            discordLinked = user?.DiscordLinked ?? false,
            discordAvatarUrl = user?.DiscordAvatarUrl
        };
    }

    private void SendLauncherAccountState()
    {
        PostLauncherState("account", LauncherAccountState());
    }

    private async Task LoginFromLauncherAsync(LauncherWebCommand command, bool creating)
    {
        string email = command.String("email")?.Trim() ?? "";
        string password = command.String("password") ?? "";
        string name = command.String("name")?.Trim() ?? "";
        // `&&` binds tighter than `||`, so the name check of at least two trimmed characters
        // applies only when creating. The password is measured untrimmed. A failed check replies
        // with failure without contacting the account service.
        if (!email.Contains('@') || password.Length < 8 || creating && name.Length < 2)
        {
            ReplyLauncher(command, false, "Confira o nome, o e-mail e a senha de pelo menos 8 caracteres.");
            return;
        }

        if (creating)
            await _account.RegisterAsync(name, email, password);
        else
            await _account.LoginAsync(email, password);

        RefreshAccountUi();
        SendLauncherAccountState();
        // This sync is started without being awaited, so the success reply does not wait for it.
        TrySyncCurrentDataAsync();
        ReplyLauncher(command, true, creating ? "Conta criada com sucesso." : "Login realizado com sucesso.");
    }

    /// <summary>
    /// The popup's cancel event cancels the token that `WaitForDiscordAsync` observes. The catch
    /// handles only cancellations caused by that token, and any other exception propagates. The
    /// `finally` closes the popup on every path, including the cancel reply's early return.
    /// </summary>
    private async Task LoginWithDiscordFromLauncherAsync(LauncherWebCommand command)
    {
        DiscordAuthorization authorization = await _account.StartDiscordAsync();
        using var canceled = new CancellationTokenSource();
        DiscordLoginWindow popup = new()
        {
            Owner = this
        };
        popup.AuthorizationCanceled += () => canceled.Cancel();
        popup.Show();
        try
        {
            await popup.NavigateAsync(authorization.AuthorizationUrl);
            await _account.WaitForDiscordAsync(authorization.State, canceled.Token);
        }
        catch (OperationCanceledException) when (canceled.IsCancellationRequested)
        {
            ReplyLauncher(command, false, "A entrada com Discord foi cancelada.");
            return;
        }
        finally
        {
            if (popup.IsLoaded)
                popup.CompleteAndClose();
        }

        RefreshAccountUi();
        SendLauncherAccountState();
        TrySyncCurrentDataAsync();
        ReplyLauncher(command, true, "Discord conectado com sucesso.");
    }

    private object LauncherSettingsState()
    {
        MeterSettings settings = MeterSettings.Load();
        List<object> adapters = new()
        {
            new
            {
                // The empty id stands for the automatic choice and is selected when the stored id
                // is null or empty. `SaveLauncherSettings` turns a blank id back into null, so
                // this test still matches after a save.
                id = "",
                name = "Automático (VPN e ExitLag)",
                selected = string.IsNullOrEmpty(settings.CaptureAdapterId)
            },
            new
            {
                id = "all",
                name = "Todos os adaptadores",
                selected = settings.CaptureAdapterId == "all"
            }
        };
        // Each listed adapter shows its name and IPv4 address, plus a star when it is recommended.
        // Selection uses an exact ordinal id match.
        adapters.AddRange(CaptureAdapters.List().Select(adapter => new
        {
            id = adapter.Id,
            name = $"{adapter.Name} — {adapter.Ipv4}{(adapter.IsRecommended ? " ★" : "")}",
            selected = string.Equals(adapter.Id, settings.CaptureAdapterId, StringComparison.Ordinal)
        }));
        return new
        {
            characterName = settings.Aion2CharacterName,
            maxPlayers = settings.MaxPlayersDisplayed,
            recordHistory = settings.RecordFightHistory,
            discordPresence = settings.DiscordRichPresence,
            showPing = settings.ShowPing,
            showTotalDps = settings.ShowTotalDps,
            showBossHp = settings.ShowBossHp,
            autoReset = settings.AutoResetEnabled,
            autoResetSeconds = settings.AutoResetSeconds,
            hotkey = settings.HotkeyHideUi,
            lockHotkey = settings.HotkeyOverlayLock,
            runAtStartup = true,
            obs = LauncherObsState(),
            adapters
        };
    }

    private void SendLauncherSettingsState()
    {
        PostLauncherState("settings", LauncherSettingsState());
    }

    private void SaveLauncherSettings(LauncherWebCommand command)
    {
        // Without a session nothing is changed, and the account state is reposted so the page
        // shows the logged-out view.
        if (_account.Session is null)
        {
            ReplyLauncher(command, false, "Entre na sua conta para alterar as configurações.");
            SendLauncherAccountState();
            return;
        }

        MeterSettings settings = MeterSettings.Load();
        string characterName = command.String("characterName")?.Trim() ?? "";
        settings.Aion2CharacterName = string.IsNullOrWhiteSpace(characterName) ? null : characterName;
        string adapterId = command.String("adapterId") ?? "";
        // The adapter id is not trimmed, but an id that is blank or whitespace is stored as null,
        // which means automatic. A missing max-players value becomes 6 and is then clamped to
        // 1–48.
        settings.CaptureAdapterId = string.IsNullOrWhiteSpace(adapterId) ? null : adapterId;
        settings.MaxPlayersDisplayed = Math.Clamp(command.Int32("maxPlayers") ?? 6, 1, 48);
        settings.RecordFightHistory = command.Boolean("recordHistory") ?? false;
        // Boss HP, the auto-reset delay, the overlay style, the regions, the language and the dark
        // mode below are fixed values, not read from the command, so every save overwrites them.
        settings.ShowBossHp = true;
        settings.AutoResetEnabled = command.Boolean("autoReset") ?? false;
        settings.AutoResetSeconds = 10;
        settings.HotkeyHideUi = command.String("hotkey")?.Trim() ?? "";
        settings.HotkeyOverlayLock = command.String("lockHotkey")?.Trim() ?? "";
        settings.OverlayStyle = "Compact";
        settings.ScheduleServerRegion = "na-east";
        settings.ScheduleDisplayRegion = "brazil";
        settings.Language = "pt";
        settings.LauncherDarkMode = true;
        settings.Save();

        // The settings are already saved at this point, so a hotkey clash still leaves the new
        // values stored. The reply's success flag reflects only whether the hotkeys registered.
        bool hotkeysRegistered = ApplyLauncherHotkey(settings);

        // The meter reloads its configuration after the save so it picks up the stored values, and
        // the settings state is then reposted from disk.
        _meter.ReloadConfiguration();
        SendLauncherSettingsState();
        ReplyLauncher(command, hotkeysRegistered,
            hotkeysRegistered ? "Configurações salvas." : "Um dos atalhos já está em uso.");
    }

}
