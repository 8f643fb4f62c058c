using System.Windows;
using AionDPS.Aion2.Pets;
using AionDPS.Combat.Sources;

namespace AionDPS.Ui;

/// <summary>
/// Soul progress of the pets worth following now: the one whose monster the character is hitting,
/// the pinned ones and those with a monster nearby, each with its level, souls towards the next
/// level and where its souls drop.
/// </summary>
public partial class PetProgressOverlayWindow : PetOverlayWindow
{
    private const int MaxRows = 8;

    public PetProgressOverlayWindow()
    {
        InitializeComponent();
    }

    public void UpdateState(
        PetCollectionState collection,
        IReadOnlyList<int> pinned,
        PetRadarState radar,
        PetSessionState? session,
        PetReadStatus readStatus,
        SourceState captureState,
        bool paused,
        int? attackedPetId)
    {
        ShowStatus(ReadingDot, ReadingLabel, SourceText, CollectionLine, SessionLine, collection, session, readStatus, captureState, paused);

        // The attacked pet leads, then the pinned ones, then the nearest; each pet once.
        var petIds = new List<int>();
        if (attackedPetId is { } attacked) petIds.Add(attacked);
        petIds.AddRange(pinned);
        petIds.AddRange(radar.Monsters.OrderBy(monster => monster.DistanceMeters).Select(monster => monster.PetId));
        var rows = petIds
            .Distinct()
            .Take(MaxRows)
            .Select(petId => DisplayItem(ProgressItem(petId, collection, session), radar, pinned, attackedPetId))
            .ToList();
        PetList.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override (double? Left, double? Top) SavedPosition(MeterSettings settings) =>
        (settings.PetProgressOverlayLeft, settings.PetProgressOverlayTop);

    protected override void StorePosition(MeterSettings settings, double left, double top)
    {
        settings.PetProgressOverlayLeft = left;
        settings.PetProgressOverlayTop = top;
    }

    /// <summary>Left edge, 16 px in, a fifth of the way down.</summary>
    protected override Point DefaultPosition(Rect area) =>
        new(area.Left + 16, area.Top + (area.Height * 0.2));
}
