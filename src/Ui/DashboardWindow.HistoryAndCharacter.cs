/*
 * Runs the dashboard's encounter-history and character pages. Button handlers hand work to
 * `_meter` and then redraw the affected page. A history refresh queries fights by the search text
 * and keeps recognized encounters. It rebuilds the boss, date and class combo boxes while keeping
 * their earlier choices, then applies the filters and optional grouping. Selecting a fight stores
 * its loaded detail in `_selectedHistoryFight`, and the load, delete and share-preview handlers
 * act on it. The character page reads the meter's entity directory and builds gear, skill and
 * Daevanion rows from the catalogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.Json;
using AionDPS.Aion2.Protocol;
using AionDPS.Combat;
using AionDPS.Aion2;
using AionDPS.History;

namespace AionDPS.Ui;

public partial class DashboardWindow : Window
{
    private void OnPauseCaptureClicked(object sender, RoutedEventArgs e)
    {
        _meter.ToggleCapturePause();
        // Redraws the live view after the toggle, passing false so no boss-damage change is
        // signalled.
        RefreshLiveMetrics(bossDamageChanged: false);
    }

    private void OnClearSessionClicked(object sender, RoutedEventArgs e)
    {
        _meter.ClearLiveSession();
        _dpsSamples.Clear();
        // Puts back twelve zero samples rather than leaving the queue empty, so the DPS series
        // starts from a flat, full-length baseline.
        for (var index = 0; index < 12; index++)
            _dpsSamples.Enqueue(0);
        RefreshLiveMetrics(bossDamageChanged: false);
    }

    private void OnShowOverlayClicked(object sender, RoutedEventArgs e)
    {
        _meter.ShowOverlayOnly();
    }

    private void OnPlayerDetailsClicked(object sender, RoutedEventArgs e)
    {
        // Only a Button bound to a PlayerRow opens details; any other sender is ignored.
        if (sender is Button { DataContext: PlayerRow row })
            _meter.OpenPlayerDetails(row, this);
    }

    private void OnOpenHistoryClicked(object sender, RoutedEventArgs e)
    {
        ShowHistoryPage();
    }

    public void ShowHistoryPage()
    {
        SelectPage(HistoryContent, EncountersNavButton);
        RefreshHistory();
    }

    private void RefreshHistory()
    {
        // Re-entrancy guard: repopulating the filter combo boxes changes their selection, which
        // raises OnHistoryFilterChanged; without the flag that would start a nested refresh
        // part-way through this one.
        if (_refreshingHistory) return;
        _refreshingHistory = true;

        // The search text goes to the meter query; fights that are not recognized encounters never
        // reach the list or the filter options.
        var allFights = _meter.QueryFightHistory(HistorySearchBox.Text)
                              .Where(static fight => fight.IsRecognizedEncounter)
                              .ToList();
        // Options are built from every matching fight before the training, boss, date and class
        // filters, so the combo boxes still list values the current filters hide.
        PopulateHistoryFilters(allFights);

        // Read after repopulation: a choice that no longer exists has already fallen back to the
        // "all" item, whose null tag turns that filter off.
        var selectedBoss = SelectedTag(HistoryBossFilter);
        var selectedClass = SelectedTag(HistoryClassFilter);
        var selectedDate = SelectedTag(HistoryDateFilter);
        IEnumerable<FightSummary> fights = allFights;
        // An indeterminate (null) checkbox counts as unchecked, so training fights are hidden.
        if (!(HistoryShowTraining.IsChecked ?? false))
            fights = fights.Where(static f => !f.IsTraining);
        if (!string.IsNullOrEmpty(selectedBoss))
            fights = fights.Where(fight => string.Equals(fight.TargetName, selectedBoss, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(selectedDate))
            fights = fights.Where(fight => string.Equals(fight.DateKey, selectedDate, StringComparison.Ordinal));
        if (!string.IsNullOrEmpty(selectedClass))
            fights = fights.Where(fight => fight.PlayerClasses.Any(value => string.Equals(value, selectedClass, StringComparison.OrdinalIgnoreCase)));
        var visibleFights = fights.ToList();

        // The "boss" mode groups by display target name and "dungeon" groups by dungeon display.
        // "list", any other tag or no selection leaves the view ungrouped.
        var view = new ListCollectionView(visibleFights);
        var viewMode = SelectedTag(HistoryViewMode) ?? "list";
        if (viewMode == "boss")
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FightSummary.DisplayTargetName)));
        if (viewMode == "dungeon")
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FightSummary.DungeonDisplay)));
        HistoryFightList.ItemsSource = view;

        HistoryCountText.Text = visibleFights.Count == 1
            ? "1 combate"
            : $"{visibleFights.Count} combates";
        HistoryEmptyText.Visibility = visibleFights.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The new items source drops the old selection, so the detail is cleared too; otherwise
        // load and delete would act on a fight no longer shown.
        _selectedHistoryFight = null;
        HistoryDetailPanel.Visibility = Visibility.Collapsed;
        HistoryDetailEmptyText.Visibility = Visibility.Visible;
        _refreshingHistory = false;
    }

    /// <summary>
    /// Returns the selected ComboBoxItem's string Tag. It returns null when nothing is selected,
    /// when the item is not a ComboBoxItem, or when the tag is null, as on each "all" item.
    /// </summary>
    private static string? SelectedTag(ComboBox box)
    {
        return box.SelectedItem is ComboBoxItem { Tag: string value }
            ? value
            : null;
    }

    private void PopulateHistoryFilters(IReadOnlyList<FightSummary> fights)
    {
        // Captured before SetHistoryFilter clears the items, because clearing loses the current
        // selection.
        var selectedBoss = SelectedTag(HistoryBossFilter);
        var selectedClass = SelectedTag(HistoryClassFilter);
        var selectedDate = SelectedTag(HistoryDateFilter);

        // Boss names are deduplicated ignoring case, so "Boss" and "boss" collapse to whichever
        // comes first. They show the catalog display name when one is found and the raw name
        // otherwise.
        SetHistoryFilter(
            HistoryBossFilter,
            "Todos os chefes",
            selectedBoss,
            fights
                .Select(static fight => fight.TargetName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static value => value),
            display: static value => Aion2BossCatalog.FindByBossName(value)?.DisplayName ?? value);
        // Date keys are deduplicated ordinally and sorted in descending string order.
        SetHistoryFilter(
            HistoryDateFilter,
            "Todas as datas",
            selectedDate,
            fights
                .Select(static fight => fight.DateKey)
                .Distinct()
                .OrderByDescending(static value => value));
        // Blank class names and the literal "?" are left out of the class options.
        SetHistoryFilter(
            HistoryClassFilter,
            "Todas as classes",
            selectedClass,
            fights
                .SelectMany(static fight => fight.PlayerClasses)
                .Where(static value => !string.IsNullOrWhiteSpace(value) && !string.Equals(value, "?", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static value => value));
    }

    private static void SetHistoryFilter(
        ComboBox box,
        string allLabel,
        string? selected,
        IEnumerable<string> values,
        Func<string, string>? display = null)
    {
        box.Items.Clear();
        // The first entry always has a null Tag, which SelectedTag reports as "no filter".
        box.Items.Add(new ComboBoxItem { Content = allLabel, Tag = null });
        foreach (var value in values)
            box.Items.Add(new ComboBoxItem { Content = display?.Invoke(value) ?? value, Tag = value });

        // A null previous choice matches the "all" item by its null tag. A choice missing from the
        // new values matches nothing and falls back to index 0, the "all" item.
        box.SelectedItem = box.Items
            .Cast<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag as string == selected)
            ?? box.Items[0];
    }

    private void OnHistorySearchChanged(object sender, TextChangedEventArgs e)
    {
        // Skips refreshes raised before the window has finished loading.
        if (IsLoaded) RefreshHistory();
    }

    private void OnHistoryFilterChanged(object sender, RoutedEventArgs e)
    {
        // Also skips while a refresh is running, since repopulating the filters raises this
        // handler.
        if (IsLoaded && !_refreshingHistory) RefreshHistory();
    }

    private void OnRefreshHistoryClicked(object sender, RoutedEventArgs e)
    {
        RefreshHistory();
    }

    private void OnHistoryFightSelected(object sender, SelectionChangedEventArgs e)
    {
        // The detail is cleared when no FightSummary is selected, which happens after each list
        // rebuild, or when loading the stored fight returns null.
        if (HistoryFightList.SelectedItem is not FightSummary summary ||
            _meter.LoadFightHistory(summary.Id) is not { } detail)
        {
            _selectedHistoryFight = null;
            HistoryDetailPanel.Visibility = Visibility.Collapsed;
            HistoryDetailEmptyText.Visibility = Visibility.Visible;
            return;
        }

        _selectedHistoryFight = detail;
        HistoryTargetText.Text = detail.Summary.DisplayTargetName;
        // "g" prints the short date and time in the current culture; the server name is appended
        // only when it is not blank.
        HistoryMetaText.Text =
            $"{detail.Summary.EncounterDisplay} · {detail.Summary.StartedAt:g} · {detail.Summary.DurationDisplay} · {detail.Summary.ParticipantCount} participantes" +
            (string.IsNullOrWhiteSpace(detail.Summary.ServerName) ? "" : " · " + detail.Summary.ServerName);
        HistoryDamageText.Text = detail.Summary.TotalDamage.ToString("N0");
        HistoryParticipantList.ItemsSource = detail.Participants;
        HistoryDetailEmptyText.Visibility = Visibility.Collapsed;
        HistoryDetailPanel.Visibility = Visibility.Visible;
    }

    private void OnLoadHistoryClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedHistoryFight is null) return;
        // The page switches to live combat whether or not the restore works; only the status text
        // and dot colour show the result.
        var restored = _meter.LoadFightHistoryIntoMeter(_selectedHistoryFight);
        ShowLiveCombatPage();
        if (restored)
        {
            LiveStatusText.Text =
                $"Análise salva · {_selectedHistoryFight.Summary.EncounterDisplay} · {_selectedHistoryFight.Summary.DisplayTargetName}";
            LiveStatusDot.Fill = new SolidColorBrush(Color.FromRgb(97, 166, 111));
        }
        else
        {
            LiveStatusText.Text = "O combate salvo não contém jogadores com dano para analisar.";
            LiveStatusDot.Fill = new SolidColorBrush(Color.FromRgb(212, 154, 74));
        }
    }

    private void OnDeleteHistoryClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedHistoryFight is null) return;
        var confirm = ThemedMessageBox.Show(
            this,
            "Excluir o combate contra " + _selectedHistoryFight.Summary.DisplayTargetName + "?",
            "Excluir combate",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Any answer other than Yes cancels without deleting.
        if (confirm != MessageBoxResult.Yes) return;

        _meter.DeleteFightHistory(_selectedHistoryFight.Summary.Id);
        // The refresh rebuilds the list and clears `_selectedHistoryFight`, so the deleted fight
        // can no longer be acted on.
        RefreshHistory();
    }

    private void OnPreviewHistoryShareClicked(object sender, RoutedEventArgs e)
    {
        if (_selectedHistoryFight is null) return;
        var fight = _selectedHistoryFight;
        // Counts participants that are not the local player, whose names the preview reports as
        // hidden.
        var anonymized = fight.Participants.Count(participant => !participant.IsSelf);
        // For each participant, gathers every object id whose mapped name equals the participant's
        // name. It counts the skill breakdown of hits from those ids and sums across participants,
        // so a name mapped to ids 5 and 9 pools both ids' hits.
        var skills = fight.Participants.Sum(participant =>
            SkillBreakdown.For(fight.Events.Where(hit =>
                fight.Names.Where(pair => pair.Value == participant.Name).Select(pair => pair.Key)
                    .ToHashSet().Contains(hit.SourceObjectId)).ToList()).Count);
        // Only the tag "public" reads as public; any other tag or no selection reads as private.
        var visibility = (HistoryShareVisibility.SelectedItem as ComboBoxItem)?.Tag as string == "public"
            ? "público" : "privado";
        var message =
            $"{fight.Summary.DisplayTargetName}\n{fight.Summary.StartedAt:g} · {fight.Summary.DurationDisplay}\n\n" +
            $"Participantes: {fight.Summary.ParticipantCount}\nHabilidades: {skills}\nDano total: {fight.Summary.TotalDamage:N0}\n" +
            $"Nomes ocultados: {anonymized}\nVisibilidade: {visibility}\n\nNenhum dado foi enviado nesta prévia.";
        ThemedMessageBox.Show(this, message, "Prévia do compartilhamento", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void OnShareHistoryClicked(object sender, RoutedEventArgs e)
    {
        // Uses the row bound to the clicked button, not the current list selection, and returns
        // silently if that fight cannot be loaded.
        if ((sender as Button)?.DataContext is not FightSummary row ||
            _meter.LoadFightHistory(row.Id) is not { } fight) return;
        var dialog = new ShareReportDialog(_meter, fight, ResolveUiLanguage()) { Owner = this };
        dialog.ShowDialog();
        // The history list is refreshed only when the dialog reports a change.
        if (dialog.ShouldRefreshHistory)
            RefreshHistory();
    }

    private void OnOpenCharacterClicked(object sender, RoutedEventArgs e)
    {
        ShowCharacterPage();
    }

    public void ShowCharacterPage()
    {
        SelectPage(CharacterContent, CharactersNavButton);
        RefreshCharacterPage();
    }

    private void OnRefreshCharacterClicked(object sender, RoutedEventArgs e)
    {
        RefreshCharacterPage();
    }

    private void RefreshCharacterPage()
    {
        var directory = _meter.CharacterDirectory;
        var local = directory?.LocalCharacter;
        // Shows the empty panel when the meter has no directory or the directory has no local
        // character yet.
        if (local is null || directory is null)
        {
            CharacterEmptyPanel.Visibility = Visibility.Visible;
            CharacterProfilePanel.Visibility = Visibility.Collapsed;
            return;
        }

        CharacterEmptyPanel.Visibility = Visibility.Collapsed;
        CharacterProfilePanel.Visibility = Visibility.Visible;

        // Class falls back from the directory entry to the class code, then to a fixed
        // "Desconhecida".
        var characterClass = directory.ClassOf(local.CombatId)
            ?? Aion2SkillNames.ClassFromCode(local.ClassCode)
            ?? "Desconhecida";
        var guildName = directory.GuildOf(local.CombatId);
        // A server id of zero or below gives no server name, so nothing is appended to the source
        // text.
        var serverName = local.ServerId > 0 ? Aion2Servers.NameOf(local.ServerId) : "";
        // Each item is paired with its catalog entry, which may be null, and the list is ordered
        // by slot index.
        var equipped = directory.LocalEquipment
            .Select(static item => (Item: item, Info: Aion2ItemCatalog.Find(item.ItemId)))
            .OrderBy(static entry => entry.Item.SlotIndex)
            .ToList();
        // Only items found in the catalog count. DefaultIfEmpty supplies one default value when
        // none are found, so Max and Average give 0 instead of throwing.
        var maxItemLevel = equipped.Where(static entry => entry.Info is not null).Select(static entry => entry.Info!.ItemLevel).DefaultIfEmpty().Max();
        var averageItemLevel = equipped.Where(static entry => entry.Info is not null).Select(static entry => entry.Info!.ItemLevel).DefaultIfEmpty().Average();
        var skills = CharacterSkillRows(directory);
        var boards = CharacterBoardRows(directory);

        CharacterNameText.Text = local.Name;
        // Takes the first two letters uppercased, e.g. "Desconhecida" gives "DE"; a one-letter
        // class gives "?".
        CharacterClassBadge.Text = characterClass.Length >= 2 ? characterClass[..2].ToUpperInvariant() : "?";
        CharacterClassText.Text = $"{characterClass} · Nível {local.Level}" + (string.IsNullOrWhiteSpace(guildName) ? "" : " · " + guildName);
        CharacterSourceText.Text = (local.Restored ? "Dados salvos em " : "Atualizado pelo jogo em ") + local.ReceivedAt.ToString("dd/MM/yyyy HH:mm") + (string.IsNullOrWhiteSpace(serverName) ? "" : " · " + serverName);
        CharacterAverageItemText.Text = averageItemLevel.ToString("0.0");
        CharacterGearCountText.Text = equipped.Count.ToString();
        CharacterSkillCountText.Text = skills.Count.ToString();
        // Totals the active nodes summarized across every Daevanion board.
        CharacterNodeCountText.Text = directory.LocalDaevanion.Sum(board => Aion2DaevanionCatalog.Summarize(board.BoardId, board.NodeIds).ActiveNodes).ToString();
        // Every gear row receives the highest item level among the equipped items.
        CharacterGearList.ItemsSource = equipped.Select(entry => CharacterGear.Row(entry.Item, entry.Info, maxItemLevel)).ToList();
        CharacterSkillList.ItemsSource = skills;
        // A placeholder row stands in when no boards were received.
        CharacterBoardList.ItemsSource = boards.Count > 0 ? boards : [new CharacterBoardRow("Aguardando dados", "Entre no jogo para atualizar")];
    }

    /// <summary>The local character's skills, highest level first; the character window shows the same rows.</summary>
    internal static List<CharacterSkillRow> CharacterSkillRows(Aion2EntityDirectory directory)
    {
        // Skill names are loaded again on every call.
        var skillNames = Aion2SkillNames.Load();
        // Keeps only skill ids that are exact multiples of 10000. Ties on level sort by name, with
        // unnamed skills (empty key) first; an unnamed skill displays its numeric id. A skill at
        // level 12 with base 10 shows "+2", and no bonus shows an empty string.
        return directory.LocalSkills
            .Where(static skill => skill.SkillId % 10000 == 0)
            .OrderByDescending(static skill => skill.Level)
            .ThenBy(skill => skillNames.GetValueOrDefault(skill.SkillId, ""))
            .Select(skill => new CharacterSkillRow(
                skillNames.GetValueOrDefault(skill.SkillId, skill.SkillId.ToString()),
                skill.Level,
                skill.Level > skill.BaseLevel ? $"+{skill.Level - skill.BaseLevel}" : ""))
            .ToList();
    }

    /// <summary>The local character's Daevanion boards; the character window shows the same rows.</summary>
    internal static List<CharacterBoardRow> CharacterBoardRows(Aion2EntityDirectory directory) =>
        directory.LocalDaevanion
            .Select(board =>
            {
                // Summarizes the board's node ids through the catalog for its name, active node
                // count and stat totals.
                var summary = Aion2DaevanionCatalog.Summarize(board.BoardId, board.NodeIds);
                // Keeps the two largest stat totals. For example, stats {A: 5, B: 9, C: 2} give "B
                // +9 · A +5"; no stats give an empty string, so the row shows only the node count.
                var stats = string.Join(" · ", summary.Stats.OrderByDescending(static pair => pair.Value).Take(2).Select(static pair => $"{pair.Key} +{pair.Value}"));
                return new CharacterBoardRow(summary.Name, $"{summary.ActiveNodes} nós" + (stats.Length > 0 ? " · " + stats : ""));
            })
            .ToList();
}
