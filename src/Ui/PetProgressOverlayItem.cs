/*
 * Two immutable records hold per-pet data: one with raw counts, timestamps and a progress value,
 * the other with preformatted strings, pin, attack and nearby flags, and a distance.
 */
using System;

namespace AionDPS.Ui;

public sealed record PetProgressOverlayItem(
    int PetId,
    string Name,
    string IconUrl,
    int Level,
    int Souls,
    int Target,
    int Remaining,
    int SessionSouls,
    int ConfirmedGains,
    DateTime LastObservedAtUtc,
    double Progress);

internal sealed record PetProgressOverlayDisplayItem(
    int PetId,
    string Name,
    string IconUrl,
    string CountText,
    string SourceText,
    string DistanceText,
    string LevelText,
    string ProgressText,
    bool IsPinned,
    bool IsAttacked,
    bool IsNearby,
    double DistanceMeters,
    DateTime LastObservedAtUtc)
{
    /// <summary>
    /// Computed on each read, so it always matches IsPinned: a filled star when pinned, a hollow
    /// one otherwise.
    /// </summary>
    public string PinGlyph => IsPinned ? "★" : "☆";
}
