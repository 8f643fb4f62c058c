/*
 * Holds constants and small helpers shared by the rest of the main window class: item ids, tracked
 * item names, jewelry slot keywords and time limits, a record for a pending content completion, a
 * resize handler, and a helper that adds one roster participant to upload hints.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using AionDPS.Update;
using Microsoft.Win32;
using AionDPS.Upload;

namespace AionDPS.Ui;

public partial class MainWindow : Window
{
    private static readonly uint[] ResurrectionStoneItemIds = { 532760001u, 562760001u };
    /// <summary>
    /// Static, so every MainWindow instance shares one icon cache, keyed by an int id, for the life
    /// of the process.
    /// </summary>
    private static readonly Dictionary<int, ImageSource> OverlaySkillIconCache = new();
    private static readonly TimeSpan CompactOverlayCombatIdle = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan OpenWorldActiveGap = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Uses the default string comparer, so name matches are exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> AlwaysTrackedItemNames = new()
    {
        "Veteran's Composite Manastone Bundle",
        "Beritran Supply Box"
    };

    private static readonly string[] JewelrySlotKeywords =
        { "Belt", "Ring", "Earring", "Necklace", "Helm", "Helmet" };

    private static readonly TimeSpan RestartSnapshotMaxAge = TimeSpan.FromMinutes(15);
    private sealed record PendingContentCompletion(
        int EntityId,
        string Message,
        string HistoryTargetName,
        string Instance,
        string ContentType);

    /// <summary>
    /// Any change in window size recomputes the overlay width.
    /// </summary>
    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => UpdateOverlayWidth();

    private void AddRosterParticipant(
        int entityId,
        string name,
        string className,
        bool isSelf,
        ref UploadRosterHints hints)
    {
        // A null profile skips the entity, so the roster gains no entry for it.
        var profile = BuildProfileUpload(entityId);
        if (profile == null)
            return;
        // The third argument is always an empty string here, and the guild is looked up in the
        // hints' directory by the same entity id.
        hints.participants.Add(new ProfileParticipantUpload(
            name,
            className,
            "",
            isSelf,
            hints.directory.GuildOf(entityId),
            profile));
    }
}
