/*
 * Shows a click-through indicator with a resurrection stone count, placed at a fixed spot near the
 * upper right of the work area each time it is shown. Native overlay styling is applied once a
 * handle exists and is disposed on close.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AionDPS.Ui;

public partial class ResurrectionStoneOverlayWindow : Window
{
    private NativeOverlay? _nativeOverlay;

    public ResurrectionStoneOverlayWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            _nativeOverlay = new NativeOverlay(this);
            _nativeOverlay.SetOverlayMode(true);
            // Click-through, since the indicator takes no input.
            _nativeOverlay.SetClickThrough(true);
        };
        Closed += (_, _) => _nativeOverlay?.Dispose();
    }

    public void UpdateCount(long? count)
    {
        // Null shows a dash; negative counts display as 0.
        CountText.Text = count is null
            ? "—"
            : Math.Max(0L, count.Value).ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
    }

    public void ShowIndicator()
    {
        // Recomputed on every show, so no position is remembered.
        var point = DefaultOverlayPosition(SystemParameters.WorkArea, Width, Height);
        Left = point.X;
        Top = point.Y;
        if (!IsVisible)
            Show();
        NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);
    }

    public void HideIndicator()
    {
        if (IsVisible)
            Hide();
    }

    public void CloseForOwner() => Close();

    internal static Point DefaultOverlayPosition(Rect area, double width, double height)
    {
        // The right edge sits 16% of the area width in from the right, and the top sits 17% down;
        // a 1920×1040 area and a 200-wide window give (1412.8, 176.8).
        var left = area.Right - width - (area.Width * 0.16);
        var top = area.Top + (area.Height * 0.17);
        return new Point(
            Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - width)),
            Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - height)));
    }
}
