using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace AionDPS.Ui;

/// <summary>
/// The notification-area icon of a window: a menu with the given entries ((null, null) is a
/// separator), double-click restores the window.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Window _window;
    private readonly Forms.NotifyIcon _icon;

    public TrayIcon(Window window, string iconPath, string tooltip, params (string? Text, Action? Action)[] items)
    {
        _window = window;
        var menu = new Forms.ContextMenuStrip();
        foreach (var (text, action) in items)
        {
            if (text is null && action is null)
            {
                menu.Items.Add(new Forms.ToolStripSeparator());
                continue;
            }
            menu.Items.Add(text ?? "", null, (_, _) => action?.Invoke());
        }
        _icon = new Forms.NotifyIcon
        {
            Icon = new Drawing.Icon(iconPath),
            Text = tooltip,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => Restore();
    }

    /// <summary>Shows the window again, un-minimised and in front.</summary>
    public void Restore()
    {
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>Hides the window; the tray icon stays to bring it back.</summary>
    public void HideWindow() => _window.Hide();

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Icon?.Dispose();
        _icon.Dispose();
    }
}
