using System.Windows.Input;

namespace AionDPS.Ui;

/// <summary>
/// A key with its modifiers. The text form, which MeterSettings stores, is "Ctrl+Alt+Shift+Win+Key"
/// with only the modifiers held, e.g. "Ctrl+Shift+F5".
/// </summary>
public sealed record HotkeyBinding(bool Ctrl, bool Alt, bool Shift, bool Win, Key Key)
{
    /// <summary>Reads what ToString writes; empty or unreadable text means no hotkey (null).</summary>
    public static HotkeyBinding? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        bool ctrl = false, alt = false, shift = false, win = false;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        foreach (var modifier in parts[..^1])
        {
            switch (modifier.ToLowerInvariant())
            {
                case "ctrl": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win": win = true; break;
                default: return null;
            }
        }
        // A bare number is no key name (Enum.TryParse would read "1" as the Key with value 1; the
        // digit keys are D0 to D9).
        return !int.TryParse(parts[^1], out _) && Enum.TryParse<Key>(parts[^1], true, out var key) && key != Key.None
            ? new HotkeyBinding(ctrl, alt, shift, win, key)
            : null;
    }

    public override string ToString()
        => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (Win ? "Win+" : "") + Key;
}
