/*
 * Shows a room's members in an always-on-top overlay window that the player can move, collapse and
 * close. UpdateRoom rebuilds the rows and works out the expanded height, and ShowLobby, HideLobby
 * and CloseForOwner control whether the window is visible. Position and collapsed state are
 * written to MeterSettings after each drag, collapse toggle or close click. Once the native handle
 * exists, the window is switched into overlay mode and made clickable.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AionDPS.Ui;

/// <summary>Compact state-reactive group finder overlay.</summary>
public partial class GroupLobbyOverlayWindow : Window
{
    /// <summary>
    /// Bound to MemberRows in the constructor, so clearing and refilling it redraws the list
    /// without setting ItemsSource again.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<GroupLobbyRow> _rows = [];
    private NativeOverlay? _nativeOverlay;
    private bool _ownerClosing;
    private bool _collapsed;
    /// <summary>
    /// Last height computed by UpdateRoom, kept while collapsed so that expanding again returns to
    /// it.
    /// </summary>
    private double _expandedHeight = 252;
    private readonly bool _hasSavedPosition;
    private const double CollapsedHeight = 44;

    /// <inheritdoc />
    public GroupLobbyOverlayWindow()
    {
        InitializeComponent();
        MemberRows.ItemsSource = _rows;
        ApplyOpacity(MeterSettings.Load().GroupLobbyOverlayOpacity);
    }

    /// <summary>The room currently displayed by the overlay.</summary>
    public int RoomId { get; private set; }

    /// <summary>Raised when the player intentionally closes the persistent overlay.</summary>
    public event Action<int>? Dismissed;

    /// <summary>Updates the persistent pre-dungeon group card.</summary>
    public void UpdateRoom(AionDPS.Aion2.Aion2GroupRoom room)
    {
        // The Dismissed event later reports this id, so it is set before any of the display text.
        RoomId = room.Id;
        DungeonText.Text = string.IsNullOrWhiteSpace(room.DungeonName) ? room.Title
            : room.ContentType + " · " + room.DungeonName;
        // A room with no members shows "CP —" instead of averaging an empty sequence.
        MemberCountText.Text = $"{room.Members.Count}/{room.MaxMembers}";
        LobbyStateText.Text = "· aguardando início";
        AveragePowerText.Text = room.Members.Count > 0
            ? $"CP {Math.Round(room.Members.Average(static member => member.CombatPower)):N0}" : "CP —";
        // Members are listed in slot order, followed by one placeholder row for each unfilled
        // place up to MaxMembers. For example, 3 of 6 members gives 3 member rows and 3 open-slot
        // rows.
        _rows.Clear();
        foreach (var member in room.Members.OrderBy(static member => member.Slot))
            _rows.Add(new GroupLobbyRow(member));
        for (var slot = room.Members.Count + 1; slot <= room.MaxMembers; slot++)
            _rows.Add(GroupLobbyRow.OpenSlot(slot));
        // Height fits between 1 and 9 rows. For MaxMembers 4 it is 76 + 4×46 + 27 = 287. For
        // MaxMembers 1 it is 149, which is raised to the 195 minimum. The result is never taller
        // than MaxHeight.
        var visibleRows = Math.Min(Math.Max(room.MaxMembers, 1), 9);
        var rowHeight = 46d;
        _expandedHeight = Math.Clamp(76 + visibleRows * rowHeight + 27, 195, MaxHeight);
        // While collapsed, only the stored value changes, so the 44-pixel collapsed height is
        // kept.
        if (!_collapsed) Height = _expandedHeight;
    }

    /// <summary>Shows the overlay without changing dungeon overlay state.</summary>
    public void ShowLobby(Window meter)
    {
        // Default placement only happens while Left is still NaN, meaning the window has never
        // been positioned.
        if (!_hasSavedPosition && double.IsNaN(Left)) PlaceDefault();
        ClampToWorkArea();
        if (!IsVisible) Show();
        // Called after Show so the window has a real handle to pin on top.
        NativeOverlay.KeepOnTop(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    /// <summary>Hides without clearing remote state so Aion focus restoration remains immediate.</summary>
    public void HideLobby()
    {
        if (IsVisible) Hide();
    }

    /// <summary>Closes the overlay while preserving its saved placement.</summary>
    public void CloseForOwner()
    {
        // Stops SaveLayout from writing while the window is closing for its owner.
        _ownerClosing = true;
        Close();
    }

    private void PlaceDefault()
    {
        var area = SystemParameters.WorkArea;
        // Math.Max keeps the clamp's upper bound at or above its lower bound when the window is
        // wider or taller than the work area. Math.Clamp throws if min exceeds max. By default the
        // window sits 16 pixels from the left edge and 12% of the height down.
        Left = Math.Clamp(area.Left + 16, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(area.Top + area.Height * 0.12, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    private void ClampToWorkArea()
    {
        var area = SystemParameters.WorkArea;
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    private void ApplyOpacity(double value)
    {
        // Opacity is held between 0.2 and 1, then raised for each gradient stop. For example, 0.5
        // gives a top alpha of 0.8×255 = 204 and a bottom alpha of 0.72×255 ≈ 184.
        var alpha = Math.Clamp(value, 0.2, 1);
        var topAlpha = (byte)Math.Round(Math.Clamp(alpha + 0.30, 0, 1) * 255);
        var bottomAlpha = (byte)Math.Round(Math.Clamp(alpha + 0.22, 0, 1) * 255);
        var brush = new LinearGradientBrush(
            Color.FromArgb(topAlpha, 18, 27, 39),
            Color.FromArgb(bottomAlpha, 8, 15, 23),
            new Point(0.5, 0), new Point(0.5, 1));
        // A frozen brush cannot be changed and can be shared without change tracking.
        brush.Freeze();
        OuterCard.Background = brush;
    }

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is held down, so other buttons and release events
        // are ignored.
        if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed) return;
        // DragMove returns only after the drag ends, so the layout saved next is the final
        // position.
        DragMove();
        SaveLayout();
    }

    private void OnMinimizeClicked(object sender, MouseButtonEventArgs e)
    {
        SetCollapsed(!_collapsed, true);
        e.Handled = true;
    }

    private void OnCloseClicked(object sender, MouseButtonEventArgs e)
    {
        // The window hides rather than closes, so it can be shown again. Listeners get the room id
        // captured before the layout save and hide.
        var roomId = RoomId;
        SaveLayout();
        Hide();
        Dismissed?.Invoke(roomId);
        e.Handled = true;
    }

    private void SetCollapsed(bool collapsed, bool save)
    {
        // Nothing happens if the state is unchanged, which avoids a redundant settings write.
        if (_collapsed == collapsed) return;
        _collapsed = collapsed;
        BodyContent.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        Height = collapsed ? CollapsedHeight : _expandedHeight;
        MinimizeGlyph.Text = collapsed ? "\uE923" : "\uE921";
        MinimizeGlyph.ToolTip = collapsed ? "Expandir" : "Recolher";
        if (save) SaveLayout();
    }

    private void SaveLayout()
    {
        // Each save reloads the settings first, so only the overlay fields are overwritten.
        if (_ownerClosing) return;
        var settings = MeterSettings.Load();
        settings.GroupLobbyOverlayLeft = Left;
        settings.GroupLobbyOverlayTop = Top;
        settings.GroupLobbyOverlayCollapsed = _collapsed;
        settings.Save();
    }

    private void OnWindowSourceInitialized(object sender, EventArgs e)
    {
        // SourceInitialized is the first point where the window's native handle exists.
        _nativeOverlay = new NativeOverlay(this);
        _nativeOverlay.SetOverlayMode(true);
        _nativeOverlay.SetClickThrough(false);
    }

    private void OnWindowClosed(object sender, EventArgs e)
    {
        _nativeOverlay?.Dispose();
    }

    private sealed class GroupLobbyRow
    {
        public GroupLobbyRow(AionDPS.Aion2.Aion2GroupMember member)
        {
            // A slot of zero or below is shown as a bullet instead of a number.
            SlotDisplay = member.Slot > 0 ? member.Slot.ToString(CultureInfo.InvariantCulture) : "•";
            Name = member.Name;
            Meta = $"GS {member.ItemLevel:N0} · Nv. {member.Level}";
            Power = $"{member.CombatPower:N0}";
            ClassBrush = ClassBrushes.For(member.ClassName);
            LeaderVisibility = member.Leader ? Visibility.Visible : Visibility.Collapsed;
            PowerVisibility = Visibility.Visible;
        }

        private GroupLobbyRow(int slot)
        {
            SlotDisplay = "+";
            Name = "Vaga livre";
            Meta = "Aguardando jogador";
            Power = "";
            ClassBrush = Frozen(Color.FromArgb(0x47, 0x75, 0x70, 0x6D));
            LeaderVisibility = Visibility.Collapsed;
            PowerVisibility = Visibility.Collapsed;
        }

        public static GroupLobbyRow OpenSlot(int slot) => new(slot);

        public string SlotDisplay { get; }
        public string Name { get; }
        public string Meta { get; }
        public string Power { get; }
        public Brush ClassBrush { get; }
        public Visibility LeaderVisibility { get; }
        public Visibility PowerVisibility { get; }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
