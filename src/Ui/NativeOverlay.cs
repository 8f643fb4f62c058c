using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using AionDPS.Interop;

namespace AionDPS.Ui;

/// <summary>
/// The native side of an overlay window: overlay mode (clicks do not activate the window),
/// click-through, keep-on-top and the iconic preview DWM shows for a transparent window.
/// Created once the window has its handle (SourceInitialized); Dispose removes the hook.
/// </summary>
public sealed class NativeOverlay : IDisposable
{
    private readonly IntPtr _hwnd;
    private readonly HwndSource? _source;
    private Func<int, int, Bitmap?>? _renderPreview;

    public NativeOverlay(Window window)
    {
        _hwnd = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>Pushes the window above every other topmost window without activating it.</summary>
    public static void KeepOnTop(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    public void SetOverlayMode(bool enabled)
    {
        // Clicks on an overlay do not activate it, so the game keeps the keyboard focus.
        Win32.SetExtendedStyle(_hwnd, Win32.WS_EX_NOACTIVATE, enabled);
        // The frame is refreshed so the style change takes effect on a window already shown.
        Win32.SetWindowPos(_hwnd, IntPtr.Zero, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED);
        if (enabled) KeepOnTop(_hwnd);
    }

    /// <summary>Lets mouse input pass through the window to whatever is below it.</summary>
    public void SetClickThrough(bool enabled)
    {
        if (enabled && !Win32.HasExtendedStyle(_hwnd, Win32.WS_EX_LAYERED))
        {
            // A window that is not layered yet is made layered fully opaque, since a layered
            // window without attributes is never drawn.
            Win32.SetExtendedStyle(_hwnd, Win32.WS_EX_LAYERED, true);
            Win32.SetLayeredWindowAttributes(_hwnd, 0, 255, Win32.LWA_ALPHA);
        }
        Win32.SetExtendedStyle(_hwnd, Win32.WS_EX_TRANSPARENT, enabled);
    }

    /// <summary>
    /// Supplies the bitmap DWM shows as the taskbar thumbnail and the Alt+Tab / peek preview;
    /// null goes back to DWM's own capture.
    /// </summary>
    public void SetIconicPreview(Func<int, int, Bitmap?>? renderPreview)
    {
        _renderPreview = renderPreview;
        int on = renderPreview is null ? 0 : 1;
        Win32.DwmSetWindowAttribute(_hwnd, Win32.DWMWA_FORCE_ICONIC_REPRESENTATION, ref on, sizeof(int));
        Win32.DwmSetWindowAttribute(_hwnd, Win32.DWMWA_HAS_ICONIC_BITMAP, ref on, sizeof(int));
        if (renderPreview is not null) InvalidatePreview();
    }

    /// <summary>Asks DWM for a fresh preview the next time it shows one.</summary>
    public void InvalidatePreview()
    {
        if (_renderPreview is not null)
            Win32.DwmInvalidateIconicBitmaps(_hwnd);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (_renderPreview is null) return IntPtr.Zero;
        if (msg == Win32.WM_DWMSENDICONICTHUMBNAIL)
        {
            // The requested maximum size is packed in lParam: width high word, height low word.
            long size = lParam.ToInt64();
            SendPreview(hbitmap => Win32.DwmSetIconicThumbnail(hwnd, hbitmap, 0), (int)((size >> 16) & 0xFFFF), (int)(size & 0xFFFF));
            handled = true;
        }
        else if (msg == Win32.WM_DWMSENDICONICLIVEPREVIEWBITMAP)
        {
            SendPreview(hbitmap => Win32.DwmSetIconicLivePreviewBitmap(hwnd, hbitmap, IntPtr.Zero, 0), 0, 0);
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void SendPreview(Func<IntPtr, int> send, int maxWidth, int maxHeight)
    {
        using Bitmap? bitmap = _renderPreview?.Invoke(maxWidth, maxHeight);
        if (bitmap is null) return;
        // DWM wants a 32-bit DIB section with premultiplied alpha; GetHbitmap with a transparent
        // background keeps the alpha channel.
        IntPtr hbitmap = bitmap.GetHbitmap(Color.FromArgb(0));
        try
        {
            send(hbitmap);
        }
        finally
        {
            Win32.DeleteObject(hbitmap);
        }
    }

    public void Dispose()
    {
        _source?.RemoveHook(WndProc);
        _renderPreview = null;
    }
}
