using System.Windows;
using AionDPS.Aion2;
using AionDPS.Combat;
using AionDPS.Combat.Sources;

namespace AionDPS.Ui;

/// <summary>The compact overlay's placement and the companion overlays the poll tick feeds.</summary>
public partial class MainWindow
{
    private GroupLobbyOverlayWindow? _groupLobbyOverlay;
    // The room whose lobby card the user closed; it stays closed until another room opens.
    private int? _dismissedGroupLobbyRoomId;

    /// <summary>
    /// In the compact overlay the window takes the size of its panel; the normal size is kept on
    /// entry and given back on leaving.
    /// </summary>
    private void FitWindowToCompactOverlay(bool compact)
    {
        if (compact)
        {
            _sizeBeforeCompactOverlay ??= (Width, Height, Left, Top, MinWidth, MinHeight);
            MinWidth = 0;
            MinHeight = 0;
            SizeToContent = SizeToContent.WidthAndHeight;
            return;
        }

        SizeToContent = SizeToContent.Manual;
        if (_sizeBeforeCompactOverlay is not { } size) return;
        _sizeBeforeCompactOverlay = null;
        _combatOverlayPositionApplied = false;
        MinWidth = size.MinWidth;
        MinHeight = size.MinHeight;
        Width = size.Width;
        Height = size.Height;
        Left = size.Left;
        Top = size.Top;
    }

    /// <summary>Puts the compact overlay at its saved right edge and top, or at the top right of the work area.</summary>
    private void ApplyCompactOverlayPosition()
    {
        var settings = MeterSettings.Load();
        var area = SystemParameters.WorkArea;
        _combatOverlayRightEdge = settings.CombatOverlayRight ?? area.Right - 16;
        _combatOverlayPositionApplied = true;
        PlaceCompactOverlayAtRightEdge(_combatOverlayRightEdge, settings.CombatOverlayTop ?? area.Top + 16);
    }

    /// <summary>Keeps the right edge where the user left it after a drag.</summary>
    private void SaveCompactOverlayPosition()
    {
        _combatOverlayRightEdge = Left + CompactOverlayVisualWidth();
        _combatOverlayPositionApplied = true;
        var settings = MeterSettings.Load();
        settings.CombatOverlayRight = _combatOverlayRightEdge;
        settings.CombatOverlayTop = Top;
        settings.Save();
    }

    /// <summary>The panel's width on screen: its set width (or laid-out width) times its scale.</summary>
    private double CompactOverlayVisualWidth() =>
        (double.IsNaN(CompactOverlayPanel.Width) ? CompactOverlayPanel.ActualWidth : CompactOverlayPanel.Width)
        * CompactOverlayScale.ScaleX;

    private void PlaceCompactOverlayAtRightEdge(double rightEdge, double top)
    {
        Left = rightEdge - CompactOverlayVisualWidth();
        Top = top;
    }

    /// <summary>
    /// The compact overlay has no run picker: a chosen target shows its newest run, whose end
    /// moves with each new hit, so the rows are refreshed when it moved.
    /// </summary>
    private void FollowNewestRun()
    {
        if (_selectedTargetId is not { } targetId) return;
        var newest = MobBossRowsFor(targetId, "").Select(row => row.Tag).MaxBy(tag => tag.WindowStart);
        if (newest.WindowStart == _selectedRunWindowStart && newest.WindowEnd == _selectedRunWindowEnd) return;
        _selectedRunWindowStart = newest.WindowStart;
        _selectedRunWindowEnd = newest.WindowEnd;
        RefreshRows();
    }

    /// <summary>
    /// Feeds the PvP target card with the enemy player the local player (or a summon) is
    /// hitting, while the overlays are shown.
    /// </summary>
    private void UpdatePvpTargetOverlay(IReadOnlyList<DamageEvent> damage, IReadOnlyList<KillEvent> kills)
    {
        if (_source?.Entities is not Aion2EntityDirectory directory || directory.LocalPlayerId < 0)
        {
            _pvpTargetTracker.Clear();
            _pvpTargetOverlay?.HideTarget();
            return;
        }

        bool IsCandidate(int id) => IsPvpTargetCandidate(directory.IsKnownPlayer(id),
            directory.NpcIdOf(id) is not null, directory.SummonOwnerOf(id) is not null, directory.BossNpcIdOf(id) is not null);
        var targetId = _pvpTargetTracker.Update(directory.LocalPlayerId, damage, kills, IsCandidate,
            directory.SummonOwnerOf, DateTime.Now);
        if (targetId is { } id && directory.HitPoints.Latest(id) is { Hp: <= 0 } zero)
            _pvpTargetTracker.MarkDead(zero.At);
        if (_pvpTargetTracker.TargetId is not { } shown || !(_overlayRequested && _aionWindowActive && _hideUiActive))
        {
            _pvpTargetOverlay?.HideTarget();
            return;
        }

        EnsurePvpTargetOverlay();
        UpdatePvpTargetOverlayState(directory, shown, _pvpTargetTracker.DiedAt is not null);
        _pvpTargetOverlay?.ShowTarget();
    }

