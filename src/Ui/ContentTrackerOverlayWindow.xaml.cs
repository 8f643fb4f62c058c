/*
 * Shows a WPF overlay of one character's content counters: kinah, abyss points, dungeon, supply
 * and ascension limits, Odyle energy, abyss time and arena wins. The constructor restores scale,
 * position, opacity and collapsed state from MeterSettings, then renders the first snapshot. The
 * owner then calls ShowTracker or HideTracker, UpdateCounters for each new snapshot,
 * UpdateReadingStatus for the packet source, and UpdateResetTimers on a schedule so the countdowns
 * advance between snapshots. Each user layout change is written back through SaveLayout with the
 * current layout version, except after CloseForOwner. While collapsed, an idle timer fades the
 * card.
 */
using System;
using System.IO;
using System.Linq;
using AionDPS.Aion2.Research;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace AionDPS.Ui;

public partial class ContentTrackerOverlayWindow : Window
{
    /// <summary>
    /// Compared with the stored version. On a mismatch the constructor ignores the saved scale and
    /// position. SaveLayout always stamps this value.
    /// </summary>
    private const int CurrentLayoutVersion = 6;
    private const int DailyKinahCap = 1_000_000;
    /// <summary>
    /// A remaining count, so it is shown with countsDown and counts as capped at zero, not at 14.
    /// </summary>
    private const int DailyDungeonEntryCap = 14;
    /// <summary>
    /// Used as the Odyle denominator, as the progress maximum and as the level at which the
    /// recharge line reads full.
    /// </summary>
    private const int OdyleMemberCapacity = 840;
    /// <summary>
    /// Unscaled card size. The window size is this times _overlayScale, so scale 1.5 gives a 429 x
    /// 636 expanded window.
    /// </summary>
    private const double BaseWidth = 286;
    private const double ExpandedHeight = 424;
    private const double CollapsedHeight = 64;
    private static readonly TimeSpan CollapsedIdleDelay = TimeSpan.FromSeconds(10);
    private const double CollapsedIdleOpacity = 0.18;
    /// <summary>
    /// Brushes are frozen, so one static instance can be shared by every element.
    /// </summary>
    private static readonly Brush LiveBrush = FrozenBrush(97, 166, 111);
    private static readonly Brush CachedBrush = FrozenBrush(224, 154, 84);
    private static readonly Brush UnknownBrush = FrozenBrush(95, 89, 85);
    private static readonly Brush CounterBlueBrush = FrozenBrush(115, 213, 255);
    private static readonly Brush CapReachedBrush = FrozenBrush(255, 96, 91);
    private static readonly Brush KinahProgressBrush = FrozenBrush(244, 166, 64);
    private static readonly Brush AbyssProgressBrush = FrozenBrush(95, 200, 235);
    private NativeOverlay? _nativeOverlay;
    private bool _ownerClosing;
    private bool _collapsed;
    /// <summary>
    /// Set while code writes the slider, so OnOpacityChanged neither marks the opacity as
    /// customized nor saves.
    /// </summary>
    private bool _applyingOpacity;
    private bool _opacityCustomized;
    private double _overlayScale;
    private readonly bool _hasSavedPosition;
    /// <summary>
    /// Remaining abyss time as read at _abyssTimeObservedAtUtc. The display subtracts the time
    /// since then only while _abyssActive is true.
    /// </summary>
    private long? _abyssTimeAtObservationMilliseconds;
    private DateTime? _abyssTimeObservedAtUtc;
    private bool _abyssActive;
    /// <summary>
    /// Copies of the last Odyle snapshot, so UpdateResetTimers can recompute the recharge countdown
    /// without a new snapshot.
    /// </summary>
    private int? _odyleBase;
    private int? _odyleTotal;
    private int? _odyleDynamic;
    private DateTime? _odyleObservedAtUtc;

    private readonly System.Windows.Threading.DispatcherTimer _collapsedIdleTimer;

    /// <summary>
    /// Raised only by the close button, which hides the window instead of closing it.
    /// </summary>
    public event Action? Dismissed;

