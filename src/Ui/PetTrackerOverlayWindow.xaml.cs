using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDPS.Aion2.Pets;
using AionDPS.Combat.Sources;

namespace AionDPS.Ui;

/// <summary>A radar line: a nearby pet monster, its direction on screen and its pet's row for the star.</summary>
internal sealed record PetRadarRow(string Name, string Detail, double Angle, PetProgressOverlayDisplayItem Row);

/// <summary>
/// The live pet radar: the pet monsters around the character drawn by direction and distance,
/// the same as a list, the pinned pets with their progress, the collection and session totals and
/// whether the game is being read.
/// </summary>
public partial class PetTrackerOverlayWindow : PetOverlayWindow
{
    private const double RadarRadius = 90;
    private const int MaxListedMonsters = 8;
    private static readonly Brush MonsterBrush = Brushes.IndianRed;
    private static readonly Brush PinnedBrush = Brushes.Gold;

    public PetTrackerOverlayWindow()
    {
        InitializeComponent();
    }

    public void UpdateState(
        string? character,
        PetCollectionState collection,
        IReadOnlyList<int> pinned,
        PetRadarState radar,
        PetSessionState? session,
        PetReadStatus readStatus,
        SourceState captureState,
        bool paused)
    {
        CharacterText.Text = string.IsNullOrWhiteSpace(character) ? "Personagem" : character;
        ShowStatus(ReadingDot, ReadingLabel, SourceText, CollectionLine, SessionLine, collection, session, readStatus, captureState, paused);

        // Bearings and heading share one frame with 0 pointing up; with no heading read yet the
        // radar is drawn map-up.
        var heading = radar.HeadingDegrees ?? 0;
        RadarHint.Text = radar.X is null
            ? "Posição ainda não lida"
            : radar.HeadingDegrees is null ? "Norte para cima" : "Direção do personagem para cima";
        // The radar draws every monster; the list keeps the first few (pinned first, then nearest).
        var rows = radar.Monsters.Take(MaxListedMonsters).Select(monster => new PetRadarRow(
            monster.Name,
            $"{monster.DistanceMeters:0} m · faltam {monster.SoulsNeeded}",
            monster.BearingDegrees - heading,
            DisplayItem(ProgressItem(monster.PetId, collection, session), radar, pinned, null))).ToList();
        MonsterList.ItemsSource = rows;
        NoMonstersText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        RadarCanvas.Children.Clear();
        foreach (var monster in radar.Monsters)
        {
            var angle = (monster.BearingDegrees - heading) * Math.PI / 180.0;
            var distance = Math.Min(1, monster.DistanceMeters / PetRadarDecoder.NearbyRadiusMeters) * RadarRadius;
            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = monster.Pinned ? PinnedBrush : MonsterBrush,
                ToolTip = $"{monster.Name} · {monster.DistanceMeters:0} m",
            };
            Canvas.SetLeft(dot, RadarRadius + (distance * Math.Sin(angle)) - 3.5);
            Canvas.SetTop(dot, RadarRadius - (distance * Math.Cos(angle)) - 3.5);
            RadarCanvas.Children.Add(dot);
        }

        var pinnedRows = pinned
            .Select(petId => DisplayItem(ProgressItem(petId, collection, session), radar, pinned, null))
            .ToList();
        PinnedList.ItemsSource = pinnedRows;
        NoPinnedText.Visibility = pinnedRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override (double? Left, double? Top) SavedPosition(MeterSettings settings) =>
        (settings.PetTrackerOverlayLeft, settings.PetTrackerOverlayTop);

    protected override void StorePosition(MeterSettings settings, double left, double top)
    {
        settings.PetTrackerOverlayLeft = left;
        settings.PetTrackerOverlayTop = top;
    }

    /// <summary>Right edge, 16 px in, a quarter of the way down.</summary>
    protected override Point DefaultPosition(Rect area) =>
        new(area.Right - Width - 16, area.Top + (area.Height * 0.25));
}