    /// <summary>
    /// Follows the group room: a new room starts its lobby, the content session begins once the
    /// group's content has started, and the lobby card shows while the group waits. A completed
    /// room stays quiet until the gate lets it go.
    /// </summary>
    private void UpdateGroupLobbyOverlay(IReadOnlyList<DamageEvent>? damage)
    {
        var directory = _source?.Entities as Aion2EntityDirectory;
        var room = directory?.GroupRoom;
        if (room is not null && room.Id != _lastGroupRoomId)
        {
            // The previous room's content session ends with it.
            _lastGroupRoomId = room.Id;
            _groupRoomOpenedAtUtc = DateTime.UtcNow;
            _groupContentSessionActive = false;
            _startedGroupRoomId = null;
            _activeGroupDungeonId = null;
        }

        var blocked = room is not null && _groupContentCompletionGate.Blocks(
            room.Id, GetLiveMapId(), room.IsForming, room.Members.Count > 0 ? room.Members.All(member => member.Ready) : null);
        if (room is not null && directory is not null && !blocked && !_groupContentSessionActive && damage is not null
            && HasGroupContentStarted(room, damage, directory, _groupRoomOpenedAtUtc ?? DateTime.UtcNow))
        {
            _groupContentSessionActive = true;
            _startedGroupRoomId = room.Id;
            _activeGroupDungeonId = room.DungeonId;
        }

        _groupLobbyWaiting = room is not null && !blocked && !_groupContentSessionActive;
        if (!_groupLobbyWaiting || room!.Id == _dismissedGroupLobbyRoomId || Headless
            || !(_overlayRequested && _aionWindowActive && _hideUiActive))
        {
            _groupLobbyOverlay?.HideLobby();
            return;
        }

        if (_groupLobbyOverlay is null)
        {
            _groupLobbyOverlay = new GroupLobbyOverlayWindow();
            _groupLobbyOverlay.Dismissed += roomId => _dismissedGroupLobbyRoomId = roomId;
            _groupLobbyOverlay.Closed += (_, _) => _groupLobbyOverlay = null;
        }
        _groupLobbyOverlay.UpdateRoom(room);
        _groupLobbyOverlay.ShowLobby(this);
    }

    /// <summary>
    /// The Abyss session on the overlay's PvP switch: points gained on the switch, time and
    /// kills/deaths/assists in its tooltip.
    /// </summary>
    private void UpdateAbyssPvpOverlay()
    {
        if (!IsInitialized || OverlayPvpText == null) return;
        var abyss = _abyssPvpSnapshot;
        if (!abyss.Active)
        {
            OverlayPvpText.Text = "PvP";
            OverlayPvpButton.ToolTip = "Só jogadores";
            return;
        }

        var points = FormatSignedAbyssPoints(abyss.PointsGained);
        OverlayPvpText.Text = $"PvP {points}";
        OverlayPvpButton.ToolTip = $"Abismo {FormatAbyssSessionDuration(DateTime.UtcNow - abyss.StartedAtUtc)} · "
            + $"{points} PA · {abyss.Kills} abates · {abyss.Deaths} mortes · {abyss.Assists} assistências";
    }

    /// <summary>
    /// The boss HP bar of the expanded overlay: the shown boss's latest HP against the highest
    /// seen, with the HP cross-check beside it. Hidden with no boss, no HP, in PvP or when off.
    /// </summary>
    private void UpdateOverlayBossHp(IReadOnlyList<DamageEvent> shownHits)
    {
        var directory = _source?.Entities as Aion2EntityDirectory;
        var shownTargets = shownHits.Select(hit => hit.TargetObjectId).Distinct().Take(2).ToList();
        var targetId = _selectedTargetId ?? _automaticTargetId ?? (shownTargets.Count == 1 ? shownTargets[0] : null);
        if (!_showBossHp || _pvpOnly || _compactOverlayCollapsed || directory is null
            || targetId is not { } id || !IsMobBossFilterTarget(id, directory)
            || directory.HitPoints.Latest(id) is not { } latest
            || directory.HitPoints.HighestSeen(id) is not { } highest || highest <= 0)
        {
            OverlayHpBlock.Visibility = Visibility.Collapsed;
            return;
        }

        var ratio = Math.Clamp((double)latest.Hp / highest, 0, 1);
        OverlayHpBar.Value = ratio * OverlayHpBar.Maximum;
        OverlayHpPercentText.Text = ratio.ToString("P1", System.Globalization.CultureInfo.CurrentCulture);
        OverlayHpText.Text = $"{PlayerRow.Compact(Math.Max(0, latest.Hp))} / {PlayerRow.Compact(highest)}";
        OverlayHpCheckText.Text = _lastHpCheck is { } check
            ? check.Ratio.ToString("P0", System.Globalization.CultureInfo.CurrentCulture) : "";
        OverlayHpBlock.Visibility = Visibility.Visible;
    }
}
