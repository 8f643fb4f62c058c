/*
 * A small always-on-top WPF bar with one toggle per overlay plus live FPS, ping, CPU and GPU
 * readouts. The constructor restores zoom, collapsed state, opacity and position from
 * MeterSettings; Loaded then sizes the window and SourceInitialized switches it into native
 * overlay mode. Button clicks only raise TargetToggled, and the owner pushes the real state back
 * through UpdateState, which skips writes whose values have not changed. Collapsing, zooming and
 * dragging persist the layout through SaveLayout until CloseForOwner starts. The window width is
 * always the unscaled card width times the zoom, and the window is kept inside the work area.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;

namespace AionDPS.Ui;

public partial class OverlayControlBarWindow : Window
{
    /// <summary>
    /// Unscaled card widths; the window itself is sized to these times _scale while BarScale scales
    /// the card's contents.
    /// </summary>
    private const double ExpandedWidth = 594;
    private const double CollapsedWidth = 278;
    private const double BaseHeight = 42;
    /// <summary>
    /// Zoom limits; the buttons step by 0.10 inside them.
    /// </summary>
    private const double MinScale = 0.70;
    private const double MaxScale = 1.50;
    private static readonly Duration AnimationDuration = new(TimeSpan.FromMilliseconds(220));

    /// <summary>
    /// Frozen so that one instance can be shared statically by every bar and assigned repeatedly
    /// without copying.
    /// </summary>
    private static readonly Brush MutedMetricBrush = FrozenBrush(154, 150, 147);
    private static readonly Brush NeutralMetricBrush = FrozenBrush(216, 209, 204);
    private static readonly Brush GoodMetricBrush = FrozenBrush(91, 211, 138);
    private static readonly Brush WarningMetricBrush = FrozenBrush(241, 183, 73);
    private static readonly Brush CriticalMetricBrush = FrozenBrush(255, 103, 91);

    private NativeOverlay? _nativeOverlay;

    private bool _collapsed;
    private double _scale;
    private bool _ownerClosing;
    /// <summary>
    /// True only when both coordinates were saved; then ShowBar never replaces the position with
    /// the default.
    /// </summary>
    private readonly bool _hasSavedPosition;

    // Cache de estado: ignora invocações redundantes.
    private int? _lastFps;
    private int? _lastPing;
    private int? _lastCpu;
    private int? _lastGpu;
    /// <summary>
    /// Null until the first UpdateState, so that first call always writes every button.
    /// </summary>
    private bool? _lastDpsOpen;
    private bool? _lastChecklistOpen;
    private bool? _lastTimerOpen;
    private bool? _lastPvpTargetOpen;
    private bool? _lastPetProgressOpen;
    private bool? _lastMapOpen;
    private bool? _lastMapAvailable;

    /// <summary>
    /// Raised by the buttons; the bar never changes its own toggle state in response.
    /// </summary>
    public event Action<OverlayControlTarget>? TargetToggled;

    public OverlayControlBarWindow()
    {
        InitializeComponent();
        Loaded += OnBarLoaded;
        SourceInitialized += OnBarSourceInitialized;
        Closed += OnBarClosed;
        // The saved zoom is kept to the 70-150% range; OnBarLoaded applies it with the collapsed
        // state.
        var settings = MeterSettings.Load();
        _scale = Math.Clamp(settings.OverlayControlBarScale, MinScale, MaxScale);
        _collapsed = settings.OverlayControlBarCollapsed;
        ApplyOpacity(settings.ResolveOverlayOpacity());
        // Both coordinates are needed; a single saved value is ignored and the default placement
        // applies.
        if (settings.OverlayControlBarLeft is { } left && settings.OverlayControlBarTop is { } top)
        {
            Left = left;
            Top = top;
            _hasSavedPosition = true;
        }
    }
    public void ShowBar()
    {
        // Left stays NaN until it is set, so the default is computed only on the first show of a
        // bar without a saved position.
        if (!_hasSavedPosition && double.IsNaN(Left))
            PlaceDefault();
        // Clamped on every show because the work area may have changed since the position was
        // saved.
        ClampToWorkArea();
        if (!IsVisible)
            Show();
        NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);
    }
    public void HideBar()
    {
        if (IsVisible)
            Hide();
    }

    public void CloseForOwner()
    {
        // Set before Close so any SaveLayout reached while closing writes nothing.
        _ownerClosing = true;
        Close();
    }
    public void UpdateState(bool dpsOpen, bool checklistOpen, bool timerOpen, bool pvpTargetOpen, bool petProgressOpen, bool mapOpen, bool mapAvailable, int? fps, int? ping, int? cpu, int? gpu)
    {
        // Rewritten when the cached value differs or the button's own IsChecked has drifted from
        // it, such as after a click flipped it, so the owner's state always wins.
        if (_lastDpsOpen != dpsOpen || DpsButton.IsChecked != dpsOpen) { _lastDpsOpen = dpsOpen; DpsButton.IsChecked = dpsOpen; }
        if (_lastChecklistOpen != checklistOpen || ChecklistButton.IsChecked != checklistOpen) { _lastChecklistOpen = checklistOpen; ChecklistButton.IsChecked = checklistOpen; }
        if (_lastTimerOpen != timerOpen || TimerButton.IsChecked != timerOpen) { _lastTimerOpen = timerOpen; TimerButton.IsChecked = timerOpen; }
        if (_lastPvpTargetOpen != pvpTargetOpen || PvpTargetButton.IsChecked != pvpTargetOpen) { _lastPvpTargetOpen = pvpTargetOpen; PvpTargetButton.IsChecked = pvpTargetOpen; }
        if (_lastPetProgressOpen != petProgressOpen || PetProgressButton.IsChecked != petProgressOpen) { _lastPetProgressOpen = petProgressOpen; PetProgressButton.IsChecked = petProgressOpen; }
        // Example: mapOpen true with mapAvailable false leaves the map button unchecked and
        // disabled.
        bool mapActive = mapOpen && mapAvailable;
        if (_lastMapOpen != mapActive || MapButton.IsChecked != mapActive) { _lastMapOpen = mapActive; MapButton.IsChecked = mapActive; }
        if (_lastMapAvailable != mapAvailable)
        {
            _lastMapAvailable = mapAvailable;
            MapButton.IsEnabled = mapAvailable;
            MapButton.ToolTip = mapAvailable ? "Overlay do mapa ao vivo" : "Mapa indisponível durante esta expedição ou raid";
        }
        UpdateMetrics(fps, ping, cpu, gpu);
    }

    private void UpdateMetrics(int? fps, int? ping, int? cpu, int? gpu)
    {
        // Texto e cor só são reatribuídos quando o valor realmente muda.
        if (_lastFps != fps)
        {
            _lastFps = fps;
            // FPS of zero or less shows dashes, while ping, CPU and GPU accept zero.
            FpsMetricText.Text = fps is > 0 ? $"{fps} FPS" : "-- FPS";
            // FPS at 50 or above is good, 30 to 49 warning, below 30 critical; ping below 100 is
            // good, below 200 warning, else critical.
            FpsMetricText.Foreground = MetricBrush(fps, 50, 30, false);
        }

        if (_lastPing != ping)
        {
            _lastPing = ping;
            PingMetricText.Text = ping is not null and >= 0 ? $"{ping} ms" : "-- ms";
            PingMetricText.Foreground = MetricBrush(ping, 100, 200, true);
        }

        if (_lastCpu != cpu)
        {
            _lastCpu = cpu;
            CpuMetricText.Text = cpu is not null and >= 0 ? $"CPU {cpu}%" : "CPU --%";
            CpuMetricText.Foreground = UtilizationBrush(cpu);
        }

        if (_lastGpu != gpu)
        {
            _lastGpu = gpu;
            GpuMetricText.Text = gpu is not null and >= 0 ? $"GPU {gpu}%" : "GPU --%";
            GpuMetricText.Foreground = UtilizationBrush(gpu);
        }
    }

    /// <summary>
    /// CPU and GPU colours only mark whether a reading exists, not its level.
    /// </summary>
    private static Brush UtilizationBrush(int? value) => value is not null ? NeutralMetricBrush : MutedMetricBrush;

    /// <summary>
    /// Example: FPS 40 with limits 50/30 is not good but passes the warning test, so it gets the
    /// warning brush; ping 250 with 100/200 fails both and is critical.
    /// </summary>
    private static Brush MetricBrush(int? value, int goodLimit, int warningLimit, bool lowerIsBetter)
    {
        if (value is null) return MutedMetricBrush;
        bool good = lowerIsBetter ? value < goodLimit : value >= goodLimit;
        bool warning = lowerIsBetter ? value < warningLimit : value >= warningLimit;
        return good ? GoodMetricBrush : warning ? WarningMetricBrush : CriticalMetricBrush;
    }

    private static Brush FrozenBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    private void ApplyOpacity(double value)
    {
        // Rebuilt as a new frozen brush on each call from OverlayVisualStyle.
        OuterCard.Background = OverlayVisualStyle.ActiveBackground(value);
    }

    private void OnDpsClicked(object sender, RoutedEventArgs e) => TargetToggled?.Invoke(OverlayControlTarget.Dps);
    private void OnChecklistClicked(object sender, RoutedEventArgs e) => TargetToggled?.Invoke(OverlayControlTarget.Checklist);
    private void OnTimerClicked(object sender, RoutedEventArgs e) => TargetToggled?.Invoke(OverlayControlTarget.Timer);
    private void OnPvpTargetClicked(object sender, RoutedEventArgs e) => TargetToggled?.Invoke(OverlayControlTarget.PvpTarget);
    private void OnPetProgressClicked(object sender, RoutedEventArgs e) => TargetToggled?.Invoke(OverlayControlTarget.PetProgress);
    private void OnMapClicked(object sender, RoutedEventArgs e) => TargetToggled?.Invoke(OverlayControlTarget.LiveMap);

    /// <summary>
    /// Toggles, animates, then saves immediately, so the stored collapsed state does not wait for
    /// the animation.
    /// </summary>
    private void OnCollapseClicked(object sender, MouseButtonEventArgs e)
    {
        _collapsed = !_collapsed;
        AnimateCollapsedState();
        SaveLayout();
        e.Handled = true;
    }

    private void AnimateCollapsedState()
    {
        double targetWidth = _collapsed ? CollapsedWidth : ExpandedWidth;
        // Expanding shows the panel before animating so it can fade in; collapsing only disables
        // hit testing here and hides the panel when the animation completes, after the fade-out.
        if (!_collapsed)
        {
            ExpandableColumn.Width = new GridLength(318);
            ExpandablePanel.Visibility = Visibility.Visible;
            ExpandablePanel.IsHitTestVisible = true;
        }
        else
        {
            ExpandablePanel.IsHitTestVisible = false;
        }

        CubicEase easing = new() { EasingMode = EasingMode.EaseInOut };
        // ActualWidth is 0 before the first layout, so the set Width is used as the animation
        // start.
        double currentCardWidth = OuterCard.ActualWidth > 0 ? OuterCard.ActualWidth : OuterCard.Width;
        var windowWidth = new DoubleAnimation(ActualWidth > 0 ? ActualWidth : Width, targetWidth * _scale, AnimationDuration)
        {
            EasingFunction = easing
        };
        windowWidth.Completed += (_, _) =>
        {
            // Clearing the animations is required, otherwise their held final values would
            // override the Width values set next.
            BeginAnimation(WidthProperty, null);
            OuterCard.BeginAnimation(WidthProperty, null);
            Width = targetWidth * _scale;
            OuterCard.Width = targetWidth;
            // A bar expanded near the screen's edge is pulled back inside the work area.
            ClampToWorkArea();
            ExpandableColumn.Width = _collapsed ? new GridLength(0) : new GridLength(318);
            if (_collapsed) ExpandablePanel.Visibility = Visibility.Collapsed;
        };

        // SnapshotAndReplace starts from the in-flight value, so a second click mid-animation
        // reverses smoothly instead of jumping.
        BeginAnimation(WidthProperty, windowWidth, HandoffBehavior.SnapshotAndReplace);
        OuterCard.BeginAnimation(WidthProperty, new DoubleAnimation(currentCardWidth, targetWidth, AnimationDuration) { EasingFunction = easing }, HandoffBehavior.SnapshotAndReplace);
        ExpandablePanel.BeginAnimation(OpacityProperty, new DoubleAnimation(ExpandablePanel.Opacity, _collapsed ? 0 : 1, AnimationDuration) { EasingFunction = easing });
        CollapseChevron.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(CollapseChevron.Angle, _collapsed ? 180 : 0, AnimationDuration) { EasingFunction = easing });
    }

    /// <summary>
    /// Used at load, where the saved state is applied with no animation.
    /// </summary>
    private void ApplyCollapsedImmediately()
    {
        double cardWidth = _collapsed ? CollapsedWidth : ExpandedWidth;
        OuterCard.Width = cardWidth;
        Width = cardWidth * _scale;
        ExpandableColumn.Width = _collapsed ? new GridLength(0) : new GridLength(318);
        ExpandablePanel.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        ExpandablePanel.Opacity = _collapsed ? 0 : 1;
        ExpandablePanel.IsHitTestVisible = !_collapsed;
        CollapseChevron.Angle = _collapsed ? 180 : 0;
    }

    private void OnZoomOutClicked(object sender, MouseButtonEventArgs e)
    {
        SetScale(_scale - 0.10);
        e.Handled = true;
    }

    private void OnZoomInClicked(object sender, MouseButtonEventArgs e)
    {
        SetScale(_scale + 0.10);
        e.Handled = true;
    }

    private void SetScale(double value)
    {
        // Rounding to tenths removes floating drift: 0.8 - 0.10 gives 0.7000000000000001, which
        // rounds back to 0.7 and still passes the clamp.
        _scale = Math.Clamp(Math.Round(value * 10.0) / 10.0, MinScale, MaxScale);
        ApplyScale();
        SaveLayout();
    }

    private void ApplyScale()
    {
        // The transform scales the contents, and the window is resized to the same factor so
        // nothing is clipped.
        BarScale.ScaleX = _scale;
        BarScale.ScaleY = _scale;
        double baseWidth = _collapsed ? CollapsedWidth : ExpandedWidth;
        Width = baseWidth * _scale;
        Height = BaseHeight * _scale;
        // P0 formats 1.1 as 110 percent in the current culture's style.
        ZoomValueText.Text = $"{_scale:P0}";
        ClampToWorkArea();
    }

    private void OnDragMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // DragMove returns only when the mouse button is released, so the saved position is the
        // final one.
        DragMove();
        SaveLayout();
    }

    private void PlaceDefault()
    {
        Point position = DefaultOverlayPosition(SystemParameters.WorkArea, Width, Height);
        Left = position.X;
        Top = position.Y;
        // After this Left is no longer NaN, so ShowBar will not compute the default again.
        SaveLayout();
    }

    /// <summary>
    /// Centres horizontally, 4 units below the work area's top. Math.Max keeps the clamp's upper
    /// bound at or above the lower one when the bar is larger than the area. Example: area 0..1920
    /// and width 594 give Left 663 and Top 4.
    /// </summary>
    internal static Point DefaultOverlayPosition(Rect area, double width, double height)
        => new(
            Math.Clamp(area.Left + (area.Width - width) / 2, area.Left, Math.Max(area.Left, area.Right - width)),
            Math.Clamp(area.Top + 4, area.Top, Math.Max(area.Top, area.Bottom - height)));

    private void ClampToWorkArea()
    {
        Rect area = SystemParameters.WorkArea;
        // The same Math.Max guard pins an oversized bar to the area's left and top edges.
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    private void SaveLayout()
    {
        if (_ownerClosing)
            return;

        // Loads fresh settings and changes only the bar's fields, keeping whatever other code has
        // saved.
        var settings = MeterSettings.Load();
        settings.OverlayControlBarLeft = Left;
        settings.OverlayControlBarTop = Top;
        settings.OverlayControlBarCollapsed = _collapsed;
        settings.OverlayControlBarScale = _scale;
        settings.Save();
    }

    /// <summary>
    /// Widths for the collapsed state are set first, then ApplyScale scales them, sets the height
    /// and clamps.
    /// </summary>
    private void OnBarLoaded(object sender, RoutedEventArgs e) { ApplyCollapsedImmediately(); ApplyScale(); }
    /// <summary>
    /// Runs once the window handle exists, which the native overlay needs; click-through is off so
    /// the bar still receives clicks.
    /// </summary>
    private void OnBarSourceInitialized(object sender, EventArgs e) { _nativeOverlay = new NativeOverlay(this); _nativeOverlay.SetOverlayMode(true); _nativeOverlay.SetClickThrough(false); }
    private void OnBarClosed(object sender, EventArgs e) => _nativeOverlay?.Dispose();
}
