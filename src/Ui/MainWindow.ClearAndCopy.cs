/*
 * Resets the meter's accumulated combat state and copies the current ranking to the clipboard.
 * Clearing first finalizes the in-progress fight through RecordFinishedFights, then wipes the
 * aggregator and the per-player caches, then resets the grid rows, the target selection and the
 * compact overlay. Copying builds either a text table of all rows or a list of chat-sized chunks.
 * Chunks are copied one per click, and _lastChatChunks and _nextChatChunkIndex remember the
 * position in the cycle between clicks. A busy clipboard is reported in a message box instead of
 * escaping as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using AionDPS.Combat;

namespace AionDPS.Ui;

public partial class MainWindow
{
    /// <summary>
    /// The menu is closed before clearing. This clear discards pending events and also cancels any
    /// content completion notice.
    /// </summary>
    private void OnClearClicked(object? sender, RoutedEventArgs e)
    {
        AppMenu.IsSubmenuOpen = false;
        ClearDamageData(true, false);
    }

    /// <summary>
    /// Keeps only events against targets the local player engaged, filtering through EngagedTargets
    /// with the local player id. With no capture source, the list is returned unchanged.
    /// </summary>
    private List<DamageEvent> RestrictToEngagedTargets(List<DamageEvent> damageEvents)
    {
        return _source is null
            ? damageEvents
            : EngagedTargets.Filter(damageEvents, _source.Entities.LocalPlayerId);
    }

    // discardPending drains the pipeline BEFORE clearing so events captured while the meter
    // was stopped never reappear. preserveCompletionNotice keeps a pending content
    // completion notice alive.
    private void ClearDamageData(bool discardPending = false, bool preserveCompletionNotice = false)
    {
        if (!preserveCompletionNotice)
        {
            CancelContentCompletionNotice();
        }

        if (discardPending)
        {
            // Polling happens before the clears below, so whatever the source had buffered is
            // consumed now and wiped with everything else.
            _source?.Poll(_paused);
        }

        // Close out the final in-progress fight BEFORE wiping the aggregator.
        RecordFinishedFights(true, false, null);
        // The recorder is reset only after RecordFinishedFights has handed it the final fight.
        _fightRecorder?.Reset();

        _aggregator.Clear();
        _lastCompactOverlayCombatActivity = null;
        _groupNames.Clear();
        _avoids.Clear();
        _kills.Clear();
        _consumables.Clear();
        _deathsById.Clear();
        _historyParticipantStats.Clear();
        _buffCasts.Clear();

        _bossesToUpload.Clear();
        // The cached hit points are dropped only on discarding clears, and only when the source's
        // entities are an Aion2EntityDirectory.
        if (discardPending && _source?.Entities is Aion2.Aion2EntityDirectory directory)
        {
            directory.HitPoints.Clear();
        }

        _rows.Clear();
        _rowsByObjectId.Clear();
        _targetNames.Clear();
        _playerIdentities.Clear();
        _selectedTargetId = null;
        _automaticTargetId = null;
        _selectedRunWindowStart = null;
        _selectedRunWindowEnd = null;
        // This runs after the selection and run-window fields are nulled, so the header is rebuilt
        // from the reset state.
        UpdateDpsColumnHeader();
        _mobBossEntries.Clear();
        // Reapplying the search filter over the emptied boss list also empties the filtered view.
        ApplyMobBossSearchFilter();
        RefreshUploadAvailability();

        ResetCompactOverlayCycleDisplay();
    }

    /// <summary>
    /// Returns the compact overlay to its idle look: the all-targets label, hidden instance and HP
    /// blocks, and zeroed totals.
    /// </summary>
    private void ResetCompactOverlayCycleDisplay()
    {
        OverlayTargetText.Text = LocalizationManager.Instance["Main.FilterAllTargets"];
        OverlayInstanceText.Text = "";
        OverlayInstanceText.Visibility = Visibility.Collapsed;
        OverlayTimeText.Text = "";
        OverlayHpBar.Value = 0;
        OverlayHpPercentText.Text = "";
        OverlayHpCheckText.Text = "";
        OverlayHpText.Text = "";
        OverlayHpBlock.Visibility = Visibility.Collapsed;
        // Reuses the current rate header text, so the zero line carries the same label as the
        // active mode.
        OverlayTotalText.Text = "0 " + OverlayRateHeader.Text + "  ·  0";
    }

    private void OnCopyClicked(object? sender, RoutedEventArgs e)
    {
        // Copies one chat-sized chunk per click. When no rows exist, the empty message is shown
        // instead.
        CopyChatLineChunk(BuildDmgChatLine(), "No damage has been recorded yet.");
    }

    private void OnCopyAllClicked(object? sender, RoutedEventArgs e)
    {
        CopyRowsToClipboard();
    }

    private void CopyRowsToClipboard()
    {
        // Rows are sorted by damage, highest first. The level cell is blank when the level is zero
        // or less, and damage uses "N0" with DotGroupedNumberFormat.
        var cells = _rows
            .OrderByDescending(r => r.Damage)
            .Select(r => new[]
            {
                r.Name,
                r.ClassName,
                r.Level > 0 ? r.Level.ToString() : "",
                r.Damage.ToString("N0", DotGroupedNumberFormat),
                r.DpsDisplay,
            })
            .ToList();

        // The flag array holds one bool per header, set to true for the three numeric columns:
        // Nível, Dano and DPS.
        string table = AsciiTable.Render(
            new[] { "Nome", "Classe", "Nível", "Dano", "DPS" },
            cells,
            new[] { false, false, true, true, true });

        CopyTextToClipboardIfAny(table, "No damage has been recorded yet.");
    }

    private void CopyTextToClipboardIfAny(string text, string whatWasEmpty)
    {
        // Only an empty string counts as nothing to copy. In that case the clipboard is left
        // untouched.
        if (text.Length == 0)
        {
            ThemedMessageBox.Show(this, whatWasEmpty,
                "Nada para copiar",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard.SetText throws COMException when another process holds the clipboard. It
            // is caught here and shown as a warning.
            Clipboard.SetText(text);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            ThemedMessageBox.Show(this, "The clipboard was busy and the copy failed.\n\n" + comEx.Message,
                "Copiar",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Copy ONE part per click, cycling through the parts while the text stays the same.
    // The target display name stays OUTSIDE the budget — it is prepended by the caller
    // to part #1 only.
    private void CopyChatLineChunk(List<string> chunks, string whatWasEmpty)
    {
        if (chunks.Count == 0)
        {
            ThemedMessageBox.Show(this, whatWasEmpty,
                "Nada para copiar",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // SequenceEqual compares the strings by value. A changed list restarts at part 1, while an
        // identical list continues from where the previous click stopped.
        if (!chunks.SequenceEqual(_lastChatChunks))
        {
            _lastChatChunks = chunks;
            _nextChatChunkIndex = 0;
        }

        // The modulo wraps after the last part. For example, with 3 chunks a stored index of 3
        // becomes 0.
        int index = _nextChatChunkIndex % chunks.Count;
        try
        {
            Clipboard.SetText(chunks[index]);
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            ThemedMessageBox.Show(this, "The clipboard was busy and the copy failed.\n\n" + comEx.Message,
                "Copiar",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returning before the index advances means the next click retries the same part.
            return;
        }

        // The index is stored unwrapped; the modulo on the next call wraps it.
        _nextChatChunkIndex = index + 1;
        ShowUploadStatus(chunks.Count > 1
            ? $"Copied part {index + 1}/{chunks.Count} - paste it, then click Copy again for the next part."
            : "Copied to clipboard.");
    }

    // Pack comma-joined parts into messages under `limit` chars, breaking on part boundaries
    // only so an element name like "Hasty Holy Punishment Seal" can never be split.
    private static List<string> ChunkChatLineParts(IReadOnlyList<string> parts, int limit)
    {
        var chunks = new List<string>();
        var current = new StringBuilder();
        foreach (string part in parts)
        {
            // The candidate length counts the ", " separator. Example with limit 20: current is
            // "Ana 1.000 (50)" (14 chars) and the next part is "Bob 900 (40)" (12 chars), so
            // 14+2+12=28 > 20. Ana's chunk is flushed and Bob starts a new one.
            int candidateLength = current.Length == 0 ? part.Length : current.Length + 2 + part.Length;
            // Because of the current.Length > 0 guard, a single part longer than the limit is
            // never split. It becomes its own chunk over the limit.
            if (current.Length > 0 && candidateLength > limit)
            {
                chunks.Add(current.ToString());
                current.Clear();
            }

            if (current.Length > 0)
            {
                current.Append(", ");
            }

            current.Append(part);
        }

        // An empty parts list yields an empty chunk list.
        if (current.Length > 0)
        {
            chunks.Add(current.ToString());
        }

        return chunks;
    }

    // Ranking line: "1, Nome, Dano [DPS], 2, Nome2, Dano [DPS], …"
    private List<string> BuildDmgRankingText()
    {
        // Ranks are numbered from 1 in damage order. DPS is rounded, and shown as "n/a" when null.
        var ranked = _rows.OrderByDescending(r => r.Damage).ToList();
        var parts = new List<string>(ranked.Count);
        for (int i = 0; i < ranked.Count; i++)
        {
            PlayerRow row = ranked[i];
            string damage = row.Damage.ToString("N0", DotGroupedNumberFormat);
            string dps = row.Dps is null ? "n/a" : Math.Round(row.Dps.Value).ToString("N0", DotGroupedNumberFormat);
            // Rank, name and numbers form one part, so the chunker never separates them.
            parts.Add($"{i + 1}, {row.Name}, {damage} [{dps}]");
        }

        return ChunkChatLineParts(parts, ChatLineCharLimit);
    }

    private List<string> BuildDmgChatLine()
    {
        // Target named BEFORE the whole list, not once per player.
        var ranked = _rows.OrderByDescending(r => r.Damage).ToList();
        var parts = new List<string>(ranked.Count);
        foreach (PlayerRow row in ranked)
        {
            string damage = row.Damage.ToString("N0", DotGroupedNumberFormat);
            string dps = row.Dps is null ? "n/a" : Math.Round(row.Dps.Value).ToString("N0", DotGroupedNumberFormat);
            parts.Add($"{row.Name} {damage} ({dps})");
        }

        // No rows returns an empty list, which CopyChatLineChunk reports as nothing to copy.
        if (parts.Count == 0)
        {
            return new List<string>();
        }

        var chunks = ChunkChatLineParts(parts, ChatLineCharLimit);
        // The name is added only when a target is selected, and only after chunking. So chunk 1
        // can exceed the limit by the name plus ": ".
        if (_selectedTargetId is { } targetId)
        {
            string targetName = ResolveLocalizedTargetName(targetId);
            chunks[0] = targetName + ": " + chunks[0];
        }

        return chunks;
    }
}
