using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AionDPS.Interop;

namespace AionDPS.Ui;

/// <summary>
/// System-wide hotkeys registered on the owner window (RegisterHotKey); WM_HOTKEY raises
/// <see cref="Pressed"/> with the action. Created once the owner has its handle.
/// </summary>
public sealed class GlobalHotkeys : IDisposable
{
    private readonly IntPtr _hwnd;
    private readonly HwndSource? _source;
    private readonly List<HotkeyAction> _registered = [];

    public event Action<HotkeyAction>? Pressed;

    public GlobalHotkeys(Window owner)
    {
        _hwnd = new WindowInteropHelper(owner).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>
    /// Replaces every hotkey with <paramref name="bindings"/> (a null binding means none) and
    /// returns the actions whose key another program already holds.
    /// </summary>
    public IReadOnlyList<HotkeyAction> Apply(IReadOnlyDictionary<HotkeyAction, HotkeyBinding?> bindings)
    {
        UnregisterAll();
        var conflicts = new List<HotkeyAction>();
        foreach (var (action, binding) in bindings)
        {
            if (binding is null) continue;
            uint modifiers = Win32.MOD_NOREPEAT
                | (binding.Ctrl ? Win32.MOD_CONTROL : 0)
                | (binding.Alt ? Win32.MOD_ALT : 0)
                | (binding.Shift ? Win32.MOD_SHIFT : 0)
                | (binding.Win ? Win32.MOD_WIN : 0);
            uint virtualKey = (uint)KeyInterop.VirtualKeyFromKey(binding.Key);
            if (Win32.RegisterHotKey(_hwnd, IdOf(action), modifiers, virtualKey))
                _registered.Add(action);
            else
                conflicts.Add(action);
        }
        return conflicts;
    }

    // The hotkey id is the action offset by a base, so WM_HOTKEY's wParam maps back to it.
    private const int IdBase = 0x100;

    private static int IdOf(HotkeyAction action) => IdBase + (int)action;

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != Win32.WM_HOTKEY) return IntPtr.Zero;
        var action = (HotkeyAction)(wParam.ToInt64() - IdBase);
        if (_registered.Contains(action))
        {
            Pressed?.Invoke(action);
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void UnregisterAll()
    {
        foreach (var action in _registered)
            Win32.UnregisterHotKey(_hwnd, IdOf(action));
        _registered.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
    }
}
