using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using AionDPS.Aion2.Pets;
using AionDPS.Combat.Sources;

namespace AionDPS.Ui;

/// <summary>
/// What the two pet overlays share: a clickable overlay window that keeps its position in the
/// settings, hides instead of closing unless the owner closes it, reports the close button through
/// <see cref="Dismissed"/> and a star click through <see cref="PinChanged"/>, and the status texts.
/// </summary>
public abstract class PetOverlayWindow : Window
{
    private static readonly Brush LiveBrush = CompactMeterPalette.Frozen(97, 166, 111);
    private static readonly Brush WaitingBrush = CompactMeterPalette.Frozen(224, 154, 84);

    private NativeOverlay? _nativeOverlay;
    private bool _ownerClosing;

    public event Action? Dismissed;

    /// <summary>A pet id and whether it is now pinned.</summary>
    public event Action<int, bool>? PinChanged;

    protected PetOverlayWindow()
    {
        SourceInitialized += (_, _) =>
        {
            _nativeOverlay = new NativeOverlay(this);
            _nativeOverlay.SetOverlayMode(true);
            // The star and close buttons need the mouse, so the overlay is not click-through.
            _nativeOverlay.SetClickThrough(false);
        };
        Closed += (_, _) => _nativeOverlay?.Dispose();
    }

    protected abstract (double? Left, double? Top) SavedPosition(MeterSettings settings);

    protected abstract void StorePosition(MeterSettings settings, double left, double top);

    /// <summary>Where the overlay goes the first time, before any position is saved.</summary>
    protected abstract Point DefaultPosition(Rect area);

    public void ShowTracker()
    {
        // A NaN Left means the window has not been placed yet in this run.
        if (double.IsNaN(Left))
        {
            var (left, top) = SavedPosition(MeterSettings.Load());
            var point = left is { } l && top is { } t ? new Point(l, t) : DefaultPosition(SystemParameters.WorkArea);
            Left = point.X;
            Top = point.Y;
        }
        var area = SystemParameters.WorkArea;
        // A window sized to its content has no Height; its last rendered height stands in.
        var height = double.IsNaN(Height) ? ActualHeight : Height;
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - height));
        if (!IsVisible) Show();
        // Reasserted on every show, after Show so the handle exists.
        NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);
    }

    public void HideTracker()
    {
        if (IsVisible) Hide();
    }

    /// <summary>The only real close; a close from the user just hides the overlay.</summary>
    public void CloseForOwner()
    {
        _ownerClosing = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_ownerClosing)
        {
            e.Cancel = true;
            HideTracker();
            Dismissed?.Invoke();
            return;
        }
        base.OnClosing(e);
    }

    protected void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // DragMove returns when the button is released, so the saved position is the final one.
        DragMove();
        var settings = MeterSettings.Load();
        StorePosition(settings, Left, Top);
        settings.Save();
    }

    protected void OnCloseClicked(object sender, MouseButtonEventArgs e)
    {
        HideTracker();
        Dismissed?.Invoke();
        e.Handled = true;
    }

    /// <summary>A star click: the element's Tag is the row, which flips its pet's pin.</summary>
    protected void OnPinClicked(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PetProgressOverlayDisplayItem row })
            PinChanged?.Invoke(row.PetId, !row.IsPinned);
        e.Handled = true;
    }

    /// <summary>
    /// Fills the status lines both overlays carry: whether the game is being read, where the
    /// collection comes from, the collection totals and the session's gains.
    /// </summary>
    protected static void ShowStatus(
        Shape readingDot, TextBlock readingLabel, TextBlock sourceText, TextBlock collectionLine, TextBlock sessionLine,
        PetCollectionState collection, PetSessionState? session, PetReadStatus readStatus, SourceState captureState, bool paused)
    {
        readingDot.Fill = readingLabel.Foreground = captureState == SourceState.Connected && !paused ? LiveBrush : WaitingBrush;
        readingLabel.Text = paused ? "LEITURA PAUSADA"
            : captureState == SourceState.Connected ? "LEITURA ATIVA"
            : "AGUARDANDO DADOS";
        // The freshest source of the shown collection wins.
        sourceText.Text = readStatus.SnapshotSeenThisSession ? "Coleção confirmada pelo jogo nesta sessão"
            : readStatus.SoulGainSeenThisSession ? "Coleção do cache, com ganhos ao vivo"
            : readStatus.MigratedFromLegacyCache ? "Coleção importada do cache antigo"
            : readStatus.HasCachedCollection ? "Coleção do cache; aguardando o jogo"
            : "Aguardando a coleção do jogo";
        collectionLine.Text = $"Coleção {collection.CollectionObtained}/{collection.CollectionTotal} · {collection.CollectionMaxLevel} no nível máximo"
            + (collection.SpecialObtained > 0 ? $" · {collection.SpecialObtained} especiais" : "");
        sessionLine.Text = session is null
            ? "Sessão: nenhuma alma ainda"
            : $"Sessão: +{session.Souls} almas · {session.LevelUps} níveis · {session.NewPets} novos";
    }

    /// <summary>
    /// The progress row of one pet: its level and souls towards the next level, with the session's
    /// gains. A pet the collection does not hold yet starts at level 0 with no souls.
    /// </summary>
    internal static PetProgressOverlayItem ProgressItem(int petId, PetCollectionState collection, PetSessionState? session)
    {
        var progress = collection.Pets.GetValueOrDefault(petId);
        if (progress is null)
        {
            progress = new PetProgressState();
            progress.Recalculate();
        }
        var catalog = PetCatalog.All.GetValueOrDefault(petId);
        var gained = session?.Pets.GetValueOrDefault(petId);
        // Target is 0 at the top level, where there is nothing left to fill.
        var target = progress.Next ?? 0;
        return new PetProgressOverlayItem(
            petId,
            catalog?.DisplayName ?? $"Mascote {petId}",
            catalog?.IconUrl ?? "",
            progress.Level,
            progress.Souls,
            target,
            progress.ToNext ?? 0,
            gained?.Souls ?? 0,
            gained?.ConfirmedGains ?? 0,
            gained?.LastObservedAtUtc ?? DateTime.MinValue,
            target > 0 ? Math.Clamp(progress.Souls / (double)target, 0, 1) : 1);
    }

    /// <summary>
    /// The shown row of a pet: its progress, the nearest radar monster that drops its souls, and
    /// whether it is pinned or being attacked.
    /// </summary>
    internal static PetProgressOverlayDisplayItem DisplayItem(
        PetProgressOverlayItem item, PetRadarState radar, IReadOnlyCollection<int> pinned, int? attackedPetId)
    {
        var nearest = radar.Monsters.Where(monster => monster.PetId == item.PetId).MinBy(monster => monster.DistanceMeters);
        var source = nearest?.Name ?? PetCatalog.SourcesFor(item.PetId).FirstOrDefault()?.DisplayName ?? "";
        return new PetProgressOverlayDisplayItem(
            item.PetId,
            item.Name,
            item.IconUrl,
            item.Target > 0 ? $"{item.Souls}/{item.Target}" : "Máximo",
            item.SessionSouls > 0 ? $"{source} · +{item.SessionSouls} na sessão" : source,
            nearest is null ? "" : $"{nearest.DistanceMeters:0} m",
            $"Nv. {item.Level}",
            item.Progress.ToString("P0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")),
            pinned.Contains(item.PetId),
            item.PetId == attackedPetId,
            nearest is not null,
            nearest?.DistanceMeters ?? double.MaxValue,
            item.LastObservedAtUtc);
    }
}
