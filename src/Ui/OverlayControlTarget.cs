namespace AionDPS.Ui;

/// <summary>The overlays the control bar shows and hides.</summary>
public enum OverlayControlTarget
{
    Dps,
    Checklist,
    Timer,
    PvpTarget,
    PetProgress,
    LiveMap,
}
