/*
 * Shows an always-on-top overlay listing scheduled game events and field bosses with live
 * countdowns, refreshed once a second. RefreshRows builds rows from the allow-listed EventSchedule
 * entries and from the boss snapshots returned by the constructor's delegate. It then
 * deduplicates, sorts and caps them, and splits them into the event and reset lists. On each
 * refresh, CheckReminders queues enabled rows that start within five minutes, and ShowNextReminder
 * shows them one notification at a time. Position, open state and reminder keys persist through
 * MeterSettings; a user close only hides the window, and only CloseForOwner really closes it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AionDPS.Schedule;

namespace AionDPS.Ui
{
    /// <summary>
    /// At is the moment the countdown targets, in the event time zone: a running event's end, the
    /// next start, or a boss's return. Key is "event:id" or "boss:map:id" and is what reminder
    /// toggles store.
    /// </summary>
    public sealed record TimerOverlayRow(
        string Icon,
        string Name,
        string TimeText,
        string CountdownText,
        bool IsActive,
        bool IsReset,
        string ActiveText,
        DateTime At,
        bool SortLast,
        string Key,
        bool ReminderEnabled,
        Visibility MapGlyphVisibility);

    public partial class TimerOverlayWindow : Window
    {
        /// <summary>
        /// Called on every refresh to get fresh boss snapshots; a null value is treated as an empty
        /// list.
        /// </summary>
        private readonly Func<IReadOnlyList<Aion2.Research.FieldBossSnapshot>>? _bosses;
        private readonly ObservableCollection<TimerOverlayRow> _eventRows = [];
        private readonly ObservableCollection<TimerOverlayRow> _resetRows = [];
        /// <summary>
        /// Each tick rebuilds every row so the countdowns advance; it starts on Loaded and stops on
        /// Closed.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Holds "key|ticks" for each occurrence already queued, so an occurrence alerts once,
        /// while a later occurrence with a new At alerts again.
        /// </summary>
        private readonly HashSet<string> _alertedReminderOccurrences = new(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<TimerOverlayRow> _reminderQueue = [];
        /// <summary>
        /// At most one notification is open at a time; while this is non-null, further reminders
        /// wait in the queue.
        /// </summary>
        private TimerNotificationWindow? _reminderNotification;
        private NativeOverlay? _nativeOverlay;
        /// <summary>
        /// Set only by CloseForOwner; OnClosing uses it to tell a real shutdown from a user close,
        /// and SaveLayout skips writing when it is set.
        /// </summary>
        private bool _ownerClosing;
        /// <summary>
        /// True once a saved position is applied or the first show has clamped the window, so the
        /// clamp runs at most once.
        /// </summary>
        private bool _positionInitialized;

        /// <summary>
        /// Only schedule entries whose id is in this set become rows; the check ignores case.
        /// </summary>
        private static readonly HashSet<string> ShugoScheduledTimerIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "shugo_festa",
            "dimensional_invasions",
            "rift_portals",
            "battlefield",
            "watcher_kairah",
            "artifact_siege",
            "siege_bosses",
            "guardian_nahma",
            "black_cloud_company",
            "daily_reset",
            "weekly_reset"
        };

        internal static bool IsShugoScheduledTimer(string id) => ShugoScheduledTimerIds.Contains(id);

        public TimerOverlayWindow(Func<IReadOnlyList<Aion2.Research.FieldBossSnapshot>> bosses)
        {
            _bosses = bosses;
            InitializeComponent();
            TimerEventRows.ItemsSource = _eventRows;
            TimerResetRows.ItemsSource = _resetRows;

            var settings = MeterSettings.Load();
            // A saved position is used only when both coordinates exist; otherwise ShowTimers
            // places the window on first show.
            if (settings.TimerOverlayLeft is { } left && settings.TimerOverlayTop is { } top)
            {
                Left = left;
                Top = top;
                _positionInitialized = true;
            }
            ApplyOpacity(settings.TimerOverlayOpacityCustomized
                ? settings.TimerOverlayOpacity
                : settings.ResolveOverlayOpacity());
            _timer.Tick += (_, _) => RefreshRows();
            // NativeOverlay needs the window handle, which exists only from SourceInitialized
            // onward.
            SourceInitialized += (_, _) =>
            {
                _nativeOverlay = new NativeOverlay(this);
                _nativeOverlay.SetOverlayMode(true);
                _nativeOverlay.SetClickThrough(false);
            };
            Loaded += (_, _) =>
            {
                RefreshRows();
                _timer.Start();
            };
            Closed += (_, _) =>
            {
                _timer.Stop();
                // The queue is cleared before the notification closes, so the ShowNextReminder
                // that its Closed handler schedules finds nothing left to show.
                _reminderQueue.Clear();
                _reminderNotification?.Close();
                _nativeOverlay?.Dispose();
            };
        }

        /// <summary>
        /// Raised when the user hides the overlay with the close button or a normal window close,
        /// but not on CloseForOwner.
        /// </summary>
        public event Action? Dismissed;

        public void ShowTimers()
        {
            // Rows are rebuilt before Show so the first frame already has data; KeepOnTop
            // reasserts topmost on every call.
            RefreshRows();
            if (!IsVisible) Show();
            if (!_positionInitialized)
            {
                ClampToWorkArea();
                _positionInitialized = true;
            }
            NativeOverlay.KeepOnTop(new WindowInteropHelper(this).Handle);
        }

        public void HideTimers()
        {
            if (IsVisible) Hide();
        }

        public void CloseForOwner()
        {
            _ownerClosing = true;
            Close();
        }

        private void RefreshRows()
        {
            // All times are compared in the time zone of the "brazil" display region, so now is
            // converted from UTC into that zone.
            var brazil = EventSchedule.DisplayRegion("brazil");
            var eventZone = EventSchedule.ResolveTimeZone(brazil.TimeZoneId);
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, eventZone);
            var savedReminderKeys = MeterSettings.Load().TimerOverlayReminderKeys
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<TimerOverlayRow>();

            foreach (var item in EventSchedule.Events)
            {
                if (!ShugoScheduledTimerIds.Contains(item.Id)) continue;

                // With a single item and zero lookahead, Evaluate returns that item's running
                // occurrences; only the first is used.
                var occurrence = EventSchedule.Evaluate([item], now, TimeSpan.Zero, eventZone, eventZone).Active
                    .FirstOrDefault();
                var next = EventSchedule.NextAfter(item, now, eventZone, eventZone);
                // A running occurrence counts down to its end, otherwise the count runs to the
                // next start. For example, an event running 20:00–20:30 at 20:10 gets At 20:30,
                // IsActive, and "20 min" in ActiveText. With neither, the row is skipped.
                var at = occurrence is not null && occurrence.End > now ? occurrence.End : next?.Start;
                if (at is null) continue;

                // Reset rows sort after the others and go to the separate reset list.
                var isReset = string.Equals(item.Kind, "reset", StringComparison.OrdinalIgnoreCase);
                var remaining = at.Value - now;
                candidates.Add(new TimerOverlayRow(
                    Icon: TimerIcon(item.Id, item.Icon),
                    Name: CompactEventName(item.Id, item.NameIn("pt")),
                    TimeText: occurrence is null ? CompactTime(at.Value, now) : "",
                    CountdownText: CompactCountdown(remaining),
                    IsActive: occurrence is not null,
                    IsReset: isReset,
                    ActiveText: occurrence is null
                        ? ""
                        : $"Acontecendo agora, faltam {ActiveCountdown(remaining)}",
                    At: at.Value,
                    SortLast: isReset,
                    Key: $"event:{item.Id}",
                    ReminderEnabled: savedReminderKeys.Contains($"event:{item.Id}"),
                    MapGlyphVisibility: Visibility.Collapsed));
            }

            // Field bosses join the events: a living one as an active row, a dead one with the
            // game's return time as a countdown to it.
            foreach (var snapshot in _bosses?.Invoke() ?? [])
            foreach (var reading in snapshot.Entries)
            {
                // With no known return time, at falls back to now, which ShouldIncludeFieldBoss
                // rejects unless the boss is alive.
                var at = DashboardWindow.ResolveFieldBossReturnAt(snapshot.MapId, reading, DateTimeOffset.UtcNow) is { } returnAt
                    ? TimeZoneInfo.ConvertTimeFromUtc(returnAt.UtcDateTime, eventZone)
                    : now;
                if (!ShouldIncludeFieldBoss(reading.Alive, reading.TimeMilliseconds, at, now)) continue;

                // The map id is part of the key, so the same boss id on different maps keeps
                // separate reminders.
                var key = $"boss:{snapshot.MapId}:{reading.Id}";
                candidates.Add(new TimerOverlayRow(
                    Icon: "♛",
                    Name: CompactBossName(DashboardWindow.FieldBossEntry(snapshot, reading).Name),
                    TimeText: reading.Alive ? "" : CompactTime(at, now),
                    CountdownText: reading.Alive ? "" : CompactCountdown(at - now),
                    IsActive: reading.Alive,
                    IsReset: false,
                    ActiveText: reading.Alive ? "Vivo agora" : "",
                    At: at,
                    SortLast: false,
                    Key: key,
                    ReminderEnabled: savedReminderKeys.Contains(key),
                    MapGlyphVisibility: Visibility.Visible));
            }

            // Rows sharing Name and TimeText merge, keeping an active one; active rows have empty
            // TimeText, so same-named active rows collapse to one. The order is active first, then
            // non-reset, then soonest, and the list is capped at 32 before the split.
            var rows = candidates
                .GroupBy(row => $"{row.Name}|{row.TimeText}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(row => row.IsActive).First())
                .OrderByDescending(row => row.IsActive).ThenBy(row => row.SortLast).ThenBy(row => row.At)
                .Take(32)
                .ToArray();
            // Reminders are checked only on the capped list, so rows beyond the 32 never alert.
            CheckReminders(rows, now);

            _eventRows.Clear();
            _resetRows.Clear();
            foreach (var row in rows)
                (row.IsReset ? _resetRows : _eventRows).Add(row);
        }

        /// <summary>
        /// A dead boss is included only with a positive time reading and a return within 30
        /// minutes. For example, at 20:00 a return at 20:25 is shown, but one at 20:31 is not.
        /// </summary>
        internal static bool ShouldIncludeFieldBoss(bool isAlive, long timeMilliseconds, DateTime at, DateTime now) =>
            isAlive || (timeMilliseconds > 0 && at > now && at - now <= TimeSpan.FromMinutes(30));

        private void OnReminderClicked(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: TimerOverlayRow row }) return;
            var settings = MeterSettings.Load();
            var keys = settings.TimerOverlayReminderKeys
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false when the key is present, which turns the click into a
            // toggle; the keys are saved sorted and the rows are rebuilt so the row's toggle state
            // updates.
            if (!keys.Add(row.Key)) keys.Remove(row.Key);
            settings.TimerOverlayReminderKeys = [.. keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase)];
            settings.Save();
            RefreshRows();
            e.Handled = true;
        }

        private void CheckReminders(IEnumerable<TimerOverlayRow> rows, DateTime now)
        {
            foreach (var row in rows)
            {
                var remaining = row.At - now;
                // Only enabled, not-yet-running rows that start within the next five minutes
                // (above zero, up to five) qualify.
                if (!row.ReminderEnabled || row.IsActive || remaining <= TimeSpan.Zero ||
                    remaining > TimeSpan.FromMinutes(5))
                    continue;
                var occurrenceKey = $"{row.Key}|{row.At.Ticks}";
                if (_alertedReminderOccurrences.Add(occurrenceKey))
                    _reminderQueue.Enqueue(row);
            }

            ShowNextReminder();
        }

        private void ShowNextReminder()
        {
            // Notifications are shown one at a time from the queue; this returns while one is
            // open.
            if (_reminderNotification is not null || _reminderQueue.Count == 0) return;

            var row = _reminderQueue.Dequeue();
            var eventZone = EventSchedule.ResolveTimeZone(EventSchedule.DisplayRegion("brazil").TimeZoneId);
            // The remaining time is recomputed at display time, because a queued row may have
            // waited behind earlier alerts.
            var remaining = row.At - TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, eventZone);
            _reminderNotification = new TimerNotificationWindow();
            _reminderNotification.Closed += (_, _) =>
            {
                _reminderNotification = null;
                // BeginInvoke runs the next reminder after the closing window has finished its
                // close.
                Dispatcher.BeginInvoke(new Action(ShowNextReminder));
            };
            var settings = MeterSettings.Load();
            _reminderNotification.ShowAlert(
                row.IsReset ? "RENOVAÇÃO EM BREVE" : "EVENTO EM BREVE",
                $"{row.Name} em {ActiveCountdown(remaining)}",
                row.IsReset ? "Renovação programada" : "Prepare-se para o evento",
                false,
                settings.NotificationVolume,
                null);
        }

        /// <summary>
        /// A time today shows as "HH:mm"; any other day gets the abbreviated pt-BR weekday in lower
        /// case before the time.
        /// </summary>
        internal static string CompactTime(DateTime at, DateTime now) =>
            at.Date == now.Date
                ? at.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : at.ToString("ddd HH:mm", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")).ToLower(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

        /// <summary>
        /// The sign is dropped; under an hour, minutes round up with a minimum of 1. For example, 4
        /// min 10 s gives "5 min" and 20 s gives "1 min".
        /// </summary>
        internal static string ActiveCountdown(TimeSpan value)
        {
            value = value.Duration();
            if (value.TotalHours >= 1) return CompactCountdown(value);
            var minutes = Math.Max(1, (int)Math.Ceiling(value.TotalMinutes));
            return $"{minutes} min";
        }

        /// <summary>
        /// Gives short names for a few ids; every other id uses its Portuguese name.
        /// </summary>
        private static string CompactEventName(string id, string fallback) => id switch
        {
            "watcher_kairah" => "Kairah",
            "shugo_festa" => "Shugo Festa",
            "argo_spirit_king" => "Argo",
            "guardian_nahma" => "Nahma",
            "artifact_siege" => "Cerco de Artefatos",
            _ => fallback
        };

        /// <summary>
        /// The checks run in order, so a name containing several keywords takes the first match.
        /// </summary>
        private static string CompactBossName(string name)
        {
            if (name.Contains("Gartua", StringComparison.OrdinalIgnoreCase)) return "Gartua";
            if (name.Contains("Lagta", StringComparison.OrdinalIgnoreCase)) return "Lagta";
            if (name.Contains("Kairah", StringComparison.OrdinalIgnoreCase)) return "Kairah";
            if (name.Contains("Nahma", StringComparison.OrdinalIgnoreCase)) return "Nahma";
            if (name.Contains("Argo", StringComparison.OrdinalIgnoreCase)) return "Argo";
            return name;
        }

        private static string TimerIcon(string id, string fallback) => id switch
        {
            "watcher_kairah" => "◉",
            "dimensional_invasions" => "ϟ",
            "rift_portals" => "⊕",
            "shugo_festa" => "☆",
            "battlefield" => "⚔",
            "argo_spirit_king" => "◯",
            "artifact_siege" => "♜",
            "siege_bosses" => "♛",
            "guardian_nahma" => "♞",
            "black_cloud_company" => "▱",
            "daily_reset" => "↻",
            "weekly_reset" => "▣",
            _ => fallback
        };

        /// <summary>
        /// The sign is dropped, and the unit steps down with size: 1 d 3 h 20 m gives "1 d 3 h", 2
        /// h 5 m gives "2 h 05 min", 4 m 7 s gives "4:07", and 42 s gives "0:42".
        /// </summary>
        internal static string CompactCountdown(TimeSpan value)
        {
            value = value.Duration();
            if (value.TotalDays >= 1) return $"{(int)value.TotalDays} d {value.Hours} h";
            if (value.TotalHours >= 1) return $"{(int)value.TotalHours} h {value.Minutes:00} min";
            if (value.TotalMinutes >= 1) return $"{(int)value.TotalMinutes}:{value.Seconds:00}";
            return $"0:{value.Seconds:00}";
        }

        /// <summary>
        /// Opacity is clamped to 0.2–1, and the background alpha is 0.30 higher, capped at 1. For
        /// example, 0.5 gives 0.8, which gives alpha 204. The brush is frozen because it never
        /// changes after it is set.
        /// </summary>
        private void ApplyOpacity(double opacity)
        {
            opacity = Math.Clamp(opacity, 0.2, 1);
            var backgroundOpacity = Math.Clamp(opacity + 0.30, 0.0, 1.0);
            var background = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(backgroundOpacity * 255), 11, 17, 26));
            background.Freeze();
            OuterCard.Background = background;
        }

        private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove returns when the button is released, so the saved position is the final
            // one.
            DragMove();
            SaveLayout(open: true);
        }

        private void OnRefreshClicked(object sender, MouseButtonEventArgs e)
        {
            RefreshRows();
            e.Handled = true;
        }

        private void OnCloseClicked(object sender, MouseButtonEventArgs e)
        {
            HideTimers();
            SaveLayout(open: false);
            Dismissed?.Invoke();
            e.Handled = true;
        }

        /// <summary>
        /// Each drag delta grows or shrinks the window, but never below its minimum size.
        /// </summary>
        private void OnResizeDrag(object sender, DragDeltaEventArgs e)
        {
            Width = Math.Max(MinWidth, Width + e.HorizontalChange);
            Height = Math.Max(MinHeight, Height + e.VerticalChange);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A close that does not come from the owner is cancelled and turned into a hide, so
            // the window and its state survive for the next ShowTimers.
            if (!_ownerClosing)
            {
                e.Cancel = true;
                HideTimers();
                SaveLayout(open: false);
                Dismissed?.Invoke();
                return;
            }

            SaveLayout(open: IsVisible);
            base.OnClosing(e);
        }

        /// <summary>
        /// Loads fresh settings each time so other saved fields are kept, then overwrites the
        /// position and the open flag.
        /// </summary>
        private void SaveLayout(bool open)
        {
            if (_ownerClosing) return;
            var settings = MeterSettings.Load();
            settings.TimerOverlayLeft = Left;
            settings.TimerOverlayTop = Top;
            settings.TimerOverlayOpen = open;
            settings.Save();
        }

        private void ClampToWorkArea()
        {
            var area = SystemParameters.WorkArea;
            // NaN Left or Top means no position has been set, so the window starts 16 units in
            // from the bottom-right of the work area.
            if (double.IsNaN(Left) || double.IsNaN(Top))
            {
                // Default: start near the bottom-right corner.
                Left = Math.Max(area.Left, area.Right - Width - 16);
                Top = Math.Max(area.Top, area.Bottom - Height - 16);
            }

            // Keeps the window inside the work area; the Max guard pins a window larger than the
            // area to the left or top edge instead of throwing on an inverted range.
            Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
            Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
        }
    }
}