    public ContentTrackerOverlayWindow(ContentCounterState snapshot, string characterName)
    {
        InitializeComponent();
        // Created before SetCollapsed below, because that method stops and starts this timer.
        _collapsedIdleTimer = new System.Windows.Threading.DispatcherTimer { Interval = CollapsedIdleDelay };
        _collapsedIdleTimer.Tick += OnCollapsedIdleTimerTick;
        SourceInitialized += OnWindowSourceInitialized;
        Closed += OnWindowClosed;

        // Size and position saved by an older layout are dropped, so the default placement is
        // used again.
        MeterSettings settings = MeterSettings.Load();
        // When the layout is not current, the scale falls back to 1.0 and no saved position is
        // used.
        bool currentLayout = settings.ContentOverlayLayoutVersion == CurrentLayoutVersion;
        SetOverlayScale(currentLayout ? settings.ContentOverlayScale : 1.0);
        if (currentLayout && settings.ContentOverlayLeft is { } left && settings.ContentOverlayTop is { } top)
        {
            Left = left;
            Top = top;
            _hasSavedPosition = true;
        }
        _opacityCustomized = settings.ContentOverlayOpacityCustomized;
        _applyingOpacity = true;
        // An uncustomized overlay follows the general overlay opacity instead of its own stored
        // value.
        OpacitySlider.Value = _opacityCustomized ? settings.ContentOverlayOpacity : settings.ResolveOverlayOpacity();
        _applyingOpacity = false;
        // Called directly so the background is right even if setting the slider raised no change
        // event.
        ApplyOpacity(OpacitySlider.Value);
        // save: false avoids writing settings during construction. Because _collapsed starts
        // false, an expanded saved state is a no-op here.
        SetCollapsed(settings.ContentOverlayCollapsed, save: false);
        UpdateCounters(snapshot, characterName);
    }

