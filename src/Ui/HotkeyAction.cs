namespace AionDPS.Ui;

/// <summary>What a global hotkey does.</summary>
public enum HotkeyAction
{
    ToggleHideUi,
    ToggleOverlayLock,
    TogglePause,
    CopyDamageRanking,
    ClearDamage,
    NextMode,
    UploadBoss,
}
