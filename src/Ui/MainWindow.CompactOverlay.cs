/*
 * Switches the window between its normal UI and an overlay, which is either the full
 * OverlayContent or the compact panel, and runs the compact panel's scaling, dragging, collapsing,
 * opacity and per-player skill breakdown. SetHideUi flips _hideUiActive and then derives
 * everything else from it: panel visibility and click-through in ShowOverlayPanels, plus Topmost,
 * taskbar, resize mode and the companion overlays. The breakdown is driven by
 * _overlaySkillSourceId and _overlaySkillAutoSelected, which are set by a row click or
 * automatically in solo play. Scale, position and opacity are written to MeterSettings. The
 * internal static helpers hold the decision rules as pure functions of their arguments.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AionDPS.Ui;

namespace AionDPS.Ui;

public partial class MainWindow
{
    private void OnTitleBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the press state is checked first.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        Close();
    }
    private void OnMinimizeClicked(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnHideUiClicked(object sender, RoutedEventArgs e)
    {
        SetHideUi();
    }

    /// <summary>
    /// Renders the visible overlay into a GDI bitmap that fits within maxWidth by maxHeight and is
    /// never enlarged. A non-positive limit turns scaling off. Example: an 800x600 window with
    /// limits of 200x200 gives a scale of min(0.25, 0.333, 1) = 0.25 and a 200x150 bitmap. The
    /// listed exceptions yield null.
    /// </summary>
    private System.Drawing.Bitmap? RenderOverlayPreview(int maxWidth, int maxHeight)
    {
        try
        {
            int rawWidth = Math.Max((int)Math.Ceiling(ActualWidth), 1);
            int rawHeight = Math.Max((int)Math.Ceiling(ActualHeight), 1);
            double scale = maxWidth > 0 && maxHeight > 0
                ? Math.Min(Math.Min(maxWidth / (double)rawWidth, maxHeight / (double)rawHeight), 1d)
                : 1d;
            int width = Math.Max((int)(rawWidth * scale), 1);
            int height = Math.Max((int)(rawHeight * scale), 1);

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // The transform covers everything drawn after it, so drawing uses raw window
                // coordinates while the bitmap is made at the scaled size.
                dc.PushTransform(new ScaleTransform(scale, scale));
                // The window brush is painted first so that transparent parts of the overlay show
                // the window colour in the preview.
                dc.DrawRectangle(
                    (Brush)FindResource("Brush.Window"),
                    null,
                    new Rect(0, 0, rawWidth, rawHeight));
                Visual previewContent = _compactOverlay
                    ? CompactOverlayPanel
                    : OverlayContent;
                // With Stretch None and top-left alignment, the content is drawn at its natural
                // size instead of being stretched to fill the rectangle.
                dc.DrawRectangle(
                    new VisualBrush(previewContent)
                    { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
                    null,
                    new Rect(0, 0, rawWidth, rawHeight));
            }

            // At 96 DPI one pixel equals one device-independent unit, which matches the scaled
            // width and height.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // A PNG round-trip through memory turns the WPF bitmap into a System.Drawing.Bitmap.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            stream.Position = 0;
            using var image = new System.Drawing.Bitmap(stream);
            // GDI+ needs a bitmap's source stream to stay open, so a copy is returned; this lets
            // the stream and the first image be disposed.
            return new System.Drawing.Bitmap(image);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    private void UpdateOverlayWidth()
    {
        // Width is the window width times OverlayWidthShare, floored at 120 px; with a 900 px
        // window and a share of 0.5 it becomes 450 unless the floor is larger.
        OverlayContent.Width = Math.Max(ActualWidth * OverlayWidthShare, 120);
    }

    /// <summary>
    /// Toggles hide-UI mode. The overlay width is set before the toggle so the full overlay already
    /// has its size when it appears.
    /// </summary>
    private void SetHideUi()
    {
        UpdateOverlayWidth();
        _hideUiActive = !_hideUiActive;
        NormalContent.Visibility = _hideUiActive ? Visibility.Collapsed : Visibility.Visible;
        ShowOverlayPanels();
        // On entering the compact overlay, it jumps to the newest run and rebuilds its rows.
        if (_hideUiActive && _compactOverlay)
        {
            FollowNewestRun();
            RefreshRows();
        }
        // The preview callback is registered only while the overlay is active; passing null
        // removes it.
        _overlay?.SetIconicPreview(_hideUiActive ? RenderOverlayPreview : null);
        ResizeMode = _hideUiActive ? ResizeMode.NoResize : ResizeMode.CanResize;
        if (_hideUiActive)
        {
            // Topmost is remembered so that leaving the overlay restores the user's own setting
            // instead of always turning it off.
            _topmostBeforeHideUi = Topmost;
            Topmost = true;
            ShowInTaskbar = false;
        }
        else
        {
            Topmost = _topmostBeforeHideUi;
            ShowInTaskbar = true;
        }
        _overlay?.SetOverlayMode(_hideUiActive);
        // The window is fitted to the compact panel only when the compact overlay is entered; any
        // other case passes false.
        FitWindowToCompactOverlay(_hideUiActive && _compactOverlay);
        if (_hideUiActive && _compactOverlay)
        {
            ApplyCompactOverlayPosition();
        }
        if (_hideUiActive)
        {
            // The companion overlays are shown on entering this mode; this method does not hide
            // them when the mode is left.
            ShowContentTrackerOverlay();
            ShowTimerOverlay();
            ShowPetProgressOverlay();
            ShowPetTrackerOverlay();
            UpdateGroupLobbyOverlay(null);
            ShowOverlayControlBar();
            // A dismissed DPS overlay hides the main window itself, while the companion overlays
            // still open.
            if (_dpsOverlayDismissed) Hide();
        }
    }

    /// <summary>
    /// Reapplies the overlay look without toggling _hideUiActive or touching Topmost and
    /// ResizeMode, unlike SetHideUi.
    /// </summary>
    private void ApplyOverlayLook()
    {
        ShowOverlayPanels();
        ShowInTaskbar = false;
        FitWindowToCompactOverlay(_compactOverlay);
        if (_compactOverlay)
        {
            ApplyCompactOverlayPosition();
        }
        if (_compactOverlay)
        {
            FollowNewestRun();
            RefreshRows();
        }
    }

    private void ShowOverlayPanels()
    {
        // While hide-UI mode is active, exactly one of the two panels is visible; when it is off,
        // neither is.
        OverlayContent.Visibility = _hideUiActive && !_compactOverlay ? Visibility.Visible : Visibility.Collapsed;
        CompactOverlayPanel.Visibility = _hideUiActive && _compactOverlay ? Visibility.Visible : Visibility.Collapsed;
        // When active, the full overlay is always click-through, but the compact panel is
        // click-through only when locked, so it can still be dragged and clicked. Outside hide-UI
        // mode nothing is click-through.
        _overlay?.SetClickThrough(_hideUiActive && (_overlayLocked || !_compactOverlay));
    }

    private void SetCompactOverlayScale(double scale)
    {
        // A NaN or infinite scale is treated as 1 before clamping.
        scale = Math.Clamp(double.IsFinite(scale) ? scale : 1, MinOverlayScale, MaxOverlayScale);
        CompactOverlayScale.ScaleX = scale;
        CompactOverlayScale.ScaleY = scale;
    }

    /// <summary>
    /// Turns a resize-drag delta into a new scale by treating the drag as growing a panel baseWidth
    /// wide. The axis with the larger absolute change wins, and a tie goes to horizontal. Example:
    /// scale 1, horizontal +40, vertical -10, base 400 gives (400 + 40) / 400 = 1.1, which is then
    /// clamped. Non-finite inputs fall back to 1, 0 and 400.
    /// </summary>
    internal static double ResizeOverlayScale(
        double currentScale,
        double horizontalChange,
        double verticalChange,
        double baseWidth = 400)
    {
        currentScale = Math.Clamp(double.IsFinite(currentScale) ? currentScale : 1, MinOverlayScale, MaxOverlayScale);
        double horizontal = double.IsFinite(horizontalChange) ? horizontalChange : 0;
        double vertical = double.IsFinite(verticalChange) ? verticalChange : 0;
        double dominantChange = Math.Abs(horizontal) >= Math.Abs(vertical) ? horizontal : vertical;
        baseWidth = double.IsFinite(baseWidth) && baseWidth > 0 ? baseWidth : 400;
        return Math.Clamp((baseWidth * currentScale + dominantChange) / baseWidth, MinOverlayScale, MaxOverlayScale);
    }

    private void OnCompactOverlayResize(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Each DragDelta is applied to the current ScaleX, so successive deltas add up during one
        // drag.
        SetCompactOverlayScale(ResizeOverlayScale(
            CompactOverlayScale.ScaleX,
            e.HorizontalChange,
            e.VerticalChange));
    }

    /// <summary>
    /// Settings are written once when the drag ends, not on every delta.
    /// </summary>
    private void OnCompactOverlayResized(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        MeterSettings settings = MeterSettings.Load();
        settings.OverlayScale = CompactOverlayScale.ScaleX;
        if (_combatOverlayPositionApplied)
        {
            // The right edge is recomputed from Left plus the scaled width, so later collapses and
            // expansions stay anchored to that edge.
            _combatOverlayRightEdge = Left + CompactOverlayVisualWidth();
            settings.CombatOverlayRight = _combatOverlayRightEdge;
            settings.CombatOverlayTop = Top;
        }
        settings.Save();
    }

    private void OnCompactOverlayDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove does not return until the mouse button is released, so the position is
            // saved where the drag ended.
            DragMove();
            SaveCompactOverlayPosition();
        }
    }

    private void OnCompactOverlayRowClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PlayerRow row })
            ShowOverlaySkillBreakdown(row);
        // The event is marked handled even when the sender has no PlayerRow.
        e.Handled = true;
    }

    /// <summary>
    /// Back steps out one level at a time: the skill breakdown is closed first, then history mode.
    /// </summary>
    private void OnOverlayBackClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_overlaySkillSourceId != null)
            CloseOverlaySkillBreakdown();
        else if (_historyMode)
            ExitHistoryMode();
        e.Handled = true;
    }

    /// <summary>
    /// A manual choice clears the automatic flag. UpdateAutomaticOverlaySkillMode still replaces it
    /// with the local player whenever a solo context applies, but otherwise leaves it alone.
    /// </summary>
    private void ShowOverlaySkillBreakdown(PlayerRow row)
    {
        _overlaySkillAutoSelected = false;
        _overlaySkillSourceId = row.ObjectId;
        OverlaySkillPlayerText.Text = row.Name;
        RefreshOverlaySkillBreakdown();
        OverlayPlayerRowsPanel.Visibility = Visibility.Collapsed;
        OverlaySkillPanel.Visibility = Visibility.Visible;
        OverlayBackButton.Visibility = Visibility.Visible;
        OverlayPreviousModeButton.Visibility = Visibility.Collapsed;
    }

    private void CloseOverlaySkillBreakdown()
    {
        _overlaySkillAutoSelected = false;
        _overlaySkillSourceId = null;
        _overlaySkillRows.Clear();
        OverlaySkillPanel.Visibility = Visibility.Collapsed;
        OverlayPlayerRowsPanel.Visibility = Visibility.Visible;
        // The back button stays visible in history mode so history can still be left; the
        // previous-mode button is hidden while collapsed or in history.
        OverlayBackButton.Visibility = _historyMode ? Visibility.Visible : Visibility.Collapsed;
        OverlayPreviousModeButton.Visibility = _compactOverlayCollapsed || _historyMode
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Shows or hides the breakdown automatically. The group size is the larger of the party and
    /// lobby counts, and a player contributes when their damage is above zero.
    /// </summary>
    private void UpdateAutomaticOverlaySkillMode()
    {
        var aionEntities = _source?.Entities as AionDPS.Aion2.Aion2EntityDirectory;
        int partyMembers = aionEntities?.PartyNames.Count ?? 0;
        int lobbyMembers = aionEntities?.GroupRoom?.Members.Count ?? 0;
        int groupMembers = Math.Max(partyMembers, lobbyMembers);
        int contributingPlayers = _rows.Count(row => row.Damage > 0);
        bool automaticAllowed = ShouldAutomaticallyShowSkillBreakdown(
            _historyMode,
            _groupContentSessionActive,
            _abyssPvpSnapshot.Active,
            _pvpOnly,
            contributingPlayers,
            groupMembers);

        (int? sourceId, string playerName) = ResolveAutomaticSkillSource(
            _source?.Entities,
            _rows,
            _historyMode,
            automaticAllowed);
        bool soloContext = sourceId != null;
        if (soloContext != _overlaySoloContext)
            _overlaySoloContext = soloContext;

        // In a solo context the breakdown is forced to the resolved player with the back button
        // hidden. This is reapplied when the id changes or when a manual pick had cleared the
        // flag.
        if (sourceId is int localId)
        {
            if (!_overlaySkillAutoSelected || _overlaySkillSourceId != localId)
            {
                _overlaySkillAutoSelected = true;
                _overlaySkillSourceId = localId;
                OverlaySkillPlayerText.Text = playerName;
                OverlayPlayerRowsPanel.Visibility = Visibility.Collapsed;
                OverlaySkillPanel.Visibility = Visibility.Visible;
                OverlayBackButton.Visibility = Visibility.Collapsed;
                OverlayPreviousModeButton.Visibility = Visibility.Collapsed;
            }
        }
        else if (!soloContext && _overlaySkillAutoSelected)
        {
            _overlaySkillAutoSelected = false;
            _overlaySkillSourceId = null;
            _overlaySkillRows.Clear();
            OverlaySkillPanel.Visibility = Visibility.Collapsed;
            OverlayPlayerRowsPanel.Visibility = Visibility.Visible;
            OverlayBackButton.Visibility = _historyMode ? Visibility.Visible : Visibility.Collapsed;
            OverlayPreviousModeButton.Visibility = _compactOverlayCollapsed || _historyMode
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// When automatic mode is allowed, the entity directory's local player id is used first, with
    /// its live name, then the IsSelf row's name, then the fallback label. Without a local id (−1
    /// when there is no directory), the IsSelf row is used. History mode or a disallowed call
    /// returns a null id.
    /// </summary>
    internal static (int? SourceObjectId, string PlayerName) ResolveAutomaticSkillSource(
        AionDPS.Combat.Sources.IEntityDirectory? entities,
        System.Collections.Generic.IEnumerable<PlayerRow> rows,
        bool historyMode,
        bool automaticAllowed = true)
    {
        if (historyMode || !automaticAllowed)
            return (null, "Meu DPS");

        PlayerRow? selfRow = rows.FirstOrDefault(row => row.IsSelf);
        int localId = entities?.LocalPlayerId ?? -1;
        if (localId >= 0)
        {
            string? liveName = entities?.NameFor(localId);
            return (localId, liveName ?? selfRow?.Name ?? "Meu DPS");
        }

        return selfRow != null
            ? (selfRow.ObjectId, selfRow.Name)
            : ((int?)null, "Meu DPS");
    }

    /// <summary>
    /// Automatic mode is allowed only outside history, group content, abyss sessions and the PvP
    /// filter, with at most one contributing player and a group of at most one. Example: a party of
    /// two returns false.
    /// </summary>
    internal static bool ShouldAutomaticallyShowSkillBreakdown(
        bool historyMode,
        bool groupContentSessionActive,
        bool abyssSession,
        bool pvpOnly,
        int contributingPlayers,
        int groupMembers)
        => !historyMode
            && !groupContentSessionActive
            && !abyssSession
            && !pvpOnly
            && contributingPlayers <= 1
            && groupMembers <= 1;

    private void RefreshOverlaySkillBreakdown()
    {
        if (_overlaySkillSourceId is not int objectId)
            return;

        // Heals and hits taken are not among the shown damage hits, so outside PvP those modes
        // read the aggregator's events over the shown hits' span, as their rows do.
        var span = _overlayLastShownHits!.Count == 0 ? ((DateTime, DateTime)?)null
            : (_overlayLastShownHits.Min(hit => hit.Timestamp), _overlayLastShownHits.Max(hit => hit.Timestamp));
        IReadOnlyList<AionDPS.Combat.DamageEvent> hits = _pvpOnly ? _overlayLastShownHits
            : IsTakenMode ? HostileHitsTaken(span)
            : IsHealMode ? _aggregator.Events.Where(ev => span is not ({ } start, { } end) || (ev.Timestamp >= start && ev.Timestamp <= end)).ToList()
            : _overlayLastShownHits;
        // Taken mode counts non-heal hits landing on the player; the other modes count hits the
        // player made. Heal totals are requested only in heal mode when taken mode is off.
        List<AionDPS.Combat.SkillUsage> skills = IsTakenMode
            ? AionDPS.Combat.SkillBreakdown.For(hits
                .Where(hit => !hit.IsHeal && hit.TargetObjectId == objectId)
                .ToList(), IsHealMode && !IsTakenMode)
            : AionDPS.Combat.SkillBreakdown.For(hits
                .Where(hit => hit.SourceObjectId == objectId)
                .ToList(), IsHealMode && !IsTakenMode);

        // The total covers every skill, but only the first eight get rows. Example: totals 600,
        // 300 and 100 give shares of 60% and 30% for the first two rows, and bars of 100% and 50%
        // of the largest.
        long total = skills.Sum(skill => skill.Total);
        long largest = skills.Count > 0 ? skills.Max(skill => skill.Total) : 0;
        _overlaySkillRows.Clear();
        int rank = 0;
        foreach (var skill in skills.Take(8))
        {
            _overlaySkillRows.Add(new OverlaySkillRow(
                AionDPS.Aion2.Protocol.Aion2SkillNames.Display(skill.Skill),
                skill.Total,
                skill.Hits,
                skill.CritHits,
                total > 0 ? 100.0 * skill.Total / total : 0,
                ++rank,
                largest > 0 ? 100.0 * skill.Total / largest : 0,
                OverlaySkillIcon(skill.SkillId)));
        }
    }

    /// <summary>
    /// The cache is static, so it is locked. It also stores null results, so ids without a file, or
    /// with a file that fails to load, are not retried.
    /// </summary>
    private static ImageSource? OverlaySkillIcon(int skillId)
    {
        if (skillId <= 0) return null;
        lock (OverlaySkillIconCache)
        {
            if (OverlaySkillIconCache.TryGetValue(skillId, out ImageSource? cached))
                return cached;
            ImageSource? image = null;
            string? path = AionDPS.Aion2.Protocol.Aion2SkillIcons.PathFor(skillId);
            if (path != null)
            {
                try
                {
                    var decoded = new BitmapImage();
                    decoded.BeginInit();
                    decoded.UriSource = new Uri(path);
                    // OnLoad reads the whole file during EndInit and Freeze makes the image
                    // shareable. DecodePixelWidth decodes the icon straight to 32 pixels wide.
                    decoded.CacheOption = BitmapCacheOption.OnLoad;
                    decoded.DecodePixelWidth = 32;
                    decoded.EndInit();
                    decoded.Freeze();
                    image = decoded;
                }
                catch (Exception e) when (e is IOException or NotSupportedException)
                {
                    image = null;
                }
            }
            OverlaySkillIconCache[skillId] = image;
            return image;
        }
    }

    private void OnOverlaySettingsClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        OnSettingsClicked(sender, new RoutedEventArgs());
        e.Handled = true;
    }

    private void OnOverlayOpacityClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opening the opacity popup from the collapsed state first expands the panel and records
        // this as a manual choice.
        if (_compactOverlayCollapsed)
        {
            _compactOverlayManualCollapsed = false;
            SetCompactOverlayCollapsed(false);
        }
        OverlayOpacityPopup.IsOpen = !OverlayOpacityPopup.IsOpen;
        e.Handled = true;
    }

    private void OnOverlayOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise this event while the window is still initializing, before the named
        // elements it updates are ready.
        if (!IsInitialized)
            return;

        _overlayNormalOpacity = Math.Clamp(e.NewValue, 0.2, 1);
        OverlayOpacityValueText.Text = $"{_overlayNormalOpacity:P0}";
        OverlayOpacityButton.ToolTip = $"Transparência da overlay: {_overlayNormalOpacity:P0}";

        // The alpha is the opacity scaled to 0–255; for example 0.5 gives 127.5, which
        // Math.Round's default to-even rounding turns into 128.
        var background = new SolidColorBrush(
            Color.FromArgb(
                (byte)Math.Round(_overlayNormalOpacity * 255),
                18,
                27,
                39));
        background.Freeze();
        Resources["Brush.OverlayBg"] = background;
        ApplyCompactOverlayBackground(_overlayNormalOpacity);

        // Settings are saved only after load, so a value set during startup is not written back as
        // a customization.
        if (IsLoaded)
        {
            MeterSettings settings = MeterSettings.Load();
            settings.OverlayOpacity = _overlayNormalOpacity;
            settings.OverlayOpacityCustomized = true;
            settings.Save();
        }
    }

    private void ToggleOverlayLock()
    {
        // The lock only matters through click-through, which ShowOverlayPanels recomputes.
        _overlayLocked = !_overlayLocked;
        ShowOverlayPanels();
    }

    private void OnOverlayCopyClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CopyRowsToClipboard();
        e.Handled = true;
    }

    private void OnOverlayResetClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A saved fight in view is left first, so the restarted capture is live and recorded.
        ExitHistoryMode();
        ClearDamageData(true, false);
        StartCapture(MeterSettings.Load());
        RefreshRows();
        e.Handled = true;
    }

    private void OnOverlayPauseClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SetPaused(!_paused);
        e.Handled = true;
    }

    private void OnOverlayMinimizeClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The manual choice is the opposite of the current state, and it is stored so that
        // ResolveCompactOverlayCollapsed follows it instead of the automatic rule.
        _compactOverlayManualCollapsed = !_compactOverlayCollapsed;
        SetCompactOverlayCollapsed(_compactOverlayManualCollapsed.Value);
        UpdateCompactOverlayCombatPresentation();
        e.Handled = true;
    }

    /// <summary>
    /// A collapse request is turned into an expand while a content-completion notice is active.
    /// Open popups are closed and a minimized window is restored.
    /// </summary>
    private void SetCompactOverlayCollapsed(bool collapsed)
    {
        if (collapsed && IsContentCompletionNoticeActive)
            collapsed = false;
        _compactOverlayCollapsed = collapsed;
        OverlayScopePopup.IsOpen = false;
        OverlayTargetPopup.IsOpen = false;
        OverlayHistoryPopup.IsOpen = false;
        OverlayModePopup.IsOpen = false;
        if (WindowState != WindowState.Normal)
            WindowState = WindowState.Normal;
        CompactOverlayPanel.Width = collapsed ? 280 : 450;
        CompactOverlayPanel.Padding = collapsed ? new Thickness(6, 5, 6, 5) : new Thickness(4, 2, 4, 4);
        OverlayHeaderBlock.Margin = collapsed ? new Thickness(0) : new Thickness(0, 0, 0, 2);

        Visibility expandedVisibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // The reset and opacity buttons are always shown, while pause, settings, total, HP and
        // boss meta are always hidden here, whatever the collapse state.
        OverlayResetButton.Visibility = Visibility.Visible;
        OverlayPauseButton.Visibility = Visibility.Collapsed;
        OverlayCopyButton.Visibility = expandedVisibility;
        OverlaySettingsButton.Visibility = Visibility.Collapsed;
        OverlayOpacityButton.Visibility = Visibility.Visible;
        OverlayModeSwitch.Visibility = expandedVisibility;
        OverlayPreviousModeButton.Visibility = expandedVisibility == Visibility.Visible
            && _overlaySkillSourceId == null
            && !_historyMode
                ? Visibility.Visible
                : Visibility.Collapsed;
        OverlayNextModeButton.Visibility = expandedVisibility;
        OverlayTimeText.Visibility = expandedVisibility;
        OverlayInstanceText.Visibility = expandedVisibility;
        OverlayScopeRow.Visibility = expandedVisibility;
        OverlayCombatSummary.Visibility = expandedVisibility;
        OverlayBackButton.Visibility = expandedVisibility == Visibility.Visible
            && (_overlaySkillSourceId != null || _historyMode)
                ? Visibility.Visible
                : Visibility.Collapsed;
        OverlayPlayerRowsPanel.Visibility = expandedVisibility == Visibility.Visible
            && _overlaySkillSourceId == null
                ? Visibility.Visible
                : Visibility.Collapsed;
        OverlaySkillPanel.Visibility = expandedVisibility == Visibility.Visible
            && _overlaySkillSourceId != null
                ? Visibility.Visible
                : Visibility.Collapsed;
        OverlayColumnHeader.Visibility = expandedVisibility;
        CompactOverlayRows.Visibility = expandedVisibility;
        OverlayFooter.Visibility = expandedVisibility;
        OverlayTotalPanel.Visibility = Visibility.Collapsed;
        OverlayHpBlock.Visibility = Visibility.Collapsed;
        OverlayBossMetaRow.Visibility = Visibility.Collapsed;
        OverlayIdleHint.Visibility = collapsed && !_overlayCombatActive
            ? Visibility.Visible
            : Visibility.Collapsed;

        OverlayCollapseGlyph.Text = collapsed ? "\uE923" : "\uE921";
        OverlayCollapseButton.ToolTip = collapsed ? "Expandir overlay" : "Recolher overlay";
        // Rows are rebuilt only on expand, since they are hidden while collapsed.
        if (!collapsed)
            RefreshRows();
        UpdateAbyssPvpOverlay();
        CompactOverlayPanel.InvalidateMeasure();
        InvalidateMeasure();
        // The panel width has changed, so it is placed again at the saved right edge to keep that
        // edge fixed.
        if (_combatOverlayPositionApplied)
            PlaceCompactOverlayAtRightEdge(_combatOverlayRightEdge, Top);
    }

    /// <summary>
    /// A visible completion notice counts as combat. Otherwise lobby waiting counts as idle, and an
    /// active content session counts as combat. Failing both, the last damage must fall within
    /// idle. Example: with idle set to 10 s, damage 8 s ago is active and damage 12 s ago is not.
    /// </summary>
    internal static bool IsCompactOverlayCombatActive(
        DateTime now,
        DateTime? lastDamage,
        bool contentSessionActive,
        bool lobbyWaiting,
        TimeSpan idle,
        bool completionVisible = false)
        => completionVisible ||
           (!lobbyWaiting &&
            (contentSessionActive ||
             (lastDamage != null && now - lastDamage.Value <= idle)));

    private bool IsContentCompletionNoticeActive
        => _pendingContentCompletion != null ||
           ContentCompletionOverlay.Visibility == Visibility.Visible;

    /// <summary>
    /// Returns the newest non-heal event with the own side as source or target. Max over nullable
    /// values returns null when there are no such events.
    /// </summary>
    internal static DateTime? LatestRelevantCombatDamage(
        IReadOnlyList<AionDPS.Combat.DamageEvent> events,
        IReadOnlySet<int> ownSideIds)
        => events
            .Where(ev => !ev.IsHeal &&
                         (ownSideIds.Contains(ev.SourceObjectId) ||
                          ownSideIds.Contains(ev.TargetObjectId)))
            .Select(ev => (DateTime?)ev.Timestamp)
            .Max();

    /// <summary>
    /// A completion notice forces the panel expanded, and a manual choice comes next. Otherwise
    /// abyss sessions stay expanded, and other cases collapse when waiting in the lobby or
    /// inactive. Example: with no manual choice, active combat outside abyss gives false.
    /// </summary>
    internal static bool ResolveCompactOverlayCollapsed(
        bool abyssSession,
        bool active,
        bool lobbyWaiting,
        bool? manualCollapsed,
        bool completionVisible)
        => completionVisible
            ? false
            : manualCollapsed ?? (!abyssSession && (lobbyWaiting || !active));
}