    public void ShowTracker(Window meter)
    {
        // Default placement applies only on first show, when nothing was restored and Left is
        // still unset.
        if (!_hasSavedPosition && double.IsNaN(Left)) PlaceDefault();
        ClampToWorkArea();
        if (!IsVisible) Show();
        // Called after Show, so the window handle exists.
        NativeOverlay.KeepOnTop(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    public void HideTracker()
    {
        if (IsVisible) Hide();
    }

    private void PlaceDefault()
    {
        Point position = DefaultOverlayPosition(SystemParameters.WorkArea, Width, Height);
        Left = position.X;
        Top = position.Y;
        // Saving at once means the next construction finds a saved position.
        SaveLayout();
    }

    /// <summary>
    /// Left-aligned, 47% down the work area, and kept inside it. With a top of 0, a height of 1000
    /// and a window 424 tall, Y is 470. With a window 600 tall, the limit 400 wins.
    /// </summary>
    internal static Point DefaultOverlayPosition(Rect area, double width, double height)
    {
        return new Point(area.Left, Math.Clamp(
            area.Top + area.Height * 0.47,
            area.Top,
            Math.Max(area.Top, area.Bottom - height)));
    }
    public void UpdateCounters(ContentCounterState state, string characterName)
    {
        CharacterNameText.Text = string.IsNullOrWhiteSpace(characterName) ? "Personagem" : characterName;
        // With no cap in the state, the abyss cap defaults to 1,000,000. The same value feeds the
        // text, the progress bar and the cap colour.
        long abyssDailyCap = state.DailyAbyssPointsCap ?? 1_000_000;
        SetCounter(DailyKinahValueText, state.DailyKinahEarned, DailyKinahCap);
        SetCounter(DailyAbyssValueText, state.DailyAbyssPointsEarned, abyssDailyCap);
        SetCounter(NightmareAttemptsDot, NightmareAttemptsValueText, state.NightmareAttemptsRemaining, ContentCounterDecoder.NightmareAttemptCap, countsDown: true);
        SetCounter(DailyDungeonDot, DailyDungeonValueText, state.DailyDungeonEntriesRemaining, DailyDungeonEntryCap, countsDown: true);
        // Supply totals default to 10 when the state lacks them.
        SetCounter(SupplyUrgentDot, SupplyUrgentValueText, state.SupplyUrgentCompleted, state.SupplyUrgentTotal ?? 10);
        UpdateOdyleDisplay(state);
        SetCounter(AscensionDot, AscensionValueText, state.AscensionAttemptsRemaining, 3, countsDown: true);
        // The abyss fields are stored before rendering, so later timer refreshes work from the
        // same observation.
        _abyssTimeAtObservationMilliseconds = state.AbyssTimeRemainingMilliseconds;
        _abyssTimeObservedAtUtc = state.AbyssTimeObservedAtUtc;
        _abyssActive = state.AbyssActive == true;
        UpdateAbyssTimeDisplay();
        SetCounter(SupplyWeeklyDot, SupplyWeeklyValueText, state.SupplyWeeklyCompleted, state.SupplyWeeklyTotal ?? 10);
        SetCounter(ArenaSoloDot, ArenaSoloValueText, state.ArenaSoloWins, 30);
        SetCounter(ArenaTeamDot, ArenaTeamValueText, state.ArenaTeamWins, 30);
        DailyKinahProgress.Value = Percent(state.DailyKinahEarned, DailyKinahCap);
        DailyKinahProgress.Foreground = IsAtCap(state.DailyKinahEarned, DailyKinahCap)
            ? CapReachedBrush
            : KinahProgressBrush;
        DailyAbyssProgress.Value = Percent(state.DailyAbyssPointsEarned, abyssDailyCap);
        DailyAbyssProgress.Foreground = IsAtCap(state.DailyAbyssPointsEarned, abyssDailyCap)
            ? CapReachedBrush
            : AbyssProgressBrush;
        // Counts how many daily fields were read at all. For example, three non-null values give
        // 75% and "3/4 LIDOS".
        int dailyRead = new object?[]
        {
            state.DailyKinahEarned,
            state.DailyAbyssPointsEarned,
            state.DailyDungeonEntriesRemaining,
            state.SupplyUrgentCompleted
        }.Count(value => value is not null);
        // Weekly read count over seven fields. Odyle counts through OdyleTotal only.
        int weeklyRead = new object?[]
        {
            state.NightmareAttemptsRemaining,
            state.OdyleTotal,
            state.AscensionAttemptsRemaining,
            state.AbyssTimeRemainingMilliseconds,
            state.SupplyWeeklyCompleted,
            state.ArenaSoloWins,
            state.ArenaTeamWins
        }.Count(value => value is not null);
        DailyReadProgress.Value = dailyRead * 100.0 / 4;
        DailyReadText.Text = $"{dailyRead}/4 LIDOS";
        WeeklyReadProgress.Value = weeklyRead * 100.0 / 7;
        WeeklyReadText.Text = $"{weeklyRead}/7 LIDOS";
    }

    public void UpdateReadingStatus(AionDPS.Combat.Sources.SourceState sourceState, bool paused = false)
    {
        // Live needs a connected source and no pause. When not live, the paused text takes
        // priority over the waiting text.
        bool live = sourceState == AionDPS.Combat.Sources.SourceState.Connected && !paused;
        ReadingStatusDot.Fill = live ? LiveBrush : CachedBrush;
        ReadingStatusText.Foreground = live ? LiveBrush : CachedBrush;
        ReadingStatusText.Text = live
            ? "LEITURA ATIVA"
            : paused ? "LEITURA PAUSADA" : "AGUARDANDO DADOS";
        ReadingStatusIndicator.ToolTip = live
            ? "A leitura de pacotes do jogo está funcionando."
            : paused ? "A leitura de pacotes está pausada."
            : "Leitura ligada; aguardando novos pacotes do jogo.";
    }

    public void UpdateCharacter(string characterName)
    {
        CharacterNameText.Text = string.IsNullOrWhiteSpace(characterName) ? "Personagem" : characterName;
    }

    /// <summary>
    /// Recomputes both countdowns from the stored observation times, so calling it often does not
    /// change the stored data.
    /// </summary>
    public void UpdateResetTimers()
    {
        UpdateOdyleRechargeDisplay();
        UpdateAbyssTimeDisplay();
    }

    private void UpdateOdyleRechargeDisplay()
    {
        // Needs both a base value and an observation time. Otherwise the line shows as not read.
        if (_odyleBase is int odyle && _odyleObservedAtUtc is DateTime observedAt)
        {
            if (odyle >= OdyleMemberCapacity)
            {
                OdyleRechargeDot.Fill = LiveBrush;
                OdyleRechargeText.Text = "ENERGIA CHEIA";
            }
            else
            {
                DateTime now = DateTime.UtcNow;
                // Resets fall on a 3-hour grid anchored at the observation. Observed at 10:00 and
                // now 14:20: 13:00 is past, so the next reset is 16:00 and 1h 40m remain. Because
                // of the <= test, remaining is always positive.
                DateTime nextReset = observedAt.ToUniversalTime().AddHours(3);
                while (nextReset <= now) nextReset = nextReset.AddHours(3);
                TimeSpan remaining = nextReset - now;
                int hours = (int)remaining.TotalHours;
                // Minutes round up, so 1h 59m 30s gives 120 - 60 = 60 minutes. The block below
                // rolls that over to "2h 00m".
                int minutes = Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes) - hours * 60);
                if (minutes == 60)
                {
                    hours++;
                    minutes = 0;
                }
                OdyleRechargeDot.Fill = CounterBlueBrush;
                OdyleRechargeText.Text = $"+15 EM {hours}h {minutes:00}m";
            }
            string dynamicNote = _odyleDynamic is int value && value > 0
                ? $" OD adicional disponível: +{FormatNumber(_odyleDynamic.Value)}."
                : " Sem OD adicional.";
            OdyleRechargeText.ToolTip = $"Fase calculada pela última mudança de OD confirmada às {observedAt.ToLocalTime():HH:mm:ss}.{dynamicNote}";
        }
        else
        {
            OdyleRechargeDot.Fill = UnknownBrush;
            OdyleRechargeText.Text = "NÃO LIDA";
            OdyleRechargeText.ToolTip = "Aguardando o snapshot de contadores do personagem.";
        }
        // The bar uses the total, which may include the dynamic part, not the base alone.
        OdyleRechargeProgress.Value = Percent(_odyleTotal, OdyleMemberCapacity);
    }

