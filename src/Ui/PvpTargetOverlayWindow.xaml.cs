/*
 * Displays a movable PvP target card with the target's name, class icon, combat power, gear score,
 * HP bar, death state and effects list. A caller pushes data through UpdateState and toggles
 * visibility with ShowTarget and HideTarget. The window's position lives in MeterSettings: the
 * constructor restores it, and it is written again after a drag or after the first default
 * placement. Native overlay styling is applied once the window handle exists, and CloseForOwner
 * marks the close as owner-driven so SavePosition stops writing settings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace AionDPS.Ui;

public partial class PvpTargetOverlayWindow : Window
{
    /// <summary>
    /// Created in OnOverlaySourceInitialized, when a native handle first exists, and disposed when
    /// the window closes.
    /// </summary>
    private NativeOverlay? _nativeOverlay;
    private readonly ClassIconConverter _classIconConverter = new();
    /// <summary>
    /// Set only by the constructor; when true, ShowTarget skips default placement.
    /// </summary>
    private readonly bool _hasSavedPosition;
    private bool _ownerClosing;

    public event Action? Dismissed;

    public PvpTargetOverlayWindow()
    {
        InitializeComponent();
        SourceInitialized += OnOverlaySourceInitialized;
        Closed += OnOverlayClosed;
        // Only a position saved by the current placement (version 1) is restored.
        var settings = MeterSettings.Load();
        if (settings.PvpTargetOverlayPlacementVersion == 1
            && settings.PvpTargetOverlayLeft is { } left && settings.PvpTargetOverlayTop is { } top)
        {
            Left = left;
            Top = top;
            _hasSavedPosition = true;
        }
    }

    /// <summary>
    /// Raises the configured opacity by 0.30 and caps it to the 0–1 range, so 0.4 gives 0.7 and
    /// 0.85 gives 1.0.
    /// </summary>
    internal static double ActiveBackgroundOpacity(double configuredOpacity)
        => Math.Clamp(configuredOpacity + 0.30, 0.0, 1.0);

    public void UpdateState(PvpTargetOverlayState state)
    {
        TargetNameText.Text = state.Name;
        ClassText.Text = string.IsNullOrWhiteSpace(state.ClassName) ? "Classe desconhecida" : state.ClassName;
        var nativeIcon = state.ClassIcon;
        // The native icon wins and the converter result from the class name is the fallback; when
        // both are null the image is collapsed and ClassIconFallback is shown instead.
        var fallbackIcon = _classIconConverter.Convert(state.ClassName, typeof(System.Windows.Media.ImageSource), null!, CultureInfo.CurrentCulture) as System.Windows.Media.ImageSource;
        var icon = nativeIcon ?? fallbackIcon;
        ClassIconImage.Source = icon;
        ClassIconImage.Visibility = icon is null ? Visibility.Collapsed : Visibility.Visible;
        ClassIconFallback.Visibility = icon is null ? Visibility.Visible : Visibility.Collapsed;
        // Null or non-positive values show a dash; pt-BR grouping uses dots, so 1234567 shows as
        // 1.234.567.
        CombatPowerText.Text = state.CombatPower is > 0L
            ? state.CombatPower.Value.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))
            : "—";
        GearScoreText.Text = state.GearScore is > 0
            ? state.GearScore.Value.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))
            : "—";

        // Current HP is floored at zero and the maximum is raised to at least current, so the
        // percent never exceeds 100. For example, current 300 with max 1200 gives 25% and ScaleX
        // 0.25, while current 750 with max missing gives 100%.
        var current = Math.Max(0L, state.CurrentHp ?? 0L);
        var maximum = Math.Max(current, state.MaximumHp ?? 0L);
        var percent = maximum > 0
            ? Math.Clamp(current * 100.0 / maximum, 0.0, 100.0)
            : 0.0;
        HpBarFillScale.ScaleX = percent / 100.0;
        // A maximum of zero means no HP was read, so both texts show placeholders instead of 0%.
        HpPercentText.Text = maximum > 0
            ? percent.ToString("0", CultureInfo.CurrentCulture) + "%"
            : "—";
        HpNumbersText.Text = maximum > 0
            ? current.ToString("N0", CultureInfo.GetCultureInfo("pt-BR")) +
              " / " + maximum.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))
            : "PV não lido";
        DeadBadge.Visibility = state.Dead ? Visibility.Visible : Visibility.Collapsed;
        EffectsList.ItemsSource = state.Effects;
        EffectsList.Visibility = state.Effects.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        NoEffectsText.Visibility = state.Effects.Count > 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        // A dead target is dimmed to 45% opacity alongside the badge.
        OuterCard.Opacity = state.Dead ? 0.45 : 1.0;
    }

    public void ShowTarget()
    {
        // Left is NaN until something sets it, so the default spot is used only on the first show
        // without a saved position.
        if (!_hasSavedPosition && double.IsNaN(Left))
            PlaceDefault();

        // Runs on every show so a position saved under a different screen layout still lands
        // inside the current work area.
        ClampToWorkArea();
        if (!IsVisible)
            Show();
        // Called after Show so the interop handle exists.
        NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);
    }

    public void HideTarget()
    {
        if (IsVisible)
            Hide();
    }

    public void CloseForOwner()
    {
        // Must be set before Close so SavePosition stops writing settings from this point on.
        _ownerClosing = true;
        Close();
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        // DragMove returns once the button is released, so the saved position is the final drop
        // point.
        DragMove();
        SavePosition();
        e.Handled = true;
    }

    private void OnCloseClicked(object sender, MouseButtonEventArgs e)
    {
        // Hides rather than closes, so the same window can be shown again; Dismissed lets the
        // owner react to the user's choice.
        HideTarget();
        Dismissed?.Invoke();
        e.Handled = true;
    }

    private void PlaceDefault()
    {
        var point = DefaultOverlayPosition(SystemParameters.WorkArea, Width, Height);
        Left = point.X;
        Top = point.Y;
        // Saving here makes the default spot the saved position for later sessions.
        SavePosition();
    }

    internal static Point DefaultOverlayPosition(Rect area, double width, double height)
    {
        // Centres horizontally and puts the top at 64% of the work-area height; a 1920×1040 area
        // and a 400×200 window give (760, 665.6). Math.Max keeps each upper bound at or above the
        // lower one, because Math.Clamp throws when min exceeds max, as happens when the window is
        // larger than the area.
        var left = area.Left + ((area.Width - width) / 2.0);
        var top = area.Top + (area.Height * 0.64);
        return new Point(
            Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - width)),
            Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - height)));
    }

    private void ClampToWorkArea()
    {
        var area = SystemParameters.WorkArea;
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    private void SavePosition()
    {
        if (_ownerClosing) return;
        // Reloads the settings before writing so other stored values are kept, and marks version 1
        // so the constructor accepts the position later.
        var settings = MeterSettings.Load();
        settings.PvpTargetOverlayLeft = Left;
        settings.PvpTargetOverlayTop = Top;
        settings.PvpTargetOverlayPlacementVersion = 1;
        settings.Save();
    }

    private void OnOverlaySourceInitialized(object? sender, EventArgs e)
    {
        _nativeOverlay = new NativeOverlay(this);
        _nativeOverlay.SetOverlayMode(true);
        // Not click-through, because the header drag and the close button need mouse input.
        _nativeOverlay.SetClickThrough(false);
    }

    private void OnOverlayClosed(object? sender, EventArgs e)
    {
        _nativeOverlay?.Dispose();
    }
}
