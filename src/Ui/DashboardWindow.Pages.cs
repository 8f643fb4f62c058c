using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AionDPS.Aion2.Capture;
using AionDPS.Combat;
using AionDPS.History;
using AionDPS.Update;

namespace AionDPS.Ui;

public partial class DashboardWindow
{
    /// <summary>
    /// Shows one page of the dashboard and hides the others; the page's navigation button, when it
    /// has one, is the only one marked as selected.
    /// </summary>
    private void SelectPage(FrameworkElement page, Button? navButton)
    {
        FrameworkElement[] pages =
        [
            RemoteHomeContent, HomeContent, LiveCombatContent, OverviewContent, SettingsContent,
            RemoteBuildsContent, AccountModule, TimerContent, HistoryContent, CharacterContent
        ];
        foreach (var item in pages)
            item.Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;

        Button[] navButtons = [HomeNavButton, LiveNavButton, BuildsNavButton, TimerNavButton, EncountersNavButton, CharactersNavButton];
        foreach (var button in navButtons)
            button.Background = button == navButton ? (Brush)Resources["AccentSoft"] : Brushes.Transparent;
    }

    private void SetAuthStatus(string title, string text)
    {
        AuthStatusTitle.Text = title;
        AuthStatusText.Text = text;
    }

    /// <summary>
    /// Brings the live page up to date with the meter: its status line and dot show the capture
    /// state, and when the boss damage moved since the last refresh the group's DPS is added to the
    /// last 12 samples. The damage seen here is the mark the refresh tick compares against, so a
    /// message written to the status line after this call (a loaded fight) stays until the
    /// meter's damage moves again.
    /// </summary>
    private void RefreshLiveMetrics(bool bossDamageChanged)
    {
        _lastLiveDamage = _meter.LiveRows.Sum(row => row.Damage);
        if (bossDamageChanged)
        {
            _dpsSamples.Enqueue(_meter.LiveRows.Sum(row => row.Dps ?? 0));
            while (_dpsSamples.Count > 12) _dpsSamples.Dequeue();
        }
        LiveStatusText.Text = _meter.LastCaptureStatus;
        // Amber while paused, green while the game's data arrives, grey while waiting for it.
        LiveStatusDot.Fill = new SolidColorBrush(_meter.IsCapturePaused
            ? Color.FromRgb(212, 154, 74)
            : _meter.IsContentCaptureActive ? Color.FromRgb(97, 166, 111) : Color.FromRgb(142, 135, 131));
    }

    /// <summary>The language of the interface, as saved in the settings; Portuguese when none is saved.</summary>
    private string ResolveUiLanguage()
    {
        var language = MeterSettings.Load().Language;
        return string.IsNullOrWhiteSpace(language) ? "pt" : language;
    }

    /// <summary>
    /// The program's own state for the launcher's settings page: its version, Npcap, the capture
    /// and the updater, including a downloaded update that waits to be installed.
    /// </summary>
    private object LauncherSystemState() => new
    {
        version = AppVersion.Text,
        npcapInstalled = NpcapAvailability.Detect().IsInstalled,
        capture = LauncherCaptureSummary(_meter.LastCaptureStatus, _meter.IsContentCaptureActive, _meter.IsCapturePaused),
        update = new
        {
            available = UpdateService.IsConfigured && UpdateService.CanUpdate,
            checkAutomatically = MeterSettings.Load().CheckForUpdates,
            busy = _updateBusy,
            ready = _readyUpdate is not null,
            version = _readyUpdate?.Version.ToString(),
        },
    };

    /// <summary>
    /// Sends the system state once the launcher page is ready. While an update is ready, the
    /// refresh tick sends it again 30 seconds later, so the page keeps showing it after a reload.
    /// Before the page is ready nothing is sent and the next due time is left as it was.
    /// </summary>
    private void SendLauncherSystemState()
    {
        if (!_launcherShellReady) return;
        _nextLauncherUpdateStateRefresh = DateTimeOffset.UtcNow.AddSeconds(30);
        PostLauncherState("system", LauncherSystemState());
    }

    /// <summary>
    /// The compact analysis of a stored fight that the launcher's fight view and the account sync
    /// carry: the fight's length and damage, and per participant, highest damage first, the share
    /// of the damage, the critical rate of the direct hits and the five skills that dealt most.
    /// </summary>
    private static object BuildWebFightAnalysis(FightDetail fight)
    {
        // A fight shorter than a second counts as one, as on the home page.
        var seconds = Math.Max(fight.Summary.Duration.TotalSeconds, 1);
        return new
        {
            durationSeconds = Math.Round(fight.Summary.Duration.TotalSeconds, 1),
            totalDamage = fight.Summary.TotalDamage,
            participants = fight.Participants.OrderByDescending(participant => participant.Damage).Select(participant =>
            {
                // A name can belong to several entity ids; the hits of all of them are the participant's.
                var ids = fight.Names.Where(pair => pair.Value == participant.Name).Select(pair => pair.Key).ToHashSet();
                var hits = fight.Events.Where(hit => ids.Contains(hit.SourceObjectId)).ToList();
                var direct = hits.Where(hit => !hit.IsHeal && !hit.IsTick).ToList();
                return new
                {
                    name = participant.Name,
                    className = participant.ClassName,
                    isSelf = participant.IsSelf,
                    damage = participant.Damage,
                    dps = Math.Round(participant.Dps ?? participant.Damage / seconds),
                    share = fight.Summary.TotalDamage <= 0 ? 0 : Math.Round(participant.Damage * 100d / fight.Summary.TotalDamage, 1),
                    critRate = direct.Count == 0 ? 0 : Math.Round(direct.Count(hit => hit.IsCritical) * 100d / direct.Count, 1),
                    deaths = participant.Deaths,
                    skills = SkillBreakdown.For(hits).Take(5).Select(skill => new
                    {
                        name = skill.Skill,
                        damage = skill.Total,
                        hits = skill.Hits,
                        critHits = skill.CritHits,
                        max = skill.Max,
                    }).ToArray(),
                };
            }).ToArray(),
        };
    }
}