    public void CloseForOwner()
    {
        // Makes SaveLayout a no-op, so closing with the owner does not write settings.
        _ownerClosing = true;
        Close();
    }

    private void OnHeaderMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left ||
            e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
        // DragMove returns only after the button is released, so the save records the final
        // position.
        DragMove();
        SaveLayout();
    }

    private void OnMinimizeClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SetCollapsed(!_collapsed, save: true);
        e.Handled = true;
    }

    private void OnOpacityClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Restores full card opacity first, which cancels any idle fade.
        AnimatePanelOpacity(1);
        OpacityPopup.IsOpen = !OpacityPopup.IsOpen;
        e.Handled = true;
    }

    private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ApplyOpacity(e.NewValue);
        // Only user changes after load mark the opacity as customized and persist it.
        if (!_applyingOpacity && IsLoaded)
        {
            _opacityCustomized = true;
            SaveLayout();
        }
    }

    private void ApplyOpacity(double value)
    {
        // Values below 0.20 are raised to 0.20. The value drives the background alpha, while the
        // card's own Opacity stays 1.
        double panelOpacity = Math.Clamp(value, 0.20, 1);
        OuterCard.Opacity = 1;
        OuterCard.Background = OverlayVisualStyle.ActiveBackground(panelOpacity);
        OpacityValueText.Text = $"{panelOpacity:P0}";
        OpacityButton.ToolTip = $"Transparência do painel: {panelOpacity:P0}";
    }

    private void OnCloseClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SaveLayout();
        // The window is hidden, not closed, so ShowTracker can show it again.
        Hide();
        Dismissed?.Invoke();
        e.Handled = true;
    }

    private void OnResizeDrag(object sender, DragDeltaEventArgs e)
    {
        // Resizing is ignored while collapsed. The scale is saved only on drag completion, not on
        // each delta.
        if (_collapsed) return;
        double scale = MainWindow.ResizeOverlayScale(
            _overlayScale,
            e.HorizontalChange,
            e.VerticalChange,
            BaseWidth);
        SetOverlayScale(scale);
    }

    private void OnResizeCompleted(object sender, DragCompletedEventArgs e) => SaveLayout();

    /// <summary>
    /// Returns early when the state is unchanged, so the idle timer is not restarted needlessly.
    /// </summary>
    private void SetCollapsed(bool collapsed, bool save)
    {
        if (_collapsed == collapsed) return;
        _collapsedIdleTimer.Stop();
        _collapsed = collapsed;
        // Each toggle brings the card back to full opacity. Only collapsing restarts the idle fade
        // timer.
        AnimatePanelOpacity(1);
        if (collapsed)
        {
            BodyContent.Visibility = Visibility.Collapsed;
            // OuterCard keeps unscaled heights because the scale transform enlarges it. The window
            // height is multiplied by the scale itself.
            OuterCard.Height = CollapsedHeight;
            Height = CollapsedHeight * _overlayScale;
            MinimizeGlyph.Text = "\uE923";
            MinimizeGlyph.ToolTip = "Expandir";
            _collapsedIdleTimer.Start();
        }
        else
        {
            BodyContent.Visibility = Visibility.Visible;
            OuterCard.Height = ExpandedHeight;
            Height = ExpandedHeight * _overlayScale;
            MinimizeGlyph.Text = "\uE921";
            MinimizeGlyph.ToolTip = "Recolher";
        }
        if (save) SaveLayout();
    }

    private void SetOverlayScale(double scale)
    {
        // Non-finite input becomes 1.0, and the result is kept within 0.5 to 2.0. For example, 3.0
        // becomes 2.0, giving a width of 572.
        _overlayScale = Math.Clamp(double.IsFinite(scale) ? scale : 1.0, 0.5, 2.0);
        ContentOverlayScale.ScaleX = _overlayScale;
        ContentOverlayScale.ScaleY = _overlayScale;
        Width = BaseWidth * _overlayScale;
        Height = (_collapsed ? CollapsedHeight : ExpandedHeight) * _overlayScale;
        ClampToWorkArea();
    }

    private void OnCollapsedIdleTimerTick(object? sender, EventArgs e)
    {
        // The timer is one-shot. The fade applies only if the overlay is still collapsed.
        _collapsedIdleTimer.Stop();
        if (_collapsed) AnimatePanelOpacity(CollapsedIdleOpacity);
    }

    private void AnimatePanelOpacity(double target)
    {
        var animation = new DoubleAnimation(target, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        // SnapshotAndReplace starts from the current animated value, so a fade that is interrupted
        // continues without a jump.
        OuterCard.BeginAnimation(OpacityProperty, animation,
            System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Mirrors the timer rule: true only when collapsed and at least 10 seconds have passed.
    /// </summary>
    internal static bool ShouldUseCollapsedIdleOpacity(bool collapsed, TimeSpan elapsed)
        => collapsed && elapsed >= CollapsedIdleDelay;

    private void SaveLayout()
    {
        if (_ownerClosing) return;
        // Settings are reloaded and only the overlay fields are overwritten, so other settings
        // keep their stored values.
        MeterSettings settings = MeterSettings.Load();
        settings.ContentOverlayWidth = BaseWidth * _overlayScale;
        // Height is always saved as the expanded height, even while collapsed. The collapsed flag
        // is stored separately.
        settings.ContentOverlayHeight = ExpandedHeight * _overlayScale;
        settings.ContentOverlayScale = _overlayScale;
        settings.ContentOverlayLeft = Left;
        settings.ContentOverlayTop = Top;
        settings.ContentOverlayOpacity = Math.Clamp(OpacitySlider.Value, OpacitySlider.Minimum, OpacitySlider.Maximum);
        settings.ContentOverlayOpacityCustomized = _opacityCustomized;
        settings.ContentOverlayCollapsed = _collapsed;
        settings.ContentOverlayLayoutVersion = CurrentLayoutVersion;
        settings.Save();
    }

    private void ClampToWorkArea()
    {
        Rect area = SystemParameters.WorkArea;
        // Math.Max keeps the upper bound at or above the lower bound when the window is larger
        // than the work area, because Math.Clamp throws if min exceeds max.
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    /// <summary>
    /// Known values get a live dot and white text. A null value shows "MAPEAR" in a muted colour
    /// and a smaller font.
    /// </summary>
    private static void SetKnown<T>(System.Windows.Shapes.Ellipse dot, TextBlock text, T? value, Func<T, string> formatter)
        where T : struct
    {
        if (value is T known)
        {
            dot.Fill = LiveBrush;
            text.Text = formatter(known);
            text.TextDecorations = null;
            text.Foreground = Brushes.White;
            text.FontSize = 11;
        }
        else
        {
            dot.Fill = UnknownBrush;
            text.Text = "MAPEAR";
            text.TextDecorations = null;
            text.Foreground = FrozenBrush(158, 150, 145);
            text.FontSize = 9;
        }
    }

    private static void SetCounter(
        System.Windows.Shapes.Ellipse dot,
        TextBlock text,
        int? value,
        int maximum,
        bool countsDown = false)
    {
        if (value is int known)
        {
            // For a countdown, the cap is reached at zero remaining. Otherwise it is reached when
            // the value meets the maximum.
            bool cap = HasReachedCounterLimit(known, maximum, countsDown);
            dot.Fill = cap ? CapReachedBrush : LiveBrush;
            SetCounter(text, known, maximum, countsDown);
        }
        else
        {
            dot.Fill = UnknownBrush;
            // A missing value gets "MAPEAR", unlike the text-only overload, which writes "NÃO
            // LIDO".
            SetUnknown(text, "MAPEAR");
        }
    }

    private static void SetCounter(
        TextBlock text,
        long? value,
        long maximum,
        bool countsDown = false)
    {
        // A maximum of zero or less is treated as unreadable, just like a null value.
        if (value is not long known || maximum <= 0)
        {
            SetUnknown(text, "NÃO LIDO");
            return;
        }
        // Clears earlier runs before adding new ones, so repeated updates do not pile up text.
        text.Inlines.Clear();
        text.FontSize = 10.5;
        bool cap = HasReachedCounterLimit(known, maximum, countsDown);
        text.TextDecorations = cap ? TextDecorations.Strikethrough : null;
        // At the cap, the whole "value / maximum" is one red, struck-through run. For example, 0
        // of 14 dungeon entries remaining shows "0 / 14" struck through.
        if (cap)
        {
            text.Inlines.Add(new System.Windows.Documents.Run(
                FormatNumber(known) + " / " + FormatNumber(maximum))
            { Foreground = CapReachedBrush });
        }
        else
        {
            text.Inlines.Add(new System.Windows.Documents.Run(FormatNumber(known))
            { Foreground = CounterBlueBrush });
            text.Inlines.Add(new System.Windows.Documents.Run(" / " + FormatNumber(maximum))
            { Foreground = Brushes.White });
        }
    }

    private static void SetUnknown(TextBlock text, string label)
    {
        text.Inlines.Clear();
        // Inlines are cleared before Text is set. The "MAPEAR" label uses font size 9, and any
        // other label uses 8.
        text.Text = label;
        text.TextDecorations = null;
        text.Foreground = FrozenBrush(158, 150, 145);
        text.FontSize = label == "MAPEAR" ? 9 : 8;
    }

    /// <summary>
    /// Unlike SetCounter, the missing branch leaves TextDecorations unchanged.
    /// </summary>
    private static void SetKnown<T>(TextBlock text, T? value, Func<T, string> formatter)
        where T : struct
    {
        if (value is T known)
        {
            text.Text = formatter(known);
            text.TextDecorations = null;
            text.Foreground = Brushes.White;
            text.FontSize = 11;
        }
        else
        {
            text.Text = "NÃO LIDO";
            text.Foreground = FrozenBrush(143, 136, 131);
            text.FontSize = 8;
        }
    }

    private static double Percent(long? value, long maximum)
    {
        // Null or a non-positive maximum gives 0. Otherwise the percentage is clamped to 0–100, so
        // 250,000 of 1,000,000 gives 25.
        if (value is not long known || maximum <= 0) return 0;
        return Math.Clamp(known * 100.0 / maximum, 0, 100);
    }

    /// <summary>
    /// Count-up rule only. The progress bars use it for kinah and abyss points.
    /// </summary>
    private static bool IsAtCap(long? value, long maximum)
        => value is long known && maximum > 0 && known >= maximum;

    internal static bool HasReachedCounterLimit(long actual, long maximum, bool countsDown)
    {
        // A non-positive maximum never counts as capped.
        if (maximum <= 0) return false;
        return countsDown ? actual <= 0 : actual >= maximum;
    }

    private static string FormatNumber(long? value) => value is long known ? FormatNumber(known) : "—";

    /// <summary>
    /// Uses the current culture, so the group separator follows the user's regional settings.
    /// </summary>
    private static string FormatNumber(long value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    private static string FormatCompactRemaining(TimeSpan remaining)
    {
        // An hour or more shows as "1h 05m". Less than an hour shows minutes only, such as "45m".
        if (remaining.TotalHours >= 1)
            return $"{(int)remaining.TotalHours}h {remaining.Minutes:00}m";
        return $"{Math.Max(0, remaining.Minutes)}m";
    }

    private static string FormatAbyssTime(long milliseconds)
    {
        // Negative input is shown as zero. For example, 5,400,000 ms gives "1h 30m".
        TimeSpan remaining = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        if (remaining.TotalHours >= 1)
            return $"{(int)remaining.TotalHours}h {remaining.Minutes:00}m";
        return $"{remaining.Minutes}m";
    }

    private void UpdateAbyssTimeDisplay()
    {
        if (_abyssTimeAtObservationMilliseconds is not long observed)
        {
            // A null typed as long makes SetKnown show the unknown state.
            SetKnown(AbyssTimeDot, AbyssTimeValueText, (long?)null, FormatAbyssTime);
            return;
        }

        // Time passes only while the abyss is active. With 3,600,000 ms observed and 20 minutes
        // elapsed, 2,400,000 ms remain, shown as "40m".
        long elapsed = _abyssActive && _abyssTimeObservedAtUtc is DateTime observedAt
            ? (long)Math.Max(0, (DateTime.UtcNow - observedAt).TotalMilliseconds)
            : 0;
        long remaining = Math.Max(0, observed - elapsed);
        // At zero the value turns red and is struck through.
        bool cap = remaining <= 0;
        AbyssTimeDot.Fill = cap ? CapReachedBrush : LiveBrush;
        AbyssTimeValueText.Text = FormatAbyssTime(remaining);
        AbyssTimeValueText.TextDecorations = cap ? TextDecorations.Strikethrough : null;
        AbyssTimeValueText.Foreground = cap ? CapReachedBrush : Brushes.White;
        AbyssTimeValueText.FontSize = 11;
    }
    private void UpdateOdyleDisplay(ContentCounterState state)
    {
        // The snapshot is cached first so the recharge line is drawn from the same values.
        _odyleBase = state.OdyleBase;
        _odyleTotal = state.OdyleTotal;
        _odyleDynamic = state.OdyleDynamic;
        _odyleObservedAtUtc = state.OdyleObservedAtUtc;
        UpdateOdyleRechargeDisplay();

        OdyleValueText.Inlines.Clear();
        // The value needs both base and dynamic. If either is missing, the progress bar is reset
        // to 0 even when a total was read.
        if (state.OdyleBase is not int baseValue || state.OdyleDynamic is not int dynamicValue)
        {
            OdyleValueText.Text = "NÃO LIDO";
            OdyleValueText.Foreground = UnknownBrush;
            OdyleValueText.FontSize = 8;
            OdyleRechargeProgress.Value = 0;
            return;
        }

        OdyleValueText.FontSize = 12;
        OdyleValueText.Foreground = Brushes.White;
        OdyleValueText.Inlines.Add(new System.Windows.Documents.Run(FormatNumber(baseValue))
        {
            Foreground = baseValue == 0 ? CapReachedBrush : Brushes.White,
            FontWeight = FontWeights.Bold
        });
        // The dynamic part appears in blue only when it is positive.
        if (dynamicValue > 0)
        {
            OdyleValueText.Inlines.Add(new System.Windows.Documents.Run(" (+" + FormatNumber(dynamicValue) + ")")
            {
                Foreground = CounterBlueBrush,
                FontWeight = FontWeights.Bold
            });
        }
        OdyleValueText.Inlines.Add(new System.Windows.Documents.Run(" / " + FormatNumber(OdyleMemberCapacity))
        {
            Foreground = FrozenBrush(169, 161, 156),
            FontWeight = FontWeights.SemiBold
        });
        // Sets the same total-based percentage as the recharge update above.
        OdyleRechargeProgress.Value = Percent(state.OdyleTotal, OdyleMemberCapacity);
    }

    private static BitmapImage? LoadAssetImage(string fileName)
    {
        string path = System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "currencies", fileName);
        // Returns null when the file is missing, so callers must handle a missing image.
        if (!File.Exists(path)) return null;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole image at EndInit, so the file is not held open. Freezing lets the
        // image be shared.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static System.Windows.Media.SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
    {
        // A frozen brush is immutable, so one instance can be reused across elements.
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    private void OnWindowSourceInitialized(object? sender, EventArgs e)
    {
        // The native overlay is created here because the window handle exists at this point.
        // Click-through is off so the header and buttons still get input.
        _nativeOverlay = new NativeOverlay(this);
        _nativeOverlay.SetOverlayMode(true);
        _nativeOverlay.SetClickThrough(false);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Stops the idle timer and releases the native overlay when the window is really closed,
        // not just hidden.
        _collapsedIdleTimer.Stop();
        _nativeOverlay?.Dispose();
    }
}
